/*
 * Writes log records to Azure Monitor Logs and manages the workspace tables and the data
 * collection rule that receive them. PostDataAsync signs a JSON body with the workspace key for
 * the classic HTTP endpoint, while UploadDataAsync sends objects through LogsIngestionClient to a
 * "Custom-<table>" stream. In full mode the constructor builds an ArmClient, and
 * InitializeEngineResourceAccess must run next to load the cached rule, workspace and endpoint
 * responses that the table, stream and migration methods read and change. CreateOrUpdateTableAsync
 * derives columns from a sample object, either as they are or in the suffixed naming that
 * FlattenObject repeats at upload.
 */
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Identity;
using Azure.Monitor.Ingestion;
using Azure.ResourceManager;
using Azure.ResourceManager.Monitor;
using Azure.ResourceManager.Monitor.Models;
using Azure.ResourceManager.OperationalInsights;
using Azure.ResourceManager.OperationalInsights.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage.Models;
using static HydraShared.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using Encoding = System.Text.Encoding;

namespace HydraShared
{
    /// <summary>
    /// Holds two independent configurations: workspace id plus shared key for classic posts, and
    /// ARM resource ids or an ingestion endpoint plus credential for the modern path; which
    /// constructor runs decides which one is filled.
    /// </summary>
    public class LogAnalyticsEngineModern
    {
        /// <summary>
        /// Prepended with an underscore by PrepareTableName when not empty, so every table and
        /// stream name in this class carries it.
        /// </summary>
        private string _logNamePrefix = null;
        /// <summary>
        /// Base64 shared key; LogAnalyticsBuildSignature decodes it as the HMAC key, so a value
        /// that is not Base64 makes FromBase64String throw inside PostDataAsync's try block.
        /// </summary>
        private string _workspaceKey = null;
        private string _workspaceId = null;

        /// <summary>
        /// Used only by PostDataAsync; the ArmClient gets its own HttpClient in CreateArmClient.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Cloud-specific host names, overwritten by ConfigureCloudEnvironmentByKvUrl and again by
        /// CreateArmClient; _endpointSend is appended to the workspace id, so workspace "abc" in
        /// the public cloud posts to "abc.ods.opinsights.azure.com".
        /// </summary>
        private string _endpointQuery = "api.loganalytics.io";
        private string _endpointSend = ".ods.opinsights.azure.com";

        /// <summary>
        /// Compared against the AzureAuthorityHosts values in CreateArmClient to pick the ARM
        /// environment; null means the public cloud.
        /// </summary>
        private readonly Uri _authorityHosts;
        /// <summary>
        /// When null, CreateArmClient falls back to a DefaultAzureCredential, but UploadDataAsync
        /// still passes this field to LogsIngestionClient.
        /// </summary>
        private TokenCredential _credentials;
        private ArmClient _armClient;
        /// <summary>
        /// Resource ids given to the full-mode constructor; InitializeEngineResourceAccess needs
        /// the DCR and workspace ids, while the endpoint id is optional.
        /// </summary>
        private string _dcrResourceId;
        private string _laResourceId;
        private string _dceResourceId;

        /// <summary>
        /// Cached GET responses, null until InitializeEngineResourceAccess fetches them;
        /// CreateOrUpdateTableAsync edits _dcrResource.Value.Data in place, so later calls on the
        /// same instance build on those earlier edits.
        /// </summary>
        private Response<DataCollectionRuleResource> _dcrResource;
        private Response<OperationalInsightsWorkspaceResource> _laResource;
        private Response<DataCollectionEndpointResource> _dceResource;

        /// <summary>
        /// Created lazily on the first PrintData or UploadDataAsync call and then reused for all
        /// uploads.
        /// </summary>
        private LogsIngestionClient _logIngestClient;
        /// <summary>
        /// Immutable id of the DCR and the ingestion endpoint URL: set directly by the send-only
        /// constructor or worked out by InitializeEngineResourceAccess.
        /// </summary>
        private string _dcrImmutableId;
        private string _logIngestEp;

        private bool _useClassic = true;

        /// <summary>
        /// PrepareTableName looks a caller's name up here before deriving a new one.
        /// </summary>
        private readonly ImmutableDictionary<string, string> _tableNameMatchingDictionary = ImmutableDictionary<string, string>.Empty;


        /// <summary>
        /// Classic-only setup: no ArmClient is built and no ingestion endpoint is set, so only
        /// PostDataAsync has what it needs.
        /// </summary>
        public LogAnalyticsEngineModern(string workspaceId, string workspaceKey)
        {
            ConfigureFallBackToClassic(workspaceId, workspaceKey);
        }

        /// <summary>
        /// The prefix is stored after the credentials and applies to every name PrepareTableName
        /// produces from then on.
        /// </summary>
        public LogAnalyticsEngineModern(string logNamePrefix, string workspaceId, string workspaceKey)
        {
            ConfigureFallBackToClassic(workspaceId, workspaceKey);
            SetLogNamePrefix(logNamePrefix);
        }


        /// <summary>
        /// PostDataAsync does nothing while either value is null or empty, so this is the switch
        /// that turns classic posting on.
        /// </summary>
        public void ConfigureFallBackToClassic(string workspaceId, string workspaceKey)
        {
            _workspaceId = workspaceId;
            _workspaceKey = workspaceKey;
        }

        public void SetUseClassic(bool classic)
        {
            _useClassic = classic;
        }

        /// <summary>
        /// Post some data to Azure Monitor Logs
        /// </summary>
        /// <param name="logName">Like "LogName_CL" - Note: The "_CL" is added automatically, so usually you want it not at the end</param>
        /// <param name="json">An JSON string representing the log data</param>
        public async Task PostDataAsync(string logName, string json)
        {
            // Passes a null time field, which still reaches the time-generated-field header of the
            // request.
            await PostDataAsync(logName, json, null);
        }

