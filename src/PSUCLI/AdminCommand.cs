/*
 * Defines the "admin reset" command, which ensures an account named "admin" exists in a SQL
 * Server, PostgreSQL or SQLite store and sets its stored password to "admin". AdminCommand
 * declares the options, the generic Command binds them into AdminOptions, and it passes them to
 * AdminResetHandler.HandleAsync. The handler picks a data context from the database type, then
 * finds or creates the identity and its "PSUIdentity_admin" secret. The secret value is the
 * PowerShell-serialized password, AES-encrypted by EncryptString and Base64-encoded, and both
 * changes are saved in one call.
 */
using System;
using System.CommandLine;
using System.CommandLine.NamingConventionBinder;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using System.Management.Automation;
using PowerShellUniversal.SQLite;
using PowerShellUniversal.SQL;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.PostgreSQL;

namespace PSUCLI
{
    public class AdminCommand : Command
    {
        /// <summary>
        /// The options are created here and attached only to the reset subcommand, so "admin"
        /// itself takes no options; their values reach AdminOptions through the naming-convention
        /// binder.
        /// </summary>
        public AdminCommand() : base("admin", "Command for working with the admin user account.")
        {
            var encryptionKey = new Option<string>(new string[] { "--encryption-key","-ec" }, "The encryption key for the database password.");
            var connectionString = new Option<string>(new string[] { "--connection-string", "-cn" }, "The database connection string.");
            // When --database-type is omitted the value is "sqlite", so resetting a SQLite store
            // needs only a connection string.
            var databaseType = new Option<string>(new string[] { "--database-type", "-dt" }, () => "sqlite", "The type of database to interact with.");

            // The password is used to derive the key only when no --encryption-key is given.
            var password = new Option<string>(new string[] { "--password", "-pw" }, "The password to use for encryption.");
            // The key size in bits defaults to 128 (AES-128).
            var keySize = new Option<int>(new string[] { "--key-size", "-ks" }, () => 128, "The size of the encryption key.");
            
            var reset = new Command<AdminOptions, AdminResetHandler>("reset", "Resets the admin user account password to 'admin'.");
            reset.Add(connectionString);
            reset.Add(databaseType);
            reset.Add(encryptionKey);
            reset.Add(password);
            reset.Add(keySize);

            AddCommand(reset);
        }
    }

    /// <summary>
    /// Carries the bound option values into the handler; KeySize is 128 unless --key-size is given.
    /// </summary>
    public class AdminOptions : ICommandOptions
    {
        public string ConnectionString { get; set; }
        public string DatabaseType { get; set; }
        public string EncryptionKey { get; set; }

        public string Password { get; set; }

        public int KeySize { get; set; }
    }

    public class AdminResetHandler : ICommandOptionsHandler<AdminOptions>
    {
        /// <summary>
        /// Nothing is written until SaveChangesAsync at the end, so any exception before it, such
        /// as a missing option or an unsupported type, leaves the database unchanged.
        /// </summary>
        public async Task<int> HandleAsync(AdminOptions options, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(options.ConnectionString))
            {
                throw new Exception("Connection string is required.");
            }

            if (string.IsNullOrEmpty(options.DatabaseType))
            {
                throw new Exception("Database type is required.");
            }

            PSUDataContext database;

            // The match ignores case, so "PostgreSQL" or "SQLite" are accepted; any other value
            // throws before a context is created.
            switch (options.DatabaseType.ToLower())
            {
                case "sql":
                    database = new PowerShellUniversal.SQL.PsuDbContext(options.ConnectionString, null);
                    break;
                case "postgresql":
                    database = new PowerShellUniversal.PostgreSQL.PsuDbContext(options.ConnectionString);
                    break;
                case "sqlite":
                    database = new PowerShellUniversal.SQLite.PsuDbContext(options.ConnectionString, null);
                    break;
                default:
                    throw new Exception("Database type not supported. Supported types are SQL, PostgreSQL, and SQLite.");
            }

