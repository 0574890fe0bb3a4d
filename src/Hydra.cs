/*
 * Holds static helpers for an engine that runs as an Azure App Service web app. HydraClassInit
 * stores the logger, configuration and mapper, and every other member relies on them. The startup
 * method then sets up Log Analytics, the repository and local data folders. A lazily built ARM
 * client is cached together with the web app's resource id, and the restart, repository sync and
 * app-setting methods act on the engine's own site through it. Other members read an installation
 * marker file, keep an encrypted country-code state through Repository, and post rate-limited
 * adaptive-card notifications to a Teams webhook.
 */
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using HydraShared;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;
using static Azure.Core.HttpHeader;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Reflection.Metadata.Ecma335;

///-------------------------------------------------------------------------------------------------
/// <summary>
/// A hydra.
/// </summary>
///-------------------------------------------------------------------------------------------------
public static class Hydra
{
    /// <summary>
    /// Every method here logs through this field, so HydraClassInit must run before any of them.
    /// </summary>
    private static Microsoft.Extensions.Logging.ILogger _logger;
    private static IConfiguration _config;
    private static AutoMapper.Mapper _mapper;
    private static string _connectionString;

    /// <summary>
    /// Taken from "AzureAd:TenantId" during init and returned by GetMasterTenant. It is an empty
    /// string, not null, when the setting is absent.
    /// </summary>
    private static string _masterTenant = "";
    /// <summary>
    /// These four values are read from configuration at startup. The two resource ids fall back to
    /// ids derived from the engine's resource id when the setting is null.
    /// </summary>
    private static string _logAnalyticsDefaultKey = "";
    private static string _logAnalyticsDefaultId = "";
    private static string _logAnalyticsDcrResourceId = "";
    private static string _logAnalyticsLaResourceId = "";
    public static bool AppIsTerminating = false;

