/*
 * Checks the admin reset command on SQLite and PostgreSQL databases whose tables db schema makes
 * first. Each test runs the built CLI through Cli.Run, reads the admin's password from the
 * SecretVariables row PSUIdentity_admin, and decrypts it here to learn which key was used: the
 * built-in key when no option is given, a PBKDF2 key from --password, or the raw bytes of
 * --encryption-key.
 */
using System.Management.Automation;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PSUCLI.Tests;

public class AdminTests
{
    /// <summary>
    /// Thirty-two UTF-8 bytes, so an AES-256 key; reset without --password or --encryption-key is
    /// expected to encrypt with it.
    /// </summary>
    static readonly byte[] BuiltInKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_CHAR_DEFAULT_KEY");

    [Fact]
    public void SqliteResetCreatesThenUpdatesTheAdminAndItsPassword()
    {
        var connectionString = "Data Source=" + Path.Combine(Cli.NewFolder(), "psu.db");
        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString).ExitCode);

        var created = Cli.Run("admin", "reset", "-cn", connectionString);
        Assert.Equal(0, created.ExitCode);
        Assert.Contains("Creating admin user account.", created.Output);
        Assert.Contains("Creating admin password and setting to 'admin'.", created.Output);
        // The four columns are joined with '|'; SQLite stores the bool LocalAccount as the integer
        // 1, and that is how it prints.
        Assert.Equal(new[] { "admin|Administrator|1|Database" }, SchemaTests.SqliteColumn(connectionString,
            "SELECT Name || '|' || RoleName || '|' || LocalAccount || '|' || CredentialVault FROM Identity"));
        var first = StoredPassword(connectionString);
        Assert.Equal("admin", Decrypt(first, BuiltInKey));

        var updated = Cli.Run("admin", "reset", "-cn", connectionString);
        Assert.Equal(0, updated.ExitCode);
        Assert.Contains("Updating admin password and setting to 'admin'.", updated.Output);
        // Same key, same zero IV and same plaintext give the same CBC bytes, so equality shows the
        // update rewrote the one secret; a second row would fail Assert.Single in StoredPassword.
        Assert.Equal(first, StoredPassword(connectionString));
    }

    [Fact]
    public void PasswordAndEncryptionKeyChooseTheKey()
    {
        var connectionString = "Data Source=" + Path.Combine(Cli.NewFolder(), "psu.db");
        Assert.Equal(0, Cli.Run("db", "schema", "-cn", connectionString).ExitCode);

        Assert.Equal(0, Cli.Run("admin", "reset", "-cn", connectionString, "--password", "pw").ExitCode);
        // The key expected from --password: PBKDF2-SHA512 over "pw" with an 8-byte salt of zeros,
        // 300 iterations and 16 bytes out, which is an AES-128 key.
        var derived = Rfc2898DeriveBytes.Pbkdf2("pw", new byte[8], 300, HashAlgorithmName.SHA512, 16);
        Assert.Equal("admin", Decrypt(StoredPassword(connectionString), derived));

        var key = "0123456789abcdef0123456789abcdef";
        Assert.Equal(0, Cli.Run("admin", "reset", "-cn", connectionString, "--encryption-key", key).ExitCode);
        Assert.Equal("admin", Decrypt(StoredPassword(connectionString), Encoding.UTF8.GetBytes(key)));

        // Five bytes fit none of the 16, 24 or 32-byte AES key sizes, so .NET throws and the CLI
        // exits non-zero with that message.
        var shortKey = Cli.Run("admin", "reset", "-cn", connectionString, "--encryption-key", "short");
        Assert.NotEqual(0, shortKey.ExitCode);
        Assert.Contains("Specified key is not a valid size for this algorithm.", shortKey.Output);
    }

    [Fact]
    public void PostgresResetCreatesTheAdmin()
    {
        var connectionString = Cli.NewPostgresDatabase();
        Assert.Equal(0, Cli.Run("db", "schema", "-dt", "PostgreSQL", "-cn", connectionString).ExitCode);

        // The type is given as PostgreSQL above and postgresql here, and both succeed, so it is
        // matched without regard to case.
        Assert.Equal(0, Cli.Run("admin", "reset", "-dt", "postgresql", "-cn", connectionString).ExitCode);
        // PostgreSQL keeps the mixed-case table and column names only when they are quoted.
        var stored = SchemaTests.PostgresColumn(connectionString, "SELECT \"Value\" FROM \"SecretVariables\" WHERE \"Name\" = 'PSUIdentity_admin'");
        Assert.Equal("admin", Decrypt(Assert.Single(stored), BuiltInKey));
    }

    [Fact]
    public void MissingConnectionStringOrUnknownTypeIsRefused()
    {
        Assert.Contains("Connection string is required.", Cli.Run("admin", "reset").Output);
        Assert.Contains("Database type not supported.", Cli.Run("admin", "reset", "-cn", "x", "-dt", "oracle").Output);
    }

    static string StoredPassword(string connectionString) =>
        Assert.Single(SchemaTests.SqliteColumn(connectionString, "SELECT Value FROM SecretVariables WHERE Name = 'PSUIdentity_admin'"));

    /// <summary>
    /// Reverses the stored form: Base64, then AES-CBC with the default PKCS7 padding, then UTF-8
    /// CLIXML that PSSerializer turns back into a string.
    /// </summary>
    static string Decrypt(string stored, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = new byte[16];
        var plain = aes.DecryptCbc(Convert.FromBase64String(stored), aes.IV);
        return (string)PSSerializer.Deserialize(Encoding.UTF8.GetString(plain));
    }
}