            // The account is found by the exact name "admin"; whichever row the query returns
            // first is used.
            var admin = await database.Identity.FirstOrDefaultAsync(m => m.Name == "admin", cancellationToken);

            if (admin == null)
            {
                Console.WriteLine("Creating admin user account.");
                admin = new Identity()
                {
                    Name = "admin",
                    RoleName = "Administrator",
                    LocalAccount = true,
                    CredentialVault = "Database",
                    PasswordLastSet = DateTime.UtcNow
                };

                await database.Identity.AddAsync(admin, cancellationToken);
            }
            else
            {
                // An existing account keeps its role and other fields; only the password timestamp
                // changes.
                admin.PasswordLastSet = DateTime.UtcNow;
            }

            // The password lives in a separate secret whose name is the prefix "PSUIdentity_"
            // followed by the account name.
            var adminPassword = await database.SecretVariables.FirstOrDefaultAsync(m => m.Name == "PSUIdentity_admin", cancellationToken);

            if (adminPassword == null)
            {
                Console.WriteLine("Creating admin password and setting to 'admin'.");
                // The value is "admin" serialized by PSSerializer, then encrypted and
                // Base64-encoded by EncryptString.
                adminPassword = new SecretVariable()
                {
                    Name = "PSUIdentity_admin",
                    Value = EncryptString(PSSerializer.Serialize("admin"), options),
                    Vault = "Database",
                };

                await database.SecretVariables.AddAsync(adminPassword, cancellationToken);
            }
            else
            {
                Console.WriteLine("Updating admin password and setting to 'admin'.");
                adminPassword.Value = EncryptString(PSSerializer.Serialize("admin"), options);
                // Update marks the existing secret as modified so the new value is written on
                // save.
                database.SecretVariables.Update(adminPassword);
            }

            // One save commits the identity and the secret together; the process exit code is 0 on
            // success.
            await database.SaveChangesAsync(cancellationToken);
            await database.DisposeAsync();
            return 0;
        }

        /// <summary>
        /// Passed as the salt to CreateKey; because it is fixed, the same password and key size
        /// always derive the same key.
        /// </summary>
        static readonly byte[] Salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// The key comes from the first source that is set: --encryption-key, then --password, then
        /// a built-in key.
        /// </summary>
        static string EncryptString(String plainText, AdminOptions options)
        {
            byte[] key;

            if(options.EncryptionKey is not null)
            {
                // The raw UTF-8 bytes become the AES key, so their length must be 16, 24 or 32: a
                // 16-character ASCII key gives AES-128, while a 20-character key makes the aes.Key
                // assignment throw.
                key = Encoding.UTF8.GetBytes(options.EncryptionKey);
            }
            else if(options.Password is not null)
            {
                // KeySize is in bits; AES takes 128, 192 or 256.
                key = CreateKey(options.Password, options.KeySize / 8);
            }
            else
            {
                // Used only when neither an encryption key nor a password was given.
                key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_CHAR_DEFAULT_KEY");
            }

            // Sixteen bytes matches the AES block size.
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                // Aes.Create defaults to CBC mode with PKCS7 padding, so the output length is a
                // whole number of 16-byte blocks.
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer closes the crypto stream, which writes the final
                        // padded block into the memory stream.
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // This runs after the writer is disposed so the final block is included;
                        // MemoryStream.ToArray still works once the stream is closed.
                        array = memoryStream.ToArray();
                    }
                }
            }

            // Base64 lets the ciphertext be stored as a text value.
            return Convert.ToBase64String(array);
            
        }

        static private byte[] CreateKey(string password, int keyBytes = 32)
        {
            // PBKDF2 with HMAC-SHA512 and 300 iterations; with the default --key-size of 128 the
            // caller asks for 16 bytes, and 256 asks for 32.
            var keyGenerator = new Rfc2898DeriveBytes(password, Salt, 300, HashAlgorithmName.SHA512);
            return keyGenerator.GetBytes(keyBytes);
        }
    }
}
