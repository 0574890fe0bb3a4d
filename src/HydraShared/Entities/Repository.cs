/*
 * Stores host pool records and their statistics: host pool rows and statistic rows go through an
 * Entity Framework Core context, while a rolling window of short statistic samples per host pool
 * lives in the shared _hostPoolStatisticShortLists dictionary and is mirrored to one JSON file per
 * pool under Config.LocalHostPoolStatisticPath. Every database method opens its own
 * RepositoryContext and calls InitializeAsync with _connectionString and _logger before querying.
 * The upserts read existing rows untracked and match them by id, or in two of them also by scene
 * plus resource id. They then Add or Update the incoming instances before one SaveChangesAsync,
 * whose bool outcome decides the method's result. Local samples enter memory and disk through
 * LocalHostPoolStatisticDetailsAddAsync, are read back from disk by
 * LocalHostPoolStatisticsGetAsync, and are pruned by
 * LocalHostPoolStatisticDetailsDeleteOldDataAsync.
 */
using Microsoft.Extensions.Logging;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace HydraShared.Entities
{
    public static partial class Repository
    {
        /// <summary>
        /// Upserts a batch of host pools matched by id only. It returns true only when the single
        /// save at the end succeeds, and false on any exception.
        /// </summary>
        public static async Task<bool> HostPoolEntitiesSetAllAsync(List<HostPoolEntity> hostPoolEntities)
        {
            try
            {
                int index;
                IEnumerable<Guid> ids;
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);

                    // The Contains over these ids becomes one query for all candidate rows, so the
                    // database is hit once rather than once per entity.
                    ids = hostPoolEntities.Select(n => n.Id);
                    // AsNoTracking matters here: if these rows were tracked, calling Update with
                    // the incoming instance that has the same key would clash with the already
                    // tracked one.
                    var exl = await dbc.HostPools.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();

                    foreach (var hostPoolEntity in hostPoolEntities)
                    {
                        // A negative index means no stored row has this id, so the entity is
                        // inserted; otherwise the incoming instance replaces the stored one and
                        // every column is marked for update.
                        index = exl.FindIndex(n => n.Id == hostPoolEntity.Id);
                        if (index < 0)
                            await dbc.HostPools.AddAsync(hostPoolEntity);
                        else
                        {
                            exl[index] = hostPoolEntity;
                            dbc.HostPools.Update(exl[index]);
                        }
                    }

                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        /// <summary>
        /// Inserts or updates one host pool matched either by id or by the pair (Scene,
        /// ResourceId), and returns the saved entity or null on failure.
        /// </summary>
        public static async Task<HostPoolEntity?> HostPoolEntitySetOrUpdateAsync(HostPoolEntity hostPoolEntity, Scene scene, Correlation correlation)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);

                    var exl = await dbc.HostPools.AsNoTracking()
                        .Where(n => n.Id == hostPoolEntity.Id || (n.Scene == hostPoolEntity.Scene && n.ResourceId == hostPoolEntity.ResourceId))
                        .FirstOrDefaultAsync();

                    // Adopting the stored id turns a natural-key match into an update instead of a
                    // duplicate insert. For example, an incoming id X whose Scene and ResourceId
                    // match a stored row with id Y becomes Y.
                    hostPoolEntity.Id = exl?.Id ?? hostPoolEntity.Id;

                    // A new row always starts with a serialized default HostPoolConfiguration,
                    // whatever configuration the caller passed in.
                    if (exl == null || hostPoolEntity.Id == Guid.Empty)
                    {
                        hostPoolEntity.Configuration = JsonConvert.SerializeObject(new HostPoolConfiguration());
                        await dbc.HostPools.AddAsync(hostPoolEntity);
                    }
                    else
                    {
                        // On update the stored configuration wins. If it is empty, or differs from
                        // the incoming one under a culture-aware case-insensitive comparison, the
                        // stored value is copied over the incoming one, and a null stored value
                        // falls back to the default configuration.
                        if (string.IsNullOrEmpty(exl.Configuration) ||
                            !string.Equals(hostPoolEntity.Configuration, exl.Configuration, StringComparison.CurrentCultureIgnoreCase))
                            hostPoolEntity.Configuration = exl.Configuration ?? JsonConvert.SerializeObject(new HostPoolConfiguration());

                        dbc.HostPools.Update(hostPoolEntity);
                    }

                    if (await dbc.SaveChangesAsync())
                    {
                        return hostPoolEntity;
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't store or update data set", scene, correlation);
                return null;
            }
        }

        /// <summary>
        /// Bulk upsert for one scene. It loads that scene's host pools once and matches each
        /// incoming entity in memory by id or (Scene, ResourceId).
        /// </summary>
        public static async Task<bool> HostPoolsObjSetOrUpdateAsync(List<HostPoolEntity> hostPoolsEntities, Scene scene, Correlation correlation)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);

                    // Only rows whose Scene equals scene.Id are candidates, so an incoming entity
                    // belonging to a different scene will not find a match and is added.
                    var existingHostPools = await dbc.HostPools.AsNoTracking().Where(n => n.Scene == scene.Id).ToListAsync();

                    foreach (var hostPoolEntity in hostPoolsEntities)
                    {
                        var ex = existingHostPools.FirstOrDefault(n =>
                            n.Id == hostPoolEntity.Id || (n.Scene == hostPoolEntity.Scene && n.ResourceId == hostPoolEntity.ResourceId));

                        hostPoolEntity.Id = ex?.Id ?? hostPoolEntity.Id;

                        if (ex == null || hostPoolEntity.Id == Guid.Empty)
                        {
                            // Reached with a null match, which yields the default configuration,
                            // or with a match whose id is Guid.Empty, in which case that match's
                            // non-empty configuration is reused.
                            hostPoolEntity.Configuration = string.IsNullOrEmpty(ex?.Configuration)
                                ? JsonConvert.SerializeObject(new HostPoolConfiguration())
                                : ex.Configuration;
                            await dbc.HostPools.AddAsync(hostPoolEntity);
                        }
                        else
                        {
                            // The inner catch logs and moves on, for example when Update throws
                            // because another instance with the same key is already tracked. The
                            // rest of the batch is still saved.
                            try
                            {
                                if (string.IsNullOrEmpty(ex.Configuration) ||
                                    !string.Equals(hostPoolEntity.Configuration, ex.Configuration,
                                        StringComparison.CurrentCultureIgnoreCase))
                                    hostPoolEntity.Configuration = string.IsNullOrEmpty(ex.Configuration)
                                        ? JsonConvert.SerializeObject(new HostPoolConfiguration())
                                        : ex.Configuration;

                                dbc.HostPools.Update(hostPoolEntity);
                            }
                            catch (Exception)
                            {
                                _logger.LogWarning("Couldn't update a hostpool in a hostpool list", scene, correlation);
                            }
                        }
                    }

                    // One save commits all adds and updates together, so the result covers the
                    // whole batch.
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't store or update data set", scene, correlation);
                return false;
            }
        }

        /// <summary>
        /// Read-only lookup by id. It returns null when no row matches, and exceptions are not
        /// caught here.
        /// </summary>
        public static async Task<HostPoolEntity?> HostPoolEntityGetAsync(Guid id)
        {
            await using (var dbc = new RepositoryContext())
            {
                await dbc.InitializeAsync(_connectionString, _logger);
                return await dbc.HostPools.AsNoTracking().Where(n => n.Id == id).FirstOrDefaultAsync();
            }
        }

        /// <summary>
        /// Returns the host pool's Configuration JSON deserialized into HostPoolConfiguration. Any
        /// failure in the lookup or the parsing yields null.
        /// </summary>
        public static async Task<HostPoolConfiguration?> HostPoolEntityConfigurationGetAsync(Guid id)
        {
            await using (var dbc = new RepositoryContext())
            {
                await dbc.InitializeAsync(_connectionString, _logger);

                try
                {
                    var exl = await dbc.HostPools.AsNoTracking().Where(n => n.Id == id).FirstOrDefaultAsync();
                    return JsonConvert.DeserializeObject<HostPoolConfiguration>(exl?.Configuration);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// String overload: input that is not a GUID, such as "abc", returns Guid.Empty without
        /// touching the database.
        /// </summary>
        public static async Task<Guid> HostPoolEntityGetSceneIdAsync(string id)
        {
            if (Guid.TryParse(id, out Guid pid))
            {
                return await HostPoolEntityGetSceneIdAsync(pid);
            }

            return Guid.Empty;
        }

        public static async Task<Guid> HostPoolEntityGetSceneIdAsync(Guid id)
        {
            await using (var dbc = new RepositoryContext())
            {
                await dbc.InitializeAsync(_connectionString, _logger);

                try
                {
                    var exl = await dbc.HostPools.AsNoTracking().Where(n => n.Id == id).FirstOrDefaultAsync();
                    // When no row matches, reading Scene on the missing result throws, and the
                    // catch turns that into Guid.Empty.
                    return exl.Scene;
                }
                catch (Exception) { return Guid.Empty; }
            }
        }

        /// <summary>
        /// Writes only LastStatistic and ChangedUtc for the given id without loading the row first.
        /// The trace lines record elapsed seconds since stopClock at each step.
        /// </summary>
        public static async Task<bool> HostPoolEntityUpdateStatisticDataAsync(Guid id, string? statisticData)
        {
            DateTime stopClock = DateTime.UtcNow;
            
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);

                    _logger.LogTrace($"StopClock: HostPoolEntityUpdateStatisticDataAsync {id} - Step A {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                    // A stub holding just the key stands in for the stored row. Flagging the two
                    // properties as modified below attaches it, so the update sets only those
                    // columns.
                    var ent = new HostPoolEntity() { Id = id };

                    _logger.LogTrace($"StopClock: HostPoolEntityUpdateStatisticDataAsync {id} - Step B {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                    if (ent != null)
                    {
                        ent.LastStatistic = statisticData;
                        ent.ChangedUtc = DateTime.UtcNow;
                        // Without these IsModified flags the stub would not be written, and if the
                        // whole entity were marked modified its other, empty properties would
                        // overwrite the stored values.
                        dbc.Entry(ent).Property(r => r.ChangedUtc).IsModified = true;
                        dbc.Entry(ent).Property(r => r.LastStatistic).IsModified = true;

                        _logger.LogTrace($"StopClock: HostPoolEntityUpdateStatisticDataAsync {id} - Step C {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                        var ret = await dbc.SaveChangesAsync();

                        _logger.LogTrace($"StopClock: HostPoolEntityUpdateStatisticDataAsync {id} - Step D {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                        return ret;
                    }

                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the stored configuration with the serialized object. It returns false when the
        /// id is unknown or anything throws.
        /// </summary>
        public static async Task<bool> HostPoolEntityConfigurationSetAsync(Guid id, HostPoolConfiguration configuration)
        {
            await using (var dbc = new RepositoryContext())
            {
                await dbc.InitializeAsync(_connectionString, _logger);

                try
                {
                    // This query is tracked, unlike the others, so the loaded entity can be
                    // changed in place and saved.
                    var ent = await dbc.HostPools.Where(n => n.Id == id).FirstOrDefaultAsync();
                    if (ent != null)
                    {
                        ent.Configuration = JsonConvert.SerializeObject(configuration);
                        dbc.Entry(ent).Property(r => r.Configuration).IsModified = true;
                        return await dbc.SaveChangesAsync();
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static async Task<bool> HostPoolsDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    // SetCommandTimeout takes seconds, so 7200 allows this delete up to two hours.
                    dbc.Database.SetCommandTimeout(7200);
                    // ExecuteSqlRawAsync sends {0} as a parameter. The cutoff is passed as a
                    // string in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss), and rows with an
                    // older ChangedUtc are removed.
                    await dbc.Database.ExecuteSqlRawAsync(@"Delete
FROM HostPools 
WHERE ChangedUtc<{0};", dateTimeUtc.ToString("s"));
                    _logger.LogTrace("Removed older data from HostPools table");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}");
                return false;
            }
        }

        /// <summary>
        /// Prunes stale in-memory host pool lists and stale statistic files. It returns false if a
        /// dictionary removal fails or the scan throws.
        /// </summary>
        public static async Task<bool> LocalHostPoolStatisticDetailsDeleteOldDataAsync(Correlation? correlation=null)
        {
            bool ret = true;
            
            try
            {
                // Removing from a ConcurrentDictionary while enumerating it does not throw.
                foreach (var pair in _hostPoolStatisticShortLists)
                {
                    // The memory cutoff is the retention plus one hour. With a retention of 24, a
                    // list whose LastUpdate is more than 25 hours old is dropped.
                    if (pair.Value.LastUpdate < DateTime.UtcNow.AddHours(-Config.GlobalConfig.HostPoolStatisticDataRetentionInHours-1))
                    {
                        _logger.LogTrace($"Delete hostpool with id {pair.Key} from list");

                        // Remove shortlist
                        if (!_hostPoolStatisticShortLists.TryRemove(pair.Key, out _))
                        {
                            _logger.LogWarning("Couldn't remove hostpool statistic data from ram");
                            ret = false;
                        }
                    }
                }

                foreach (var path in Directory.GetFiles(Config.LocalHostPoolStatisticPath??""))
                {
                    // Files get one more hour than memory: with a retention of 24, a file last
                    // written over 26 hours ago is deleted.
                    if (System.IO.File.GetLastWriteTimeUtc(path) <
                        DateTime.UtcNow.AddHours(-Config.GlobalConfig.HostPoolStatisticDataRetentionInHours-2))
                    {
                        _logger.LogTrace($"Delete hostpool with data from disk: " + path);
                        // A failed delete of one file is logged and the loop continues with the
                        // remaining files.
                        try
                        {
                            System.IO.File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, $"Couldn't remove hostpool statistic data from disk ({path})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't remove hostpool statistic data");
                ret = false;
            }

            _logger.LogInformation($"Cleaning up HostPoolStatisticData finished. Number of stored host pools: {_hostPoolStatisticShortLists.Count}");
            return ret;
        }

        /// <summary>
        /// Converts a detail into a short sample, appends it to the pool's in-memory window, and
        /// rewrites that pool's JSON file. It returns true even when only the disk write failed.
        /// </summary>
        public static async Task<bool> LocalHostPoolStatisticDetailsAddAsync(Guid hostPoolId, HostPoolStatisticDetail hostPoolStatisticDetail, Correlation? correlation=null)
        {
            if (correlation == null) { correlation = new Correlation(); } 

            try
            {
                var hostData = new HostPoolStatisticShortEntity()
                {
                    DateTimeUtc = hostPoolStatisticDetail.DateTimeUtc,
                    UserCapacityNow = hostPoolStatisticDetail.UserCapacityNow,
                    UserSessions = hostPoolStatisticDetail.UserSessions,
                    UserSessionsConnected =
                        hostPoolStatisticDetail.UserSessionsConnected,
                    SessionHostsStarting = hostPoolStatisticDetail.SessionHostsStarting,
                    SessionHostsInCreation = hostPoolStatisticDetail.SessionHostsInCreation,
                    SessionHostsStopping =
                        hostPoolStatisticDetail.SessionHostsStopping,
                    SessionHostsInDeletion =
                        hostPoolStatisticDetail.SessionHostsInDeletion,
                    SessionHostsAvailable =
                        hostPoolStatisticDetail.SessionHostsAvailable,
                    UserSessionsPerHost = hostPoolStatisticDetail.UserSessionsPerHost
                };

                // Init HostPool in dictionary
                if (!_hostPoolStatisticShortLists.TryGetValue(hostPoolId, out var hostPoolStatisticShortList) ||
                    hostPoolStatisticShortList == null)
                {
                    // The new list is registered before loading, so later calls for this id reuse
                    // it instead of reading the file again.
                    hostPoolStatisticShortList = new HostPoolStatisticShortList();
                    _hostPoolStatisticShortLists[hostPoolId] = hostPoolStatisticShortList;

                    // {id}.json is preferred. {id}.A.json is the temporary file written below and
                    // remains only when a write stopped before its final move.
                    if (System.IO.File.Exists(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json")))
                    {
                        var fileTx =
                            await System.IO.File.ReadAllTextAsync(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json"));
                        hostPoolStatisticShortList.HostPoolStatisticShortEntities =
                            JsonConvert.DeserializeObject<List<HostPoolStatisticShortEntity>>(fileTx);
                    }
                    else if (System.IO.File.Exists(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.A.json")))
                    {
                        var fileTx =
                            await System.IO.File.ReadAllTextAsync(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.A.json"));
                        hostPoolStatisticShortList.HostPoolStatisticShortEntities =
                            JsonConvert.DeserializeObject<List<HostPoolStatisticShortEntity>>(fileTx);
                    }
                }

                // Prunes samples older than the retention window before appending the new one,
                // which bounds the list and the file size.
                hostPoolStatisticShortList.HostPoolStatisticShortEntities.RemoveAll(n => n.DateTimeUtc < DateTime.UtcNow.AddHours(-Config.GlobalConfig.HostPoolStatisticDataRetentionInHours));

                hostPoolStatisticShortList.HostPoolStatisticShortEntities.Add(hostData);
                hostPoolStatisticShortList.LastUpdate = DateTime.UtcNow;

                //write to disk
                try
                {
                    // Disk writes are skipped while the app is terminating; the in-memory update
                    // above still happens.
                    if (!Hydra.AppIsTerminating)
                    {
                        // Write-then-swap: the full list goes to .A.json first, then the old .json
                        // is deleted and .A.json is renamed. If this stops midway, the last
                        // complete copy survives for the loader above.
                        await System.IO.File.WriteAllTextAsync(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.A.json"),
                            JsonConvert.SerializeObject(hostPoolStatisticShortList.HostPoolStatisticShortEntities));
                        if (System.IO.File.Exists(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json")))
                        {
                            System.IO.File.Delete(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json"));
                        }
                        System.IO.File.Move(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.A.json"),
                            Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json"));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        $"Couldn't store statistic data locally while writing to disk. Hostpool-Id: {hostPoolId}");
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"Couldn't store/read statistic data locally. Hostpool-Id: {hostPoolId}");
            }

            return false;
        }

        /// <summary>
        /// Reads a pool's samples from its JSON file, sorted oldest first by DateTimeUtc. The file
        /// holds serialized short entities, so fields carry over to HostPoolStatisticDetail by
        /// matching property names.
        /// </summary>
        public static async Task<List<HostPoolStatisticDetail>> LocalHostPoolStatisticsGetAsync(Guid hostPoolId, Correlation? correlation=null)
        {
            if (correlation == null) { correlation = new Correlation(); }
            
            // Up to five attempts with a 300 ms pause after each failure. This also covers the
            // short gap between a writer's delete and rename, when {id}.json does not exist; after
            // five failures an empty list is returned.
            int retryCounter = 5;

            do
            {
                try
                {
                    using StreamReader file = new StreamReader(Path.Combine(Config.LocalHostPoolStatisticPath, $"{hostPoolId}.json"));
                    return JsonConvert.DeserializeObject<List<HostPoolStatisticDetail>>(await file.ReadToEndAsync()).OrderBy(n => n.DateTimeUtc).ToList();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Couldn't read statistic data locally");
                    await Task.Delay(300);
                }

                retryCounter--;
            } while (retryCounter > 0);

            return new List<HostPoolStatisticDetail>();  
        }

        public static async Task<bool> HostPoolStatisticDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    dbc.Database.SetCommandTimeout(7200);
                    // SQL Server batched delete: SET ROWCOUNT 200 caps each DELETE at 200 rows,
                    // the GOTO repeats until none are left, and ROWCOUNT is reset to 0. The cutoff
                    // is compared as ticks against TicksUtc.
                    await dbc.Database.ExecuteSqlRawAsync(@"SET ROWCOUNT 200; delete_more: DELETE FROM HostPoolStatistics WHERE TicksUtc < {0};If @@ROWCOUNT > 0 GOTO delete_more;SET ROWCOUNT 0;", dateTimeUtc.Ticks);
                    _logger.LogTrace("Removed older data from HostPoolStatistics table");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}");
                return false;
            }
        }

        /// <summary>
        /// Inserts one statistic row keyed by ticks and host pool id, with the whole detail
        /// serialized as JSON into Details. The trace lines record elapsed seconds per step.
        /// </summary>
        public static async Task<bool> HostPoolStatisticAddAsync(long ticksUtc, Guid hostPoolId, HostPoolStatisticDetail hostPoolStatisticDetail, Scene scene, Correlation correlation)
        {
            try
            {
                DateTime stopClock = DateTime.UtcNow;
                _logger.LogTrace($"StopClock: HostPoolStatisticAddAsync {hostPoolId} - Step A {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);

                    _logger.LogTrace($"StopClock: HostPoolStatisticAddAsync {hostPoolId} - Step B {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                    var hostData = new HostPoolStatisticEntity()
                    {
                        TicksUtc = ticksUtc,
                        HostPoolId = hostPoolId,
                        Details = JsonConvert.SerializeObject(hostPoolStatisticDetail)
                    };

                    await dbc.HostPoolStatistics.AddAsync(hostData);

                    _logger.LogTrace($"StopClock: HostPoolStatisticAddAsync {hostPoolId} - Step C {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                    var ret = await dbc.SaveChangesAsync();

                    _logger.LogTrace($"StopClock: HostPoolStatisticAddAsync {hostPoolId} - Step D {DateTime.UtcNow.Subtract(stopClock).TotalSeconds} seconds");

                    return ret;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't store or update data set", scene, correlation);
                return false;
            }
        }
    }
}
