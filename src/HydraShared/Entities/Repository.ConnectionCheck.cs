/*
 * Part of the static Repository class: it reads script summaries and a system notification's
 * expiry from the database, works out how a SQL Server connection string can authenticate, and
 * periodically writes the in-memory user session list to a local file. Each database read opens
 * its own RepositoryContext and initializes it with the shared connection string and logger before
 * querying. Read errors are logged as warnings and turned into a null result, so callers must
 * treat null as failure. The connection probe tries a managed identity token first and then the
 * string's own credentials.
 */
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Azure.Core;
using Azure.Identity;
using System.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using System.IO.Compression;
using Microsoft.WindowsAzure.Storage.Table;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Azure.ResourceManager.OperationalInsights.Models;
using MemoryPack;
using File = System.IO.File;
using FileAttributes = System.IO.FileAttributes;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore.Migrations;
using AzGSA = Azure.ResourceManager.Storage.Models;

namespace HydraShared.Entities;

public static partial class Repository
{
    #region Sessions

    /// <summary>
    /// Returns all scripts, internal ones first and then by name, or null if the query fails. Only
    /// the listed columns are read.
    /// </summary>
    private static async Task<List<Script>> ScriptCollectionInternal()
    {
        List<Script> retVal;

        try
        {
            await using var context = new RepositoryContext();

            await context.InitializeAsync(_connectionString, _logger);

            var list = await context.Scripts
                .AsNoTracking()
                .Select(p => new
                {
                    Id = p.Id,
                    Scene = p.Scene,
                    Internal = p.Internal,
                    Description = p.Description,
                    Name = p.Name,
                    NeedsServiceDomainUser = p.NeedsServiceDomainUser,
                })
                .OrderByDescending(n => n.Internal)
                .ThenBy(n => n.Name)
                .ToListAsync();

            // The JSON round trip copies the projected values onto new Script objects by property
            // name. Properties that were not selected keep their default values.
            retVal = JsonConvert.DeserializeObject<List<Script>>(
                JsonConvert.SerializeObject(list));

        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Query was not successful and ended with an error {noDBLog}", Config.NoDBLog);
            retVal = null;
        }

        return retVal;
    }

