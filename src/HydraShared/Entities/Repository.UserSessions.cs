/*
 * Stores and queries user session records, either in a database through RepositoryContext or in a
 * static in-memory list that is mirrored to a file. Config.UseLocalDbUserSessions chooses between
 * them on each call. Each public reader has a database form and a local form. Database forms open
 * and dispose their own context. Local forms first refresh the list from disk when that is due,
 * then read it under a one-slot semaphore. UserSessionsObjLocalDbSetOrUpdateAsync merges incoming
 * sessions into the list, prunes stale and duplicate entries and saves, while errors anywhere are
 * logged and turned into 0, null or false.
 */
using System.Collections.Concurrent;
using MemoryPack;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace HydraShared.Entities;

public static partial class Repository
{
    /// <summary>
    /// Counts distinct Upn values among sessions whose ChangedUtc plus
    /// ShowOnlyUpdatedInTheLastSeconds is later than now. With 300 seconds, a session changed 200
    /// seconds ago counts and one changed 400 seconds ago does not. A user with several fresh
    /// sessions counts once.
    /// </summary>
    public static async Task<int> UserSessionsEntityDistinctUserCountAsync(Correlation correlation = null)
    {
        // Local mode never touches the database; the local counterpart applies the same freshness
        // filter to the in-memory list.
        if (Config.UseLocalDbUserSessions)
        {
            return await UserSessionsEntityLocalDbDistinctUserCountAsync(correlation);
        }

        try
        {
            // A new context is created and disposed on each call, so no tracked state carries
            // across calls, and AsNoTracking keeps the query read-only.
            var dbc = new RepositoryContext();
            try
            {
                await dbc.InitializeAsync(_connectionString, _logger, false);
                return await dbc.UserSessions.Where(
                        n => n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow).Select(m=>m.Upn)
                    .AsNoTracking().Distinct().CountAsync();
            }
            finally
            {
                if (dbc != null)
                {
                    await dbc.DisposeAsync();
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure, including connection or initialization errors, is logged and reported
            // as 0, so a caller cannot tell no users from a failed query.
            _logger.LogWarning(exception, "Couldn't get data sets", correlation,
                nameof(UserSessionsEntityDistinctUserCountAsync));
            return 0;
        }
    }

    public static async Task<int> UserSessionsEntityLocalDbDistinctUserCountAsync(Correlation correlation = null)
    {
        // Refreshes the cached list from disk if the reload interval has passed, before taking the
        // list semaphore.
        await UserSessionsObjLocalDbLoadAsync();

        // Held for the whole query so UserSessionsObjLocalDbSetOrUpdateAsync cannot change the
        // list while it is enumerated, and released in finally even on error.
        await SemaphoreSlimUserSessionEntity.WaitAsync();
        try
        {
            return _userSessionEntities.Where(n => n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow).Select(m => m.Upn).Distinct().Count();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get local data sets", correlation,
                nameof(UserSessionsEntityLocalDbDistinctUserCountAsync));
            return 0;
        }
        finally
        {
            SemaphoreSlimUserSessionEntity.Release();
        }
    }

    /// <summary>
    /// Returns fresh sessions for one host pool, or for every host pool when hostPoolId is
    /// Guid.Empty. It returns null on failure but an empty list when nothing matches, so callers
    /// must handle both.
    /// </summary>
    public static async Task<List<UserSessionEntity>> UserSessionsOverviewGetAsync(Guid hostPoolId, Correlation correlation = null)
    {
        if (Config.UseLocalDbUserSessions)
        {
            return await UserSessionsLocalDbOverviewGetAsync(hostPoolId, correlation);
        }
        try
        {
            var dbc = new RepositoryContext();
            try
            {
                await dbc.InitializeAsync(_connectionString, _logger, false);
               return await dbc.UserSessions.Where(
                        n => (hostPoolId == Guid.Empty || n.HostPoolId == hostPoolId) && n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow)
                   .AsNoTracking().ToListAsync();
            } finally
            {
                if (dbc != null)
                {
                    await dbc.DisposeAsync();
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get data sets", correlation,
                nameof(UserSessionsOverviewGetAsync));
            return null;
        }
    }
    
    /// <summary>
    /// ToList builds a new list before the semaphore is released, but the entities in it are the
    /// same objects held in the shared cache.
    /// </summary>
    public static async Task<List<UserSessionEntity>> UserSessionsLocalDbOverviewGetAsync(Guid hostPoolId, Correlation correlation = null)
    {
        await UserSessionsObjLocalDbLoadAsync();

        await SemaphoreSlimUserSessionEntity.WaitAsync();
        try
        {
            return _userSessionEntities.Where(
                n => (hostPoolId == Guid.Empty || n.HostPoolId == hostPoolId) && n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow).ToList();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get local data sets", correlation,
                nameof(UserSessionsLocalDbOverviewGetAsync));
            return null;
        }
        finally
        {
            SemaphoreSlimUserSessionEntity.Release();
        }
    }
    
    /// <summary>
    /// Returns fresh sessions for one Upn. Here the comparison runs in the database query, while
    /// the local form ignores case.
    /// </summary>
    public static async Task<List<UserSessionEntity>> UserSessionsOverviewByUserGetAsync(string upn, Correlation correlation = null)
    {
        if (Config.UseLocalDbUserSessions)
        {
            return await UserSessionsLocalDbOverviewByUserGetAsync(upn, correlation);
        }
        try
        {
            var dbc = new RepositoryContext();
            try
            {
                await dbc.InitializeAsync(_connectionString, _logger, false);
                return await dbc.UserSessions.Where(
                        n => string.Equals(n.Upn,upn) && n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow)
                    .AsNoTracking().ToListAsync();
            }
            finally
            {
                if (dbc != null)
                {
                    await dbc.DisposeAsync();
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get data sets", correlation,
                nameof(UserSessionsOverviewByUserGetAsync));
            return null;
        }
    }
    
    public static async Task<List<UserSessionEntity>> UserSessionsLocalDbOverviewByUserGetAsync(string upn, Correlation correlation = null)
    {
        await UserSessionsObjLocalDbLoadAsync();

        await SemaphoreSlimUserSessionEntity.WaitAsync();
        try
        {
            // CurrentCultureIgnoreCase makes upn values that differ only in letter case match the
            // same sessions.
            return _userSessionEntities.Where(
                n => string.Equals(n.Upn, upn, StringComparison.CurrentCultureIgnoreCase) && n.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds) > DateTime.UtcNow).ToList();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get local data sets", correlation,
                nameof(UserSessionsLocalDbOverviewByUserGetAsync));
            return null;
        }
        finally
        {
            SemaphoreSlimUserSessionEntity.Release();
        }
    }

