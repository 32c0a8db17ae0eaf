// Stand-in for the server's services, which are not to be had: the types that the CLI registers,
// with only the members that it calls.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal
{
    public interface IDatabase
    {
        DatabaseTable<GitSettings> GitSettings { get; }
    }

    public class DatabaseTable<T> where T : class
    {
        private readonly DbContext _context;

        public DatabaseTable(DbContext context)
        {
            _context = context;
        }

        public async Task InsertAsync(T item)
        {
            _context.Add(item);
            await _context.SaveChangesAsync();
        }
    }

    public interface IGitService
    {
        void Initialize();
        void Pull();
        void Push();
    }

    public interface IGitSettingsService
    {
    }

    public interface IConfigurationFileDatabase
    {
    }

    public interface IEFContextFactory
    {
    }

    public class EFContextFactory : IEFContextFactory
    {
    }
}

namespace PowerShellUniversal.SQLite
{
    public class Database : IDatabase
    {
        public Database(PsuDbContext context)
        {
            GitSettings = new DatabaseTable<GitSettings>(context);
        }

        public DatabaseTable<GitSettings> GitSettings { get; }
    }

    /// <summary>
    /// An in-memory SQLite database with the model's tables, kept open for the process.
    /// </summary>
    public class LocalConfigurationFileDatabase : IConfigurationFileDatabase
    {
        private static SqliteConnection _connection;

        public static string DataSource { get; private set; }

        public static void CreateInMemoryDatabase()
        {
            DataSource = Guid.NewGuid().ToString("N");
            var connectionString = "Data Source=" + DataSource + ";Mode=Memory;Cache=Shared";
            _connection = new SqliteConnection(connectionString);
            _connection.Open();

            using var context = new PsuDbContext(connectionString);
            context.Database.EnsureCreated();
        }
    }
}

namespace PowerShellUniversal.Git
{
    public class GitSettingsService : IGitSettingsService
    {
    }
}

namespace UniversalAutomation
{
    public interface ISecretManagerService
    {
    }
}

namespace PowerShellUniversal.Secrets
{
    public class SecretManagerService : UniversalAutomation.ISecretManagerService
    {
    }
}
