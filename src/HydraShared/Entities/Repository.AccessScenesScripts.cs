/*
 * Reads and writes role-based access entries, scenes, scripts and script collections for the
 * static Repository class. Every method opens its own RepositoryContext and initializes it from
 * the class's static _connectionString and _logger. Reads use AsNoTracking, and on an exception
 * each method logs a warning and returns a fallback (null, an empty collection, false or
 * NoPermission) instead of throwing. Access checks flow from RoleBasedAccessGetEffectiveRoleAsync
 * through RoleBasedAccessByUserGroupIdGetAsync to the filtered RoleBasedAccessGetAsync query. The
 * SetAll methods make a table match a given list, and script collections keep their configuration
 * as a JSON string that is parsed on read and rebuilt on write.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace HydraShared.Entities
{
    /// <summary>
    /// Static repository methods (database access)
    /// </summary>
    public static partial class Repository
    {
        #region Role Based Access

        /// <summary>
        /// Resolves the role a user has for a scene, or for a host pool when hostPoolId is set,
        /// from the entries that match the UPN or any of the group ids. A single AdminFull entry
        /// anywhere wins outright. Otherwise the matching roles are sorted by enum value, highest
        /// first, and the first is taken. Example: two entries for scene S with an empty host pool
        /// and roles R1 and R2; a request for (S, empty) returns whichever of R1 and R2 has the
        /// larger value. No match gives NoPermission.
        /// </summary>
        public static async Task<RoleBasedAccessRole> RoleBasedAccessGetEffectiveRoleAsync(string upn, List<Guid> groupIds, Guid sceneId, Guid hostPoolId)
        {
            try
            {
                List<RoleBasedAccessByUserGroupId> allRolesForGroupId = await RoleBasedAccessByUserGroupIdGetAsync(upn, groupIds);
                if (allRolesForGroupId != null && allRolesForGroupId.Count > 0)
                {
                    if (allRolesForGroupId.Any(n => n.Role == RoleBasedAccessRole.AdminFull))
                    {
                        return RoleBasedAccessRole.AdminFull;
                    }
                    // An empty hostPoolId means a scene-level request, so only entries for that
                    // scene with no host pool count. With a host pool, entries are matched on the
                    // host pool id alone: sceneId is not checked, and scene-wide entries with an
                    // empty host pool id are not considered.
                    if (hostPoolId == Guid.Empty)
                    {
                        return allRolesForGroupId.Where(n => n.SceneId == sceneId && n.HostPoolId == Guid.Empty).OrderByDescending(m => m.Role).FirstOrDefault()?.Role ?? RoleBasedAccessRole.NoPermission;
                    }
                    else
                    {
                        return allRolesForGroupId.Where(n => n.HostPoolId == hostPoolId).OrderByDescending(m => m.Role).FirstOrDefault()?.Role ?? RoleBasedAccessRole.NoPermission;
                    }
                }
                else
                {
                    // No entries, including after a failed lookup (which yields an empty list),
                    // means no permission.
                    return RoleBasedAccessRole.NoPermission;
                }
            }
            catch (Exception ex)
            {
                // Any failure denies access instead of propagating the exception.
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return RoleBasedAccessRole.NoPermission;
            }
        }

        /// <summary>
        /// Flattens the stored entries for a user and their groups into scene, host pool and role
        /// triples. A row counts for the user when it has no group id and its name equals the UPN
        /// ignoring case. It counts for a group when its group id is in groupIds. A null or empty
        /// UPN skips the user test. Returns an empty list, never null, when nothing matches or the
        /// query fails.
        /// </summary>
        public static async Task<List<RoleBasedAccessByUserGroupId>> RoleBasedAccessByUserGroupIdGetAsync(string upn, List<Guid> groupIds = null)
        {
            try
            {
                List<RoleBasedAccessByUserGroupId> hostPoolsForRead = new List<RoleBasedAccessByUserGroupId>();
                List<RoleBasedAccess> allRolesForGroupId = await RoleBasedAccessGetAsync(upn, groupIds);
                if (allRolesForGroupId != null)
                {
                    foreach (RoleBasedAccess rbac in allRolesForGroupId)
                    {
                        // This repeats the user match in memory with a case-insensitive
                        // comparison; the database filter in RoleBasedAccessGetAsync decides which
                        // rows reach this point.
                        if (!string.IsNullOrEmpty(upn) && rbac.GroupId == Guid.Empty && string.Equals(upn, rbac.UpnOrGroupName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            hostPoolsForRead.Add(new RoleBasedAccessByUserGroupId() { SceneId = rbac.SceneId, HostPoolId = rbac.HostPoolId, Role = rbac.Role });
                        }
                        // Checked independently of the user test, so a row can be added twice if
                        // groupIds contains Guid.Empty. Duplicates do not change the highest role
                        // chosen by RoleBasedAccessGetEffectiveRoleAsync.
                        if (groupIds != null && groupIds.Contains(rbac.GroupId))
                        {
                            hostPoolsForRead.Add(new RoleBasedAccessByUserGroupId() { SceneId = rbac.SceneId, HostPoolId = rbac.HostPoolId, Role = rbac.Role });
                        }
                    }
                }
                return hostPoolsForRead;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return new List<RoleBasedAccessByUserGroupId>();
            }
        }


        /// <summary>
        /// Makes the table mirror rbacs. Entries whose id already exists are updated, new ids are
        /// added, and every stored row whose id is not in the list is deleted, all written in one
        /// SaveChangesAsync call. Example: the table holds A, B and C and the list holds B and D; B
        /// is updated, D is added, and A and C are removed. An empty list removes every row. A null
        /// list or any failure returns false after logging.
        /// </summary>
        public static async Task<bool> RoleBasedAccessSetAllAsync(List<RoleBasedAccess> rbacs)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    // ids is a deferred projection, reused by both the lookup query and the
                    // removal filter.
                    IEnumerable<Guid> ids = rbacs.Select(n => n.Id);
                    // Existing rows are loaded untracked so that calling Update on the incoming
                    // object with the same key does not collide with an already tracked instance.
                    List<RoleBasedAccess> exl = await dbc.RoleBasedAccesses.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();
                    foreach (RoleBasedAccess rbac in rbacs)
                    {
                        int ind = exl.FindIndex(n => n.Id == rbac.Id);
                        if (ind < 0)
                        {
                            await dbc.RoleBasedAccesses.AddAsync(rbac);
                        }
                        else
                        {
                            // The incoming object replaces the loaded one, so Update marks the
                            // caller's instance, with all its property values, as modified.
                            exl[ind] = rbac;
                            dbc.RoleBasedAccesses.Update(exl[ind]);
                        }
                    }
                    
                    // Selects the rows whose id differs from every id in the list. Nothing is
                    // written until the save below, so adds, updates and removals go out together.
                    IQueryable<RoleBasedAccess> rolesToRemove = dbc.RoleBasedAccesses.AsNoTracking().Where(n => ids.All(id => n.Id != id));
                    dbc.RoleBasedAccesses.RemoveRange(rolesToRemove);
                    // The boolean comes from the context's own SaveChangesAsync and is passed
                    // through as the result.
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        /// <summary>
        /// Reads the raw entries for a user and their groups. These are rows with an empty group id
        /// whose UpnOrGroupName equals upn, plus rows whose group id is in groupIds when that list
        /// is given. Returns null on failure, which RoleBasedAccessByUserGroupIdGetAsync treats as
        /// no entries.
        /// </summary>
        public static async Task<List<RoleBasedAccess>> RoleBasedAccessGetAsync(string upn, List<Guid> groupIds = null)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return await dbc.RoleBasedAccesses.AsNoTracking().Where(z => (z.GroupId == Guid.Empty && string.Equals(z.UpnOrGroupName, upn)) || (groupIds != null && groupIds.Contains(z.GroupId))).ToListAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Returns every entry, or null if the query fails.
        /// </summary>
        public static async Task<List<RoleBasedAccess>> RoleBasedAccessGetAsync()
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return await dbc.RoleBasedAccesses.AsNoTracking().ToListAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Returns the entry with that id, or null when there is none or the query fails.
        /// </summary>
        public static async Task<RoleBasedAccess> RoleBasedAccessGetAsync(Guid id)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return dbc.RoleBasedAccesses.AsNoTracking().FirstOrDefault(z => z.Id == id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Inserts or updates one entry through AddOrUpdateAsync. Returns true whenever no
        /// exception occurs, without looking at the value SaveChangesAsync returns.
        /// </summary>
        public static async Task<bool> RoleBasedAccessSetOrUpdateAsync(RoleBasedAccess roleBasedAccess)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    await dbc.RoleBasedAccesses.AddOrUpdateAsync(roleBasedAccess);
                    await dbc.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        #endregion Role Based Access

        

        #region Scenes

        /// <summary>
        /// The filter Enabled || Enabled != includeDisabled selects by the flag. With
        /// includeDisabled false it reduces to Enabled, so only enabled scenes are returned; with
        /// true it becomes Enabled || !Enabled, so every scene is returned. Returns null on
        /// failure.
        /// </summary>
        public static async Task<List<Scene>> ScenesGetAsync(bool includeDisabled = false)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return await dbc.Scenes.AsNoTracking().Where(z => z.Enabled || z.Enabled != includeDisabled).ToListAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Maps scene ids to display names using the same enabled filter as ScenesGetAsync, but
        /// includes disabled scenes by default. Returns an empty dictionary rather than null on
        /// failure.
        /// </summary>
        public static async Task<Dictionary<Guid, string>> ScenesGetNamesByIdAsync(bool includeDisabled = true)
        {
            try
            {
                Dictionary<Guid, string> rv = new Dictionary<Guid, string>();
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    foreach (Scene scene in await dbc.Scenes.AsNoTracking().Where(z => z.Enabled || z.Enabled != includeDisabled).ToListAsync())
                    {
                        // Dictionary.Add throws on a repeated id, and the outer catch turns that
                        // into an empty result.
                        rv.Add(scene.Id, scene.DisplayName);
                    }
                    return rv;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return new Dictionary<Guid, string>();
            }
        }

        /// <summary>
        /// Returns the scene with that id, or null when none exists or the query fails.
        /// </summary>
        public static async Task<Scene> SceneGetAsync(Guid id)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return await dbc.Scenes.AsNoTracking().Where(z => z.Id == id).FirstOrDefaultAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Upserts every scene in the list in one save, matching existing rows by id as
        /// RoleBasedAccessSetAllAsync does. With removeOlder true (the default), stored scenes
        /// absent from the list are also deleted, so an empty list clears the table. With false,
        /// scenes not in the list are left alone.
        /// </summary>
        public static async Task<bool> ScenesSetAllAsync(List<Scene> scenes, bool removeOlder = true)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    IEnumerable<Guid> ids = scenes.Select(n => n.Id);
                    // Existing scenes are read untracked for the same reason as in
                    // RoleBasedAccessSetAllAsync, so Update can attach the caller's objects.
                    List<Scene> exl = await dbc.Scenes.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();
                    foreach (Scene scene in scenes)
                    {
                        int ind = exl.FindIndex(n => n.Id == scene.Id);
                        if (ind < 0)
                        {
                            await dbc.Scenes.AddAsync(scene);
                        }
                        else
                        {
                            exl[ind] = scene;
                            dbc.Scenes.Update(exl[ind]);
                        }
                    }
                    if (removeOlder)
                    {
                        IQueryable<Scene> scenesToRemove = dbc.Scenes.AsNoTracking().Where(n => ids.All(id => n.Id != id));
                        dbc.Scenes.RemoveRange(scenesToRemove);
                    }
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        /// <summary>
        /// Inserts or updates one scene and reports true whenever no exception occurs, regardless
        /// of the value from SaveChangesAsync.
        /// </summary>
        public static async Task<bool> ScenesSetOrUpdateAsync(Scene scene)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    await dbc.Scenes.AddOrUpdateAsync(scene);
                    await dbc.SaveChangesAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        #endregion Scenes

        #region Scripts

        /// <summary>
        /// Decides whether an id may be used in a scene. The id is looked up both as a script and
        /// as a script collection, and it is refused only when a found item is bound to a scene
        /// (non-empty Scene) other than sceneId. Example: a script bound to scene A, checked
        /// against scene B, returns false. A script with an empty Scene, or an id that matches
        /// neither table, returns true.
        /// </summary>
        public static async Task<bool> ScriptOrCollectionAllowedInScene(Guid sceneId, Guid scriptOrCollectionId)
        {
            // An empty id means nothing is selected, which is always allowed.
            if (scriptOrCollectionId == Guid.Empty)
            {
                return true;
            }
            Script script = await ScriptGetAsync(scriptOrCollectionId);
            if (script != null && script.Scene != Guid.Empty)
            {
                if (script.Scene != sceneId)
                {
                    return false;
                }
            }

            // Checked even after a script matched, because the same id is also looked up among
            // collections.
            ScriptCollection collection = await ScriptCollectionGetAsync(scriptOrCollectionId);
            if (collection != null && collection.Scene != Guid.Empty)
            {
                if (collection.Scene != sceneId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns all scripts with Code emptied, for listings that do not need the script bodies.
        /// </summary>
        public static async Task<List<Script>> ScriptsGetShortAsync()
        {
            return await ScriptsGetAsync(true);
        }

        /// <summary>
        /// Lists scripts with internal ones first (true sorts before false in descending order),
        /// then by name. With noCode, each Code is set to an empty string. The objects are
        /// untracked and the context is disposed, so this changes only the returned objects, not
        /// the stored rows. Returns null on failure.
        /// </summary>
        public static async Task<List<Script>> ScriptsGetAsync(bool noCode = false)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    List<Script> rv = await dbc.Scripts.AsNoTracking().OrderByDescending(n => n.Internal).ThenBy(n => n.Name).ToListAsync();
                    if (noCode)
                    {
                        if (rv.Any())
                        {
                            for (int i = 0; i < rv.Count; i++)
                            {
                                rv[i].Code = "";
                            }
                        }
                    }
                    return rv;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Returns the script with that id, or null if none exists or the query fails.
        /// </summary>
        public static async Task<Script> ScriptGetAsync(Guid id)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    return dbc.Scripts.AsNoTracking().FirstOrDefault(z => z.Id == id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Adds the script when its id is empty or no row with that id exists; otherwise updates
        /// the stored row with all values of the given object. The existence check reads untracked
        /// so that Update can attach the caller's instance without a key conflict. Returns the save
        /// result, or false after logging on failure.
        /// </summary>
        public static async Task<bool> ScriptSetOrUpdateAsync(Script script)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    Script existingScript = await dbc.Scripts.Where(n => n.Id == script.Id).AsNoTracking().FirstOrDefaultAsync();
                    if (existingScript == null || existingScript.Id == Guid.Empty || script.Id == Guid.Empty)
                    {
                        await dbc.Scripts.AddAsync(script);
                    }
                    else
                    {
                        dbc.Scripts.Update(script);
                    }
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        /// <summary>
        /// Deletes by key without loading the row: a stub holding only the id is attached and
        /// marked deleted, then the save result is returned. Failures are logged and reported as
        /// false.
        /// </summary>
        public static async Task<bool> ScriptDeleteAsync(Guid id)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    dbc.Scripts.Remove(new Script() { Id = id });
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        #endregion Scripts

        #region ScriptCollections

        /// <summary>
        /// Performs the same steps as ScriptCollectionsGetAsync: lists collections with internal
        /// ones first, then by name, and parses each configuration.
        /// </summary>
        public static async Task<List<ScriptCollection>> ScriptCollectionsShortGetAsync()
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    List<ScriptCollection> rv = await dbc.ScriptCollections.AsNoTracking().OrderByDescending(n => n.Internal).ThenBy(n => n.Name).ToListAsync();
                    foreach (ScriptCollection collection in rv)
                    {
                        try
                        {
                            // Parses the stored JSON. On success ConfigurationString is emptied,
                            // so the returned object carries the configuration only in
                            // Configuration.
                            collection.Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<ScriptCollectionConfiguration>(collection.ConfigurationString);
                            // JSON that yields null gets an empty configuration, so callers can
                            // enumerate both step lists without null checks.
                            if (collection.Configuration == null)
                            {
                                collection.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                            }
                            collection.ConfigurationString = "";
                        }
                        catch (Exception)
                        {
                            // Unparseable JSON falls back to an empty configuration for this
                            // collection only. ConfigurationString is left as stored, and the
                            // remaining collections still load.
                            collection.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                        }
                    }
                    return rv;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Lists all collections with internal ones first, then by name, each with Configuration
        /// parsed from its JSON as described for the short variant. Returns null on failure.
        /// </summary>
        public static async Task<List<ScriptCollection>> ScriptCollectionsGetAsync()
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    List<ScriptCollection> rv = await dbc.ScriptCollections.AsNoTracking().OrderByDescending(n => n.Internal).ThenBy(n => n.Name).ToListAsync();
                    foreach (ScriptCollection collection in rv)
                    {
                        try
                        {
                            collection.Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<ScriptCollectionConfiguration>(collection.ConfigurationString);
                            if (collection.Configuration == null)
                            {
                                collection.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                            }
                            collection.ConfigurationString = "";
                        }
                        catch (Exception)
                        {
                            collection.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                        }
                    }
                    return rv;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Returns one collection with its configuration parsed the same way as in the list
        /// methods, or null when the id is not found or the query fails.
        /// </summary>
        public static async Task<ScriptCollection> ScriptCollectionGetAsync(Guid id)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    ScriptCollection rv = await dbc.ScriptCollections.AsNoTracking().Where(z => z.Id == id).FirstOrDefaultAsync();
                    if (rv != null)
                    {
                        try
                        {
                            rv.Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<ScriptCollectionConfiguration>(rv.ConfigurationString);
                            if (rv.Configuration == null)
                            {
                                rv.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                            }
                            rv.ConfigurationString = "";
                        }
                        catch (Exception)
                        {
                            rv.Configuration = new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() };
                        }
                    }
                    return rv;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        /// <summary>
        /// Saves a collection after writing Configuration back into ConfigurationString as JSON,
        /// which changes the caller's object. The collection is added when its id is empty or no
        /// row with that id exists, and updated otherwise, using the same untracked existence check
        /// as ScriptSetOrUpdateAsync.
        /// </summary>
        public static async Task<bool> ScriptCollectionSetOrUpdateAsync(ScriptCollection scriptCollection)
        {
            try
            {
                await using (var dbc = new RepositoryContext())
                {
                    await dbc.InitializeAsync(_connectionString, _logger);
                    ScriptCollection existingCollection = await dbc.ScriptCollections.Where(n => n.Id == scriptCollection.Id).AsNoTracking().FirstOrDefaultAsync();
                    try
                    {
                        // A null Configuration serializes to the JSON literal null, which the read
                        // methods turn back into an empty configuration.
                        scriptCollection.ConfigurationString = Newtonsoft.Json.JsonConvert.SerializeObject(scriptCollection.Configuration);
                    }
                    catch
                    {
                        // If serialization throws, an empty configuration is stored instead of
                        // failing the save.
                        scriptCollection.ConfigurationString = Newtonsoft.Json.JsonConvert.SerializeObject(new ScriptCollectionConfiguration() { RunScriptSteps = new List<ScriptStepConfiguration>(), OnErrorScriptSteps = new List<ScriptStepConfiguration>() });
                    }
                    
                    if (existingCollection == null || existingCollection.Id == Guid.Empty || scriptCollection.Id == Guid.Empty)
                    {
                        await dbc.ScriptCollections.AddAsync(scriptCollection);
                    }
                    else
                    {
                        dbc.ScriptCollections.Update(scriptCollection);
                    }
                    // Returns the save result; any exception is logged and reported as false.
                    if (await dbc.SaveChangesAsync())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        #endregion Scripts / ScriptsCollection
    }
}
