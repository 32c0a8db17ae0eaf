// Stand-in for the server's EF Core data contexts, which are not to be had: one context with the
// sets that the CLI reads, and one subclass per provider (SQLite, SQL Server, PostgreSQL).
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Extensibility
{
    public abstract class PSUDataContext : DbContext
    {
        private readonly ILoggerFactory _loggerFactory;

        protected PSUDataContext(string connectionString, ILoggerFactory loggerFactory = null)
        {
            ConnectionString = connectionString;
            _loggerFactory = loggerFactory;
        }

        protected string ConnectionString { get; }

        public DbSet<Identity> Identity { get; set; }
        public DbSet<AppToken> AppToken { get; set; }
        public DbSet<GitStatus> GitStatus { get; set; }
        public DbSet<GitSettings> GitSettings { get; set; }
        public DbSet<License> Licenses { get; set; }
        public DbSet<SecretVariable> SecretVariables { get; set; }
        public DbSet<TerminalInstance> TerminalInstance { get; set; }
        public DbSet<TerminalHistory> TerminalHistory { get; set; }
        public DbSet<Notification> Notification { get; set; }
        public DbSet<HealthCheck> HealthChecks { get; set; }
        public DbSet<Computer> Computer { get; set; }
        public DbSet<VariableValue> VariableValues { get; set; }
        public DbSet<Job> Job { get; set; }
        public DbSet<JobFeedback> JobFeedback { get; set; }
        public DbSet<JobOutput> JobOutput { get; set; }
        public DbSet<JobPipelineOutput> JobPipelineOutput { get; set; }
        public DbSet<JobParameter> JobParameter { get; set; }
        public DbSet<Settings> Settings { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (_loggerFactory is not null)
            {
                optionsBuilder.UseLoggerFactory(_loggerFactory);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Job>().HasOne(m => m.ParentJob).WithMany(m => m.Children);
        }
    }
}

namespace PowerShellUniversal.SQLite
{
    public class PsuDbContext : Extensibility.PSUDataContext
    {
        public PsuDbContext(string connectionString, ILoggerFactory loggerFactory = null) : base(connectionString, loggerFactory)
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            optionsBuilder.UseSqlite(ConnectionString);
        }
    }
}

namespace PowerShellUniversal.SQL
{
    public class PsuDbContext : Extensibility.PSUDataContext
    {
        public PsuDbContext(string connectionString, ILoggerFactory loggerFactory = null) : base(connectionString, loggerFactory)
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            optionsBuilder.UseSqlServer(ConnectionString);
        }
    }
}

namespace PowerShellUniversal.PostgreSQL
{
    public class PsuDbContext : Extensibility.PSUDataContext
    {
        public PsuDbContext(string connectionString) : base(connectionString)
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            optionsBuilder.UseNpgsql(ConnectionString);
        }

        // Npgsql stores DateTime as timestamp with time zone and takes only UTC values; other
        // providers hand back values of Kind Unspecified, which are read as UTC here.
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Properties<DateTime>().HaveConversion<UtcConverter>();
        }

        private class UtcConverter : ValueConverter<DateTime, DateTime>
        {
            public UtcConverter() : base(
                v => v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v.ToUniversalTime(),
                v => v)
            {
            }
        }
    }
}
