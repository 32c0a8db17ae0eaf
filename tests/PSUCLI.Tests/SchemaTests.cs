/*
 * Checks the CLI's argument parsing and its db schema command, which applies or reverts EF Core
 * migrations on SQLite and PostgreSQL databases. Each test runs the CLI and then reads the
 * migration history and table list straight from the database through Column. Column is a small
 * ADO.NET helper shared by both providers, so these checks do not depend on the CLI's own data
 * code.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;
using Xunit;

namespace PSUCLI.Tests;

public class SchemaTests
{
    [Fact]
    public void HelpListsTheCommandsAndTheParserRefusesMissingOptions()
    {
        var help = Cli.Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("git", help.Output);
        Assert.Contains("db", help.Output);
        Assert.Contains("admin", help.Output);

        var schema = Cli.Run("db", "schema");
        Assert.NotEqual(0, schema.ExitCode);
        // Without --connection-string the parser refuses the command itself, and its error text is
        // expected in the output.
        Assert.Contains("Option '--connection-string' is required.", schema.Output);
    }

    [Fact]
    public void SqliteMigratesToLatestThenDownTo40AndBackTo50()
    {
        var connectionString = "Data Source=" + Path.Combine(Cli.NewFolder(), "psu.db");

        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString).ExitCode);
        Assert.Equal(new[] { "20230301000000_4.0", "20240301000000_DataProtection" }, SqliteColumn(connectionString, "SELECT MigrationId FROM __EFMigrationsHistory"));
        var tables = SqliteColumn(connectionString, "SELECT name FROM sqlite_master WHERE type = 'table'");
        Assert.Contains("Job", tables);
        Assert.Contains("DataProtectionKeys", tables);

        // Asking for 4.0 must roll back the later DataProtection migration and drop its table;
        // asking for 5.0 afterwards must apply it again.
        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString, "-sv", "4.0").ExitCode);
        Assert.Equal(new[] { "20230301000000_4.0" }, SqliteColumn(connectionString, "SELECT MigrationId FROM __EFMigrationsHistory"));
        Assert.DoesNotContain("DataProtectionKeys", SqliteColumn(connectionString, "SELECT name FROM sqlite_master WHERE type = 'table'"));

        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString, "-sv", "5.0").ExitCode);
        Assert.Contains("DataProtectionKeys", SqliteColumn(connectionString, "SELECT name FROM sqlite_master WHERE type = 'table'"));
    }

    [Fact]
    public void PostgresMigratesToLatestThenDownTo40()
    {
        var connectionString = Cli.NewPostgresDatabase();

        Assert.Equal(0, Cli.Run("db", "schema", "-dt", "PostgreSQL", "-cn", connectionString).ExitCode);
        Assert.Equal(new[] { "20230301000000_4.0", "20240301000000_DataProtection" }, PostgresColumn(connectionString, "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY 1"));

        // The type is given in lower case here and in mixed case above, so both spellings must be
        // accepted.
        Assert.Equal(0, Cli.Run("db", "schema", "-dt", "postgresql", "-cn", connectionString, "-sv", "4.0").ExitCode);
        Assert.Equal(new[] { "20230301000000_4.0" }, PostgresColumn(connectionString, "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\""));
        // The name is cast to text so the reader can return it with GetString, and an empty list
        // means the table was dropped.
        Assert.Empty(PostgresColumn(connectionString, "SELECT table_name::text FROM information_schema.tables WHERE table_name = 'DataProtectionKeys'"));
    }

    [Fact]
    public void UnknownVersionOrDatabaseTypeIsRefused()
    {
        var connectionString = "Data Source=" + Path.Combine(Cli.NewFolder(), "psu.db");

        // Both the sqlite and sql types must reject an unknown version with the same message.
        foreach (var type in new[] { "sqlite", "sql" })
        {
            var result = Cli.Run("db", "schema", "-cn", connectionString, "-dt", type, "-sv", "9.9");
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains("Migration 9.9 not found.", result.Output);
        }

        var oracle = Cli.Run("db", "schema", "-cn", connectionString, "-dt", "oracle");
        Assert.NotEqual(0, oracle.ExitCode);
        Assert.Contains("Database type not supported.", oracle.Output);
    }

    public static List<string> SqliteColumn(string connectionString, string sql) => Column(new SqliteConnection(connectionString), sql);

    public static List<string> PostgresColumn(string connectionString, string sql) => Column(new NpgsqlConnection(connectionString), sql);

    /// <summary>
    /// Takes ownership of the connection and disposes it on return. It reads only the first column
    /// of each row as a string and returns an empty list when no rows come back.
    /// </summary>
    static List<string> Column(DbConnection connection, string sql)
    {
        using (connection)
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var values = new List<string>();
            while (reader.Read())
            {
                values.Add(reader.GetString(0));
            }

            return values;
        }
    }
}