        /// <summary>
        /// Post some data to Azure Monitor Logs with a field that is the time field
        /// </summary>
        /// <param name="logName">Like "LogName_CL" - Note: The "_CL" is added automatically, so usually you want it not at the end</param>
        /// <param name="json">An JSON string representing the log data</param>
        public async Task PostDataAsync(string logName, string json, string timeGenField)
        {
            // Without an id and a key, no signature can be built, so the call ends quietly with no
            // request and no log line.
            if (string.IsNullOrEmpty(_workspaceId) || string.IsNullOrEmpty(_workspaceKey))
            {
                return;
            }
            try
            {
                // The "r" format gives the RFC 1123 date; the same string goes both into the
                // signed text and into the x-ms-date header, so the two always agree.
                string dateString = DateTime.UtcNow.ToString("r");
                // Normalised with the same rule as the modern path, so "my-logs" becomes
                // "my_logs_CL" plus any prefix before it is sent as Log-Type.
                logName = PrepareTableName(logName);
                // The signed text is method, UTF-8 byte length of the body, content type, date
                // header and resource path, one per line; for the 7-byte body {"a":1} the second
                // line is "7".
                string stringToSign = $"POST\n{Encoding.UTF8.GetByteCount(json)}\napplication/json\nx-ms-date:{dateString}\n/api/logs";
                // The resulting Base64 HMAC goes into the "SharedKey <workspaceId>:<signature>"
                // Authorization value.
                string sign = LogAnalyticsBuildSignature(stringToSign, _workspaceKey);
                string auth = $@"SharedKey {_workspaceId}:{sign}";

                string url = $@"https://{_workspaceId}{_endpointSend}/api/logs?api-version=2016-04-01";
                using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    httpRequest.Headers.Add("Authorization", auth);
                    httpRequest.Headers.Add("Log-Type", logName);
                    httpRequest.Headers.Add("x-ms-date", dateString);
                    httpRequest.Headers.Add("time-generated-field", timeGenField);
                    // Encoding.Default is UTF-8 on .NET Core, which keeps the body bytes equal to
                    // the byte count that was signed.
                    httpRequest.Content = new StringContent(json, Encoding.Default, "application/json");
                    // Clears the charset parameter that StringContent adds, leaving the plain
                    // application/json that the signed text names.
                    httpRequest.Content.Headers.ContentType.CharSet = "";

                    // The response is not inspected, so an HTTP error status goes unreported; only
                    // thrown exceptions reach the catch below.
                    var response = await _httpClient.SendAsync(httpRequest);
                }

            }
            catch (Exception ex)
            {
                // Failures are written to the console and swallowed, so callers cannot tell
                // whether the post succeeded.
                Console.WriteLine(logName + ": Cannot send data \nError Message:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Create custom endpoint URL's based on the uploaded key vault URI
        /// </summary>
        public void ConfigureCloudEnvironmentByKvUrl(string kvUrl)
        {
            // A null or empty argument leaves the current endpoints unchanged.
            if (!string.IsNullOrEmpty(kvUrl))
            {
                try
                {
                    // When the argument is a full URL only its host is compared; if parsing fails,
                    // the raw string is compared as it is.
                    Uri uri = new Uri(kvUrl);
                    kvUrl = uri.Host;
                }
                catch { }
                // Matching is by host suffix and ignores case: China vault hosts select the
                // azure.cn endpoints, US Government vault hosts the .us ones, and anything else
                // resets to the public cloud.
                if (kvUrl.EndsWith(".vault.azure.cn", StringComparison.CurrentCultureIgnoreCase))
                {
                    _endpointQuery = "api.loganalytics.azure.cn";
                    _endpointSend = ".ods.opinsights.azure.cn";
                }
                else if (kvUrl.EndsWith(".vault.usgovcloudapi.net", StringComparison.CurrentCultureIgnoreCase))
                {
                    _endpointQuery = "api.loganalytics.us";
                    _endpointSend = ".ods.opinsights.azure.us";
                }
                else 
                {
                    _endpointQuery = "api.loganalytics.io";
                    _endpointSend = ".ods.opinsights.azure.com";
                }
            }
        }

        /// <summary>
        /// Build the API signature
        /// </summary>
        private string LogAnalyticsBuildSignature(string message, string secret)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            // The secret is the Base64 workspace key, so the decoded bytes, not the text, form the
            // HMAC key.
            byte[] keyByte = Convert.FromBase64String(secret);
            byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hash = hmacsha256.ComputeHash(messageBytes);
                // Returns the Base64 of the 32-byte HMAC-SHA256 digest, the form the SharedKey
                // header carries.
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Affects only names prepared after this call.
        /// </summary>
        public void SetLogNamePrefix(string prefix)
        {
            _logNamePrefix = prefix;
        }

        /// <summary>
        /// Full mode: the resource ids are only stored here, and InitializeEngineResourceAccess
        /// must be awaited before table, stream or migration methods can do anything.
        /// </summary>
        public LogAnalyticsEngineModern(string dcrResourceId, string laResourceId, string dceResourceId, TokenCredential credentials, Uri authorityHosts = null)
        {
            LogInfo("Log Analytics engine: Start initialization in mode: Full");
            // Runs before CreateArmClient, which sets the endpoint fields again from
            // _authorityHosts, so its choice is the one that remains.
            ConfigureCloudEnvironmentByKvUrl(authorityHosts?.ToString());
            _credentials = credentials;
            _authorityHosts = authorityHosts;
            _dcrResourceId = dcrResourceId;
            _dceResourceId = dceResourceId;
            _laResourceId = laResourceId;

            CreateArmClient();
        }

        /// <summary>
        /// Send-only mode: the endpoint and immutable id are all UploadDataAsync needs, and with no
        /// DCR or workspace id InitializeEngineResourceAccess returns true straight away.
        /// </summary>
        public LogAnalyticsEngineModern(string logIngestionEndpoint, string immutableId, TokenCredential credentials, Uri authorityHosts = null)
        {
            LogInfo("Log Analytics engine: Start initialization in mode: Send only");
            ConfigureCloudEnvironmentByKvUrl(authorityHosts?.ToString());
            _credentials = credentials;
            _authorityHosts = authorityHosts;
            _logIngestEp = logIngestionEndpoint;
            _dcrImmutableId = immutableId;

            CreateArmClient();
        }

        public async Task<bool> InitializeEngineResourceAccess()
        {

            // Without both ids there is nothing to load; the engine can still upload when a
            // send-only constructor supplied endpoint and immutable id.
            if (string.IsNullOrEmpty(_dcrResourceId) || string.IsNullOrEmpty(_laResourceId))
            {
                LogInfo("Initialization is not needed while no DCR and LogAnalytics resource Id is given. Engine can uploade but but not modify tables and transformations");
                return true;
            }

            LogInfo("Initializing access to DCR and LogAnalytics");
            try
            {
                try
                {
                    // Only a failure to read the DCR stops initialization, since the immutable id
                    // and endpoint depend on it.
                    _dcrResource = await _armClient.GetDataCollectionRuleResource(new ResourceIdentifier(_dcrResourceId)).GetAsync();
                }
                catch (Exception ex)
                {
                    LogError("Cannot initialize the data collection rule: " + ex.Message);
                    return false;
                }

                try
                {
                    // A missing workspace is tolerated: _laResource stays null and the table
                    // methods later report that access is not possible.
                    _laResource = await _armClient.GetOperationalInsightsWorkspaceResource(new ResourceIdentifier(_laResourceId)).GetAsync();
                }
                catch (Exception ex)
                {
                    LogInfo("Cannot initialize the log analytics workspace: " + ex.Message + ". We can upload data but not create or modify new tables.");
                }

                if (!string.IsNullOrEmpty(_dceResourceId))
                {
                    try
                    {
                        // The endpoint resource is optional and a failure here only logs, leaving
                        // _dceResource null so the DCR's own endpoint is used.
                        _dceResource = await _armClient.GetDataCollectionEndpointResource(new ResourceIdentifier(_dceResourceId)).GetAsync();
                    }
                    catch (Exception ex)
                    {
                        LogError("Cannot initialize the data collection endpoint: " + ex.Message);
                    }
                }

                // Reads the raw ARM JSON again because the ingestion endpoint embedded in the rule
                // is taken from these properties; Newtonsoft ignores the JsonPropertyName
                // attributes and binds by its case-insensitive name matching.
                InternalDataCollectionRule idcr = Newtonsoft.Json.JsonConvert.DeserializeObject<InternalDataCollectionRule>(System.Text.Encoding.UTF8.GetString(_dcrResource.GetRawResponse().Content));
                var logIngEpFromDcr = idcr.Properties?.Endpoints?.LogsIngestion;
                var metricLogIngEpFromDcr = idcr.Properties?.Endpoints?.MetricsIngestion;

                // A separately configured endpoint takes precedence over the one stored inside the
                // DCR.
                if(_dceResource != null)
                {
                    _logIngestEp = _dceResource.Value.Data.LogsIngestionEndpoint;
                }
                else
                {
                    _logIngestEp = logIngEpFromDcr;
                }


                // A null endpoint is only logged; the method still returns true, and the first
                // UploadDataAsync then fails when it builds the Uri.
                if (_logIngestEp == null)
                {
                    LogError("Cannot initialize the LogAnalyticsEngine while the DCR has no LogIngestionEndpoind nor DCE is given.");
                }
                // The immutable id, not the resource id, is what LogsIngestionClient.UploadAsync
                // expects as the rule identifier.
                _dcrImmutableId = _dcrResource.Value.Data.ImmutableId;

            }
            catch (Exception ex)
            {
                LogError("Cannot initialize the LogAnalyticsEngine: " + ex.Message);
                return false;
            }
            return true;
        }


        public async Task<string> GetDrcResourceKind(string dcrResourceId = null)
        {
            // Falls back to the DCR id given at construction; always fetches fresh rather than
            // reading _dcrResource.
            dcrResourceId = dcrResourceId ?? _dcrResourceId;
            if (string.IsNullOrEmpty(dcrResourceId))
            {
                LogWarning("Cannot get the DCR resource type while no DCR resource id is given");
                return null;
            }

            try
            {
                var result = await _armClient.GetDataCollectionRuleResource(new ResourceIdentifier(dcrResourceId)).GetAsync();
                // Returns the kind as text, such as "Direct"; null stands for any failure,
                // including a missing id.
                return result.Value.Data.Kind.ToString();
            }
            catch (Exception ex)
            {
                LogError("Cannot get the DCR resource type: " + ex.Message);
                return null;
            }
        }

        public async Task<bool> SetDrcResourceKindToDirect(string dcrResourceId = null)
        {
            dcrResourceId = dcrResourceId ?? _dcrResourceId;
            if (string.IsNullOrEmpty(dcrResourceId))
            {
                LogWarning("Cannot get the DCR resource type while no DCR resource id is given");
                return false;
            }

            try
            {
                // The rule is read, changed in memory and written back whole, so every other
                // setting survives the update.
                var result = await _armClient.GetDataCollectionRuleResource(new ResourceIdentifier(dcrResourceId)).GetAsync();
                result.Value.Data.Kind = new DataCollectionRuleResourceKind("Direct");

                // The Tools.Az helpers cut from the DCR id the part used here as resource group id
                // and the part used below as rule name.
                var resourceGroupId = Tools.Az.GetPartsOfId(dcrResourceId, 4);

                var resourceGroup = _armClient.GetResourceGroupResource(new ResourceIdentifier(resourceGroupId));
                var collection = resourceGroup.GetDataCollectionRules();
                // CreateOrUpdateAsync with WaitUntil.Completed waits for the long-running ARM
                // operation to finish before returning.
                await collection.CreateOrUpdateAsync(WaitUntil.Completed, Tools.Az.GetPartOfId(dcrResourceId, 8), result.Value.Data);
            }
            catch (Exception ex)
            {
                LogError("Cannot set the DCR resource type: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Debug aid that writes the payload as indented JSON to the console instead of sending it;
        /// with old naming it shows the flattened, suffixed keys that UploadDataAsync would send.
        /// </summary>
        public void PrintData(string tableName, object data, bool useOldNamingSchema = false)
        {
            tableName = PrepareTableName(tableName);
            try
            {
                // Also sets up the ingestion client when an endpoint is known, though nothing is
                // uploaded here.
                if(_logIngestClient == null && _logIngestEp != null) _logIngestClient = new LogsIngestionClient(new Uri(_logIngestEp), _credentials);

                if (useOldNamingSchema)
                {
                    dynamic flatObject = FlattenObject(data);
                    LogInfo(JsonSerializer.Serialize(flatObject, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));

                }
                else
                {
                    LogInfo(JsonSerializer.Serialize(data, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));

                }
            }
            catch (Exception ex)
            {
                LogError(tableName + ": Cannot show data. Conversion failed: " + ex.Message);

            }
        }

        /// <summary>
        /// Sends one object as a one-element JSON array, the shape the ingestion API takes; returns
        /// false on any failure, with details only on the console.
        /// </summary>
        public async Task<bool> UploadDataAsync(string tableName, object data, bool useOldNamingSchema = false)
        {
            // The stream name follows the prepared table name, so "my-table" with no prefix is
            // sent to "Custom-my_table_CL", which must match a declaration created by
            // CreateOrUpdateTableAsync.
            tableName = PrepareTableName(tableName);
            try
            {
                // With no endpoint configured, new Uri(null) throws and the catch below returns
                // false.
                if (_logIngestClient == null) _logIngestClient = new LogsIngestionClient(new Uri(_logIngestEp), _credentials);

                Response result = null;
                if (useOldNamingSchema)
                {
                    // Old naming renames properties with type suffixes so they match the columns
                    // TransformedNameTypeList produced for the table.
                    dynamic flatObject = FlattenObject(data);
                    result = await _logIngestClient.UploadAsync(_dcrImmutableId, "Custom-" + tableName,
                                                RequestContent.Create(BinaryData.FromObjectAsJson(new[] { flatObject })));

                }
                else
                {
                    result = await _logIngestClient.UploadAsync(_dcrImmutableId, "Custom-" + tableName,
                                                        RequestContent.Create(BinaryData.FromObjectAsJson(new[] { data })));
                }
                // Catches error responses that come back without an exception.
                if(result.IsError)
                {
                    LogError($"{tableName}: UploadData failed: {result.Status}");
                    return false;
                }

            }
            catch (Exception ex)
            {
                LogError(tableName + ": UploadData failed: " + ex.Message);
                return false;
            }
            return true;
        }

        public async Task<bool> MigrateTableAsync(string name)
        {
            // Migration needs the workspace resource, so this works only after
            // InitializeEngineResourceAccess could load it.
            name = PrepareTableName(name);
            if (_laResource == null || _laResource.Value == null)
            {
                LogWarning(name + ": MigrateTable cannot be started while access to Log Analytics is not possible");
                return false;
            }
            try
            {
                // GetIfExistsAsync reports a missing table through HasValue rather than by
                // throwing.
                var teTable = await _laResource.Value.GetOperationalInsightsTables().GetIfExistsAsync(name);

                if(teTable.HasValue)
                {
                    // Every step of the path is checked for null; when the subtype cannot be read
                    // the table is migrated anyway.
                    if (teTable != null && teTable.Value != null && teTable.Value.Data != null && teTable.Value.Data.Schema != null && teTable.Value.Data.Schema.TableSubType != null)
                    {
                        // Only classic tables need migration; any other known subtype counts as
                        // success with no call made.
                        if (teTable.Value.Data.Schema.TableSubType != OperationalInsightsTableSubType.Classic)
                        {
                            LogInfo(name + ": Table is not classic. So, no need to migrate the table");
                            return true;
                        }
                    }
                    // Migration runs on the service side; the log line warns that new columns may
                    // take time to become queryable.
                    await teTable.Value.MigrateAsync();
                    LogInfo(name + ": Table migrated. Keep in mind that it could take a while before querying the table works with all columns");
                }
                else
                {
                    LogError(name + ": Table not found");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogError(name + ": MigrateTable failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns default(OperationalInsightsTableSubType) in every failure path: no workspace
        /// access, table missing or an exception.
        /// </summary>
        public async Task<OperationalInsightsTableSubType> GetTableTypeAsync(string name)
        {
            name = PrepareTableName(name);
            if (_laResource == null || _laResource.Value == null)
            {
                LogWarning(name + ": Cannot get table type while access to Log Analytics is not possible");
                return default;
            }
            try
            {
                var teTable = await _laResource.Value.GetOperationalInsightsTables().GetIfExistsAsync(name);

                if (teTable.HasValue)
                {
                    // TableSubType is nullable here, so .Value throws for a table without a
                    // subtype and the catch returns the default.
                    return teTable.Value.Data.Schema.TableSubType.Value;
                }
                else
                {
                    LogError(name + ": Table found");
                    return default;
                }
            }
            catch (Exception ex)
            {
                LogError("GetTableTypeAsync failed: " + ex.Message);
                return default;
            }
        }

        /// <summary>
        /// Any exception from the GET, such as not found or forbidden, is swallowed, so false means
        /// missing or not readable.
        /// </summary>
        public async Task<bool> ResourceExist(string resourceId)
        {
            Response<GenericResource> resource = null;
            try
            {
                resource = await _armClient.GetGenericResource(new ResourceIdentifier(resourceId)).GetAsync();
            }
            catch (Exception)
            {
            }

            // HasData confirms the response carried a resource body, not just a successful call.
            if (resource != null && resource.Value.HasData == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the LA table exists
        /// </summary>
        public async Task<bool> LogAnalyticsTableExist(string tableName)
        {
            tableName = PrepareTableName(tableName);
            // Requires the cached workspace; without it the answer is false, the same as for a
            // missing table.
            if (_laResource == null || !_laResource.Value.HasData)
            {
                LogInfo(tableName + ": Cannot validate if a table exist without having access to the Log Analytics workspace");
                return false;
            }
            try
            {
                // GetOperationalInsightsTableAsync throws when the table is missing, so reaching
                // the next line means it exists.
                await _laResource.Value.GetOperationalInsightsTableAsync(tableName);
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Checks the cached DCR from initialization rather than a fresh copy, so streams added by
        /// others since then are not seen.
        /// </summary>
        public async Task<bool> DcrStreamExist(string tableName)
        {
            tableName = PrepareTableName(tableName);
            if (_dcrResource == null || !_dcrResource.Value.HasData)
            {
                LogInfo(tableName + ": Cannot validate if a data stream exist without having access to the DCR");
                return false;
            }
            try
            {
                // Looks up the exact "Custom-<prepared name>" key; TryGetValue leaves the
                // declaration null when it is absent.
                _dcrResource.Value.Data.StreamDeclarations.TryGetValue("Custom-" + tableName, out DataStreamDeclaration dataStreamDeclaration);

                if (dataStreamDeclaration == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogError(tableName + ": Cannot validate if a data stream exist: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a version tag from the table description: -2 without workspace access, -1 on any
        /// error, 0 when no tag is present, otherwise the tagged number.
        /// </summary>
        public async Task<int> LogAnalyticsTableVersionFromDescription(string tableName)
        {
            tableName = PrepareTableName(tableName);
            if (_laResource == null || !_laResource.Value.HasData)
            {
                LogInfo(tableName + ": Cannot validate if a table exist without having access to the Log Analytics workspace.");
                return -2;
            }

            try
            {
                var table = await _laResource.Value.GetOperationalInsightsTableAsync(tableName);
                // Matches the first "[v<digits>]" anywhere in the text, so "Audit records [v3]"
                // gives 3 and "[v12] x [v2]" gives 12.
                string pattern = @"\[v(\d+)\]";
                // A null description makes Regex.Match throw, which the catch turns into -1.
                Match match = Regex.Match(table.Value.Data.Schema.Description, pattern);

                if (match.Success)
                {
                    // A number too large for int makes int.Parse throw, which also ends as -1.
                    return int.Parse(match.Groups[1].Value);
                }
                else
                {
                   return 0;
                }
            }
            catch
            {
                return -1;
            }
        }


        public async Task<bool> CreateNewDataCollectionRuleAsync(string dcrResourceId, string laResourceId, string location, bool overwriteExisting = false)
        {
            try
            {
                // Cleared first so a failed lookup leaves no stale rule behind; the rule created
                // below is not stored back here.
                _dcrResource = null;
                var resourceGroupId = Tools.Az.GetPartsOfId(dcrResourceId, 4);
                var name = Tools.Az.GetPartOfId(dcrResourceId, 8);


                try
                {
                    // A missing rule throws here; the empty catch turns that into "does not exist"
                    // and creation goes on.
                    _dcrResource = await _armClient.GetDataCollectionRuleResource(new ResourceIdentifier(dcrResourceId)).GetAsync();
                }
                catch (Exception ex)
                {
                }

                // If the data collection rule already exists, delete it or stop
                if (_dcrResource != null && _dcrResource.Value.HasData == true)
                {
                    if (overwriteExisting == true)
                    {
                        LogInfo(name + ": Data Collection Rule already exists. The DCR will be deleted as requested");
                        // With overwrite requested the existing rule is deleted and the wait
                        // completes before the new one is created under the same name.
                        await _dcrResource.Value.DeleteAsync(WaitUntil.Completed);
                    }
                    else
                    {
                        LogInfo(name + ": Data Collection Rule already exists. No overwrite requested");
                        return false;
                    }
                }

                // The resource group must exist; a failure here is caught below and returns false.
                var resourceGroup = await _armClient.GetResourceGroupResource(new ResourceIdentifier(resourceGroupId)).GetAsync();
                var collection = resourceGroup.Value.GetDataCollectionRules();

                var data = new DataCollectionRuleData(new AzureLocation(location))
                {
                    Destinations = new DataCollectionRuleDestinations()
                };
                // The destination name "default-la" is the key the data flow below refers to, so
                // the two strings must stay equal.
                data.Destinations.LogAnalytics.Add(new LogAnalyticsDestination()
                {
                    Name = "default-la",
                    WorkspaceResourceId = new ResourceIdentifier(laResourceId)
                });

                // A single flow routes the Microsoft-Event stream unchanged ("source") to that
                // workspace destination.
                data.DataFlows.Add(new DataFlow()
                {
                    Streams =
                    {
                        new DataFlowStream("Microsoft-Event")
                    },
                    Destinations =
                    {
                        ("default-la")
                    },
                    TransformKql = "source",
                    OutputStream = "Microsoft-Event"
                });

                // The Direct kind is set up front, the same value SetDrcResourceKindToDirect
                // writes to existing rules.
                data.Kind = new DataCollectionRuleResourceKind("Direct");

                await collection.CreateOrUpdateAsync(WaitUntil.Completed, name, data);

                return true;

            }
            catch (Exception ex)
            {
                LogError("Error creating data collection rule: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a sample object from a type name and hands it to the generic overload;
        /// Type.GetType needs a name it can resolve, usually assembly-qualified, and a null result
        /// stops with false.
        /// </summary>
        public async Task<bool> CreateOrUpdateTableAsync(string name, string description, string typeName, bool useOldNamingSchema = false, bool forceUpdateOfLogAnalyticsSchema = false)
        {
            try
            {

                var type = Type.GetType(typeName);
                if (type == null)
                {
                    LogError(name + ": CreateOrUpdateTable cannot be started while the type of the object was not found");
                    return false;
                }

                // Create an instance of the class
                var classInstance = Activator.CreateInstance(type);

                // Set all writable properties to a default value
                foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                {
                    // Check if the property is a List<>
                    if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        // Get the type of the list elements
                        var elementType = property.PropertyType.GetGenericArguments()[0];

                        // Create an empty list of the same type
                        var listInstance = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));

                        // Set the property value to the empty list
                        property.SetValue(classInstance, listInstance);
                    }
                    else if (Nullable.GetUnderlyingType(property.PropertyType) != null || property.PropertyType == typeof(string))
                    {
                        // Set a default value for simple nullable types
                        var defaultValue = GetDefaultValueForNullableType(property.PropertyType);
                        // Nullable and string properties receive the values of
                        // GetDefaultValueForNullableType, so int? becomes 0 and string becomes "";
                        // with old naming a non-null value is what gives a column its suffix and
                        // type.
                        property.SetValue(classInstance, defaultValue);
                    }
                    else if (property.PropertyType.IsClass)
                    {
                        // Only null class-typed properties are filled; an array gets length zero,
                        // so TransformedNameTypeList later sees a value and names the column with
                        // "_s".
                        var value = property.GetValue(classInstance);
                        // A class without a parameterless constructor stays null
                        if (value == null && (property.PropertyType.IsArray || property.PropertyType.GetConstructor(Type.EmptyTypes) != null))
                        {
                            // Create an instance of the property value, an empty one for an array
                            var propertyInstance = property.PropertyType.IsArray ? Array.CreateInstance(property.PropertyType.GetElementType(), 0) : Activator.CreateInstance(property.PropertyType);

                            // Set the property value to the created instance
                            property.SetValue(classInstance, propertyInstance);
                        }
                    }
                }

                // Passed as dynamic, so the generic method reads the runtime type through
                // sampleObject.GetType() rather than T.
                return await CreateOrUpdateTableAsync<dynamic>(name, description, classInstance, useOldNamingSchema, forceUpdateOfLogAnalyticsSchema);
            }
            catch (Exception ex)
            {
                LogError(name + ": CreateOrUpdateTable failed: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> CreateOrUpdateTableAsync<T>(string name, string description, T sampleObject, bool useOldNamingSchema = false, bool forceUpdateOfLogAnalyticsSchema = false)
        {
            // We do not support nested objects here. We allow for only one level of json property naming, which is also the maximum in Log Analytics tables
            // This list of types contains the property and we try to guess the type
            IDictionary<string, Type> transformedNameTypeList = new Dictionary<string, Type>();

            try
            {
                // Any exception from ObjectInitializer.InitializeIfNull is swallowed, and the
                // sample goes on in whatever state it has.
                ObjectInitializer.InitializeIfNull(sampleObject);
            }
            catch (Exception ex) { }

            if (useOldNamingSchema)
            {
                // Old naming flattens nested classes and adds suffixes; for a property Host
                // holding Name (string) and Port (int) the list gets "Host_Name_s" as string and
                // "Host_Port_d" as int.
                transformedNameTypeList = TransformedNameTypeList(sampleObject);
            }
            // Do not use the old naming schema. We only do a very slight transfomration based on the Log Analytic limitations
            else
            {
                // New naming keeps each public property name with its declared type; TryAdd keeps
                // the first entry when two properties share a name.
                foreach (var propertyItem in sampleObject.GetType().GetProperties())
                {
                    transformedNameTypeList.TryAdd(propertyItem.Name, propertyItem.PropertyType);
                }
            }

            // The column list is built before this check, but nothing is created unless both DCR
            // and workspace were loaded.
            if (_dcrResource == null || _laResource == null)
            {
                LogInfo(name + ": CreateOrUpdateTable cannot be started while access to DCR and Log Analytics is not possible");
                return false;
            }

            name = PrepareTableName(name);
            LogInfo(name + ": CreateOrUpdateTable started");
            try
            {

                // Step 1: Create the table, if it is not already existing
                // Define the table to create in the Log Analytics workspace
                var newTableDefinition = new OperationalInsightsTableData()
                {
                    Plan = OperationalInsightsTablePlan.Analytics,
                    Schema = new OperationalInsightsSchema()
                    {
                        Name = name,
                        Description = description
                    }
                };

                var dataStreamDeclaration = new DataStreamDeclaration();

                string guidTransForm = "";
                // Each entry yields one workspace column and one matching DCR stream column, in
                // the order the list gives them.
                foreach (var nameTypeItem in transformedNameTypeList)
                {
                    // Get the property name
                    var propertyName = nameTypeItem.Key;
                    var type = OperationalInsightsColumnType.Dynamic;

                    // Logic to check if one of the object is of the special log type where we need to apply a cast to the correct type later
                    if (nameTypeItem.Value == null)
                    {
                        // A null type comes from a null value under old naming and maps to a
                        // dynamic column.
                        type = OperationalInsightsColumnType.Dynamic;
                    }
                    else if (IsString(nameTypeItem.Value)) // Has to be first, because it also contains the DateTime type
                    {
                        // The string set holds string and char, so char also maps to a String
                        // column.
                        type = OperationalInsightsColumnType.String;
                    }
                    else if (IsSpecialIntType(nameTypeItem.Value))
                    {
                        // The order of the checks decides the column: byte, sbyte, short, ushort
                        // and int give Int, then long, uint and ulong give Long, then float,
                        // double and decimal give Real.
                        type = OperationalInsightsColumnType.Int;
                    }
                    else if (IsSpecialLongType(nameTypeItem.Value))
                    {
                        type = OperationalInsightsColumnType.Long;
                    }
                    else if (IsSpecialRealType(nameTypeItem.Value))
                    {
                        type = OperationalInsightsColumnType.Real;
                    }
                    else if (IsBool(nameTypeItem.Value))
                    {
                        type = OperationalInsightsColumnType.Boolean;
                    }
                    else if (IsDateTimeTypes(nameTypeItem.Value))
                    {
                        // DateTime, DateTimeOffset and TimeSpan all map to DateTime columns.
                        type = OperationalInsightsColumnType.DateTime;
                    }
                    else if (IsGuidType(nameTypeItem.Value))
                    {
                        type = OperationalInsightsColumnType.Guid;
                    }
                    else if (nameTypeItem.Value.IsArray || nameTypeItem.Value.IsClass)
                    {
                        // Arrays and other classes become dynamic columns that hold the JSON as it
                        // is.
                        type = OperationalInsightsColumnType.Dynamic;
                    }
                    else
                    {
                        // Enums and other structs land here; the column stays Dynamic and only a
                        // warning is logged.
                        LogWarning($"{name}: Data type {nameTypeItem.Value} cannot be converted");
                    }

                    newTableDefinition.Schema.Columns.Add(new OperationalInsightsColumn()
                    {
                        Name = propertyName,
                        ColumnType = type
                    });

                    //Also add the stream definition in the data collection rule
                    // https://learn.microsoft.com/en-us/azure/templates/microsoft.insights/datacollectionrules?pivots=deployment-language-arm-template#datacolumndefinition
                    var dcrDataType = DataColumnDefinitionType.Dynamic;
                    // The DCR stream types mirror the workspace column types one for one, except
                    // Guid.
                    if (type == OperationalInsightsColumnType.Int) dcrDataType = DataColumnDefinitionType.Int;
                    else if (type == OperationalInsightsColumnType.Boolean) dcrDataType = DataColumnDefinitionType.Boolean;
                    else if (type == OperationalInsightsColumnType.DateTime) dcrDataType = DataColumnDefinitionType.Datetime;
                    else if (type == OperationalInsightsColumnType.Long) dcrDataType = DataColumnDefinitionType.Long;
                    else if (type == OperationalInsightsColumnType.Real) dcrDataType = DataColumnDefinitionType.Real;
                    else if (type == OperationalInsightsColumnType.String) dcrDataType = DataColumnDefinitionType.String;
                    else if (type == OperationalInsightsColumnType.Guid)
                    {
                        dcrDataType = DataColumnDefinitionType.String; // The DCR definition has no type, but we can convert it later in the TransformKql using the 'toguid' function
                        // For properties Id and RunId the text becomes
                        // "Id=toguid(Id),RunId=toguid(RunId),", and the trailing comma is trimmed
                        // when the transform is built.
                        guidTransForm = guidTransForm + $"{propertyName}=toguid({propertyName}),";
                    }

                    dataStreamDeclaration.Columns.Add(new DataColumnDefinition()
                    {
                        Name = propertyName,
                        DefinitionType = dcrDataType
                    });

                    LogInfo($"{name}: Adding property: {propertyName}, Type: {type}");

                }

                // First check if the tables already exists so that we can discard the creation :(
                Response<OperationalInsightsTableResource> existingTable = null;
                try
                {
                    // The call throws when the table is missing, and the catch leaves
                    // existingTable null.
                    existingTable = await _laResource.Value.GetOperationalInsightsTableAsync(name);
                    LogInfo(name + ": Table already exists at target");
                }
                catch { LogInfo(name + ": Table doesn't exist at target"); }

                // Create the table
                if (existingTable == null || forceUpdateOfLogAnalyticsSchema == true)
                {
                    LogInfo(name + ": Create or update log analytics workspace table");
                    await _laResource.Value.GetOperationalInsightsTables().CreateOrUpdateAsync(WaitUntil.Completed, name, newTableDefinition);
                }

                // Step 3: Update the DataCollectionRule to add the workspace as destination
                LogInfo(name + ": Get or create log analytics destination in DCR");

                // Look if the log analytics workspace is already one of the destinations in the DCR
                var logAnalyticsDestination = _dcrResource.Value.Data.Destinations.LogAnalytics.FirstOrDefault(n => string.Equals(n.WorkspaceId, _laResource.Value.Data.CustomerId.ToString(), StringComparison.CurrentCultureIgnoreCase));

                // If not, we add a new destination
                if (logAnalyticsDestination == null)
                {
                    LogInfo(name + ": Adding log analytics workspace as new target to the DCR destination");
                    // The added entry carries only a name and the resource id, so its WorkspaceId
                    // is empty until the service fills it.
                    _dcrResource.Value.Data.Destinations.LogAnalytics.Add(new LogAnalyticsDestination()
                    {
                        Name = "la-" + _laResource.Value.Data.CustomerId.ToString(),
                        WorkspaceResourceId = new ResourceIdentifier(_laResource.Value.Data.Id)
                    });
                }

                // Get the log analytics destination
                logAnalyticsDestination = _dcrResource.Value.Data.Destinations.LogAnalytics.FirstOrDefault(n => string.Equals(n.WorkspaceId, _laResource.Value.Data.CustomerId.ToString(), StringComparison.CurrentCultureIgnoreCase) || n.Name == "la-" + _laResource.Value.Data.CustomerId.ToString());


                // Step 4: Create stream decleration in the DCR
                LogInfo(name + ": Get or create stream declaration in DCR");

                // The lookup ignores case; when nothing matches, FirstOrDefault returns a default
                // pair whose Value is null.
                var streamDeclaration = _dcrResource.Value.Data.StreamDeclarations.FirstOrDefault(n => n.Key.Equals("Custom-" + name, StringComparison.CurrentCultureIgnoreCase));

                // Add the new stream declaration, if not existing
                if (streamDeclaration.Value == null)
                {
                    LogInfo(name + ": Create new stream declaration");
                    _dcrResource.Value.Data.StreamDeclarations.Add(new KeyValuePair<string, DataStreamDeclaration>("Custom-" + name, dataStreamDeclaration));
                }
                else
                {
                    LogInfo(name + ": Update new stream declaration");
                    // For the update, we do not check if anything is missing or something is different
                    _dcrResource.Value.Data.StreamDeclarations["Custom-" + name] = dataStreamDeclaration;
                }

                // The flow sends the custom stream unchanged to the workspace destination under
                // the same "Custom-" name as its output.
                var dataFlow = new DataFlow()
                {
                    Destinations = { logAnalyticsDestination.Name },
                    Streams = { ((DataFlowStream)("Custom-" + name)) },
                    OutputStream = ("Custom-" + name),
                    TransformKql = "source"
                };

                if (!string.IsNullOrEmpty(guidTransForm))
                {
                    // With Guid columns the transform becomes "source|extend Id=toguid(Id)",
                    // converting the string sent through the DCR into the table's guid column.
                    dataFlow.TransformKql = "source|extend " + guidTransForm.TrimEnd(',');
                }

                // Add the new stream declaration
                if (streamDeclaration.Value == null)
                {
                    // A new stream always gets a flow; an existing stream keeps its old flow
                    // unless forced.
                    _dcrResource.Value.Data.DataFlows.Add(dataFlow);
                }
                // Update the existing one
                else if (forceUpdateOfLogAnalyticsSchema == true)
                {
                    // The forced update drops the flow whose output stream matches, ignoring case,
                    // before adding the new one; when none matches nothing is removed.
                    _dcrResource.Value.Data.DataFlows.Remove(_dcrResource.Value.Data.DataFlows.FirstOrDefault(n => string.Equals(n.OutputStream, "Custom-" + name, StringComparison.CurrentCultureIgnoreCase)));
                    _dcrResource.Value.Data.DataFlows.Add(dataFlow);
                }

                // Create a basic blank dcr data object that has just whats required
                var workingdatacollection = new DataCollectionRuleData(
                    _dcrResource.Value.Data.Location
                    )
                {
                    // Copy the DCR Endpoint ID
                    DataCollectionEndpointId = _dcrResource.Value.Data.DataCollectionEndpointId,
                    // Copy Destinations
                    Destinations = _dcrResource.Value.Data.Destinations,
                    // Copy the kind
                    Kind = _dcrResource.Value.Data.Kind
                };

                // Copy all stream declerations
                foreach (var sd in _dcrResource.Value.Data.StreamDeclarations)
                {
                    workingdatacollection.StreamDeclarations.Add(sd);
                }

                // Copy all dataflows
                foreach (var df in _dcrResource.Value.Data.DataFlows)
                {
                    workingdatacollection.DataFlows.Add(df);
                }

                // Copy all the data sources
                workingdatacollection.DataSources = _dcrResource.Value.Data.DataSources;

                // Step 4: Update the DCR
                var resourceGroup = _armClient.GetResourceGroupResource(new ResourceIdentifier(Tools.Az.GetPartsOfId(_dcrResource.Value.Data.Id, 4)));

                LogInfo(name + ": Updating DCR");

                // Waits for completion, so when this returns true the stream exists and
                // UploadDataAsync can target it.
                await resourceGroup.GetDataCollectionRules().CreateOrUpdateAsync(WaitUntil.Completed,
                        _dcrResource.Value.Data.Name, workingdatacollection);

            }
            catch (Exception ex)
            {
                // The service refuses classic tables with this message text; MigrateTableAsync has
                // to run before the table can be defined this way.
                if (ex.Message.Contains("please migrate the table first", StringComparison.InvariantCultureIgnoreCase))
                {
                    LogWarning(name + ": The table exists as a classic table and cannot be writen using the modern way. Migrate the table first");
                }
                else
                {
                    LogError(name + ": CreateOrUpdateTable failed: " + ex.Message);
                }
                return false;
            }
            LogError(name + ": CreateOrUpdateTable finished");
            return true;
        }

        /// <summary>
        /// Property bag with no behaviour of its own; Version defaults to 0, the same value
        /// LogAnalyticsTableVersionFromDescription returns for a description without a [vN] tag.
        /// </summary>
        public class TableDefinition
        {
            public string Name { get; set; }
            public int Version { get; set; } = 0;
            public string Description { get; set; }
            public string TypeNameFull { get; set; }
            public bool UseOldNamingSchema { get; set; }
            public bool MigrateTable { get; set; }
        }

        /// <summary>
        /// True only when a DCR response with data is cached, normally after
        /// InitializeEngineResourceAccess.
        /// </summary>
        public bool IsDcrAvailable()
        {
            if (_dcrResource != null && _dcrResource.Value.HasData == true) return true;
            return false;
        }

        /// <summary>
        /// True only when the workspace was loaded; false means table creation, existence checks
        /// and migration will refuse to run.
        /// </summary>
        public bool IsLaAvailable()
        {
            if (_laResource != null && _laResource.Value.HasData == true) return true;
            return false;
        }


        #region Private Methods


        private bool CreateArmClient()
        {
            // The ARM client gets its own HttpClient through HttpClientTransport, separate from
            // the one used for classic posts.
            HttpClient httpClient = new HttpClient();
            // Added as a default header, so it is sent with every ARM request made through this
            // client.
            httpClient.DefaultRequestHeaders.Add("pid-00000000-0000-0000-0000-000000000000-partnercenter", "0");

            // Starts from the public cloud and resets both endpoint fields, overriding what
            // ConfigureCloudEnvironmentByKvUrl chose just before.
            ArmEnvironment armEnvironment = ArmEnvironment.AzurePublicCloud;
            _endpointSend = ".ods.opinsights.azure.com";
            _endpointQuery = "api.loganalytics.io";
            // Uri equality compares the whole address, so only exact AzureAuthorityHosts values
            // switch clouds; any other host keeps the public defaults.
            if (_authorityHosts == AzureAuthorityHosts.AzureGovernment)
            {
                armEnvironment = ArmEnvironment.AzureGovernment;
                _endpointSend = ".ods.opinsights.azure.us";
                _endpointQuery = "api.loganalytics.us";
            }
            else if (_authorityHosts == AzureAuthorityHosts.AzureChina)
            {
                armEnvironment = ArmEnvironment.AzureChina;
                _endpointSend = ".ods.opinsights.azure.cn";
                _endpointQuery = "api.loganalytics.azure.cn";
            }
            var clientOptions = new ArmClientOptions()
            {
                Environment = armEnvironment,
                Transport = new HttpClientTransport(httpClient)
            };

            // Pins the API version used for DCR calls, matching the version noted on
            // InternalDataCollectionRule.
            clientOptions.SetApiVersion(new ResourceType("Microsoft.Insights/dataCollectionRules"), "2023-03-11");
            try
            {
                // Without a credential, DefaultAzureCredential runs with interactive sign-in
                // excluded, so it must find environment, managed identity or developer
                // credentials.
                _armClient = _credentials == null ?
                 new ArmClient(new DefaultAzureCredential(includeInteractiveCredentials: false), default, clientOptions) :
                 new ArmClient(_credentials, default, clientOptions);
            }
            catch (Exception ex)
            {
                // On failure _armClient stays null; the constructors ignore the returned flag, so
                // the ARM methods then fail inside their own try blocks.
                LogWarning("Error: Cannot create ARM client for LogAnalyticsEngine: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a caller's name into the table name actually used: "my-logs" with prefix "Hydra"
        /// becomes "Hydra_my_logs_CL", and "Audit_CL" stays "Hydra_Audit_CL".
        /// </summary>
        private string PrepareTableName(string name)
        {
            if (_tableNameMatchingDictionary.TryGetValue(name, out var tableName))
            {
                return tableName;
            }

            var original = name;

            // Hyphens become underscores before the suffix check, so "a-b" gives "a_b_CL".
            name = name.Replace("-", "_");
            // The check ignores case, so "audit_cl" keeps its own suffix instead of gaining a
            // second one.
            if (!name.EndsWith("_CL", StringComparison.InvariantCultureIgnoreCase)) name = name + "_CL";

            // The prefix goes on last, so it never interferes with the _CL check.
            if (!string.IsNullOrEmpty(_logNamePrefix)) name = _logNamePrefix + "_" + name;

            _tableNameMatchingDictionary.Add(original, name);
            return name;
        }
        #endregion

        #region Helper
        /// <summary>
        /// All messages go to the console with a severity prefix; there is no other log sink.
        /// </summary>
        private static void LogWarning(string message)
        {
            Console.WriteLine("Warning: " + message);
        }

        private static void LogError(string message)
        {
            Console.WriteLine("Error: " + message);
        }

        private static void LogInfo(string message)
        {
            Console.WriteLine("Info: " + message);
        }


        /// <summary>
        /// Supplies placeholder values so that CreateOrUpdateTableAsync sees non-null, typed
        /// properties; other nullable types, such as Guid?, get null and stay unset.
        /// </summary>
        private static dynamic GetDefaultValueForNullableType(Type propertyType)
        {
            if (propertyType == typeof(int?)) return 0;
            if (propertyType == typeof(double?)) return 0.0;
            // A real timestamp rather than MinValue; only its type matters for column detection.
            if (propertyType == typeof(DateTime?)) return DateTime.Now;
            if (propertyType == typeof(bool?)) return false;
            if (propertyType == typeof(long?)) return 0L;
            if (propertyType == typeof(string)) return "";

            return null;
        }

        /// <summary>
        /// Converts an object into an ExpandoObject with old-style column names; UploadDataAsync
        /// sends this shape, so its keys must match what TransformedNameTypeList produced for the
        /// table.
        /// </summary>
        private static dynamic FlattenObject(dynamic obj, string prefix = "")
        {
            if (obj == null) return null;

            IDictionary<string, dynamic> result = new ExpandoObject();

            // Only public instance properties are read; fields are not included.
            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                dynamic val = null;
                try
                {
                    // Indexed properties are read with index 0; when that throws, the warning is
                    // logged and the value stays null.
                    if (prop.GetIndexParameters().Length != 0)
                    {
                        val = prop.GetValue(obj, new object[] { 0 });
                    }
                    else
                    {
                        val = prop.GetValue(obj);
                    }
                }
                catch (Exception ex)
                {
                    LogWarning($"Cannot get value from object while converting to old Log Analytics naming: {ex}");
                }

                string newKey = prefix + prop.Name;

                // Is null
                if (val == null)
                {
                    // Null values keep the bare name with no suffix, the same key
                    // TransformedNameTypeList gives them.
                    result[newKey] = null;
                }
                // Is not null, but has a value
                else
                {
                    Type type = val.GetType();

                    // Names in IgnoreColumnName keep their name without a suffix; the match uses
                    // the prefixed key, so a nested "Host_Type" is not exempt.
                    if (IgnoreColumnName.Contains(newKey, StringComparer.CurrentCultureIgnoreCase))
                    {
                        result[newKey] = val;
                    }
                    else if (IsString(type))
                    {
                        // Suffixes follow the value's runtime type: _s for string and char, _d for
                        // any numeric, _b for bool, _g for Guid, _t for DateTime, DateTimeOffset
                        // and TimeSpan.
                        result[newKey + "_s"] = val;
                    }
                    else if (IsNumeric(type))
                    {
                        result[newKey + "_d"] = val;
                    }
                    else if (IsBool(type))
                    {
                        result[newKey + "_b"] = val;
                    }
                    else if (IsGuidType(type))
                    {
                        result[newKey + "_g"] = val;
                    }
                    else if (IsDateTimeTypes(type))
                    {
                        result[newKey + "_t"] = val;
                    }
                    // Non-generic subclasses are flattened recursively, using the property name as prefix
                    else if (type.IsClass && !type.IsGenericType && !type.IsArray)
                    {
                        // A nested plain class is expanded under its property name, so Host.Port =
                        // 8080 becomes "Host_Port_d" = 8080.
                        dynamic subObject = FlattenObject(val, newKey + "_");

                        foreach (KeyValuePair<string, dynamic> subProp in subObject as IDictionary<string, dynamic>)
                        {
                            result[subProp.Key] = subProp.Value;
                        }
                    }
                    // Is a generic type or an array -> Transform it to a string, no matter what sub types are in it
                    else if (type.IsClass && (type.IsGenericType || type.IsArray))
                    {
                        // Lists and arrays get an _s name but keep their value, so they serialize
                        // as JSON arrays under that name.
                        newKey += "_s";
                        result[newKey] = val;
                    }
                    else
                    {
                        // Enums and other structs keep their name unchanged.
                        result[newKey] = val;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the same keys as FlattenObject but maps each to the value's runtime type, which
        /// CreateOrUpdateTableAsync turns into column types; returns null for a null object.
        /// </summary>
        private static IDictionary<string, Type> TransformedNameTypeList(dynamic obj, string prefix = "")
        {
            if (obj == null) return null;

            IDictionary<string, Type> result = new Dictionary<string, Type>();

            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                dynamic val = null;
                try
                {
                    if (prop.GetIndexParameters().Length != 0)
                    {
                        val = prop.GetValue(obj, new object[] { 0 });
                    }
                    else
                    {
                        val = prop.GetValue(obj);
                    }
                }
                catch (Exception ex)
                {
                    LogWarning($"Cannot get value from object while converting to old Log Analytics naming: {ex}");
                }

                string newKey = prefix + prop.Name;

                // Is null
                if (val == null)
                {
                    result[newKey] = null;
                }
                // Is not null, but has a value
                else
                {
                    // The runtime type is used, so a property declared as object but holding an
                    // int is named with _d.
                    var valType = val?.GetType();

                    if (IgnoreColumnName.Contains(newKey, StringComparer.CurrentCultureIgnoreCase))
                    {
                        result[newKey] = valType;
                    }
                    else if (IsString(valType))
                    {
                        result[newKey + "_s"] = valType;
                    }
                    else if (IsNumeric(valType))
                    {
                        result[newKey + "_d"] = valType;
                    }
                    else if (IsBool(valType))
                    {
                        result[newKey + "_b"] = valType;
                    }
                    else if (IsGuidType(valType))
                    {
                        result[newKey + "_g"] = valType;
                    }
                    else if (IsDateTimeTypes(valType))
                    {
                        result[newKey + "_t"] = valType;
                    }
                    // Non-generic subclasses are resolved recursively, using the property name as prefix
                    else if (valType.IsClass && !valType.IsGenericType && !valType.IsArray)
                    {
                        // Recursion uses the same "Name_" prefix as FlattenObject, keeping nested
                        // keys identical on both sides.
                        var subObject = TransformedNameTypeList(val, newKey + "_");

                        foreach (var subProp in subObject as IDictionary<string, Type>)
                        {
                            result[subProp.Key] = subProp.Value;
                        }
                    }
                    // Is a generic type or an array -> Transform it to a string, no matter what sub types are in it
                    else if (valType.IsClass && (valType.IsGenericType || valType.IsArray))
                    {
                        newKey += "_s";
                        result[newKey] = valType;
                    }
                    else
                    {
                        result[newKey] = valType;
                    }
                }
            }

            return result;

        }


        /// <summary>
        /// Names that are written without any type suffix under old naming.
        /// </summary>
        private static readonly List<string> IgnoreColumnName = new List<string>() { "TimeGenerated", "Computer", "ManagementGroupName", "MG", "RawData", "SourceSystem", "TenantId", "Type", "_ResourceId", "_SubscriptionId" };

        /// <summary>
        /// Used only to choose the _d suffix in old naming; column types come from the narrower
        /// sets below.
        /// </summary>
        private static readonly HashSet<Type> NumericTypes = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort),
            typeof(int), typeof(uint), typeof(long), typeof(ulong),
            typeof(float), typeof(double), typeof(decimal), typeof(ushort), typeof(uint), typeof(ulong)
        };

        private static readonly HashSet<Type> StringTypes = new HashSet<Type>
        {
            typeof(string), typeof(char)
        };

        private static readonly HashSet<Type> DateTimeTypes = new HashSet<Type>
        {
            typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan)
        };

        /// <summary>
        /// These types become Int columns; uint is left out because its range goes past int's upper
        /// limit of 2,147,483,647.
        /// </summary>
        private static readonly HashSet<Type> IntTypes = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort),
            typeof(int), typeof(ushort)
        };

        private static readonly HashSet<Type> RealTypes = new HashSet<Type>
        {
            typeof(float), typeof(double), typeof(decimal)
        };
        /// <summary>
        /// These types become Long columns.
        /// </summary>
        private static readonly HashSet<Type> LongTypes = new HashSet<Type>
        {
            typeof(long), typeof(uint), typeof(ulong)
        };

        private static readonly HashSet<Type> BoolTypes = new HashSet<Type>
        {
            typeof(bool)
        };

        private static readonly HashSet<Type> GuidTypes = new HashSet<Type>
        {
            typeof(Guid)
        };
        /// <summary>
        /// Each Is* helper unwraps Nullable&lt;T&gt; first, so int? is treated like int; passing
        /// null throws, which is why CreateOrUpdateTableAsync checks for a null type before calling
        /// them.
        /// </summary>
        private static bool IsNumeric(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return NumericTypes.Contains(type);
        }

        private static bool IsBool(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return BoolTypes.Contains(type);
        }

        private static bool IsString(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return StringTypes.Contains(type);
        }

        private static bool IsDateTimeTypes(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return DateTimeTypes.Contains(type);
        }
        private static bool IsSpecialIntType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return IntTypes.Contains(type);
        }

        private static bool IsSpecialRealType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return RealTypes.Contains(type);
        }

        private static bool IsSpecialLongType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return LongTypes.Contains(type);
        }

        private static bool IsGuidType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return GuidTypes.Contains(type);
        }
        #endregion

        #region Json Helpers

        /// <summary>
        /// Minimal model of the DCR JSON returned by ARM; InitializeEngineResourceAccess reads only
        /// properties.endpoints from it.
        /// </summary>
        public class InternalDataCollectionRule
        {
            /// <summary>
            /// api-version=2023-03-11
            /// </summary>
            [JsonPropertyName("apiVersion")]
            public string ApiVersion { get; set; }

            [JsonPropertyName("id")]
            public string Id { get; set; }

            [JsonPropertyName("name")]
            public string Name { get; set; }

            [JsonPropertyName("type")]
            public string Type { get; set; }

            [JsonPropertyName("kind")]
            public string Kind { get; set; }

            [JsonPropertyName("location")]
            public string Location { get; set; }

            [JsonPropertyName("tags")]
            public object Tags { get; set; }

            [JsonPropertyName("properties")]
            public PropertiesClass Properties { get; set; }

            [JsonPropertyName("systemData")]
            public object SystemData { get; set; }

            [JsonPropertyName("etag")]
            public string Etag { get; set; }

            public class DataFlowClass
            {
                [JsonPropertyName("streams")]
                public List<string> Streams { get; set; }

                [JsonPropertyName("destinations")]
                public List<string> Destinations { get; set; }

                [JsonPropertyName("transformKql")]
                public string TransformKql { get; set; }

                [JsonPropertyName("outputStream")]
                public string OutputStream { get; set; }
            }

            public class DestinationsClass
            {
                [JsonPropertyName("logAnalytics")]
                public List<LogAnalyticClass> LogAnalytics { get; set; }
            }

            /// <summary>
            /// Ingestion URLs the service embeds in the rule; LogsIngestion becomes the upload
            /// endpoint when no separate endpoint resource is given.
            /// </summary>
            public class EndpointsClass
            {
                [JsonPropertyName("logsIngestion")]
                public string LogsIngestion { get; set; }

                [JsonPropertyName("metricsIngestion")]
                public string MetricsIngestion { get; set; }
            }

            /// <summary>
            /// WorkspaceId is the workspace GUID, the same value CreateOrUpdateTableAsync compares
            /// with CustomerId.
            /// </summary>
            public class LogAnalyticClass
            {
                [JsonPropertyName("workspaceResourceId")]
                public string WorkspaceResourceId { get; set; }

                [JsonPropertyName("workspaceId")]
                public string WorkspaceId { get; set; }

                [JsonPropertyName("name")]
                public string Name { get; set; }
            }

            /// <summary>
            /// ImmutableId here holds the same value that InitializeEngineResourceAccess reads from
            /// the SDK model instead.
            /// </summary>
            public class PropertiesClass
            {
                [JsonPropertyName("immutableId")]
                public string ImmutableId { get; set; }

                [JsonPropertyName("endpoints")]
                public EndpointsClass Endpoints { get; set; }

                [JsonPropertyName("dataSources")]
                public object DataSources { get; set; }

                [JsonPropertyName("destinations")]
                public DestinationsClass Destinations { get; set; }

                [JsonPropertyName("dataFlows")]
                public List<DataFlowClass> DataFlows { get; set; }

                [JsonPropertyName("provisioningState")]
                public string ProvisioningState { get; set; }
            }
        }
        #endregion

    }
}
