/*
 * Fetches an Azure Log Analytics workspace's shared keys and its resource description from the
 * Resource Manager endpoint, and keeps both on the instance. GetByIdAsync builds two requests from
 * the same workspace resource id: a POST to its sharedkeys action and a GET of the resource
 * itself. Each request goes through the authentication scene before it is sent, and each JSON body
 * is deserialized. The keys body is read into a second LogAnalyticsClass only to copy its key
 * properties across, while the workspace body fills Workspace. Failures are logged and not
 * rethrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static HydraShared.Tools;

namespace HydraShared
{
    public class LogAnalyticsClass
    {
        /// <summary>
        /// Supplies the endpoint name (ResEndpoints) and request authentication for both calls, and
        /// receives any caught exception for its service-principal check.
        /// </summary>
        private readonly AuthenticationEngine.AuthenticationScene _auth;
        private readonly ILogger _logger;
        /// <summary>
        /// Optional, and may stay null when the constructor default is used; it is passed through
        /// to every log and authentication call.
        /// </summary>
        private readonly Correlation _correlation;
        /// <summary>
        /// Appended as the api-version query parameter to both the sharedkeys URL and the workspace
        /// URL.
        /// </summary>
        private const string _apiVersion = "2015-03-20";
        /// <summary>
        /// The JSON names match the sharedkeys response body, which lets that body be deserialized
        /// straight into this class.
        /// </summary>
        [JsonProperty("primarySharedKey")]
        public string PrimarySharedKey { get; set; }
        [JsonProperty("secondarySharedKey")]
        public string SecondarySharedKey { get; set; }

        /// <summary>
        /// Set by GetByIdAsync from the workspace GET response; it keeps the parsed object even
        /// when that object's Properties is null.
        /// </summary>
        public LogAnalyticsObj Workspace { get; set; }
        public LogAnalyticsClass(AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            _auth = auth;
            _logger = logger;
            _correlation = correlation;
        }

        /// <summary>
        /// Shape of the workspace resource JSON; the nested types mirror the sku, features and
        /// workspaceCapping objects under properties.
        /// </summary>
        public class LogAnalyticsObj
        {
            [JsonProperty("properties")]
            public LogAnalyticsProperties Properties { get; set; }
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("location")]
            public string Location { get; set; }
            public class Sku
            {
                [JsonProperty("name")]
                public string Name { get; set; }
                [JsonProperty("maxCapacityReservationLevel")]
                public int MaxCapacityReservationLevel { get; set; }
            }

            public class Features
            {
                [JsonProperty("legacy")]
                public int Legacy { get; set; }
                [JsonProperty("searchVersion")]
                public int SearchVersion { get; set; }
                [JsonProperty("enableLogAccessUsingOnlyResourcePermissions")]
                public bool EnableLogAccessUsingOnlyResourcePermissions { get; set; }
            }

            public class WorkspaceCapping
            {
                [JsonProperty("dailyQuotaGb")]
                public double DailyQuotaGb { get; set; }
                [JsonProperty("quotaNextResetTime")]
                public string QuotaNextResetTime { get; set; }
                [JsonProperty("dataIngestionStatus")]
                public string DataIngestionStatus { get; set; }
            }

            public class LogAnalyticsProperties
            {
                [JsonProperty("source")]
                public string Source { get; set; }
                [JsonProperty("customerId")]
                public string CustomerId { get; set; }
                [JsonProperty("provisioningState")]
                public string ProvisioningState { get; set; }
                [JsonProperty("sku")]
                public Sku Sku { get; set; }
                [JsonProperty("retentionInDays")]
                public int RetentionInDays { get; set; }
                [JsonProperty("features")]
                public Features Features { get; set; }
                [JsonProperty("workspaceCapping")]
                public WorkspaceCapping WorkspaceCapping { get; set; }
                [JsonProperty("publicNetworkAccessForIngestion")]
                public string PublicNetworkAccessForIngestion { get; set; }
                [JsonProperty("publicNetworkAccessForQuery")]
                public string PublicNetworkAccessForQuery { get; set; }
                [JsonProperty("createdDate")]
                public string CreatedDate { get; set; }
                [JsonProperty("modifiedDate")]
                public string ModifiedDate { get; set; }
                [JsonProperty("workspaceId")]
                public string WorkspaceId { get; set; }
            }
        }

        /// <summary>
        /// The id is concatenated directly after the Resource Manager endpoint with no separator
        /// added. The method returns nothing: its results land on PrimarySharedKey,
        /// SecondarySharedKey and Workspace, so callers read those after awaiting it.
        /// </summary>
        public async Task GetByIdAsync(string id)
        {
            try
            {
                // Both requests are built up front from the same id; the keys call is a POST
                // because sharedkeys is an action on the workspace, not a readable sub-resource.
                var requestKeys = new HttpRequestMessage(
                    HttpMethod.Post,
                    Az.GetAzureEnvironmentFromName(_auth.ResEndpoints).ResourceManagerEndpoint + id +
                    "/sharedkeys?api-version=" + _apiVersion);

                var requestWorkspace = new HttpRequestMessage(
                    HttpMethod.Get,
                    Az.GetAzureEnvironmentFromName(_auth.ResEndpoints).ResourceManagerEndpoint + id +
                    "?api-version=" + _apiVersion);

                // Each request is authenticated just before its own send, rather than both being
                // authenticated at once.
                await _auth.GetResourceAuthenticationAsync(requestKeys, _correlation);
                using var response = await HydraHttpStaticClient.GetClient().SendAsync(requestKeys, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);

                var responseTextKeys = await response.Content.ReadAsStringAsync();
                // Keys are parsed into a throwaway instance, so an error body without
                // primarySharedKey is only logged at debug level and any earlier key values on
                // this instance are kept.
                var returnObjKeys = JsonConvert.DeserializeObject<LogAnalyticsClass>(responseTextKeys);
                if (string.IsNullOrEmpty(returnObjKeys.PrimarySharedKey))
                {
                    _logger.LogDebug("Can't get keys for the log analytics workspace: " + responseTextKeys, _auth, correlation: _correlation);
                }
                else
                {
                    PrimarySharedKey = returnObjKeys.PrimarySharedKey;
                    SecondarySharedKey = returnObjKeys.SecondarySharedKey;
                }
                // The workspace fetch runs whether or not keys were found.
                await _auth.GetResourceAuthenticationAsync(requestWorkspace, _correlation);
                using var responseWorkspace = await HydraHttpStaticClient.GetClient().SendAsync(requestWorkspace, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);

                var responseTextWorkspace = await responseWorkspace.Content.ReadAsStringAsync();

                Workspace = JsonConvert.DeserializeObject<LogAnalyticsObj>(responseTextWorkspace);
                // An error body still deserializes into an object whose Properties is null, which
                // is how a failed GET shows up here; Workspace is left holding that object.
                if (Workspace.Properties == null)
                {
                    _logger.LogDebug("Can't get the log analytics workspace: " + responseTextWorkspace, _auth, correlation: _correlation);
                }
            }
            catch (Exception e)
            {
                // HTTP and JSON failures alike are handed to the scene first and then logged as a
                // warning. Because nothing is rethrown, callers must inspect the properties to see
                // what succeeded.
                await _auth.ServicePrincipalInvalidLoggingTest(e);
                _logger.LogWarning(e, "Can't get keys for the log analytics workspace", _auth, correlation: _correlation);
            }
        }
    }
}
