/*
 * Registers a "db" command with three subcommands: convert, schema and migrate. Each subcommand
 * pairs an options class with a handler whose HandleAsync receives those options and returns 0 on
 * success. Convert hands a file path to the LiteDB-to-SQLite converter, and schema picks a static
 * migrator by database type and moves it to a requested schema version. Migrate opens source and
 * target data contexts, which may be of different types, and copies data between them through the
 * injected DataMigrator. Handlers re-check their string options, reject bad input by throwing, and
 * match type names case-insensitively against sql, postgresql and sqlite.
 */
using System.CommandLine;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using PSUCLI.Migrators;

namespace PSUCLI;

/// <summary>
/// The long option names mirror the property names of the options classes below, for example
/// --source-connection-string and SourceConnectionString, or --create-database and CreateDatabase.
/// </summary>
public class DatabaseCommand : Command
{
    public DatabaseCommand() 
        : base("db", "Interact with the PowerShell Universal database.")
    {
        // Because the option is required, the parser rejects a missing --path before the handler
        // runs; an explicitly empty value still reaches ConvertDatabaseHandler, which checks it.
        var dbPathOption = new Option<string>(new[] { "--path", "-p" }, "The path to the database to convert.")
        {
            IsRequired = true
        };

        var convertCommand = new Command<ConvertDatabaseOptions, ConvertDatabaseHandler>("convert", "Convert a LiteDB database to SQLite.");
        convertCommand.Add(dbPathOption);

        AddCommand(convertCommand);

        var connectionStringOption = new Option<string>(new[] { "--connection-string", "-cn" }, "The database connection string.")
        {
            IsRequired = true
        };

        // The version defaults to the text "Latest" and reaches the chosen migrator unchanged; the
        // type default "SQLite" becomes "sqlite" after lowercasing and so selects the SQLite case.
        var schemaVersionOption = new Option<string>(new[] { "--schema-version", "-sv" }, () => "Latest", "The target schema version.");
        var dbTypeOption = new Option<string>(new[] { "--database-type", "-dt" }, () => "SQLite", "The type of database to interact with.");

        var schemaCommand = new Command<MigrateSchemaDatabaseOptions, MigrateSchemaDatabaseHandler>("schema", "Migrate from one schema version to another");
        schemaCommand.Add(connectionStringOption);
        schemaCommand.Add(schemaVersionOption);
        schemaCommand.Add(dbTypeOption);

        AddCommand(schemaCommand);

        // Source and target each have their own connection string and type, so data can move
        // between engines, for example with -sdt SQLite -tdt PostgreSQL.
        var sourceConnectionStringOption = new Option<string>(new[] { "--source-connection-string", "-scn" }, "The source database connection string.")
        {
            IsRequired = true
        };

        var sourceDbTypeOption = new Option<string>(new[] { "--source-database-type", "-sdt"}, () => "SQLite", "The type of the source database.");
        var targetConnectionStringOption = new Option<string>(new[] { "--target-connection-string", "-tcn" }, "The target database connection string.")
        {
            IsRequired = true
        };
        var targetDbTypeOption = new Option<string>(new[] { "--target-database-type", "-tdt"}, () => "SQLite", "The type of the target database.");
        // With the default of false, the target database and its schema must already exist before
        // the transfer starts.
        var createDatabaseOption = new Option<bool>(new[] { "--create-database", "-cd" }, () => false, "Whether to create the database and schema.");

        var migrateDatabaseCommand = new Command<MigrateDatabaseOptions, MigrateDatabaseHandler>("migrate", "Migrate from one database to another");
        migrateDatabaseCommand.Add(sourceConnectionStringOption);
        migrateDatabaseCommand.Add(sourceDbTypeOption);
        migrateDatabaseCommand.Add(targetConnectionStringOption);
        migrateDatabaseCommand.Add(targetDbTypeOption);
        migrateDatabaseCommand.Add(createDatabaseOption);

        AddCommand(migrateDatabaseCommand);
    }
}

public class MigrateDatabaseOptions : ICommandOptions
{
    public string SourceConnectionString { get; set;} = default!;
    public string SourceDatabaseType { get; set;} = default!;
    public string TargetConnectionString { get; set;} = default!;
    public string TargetDatabaseType { get; set;} = default!;
    public bool CreateDatabase { get; set; }
}

public class MigrateDatabaseHandler : ICommandOptionsHandler<MigrateDatabaseOptions>
{
    DataMigrator Migrator;
    ILogger<MigrateDatabaseHandler> Logger;
    public MigrateDatabaseHandler(DataMigrator dataMigrator, ILogger<MigrateDatabaseHandler> logger)
    {
        this.Migrator = dataMigrator;
        this.Logger = logger;
    }

