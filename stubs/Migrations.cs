// Stand-in for the server's schema migrations, which are not to be had: schema version 4.0 creates
// the tables of the stand-in model, and DataProtection adds the DataProtectionKeys table. Each body
// is written once and shared by the three provider contexts through a thin class per context.
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace PowerShellUniversal.Migrations
{
    public abstract class Schema40 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            Table(migrationBuilder, "Identity", Column<string>("Name"), Column<string>("RoleName"), Column<bool>("LocalAccount"), Column<string>("CredentialVault"), Column<DateTime>("PasswordLastSet"));
            Table(migrationBuilder, "Computer", Column<string>("Name"));
            Table(migrationBuilder, "AppToken", Reference("IdentityId", "Identity"), Reference("CreatedById", "Identity"));
            Table(migrationBuilder, "GitStatus");
            Table(migrationBuilder, "GitSettings", Column<string>("Remote"), Column<string>("UserName"), Column<string>("Password"), Column<string>("Branch"));
            Table(migrationBuilder, "Licenses");
            Table(migrationBuilder, "SecretVariables", Column<string>("Name"), Column<string>("Value"), Column<string>("Vault"));
            Table(migrationBuilder, "TerminalInstance", Reference("IdentityId", "Identity"), Column<string>("Terminal"));
            Table(migrationBuilder, "TerminalHistory", Reference("TerminalInstanceId", "TerminalInstance"));
            Table(migrationBuilder, "Notification", Reference("IdentityId", "Identity"));
            Table(migrationBuilder, "HealthChecks");
            Table(migrationBuilder, "VariableValues");
            Table(migrationBuilder, "Settings");
            Table(migrationBuilder, "Job", Reference("IdentityId", "Identity"), Reference("ComputerId", "Computer"), Reference("AppTokenId", "AppToken"), Reference("ParentJobId", "Job"));
            foreach (var table in new[] { "JobFeedback", "JobOutput", "JobPipelineOutput", "JobParameter" })
            {
                Table(migrationBuilder, table, Reference("JobId", "Job"));
            }
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops what Up creates, in reverse order so that references go first.
            var up = new MigrationBuilder(migrationBuilder.ActiveProvider);
            Up(up);
            foreach (var table in up.Operations.OfType<CreateTableOperation>().Reverse())
            {
                migrationBuilder.DropTable(table.Name);
            }
        }

        internal static (string Name, Type Type, bool Nullable, string Principal) Column<T>(string name)
            => (name, typeof(T), !typeof(T).IsValueType, null);

        private static (string Name, Type Type, bool Nullable, string Principal) Reference(string name, string principal)
            => (name, typeof(long), true, principal);

        /// <summary>
        /// Creates a table with a long key that the database generates, its columns, and a foreign
        /// key with an index for each reference, as EF Core maps the model.
        /// </summary>
        internal static void Table(MigrationBuilder migrationBuilder, string name, params (string Name, Type Type, bool Nullable, string Principal)[] columns)
        {
            var id = new AddColumnOperation { Table = name, Name = "Id", ClrType = typeof(long) };
            id.AddAnnotation("Sqlite:Autoincrement", true);
            id.AddAnnotation("SqlServer:Identity", "1, 1");
            id.AddAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            var table = new CreateTableOperation
            {
                Name = name,
                PrimaryKey = new AddPrimaryKeyOperation { Table = name, Name = "PK_" + name, Columns = new[] { "Id" } }
            };
            table.Columns.Add(id);
            migrationBuilder.Operations.Add(table);

            foreach (var column in columns)
            {
                table.Columns.Add(new AddColumnOperation { Table = name, Name = column.Name, ClrType = column.Type, IsNullable = column.Nullable });
                if (column.Principal is not null)
                {
                    table.ForeignKeys.Add(new AddForeignKeyOperation
                    {
                        Table = name,
                        Name = $"FK_{name}_{column.Principal}_{column.Name}",
                        Columns = new[] { column.Name },
                        PrincipalTable = column.Principal,
                        PrincipalColumns = new[] { "Id" }
                    });
                    migrationBuilder.CreateIndex($"IX_{name}_{column.Name}", name, column.Name);
                }
            }
        }
    }

    public abstract class DataProtection : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            Schema40.Table(migrationBuilder, "DataProtectionKeys", Schema40.Column<string>("FriendlyName"), Schema40.Column<string>("Xml"));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("DataProtectionKeys");
        }
    }
}

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext)), Migration("20230301000000_4.0")]
    public class Schema40 : PowerShellUniversal.Migrations.Schema40 { }

    [DbContext(typeof(PsuDbContext)), Migration("20240301000000_DataProtection")]
    public class DataProtection : PowerShellUniversal.Migrations.DataProtection { }
}

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext)), Migration("20230301000000_4.0")]
    public class Schema40 : PowerShellUniversal.Migrations.Schema40 { }

    [DbContext(typeof(PsuDbContext)), Migration("20240301000000_DataProtection")]
    public class DataProtection : PowerShellUniversal.Migrations.DataProtection { }
}

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext)), Migration("20230301000000_4.0")]
    public class Schema40 : PowerShellUniversal.Migrations.Schema40 { }

    [DbContext(typeof(PsuDbContext)), Migration("20240301000000_DataProtection")]
    public class DataProtection : PowerShellUniversal.Migrations.DataProtection { }
}
