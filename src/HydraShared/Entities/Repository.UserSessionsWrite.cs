/*
 * Brings the stored user sessions of one scene and host pool in line with an incoming list,
 * matching rows by resource id without regard to case. Matched sessions are updated, unmatched
 * incoming ones are added, and stored rows missing from the list are removed, with all changes
 * saved in one SaveChangesAsync call. When Config.UseLocalDbUserSessions is set, the method
 * reports success without touching the database; on any exception it logs a warning and returns
 * false.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace HydraShared.Entities
{
    public static partial class Repository
    {
        
        /// <summary>Method <c>UserSessionsObjSetOrUpdateAsync</c>Store or update a user session</summary>
        /// <param name="scene">Scene</param>
        /// <param name="hostPoolId">Host Pool Id</param>
        /// <param name="userSessionsEntity">user session to store or update</param>
        /// <param name="correlation">Correlation object</param>
        /// <returns> operation result</returns>
        public static async Task<bool> UserSessionsObjSetOrUpdateAsync(Scene scene, Guid hostPoolId,
            List<UserSessionEntity> userSessionsEntity, Correlation correlation)
        {           
            // Database writes are skipped in this mode, but callers still get true.
            if (Config.UseLocalDbUserSessions)
                return true;
            try
            {
                await using var dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);

                // Only the key fields are loaded, untracked, so that Update and RemoveRange later
                // attach fresh instances. The task is awaited in each loop pass and again for the
                // delete step, which returns the same finished list.
                var storedSessionsTask = dbc.UserSessions.Where(n => n.Scene == scene.Id && n.HostPoolId == hostPoolId)
                    .Select(x => new UserSessionEntity { ResourceId = x.ResourceId, HostPoolId = x.HostPoolId, Id = x.Id, Scene = x.Scene })
                    .AsNoTracking().ToListAsync();
                
                foreach (var userSessionEntity in userSessionsEntity)
                {
                    // Stored rows with an empty resource id never match, so an incoming session
                    // whose resource id matches none is always added.
                    var userSessionInDb = (await storedSessionsTask).FirstOrDefault(n =>
                        !string.IsNullOrEmpty(n.ResourceId) && string.Equals(n.ResourceId, userSessionEntity.ResourceId,
                            StringComparison.CurrentCultureIgnoreCase));
                    
                    // Example: an incoming session whose resource id matches a stored row with Id
                    // X gets Id X and is updated; with no match, it keeps its own Id and is added.
                    userSessionEntity.Id = userSessionInDb?.Id ?? userSessionEntity.Id; //Can't use Update if id is not set
                    
                    if (userSessionInDb == null || userSessionEntity.Id == Guid.Empty)
                        await dbc.UserSessions.AddAsync(userSessionEntity); //Add
                    else
                    {
                        try
                        {
                            // A failing Update is logged and skipped so the remaining sessions are
                            // still processed.
                            dbc.UserSessions.Update(userSessionEntity);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Couldn't update a user session in a user session list", scene,
                                correlation,nameof(UserSessionsObjSetOrUpdateAsync));
                        }
                    }
                }
                
                //Delete
                var userSessionsDelete = (await storedSessionsTask).Where(n => userSessionsEntity.All(x => !string.Equals(x.ResourceId, n.ResourceId, StringComparison.CurrentCultureIgnoreCase)))
                    .ToList();
                // Rows whose resource id is absent from the incoming list are removed; this
                // comparison ignores case like the match above, and an empty incoming list
                // removes every row for this host pool.
                if (userSessionsDelete.Any())
                    dbc.UserSessions.RemoveRange(userSessionsDelete);                

                // Adds, updates and removals are committed together here, and this call's result
                // is returned.
                return await dbc.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including a failed save, ends in false after a warning.
                _logger.LogWarning(ex, "Couldn't store or update data set", scene, correlation, nameof(UserSessionsObjSetOrUpdateAsync));
                return false;
            }
        }

        public enum SqlConnectionType
        {
            Failed,
            UsingConnectionString,
            UsingMsi
        }
    }
}