    public async Task<int> HandleAsync(MigrateDatabaseOptions options, CancellationToken cancellationToken)
    {
        // These checks catch empty strings passed explicitly, which the required-option rule lets
        // through; when the type options are omitted, their SQLite defaults fill them in.
        if (string.IsNullOrEmpty(options.SourceConnectionString)) {
            throw new Exception("Source connection string is required.");
        }

        if (string.IsNullOrEmpty(options.SourceDatabaseType)) {
            throw new Exception("Source database type is required.");
        }

        if (string.IsNullOrEmpty(options.TargetConnectionString)) {
            throw new Exception("Target connection string is required.");
        }

        if (string.IsNullOrEmpty(options.TargetDatabaseType)) {
            throw new Exception("Target database type is required.");
        }

        // Lowercasing first means "PostgreSQL", "postgresql" and "POSTGRESQL" all select the
        // PostgreSQL context. Source is built before target, so if the target type is unsupported,
        // that exception leaves through this await using and disposes the source context.
        await using PSUDataContext source = options.SourceDatabaseType.ToLower() switch
        {
            "sql" => new PowerShellUniversal.SQL.PsuDbContext(options.SourceConnectionString),
            "postgresql" => new PowerShellUniversal.PostgreSQL.PsuDbContext(options.SourceConnectionString),
            "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.SourceConnectionString),
            _ => throw new Exception("Source database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
        };

        await using PSUDataContext target = options.TargetDatabaseType.ToLower() switch
        {
            "sql" => new PowerShellUniversal.SQL.PsuDbContext(options.TargetConnectionString),
            "postgresql" => new PowerShellUniversal.PostgreSQL.PsuDbContext(options.TargetConnectionString),
            "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.TargetConnectionString),
            _ => throw new Exception("Target database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
        };

        if (options.CreateDatabase)
        {
            Logger.LogInformation("Creating database and schema.");
            // EF Core's EnsureCreatedAsync creates the database and schema only when the database
            // does not exist; an existing database is left untouched.
            await target.Database.EnsureCreatedAsync();
        }

        // The transfer disposes both contexts when it ends; if it throws, they are disposed here.
        await Migrator.Transfer(source, target);

        // Zero is the only value returned; every failure in this method surfaces as an exception
        // instead of a nonzero code.
        return 0;
    }
}

public class MigrateSchemaDatabaseOptions : ICommandOptions
{
    public string ConnectionString { get; set; } = default!;
    public string SchemaVersion { get; set; } = default!;
    public string DatabaseType { get; set; } = default!;
}

public class MigrateSchemaDatabaseHandler : ICommandOptionsHandler<MigrateSchemaDatabaseOptions>
{
    public async Task<int> HandleAsync(MigrateSchemaDatabaseOptions options, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(options.ConnectionString))
        {
            throw new Exception("Connection string is required.");
        }

        if (string.IsNullOrEmpty(options.SchemaVersion))
        {
            throw new Exception("Schema version is required.");
        }

        if (string.IsNullOrEmpty(options.DatabaseType))
        {
            throw new Exception("Database type is required.");
        }

        // Unlike migrate, this path builds no data context: each static migrator receives the raw
        // version text and connection string, and the same lowercasing rule applies to the type.
        switch (options.DatabaseType.ToLower())
        {
            case "sql":
                await SQLMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                break;
            case "postgresql":
                await PostgresMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                break;
            case "sqlite":
                await SQLiteMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                break;
            default:
                throw new Exception("Database type not supported. Supported types are SQL, PostgreSQL, and SQLite.");
        }

        return 0;
    }
}

public class ConvertDatabaseOptions : ICommandOptions
{
    public string Path { get; set; } = default!;
}

public class ConvertDatabaseHandler : ICommandOptionsHandler<ConvertDatabaseOptions>
{
    public async Task<int> HandleAsync(ConvertDatabaseOptions options, CancellationToken cancellationToken)
    {
        // Awaiting an already completed task does not yield, so the rest of this method runs
        // synchronously, including the whole conversion.
        await Task.CompletedTask;

        // A null or empty path is rejected before the converter touches any file.
        if (string.IsNullOrEmpty(options.Path))
        {
            throw new Exception("Path is required.");
        }

        // Any exception from Convert propagates to the caller, so 0 is returned only after the
        // conversion finishes without throwing.
        PSUDatabase.LiteDBConverter.Convert(options.Path);

        return 0;
    }
}
