/*
 * Reads and writes jobs, host pool statistics and log rows through a new RepositoryContext on each
 * call, keeps per-user reminder records as JSON files on local disk, and chooses a working
 * database connection string from Key Vault. Each database method builds and initializes its own
 * context from the shared _connectionString and _logger, so whatever SetAllConnectionStrings last
 * set decides which database they reach. Failures are logged as warnings and turned into an empty
 * list, null, false or a default entity instead of being rethrown. Reading a reminder first prunes
 * old reminder files, then looks up the file named by the hashed user name.
 */
using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using HydraShared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static HydraShared.AzureServices;

namespace HydraShared.Entities
{
    public static partial class Repository
    {
        /// <summary>
        /// Returns the statistic rows of one host pool from the last lastMinutesBackFromUtc
        /// minutes, oldest first, each row's Details JSON turned into a HostPoolStatisticDetail;
        /// any failure gives an empty list.
        /// </summary>
        public static async Task<List<HostPoolStatisticDetail>> HostPoolStatisticsGetWithoutKeyAsync(int lastMinutesBackFromUtc, Guid hostPoolId, Correlation? correlation = null)
        {
            if (correlation is null) { correlation = new Correlation(); }

            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);
                // The three-minute timeout leaves room for wide time ranges that return many rows.
                dbc.Database.SetCommandTimeout(180); //3 minutes
                var tempDate = DateTime.UtcNow;
                tempDate = tempDate.AddMinutes(-lastMinutesBackFromUtc);
                // The cutoff is compared as DateTime ticks; for 60 minutes it is UtcNow minus
                // 36,000,000,000 ticks, and rows at or after it are kept.
                var ticksFrom = tempDate.Ticks;

                // Only the columns needed are projected, and sorting by TicksUtc ascending keeps
                // the result in time order.
                var entities = await dbc.HostPoolStatistics.AsNoTracking().Where(n => n.HostPoolId == hostPoolId && n.TicksUtc >= ticksFrom).Select(item => new HostPoolStatisticEntity
                {
                    HostPoolId = hostPoolId,
                    Details = item.Details,
                    TicksUtc = item.TicksUtc,
                }).OrderBy(m => m.TicksUtc).ToListAsync();

                var result = new List<HostPoolStatisticDetail>();

                foreach (var entity in entities)
                {
                    // A Details value holding the JSON literal null adds a null entry, while
                    // malformed JSON throws, and the catch then replaces all rows already read
                    // with an empty list.
                    result.Add(JsonConvert.DeserializeObject<HostPoolStatisticDetail>(entity.Details));
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't get data", correlation);
            }

            return new List<HostPoolStatisticDetail>();
        }


        public static async Task<List<Job>> JobsGetAsync(Boolean includeDisabled = false)
        {
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);
                