    /// <summary>
    /// IsUsVersion sets this to true once a country-code state has been found or written. It stays
    /// false until then.
    /// </summary>
    public static bool TenantCountryCodeExist = false;
    /// <summary>
    /// Generic outcome wrapper that carries a success flag, a message and an optional payload
    /// object.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// The message defaults to an empty string and the payload to null, so a bare Result(true)
        /// is valid.
        /// </summary>
        public Result(bool success, string message = "", Object resultObj = null)
        {
            Success = success;
            Message = message;
            ResultObj = resultObj;
        }
        public bool Success { get; set; }
        public string Message { get; set; }
        public Object ResultObj { get; set; }
    }

    /// <summary>
    /// UTC time of the last Teams post. SendTeamsMessage waits until two seconds have passed since
    /// it. MinValue means the first message is sent without waiting.
    /// </summary>
    private static DateTime _TeamsLastMessageSent = DateTime.MinValue;
    /// <summary>
    /// Built once by EngineArmClient and reused. It stays null until the first successful build,
    /// and is null again after a failed one.
    /// </summary>
    private static ArmClient _engineArmClient = null;
    /// <summary>
    /// Full ARM id of this web app. EngineArmClient sets it together with the client, and the
    /// startup method and the App Service methods read it.
    /// </summary>
    private static string _engineResourceId = null;
    /// <summary>
    /// Adaptive card payload with ###name### placeholders that SendTeamsMessage replaces by plain
    /// string substitution. Tenant and header land inside JSON strings without escaping, so a quote
    /// in either breaks the payload.
    /// </summary>
    private const string _TeamsMessageBody = """
        {
           "type":"message",
           "summary":"Notification from engine  ###enginename###",
           "attachments":[
              {
                 "contentType":"application/vnd.microsoft.card.adaptive",
                 "contentUrl":null,
                 "themeColor":"0072C6",
                 "summary":"Notification from engine  ###enginename###",
                 "content":{
                    "type":"AdaptiveCard",
                    "body":[
                       {
                          "type":"ColumnSet",
                          "columns":[{
                                "type":"Column",
                                "items":[
                                   {
                                      "type":"TextBlock",
                                      "size":"Large",
                                      "weight":"Bolder",
                                      "text":"Hydra Message Service -  ###enginename###",
                                      "wrap":true,
                                      "id":"Title"
                                   },
                                   {
                                      "type":"TextBlock",
                                      "text":" ###tenant###:  ###header###",
                                      "size":"Large",
                                      "weight":"Bolder"
                                   }
                                ]
                             },{ "type":"Column","items":[{"type":"Image","url":"###logourl###","altText":"Hydra Message Service","size":"medium"}]}   ]
                       },
                       ###messageblock###
                    ],
                    "$schema":"http://adaptivecards.io/schemas/adaptive-card.json",
                    "version":"1.0",
                    "padding":"None",
                    "msteams":{
                       "width":"Full",
                       "entities":[
                          
                       ]
                    }
                 }
              }
           ]
        }
        """;

    /// <summary>
    /// One TextBlock is added per message line. Its trailing comma is what the existing comment in
    /// SendTeamsMessage relies on.
    /// </summary>
    private const string _TeamsMessagePart = """
        {"type":"TextBlock","size":"Medium","text":"###message###","wrap":true},
        """;

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Hydra class initialize.
    /// </summary>
    ///
    /// ### <param name="logger"> The logger. </param>
    ///-------------------------------------------------------------------------------------------------
    public static void HydraClassInit(Microsoft.Extensions.Logging.ILogger logger, AutoMapper.Mapper mapper, IConfiguration config)
    {
        _logger = logger;
        _config = config;
        _mapper = mapper;
        
        // A missing tenant setting becomes "", so GetMasterTenant does not return null after init.
        _masterTenant = config.GetValue<string>("AzureAd:TenantId") ?? "";
        _logger.LogInformation("Hydra class created");
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Initialises the Database connection and logging analytics asynchronous.
    /// </summary>
    ///
    /// ### <exception cref="Exception"> Thrown when database or LogAnalytics cannot be initialized. </exception>
    ///-------------------------------------------------------------------------------------------------
    public static async Task InitializeDatabaseConnectionAndLogAnalyticsAsync()
    {
        // Any failure in this block is logged as critical and rethrown as a generic exception,
        // which ends startup.
        try
        {
            // EngineArmClient throws when not running on App Service. Swallowing that lets local
            // runs continue with _engineResourceId left null.
            try
            {
                await Hydra.EngineArmClient();
            }
            catch
            {
            }
            
            // The configuration indexer yields null for a missing key. That null is what lets the
            // ??= assignments below take effect.
            _logAnalyticsDefaultId = _config["Hydra-LogAnalyticsDefaultId"];
            _logAnalyticsDefaultKey = _config["Hydra-LogAnalyticsDefaultKey"];
            _logAnalyticsDcrResourceId = _config["Hydra-DcrResourceId"];
            _logAnalyticsLaResourceId = _config["Hydra-LaResourceId"];

        // When the DCR and workspace settings are null, both ids are built from the resource-group
        // part of the engine id plus the site name. For a site named app1 this gives
        // ".../dataCollectionRules/app1" and ".../workspaces/app1", or "" when no resource group
        // part was found.
        var resourceGroup = Tools.Az.GetPartsOfId(_engineResourceId, 4);
        var siteName = Tools.Az.GetPartOfId(_engineResourceId, 8);

        _logAnalyticsDcrResourceId ??= !String.IsNullOrEmpty(resourceGroup) ?  $"{resourceGroup}/providers/Microsoft.Insights/dataCollectionRules/{siteName}" : "";
        _logAnalyticsLaResourceId ??= !String.IsNullOrEmpty(resourceGroup) ?  $"{resourceGroup}/providers/Microsoft.OperationalInsights/workspaces/{siteName}" : "";

            // The Key Vault URI is passed only when the config:KeyVaultUri environment variable is
            // set; otherwise null is passed.
            var LogEngine = new LogAnalyticsEngineModern(_logAnalyticsDcrResourceId, _logAnalyticsLaResourceId, null,  null, string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("config:KeyVaultUri")) ? null : new Uri(System.Environment.GetEnvironmentVariable("config:KeyVaultUri")));
            LogEngine.SetLogNamePrefix("Hydra");
            // The classic fallback gets the default workspace id and key, classic mode is switched
            // on, and the engine is then published through the static LogAnalyticsData.Engine.
            LogEngine.ConfigureFallBackToClassic(_logAnalyticsDefaultId, _logAnalyticsDefaultKey);
            LogEngine.SetUseClassic(true);
            LogAnalyticsData.Engine = LogEngine;

            await Repository.InitializeAsync(_logger, _config);

            // Failing to create a folder only logs a warning. The message always names the
            // statistic path, even when a different folder failed.
            try
            {
                if (!Directory.Exists(Config.LocalHostPoolStatisticPath))
                {
                    Directory.CreateDirectory(Config.LocalHostPoolStatisticPath);

                }
                if (!Directory.Exists(Config.LocalSpReminderPath))
                {
                    Directory.CreateDirectory(Config.LocalSpReminderPath);

                }
                if (!Directory.Exists(Config.LocalExchangePath))
                {
                    Directory.CreateDirectory(Config.LocalExchangePath);

                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cannot create local data folder " + Config.LocalHostPoolStatisticPath);
            }

            // Only the value "0" turns local statistic storage off, and any other non-empty value
            // turns it on. For example, "false" enables it. A missing setting leaves Config's
            // value unchanged.
            if (!String.IsNullOrEmpty(_config["HostPoolStatisticDataLocal"]))
            {
                if (String.Equals(_config["HostPoolStatisticDataLocal"], "0", StringComparison.CurrentCultureIgnoreCase))
                {
                    Config.HostPoolStatisticDataLocal = false;
                }
                else
                {
                    Config.HostPoolStatisticDataLocal = true;
                }
            }
            
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Cannot connect to data base or cannot initialize LogAnalytics");
            throw new Exception("Application failed. Shutdown application.");
        }
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Queries if the instalation date file exists and returns the creation date.
    /// </summary>
    ///
    /// ### <returns> The installation date or DateTime.MinValue.  </returns>
    ///-------------------------------------------------------------------------------------------------
    public static async Task<DateTime> InstallationDate()
    {
        try
        {
            // The marker file's creation time under the "home" folder counts as the installation
            // time. DateTime.MinValue comes back only when building the path or reading the time
            // throws.
            var ret = (new FileInfo(System.Environment.GetEnvironmentVariable("home") + "\\pid.y.collect").CreationTimeUtc);
            _logger.LogInformation("Installation date: " + ret.ToString("yyyy.MM.dd"));
            return ret;
        }
        catch (Exception)
        {
            _logger.LogInformation("Installation date not detected.");
            return DateTime.MinValue;
        }
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Determines whether the US version applies and stores the tenant's country code.
    /// </summary>
    ///
    /// ### <returns> True for the US version, false otherwise.  </returns>
    ///-------------------------------------------------------------------------------------------------
    public static async Task<bool> IsUsVersion(string countryCode = null, bool overwrite = false)
    {
        var key = System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? System.Environment.GetEnvironmentVariable("Computername");
        // The AES key comes from the lower-cased host name (or computer name) plus a fixed suffix.
        // It is padded with '#' or cut to exactly 32 characters, then Base64-encoded. Stored state
        // therefore decrypts only on a host with the same name.
        var s = key?.ToLower() + "<key-salt>";
        var securityKey = Tools.EncodeTo64(s.PadRight(32, '#').Substring(0, 32));

        // The stored code is replaced up front only when a non-empty countryCode is passed
        // together with overwrite=true.
        if (!string.IsNullOrEmpty(countryCode) && overwrite)
        {
            await Repository.SystemStateSetOrUpdateAsync(
                new SystemState()
                {
                    Id = SystemStateType.Unlimited,
                    Store = Tools.CryptoAes.EncryptString(countryCode, securityKey)
                });
        }

        SystemState systemState = await Repository.SystemStateGetAsync( SystemStateType.Unlimited);
        var cc = Tools.CryptoAes.DecryptString(systemState?.Store, securityKey);
        // An ExtendedVersion state holding "1" forces a false result whatever the country code is.
        bool isEx = false;
        var unLimitedState = await Repository.SystemStateGetAsync(SystemStateType.ExtendedVersion);
        if (unLimitedState != null)
        {
            isEx = string.Equals(unLimitedState.Store, "1", StringComparison.CurrentCultureIgnoreCase);
            _logger.LogInformation("Extended version detected");

        }

        // A stored state wins over all other sources. For example, stored "DE" returns false,
        // while stored "US" returns true unless the extended flag is "1".
        if (systemState != null)
        {
            _logger.LogInformation("Running in the " + cc + " version.");
            TenantCountryCodeExist = true;
            if (isEx)
            {
                return false;
            }
            return (string.Equals(cc, "US", StringComparison.CurrentCultureIgnoreCase));
        }

        // With no code stored but a Eula state present, the instance counts as an existing
        // install. Storing "XXX" makes later calls take the stored-state branch above and return
        // false.
        var eulaState = await Repository.SystemStateGetAsync( SystemStateType.Eula);
        if (eulaState != null)
        {
            //Overwrite
            await Repository.SystemStateSetOrUpdateAsync(
                new SystemState()
                {
                    Id = SystemStateType.Unlimited,
                    Store = Tools.CryptoAes.EncryptString("XXX", securityKey)
                });
            _logger.LogInformation("Skipping tenant validation while this instance was installed and is not a new deployment");
            TenantCountryCodeExist = true;
            return false;
        }


        //2nd attempt - Only if the value was not stored
        try
        {
            // The second source is the first line of the installation marker file, read as UTF-32.
            // A missing or unreadable file is ignored.
            if (String.IsNullOrEmpty(countryCode))
            {
                var lines = await File.ReadAllLinesAsync(System.Environment.GetEnvironmentVariable("home") + "\\pid.y.collect", Encoding.UTF32);

                countryCode = lines.FirstOrDefault();
                _logger.LogInformation("Got country code from installation: " + countryCode);
            }
        }
        catch (Exception)
        {
        }

        // When no caller value and no file value were found, the code defaults to US.
        if (String.IsNullOrEmpty(countryCode))
        {
            countryCode = "US";
        }
        // A non-US code is stored and yields false, without checking the extended flag.
        if (!String.Equals(countryCode, "US", StringComparison.CurrentCultureIgnoreCase))
        {
            await Repository.SystemStateSetOrUpdateAsync(
                new SystemState()
                {
                    Id = SystemStateType.Unlimited,
                    Store = Tools.CryptoAes.EncryptString(countryCode, securityKey)
                });
            TenantCountryCodeExist = true;
            _logger.LogInformation("Storing country code: " + countryCode + " - Non-US");
            return false;
        }

        // The US path also stores the code, so the next call is answered from the stored state.
        await Repository.SystemStateSetOrUpdateAsync(
            new SystemState()
            {
                Id = SystemStateType.Unlimited,
                Store = Tools.CryptoAes.EncryptString(countryCode, securityKey)
            });
        TenantCountryCodeExist = true;

        _logger.LogInformation("Storing country code: " + countryCode+ " - US");

        if (isEx)
        {
            return false;
        }
        return true;
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Sends a teams message.
    /// </summary>
    ///
    /// ### <param name="tenant"> The tenant. </param>
    /// ### <param name="header"> The header. </param>
    /// ### <param name="messages"> The message lines. </param>
    ///-------------------------------------------------------------------------------------------------
    public static async Task SendTeamsMessage(string tenant, string header, List<String> messages)
    {
        try
        {
            // Nothing is sent when no webhook is configured.
            if (!String.IsNullOrEmpty(Config.GlobalConfig.TeamsWebHook))
            {
                var url = System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME");
                // The engine name is the upper-cased first label of the host name. For example,
                // "myengine.azurewebsites.net" becomes "MYENGINE".
                var enginename = (System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? System.Environment.GetEnvironmentVariable("Computername") ?? "unknown").ToUpper();
                enginename = enginename.Split(".")[0];
                // Without WEBSITE_HOSTNAME, as on a local machine, the logo host is guessed from
                // the engine name.
                if (String.IsNullOrEmpty(url))
                {
                    url = enginename + ".azurewebsites.net";
                }
                var message = "";

                var imgUrl = $"https://{url}/Download/HydraMessageLogo.png";

                // Each part ends with a comma, so the block fits in front of the closing bracket
                // in the body template. Lines are escaped for the JSON string they go into.
                foreach (var m in messages)
                {
                    message += _TeamsMessagePart
                        .Replace("###message###", System.Web.HttpUtility.JavaScriptStringEncode(m));
                }
                var json = _TeamsMessageBody
                    .Replace("###tenant###", tenant)
                    .Replace("###header###", header)
                    .Replace("###messageblock###", message)
                    .Replace("###enginename###", enginename)
                    .Replace("###logourl###", imgUrl);

                // Posts are spaced at least two seconds apart by polling in 250 ms steps.
                while (_TeamsLastMessageSent > DateTime.UtcNow.AddSeconds(-2))
                {
                    await Task.Delay(250);
                }
                // The timestamp is taken before posting, so a failed post still delays the next
                // one.
                _TeamsLastMessageSent = DateTime.UtcNow;

                using HttpClient client = new HttpClient();
                var contentJson = new StringContent(json, Encoding.UTF8, "application/json");
                // A non-success status code is only logged and is not treated as an error.
                using var response = await client.PostAsync(Config.GlobalConfig.TeamsWebHook, contentJson);
                _logger.LogInformation($"Teams message {header} send with return code: {response.StatusCode}");

            }
        }
        catch (Exception ex)
        {
            // All errors end here as a warning. Callers never learn whether the message arrived.
            _logger.LogWarning(ex, "Unable to send teams message");
        }
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Gets master tenant id.
    /// </summary>
    ///
    /// ### <returns> The master tenant. </returns>
    ///-------------------------------------------------------------------------------------------------
    public static string GetMasterTenant()
    {
        return Hydra._masterTenant;
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// App service restart.
    /// </summary>
    ///
    /// ### <returns> True if it succeeds, false if it fails. </returns>
    ///-------------------------------------------------------------------------------------------------
    public static async Task<bool> AppServiceRestart()
    {
        try
        {

            // When not on App Service, EngineArmClient throws, and the catch below returns false.
            // A null client only logs a warning, and the method still returns true.
            if (await Hydra.EngineArmClient() != null)
            {
                var engineId = new ResourceIdentifier(_engineResourceId);
                // The site is fetched before the restart so the call acts on the current site
                // resource.
                var site = _engineArmClient.GetWebSiteResource(engineId);
                var response = await site.GetAsync();

                _logger.LogInformation("Restarting app service");
                await response.Value.RestartAsync();
                _logger.LogInformation("Restarting app service - done");
            }
            else
            {
                _logger.LogWarning("Engine ARM client not available");
            }
            
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot restart app service: "+ex.Message);
            return false;
        }

        return true;
    }

    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// App service sync of deployment slots.
    /// </summary>
    ///
    /// ### <returns> True if it succeeds, false if it fails. </returns>
    ///-------------------------------------------------------------------------------------------------
    public static async Task<bool> AppServiceSync()
    {
        try
        {

            if (await Hydra.EngineArmClient() != null)
            {
                var engineId = new ResourceIdentifier(_engineResourceId);
                var site = _engineArmClient.GetWebSiteResource(engineId);
                var response = await site.GetAsync();

                _logger.LogInformation("Syncing app service");
                // The repository sync is followed by a restart. The restart's own true/false
                // result is not checked, so this method can return true after a failed restart.
                await response.Value.SyncRepositoryAsync();
                _logger.LogInformation("Syncing  app service - done");

                await AppServiceRestart();

            }
            else
            {
                _logger.LogWarning("Engine ARM client not available");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot sync app service: " + ex.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds only the settings whose key is not already present, comparing keys case-insensitively.
    /// Existing values are never overwritten. For example, existing "Foo" with input
    /// {"foo":"2","Bar":"3"} adds only Bar.
    /// </summary>
    public static async Task<bool> AppServiceSetAppSettingsIfNotSetSync(Dictionary<String,String> valueList)
    {
        try
        {

            if (await Hydra.EngineArmClient() != null)
            {
                var engineId = new ResourceIdentifier(_engineResourceId);
                var site = _engineArmClient.GetWebSiteResource(engineId);
                var response = await site.GetAsync();

                var appsettings = await response.Value.GetApplicationSettingsAsync();

                var doSave = false;

                // The settings are written back only when at least one key was added, so an
                // unchanged list causes no restart.
                if (appsettings != null)
                {
                    foreach (var item in valueList)
                    {
                        if (!appsettings.Value.Properties.Keys.Any(n => String.Equals(n, item.Key, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            _logger.LogInformation($"Setting app service variable {item.Key} to {item.Value}");
                            appsettings.Value.Properties.Add(item.Key, item.Value);
                            doSave = true;
                        }
                    }

                    //Save changes
                    if (doSave)
                    {
                        _logger.LogInformation($"Saving app settings. That will restart the engine");
                        // Saving the settings restarts the engine. The method then holds for 300
                        // seconds before returning true.
                        await response.Value.UpdateApplicationSettingsAsync(appsettings);
                        _logger.LogInformation($"Saving app settings. That will restart the engine - Done and wait");
                        await Task.Delay(300 * 1000);
                        _logger.LogInformation($"Saving app settings. That will restart the engine - End of wait");
                    }

                }
            }
            else
            {
                _logger.LogWarning("Engine ARM client not available");
            }
        }
        catch (Exception ex)
        {
            // Failures, including the exception thrown off App Service, are logged as warnings and
            // give false.
            _logger.LogWarning(ex, "Cannot sync app service: " + ex.Message);
            return false;
        }

        return true;
    }


    ///-------------------------------------------------------------------------------------------------
    /// <summary>
    /// Creates Engine ARM client if not already done.
    /// </summary>
    ///
    /// ### <exception cref="Exception"> Thrown when not running on an app service. </exception>
    /// ### <returns> ARM client otherwise null. </returns>
    ///-------------------------------------------------------------------------------------------------
    private static async Task<ArmClient> EngineArmClient()
    {
        // This check runs before the cache check, so outside App Service the method always throws,
        // even with a cached client.
        if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")))
        {
            throw new Exception("Not running on an app service. Unable to modify the non-existing app service");
        }

        // The client and _engineResourceId are built once and reused. On failure the field is
        // set back to null, and the next call tries again.
        if (_engineArmClient != null)
        {
            return _engineArmClient;
        }

        try
        {
            // A missing or unrecognised cloud name keeps the public-cloud authority and ARM
            // endpoints.
            var envString = System.Environment.GetEnvironmentVariable("AzureAd:Cloud");
            _logger.LogInformation("Environment string from app settings: " + envString);
            var env = HydraShared.AzureEnvironment.AzureGlobalCloud;
            var armEnv = ArmEnvironment.AzurePublicCloud;
            Uri authEnv = AzureAuthorityHosts.AzurePublicCloud;
            if (String.Equals(envString, "AzureChinaCloud", StringComparison.CurrentCultureIgnoreCase))
            {
                env = HydraShared.AzureEnvironment.AzureChinaCloud;
                authEnv = AzureAuthorityHosts.AzureChina;
                armEnv = ArmEnvironment.AzureChina;
            } else if (String.Equals(envString, "AzureGermanCloud", StringComparison.CurrentCultureIgnoreCase))
            {
                env = HydraShared.AzureEnvironment.AzureGermanCloud;
                authEnv = AzureAuthorityHosts.AzureGermany;
                armEnv = ArmEnvironment.AzureGermany;
            }
            else if (String.Equals(envString, "AzureUSGovernment", StringComparison.CurrentCultureIgnoreCase))
            {
                env = HydraShared.AzureEnvironment.AzureUSGovernment;
                authEnv = AzureAuthorityHosts.AzureGovernment;
                armEnv = ArmEnvironment.AzureGovernment;
            }

            // This URL is only written to the log below.
            var testUrl = "https://" + System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") +
                          "/Account/signin";

            var options = new ClientSecretCredentialOptions();
            options.AuthorityHost = authEnv;

            var credentialOptions = new DefaultAzureCredentialOptions();
            credentialOptions.AuthorityHost = authEnv;

            // DefaultAzureCredential is pointed at the authority host of the chosen cloud, so
            // tokens come from that cloud's sign-in endpoint.
            var credential = new DefaultAzureCredential(credentialOptions);

            HttpClient httpClient = new HttpClient();
            // Every ARM request sent through this HttpClient carries this fixed extra header.
            httpClient.DefaultRequestHeaders.Add("pid-00000000-0000-0000-0000-000000000000-partnercenter", "0");

            var clientOptions = new ArmClientOptions { Environment = armEnv };
            clientOptions.Transport = new HttpClientTransport(httpClient);

            // The client is stored before the subscription lookup. If the lookup throws, the catch
            // block resets the field.
            _engineArmClient = new ArmClient(credential, default, clientOptions);

            var defaultSubscription = await _engineArmClient.GetDefaultSubscriptionAsync();

            // WEBSITE_OWNER_NAME is preferred, and the text before its first '+' is taken as the
            // subscription id. For example, "abc+rg-westeurope" gives "abc". The default
            // subscription is fetched in every case but used only when the variable is missing.
            string subscriptionId = (System.Environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME") ?? defaultSubscription.Data.SubscriptionId) .Split("+")[0];

            // The resource id is assembled from App Service environment variables in the standard
            // Microsoft.Web/sites form.
            _engineResourceId =
                $"/subscriptions/{subscriptionId}/resourceGroups/{System.Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP")}/providers/Microsoft.Web/sites/{System.Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")}";
            _logger.LogInformation("The resource id of this web app is: " + _engineResourceId);
            _logger.LogInformation("Subscription id: " + subscriptionId);
            _logger.LogInformation("Resource group name: " + System.Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP"));
            _logger.LogInformation("Web app name: " + System.Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
            _logger.LogInformation("Web app fqdn: " + System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME"));
            _logger.LogInformation("Test uri: " + testUrl);
            _logger.LogInformation("Management endpoint: " + envString);

            return _engineArmClient;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot create ARM client for the engine: " + ex.Message);
            _engineArmClient = null;
            // Callers treat null as "ARM client not available".
            return null;
        }
    }

    
}