    /// <summary>
    /// Looks up one session by Id with no freshness filter, so an old row is still returned; null
    /// when not found or on error.
    /// </summary>
    public static async Task<UserSessionEntity> UserSessionEntityGetAsync(Guid userSessionId, Correlation correlation = null)
    {
        if (Config.UseLocalDbUserSessions)
        {
            return await UserSessionEntityLocalDbGetAsync(userSessionId, correlation);
        }
        try
        {
            var dbc = new RepositoryContext();
            try
            {
                await dbc.InitializeAsync(_connectionString, _logger, false);
                return await dbc.UserSessions.Where(
                        n => n.Id == userSessionId)
                    .AsNoTracking().FirstOrDefaultAsync();
            }
            finally
            {
                if (dbc != null)
                {
                    await dbc.DisposeAsync();
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get data sets", correlation,
                nameof(UserSessionEntityGetAsync));
            return null;
        }
    }

    public static async Task<UserSessionEntity> UserSessionEntityLocalDbGetAsync(Guid userSessionId, Correlation correlation = null)
    {
        await UserSessionsObjLocalDbLoadAsync();

        await SemaphoreSlimUserSessionEntity.WaitAsync();
        try
        {
            // Also not filtered by age: only entries pruned by
            // UserSessionsObjLocalDbSetOrUpdateAsync stop being found.
            return _userSessionEntities.FirstOrDefault(n => n.Id == userSessionId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Couldn't get local data sets", correlation,
                nameof(UserSessionEntityLocalDbGetAsync));
            return null;
        }
        finally
        {
            SemaphoreSlimUserSessionEntity.Release();
        }
    }

    /// <summary>
    /// One-slot semaphore that serializes each local reader and the merge over
    /// _userSessionEntities.
    /// </summary>
    private static readonly SemaphoreSlim SemaphoreSlimUserSessionEntity = new (1, 1);

    /// <summary>
    /// Merges incoming sessions into the cached list, prunes it and writes it to disk, returning
    /// false if any step throws. Incoming objects are stored by reference and their Id is
    /// overwritten.
    /// </summary>
    public static async Task<bool> UserSessionsObjLocalDbSetOrUpdateAsync(List<UserSessionEntity> userSessionsEntity, Correlation correlation)
    {
        try
        {
            // Taken before the index maps are built so they stay consistent with the list until
            // the save completes.
            await SemaphoreSlimUserSessionEntity.WaitAsync();

            // Two lookups built from the current list: Id text to position, and "Scene;lower-cased
            // ResourceId" to position. Where a key repeats, the later position wins.
            Dictionary<string, int> idAndIndex = new Dictionary<string, int>();
            Dictionary<string, int> resourceIdAndIndex = new Dictionary<string, int>();

            var i = 0;
            // Exceptions while building the maps are swallowed, which can leave them partly
            // filled; later lookups then use the linear fallback or fail into the outer catch.
            try
            {
                foreach (var userSessionEntity in _userSessionEntities)
                {
                    idAndIndex[userSessionEntity.Id.ToString()] = i;
                    resourceIdAndIndex[$"{userSessionEntity.Scene};{userSessionEntity.ResourceId?.ToLower()}"] = i;
                    i++;
                }
            }
            catch {}
            
            foreach (var userSessionEntity in userSessionsEntity)
            {
                var index = -1;
                try
                {
                    // Matches by Id first and only then by Scene with case-insensitive ResourceId,
                    // so a session re-reported under a new Id still replaces its old entry.
                    if (idAndIndex.ContainsKey(userSessionEntity.Id.ToString()))
                    {
                        index = idAndIndex[userSessionEntity.Id.ToString()];
                    }
                    if (index < 0)
                    {
                        // ResourceId is not null-checked here, so a null value throws and the
                        // catch below handles the match.
                        if (resourceIdAndIndex.ContainsKey($"{userSessionEntity.Scene};{userSessionEntity.ResourceId.ToLower()}"))
                        {
                            index = resourceIdAndIndex[$"{userSessionEntity.Scene};{userSessionEntity.ResourceId.ToLower()}"];
                        }
                    }
                }
                catch (Exception)
                {
                    // Fallback linear search on Id, or on Scene plus ResourceId compared exactly,
                    // without the lower-casing the maps use.
                    index = _userSessionEntities.FindIndex(n => n.Id == userSessionEntity.Id || n.Scene == userSessionEntity.Scene && n.ResourceId == userSessionEntity.ResourceId);
                }
                
                if (index > -1)
                {
                    // The incoming item takes over the stored Id, then replaces the entry.
                    userSessionEntity.Id = _userSessionEntities[index].Id;
                    _userSessionEntities[index] = userSessionEntity;
                }
                else
                {
                    // An unmatched item gets a fresh Id, replacing any Id the caller set. New
                    // items are not added to the maps, so two unmatched items sharing Scene and
                    // ResourceId are both appended and the duplicate pass keeps the later one.
                    userSessionEntity.Id = Guid.NewGuid();
                    _userSessionEntities.Add(userSessionEntity);
                }
            }
            
            // Remove old and duplicates
            var threshold = DateTime.UtcNow.AddSeconds(-Config.ShowOnlyUpdatedInTheLastSeconds);

            var userSessionEntitiesToRemove = new List<UserSessionEntity>();

            // Rebuilt because replacements and appends changed the list, and the duplicate check
            // needs positions in the merged list.
            idAndIndex = new Dictionary<string, int>();
            resourceIdAndIndex = new Dictionary<string, int>();

            i = 0;
            try
            {
                foreach (var userSessionEntity in _userSessionEntities)
                {
                    idAndIndex[userSessionEntity.Id.ToString()] = i;
                    resourceIdAndIndex[$"{userSessionEntity.Scene};{userSessionEntity.ResourceId?.ToLower()}"] = i;
                    i++;
                }
            }
            catch {}
            // Stale entries are marked and skipped before the duplicate check; with 300 seconds,
            // anything changed more than 300 seconds ago is removed.
            for (var index = 0; index < _userSessionEntities.Count; index++) // Remove old
            {
                if (_userSessionEntities[index].ChangedUtc < threshold)
                {
                    userSessionEntitiesToRemove.Add(_userSessionEntities[index]);
                    continue;
                }

                // resourceIdAndIndex holds the last entry of each Scene and ResourceId, so an
                // earlier entry with the same key is a duplicate.
                if (resourceIdAndIndex[$"{_userSessionEntities[index].Scene};{_userSessionEntities[index].ResourceId?.ToLower()}"] != index)
                {
                    // For example, entries at positions 0 and 3 with key "S;res1" leave 3 in the
                    // map, so entry 0 is marked.
                    userSessionEntitiesToRemove.Add(_userSessionEntities[index]);
                }
            }

            // Removal happens after the scan so the positions compared during it stay valid.
            if (userSessionEntitiesToRemove.Any())
            {
                foreach (var userSessionEntity in userSessionEntitiesToRemove)
                {
                    _userSessionEntities.Remove(userSessionEntity);
                }
            }
            
            // Saves while still holding the semaphore so the file matches the list just built. If
            // the save throws, false is returned but the in-memory changes remain.
            await UserSessionsObjLocalDbSaveAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error while storing user session data to disk", correlation,
                nameof(UserSessionsObjLocalDbSetOrUpdateAsync));
            return false;
        }
        finally
        {
            SemaphoreSlimUserSessionEntity.Release();
        }

        // Reached only when merge, prune and save all completed.
        return true;
    }

