/*
 * Runs Azure Resource Graph queries and maps the result rows onto small typed classes.
 * QueryResourceGraph is the shared engine: it wraps a KQL query in a JSON body, POSTs it to the
 * Resource Graph endpoint, and keeps following $skipToken until no token comes back, collecting
 * every page. GetVmInfo, GetStorageAccountInfo, GetVmForImagingInfo and GetLogAnalyticsWorkspaces
 * each supply a fixed query and rely on its projected column names matching the target class's
 * property names. GetVmInfo stores its list on the instance, while storage-account lists are
 * cached in a static dictionary keyed by the authentication scene's Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static HydraShared.Tools;

namespace HydraShared
{
    public class ResourceGraphClass
    {
        private readonly AuthenticationEngine.AuthenticationScene _auth;
        private readonly ILogger _logger;
        private readonly Correlation _correlation;
        /// <summary>
        /// Static, so every instance whose scene has the same Id shares one entry; an entry is
        /// served while its TimeStamp is under 300 seconds old.
        /// </summary>
        private static ConcurrentDictionary<Guid, GeneralResourceClassSimpleListWithDateTIme> _storageAccountInfoCache = new ConcurrentDictionary<Guid, GeneralResourceClassSimpleListWithDateTIme>();

        /// <summary>
        /// Filled by GetVmInfo and set to null when that query fails, so readers must handle null
        /// as well as an empty list.
        /// </summary>
        public List<VmShortInfoClass> VmShortInfo = new List<VmShortInfoClass>();
        /// <summary>
        /// UTC time of the last successful GetVmInfo on this instance; DateTime.MinValue means none
        /// has succeeded yet.
        /// </summary>
        public DateTime LastUpdate = DateTime.MinValue;

        public ResourceGraphClass(AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            _auth = auth;
            _logger = logger;
            _correlation = correlation;
        }

        /// <summary>
        /// Returns true when the query produced a list, even an empty one, and false when it
        /// yielded null.
        /// </summary>
        public async Task<bool> GetVmInfo(Correlation correlation = null)
        {
            if (correlation == null)
            {
                correlation = _correlation;
            }
            // Covers Azure VMs and hybridcompute machines. The left outer join attaches each
            // machine's OS managed-disk record by lower-cased id, so machines without one still
            // appear; properties1 is that disk's properties column. For hybrid machines, VmSize is
            // "unknown" and PowerState holds a cores and memory summary. OsDiskSizeGb divides
            // bytes by 2^30, e.g. 137438953472 bytes gives 128.
            const string query = "resources| where type == \"microsoft.compute/virtualmachines\" or type == \"microsoft.hybridcompute/machines\"" +
                                 "| extend diskId=tolower(tostring(properties.storageProfile.osDisk.managedDisk.id))" +
                                 "| join kind=leftouter ( resources" +
                                 "| extend id=tolower(id) ) on $left.diskId ==  $right.id" +
                                 "| project Name=name, SubscriptionId=subscriptionId, ResourceGroup=resourceGroup, Location=location, VmResourceId =id, ProvisioningState=properties.provisioningState, VmSize=iff(type =~ \"microsoft.hybridcompute/machines\",\"unknown\",properties.hardwareProfile.vmSize), "
                                 + "PowerState=iff(type =~ \"microsoft.hybridcompute/machines\",strcat(properties.detectedProperties.coreCount,\" vCores / \",properties.detectedProperties.totalPhysicalMemoryInGigabytes, \"GByte\"), properties.extended.instanceView.powerState.displayStatus), "
                                 + "OsDiskSizeGb=properties1.diskSizeBytes/1073741824, VmId=properties.vmId";

            try
            {
                VmShortInfo = await QueryResourceGraph<VmShortInfoClass>(query, correlation);
            }
            catch (Exception)
            {
                VmShortInfo = null;
            }
            if (VmShortInfo != null)
            {
                LastUpdate = DateTime.UtcNow;
            }
            return VmShortInfo != null;
        }

        public async Task<List<GeneralResourceClassSimple>> GetStorageAccountInfo(Correlation correlation = null)
        {
            GeneralResourceClassSimpleListWithDateTIme cachedValue;
            if (_storageAccountInfoCache.TryGetValue(_auth.Id, out cachedValue)
                && cachedValue != null)
            {
                // A cache hit requires the entry to be under 300 seconds old; older entries fall
                // through to a fresh query.
                if (cachedValue.TimeStamp> DateTime.UtcNow.AddSeconds(-300))
                {
                    return cachedValue.Resources;
                }
            }
            if (correlation == null)
            {
                correlation = _correlation;
            }
            // Limited to storage accounts with a non-empty file endpoint, sorted by name and
            // projected to Name and Id.
            const string query = "Resources" +
                                 "| where type == \"microsoft.storage/storageaccounts\" and properties.primaryEndpoints.file!=\"\"" +
                                 "|project Name=name, Id=id" +
                                 "|order by Name";

            // A failed query returns null, which skips the cache write; that null is handed back
            // to the caller unchanged.
            var returnObj = await QueryResourceGraph<GeneralResourceClassSimple>(query, correlation);
            if (returnObj != null)
            {
                // TryUpdate replaces the entry only if it still equals the value read earlier, and
                // TryAdd does nothing if a concurrent call added first. In either race the fresh
                // list is still returned, just not stored.
                if (cachedValue !=null)
                {
                    _storageAccountInfoCache.TryUpdate(_auth.Id, new GeneralResourceClassSimpleListWithDateTIme() { Resources =returnObj },cachedValue);
                }
                else
                {
                    _storageAccountInfoCache.TryAdd(_auth.Id, new GeneralResourceClassSimpleListWithDateTIme() { Resources = returnObj });
                }
            }

            return returnObj;
        }
        public async Task<List<VmImagingInfoClass>> GetVmForImagingInfo(Correlation correlation = null)
        {
            if (correlation == null)
            {
                correlation = _correlation;
            }
            // Selects Windows VMs only, and the join adds each subscription's display name from
            // ResourceContainers. DisplayName pads the VM name with spaces up to 20 characters
            // before "(subscription/resourceGroup)", e.g. a 12-character name gets 8 spaces.
            const string query = @"Resources 
| where type =~ 'Microsoft.Compute/virtualMachines' and properties.storageProfile.osDisk.osType=~""windows""
| join kind= leftouter  (ResourceContainers | where type=='microsoft.resources/subscriptions' | project SubscriptionName=name, subscriptionId) on subscriptionId
| project Id=id,Name=name, Location=location, ResourceGroup=resourceGroup, SubscriptionName,SubscriptionId=subscriptionId,HyperV=properties.extended.instanceView.hyperVGeneration,PowerState=properties.extended.instanceView.powerState.displayStatus,DisplayName=strcat(name,strrep("" "",20-strlen(name)),""("",SubscriptionName,""/"",resourceGroup,"")"")
| order by DisplayName asc";
            return await QueryResourceGraph<VmImagingInfoClass>(query, correlation);
        }
        public async Task<List<GeneralResourceClassSimple>> GetLogAnalyticsWorkspaces(Correlation correlation = null)
        {
            if (correlation == null)
            {
                correlation = _correlation;
            }

            const string query = "Resources" +
                                 "| where type == \"microsoft.operationalinsights/workspaces\"" +
                                 "|project Name=name, Id=id";

            return await QueryResourceGraph<GeneralResourceClassSimple>(query, correlation);
        }

        /// <summary>
        /// T's property names must equal the projected column names, because rows are mapped
        /// through a JSON round-trip. The method returns all pages combined, or null on any
        /// exception, such as an error status, an authentication failure or a parse failure.
        /// </summary>
        public async Task<List<T>> QueryResourceGraph<T>(string query, Correlation correlation = null)
        {
            if (correlation == null)
            {
                correlation = _correlation;
            }
            try
            {
                // An empty token means the first page; each response's $skipToken drives the next
                // request.
                var SkipToken = "";
                var returnObj = new List<T>();
                do
                {
                    _logger.LogDebug("Querying family graph API - Query", _auth, correlation: correlation);

                    // A new request is built on every pass because an HttpRequestMessage cannot be
                    // sent twice.
                    var request = new HttpRequestMessage(HttpMethod.Post, Az.GetAzureEnvironmentFromName(_auth.ResEndpoints).ResourceManagerEndpoint + $"providers/Microsoft.ResourceGraph/resources?api-version=2022-10-01");
                    // The first page sends empty options, and later pages pass the token back
                    // under options.$skipToken.
                    var option = string.IsNullOrEmpty(SkipToken) ? ",\"options\": {}" : ",\"options\": {\"$skipToken\":\"" + SkipToken + "\"       }";
                    // The query is embedded in a hand-built JSON string. Its double quotes are
                    // escaped so literals survive, e.g. type == "x" becomes type == \"x\" inside
                    // the body.
                    var content = $"{{\"query\":\"{query.Replace(@"""", @"\""")}\"{option}}}";

                    request.Content = new StringContent(content, Encoding.UTF8, "application/json");

                    await _auth.GetResourceAuthenticationAsync(request, correlation);


                    var response = await HydraHttpStaticClient.GetClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);
                    // An error status throws here, which leaves the loop through the catch and
                    // discards any pages already collected.
                    response.EnsureSuccessStatusCode();

                    var responseString = await response.Content.ReadAsStringAsync();
                    
                    // Data is read as a list of row objects; each page's rows are re-serialized
                    // and deserialized as List<T>, which matches columns to properties by name.
                    var resultJson = JsonConvert.DeserializeObject<ResourceGraphResponseNew>(responseString);
                    // A page with count 0 adds nothing, but its token is still followed.
                    if (resultJson?.Count > 0)
                    {
                        returnObj.AddRange(JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(resultJson.Data)));
                    }

                    // A null response or a missing token ends the loop.
                    SkipToken = resultJson?.SkipToken;
                }
                while (!string.IsNullOrEmpty(SkipToken));
                _logger.LogDebug("Querying family graph API - Done", _auth, correlation: correlation);

                return returnObj;
            }
            catch (Exception e)
            {
                // The scene sees the exception first, then it is logged as an error and null
                // signals failure to every caller.
                await _auth.ServicePrincipalInvalidLoggingTest(e);
                _logger.LogError(e, "Querying family graph API", _auth, correlation: correlation);
                return null;
            }
        }
        /// <summary>
        /// Target of GetVmForImagingInfo; its property names equal that query's projected columns.
        /// </summary>
        public class VmImagingInfoClass
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string SubscriptionId { get; set; }
            public string SubscriptionName { get; set; }
            public string ResourceGroup { get; set; }
            public string Location { get; set; }
            public string HyperV { get; set; }
            public string PowerState { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Target of GetVmInfo. IsChecked has no matching column in the query, so it is false after
        /// mapping.
        /// </summary>
        public class VmShortInfoClass
        {
            public string Name { get; set; }
            public string SubscriptionId { get; set; }
            public string ResourceGroup { get; set; }
            public string Location { get; set; }
            public string ProvisioningState { get; set; }
            public string VmSize { get; set; }
            public string PowerState { get; set; }
            public string VmId { get; set; }
            public string VmResourceId { get; set; }
            /// <summary>
            /// Nullable because the left join yields no disk size for machines without a managed OS
            /// disk.
            /// </summary>
            public double? OsDiskSizeGb { get; set; }
            public bool IsChecked { get; set; }
        }

        /// <summary>
        /// Column and Data model a table-shaped result made of column metadata and rows of strings.
        /// </summary>
        private class Column
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
        }

        private class Data
        {
            [JsonProperty("columns")]
            public List<Column> Columns { get; set; }
            [JsonProperty("rows")]
            public List<List<string>> Rows { get; set; }
        }

        private class ResourceGraphResponse
        {
            [JsonProperty("$skipToken")]
            public string SkipToken { get; set; }
            [JsonProperty("totalRecords")]
            public int TotalRecords { get; set; }
            [JsonProperty("count")]
            public int Count { get; set; }
            [JsonProperty("data")]
            public Data Data { get; set; }
            [JsonProperty("facets")]
            public List<object> Facets { get; set; }
            [JsonProperty("resultTruncated")]
            public string ResultTruncated { get; set; }
        }
        /// <summary>
        /// Envelope of each Resource Graph page as read by QueryResourceGraph, which uses Count,
        /// Data and SkipToken from it.
        /// </summary>
        private class ResourceGraphResponseNew
        {
            [JsonProperty("totalRecords")]
            public int TotalRecords { get; set; }
            [JsonProperty("count")]
            public int Count { get; set; }
            [JsonProperty("data")]
            public List<object> Data { get; set; }
            [JsonProperty("facets")]
            public List<object> Facets { get; set; }
            [JsonProperty("resultTruncated")]
            public string ResultTruncated { get; set; }
            [JsonProperty("$skipToken")]
            public string SkipToken { get; set; }
        }
    }
}
