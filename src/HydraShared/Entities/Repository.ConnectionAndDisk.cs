/*
 * Rotates the SQL login password through Azure Key Vault, sets up the repository's connection at
 * startup, reloads the connection string when a flag file appears, and reads and writes data files
 * on disk. InitializeAsync must run first, because it stores the _logger and _config that every
 * other method here uses, and it decides UseMsi. EstablishSqlPassword changes the password on the
 * server and then writes the new connection strings and a Hydra-Index bit to the vault. When
 * UseMsi is false it also updates _connectionString and drops a newConnectionString.flag file,
 * which ValidateConnectionString later picks up to reload. The disk writers write to a ".A"
 * sibling and then move it into place, and the readers fall back to that sibling during the swap.
 */
using HydraShared;
using MemoryPack;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.Security.KeyVault.Secrets;
using Microsoft.EntityFrameworkCore;
using HydraShared.Entities;
using System.Buffers;
using System.Data;
using System.Data.SqlClient;
using System.Text.Json;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using JsonSerializer = System.Text.Json.JsonSerializer;
using MemoryPack.Formatters;
using Azure.Core;
using System.Data.Common;
using System.Security.Cryptography;

namespace HydraShared.Entities
{
    public static partial class Repository
    {
        /// <summary>
        /// Returns null when no counted error happened, otherwise the joined messages. Callers must
        /// check for null, not for an empty string.
        /// </summary>
        public static async Task<string> EstablishSqlPassword()
        {
            // Only the error paths increment errorCounter. errorStrings also collects
            // informational notes, which are dropped from the result when errorCounter stays zero.
            int errorCounter = 0;
            string errorStrings = "";
            // Rotations are serialised so that two callers cannot change the password and the
            // vault at the same time. The release is in the outer finally, so the semaphore is
            // freed on every path, including exceptions.
            await _semaphoreSlimEstablishSqlPassword.WaitAsync();
            try
            {
                Uri keyVaultUri = new Uri(_config["config:KeyVaultUri"]);
                // The false argument leaves out interactive browser sign-in, so only
                // non-interactive credential sources are tried.
                DefaultAzureCredential credential = new DefaultAzureCredential(false);
                // Each vault call is retried up to 5 times with exponential backoff, starting at 1
                // second and capped at 10 seconds.
                SecretClientOptions options = new SecretClientOptions(SecretClientOptions.ServiceVersion.V7_5)
                {
                    Retry =
                    {
                    Mode = RetryMode.Exponential,
                    Delay = TimeSpan.FromSeconds(1),
                    MaxDelay = TimeSpan.FromSeconds(10),
                    MaxRetries = 5
                    }
                };
                SecretClient client = new SecretClient(keyVaultUri, credential, options);

                // If the vault read below fails, the in-memory _connectionString stays as the
                // current value, while the native string stays null.
                string currentConnectionString = _connectionString;
                string currentConnectionStringNative = null;
                string newConnectionString = null;
                string newConnectionStringNative = null;


                _logger.LogInformation("Getting current connection string from KeyVault.");
                try
                {
                    currentConnectionString = (await client.GetSecretAsync("Hydra-DbConnectionString")).Value.Value;
                }
                catch (Exception ex)
                {
                    // skip
                }

                _logger.LogInformation("Getting native connection string from KeyVault.");
                try
                {
                    currentConnectionStringNative = (await client.GetSecretAsync("Hydra-DbConnectionString-Native")).Value.Value;
                }
                catch (Exception ex)
                {
                    // skip
                }

                _logger.LogInformation("Getting Hydra-Index from KeyVault.");
                string hydraIndex;
                try
                {
                    // A missing or unreadable index is treated as "0".
                    hydraIndex = (await client.GetSecretAsync("Hydra-Index")).Value.Value;
                }
                catch (Exception ex)
                {
                    hydraIndex = "0";
                }
                _logger.LogInformation("Current Hydra-Index: " + hydraIndex);

                _logger.LogInformation("Testing if we can write to the KeyVault.");
                // This write happens before any SQL change. If the vault is read-only, the
                // exception reaches the outer catch and the method returns an error without
                // touching the database.
                await client.SetSecretAsync("Hydra-Index", hydraIndex ?? "0");

                string masterDbConnectionString = null;

                // With managed identity, a working SQL-login connection string must be found
                // first. The main string is tried, then the native one, then every usable older
                // version of both secrets.
                if (UseMsi == true)
                {
                    if ((await TestSqlServerConnection(currentConnectionString, true)).Item1 != SqlConnectionType.UsingConnectionString)
                    {
                        if ((await TestSqlServerConnection(currentConnectionStringNative, true)).Item1 != SqlConnectionType.UsingConnectionString)
                        {
                            _logger.LogInformation("Enumerate all connection strings to find a SQL login into the DB");
                            List<KeyVaultSecret> connectionStringVersions = new List<KeyVaultSecret>();
                            // The time is captured once, so every version is judged against the
                            // same instant.
                            DateTime now = DateTime.UtcNow;

                            // Use the client to list all versions of the secret
                            await foreach (SecretProperties secretProperties in client.GetPropertiesOfSecretVersionsAsync("Hydra-DbConnectionString"))
                            {
                                // Check if the version is enabled and has a valid NotBefore date
                                if (secretProperties.Enabled == true && (secretProperties.NotBefore == null || secretProperties.NotBefore <= now) &&
                                    (secretProperties.ExpiresOn == null || secretProperties.ExpiresOn > now))
                                {
                                    // Each usable version is fetched, and only those carrying a
                                    // ";User ID=" part are kept as candidates, because the ALTER
                                    // LOGIN step needs SQL credentials.
                                    KeyVaultSecret secretVersion = await client.GetSecretAsync("Hydra-DbConnectionString", secretProperties.Version);
                                    if (secretVersion.Value.Contains(";User ID=", StringComparison.CurrentCultureIgnoreCase))
                                        connectionStringVersions.Add(secretVersion);
                                }
                            }
                            await foreach (SecretProperties secretProperties in client.GetPropertiesOfSecretVersionsAsync("Hydra-DbConnectionString-Native"))
                            {
                                // Check if the version is enabled and has a valid NotBefore date
                                if (secretProperties.Enabled == true && (secretProperties.NotBefore == null || secretProperties.NotBefore <= now) &&
                                    (secretProperties.ExpiresOn == null || secretProperties.ExpiresOn > now))
                                {
                                    KeyVaultSecret secretVersion = await client.GetSecretAsync("Hydra-DbConnectionString-Native", secretProperties.Version);
                                    if (secretVersion.Value.Contains(";User ID=", StringComparison.CurrentCultureIgnoreCase))
                                        connectionStringVersions.Add(secretVersion);
                                }
                            }
                            _logger.LogInformation($"Found {connectionStringVersions.Count} containing a User Id. Try to find a working one.");
                            // Candidates are tried in listing order, main-secret versions before
                            // native ones, and the first one that TestSqlServerConnection reports
                            // as UsingConnectionString is used.
                            foreach(KeyVaultSecret connectionStringVersion in connectionStringVersions)
                            {
                                if((await TestSqlServerConnection(connectionStringVersion.Value, true)).Item1 == SqlConnectionType.UsingConnectionString)
                                {
                                    _logger.LogInformation("Found a working version (" + connectionStringVersion.Properties.Version + ").");
                                    masterDbConnectionString = connectionStringVersion.Value;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            _logger.LogInformation("Using current native connection string to connect to the master DB.");
                            masterDbConnectionString = currentConnectionStringNative;
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Using current connection string to connect to the master DB.");
                        masterDbConnectionString = currentConnectionString;
                    }

                }
                else
                    masterDbConnectionString = currentConnectionString;

                string oldIndex;

                // A null value means no SQL-login string worked. No password is changed, and only
                // bit 8 is OR-ed into Hydra-Index. This path does not increment errorCounter, so
                // the method can still return null.
                if (masterDbConnectionString == null)
                {
                    string errorString = "We cannot login to the master DB using SQL server credentials. Therefore, we cannot change the secret. That shouldn't be a problem if the database server is configured to only allow Entra Id administrators.";
                    errorStrings += errorString + "; ";
                    _logger.LogWarning(errorString);
                    _logger.LogInformation("Setting Hydra-Index");
                    try
                    {
                        oldIndex = Config.HydraIndex;
                        try
                        {
                            oldIndex = (await client.GetSecretAsync("Hydra-Index")).Value.Value;
                        }
                        catch (Exception ex) { }
                        // An unparsable value leaves hi at 0, which gives "8". For example, "3"
                        // becomes 3 | 8 = 11, and "12" stays 12.
                        int.TryParse(oldIndex, out int hi);
                        hi |= 8;
                        Config.HydraIndex = hi.ToString();
                        await client.SetSecretAsync("Hydra-Index", Config.HydraIndex);
                        _logger.LogInformation("Setting Hydra-Index to: " + Config.HydraIndex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Cannot update Hydra-Index: " + ex.Message);
                    }
                }
                else
                {
                    // The generic builder parses the string so the user name and password can be
                    // read by key. Its keys are matched without regard to case.
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                    builder.ConnectionString = masterDbConnectionString;
                    string dbUserName = null;
                    try
                    {
                        // The empty catch leaves the value null when the key is absent.
                        dbUserName = builder["User Id"] as string;
                    }
                    catch { }

                    string oldPassword = null;
                    try
                    {
                        oldPassword = builder["Password"] as string;
                    }
                    catch { }

                    _logger.LogInformation("Generating new DB password and a new connection string.");
                    // The new secret is 120 characters long and is shared by the main string, the
                    // native string and the ALTER LOGIN statement.
                    string dbSecret = GenerateSecurePassword(120);

                    // Without a user name the main string is kept unchanged, but the native string
                    // below is still built with a user name and the new secret.
                    if (string.IsNullOrEmpty(dbUserName))
                    {
                        string errorString = "User id is not part of the connection string. Assuming that the connection string is already modified to use Entra Id authentication.";
                        errorStrings += errorString + "; ";
                        _logger.LogInformation(errorString);
                        newConnectionString = masterDbConnectionString;
                    }
                    else
                    {
                        newConnectionString = Tools.ConnectionStringUpdate(masterDbConnectionString, builder =>
                        {
                            builder["Password"] = dbSecret;
                        });
                    }

                    newConnectionStringNative = Tools.ConnectionStringUpdate(masterDbConnectionString, builder =>
                    {
                        // Falls back to the name "dbadmin" when no user name could be read.
                        builder["User Id"] = dbUserName ?? "dbadmin";
                        builder["Password"] = dbSecret;
                    });

                    _logger.LogInformation("Try to login to the master DB as " + (dbUserName ?? "dbadmin"));
                    RepositoryContext dbc = new RepositoryContext();
                    try
                    {
                        // The same credentials are pointed at the master catalog, because ALTER
                        // LOGIN is a server-level statement.
                        await dbc.InitializeAsync(new SqlConnectionStringBuilder(masterDbConnectionString) { InitialCatalog = "master" }.ConnectionString, _logger);
                        if (await dbc.Database.CanConnectAsync() == false)
                        {
                            throw new Exception("Cannot connect to master DB.");
                        }
                        else
                        {
                            _logger.LogInformation("Changing SQL password for user " + dbUserName);
                            // Closing brackets are doubled, so the name stays inside the [ ]
                            // quoting of the T-SQL identifier.
                            string loginName = (dbUserName ?? "dbadmin").Replace("]", "]]");
                            // sqlA sets the login's password to the value already in
                            // masterDbConnectionString (held in oldPassword here), so running it
                            // changes nothing but shows that this login may use ALTER LOGIN before
                            // any new secret is stored.
                            string sqlA = $"ALTER LOGIN [{loginName}] WITH PASSWORD = '{oldPassword?.Replace("'", "''")}';";
                            // Single quotes are doubled so the secret stays inside the T-SQL
                            // string literal.
                            string sqlB = $"ALTER LOGIN [{loginName}] WITH PASSWORD = '{dbSecret.Replace("'", "''")}';";

                            _logger.LogInformation("Trying to set the password to the old value to validate if we are able to change the password.");
                            try
                            {
                                // If this statement throws, the catch further down records the
                                // error, and neither the vault nor the password has changed.
                                await dbc.Database.ExecuteSqlRawAsync(sqlA);

                                _logger.LogInformation("Storing new connection string to the KeyVault.");

                                _logger.LogInformation("Set the password to the new value.");
                                try
                                {
                                    await dbc.Database.ExecuteSqlRawAsync(sqlB);

                                    _logger.LogInformation("Set the password to the KeyVault.");
                                    bool mainStored = false;
                                    try
                                    {
                                        // Both secrets are written only after sqlB succeeded, so
                                        // the vault never holds a password the server does not
                                        // accept. If the second write fails after the first one
                                        // succeeded, the catch below restores the old password
                                        // and the old main connection string.
                                        await client.SetSecretAsync("Hydra-DbConnectionString", newConnectionString);
                                        mainStored = true;
                                        await client.SetSecretAsync("Hydra-DbConnectionString-Native", newConnectionStringNative);

                                        _logger.LogInformation("Setting Hydra-Index");
                                        try
                                        {
                                            string hs = Config.HydraIndex;
                                            try
                                            {
                                                hs = (await client.GetSecretAsync("Hydra-Index")).Value.Value;
                                            }
                                            catch (Exception ex) { }
                                            int.TryParse(hs, out int hi);
                                            // The same read-OR-write pattern as on the no-login
                                            // path, but it sets bit 4. For example, "8" becomes
                                            // 12.
                                            hi |= 4;
                                            Config.HydraIndex = hi.ToString();
                                            await client.SetSecretAsync("Hydra-Index", Config.HydraIndex);
                                            _logger.LogInformation("Setting Hydra-Index to: " + Config.HydraIndex);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogWarning(ex, "Cannot update Hydra-Index: " + ex.Message);
                                        }

                                        // With managed identity the process keeps connecting with
                                        // its identity, so there is no local string to swap.
                                        // Otherwise the in-memory string is replaced at once, and
                                        // the flag file tells ValidateConnectionString to reload
                                        // from the vault.
                                        if (UseMsi == false)
                                        {
                                            try
                                            {
                                                _logger.LogInformation("Setting local connection string");
                                                SetConnectionString(newConnectionString);
                                                _logger.LogInformation("Creating flag file for the connectionString");
                                                string filePath = Path.Combine(Config.LocalExchangePath, "newConnectionString.flag");
                                                // Only the file's presence matters, so it is created
                                                // with a single empty line, and an existing flag is
                                                // left as it is.
                                                string fileContent = "";
                                                if (!File.Exists(filePath))
                                                {
                                                    await File.AppendAllLinesAsync(filePath, new[] { fileContent });
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                var errorString = "Cannot create ConnectionString flag file: " + ex.Message;
                                                _logger.LogWarning(ex, errorString);
                                            }
                                        }
                                        else
                                            _logger.LogInformation("Creating flag file for the connectionString is not needed while using Entra ID authentication.");
                                    }
                                    catch (Exception ex)
                                    {
                                        string errorString = "Set the password to the KeyVault failed. Try to undo the change on the SQL database. If that fails, create a support ticket.";
                                        errorStrings += errorString + "; ";
                                        errorCounter++;
                                        _logger.LogInformation(ex, errorString);
                                        // The database already holds dbSecret but the vault may
                                        // still hold the old strings, so sqlA puts the old
                                        // password back to match what the vault serves, and a
                                        // main string already written goes back to the one read
                                        // before. If a call throws, the outer catch records the
                                        // error.
                                        await dbc.Database.ExecuteSqlRawAsync(sqlA);
                                        // The native secret is not restored here, because it is
                                        // only written after the main one and is the write that
                                        // can have failed.
                                        if (mainStored)
                                            await client.SetSecretAsync("Hydra-DbConnectionString", currentConnectionString);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reached when sqlB fails, or when the restore in the inner
                                    // catch throws. In the second case the database may still hold
                                    // dbSecret.
                                    var errorString = "We cannot change the password and we will skip the regeneration of a new SQL secret. We will also re-set the old KeyVault setting: " + ex.Message;
                                    errorStrings += errorString + "; ";
                                    errorCounter++;
                                    _logger.LogWarning(ex, errorString);
                                }
                            }
                            catch (Exception ex)
                            {
                                var errorString = "We cannot change the password and we will skip the regeneration of a new SQL secret: " + ex.Message;
                                errorStrings += errorString + "; ";
                                errorCounter++;
                                _logger.LogWarning(ex, errorString);
                            }
                        }
                    }
                    finally
                    {
                        // Disposing in finally closes the master-catalog connection on every
                        // outcome of the ALTER LOGIN steps.
                        if (dbc != null)
                            await dbc.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                var errorString = "Creating a new password failed: " + ex.Message;
                errorStrings += errorString;
                errorCounter++;
                _logger.LogWarning(ex, errorString);
            }
            finally
            {
                _semaphoreSlimEstablishSqlPassword.Release();
            }
            return errorCounter == 0 ? null : errorStrings;
        }
        /// <summary>
        /// The first four slots each get one uppercase letter, one lowercase letter, one digit and
        /// one symbol, so every class is present, and the remaining slots draw from all 74
        /// characters. A length below 4 makes these fixed indexes fall outside the array.
        /// </summary>
        public static string GenerateSecurePassword(int length = 120)
        {
            string uppercaseLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string lowercaseLetters = "abcdefghijklmnopqrstuvwxyz";
            string digits = "0123456789";
            string specialChars = "!@#$%^&*-_+=";

            char[] allCharacters = uppercaseLetters
                .Concat(lowercaseLetters)
                .Concat(digits)
                .Concat(specialChars)
                .ToArray();

            char[] password = new char[length];

            password[0] = GetRandomChar(uppercaseLetters.ToCharArray());
            password[1] = GetRandomChar(lowercaseLetters.ToCharArray());
            password[2] = GetRandomChar(digits.ToCharArray());
            password[3] = GetRandomChar(specialChars.ToCharArray());

            for (int i = 4; i < length; i++)
            {
                password[i] = GetRandomChar(allCharacters);
            }

            // The shuffle moves the four guaranteed characters away from the front positions.
            Shuffle(password);

            return new string(password);
        }

        private static char GetRandomChar(char[] chars)
        {
            // RandomNumberGenerator.GetInt32 returns a value in [0, Length), drawn from a
            // cryptographic source without modulo bias.
            return chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }

        /// <summary>
        /// A Fisher–Yates shuffle. At step i, j is drawn from 0 to i inclusive, so every
        /// permutation is equally likely. For example, with length 3, i takes 2 and then 1.
        /// </summary>
        private static void Shuffle(char[] array)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                int j = RandomNumberGenerator.GetInt32(i + 1);
                (array[i], array[j]) = (array[j], array[i]);
            }
        }


        public static async Task InitializeAsync(ILogger logger, IConfiguration config)
        {
            // These are stored first, because SetAllConnectionStrings, TestSqlServerConnection and
            // every later helper log through _logger or read _config.
            _logger = logger;
            _config = config;

            await SetAllConnectionStrings();


            // If the test reports UsingMsi, the process switches to managed identity and keeps the
            // string returned in Item2 in place of the loaded one.
            var res = await TestSqlServerConnection(_connectionString, false);
            if (res.Item1 == SqlConnectionType.UsingMsi)
            {
                UseMsi = true;
                _connectionString = res.Item2;
            }
            await using RepositoryContext dbc = new RepositoryContext();
            // The third argument is true only here. The context is disposed by await using when
            // the method returns.
            await dbc.InitializeAsync(_connectionString, _logger, true);
        }


        public static async Task ValidateConnectionString()
        {
            // Only portal instances watch for the flag. Elsewhere the call does nothing.
            if (_runningFromPortal == true)
            {
                // The semaphore stops concurrent callers from reloading twice, or from deleting
                // the flag while another caller is still reading it.
                await _semaphoreValidateConnectionString.WaitAsync();
                try
                {
                    string connectionStringFlag = Path.Combine(Config.LocalExchangePath, "newConnectionString.flag");

                    // Check if the file exists
                    if (File.Exists(connectionStringFlag))
                    {
                        try
                        {
                            _logger.LogInformation("Detected a change of connection string.");
                            await SetAllConnectionStrings();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Detected a change of connection string flag file. Reload connection string failed: " + ex.Message);
                        }
                        finally
                        {
                            // The flag is deleted even when the reload failed, so a failed reload
                            // is not retried by later calls until a new flag is written.
                            File.Delete(connectionStringFlag);
                        }

                        _logger.LogInformation("Reload Hydra-Index");
                        try
                        {
                            Uri keyVaultUri = new Uri(_config["config:KeyVaultUri"]);
                            DefaultAzureCredential credential = new DefaultAzureCredential(false);
                            SecretClientOptions options = new SecretClientOptions(SecretClientOptions.ServiceVersion.V7_5)
                            {
                                Retry =
                                {
                                    Mode = RetryMode.Exponential,
                                    Delay = TimeSpan.FromSeconds(1),
                                    MaxDelay = TimeSpan.FromSeconds(10),
                                    MaxRetries = 5
                                }
                            };
                            SecretClient client = new SecretClient(keyVaultUri, credential, options);
                            // The call blocks on Result. A failure arrives wrapped in an
                            // AggregateException and is logged by the catch below, leaving the old
                            // Config.HydraIndex in place.
                            Config.HydraIndex = (client.GetSecretAsync("Hydra-Index").Result).Value.Value;
                            _logger.LogInformation("Setting Hydra-Index to: " + Config.HydraIndex);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Reload Hydra-Index failed: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Detected a change of connection string flag file. Reload connection string failed: " + ex.Message);
                }
                finally
                {
                    _semaphoreValidateConnectionString.Release();
                }
            }
        }

        static private void SetConnectionString(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            // Every string stored through here is normalised by SqlConnectionStringBuilder and
            // gets a pool limit of 600 connections, whatever value it had before.
            builder.MaxPoolSize = 600;
            _connectionString = builder.ConnectionString;
        }
        /// <summary>
        /// Returns false only when an exception occurs. When the app is terminating, the write is
        /// skipped and true is still returned.
        /// </summary>
        static async Task<bool> WriteListToDisk(string filePath, byte[] content)
        {
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(filePath)) == false)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
                if (Hydra.AppIsTerminating == false)
                {
                    // Write the byte array to the file
                    await File.WriteAllBytesAsync(filePath + ".A", content);

                    // delete if exist
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(filePath + ".A", filePath);
                }
            }
            catch (Exception ex)  // Catch the exception and handle it here.
            {
                _logger.LogError(ex, "Couldn't store data to disk. File: " + filePath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The text version of the byte writer, with the same ".A" write, delete and move steps,
        /// the same skip during termination and the same return values.
        /// </summary>
        static async Task<bool> WriteListToDisk(string filePath, string content)
        {
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(filePath)) == false)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }
                if (Hydra.AppIsTerminating == false)
                {
                    // Write the text to the file
                    await File.WriteAllTextAsync(filePath + ".A", content);

                    // delete if exist
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(filePath + ".A", filePath);
                }
            }
            catch (Exception ex)  // Catch the exception and handle it here.
            {
                _logger.LogError(ex, "Couldn't store data to disk. File: " + filePath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes up to 3 attempts and waits 800 ms after each one that throws. A missing file is
        /// not retried, and null is returned when neither the file nor its ".A" sibling exists.
        /// </summary>
        public static async Task<byte[]> ReadListFromDisk(string filePath)
        {
            byte[] content = null;
            bool failed = false;
            int reTry = 3;
            try
            {
                do
                {
                    failed = false;
                    try
                    {
                        // The final file is preferred. The ".A" sibling is read only when the
                        // final file is missing, as it is between the writer's delete and move.
                        if (File.Exists(filePath))
                        {
                            content = await File.ReadAllBytesAsync(filePath);
                            break;
                        }
                        else if (File.Exists(filePath + ".A"))
                        {
                            content = await File.ReadAllBytesAsync(filePath + ".A");
                        }
                    }
                    catch (Exception ex)  // Catch the exception and handle it here.
                    {
                        _logger.LogWarning(ex, $"Couldn't read from disk. Retry counter: {reTry} File: {filePath}");
                        failed = true;
                        await Task.Delay(800);
                    }
                    // The counter drops after every attempt. Three failing reads take it from 3 to
                    // 0 and end the loop with content still null.
                    reTry--;
                }
                while (failed && reTry > 0);
                if (content != null)
                {
                    return content;
                }
                return null;
            }
            catch (Exception ex)  // Catch the exception and handle it here.
            {
                _logger.LogError(ex, "Couldn't read from disk. File: " + filePath);
            }
            return null;
        }

        /// <summary>
        /// Has the same retry and ".A" fallback rules as ReadListFromDisk, but returns the file's
        /// text.
        /// </summary>
        public static async Task<string> ReadJsonListFromDisk(string filePath)
        {
            string content = null;
            bool failed = false;
            int reTry = 3;
            try
            {
                do
                {
                    failed = false;
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            content = await File.ReadAllTextAsync(filePath);
                            break;
                        }
                        else if (File.Exists(filePath + ".A"))
                        {
                            content = await File.ReadAllTextAsync(filePath + ".A");
                        }
                    }
                    catch (Exception ex)  // Catch the exception and handle it here.
                    {
                        _logger.LogWarning(ex, $"Couldn't read from disk. Retry counter: {reTry} File: {filePath}");
                        failed = true;
                        await Task.Delay(800);
                    }
                    reTry--;
                }
                while (failed && reTry > 0);
                if (content != null)
                {
                    return content;
                }
                return null;
            }
            catch (Exception ex)  // Catch the exception and handle it here.
            {
                _logger.LogError(ex, "Couldn't read from disk. File: " + filePath);
            }
            return null;
        }
    }
}
