/*
 * Data access for script collections, session hosts, system notifications, system state and user
 * sessions, kept as static methods on the shared Repository class. Each method that queries
 * directly creates its own short-lived RepositoryContext, set up from the static _connectionString
 * and _logger, so no change tracking survives between calls. Reads use AsNoTracking, and upserts
 * first look up a matching row by Id or by a natural key, then Add or Update the caller's object.
 * Most failures are logged and returned as false or null rather than thrown, and the start-up
 * reset and system state read retry with delays. Static state shared with other code includes
 * FailedDeployedHostsDetection, _lastSystemStateReadInInterval and Config.GlobalConfig.
 */
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HydraShared.Entities
{
    public static partial class Repository
    {
        #region ScriptCollectionEntity
        public static async Task<bool> ScriptCollectionDeleteAsync(Guid id)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString, _logger);
                // Attaching a stub that carries only the key marks it Deleted, so EF issues a
                // delete by Id without loading the row first.
                dbc.ScriptCollections.Remove(new ScriptCollection { Id = id });
                // The context's SaveChangesAsync is used as a success flag here, so the method
                // returns true only when it reports success.
                if (await dbc.SaveChangesAsync()) return true; else return false;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }
        #endregion

        #region SessionHostEntity
        public static async Task<bool> SessionHostsEntityResetStartingStoppingDeletingCreatingAsync()
        {
            // Up to 6 attempts with a 5 second pause after each failure, so a database that stays
            // unreachable is given roughly 30 seconds before false is returned.
            int retry = 6;
            do
            {
                try
                {
                    // The bag is replaced on every attempt so that hosts collected during a failed
                    // attempt are not added twice.
                    FailedDeployedHostsDetection = new ConcurrentBag<SessionHostEntity>();
                    await using RepositoryContext dbc = new RepositoryContext();
                    await dbc.InitializeAsync(_connectionString, _logger);
                    // Picks every host still marked with a transient deployment state; Default and
                    // FailedCritical rows are left alone.
                    var handleSessionHosts = await dbc.SessionHosts.Where(n => n.DeploymentState != DeploymentState.Default && n.DeploymentState != DeploymentState.FailedCritical).ToListAsync();
                    if (handleSessionHosts != null && handleSessionHosts.Any())
                    {
                        foreach (SessionHostEntity handleHost in handleSessionHosts)
                        {
                            // Only creations changed within the last 6 hours are recorded for
                            // failure detection, e.g. a host changed 2 hours ago is added to the
                            // bag, one changed 8 hours ago is only reset.
                            if (handleHost.DeploymentState == DeploymentState.InCreation && handleHost.ChangedUtc > DateTime.UtcNow.AddHours(-6))
                            {
                                FailedDeployedHostsDetection.Add(handleHost);
                            }
                            // Every selected host, recorded or not, is put back to Default before
                            // the single save below.
                            handleHost.DeploymentState = DeploymentState.Default;
                            _logger.LogInformation("Resseting deployment state on start of the engine for: " + handleHost?.ResourceId);
                        }
                        await dbc.SaveChangesAsync();
                    }
                    return true;
                }
                catch (Exception e) 
                {
                    _logger.LogWarning(e, "Couldn't reset running/stopping/deletion/creation states");
                    await Task.Delay(5000);
                    retry--;
                }
            } while (retry > 0);

            return false;
        }

        public static async Task<bool> SessionHostsEntityDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // 7200 seconds gives the bulk delete up to two hours before the command times out.
                dbc.Database.SetCommandTimeout(7200);
                // ExecuteSqlRawAsync turns the {0} placeholder into a database parameter; the
                // cutoff is sent as a sortable yyyy-MM-ddTHH:mm:ss string, and every host whose
                // ChangedUtc lies before it is deleted.
                await dbc.Database.ExecuteSqlRawAsync(
                    @"Delete
FROM SessionHosts 
WHERE ChangedUtc<{0};",
                    dateTimeUtc.ToString("s")); 
                
                _logger.LogTrace("Removed older data from SessionHosts table");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}");
                return false;
            }
        }

        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetAsync(Guid hostPoolId, Scene scene, Correlation correlation)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // A null result means the query failed, while an empty list means the scene and
                // host pool have no hosts.
                return await dbc.SessionHosts.Where(n => n.Scene == scene.Id && n.HostPoolId == hostPoolId).AsNoTracking().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", scene, correlation);
                return null;
            }
        }

        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetAsync(Guid hostPoolId, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                return await dbc.SessionHosts.Where(n => n.HostPoolId == hostPoolId).AsNoTracking().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }
        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetAllHostsAsync(Correlation correlation = null)
        {
            try
            {
                // 60 * 10000 minutes is 600,000 minutes, about 416 days, so only hosts changed
                // within that window are returned.
                var from = DateTime.UtcNow.AddMinutes(-60 * 10000);
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                return await dbc.SessionHosts.Where(n => n.ChangedUtc > from).AsNoTracking().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetByAssignedUserAsync(string upn, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // Exact match on AssignedUser; a user can own several hosts, so a list is
                // returned.
                return await dbc.SessionHosts.Where(n =>string.Equals(n.AssignedUser,upn)).AsNoTracking().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        public static async Task<SessionHostEntity> SessionHostEntityGetAsync(Guid sessionHostId, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                return await dbc.SessionHosts.Where(n => n.Id == sessionHostId).AsNoTracking().FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetAsync(List<Guid> sessionHostIds, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // Contains is translated into an IN list, so an empty id list yields an empty
                // result.
                return await dbc.SessionHosts.Where(n =>sessionHostIds.Contains(n.Id)).AsNoTracking().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        /// <summary>
        /// Get Singe hostentity based on a scene and the ARM resourceId
        /// </summary>
        /// <param name="scene">Scene Id</param>
        /// <param name="resourceId">ARM ResourceID for this host</param>
        /// <returns>Return full host entity</returns>
        public static async Task<SessionHostEntity> SessionHostEntityGetAsync(Guid scene, string resourceId, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                return await dbc.SessionHosts.Where(n => n.Scene == scene && n.ResourceId == resourceId).AsNoTracking().FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        /// <summary>
        /// Get Singe hostentity based on a scene and the ARM resourceId of the Host VM
        /// </summary>
        /// <param name="resourceId">ARM ResourceID for the Host VM</param>
        /// <returns>Return full host entity</returns>
        public static async Task<SessionHostEntity> SessionHostEntityGetByVmResourceIdAsync(Guid scene, string resourceId, Correlation correlation=null)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // Only the first row with this VM resource id is read; if it belongs to another
                // scene the method returns null rather than searching further.
                var data=await dbc.SessionHosts.Where(n => n.VmResourceId == resourceId).AsNoTracking().FirstOrDefaultAsync();
                if (data == null || data.Scene != scene) return null;
                return data;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't get data sets", correlation);
                return null;
            }
        }

        public static async Task<SessionHostEntity> SessionHostEntitySetOrUpdateAsync(SessionHostEntity sessionHostEntity, Scene scene, Correlation correlation)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // A stored row matches either by Id or by the same scene and ARM resource id,
                // which lets a caller with a new or empty Id still reach the existing row.
                var updateEntity =await dbc.SessionHosts.Where(n => n.Id == sessionHostEntity.Id || (n.Scene == sessionHostEntity.Scene && n.ResourceId == sessionHostEntity.ResourceId)).AsNoTracking().FirstOrDefaultAsync();
                
                // Adopting the stored Id makes the Update below target the existing row; e.g. an
                // incoming host with an empty Id that matches stored row X by resource id is saved
                // as X.
                sessionHostEntity.Id = updateEntity?.Id ?? sessionHostEntity.Id;
                // Added when nothing matched, or when the resolved Id is still empty.
                if (updateEntity == null || sessionHostEntity.Id == Guid.Empty)
                {
                    //New one
                    await dbc.SessionHosts.AddAsync(sessionHostEntity);
                }
                else
                {
                    // Update attaches the whole object as Modified, so every mapped column is
                    // overwritten with the caller's values.
                    dbc.SessionHosts.Update(sessionHostEntity);
                }
                if (await dbc.SaveChangesAsync())
                    return sessionHostEntity;
                else
                    return null;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't store or update data set", scene, correlation);
                return null;
            }
        }

        public static async Task<SessionHostEntity> SessionHostEntityRemove(SessionHostEntity sessionHostEntity, Scene scene, Correlation correlation)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);

                // The caller's object is attached and marked Deleted; on success the same object
                // is returned, otherwise null.
                dbc.SessionHosts.Remove(sessionHostEntity);
                if (await dbc.SaveChangesAsync())
                    return sessionHostEntity;
                else
                    return null;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't remove data set", scene, correlation);
                return null;
            }
        }

        /// <summary>
        /// Synchronises the stored hosts of one scene and host pool with the given list: matched
        /// entries are updated, unmatched ones added and stored hosts absent from the list removed,
        /// all in one save.
        /// </summary>
        public static async Task<bool> SessionHostsObjSetOrUpdateAsync(List<SessionHostEntity> sessionHostsEntity, Guid hostPoolId, Scene scene, Correlation correlation)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                //Read existing entity list to find matches and update or add specific entity
                var existingSessionHosts = await dbc.SessionHosts.Where(n => n.Scene == scene.Id && n.HostPoolId == hostPoolId).Select(x => new SessionHostEntity { Scene = x.Scene, ResourceId = x.ResourceId, Id = x.Id, HostPoolId = x.HostPoolId }).AsNoTracking().ToListAsync();

                foreach (var sessionHostEntity in sessionHostsEntity)
                {
                    // Same matching rule as SessionHostEntitySetOrUpdateAsync, applied to the
                    // key-only snapshot loaded above.
                    var existingSessionHost = existingSessionHosts.FirstOrDefault(n => n.Id == sessionHostEntity.Id || (n.Scene == sessionHostEntity.Scene && n.ResourceId == sessionHostEntity.ResourceId));
                    //update the ID in case it has changed
                    sessionHostEntity.Id = existingSessionHost?.Id ?? sessionHostEntity.Id;
                    if (existingSessionHost == null || sessionHostEntity.Id == Guid.Empty)
                    {
                        //New one
                        await dbc.SessionHosts.AddAsync(sessionHostEntity);
                    }
                    else
                    {
                        //Update based on ID
                        try
                        {
                            // A failure to attach one entry is logged and that entry is skipped,
                            // while the remaining adds, updates and removals are still saved.
                            dbc.SessionHosts.Update(sessionHostEntity);
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning(e, "Couldn't update a sessionhost in a sessionhost list", scene, correlation);
                        }
                    }
                }
                //Remove hosts which are missing in the updated list
                var hostsToRemove = existingSessionHosts.Where(n => n.Scene == scene.Id && n.HostPoolId == hostPoolId && !sessionHostsEntity.Select(m => m.Id).Contains(n.Id)).ToList();
                if (hostsToRemove.Any())
                {
                    // The key-only snapshot objects are attached as Deleted, which is enough for
                    // EF to delete by Id.
                    dbc.SessionHosts.RemoveRange(hostsToRemove);
                }

                // Adds, updates and removals are committed by this one call.
                if (await dbc.SaveChangesAsync())
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't store or update data set", scene, correlation);
                return false;
            }
        }
        #endregion

        #region Systemnotification
        public static async Task<SystemNotification> SystemNotificationGetAsync(Guid id)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                return await dbc.SystemNotifications.AsNoTracking().FirstOrDefaultAsync(z=>z.Id==id);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        public static async Task<List<SystemNotification>> SystemNotificationsActiveGetAsync()
        {
            try
            {
               // Capturing the time once gives the query a single parameter value.
               var now= DateTime.UtcNow;
               await using RepositoryContext dbc = new RepositoryContext();
               await dbc.InitializeAsync(_connectionString,_logger);
               // Active means not yet expired and flagged to be shown.
               return await dbc.SystemNotifications.AsNoTracking().Where(n => n.ValidToUtc > now && n.Show).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Query was not successful and ended with an error {noDBLog}", "");
                return null;
            }
        }

        public static async Task<bool> SystemNotificationSetOrUpdateAsync(SystemNotification systemNotification)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // With an Id the lookup is by Id; without one it looks for a notification of the
                // same Type and Scene, so a notification saved without an Id replaces that one
                // instead of adding another.
                var entity= systemNotification.Id != Guid.Empty ? await dbc.SystemNotifications.AsNoTracking().FirstOrDefaultAsync(n => n.Id == systemNotification.Id):await dbc.SystemNotifications.AsNoTracking().FirstOrDefaultAsync(n=>n.Type==systemNotification.Type && n.Scene==systemNotification.Scene);
                
                //update
                if (entity != null)
                {
                    // Taking the stored Id makes Update overwrite the existing row.
                    systemNotification.Id = entity.Id;
                    dbc.SystemNotifications.Update(systemNotification);
                }
                else
                {
                    //Create New
                    await dbc.SystemNotifications.AddAsync(systemNotification);
                }
                // The save result is not checked; true is returned unless an exception is thrown.
                await dbc.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }
        public static async Task<DateTime?> SystemNotificationValidToGetAsync(SystemNotification systemNotification)
        {
            try
            {
                // Expiry is now plus the priority and severity TTLs in seconds, e.g. 3600 and 600
                // give a time 4200 seconds, 70 minutes, from now.
                return DateTime.UtcNow.AddSeconds(systemNotification.PriorityClass.TtlFromNowSeconds + systemNotification.SeverityClass.TtlFromNowSeconds);
            }
            catch (Exception e)
            {
                // Any exception here, such as a missing priority or severity class, is written to
                // the console and reported as null.
                Console.WriteLine("Query was not successful." + e.Message);
                return null;
            }
        }

        public static async Task<bool> SystemNotificationsDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                dbc.Database.SetCommandTimeout(7200);
                // Deletes notifications whose ValidToUtc is before the cutoff, sent as a sortable
                // string parameter, with the same two-hour timeout as the other cleanups.
                await dbc.Database.ExecuteSqlRawAsync(
                    @"Delete
FROM SystemNotifications 
WHERE ValidToUtc<{0};",
                    dateTimeUtc.ToString("s"));
                _logger.LogTrace("Removed older data from SystemNotifications table");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }

        #endregion
        #region SystemState
        public static async Task<SystemStateGlobalConfig> SystemStateGlobalConfigGetInterval()
        {
            // Reloads only when the last read is older than the configured interval; e.g. with 60
            // seconds and a last read 90 seconds ago, the store is read again, otherwise the
            // cached Config.GlobalConfig is returned.
            if(_lastSystemStateReadInInterval<DateTime.UtcNow.AddSeconds(-Config.MasterJobEngineReadConfigEachSeconds))
            {
                var systemState=await SystemStateGetAsync(SystemStateType.GlobalConfig);
                SystemStateGlobalConfig newConfig = null;
                if (systemState != null)
                {
                    try
                    {
                        // Invalid or empty JSON is swallowed, and a null result also leaves the
                        // previous Config.GlobalConfig in place.
                        newConfig = JsonConvert.DeserializeObject<SystemStateGlobalConfig>(systemState.Store);
                        if(newConfig != null)
                            Config.GlobalConfig = newConfig;
                    }
                    catch { } 
                }
                // The timestamp moves on even when the read or deserialization failed, so the next
                // attempt waits a full interval.
                _lastSystemStateReadInInterval = DateTime.UtcNow;
            }
            return Config.GlobalConfig;
        }
        
        public static async Task<SystemState> SystemStateGetAsync(SystemStateType id)
        {
            // Up to 10 attempts with 1.5 seconds between them, about 15 seconds in the worst case.
            int retry = 10;
            do {
                try
                {
                    await using RepositoryContext dbc = new RepositoryContext();
                    await dbc.InitializeAsync(_connectionString,_logger);
                    // Returns on the first query that does not throw, so a missing row gives null
                    // at once without retrying.
                    return await dbc.SystemStates.AsNoTracking().FirstOrDefaultAsync(z=>z.Id==id);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Query was not successful and ended with an error {noDBLog}", "");
                }
                retry--;
                await Task.Delay(1500);
            } while (retry > 0);

            return null;
        }

        public static async Task<bool> SystemStateSetOrUpdateAsync(SystemState systemState)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                // The save result is not checked; true is returned unless an exception is thrown.
                await dbc.SystemStates.AddOrUpdateAsync(systemState);
                await dbc.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}", "");
                return false;
            }
        }
        #endregion

        #region UserSessions
        public static async Task<bool> UserSessionsEntityDeleteOldDataAsync(DateTime dateTimeUtc)
        {
            try
            {
                await using RepositoryContext dbc = new RepositoryContext();
                await dbc.InitializeAsync(_connectionString,_logger);
                dbc.Database.SetCommandTimeout(7200);
                // Deletes user sessions whose ChangedUtc is before the cutoff, with the same
                // parameterised string and two-hour timeout as the other cleanup methods.
                await dbc.Database.ExecuteSqlRawAsync(
                    @"Delete
FROM UserSessions 
WHERE ChangedUtc<{0};",
                    dateTimeUtc.ToString("s")); 
                _logger.LogTrace("Removed older data from UserSessions table");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Couldn't update or write a data set {noDBLog}");
                return false;
            }
        }
        #endregion
    }
}
