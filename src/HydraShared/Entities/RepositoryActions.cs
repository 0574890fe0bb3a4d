/*
 * Static data access over Entity Framework Core for Action records, AzResourceAutomation records
 * and host pools. Every method creates its own short-lived RepositoryContext, initializes it with
 * the shared static connection string and logger, runs one query or one batch of writes, and
 * disposes the context when it returns. Reads use AsNoTracking, and writes attach detached objects
 * with Add or Update before a single save. Most failures are logged as warnings and become null
 * for reads or false for writes, so callers must check for both. Action writes in a finished state
 * are also sent as JSON to Log Analytics, and WaitForAction polls ActionGetAsync until an action
 * finishes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace HydraShared.Entities;

public static partial class Repository
{
    /// <summary>
    /// Passed to InitializeAsync on each new context. Because the class is static, every caller in
    /// the process shares this value and the logger below.
    /// </summary>
    private static string? _connectionString;
    /// <summary>
    /// May be null; every log call uses the null-conditional operator, so logging is then skipped
    /// silently.
    /// </summary>
    private static ILogger? _logger;
    private static IConfiguration? _config;

    /// <summary>
    /// Filters by a single state, Waiting by default. The int.MaxValue sentinel skips Take. No
    /// ordering is applied, so which rows a smaller maxItems returns is not fixed. Returns null
    /// rather than an empty list when the query throws.
    /// </summary>
    public static async Task<List<Action>> ActionsGetAsync(ActionState withActionState = ActionState.Waiting, int maxItems = int.MaxValue)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            if (maxItems == int.MaxValue)
            {
                return await dbc.Actions.AsNoTracking().Where(z=>z.State==withActionState).ToListAsync();
            }
            else
            {
                return await dbc.Actions.AsNoTracking().Where(z => z.State == withActionState).Take(maxItems).ToListAsync();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Each filter is off at its default: Nope matches any type, an empty forUser matches any
    /// creator, and int.MaxValue days gives a lower bound of DateTime.MinValue. When a user is
    /// given, an action also matches if its Scene is in fullAdminTenants.
    /// </summary>
    public static async Task<List<Action>> ActionsGetAsync(string forUser = "", ActionType actionType = ActionType.Nope,int lastDays=int.MaxValue,int top=int.MaxValue, List<Guid>? fullAdminTenants=null)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            // Replaces a null list with an empty one so the query always has a list to call
            // Contains on.
            fullAdminTenants = fullAdminTenants ?? new List<Guid>();
            
            var from = lastDays == int.MaxValue ? DateTime.MinValue : DateTime.UtcNow.AddDays(-lastDays);
            
            // A top of 0 returns every match, unordered. Any other value, including the default
            // int.MaxValue, returns the newest rows first. For example, top 10 gives the ten most
            // recent by CreatedUtc.
            if (top == 0)
            {
                return await dbc.Actions.AsNoTracking().Where(z => (actionType==ActionType.Nope || z.Type == actionType) 
                && (string.IsNullOrEmpty(forUser) || z.CreatedFrom == forUser || fullAdminTenants.Contains(z.Scene)) 
                && z.CreatedUtc>from)
                .ToListAsync();
            }
            else
            {
                return await dbc.Actions.AsNoTracking().Where(z => (actionType == ActionType.Nope || z.Type == actionType) 
                && (string.IsNullOrEmpty(forUser) || z.CreatedFrom == forUser || fullAdminTenants.Contains(z.Scene)) && z.CreatedUtc > from)
                    .OrderByDescending(n => n.CreatedUtc)
                    .Take(top)
                    .ToListAsync();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Returns actions for the same scene, type and resource that are still Waiting or Running. The
    /// resource id must match exactly, and a null resourceId only matches rows whose ResourceId is
    /// null.
    /// </summary>
    public static async Task<List<Action>> ActionsRunningWaitingGetAsync(Guid scene,ActionType actionType,string resourceId)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            
            return await dbc.Actions.AsNoTracking().Where(z => z.Scene==scene && z.Type == actionType && (z.State == ActionState.Waiting || z.State==ActionState.Running) && resourceId==z.ResourceId)
            .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// An empty id list yields an empty result. Ids with no stored row are simply absent, so the
    /// result can be shorter than the input.
    /// </summary>
    public static async Task<List<Action>> ActionsGetAsync(List<Guid> ids)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            return await dbc.Actions.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    public static async Task<Action?> ActionGetAsync(Guid id)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            // Returns null both when no row has this id and when the query fails, so the two cases
            // cannot be told apart here.
            return await dbc.Actions.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Nothing is written to the database. It collects the ids of the given actions and reloads
    /// their current stored rows, so callers get fresh copies of state written by other processes.
    /// </summary>
    public static async Task<List<Action>?> ActionUpdateStateAsync(List<Action> actions)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            var ids = new List<Guid>();
            foreach (var action in actions)
            {
                ids.Add(action.Id);
            }
            return await dbc.Actions.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
       
    }
    /// <summary>
    /// Polls once per second for up to 300 minutes. It returns the stored action as soon as its
    /// state is neither Running nor Waiting. It returns null if the row disappears, if a read fails
    /// (ActionGetAsync also returns null then), or if the time runs out.
    /// </summary>
    public static async Task<Action> WaitForAction(Action action)
    {
        DateTime startTimeUtc = DateTime.UtcNow;
        do
        {
            
            var currentAction = await ActionGetAsync(action.Id);
            if (currentAction == null) return null;
            if (currentAction.State != ActionState.Running && currentAction.State != ActionState.Waiting) return currentAction;
            await Task.Delay(1000);
            

        } while (startTimeUtc.AddMinutes(300)>DateTime.UtcNow); 
            
        
        return null;
    }
    /// <summary>
    /// Inserts the action when no row has its id, or when the id is Guid.Empty; otherwise it
    /// replaces the stored row as a whole with Update. The result is whatever the context's
    /// SaveChangesAsync reports.
    /// </summary>
    public static async Task<bool> ActionSetOrUpdateAsync(Action action)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            var exAction = await dbc.Actions.AsNoTracking().FirstOrDefaultAsync(n => n.Id == action.Id);

            action.Id=exAction?.Id?? action.Id; 


            if (exAction==null || action.Id == Guid.Empty)
                await dbc.Actions.AddAsync(action);
            else
                dbc.Actions.Update(action);

            // Runs before the save, so a finished action is reported even if the save then fails.
            // PostDataAsync is not awaited, so this method does not wait for the upload.
            ReportToLogAnalytics(action);

            return await dbc.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    /// <summary>
    /// Uses one context for the whole list and saves once at the end. An exception while attaching
    /// any item returns false before saving, so no item of the batch is written. Items already
    /// passed to ReportToLogAnalytics have still been reported by then.
    /// </summary>
    public static async Task<bool> ActionsSetOrUpdateAsync(List<Action> actions)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            
            foreach (var action in actions)
            {
                // Looks up one item at a time, so a list of n actions costs n queries before the
                // save.
                var exAction = await dbc.Actions.AsNoTracking().FirstOrDefaultAsync(n => n.Id == action.Id);

                action.Id = exAction?.Id ?? action.Id;

                
                ReportToLogAnalytics(action);

                if (exAction == null || action.Id == Guid.Empty)
                    await dbc.Actions.AddAsync(action);
                else
                {
                    try
                    { 
                       dbc.Actions.Update(action);
                    }
                    catch (Exception ex)
                    {
                        // The scene is passed as an argument to a message with no placeholder, so
                        // it does not appear in the message text.
                        _logger?.LogWarning(ex, "Couldn't update an action", action.Scene);
                        return false;
                    }
                }
                    
            }
            

            return await dbc.SaveChangesAsync();
           
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    /// <summary>
    /// Removes every Actions row with CreatedUtc strictly before the given time through one raw SQL
    /// statement, bypassing change tracking.
    /// </summary>
    public static async Task<bool> ActionsDeleteOldDataAsync(DateTime dateTimeUtc)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            
            // Sets a timeout of 7200 seconds, i.e. two hours, for this context only, since a large
            // delete can run far past the default timeout.
            dbc.Database.SetCommandTimeout(7200);
            // The {0} placeholder is sent as a database parameter, not spliced into the text. The
            // value is the sortable "s" format, yyyy-MM-ddTHH:mm:ss, with no time zone suffix.
            await dbc.Database.ExecuteSqlRawAsync("Delete\r\nFROM Actions \r\nWHERE CreatedUtc<{0};", dateTimeUtc.ToString("s"));


            _logger?.LogTrace("Removed older data from Actions table");

            return true;

        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}");
            return false;
        }
    }
    /// <summary>
    /// Only Canceled, Completed and Failed actions are reported; Waiting and Running ones are
    /// skipped. Nothing is sent when LogAnalyticsData.Engine is null.
    /// </summary>
    private static void ReportToLogAnalytics(Action action)
    {
        if ((action.State == ActionState.Canceled ||
            action.State == ActionState.Completed ||
            action.State == ActionState.Failed))
        {
            // Flattens the action for the "Actions" log: the scene id is replaced by its display
            // name, TargetId is renamed TargetTenantId, and enums are written as their names, not
            // numbers.
            var logData = new { action.Id, action.CreatedUtc, action.CreatedFrom, SceneName = AuthenticationEngine.GetSceneDisplayName(action.Scene), TargetTenantId = action.TargetId, action.ResourceId, action.ResourceName, action.ResourceType, State = action.State.ToString(), Type = action.Type.ToString(), action.FinishedUtc, action.Exception, action.Result };
            LogAnalyticsData.Engine?.PostDataAsync("Actions", JsonConvert.SerializeObject(logData));
        }

    }
    /// <summary>
    /// Unlike the overloads below, there is no Enabled filter, so disabled automations are
    /// included. Passing All only matches rows whose Type is literally All.
    /// </summary>
    public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(AzResourceAutomationType type)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            
            return await dbc.AzResourceAutomations.AsNoTracking().Where(z => z.Type==type).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Loads the stored rows whose ids appear in the input, then adds each item with no stored
    /// match and updates each item that has one, all in a single save.
    /// </summary>
    public static async Task<bool> AzResourceAutomationsSetAsync(List<AzResourceAutomation> azResourceAutomations)
    {
        try
        {
            using RepositoryContext dbc = new();
            
            await dbc.InitializeAsync(_connectionString, _logger, false);

            var ids = azResourceAutomations.Select(n => n.Id);

            var exl = await dbc.AzResourceAutomations.AsNoTracking().Where(n => ids.Contains(n.Id)).ToListAsync();

            

            foreach (var item in azResourceAutomations)
            {
                int index = exl.FindIndex(n => n.Id == item.Id);
                if (index < 0)
                {
                    await dbc.AzResourceAutomations.AddAsync(item);
                }
                else
                {
                    // Stores the incoming object in the list slot before updating, so the incoming
                    // values, not the stored ones, overwrite the row.
                    exl[index] = item;
                    dbc.AzResourceAutomations.Update(exl[index]);
                }             
            }
            
            if (await dbc.SaveChangesAsync())
            { 
                return true; 
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(Guid sceneId,bool includeDisabled=false)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);

            // Guid.Empty as scene means all scenes. The Enabled test works like this: with
            // includeDisabled false, a disabled row gives false || (false != false), which is
            // false, so it is dropped. With includeDisabled true, it gives false || (false !=
            // true), which is true, so it is kept.
            return await dbc.AzResourceAutomations.AsNoTracking().Where(z => (sceneId == Guid.Empty || z.Scene == sceneId) && (z.Enabled || z.Enabled!=includeDisabled)).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Adds three optional filters to the scene and Enabled rules above: All matches any type, a
    /// null or empty resourceId matches any resource, and onlyFailed keeps only rows whose
    /// LastRunOk is false.
    /// </summary>
    public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(Guid sceneId,AzResourceAutomationType type= AzResourceAutomationType.All,string? resourceId=null , bool includeDisabled = false, bool onlyFailed = false)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);

            return await dbc.AzResourceAutomations.AsNoTracking()
                .Where(z => (sceneId == Guid.Empty || z.Scene == sceneId) 
                    && (z.Enabled || z.Enabled != includeDisabled) 
                    && (!onlyFailed || !z.LastRunOk ) 
                    && (type==AzResourceAutomationType.All || z.Type == type)
                    && (string.IsNullOrEmpty(resourceId) || string.Equals(resourceId, z.ResourceId)))
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Matches only scenes in the list; Guid.Empty is not a wildcard here, and an empty list
    /// returns nothing.
    /// </summary>
    public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(List<Guid> sceneIds, AzResourceAutomationType type = AzResourceAutomationType.All, bool includeDisabled = false, bool onlyFailed = false)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);

            return await dbc.AzResourceAutomations.AsNoTracking()
                .Where(z => sceneIds.Any(y => y == z.Scene)
                    && (z.Enabled || z.Enabled != includeDisabled)
                    && (!onlyFailed || !z.LastRunOk)
                    && (type == AzResourceAutomationType.All || z.Type == type))
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    public static async Task<AzResourceAutomation?> AzResourceAutomationGetAsync(Guid id)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);

            // Returns null both for a missing row and for a failed query.
            return dbc.AzResourceAutomations.AsNoTracking().FirstOrDefault(z => z.Id==id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", "");
            return null;
        }
    }
    /// <summary>
    /// Finds the stored row by scene, type and resource id, not by the automation's own id, so
    /// there is at most one update target per resource. An incoming Guid.Empty id skips the lookup
    /// and always inserts.
    /// </summary>
    public static async Task<bool> AzResourceAutomationSetOrUpdateAsync(AzResourceAutomation resourceAutomation)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            var azResource=resourceAutomation.Id==Guid.Empty?null: await dbc.AzResourceAutomations.Where(n => n.Scene==resourceAutomation.Scene && n.Type==resourceAutomation.Type && string.Equals(resourceAutomation.ResourceId, n.ResourceId)).AsNoTracking().FirstOrDefaultAsync();

            if (azResource == null || azResource.Id == Guid.Empty)
                await dbc.AzResourceAutomations.AddAsync(resourceAutomation);
            else
            {
                // Takes over the matched row's id so that Update overwrites that row. For example,
                // an object carrying a new id but the same scene, type and resource replaces the
                // existing row instead of adding a second one.
                resourceAutomation.Id = azResource.Id;
                dbc.AzResourceAutomations.Update(resourceAutomation);
            }
            if (await dbc.SaveChangesAsync())
            {
                return true;
            } 

            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    /// <summary>
    /// Matches on scene, type and the automation's own id and ignores the resource id. Several
    /// automations for one resource can therefore exist side by side, and each is updated only
    /// through its own id.
    /// </summary>
    public static async Task<bool> AzResourceAutomationMultipleSetOrUpdateAsync(AzResourceAutomation resourceAutomation)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);
            var azResource = resourceAutomation.Id == Guid.Empty ? null : await dbc.AzResourceAutomations.Where(n => n.Scene == resourceAutomation.Scene && n.Type == resourceAutomation.Type && n.Id == resourceAutomation.Id).AsNoTracking().FirstOrDefaultAsync();

            if (azResource == null || azResource.Id == Guid.Empty)
                await dbc.AzResourceAutomations.AddAsync(resourceAutomation);
            else
            {
                resourceAutomation.Id = azResource.Id;
                dbc.AzResourceAutomations.Update(resourceAutomation);
            }
            if (await dbc.SaveChangesAsync())
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    public static async Task<bool> AzResourceAutomationDeleteAsync(Guid id,AzResourceAutomationType type)
    {
        try
        {
            using RepositoryContext dbc = new();
            await dbc.InitializeAsync(_connectionString, _logger, false);

            // Removes the row through a stub entity holding only Id and Type, so no read is needed
            // first. Any save failure, whether thrown or reported as false, returns false.
            dbc.AzResourceAutomations.Remove(new AzResourceAutomation() { Id = id ,Type=type });
            
            if (await dbc.SaveChangesAsync())
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Couldn't update or write a data set {noDBLog}", "");
            return false;
        }
    }
    /// <summary>
    /// Has no try/catch, unlike the other methods here, so database errors reach the caller as
    /// exceptions instead of a null result.
    /// </summary>
    public static async Task<List<HostPoolEntity>> HostPoolEntitiesGetAsync()
    {
        using RepositoryContext dbc = new();
        await dbc.InitializeAsync(_connectionString, _logger, false);
        return await dbc.HostPools.AsNoTracking().ToListAsync();
       
    }
}