    private static DateTime _userSessionsObjLocalDbSetOrUpdateAsyncLastRuntime = DateTime.MinValue;
    
    public static async Task<bool> UserSessionsObjLocalDbSetOrUpdateAsync(List<UserSessionEntity> userSessionsEntity, Guid hostPoolId, Scene scene, Correlation correlation)
    {
        return true;
    }

    /// <summary>
    /// Serializes disk loads separately from the list semaphore.
    /// </summary>
    private static readonly SemaphoreSlim SemaphoreSlimUserSessionToFromDiskEntity = new (1, 1);
    /// <summary>
    /// Time of the last load attempt; MinValue makes the first eligible call load.
    /// </summary>
    private static DateTime _userSessionToFromDiskDateTime = DateTime.MinValue;
    /// <summary>
    /// Shared cached session list: a successful load replaces it, and the merge mutates it in
    /// place.
    /// </summary>
    private static List<UserSessionEntity> _userSessionEntities = new();

    /// <summary>
    /// Loads the list from UserSessions.dat at most once per StoreLocalDataEachSeconds, and only
    /// when _runningFromPortal is true; otherwise the in-memory list is used as it is.
    /// </summary>
    private static async Task UserSessionsObjLocalDbLoadAsync()
    {
        if (_runningFromPortal == false)
        {
            return;
        }

        // With StoreLocalDataEachSeconds at 60, a call 30 seconds after the last attempt skips
        // loading, and one 90 seconds after reloads.
        if (_userSessionToFromDiskDateTime < DateTime.UtcNow.AddSeconds(-Config.StoreLocalDataEachSeconds))
        {
            await SemaphoreSlimUserSessionToFromDiskEntity.WaitAsync();
            try
            {
                List<UserSessionEntity> userSessions = null;
                var readStart = DateTime.UtcNow;
                // Both formats use the same file name, so this flag must match how the file was
                // written, or deserialization throws and is logged below.
                if (Config.UseLocalDbMemoryPack)
                {
                    byte[] content = await ReadListFromDisk(Path.Combine(Config.LocalDataPath, "UserSessions.dat"));
                    userSessions = MemoryPackSerializer.Deserialize<List<UserSessionEntity>>(content);
                }
                else
                {
                    userSessions = JsonConvert.DeserializeObject<List<UserSessionEntity>>(await ReadJsonListFromDisk(Path.Combine(Config.LocalDataPath, "UserSessions.dat")));
                }
                _logger.LogDebug($"Decoding local users session db took {(DateTime.UtcNow - readStart).TotalSeconds}");
                // A null result keeps the current list instead of clearing it.
                if (userSessions != null)
                {
                    _userSessionEntities = userSessions;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Exception reading local user session db: " + ex.Message);
            }
            finally
            {
                SemaphoreSlimUserSessionToFromDiskEntity.Release();
                // Set even when the read fails, so a failing file is retried only after another
                // full interval.
                _userSessionToFromDiskDateTime = DateTime.UtcNow;
            }
        }
        
    }

    private static System.Threading.SemaphoreSlim semaphoreSlim = new System.Threading.SemaphoreSlim(1, 1);
    public static ConcurrentBag<SessionHostEntity> FailedDeployedHostsDetection = new ();
    private static DateTime _lastSystemStateReadInInterval = DateTime.MinValue;
    
     #region HostPool
    
    /// <summary>
    /// Concurrent map keyed by host pool Id, safe for use from several threads without the
    /// semaphores.
    /// </summary>
    private static ConcurrentDictionary<Guid, HostPoolStatisticShortList> _hostPoolStatisticShortLists = new();
    private static readonly ReaderWriterLockSlim
        LockSlim = new(); 

    private static SemaphoreSlim _semaphoreSlimSetAllConnectionStrings = new SemaphoreSlim(1,1);
    private static SemaphoreSlim _semaphoreSlimEstablishSqlPassword = new SemaphoreSlim(1,1);
    private static SemaphoreSlim _semaphoreValidateConnectionString = new SemaphoreSlim(1,1);
    private static List<SessionHostEntity> _sessionHostEntities = new();
    public static bool UseMsi = false;
    /// <summary>
    /// While false, UserSessionsObjLocalDbLoadAsync returns at once without reading disk.
    /// </summary>
    private static bool _runningFromPortal = false;

    #endregion
}
