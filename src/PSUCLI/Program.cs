/*
 * Runs the command-line tool. It builds a root command with git, database and admin subcommands,
 * prepares in-memory SQLite storage, then parses args and invokes the chosen command with services
 * registered through UseDependencyInjection. SetupDatabase runs before parsing, so _datasource is
 * set before any PsuDbContext is built from it. Main returns the int result of the invocation.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Git;
using PowerShellUniversal.SQLite;
using UniversalAutomation;

namespace PSUCLI
{
    public class Program
    {
        /// <summary>
        /// Stays open for the whole process, because a shared-cache in-memory SQLite database is
        /// dropped when its last connection closes.
        /// </summary>
        private static SqliteConnection? _connection;
        /// <summary>
        /// A GUID with its hyphens removed (32 hex characters), which names a fresh in-memory
        /// database on each run.
        /// </summary>
        private static string _datasource;

        static async Task<int> Main(string[] args)
        {
            var rootCommand = new RootCommand("PowerShell Universal CLI")
        {
            new GitCommand(),
            new DatabaseCommand(),
            new AdminCommand(),
        };

            await SetupDatabase();

            return await new CommandLineBuilder(rootCommand).UseDefaults().UseDependencyInjection(services =>
            {
                var provider = new DynamicConfigurationProvider();

                // Later sources win for the same key, so values added to the dynamic provider
                // override PSUCLI_ environment variables, whose prefix is stripped from their
                // keys.
                var configuration = new ConfigurationBuilder()
                    .AddEnvironmentVariables("PSUCLI_")
                    .Add(provider)
                    .Build();

                services.AddSingleton<IConfiguration>(configuration);
                // This is the same instance given to the builder, so the git handlers' Add calls
                // reach a source of this configuration.
                services.AddSingleton(provider);

                services.AddTransient<PsuDbContext>(a =>
                {
                    // The factory is transient, but every context opens the same named
                    // shared-cache database, so they all see one set of tables.
                    return new PsuDbContext("Data Source=" + _datasource + ";Mode=Memory;Cache=Shared");
                });

                services.AddSingleton<IDatabase, PowerShellUniversal.SQLite.Database>();

                services.AddTransient<IGitService, GitService>();
                services.AddTransient<IGitSettingsService, GitSettingsService>();

                services.AddTransient<Microsoft.AspNetCore.Hosting.Server.IServer, Mocks.MockServer>();
                services.AddTransient<Microsoft.AspNetCore.Http.IHttpContextAccessor, Mocks.MockHttpContextAccessor>();
                services.AddTransient<UniversalAutomation.ISecretManagerService, PowerShellUniversal.Secrets.SecretManagerService>();

                services.AddTransient<PowerShellUniversal.IConfigurationFileDatabase, PowerShellUniversal.SQLite.LocalConfigurationFileDatabase>();
                services.AddTransient<PowerShellUniversal.IEFContextFactory, PowerShellUniversal.EFContextFactory>();

                services.AddTransient<DataMigrator>();

                services.AddMemoryCache();
                services.AddLogging(x => x.AddConsole());
            })
            .Build()
            .InvokeAsync(args);
        }

        static async Task SetupDatabase()
        {
            PowerShellUniversal.SQLite.LocalConfigurationFileDatabase.CreateInMemoryDatabase();
            _datasource = Guid.NewGuid().ToString().Replace("-", "");

            await using var tempMigration = new PsuDbContext("Data Source=" + _datasource + ";Mode=Memory;Cache=Shared");

            // Opened before EnsureCreatedAsync, so the schema outlives tempMigration, which is
            // disposed when SetupDatabase returns.
            _connection = new SqliteConnection("Data Source=" + _datasource + ";Mode=Memory;Cache=Shared");
            _connection.Open();
            // Builds the tables straight from the model, bypassing migrations.
            await tempMigration.Database.EnsureCreatedAsync();

            // Seeds one default Settings row into the database named by
            // LocalConfigurationFileDatabase.DataSource, not into the GUID-named one.
            await using var seedDatabase = new PsuDbContext("Data Source=" + LocalConfigurationFileDatabase.DataSource + ";Mode=Memory;Cache=Shared");

            seedDatabase.Settings.Add(new Settings());
            await seedDatabase.SaveChangesAsync();
        }
    }
}