                // For includeDisabled false the filter reduces to IsEnabled, so only enabled jobs
                // come back; for true it reduces to IsEnabled || !IsEnabled, so every job comes
                // back.
                return await dbc.Jobs.AsNoTracking().Where(z=>z.IsEnabled || z.IsEnabled != includeDisabled).ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", ""); // general error
                // Null, not an empty list, tells callers that the query itself failed.
                return null;
            }
        }

        public static async Task<Job> JobGetAsync(Guid id)
        {
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);

                // Null covers both a missing id and a failed query.
                return await dbc.Jobs.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", ""); // general error
                return null;
            }
        }

        public static async Task<Job> JobGetAsync(JobType type, Guid target)
        {
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);

                // The match needs both target and type; with several matches no order is given, so
                // which row comes back is up to the database.
                return await dbc.Jobs.AsNoTracking().FirstOrDefaultAsync(n => n.Target == target && n.Type == type);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", ""); // general error
                return null;
            }
        }

        /// <summary>
        /// Inserts the job when its Id is unknown, otherwise overwrites the stored row; returns
        /// false when a system job is protected or saving fails.
        /// </summary>
        public async static Task<Boolean> JobsSetOrUpdateAsync(Job job, Boolean allowOverwriteSystemJob = true)
        {
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);

                // The lookup uses AsNoTracking so the context tracks no copy with this Id, which
                // lets Update attach the passed job without a key conflict.
                var result = await dbc.Jobs.AsNoTracking().FirstOrDefaultAsync(n => n.Id == job.Id);
                if (result == null)
                {
                    await dbc.Jobs.AddAsync(job);
                }
                else
                {
                    // The type is taken from the stored row, not the incoming job, so a stored
                    // system job stays protected even if the new object carries another type.
                    if(result.Type == JobType.System && !allowOverwriteSystemJob)
                    {
                        _logger.LogWarning("Couldn't update a system job", "");
                        return false;
                    }

                    // Update marks every property as modified, so the whole stored row takes the
                    // values of the passed object.
                    dbc.Jobs.Update(job);
                }

                await dbc.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", ""); // general error
                return false;
            }
        }

        #region spReminder

        /// <summary>
        /// Deletes files in the local reminder folder whose last write is older than
        /// Config.SpReminderIntervalMonth months; returns false only when the folder can't be
        /// listed.
        /// </summary>
        public static async Task<Boolean> SpReminderDeleteOldDataAsync(Correlation correlation = null)
        {
            var result = true;

            try
            {
                // A null path becomes an empty string, which Directory.GetFiles rejects with an
                // exception, so this case ends in the outer catch and a false result.
                var extFiles = Directory.GetFiles(Config.LocalSpReminderPath ?? "");

                foreach (var file in extFiles)
                {
                    // With an interval of 6, a file written seven months ago is deleted and one
                    // written five months ago is kept.
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddMonths(-Config.SpReminderIntervalMonth))
                    {
                        _logger.LogTrace("Delete spReminder with data from disk: " + file);
                        // A failed delete of one file is logged and the loop continues; it doesn't
                        // change the result.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Couldn't remove spReminder from disk (" + file + ")");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't remove spReminder data");
                result = false;
            }

            _logger.LogInformation("Cleaning up spReminder finished.");

            return result;
        }

        /// <summary>
        /// Records that the user was just reminded by writing a JSON file named after the hash of
        /// the lowercased user name; returns false only for an empty name or an error outside the
        /// disk write.
        /// </summary>
        public static async Task<Boolean> LocalSpReminderAddAsync(String upn, Correlation? correlation = null)
        {
            if (correlation is null) { correlation = new Correlation(); }

            if (String.IsNullOrEmpty(upn)) { return false; }

            try
            {
                // Lowercasing makes differently cased forms of the same name hash to one file.
                upn = upn.ToLower();

                // The entity keeps only the hash, so the plain user name isn't written into the
                // file.
                var newEntity = new SpReminderEntity()
                {
                    Upn = upn.GetHash(),
                    LastReminded = DateTime.UtcNow
                };

                try
                {
                    // While the app is terminating nothing is written, yet the method still
                    // returns true.
                    if (!Hydra.AppIsTerminating)
                    {
                        var hash = upn.GetHash();
                        // Writing to a temporary .A.json file first and then moving it over the
                        // final name keeps readers from seeing a half-written hash.json.
                        await File.WriteAllTextAsync(Path.Combine(Config.LocalSpReminderPath, hash + ".A.json"), JsonConvert.SerializeObject(newEntity));

                        if(File.Exists(Path.Combine(Config.LocalSpReminderPath, hash + ".json")))
                        {
                            // The old file is removed first because File.Move here doesn't
                            // overwrite an existing target.
                            File.Delete(Path.Combine(Config.LocalSpReminderPath, hash + ".json"));
                        }
                        
                        File.Move(Path.Combine(Config.LocalSpReminderPath, hash + ".A.json"), Path.Combine(Config.LocalSpReminderPath, hash + ".json"));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Couldn't store data locally while writing to disk. Upn: " + upn);
                }

                // Reached even when the inner disk write failed, so true doesn't guarantee the
                // file exists.
                return true;

            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't store/read data locally. Upn: " + upn);
            }

            return false;
        }

        /// <summary>
        /// Returns the stored reminder for a user, or a new default entity when the name is empty,
        /// no file exists or reading keeps failing.
        /// </summary>
        public static async Task<SpReminderEntity> LocalSpReminderGetAsync(String upn, Correlation? correlation = null)
        {
            if (correlation is null) { correlation = new Correlation(); }

            if (String.IsNullOrEmpty(upn)) { return new SpReminderEntity(); }

            try
            {
                //clean up first
                await SpReminderDeleteOldDataAsync(null);

                upn = upn.ToLower();

                // Up to five attempts, 300 ms apart, cover the brief gap while
                // LocalSpReminderAddAsync swaps files; a user with no file also goes through all
                // five, costing about 1.5 seconds.
                var retryCounter = 5;

                do
                {
                    try
                    {
                        var hash = upn.GetHash();

                        using (StreamReader file = new(Path.Combine(Config.LocalSpReminderPath, hash + ".json")))
                        {
                            return JsonConvert.DeserializeObject<SpReminderEntity>(await file.ReadToEndAsync());
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Couldn't read data locally");
                        await Task.Delay(300);
                    }

                    retryCounter -= 1;
                } while (retryCounter > 0);

                return new SpReminderEntity();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't read data locally");
            }

            return new SpReminderEntity();
        }
        #endregion

        public static async Task<Boolean> LogsSetAsync(List<Log> logs)
        {
            return true;
        }

        public static async Task<Boolean> LogsDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);
                // The two-hour timeout allows for the batched delete below to run through a large
                // table.
                dbc.Database.SetCommandTimeout(7200); //2 hour

                // SET ROWCOUNT 200 limits each DELETE to 200 rows, the label loop repeats until a
                // pass deletes nothing, and SET ROWCOUNT 0 lifts the limit again; the cutoff goes
                // in as a parameter in sortable yyyy-MM-ddTHH:mm:ss form.
                await dbc.Database.ExecuteSqlRawAsync("SET ROWCOUNT 200; delete_more: DELETE FROM Logs WHERE DateTimeUtc < {0};If @@ROWCOUNT > 0 GOTO delete_more;SET ROWCOUNT 0;", dateTimeUtc.ToString("s"));

                _logger.LogTrace("Removed older data from Logs table");

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", " ");
                return false;
            }
        }


        /// <summary>
        /// Sets the shared _runningFromPortal flag; no method here clears it again.
        /// </summary>
        public static void RunningFromPortal()
        {
            _runningFromPortal = true;
        }

        /// <summary>
        /// Picks the database connection string: the configured value first, then the current Key
        /// Vault secret, then, if that can't connect, the newest older secret version that can.
        /// </summary>
        public static async Task SetAllConnectionStrings()
        {
            // Set before the semaphore and Key Vault calls, so this value stays in effect when Key
            // Vault can't be reached.
            SetConnectionString(_config["Hydra-DbConnectionString"]);

            await _semaphoreSlimSetAllConnectionStrings.WaitAsync();
            try
            {
                // "newest" stays as the logged version only when Key Vault returns no secret
                // value.
                var currentVersion = "newest";
                var kvUri = new Uri(_config["config:KeyVaultUri"]);
                // Interactive sign-in is excluded, so only non-interactive credential sources are
                // tried.
                var cacheCredential = new DefaultAzureCredential(includeInteractiveCredentials: false);
                // Retries wait about 1 second, grow exponentially up to 10 seconds, and stop after
                // 5 retries.
                var client = new SecretClient(kvUri, cacheCredential, new SecretClientOptions(SecretClientOptions.ServiceVersion.V7_5)
                {
                    Retry =
                {
                    Mode = RetryMode.Exponential,
                    Delay = TimeSpan.FromSeconds(1),
                    MaxDelay = TimeSpan.FromSeconds(10),
                    MaxRetries = 5
                }
                });
                var secretVersions = new List<KeyVaultSecret>();
                var now = DateTimeOffset.UtcNow;

                _logger.LogInformation("Getting current ConnectionString from KeyVault");
                var connectionString = await client.GetSecretAsync("Hydra-DbConnectionString");
                if (connectionString != null && connectionString.Value != null)
                {
                    SetConnectionString(connectionString.Value.Value);

                    currentVersion = connectionString.Value.Properties.Version;

                    // Older versions are looked at only when the current secret fails the
                    // connection test; otherwise it stays in use.
                    if ((await TestSqlServerConnection(_connectionString)).Item1 == SqlConnectionType.Failed)
                    {
                        _logger.LogInformation("Getting older ConnectionStrings while the main string is not working.");

                        await foreach (var secretProperty in client.GetPropertiesOfSecretVersionsAsync("Hydra-DbConnectionString"))
                        {
                            if (secretProperty.Enabled.GetValueOrDefault())
                            {
                                var isInValidPeriod = (!secretProperty.NotBefore.HasValue || secretProperty.NotBefore.Value <= now)
                                    && (!secretProperty.ExpiresOn.HasValue || secretProperty.ExpiresOn.Value > now);

                                // Keeps enabled versions that are inside their NotBefore and
                                // ExpiresOn window, plus the current version whatever its window.
                                if (isInValidPeriod || string.Equals(secretProperty.Version, currentVersion, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    KeyVaultSecret versionedConnectionString = await client.GetSecretAsync("Hydra-DbConnectionString", secretProperty.Version);
                                    secretVersions.Add(versionedConnectionString);
                                }
                            }
                        }

                        // The current version is left out, candidates run newest first, and
                        // DistinctBy keeps only the newest of versions sharing one value, so each
                        // distinct string is tested once.
                        foreach (var oldConnectionString in secretVersions.Where(n =>
                                    !string.Equals(n.Properties.Version, currentVersion))
                                .OrderByDescending(n => n.Properties.CreatedOn).DistinctBy(s => s.Value).ToList())
                        {
                            if (!string.IsNullOrEmpty(oldConnectionString.Value))
                            {
                                _logger.LogInformation("Testing connection string version " + oldConnectionString.Properties.Version);
                                // The first version that doesn't report Failed becomes the
                                // connection string and ends the search; if none passes, the
                                // failing current secret stays set.
                                if ((await TestSqlServerConnection(oldConnectionString.Value)).Item1 != SqlConnectionType.Failed)
                                {
                                    currentVersion = oldConnectionString.Properties.Version;
                                    SetConnectionString(oldConnectionString.Value);
                                    break;
                                }
                            }
                        }
                    }
                }

                _logger.LogInformation("ConnectionString version is: " + currentVersion);
            }
            catch (Exception)
            {
                // Any exception leaves the connection string that was last set, whether from
                // configuration or Key Vault.
                _logger.LogWarning("Cannot get all values of the ConnectionString from KeyVault. Using default connection string.");
                return;
            }
            finally
            {
                // Releasing in finally frees the semaphore on success, on error and on the early
                // return alike.
                _semaphoreSlimSetAllConnectionStrings.Release();
            }
        }
    }
}