    /// <summary>
    /// Finds the notification by Id when one is set, otherwise the first match on Type and Scene.
    /// Returns its ValidToUtc only if the incoming Message is empty or equal ignoring case. For
    /// example, "Maintenance" against stored "maintenance" returns the date, but "Outage" returns
    /// null.
    /// </summary>
    public static async Task<DateTime?> GetSystemNotificationValidToAsync(SystemNotification systemNotification)
    {
        DateTime? retVal;

        try
        {
            await using var context = new RepositoryContext();

            await context.InitializeAsync(_connectionString, _logger);

            SystemNotification existing;

            if (systemNotification.Id != Guid.Empty)
            {
                existing = await context.SystemNotifications
                    .AsNoTracking()
                    .FirstOrDefaultAsync(n => n.Id == systemNotification.Id);
            }
            else
            {
                existing = await context.SystemNotifications
                    .AsNoTracking()
                    .FirstOrDefaultAsync(n => n.Type == systemNotification.Type && n.Scene == systemNotification.Scene);
            }

            if (existing == null)
            {
                retVal = null;
            }
            else if (!string.IsNullOrEmpty(systemNotification.Message) &&
                     !string.Equals(systemNotification.Message, existing.Message, StringComparison.CurrentCultureIgnoreCase))
            {
                retVal = null;
            }
            else
            {
                retVal = existing.ValidToUtc;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't get a data set {noDBLog}", Config.NoDBLog);
            retVal = null;
        }

        return retVal;
    }

    /// <summary>
    /// Returns how the connection succeeded, together with the connection string that worked, or
    /// Failed with the input string.
    /// </summary>
    public static async Task<Tuple<SqlConnectionType, string>> TestSqlServerConnection(string connectionString, bool sqlServerLoginOnly = false)
    {
        try
        {
            if (string.IsNullOrEmpty(connectionString))
                return new Tuple<SqlConnectionType, string>(SqlConnectionType.Failed, connectionString);

            // Setting sqlServerLoginOnly skips the managed identity attempt and goes straight to
            // the credential check.
            if (!sqlServerLoginOnly)
            {
                string msiConnectionString = "";
                // User id and password are removed so the managed identity attempt authenticates
                // only through the access token.
                msiConnectionString = Tools.ConnectionStringRemoveItems(connectionString, new[] { "user id", "password" });

                var tokenProvider = new AzureServiceTokenProvider();
                using var connection = new SqlConnection();
                connection.ConnectionString = msiConnectionString;

                // The token audience follows the server host. A server ending in
                // ".database.chinacloudapi.cn,1433" gets the China cloud resource, and any host
                // without a listed suffix keeps the public one.
                string resource = "https://database.windows.net/";
                if (connection.ConnectionString.IndexOf(".database.usgovcloudapi.net,1433", StringComparison.InvariantCultureIgnoreCase) > -1)
                    resource = "https://database.usgovcloudapi.net/";
                else if (connection.ConnectionString.IndexOf(".database.chinacloudapi.cn,1433", StringComparison.InvariantCultureIgnoreCase) > -1)
                    resource = "https://database.chinacloudapi.cn/";

                // Blocks on the token request. A failure here is caught by the outer handler and
                // logged.
                connection.AccessToken = tokenProvider.GetAccessTokenAsync(resource).Result;

                // An open failure is swallowed so the method falls through to the credential-based
                // attempt below.
                try
                {
                    connection.Open();
                    _logger.LogInformation("Can connect to database using managed service credentials.");
                    return new Tuple<SqlConnectionType, string>(SqlConnectionType.UsingMsi, msiConnectionString);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation("Cannot validate if the managed service identity can connect to the database: " + ex.Message);
        }

        // Without ";User ID=" the string has no SQL login to fall back on. The probe then reports
        // Failed after the managed identity route has not succeeded.
        if (!connectionString.Contains(";User ID=", StringComparison.CurrentCultureIgnoreCase))
        {
            _logger.LogInformation("Database must use MSI to authenticate to the db which is not working. That can result into a non-starting Hydra instance.");
            return new Tuple<SqlConnectionType, string>(SqlConnectionType.Failed, connectionString);
        }

        try
        {
            using var connection = new SqlConnection();
            connection.ConnectionString = connectionString;

            try
            {
                connection.Open();
                _logger.LogInformation("Can connect to database using connection string.");
                return new Tuple<SqlConnectionType, string>(SqlConnectionType.UsingConnectionString, connectionString);
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Cannot connect to database using connection string or managed service identity. Message: " + ex.Message);
                return new Tuple<SqlConnectionType, string>(SqlConnectionType.Failed, connectionString);
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation("Cannot validate if the databse can be connected by using the connection string: " + ex.Message);
            return new Tuple<SqlConnectionType, string>(SqlConnectionType.Failed, connectionString);
        }
    }

    /// <summary>
    /// Skipped entirely when running from the portal.
    /// </summary>
    public static async Task UserSessionsObjLocalDbSaveAsync()
    {
        if (_runningFromPortal)
            return;

        // Throttles saves: with StoreLocalDataEachSeconds at 60 and a last save at 12:00:00,
        // nothing is written until after 12:01:00.
        if (_userSessionToFromDiskDateTime < DateTime.UtcNow.AddSeconds(-Config.StoreLocalDataEachSeconds))
        {
            // The semaphore stops concurrent saves from writing the same file at once.
            await SemaphoreSlimUserSessionToFromDiskEntity.WaitAsync();

            try
            {
                try
                {
                    // Both formats go to the same UserSessions.dat file. UseLocalDbMemoryPack
                    // picks binary MemoryPack output, otherwise compact JSON is written.
                    if (Config.UseLocalDbMemoryPack)
                    {
                        await WriteListToDisk(Path.Combine(Config.LocalDataPath, "UserSessions.dat"),
                            MemoryPackSerializer.Serialize(_userSessionEntities));
                    }
                    else
                    {
                        await WriteListToDisk(Path.Combine(Config.LocalDataPath, "UserSessions.dat"),
                            JsonConvert.SerializeObject(_userSessionEntities, Newtonsoft.Json.Formatting.None));
                    }
                }
                catch (Exception ex)
                {
                    // Write errors are logged and not rethrown, so the caller never sees a failed
                    // save.
                    _logger.LogWarning(ex, "Exception storing local user session db: " + ex.Message);
                }
            }
            finally
            {
                SemaphoreSlimUserSessionToFromDiskEntity.Release();
                // The timestamp is set even when the write failed, so the next attempt waits a
                // full interval.
                _userSessionToFromDiskDateTime = DateTime.UtcNow;
            }
        }
    }
    #endregion
}
