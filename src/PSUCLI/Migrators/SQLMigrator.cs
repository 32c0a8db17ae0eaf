/*
 * Moves the schema of the PowerShellUniversal.SQL PsuDbContext to the newest Entity Framework Core
 * migration, or to a named one, and disposes the context when the method ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using System.Collections.Generic;
using System.Data.Common;
using PowerShellUniversal.SQL;

namespace PSUCLI.Migrators
{
    public static class SQLMigrator
    {
        public static async Task Migrate(string targetVersion, string connectionString)
        {
            await using var context = new PsuDbContext(connectionString);

            // Keeps only the text after the last underscore of each migration id, so "A_B_Name"
            // yields "Name". targetVersion is compared with these suffixes exactly and
            // case-sensitively.
            IEnumerable<string> migrations = context.Database.GetMigrations().Select(m => m.Split('_').Last());

            if (targetVersion == "Latest")
            {
                await context.Database.MigrateAsync();
            }
            else
            {
                string targetMigration = migrations.FirstOrDefault(m => m == targetVersion);

                // "5.0" skips the lookup result and always targets DataProtection, even when no
                // suffix equals "5.0".
                if (targetVersion == "5.0")
                {
                    targetMigration = "DataProtection";
                }

                // Reached only when no suffix matched and the value was not "5.0", so nothing has
                // been migrated yet.
                if (targetMigration is null)
                {
                    throw new Exception($"Migration {targetVersion} not found.");
                }

                // Maps the suffix back to the first full id, in GetMigrations order, that ends
                // with it. Migrating to an id older than the applied ones reverts the later
                // migrations.
                string targetName = context.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration));

                await context.GetInfrastructure<IServiceProvider>().GetRequiredService<IMigrator>().MigrateAsync(targetName);
            }
        }
    }
}
