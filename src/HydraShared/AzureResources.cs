/*
 * Wraps the Azure Resource Manager REST calls and Azure Files data-plane calls that the rest of
 * the program needs. These cover subscriptions, physical locations, VM sizes and SKUs, file share
 * listing and resizing, and open file handles. Most list calls build a request and pass it to
 * GetListFromResourceAsync, which follows nextLink paging and turns failures into empty lists.
 * Process-wide static caches, keyed by scene id or by lowered resource id, hold short-lived lookup
 * results and are shared by every caller. The nested QuotaHandling class maps VM sizes to SKU
 * families, files compute quota increases and tracks them in memory until a state poll settles the
 * related action record. Storage data-plane requests are signed with an account key through
 * AzureStorageAuthenticationHelper.
 */
using Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using Azure.ResourceManager.Storage.Models;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;


namespace HydraShared
{
    /// <summary>
    /// All members are static or nested types, so each cache below is shared by every caller and
    /// every authentication scene in the process.
    /// </summary>
    public class AzureResources
    {
        /// <summary>
        /// A location of a subscription; metadata.regionType tells physical from logical regions.
        /// </summary>
        public class SubRegions
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// When the JSON has no metadata member, this default instance stays in place. The
            /// RegionType filter in LocationsAsync then sees a null RegionType rather than a null
            /// Metadata.
            /// </summary>
            public SubRegionsMetadata Metadata { get; set; } = new();

            public class SubRegionsMetadata
            {
                public string RegionType { get; set; }
            }
        }

        #region Static functions

        /// <summary>
        /// The api-version query value used by the subscription list and both vmSizes calls.
        /// </summary>
        const string ApiManagement = "2020-06-01";

        /// <summary>
        /// Lists the scaling plans under the given resource and returns true as soon as any host
        /// pool reference of any plan has ScalingPlanEnabled set. GetListFromResourceAsync answers
        /// failures with an empty list, so a failed request reads the same as "no plan enabled" and
        /// gives false.
        /// </summary>
        public static async Task<bool> IsNativeScalingEnabledAsync(string resourcesId, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            // The resource id is appended to the Resource Manager endpoint as it is, and the
            // scaling plan listing uses its own api-version.
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + resourcesId + "/scalingplans?api-version=2024-04-03");
            var result = await GetListFromResourceAsync<NativeScalingPlan>(httpRequestMessage, auth, logger, correlation);
            if (result != null)
            {
                foreach (var scalingplan in result ?? new List<NativeScalingPlan>())
                {
                    // A plan without hostPoolReferences counts as having none, so it cannot make
                    // the result true.
                    foreach (var hostpool in scalingplan.Properties.hostPoolReferences ?? new List<NativeScalingPlan.HostPoolReference>())
                    {
                        if (hostpool.ScalingPlanEnabled) return true;
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns every subscription the scene's credentials can see, gathered across all result
        /// pages. It yields an empty list, not null, when the lookup fails.
        /// </summary>
        public static async Task<List<RestAzureSubscription>> SubscriptionsListAsync(AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + $@"/subscriptions?api-version={ApiManagement}");
            var result = await GetListFromResourceAsync<RestAzureSubscription>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result;
            return await Task.FromResult(new List<RestAzureSubscription>());
        }

        /// <summary>
        /// Reads the VM sizes offered in one location of one subscription. The location is inserted
        /// into the path unescaped.
        /// </summary>
        public static async Task<List<VmSize>> VmSizesAsync(string subscriptionId, string location, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $@"{Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint}/subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{location}/vmSizes?api-version={ApiManagement}");
            var result = await GetListFromResourceAsync<VmSize>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result;
            return await Task.FromResult(new List<VmSize>());
        }

        /// <summary>
        /// Same as the overload above, except that the subscription and location come from the
        /// scene itself through the one-minute cache in
        /// GetSubscriptionIdAndLocationFromAuthResource.
        /// </summary>
        public static async Task<List<VmSize>> VmSizesAsync(AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            (string subscriptionId, string location) = await GetSubscriptionIdAndLocationFromAuthResource(auth, logger);

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $@"{Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint}/subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{location}/vmSizes?api-version={ApiManagement}");
            var result = await GetListFromResourceAsync<VmSize>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result;
            return await Task.FromResult(new List<VmSize>());
        }

        /// <summary>
        /// Guards _vmSizeCache. A plain Dictionary is not safe for concurrent writers, so every
        /// read and write goes through this lock.
        /// </summary>
        private static readonly object _vmSizeCacheLock = new object();
        /// <summary>
        /// Maps a scene id to the subscription and location last resolved for it, plus the time of
        /// that lookup. Entries are never removed, only overwritten.
        /// </summary>
        private static readonly Dictionary<Guid, (string subscriptionId, string location, DateTime ts)> _vmSizeCache = new();

        /// <summary>
        /// Resolves a default subscription and location for a scene. It takes the first
        /// subscription the ARM client enumerates and the location of that subscription's first
        /// resource group. For example, a scene whose first subscription is "A" and whose first
        /// group sits in "eastus" yields ("A", "eastus"). Results are reused for one minute per
        /// scene.
        /// </summary>
        private static async Task<(string, string)> GetSubscriptionIdAndLocationFromAuthResource(AuthenticationEngine.AuthenticationScene auth, ILogger logger)
        {
            // 1) Try cache first (fast path)
            var key = auth.Id;
            lock (_vmSizeCacheLock)
            {
                // A cached entry is used only when it has a subscription id and is younger than
                // one minute. For example, an entry written 70 seconds ago is skipped and the
                // Azure lookups run again.
                if (_vmSizeCache.TryGetValue(key, out var cached) &&
                    !string.IsNullOrEmpty(cached.subscriptionId) &&
                    ((DateTime.UtcNow - cached.ts) < TimeSpan.FromMinutes(1)))
                {
                    // An entry with an empty location also falls through to a fresh lookup, even
                    // though it is recent.
                    if (!string.IsNullOrEmpty(cached.subscriptionId) && !string.IsNullOrEmpty(cached.location))
                    {
                        return (cached.subscriptionId!, cached.location!);
                    }
                }
            }

            // 2) Not cached -> do the Azure lookups
            string subscriptionId = "";
            // This fallback location is returned when the subscription has no resource group or
            // the group enumeration throws.
            string location = "westus";

            var arm = await auth.GetAzResArmClientAsync();
            SubscriptionResource? subscriptionResource = null;

            // Only the first subscription is used, in whatever order the SDK enumerates them.
            // Errors here are not caught in this method and reach the caller.
            await foreach (SubscriptionResource subscription in arm.GetSubscriptions())
            {
                subscriptionId = subscription.Data.SubscriptionId;
                subscriptionResource = subscription;
                break;
            }

            // A failure while reading resource groups is only logged as a warning, and the
            // fallback location is kept.
            try
            {
                if (subscriptionResource != null)
                {
                    await foreach (var item in subscriptionResource.GetResourceGroups())
                    {
                        location = item.Data.Location;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get location from resource group.");
            }

            // 3) Store the lookup result in cache (even if some values are default fallback)
            if (!string.IsNullOrEmpty(subscriptionId))
            {
                lock (_vmSizeCacheLock)
                {
                    _vmSizeCache[key] = (subscriptionId, location, DateTime.UtcNow);
                }
            }

            return (subscriptionId, location);
        }

        /// <summary>
        /// Lists compute resource SKUs through an OData $filter on location. The location sits
        /// inside single quotes without escaping.
        /// </summary>
        public static async Task<List<VmSku>> VmSkusAsync(string subscriptionId, string location, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $@"{Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint}/subscriptions/{subscriptionId}/providers/Microsoft.Compute/skus?api-version=2021-07-01&$filter=location%20eq%20'{location}'");
            var result = await GetListFromResourceAsync<VmSku>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result;
            return await Task.FromResult(new List<VmSku>());
        }

        /// <summary>
        /// Like the overload above, but the subscription and location are resolved from the scene
        /// and cached per scene for one minute.
        /// </summary>
        public static async Task<List<VmSku>> VmSkusAsync(AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation correlation = null)
        {
            (string subscriptionId, string location) = await GetSubscriptionIdAndLocationFromAuthResource(auth, logger);

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $@"{Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint}/subscriptions/{subscriptionId}/providers/Microsoft.Compute/skus?api-version=2021-07-01&$filter=location%20eq%20'{location}'");
            var result = await GetListFromResourceAsync<VmSku>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result;
            return await Task.FromResult(new List<VmSku>());
        }

        /// <summary>
        /// Keeps only locations whose metadata regionType equals "Physical", ignoring case. Logical
        /// regions and entries with no regionType are dropped.
        /// </summary>
        public static async Task<List<AzureResources.SubRegions>> LocationsAsync(string subscriptionId, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + "/subscriptions/" + subscriptionId + @"/locations?api-version=2020-01-01");
            var result = await GetListFromResourceAsync<SubRegions>(httpRequestMessage, auth, logger, correlation);
            if (result != null) return result.Where(n => string.Equals(n.Metadata.RegionType, "Physical", StringComparison.CurrentCultureIgnoreCase)).ToList();
            return await Task.FromResult(new List<AzureResources.SubRegions>());
        }

        /// <summary>
        /// Walks every resource group of the subscription through the SDK's paging and copies only
        /// the id and the name. Any exception reaches the caller.
        /// </summary>
        public static async Task<List<AzResResourceGroups>> GetResourceGroupsNameAndIdOnlyAsync(SubscriptionResource subscription)
        {
            List<AzResResourceGroups> result = new List<AzResResourceGroups>();
            await foreach (var rg in subscription.GetResourceGroups())
            {
                result.Add(new AzResResourceGroups
                {
                    Id = rg.Data.Id,
                    Name = rg.Data.Name,
                });
            }

            return result;
        }

        /// <summary>
        /// Sets a file share's quota in GB with a PATCH to the share resource. It returns true only
        /// when the service answers with a success status. A failure status or any exception is
        /// logged and gives false.
        /// </summary>
        public static async Task<bool> FileShareQuotaSet(string resourceId, long quotaGb, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            try
            {
                var httpClient = HydraHttpStaticClient.GetClient();
                var fileShareRequest = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + resourceId + @"?api-version=2023-01-01");
                // The message is switched to PATCH before it is sent, so the GET given at
                // construction never goes out.
                fileShareRequest.Method = HttpMethod.Patch;
                // The quota is written as a JSON string value. For example, 100 becomes
                // {"properties":{"shareQuota":"100"}}.
                fileShareRequest.Content = new StringContent(@"{""properties"":{""shareQuota"":""" + quotaGb.ToString() + @"""}}");
                fileShareRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // The scene attaches its credentials to this exact message, so the method and
                // content must be final before this call.
                await auth.GetResourceAuthenticationAsync(fileShareRequest, correlation);
                var response = await httpClient.SendAsync(fileShareRequest, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);
                var responseString = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError("Resizing file share " + resourceId + " failed: " + responseString, correlation, "FileShareQuotaSet");
                    return false;
                }
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Cannot resize file share " + resourceId, correlation, "FileShareQuotaSet");
                return false;
            }

            return true;
        }

        /// <summary>
        /// One cached share listing for one storage account. It records which scene produced it,
        /// because another scene's credentials may see different shares.
        /// </summary>
        private class StorageAccountFileSharesCache
        {
            public List<StorageAccountFileShare> Resources { get; set; } = new List<StorageAccountFileShare>();
            /// <summary>
            /// The timestamp is taken when the entry is built, which happens after the listing
            /// finished. Its age therefore counts from the end of the fetch.
            /// </summary>
            public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
            public Guid SceneId { get; set; } = Guid.Empty;
        }
        /// <summary>
        /// Keyed by the lowered storage account resource id, so ids that differ only in case share
        /// one entry.
        /// </summary>
        private static ConcurrentDictionary<string, StorageAccountFileSharesCache> _storageAccountFileSharesCaches = new ConcurrentDictionary<string, StorageAccountFileSharesCache>();
        /// <summary>
        /// Returns a storage account's file shares with their used bytes, optionally limited to the
        /// share ids in shareResourceIds. A fresh cache entry is served when one exists. Otherwise
        /// the shares are listed, then each share is read again for its usage statistics. Any
        /// exception is logged and gives an empty list.
        /// </summary>
        public static async Task<List<StorageAccountFileShare>> FileSharesAsync(string resourceId, List<string>? shareResourceIds, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            try
            {
                //Caching
                if (_storageAccountFileSharesCaches.TryGetValue(resourceId.ToLower(), out var cachedValue))
                {
                    if (cachedValue != null)
                    {
                        // An entry written under another scene is never served, even if it is
                        // fresh. A later unfiltered fetch by this scene replaces it.
                        if (cachedValue.SceneId == auth.Id)
                        {
                            // Entries stay valid for 200 seconds. For example, one created 150
                            // seconds ago is served, while one created 250 seconds ago triggers a
                            // new fetch.
                            if (cachedValue.TimeStamp > DateTime.UtcNow.AddSeconds(-200))
                            {
                                if (shareResourceIds == null)
                                {
                                    return cachedValue.Resources;
                                }
                                else
                                {
                                    // Share ids match the full Id of a cached share, ignoring
                                    // case. Ids that match no share are simply absent from the
                                    // result.
                                    return cachedValue.Resources.Where(n => shareResourceIds.Any(m => String.Equals(m, n.Id, StringComparison.InvariantCultureIgnoreCase))).ToList();
                                }
                            }
                        }
                    }
                }

                //Getting it
                var httpRequestMessageList = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + resourceId + @"/fileservices/default/shares?api-version=2023-01-01");
                var shares = await GetListFromResourceAsync<StorageAccountFileShare>(httpRequestMessageList, auth, logger, correlation);
                if (shares != null)
                {
                    // When shareResourceIds is given, only the matching shares are kept, with their
                    // usage, as on a cache hit. Such a list is not cached.
                    if (shareResourceIds != null) shares = shares.Where(n => shareResourceIds.Any(m => String.Equals(m, n.Id, StringComparison.InvariantCultureIgnoreCase))).ToList();
                    var httpClient = HydraHttpStaticClient.GetClient();
                    foreach (var share in shares)
                    {
                        // Usage bytes come from a separate call per share to the "api/invoke"
                        // path. The share's own path and query travel in the x-ms-path-query
                        // header, and the query asks for the share's statistics.
                        var httpRequestMessageShare = new HttpRequestMessage(HttpMethod.Get, Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + @"api/invoke");
                        httpRequestMessageShare.Headers.Add("x-ms-command-name", "Microsoft_Azure_FileStorage.StorageClient.GetFileShare");
                        httpRequestMessageShare.Headers.Add("x-ms-path-query", share.Id + @"?api-version=2023-01-01&%2524expand=stats");
                        await auth.GetResourceAuthenticationAsync(httpRequestMessageShare, correlation);
                        var response = await httpClient.SendAsync(httpRequestMessageShare, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);

                        var responseString = await response.Content.ReadAsStringAsync();
                        var shareDetail = JsonConvert.DeserializeObject<StorageAccountFileShare>(responseString);
                        // Only ShareUsageBytes is copied from the detail onto the listed share. If
                        // the detail response cannot be read into a share with properties, the
                        // exception lands in the catch below and the whole call returns an empty
                        // list.
                        share.Properties.ShareUsageBytes = shareDetail.Properties.ShareUsageBytes;
                    }

                    // Only unfiltered listings are cached. Otherwise a later unfiltered caller
                    // would be served a partial list.
                    if (shares != null && shareResourceIds == null)
                    {
                        if (cachedValue != null)
                        {
                            // TryUpdate replaces the entry only if it is still the one read at the
                            // start, whether that entry was stale or from another scene. If
                            // another caller swapped it in between, this write is dropped, but the
                            // fresh list is still returned.
                            _storageAccountFileSharesCaches.TryUpdate(resourceId.ToLower(), new StorageAccountFileSharesCache { Resources = shares!, SceneId = auth.Id }, cachedValue);
                        }
                        else
                        {
                            // If a concurrent caller added an entry first, TryAdd does nothing and
                            // this result simply is not cached.
                            _storageAccountFileSharesCaches.TryAdd(resourceId.ToLower(), new StorageAccountFileSharesCache { Resources = shares!, SceneId = auth.Id });
                        }
                    }
                    return shares!;
                }

                // Reached when GetListFromResourceAsync returned null, and it hands back an empty
                // list as well.
                return await Task.FromResult(new List<StorageAccountFileShare>());
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Cannot read file shares for " + resourceId, correlation, "FileSharesAsync");
                return new List<StorageAccountFileShare>();
            }
        }

        /// <summary>
        /// Lists every open handle on a share through the Files REST listhandles operation,
        /// recursing through all directories. Pages are gathered until the service stops returning
        /// a NextMarker. Requests are signed with the storage account's first key. Handles without
        /// a path are dropped. The result is null when any page fails or an exception occurs.
        /// </summary>
        public static async Task<List<AzureStorageFileHandle>?> FileSharesOpenFilesAsync(Guid sceneId, string resourceId, string share, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            try
            {
                // Get Azure Resource Client
                var client = await auth.GetAzResArmClientAsync();
                var resource = new Azure.Core.ResourceIdentifier(resourceId);
                var storageAccount = await client.GetStorageAccountResource(resource).GetAsync();

                // Listing the account keys needs key-read rights on the storage account. Only the
                // first key is used for signing.
                var keys = storageAccount.Value.GetKeys();
                var storageAccountKey = keys.FirstOrDefault()?.Value;
                var storageAccountName = storageAccount.Value.Data.Name;

                // An empty marker asks for the first page. Each later page passes back the
                // NextMarker of the page before it.
                string marker = "";
                var fileHandle = new AzureFilesHandler();
                do
                {
                    var fileShareEndpoint = storageAccount.Value.Data.PrimaryEndpoints.FileUri;
                    // The share name is appended directly after the account's file endpoint, and
                    // the marker is escaped so it survives as one query value.
                    var requestUri = new Uri($"{fileShareEndpoint}{share}?comp=listhandles&marker={Uri.EscapeDataString(marker)}");

                    AzureFilesHandler? handlers = null;

                    using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri))
                    {
                        // The recursive flag makes the listing cover files and directories below
                        // the share root, not just the root itself.
                        httpRequestMessage.Headers.Add("x-ms-recursive", "true");

                        // The same instant goes into the x-ms-date header and to the signer. All
                        // x-ms- headers must be added before the Authorization header is computed,
                        // because they are part of the signed string.
                        var now = DateTime.UtcNow;
                        httpRequestMessage.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                        httpRequestMessage.Headers.Add("x-ms-version", "2019-07-07");
                        httpRequestMessage.Headers.Authorization = AzureStorageAuthenticationHelper.GetAuthorizationHeader(storageAccountName!, storageAccountKey!, now, httpRequestMessage);

                        using (var response = await (HydraHttpStaticClient.GetClient()).SendAsync(httpRequestMessage, System.Threading.CancellationToken.None))
                        {
                            // Only status 200 is accepted. Any other status ends the whole listing
                            // with null, discarding pages already gathered.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                var responseString = await response.Content.ReadAsStringAsync();

                                // Parsing as XML first makes malformed bodies throw here. They
                                // then reach the catch and give null before the serializer runs.
                                XElement.Parse(responseString);

                                // The root name override matches the EnumerationResults root that
                                // AzureFilesHandler expects.
                                var serializer = new XmlSerializer(typeof(AzureFilesHandler), new XmlRootAttribute("EnumerationResults"));
                                using (var reader = new StringReader(responseString))
                                {
                                    handlers = (AzureFilesHandler?)serializer.Deserialize(reader);
                                }

                                // Each page's handles are appended to the accumulator, whose list
                                // exists from its constructor.
                                fileHandle.Entries.Handle.AddRange(handlers.Entries.Handle);
                            }
                            else
                            {
                                logger.LogWarning("Getting file handles from storage account runs into an issue: API returned: " + response.ReasonPhrase, correlation, "FileSharesOpenFilesAsync");
                                return null;
                            }
                        }
                    }

                    // The loop goes on while the service returns a non-empty NextMarker. A missing
                    // marker is treated as an empty one.
                    marker = handlers.NextMarker != null ? handlers.NextMarker : "";
                } while (!string.IsNullOrEmpty(marker));

                logger.LogInformation($"Getting file handles from storage account: {fileHandle?.Entries?.Handle}", correlation, "FileSharesOpenFilesAsync");

                // Handles with an empty or missing Path are left out, since closing one needs a
                // path to address.
                return fileHandle?.Entries?.Handle?.Where(n => !string.IsNullOrEmpty(n.Path)).ToList() ?? new List<AzureStorageFileHandle>();
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Cannot read file shares handles for " + resourceId, correlation, "FileSharesOpenFilesAsync");
                return null;
            }
        }


        /// <summary>
        /// Force-closes each given handle with a PUT comp=forceclosehandles on the handle's file
        /// path, naming the handle in x-ms-handle-id. A failed close is logged and the loop goes
        /// on, but the result becomes false. An exception stops the remaining closes and also gives
        /// false.
        /// </summary>
        public static async Task<bool> FileSharesOpenFileCloseAsync(Guid sceneId, string resourceId, string share, List<AzureResources.AzureStorageFileHandle> handles, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            try
            {
                // Get Azure Resource Client
                var client = await auth.GetAzResArmClientAsync();
                var resource = new Azure.Core.ResourceIdentifier(resourceId);
                var storageAccount = await client.GetStorageAccountResource(resource).GetAsync();

                var keys = storageAccount.Value.GetKeys();
                var storageAccountKey = keys.FirstOrDefault()?.Value;
                var storageAccountName = storageAccount.Value.Data.Name;

                bool returnValue = true;
                foreach (var handle in handles)
                {
                    var fileShareEndpoint = storageAccount.Value.Data.PrimaryEndpoints.FileUri;
                    // Each path segment is escaped separately so the slashes stay as separators.
                    // For example, path "dir a/f.txt" on share "s1" becomes
                    // "s1/dir%20a/f.txt?comp=forceclosehandles".
                    var requestUri = new Uri($"{fileShareEndpoint}{share}/{string.Join("/", handle.Path.Split('/').Select(Uri.EscapeDataString))}?comp=forceclosehandles");

                    byte[]? requestBody = null;

                    using (var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, requestUri))
                    {
                        // No body is sent. The signer leaves Content-Length empty for PUT, so the
                        // request and its signature agree.
                        httpRequestMessage.Content = requestBody == null ? null : new ByteArrayContent(requestBody);
                        httpRequestMessage.Headers.Add("x-ms-handle-id", handle.HandleId);

                        var now = DateTime.UtcNow;
                        httpRequestMessage.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                        httpRequestMessage.Headers.Add("x-ms-version", "2019-07-07");
                        // The Authorization header is computed last, after x-ms-handle-id,
                        // x-ms-date and x-ms-version, since all three are part of the signed
                        // headers.
                        httpRequestMessage.Headers.Authorization = AzureStorageAuthenticationHelper.GetAuthorizationHeader(storageAccountName!, storageAccountKey!, now, httpRequestMessage);

                        using (var response = await (HydraHttpStaticClient.GetClient()).SendAsync(httpRequestMessage, System.Threading.CancellationToken.None))
                        {
                            // Only status 200 counts as closed. Every other status marks the whole
                            // call as failed.
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                logger.LogInformation($"File handle on share {share} closed: {handle.Path}", correlation, "FileSharesOpenFileCloseAsync");
                            }
                            else
                            {
                                logger.LogWarning("Closing file handle from storage account runs into an issue: API returned: " + response.ReasonPhrase, correlation, "FileSharesOpenFileCloseAsync");
                                returnValue = false;
                            }
                        }
                    }
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Cannot read file shares handles for " + resourceId, correlation, "FileSharesOpenFileCloseAsync");
                return false;
            }
        }


        private static readonly System.Threading.SemaphoreSlim _semaphoreGetStorageAccountShareUsagesAsync = new System.Threading.SemaphoreSlim(1, 1);
        private static ConcurrentDictionary<string, AzResStorageAccountShareUsage> _storageAccountShareUsageCache = new ConcurrentDictionary<string, AzResStorageAccountShareUsage>();
        /// <summary>
        /// Gathers used and quota GB for file shares across scenes. All scenes are covered when
        /// allScenes is set; otherwise only those whose id is in listOfScenes. Each scene gets one
        /// task, which lists its storage accounts through the resource graph and starts one task
        /// per selected account to read shares through FileSharesAsync. When allScenes is set, rows
        /// get a warning flag if a matching file share automation failed within the last day.
        /// </summary>
        public static async Task<ConcurrentBag<AzResStorageAccountShareUsage>> GetStorageAccountShareUsagesAsync(List<Guid> listOfScenes, List<string> resourceIds, bool allScenes, bool includeWarnings, Microsoft.Extensions.Logging.ILogger _logger)
        {
            // A ConcurrentBag is used because the per-account tasks of every scene add to it at
            // the same time.
            ConcurrentBag<AzResStorageAccountShareUsage> storageAccountUsages = new ConcurrentBag<AzResStorageAccountShareUsage>();

            List<Task> tasks = new List<Task>();
            foreach (var auth in AuthenticationEngine.AuthenticationScenes!)
            {
                if (allScenes || listOfScenes.Contains(auth.Id))
                {
                    // One task per scene. Each of these then fans out to one task per storage
                    // account.
                    var task = Task.Run(async () =>
                    {
                        List<Task> tasksSA = new List<Task>();
                        //Get share sizes and add it to AzResStorageAccountUsage
                        ResourceGraphClass resourceGraph = new ResourceGraphClass(auth, _logger);
                        List<GeneralResourceClassSimple>? saList = await resourceGraph.GetStorageAccountInfo(null);
                        foreach (var sa in saList ?? new List<GeneralResourceClassSimple>())
                        {
                            // resourceIds holds share ids. An account is selected when some share
                            // id contains the account id followed by "/", ignoring case. For
                            // example, ".../storageAccounts/sa1/fileServices/default/shares/s1"
                            // selects "sa1" but not "sa10". A null list selects every account.
                            if (resourceIds == null || resourceIds.Any(n => n.IndexOf(sa.Id + "/", StringComparison.CurrentCultureIgnoreCase) > -1))
                            {
                                var taskSA = Task.Run(async () =>
                                {
                                    // The same resourceIds list acts as the share filter. A null
                                    // list returns all shares and may use the cache, while a given
                                    // list fetches fresh and keeps only the listed shares.
                                    var shares = await FileSharesAsync(sa.Id, resourceIds, auth, _logger);
                                    if (shares != null)
                                    {
                                        foreach (var share in shares)
                                        {
                                            // Used GB is bytes divided by 1024 three times and
                                            // truncated to an int. For example, 5,500,000,000
                                            // bytes gives 5 GB. QuotaGb is taken from the share's
                                            // quota as it is.
                                            var shareUsage = new AzResStorageAccountShareUsage()
                                            {
                                                Name = sa.Name,
                                                ResourceId = share.Id,
                                                Scene = auth.Id,
                                                SceneName = auth.DisplayName,
                                                Share = share.Name,
                                                QuotaGb = share.Properties.ShareQuota,
                                                UsageGb = Convert.ToInt64((int)(share.Properties.ShareUsageBytes / 1024 / 1024 / 1024)),
                                                DateTimeUtc = DateTime.UtcNow
                                            };
                                            storageAccountUsages.Add(shareUsage);
                                        }
                                    }
                                });
                                tasksSA.Add(taskSA);
                            }
                        }

                        // Blocks this scene's task until all of its account tasks finish. An
                        // exception in any of them faults the scene task, and WhenAll below then
                        // rethrows it.
                        Task.WaitAll(tasksSA.ToArray());
                    });

                    tasks.Add(task);
                }
            }

            await Task.WhenAll(tasks.ToArray());

            if (allScenes)
            {
                //Check if there are any automation errors
                var automations = await Repository.AzResourceAutomationsGetAsync(Guid.Empty, Entities.AzResourceAutomationType.StorageAccountFileShare, null!, false, true);
                if (automations.Any())
                {
                    // The warning window covers the last 24 hours, counted from the time of this
                    // check.
                    DateTime oneDayBefore = DateTime.UtcNow.AddDays(-1);
                    foreach (var accountShareUsage in storageAccountUsages)
                    {
                        // A row is flagged when an automation of the same scene has the same
                        // resource id, ignoring case, and its last run failed within that window.
                        if (automations.FirstOrDefault(n => n.Scene == accountShareUsage.Scene &&
                                                            !n.LastRunOk &&
                                                            n.LastRunTimeUtc > oneDayBefore &&
                                                            string.Equals(n.ResourceId, accountShareUsage.ResourceId, StringComparison.CurrentCultureIgnoreCase)
                            ) != null)
                        {
                            accountShareUsage.Warning = true;
                        }
                    }
                }
            }

            return storageAccountUsages;
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Reads a Resource Manager list response with a value array and an optional nextLink, and
        /// follows nextLink until it is absent. Every page is authenticated anew, and each gathered
        /// item is converted to T from its own JSON text. A null page or any exception gives an
        /// empty list and drops pages already read, so callers never receive null.
        /// </summary>
        private static async Task<List<T>?> GetListFromResourceAsync<T>(HttpRequestMessage httpRequestMessage, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
        {
            try
            {
                var jsonObject = new RestRootValue { value = new List<dynamic>() };
                do
                {
                    var httpClient = HydraHttpStaticClient.GetClient();
                    await auth.GetResourceAuthenticationAsync(httpRequestMessage);
                    var response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The status code is not checked here. An error body without a value array
                    // makes AddRange throw, which leads to the catch and an empty list.
                    var result = JsonConvert.DeserializeObject<RestRootValue>(responseString);

                    if (result == null)
                    {
                        logger.LogError("Error while reading data directly from the Azure Resource-api - got a null value back. Url: " + httpRequestMessage.RequestUri!.ToString(), auth, correlation, "GetListFromResourceAsync");
                        return await Task.FromResult(new List<T>());
                    }

                    jsonObject.value.AddRange(result.value);
                    jsonObject.nextLink = result.nextLink;
                    // A new message is built for every page because a sent HttpRequestMessage
                    // cannot be sent again. The message built after the last page carries a null
                    // URI and is never sent.
                    httpRequestMessage = new HttpRequestMessage(httpRequestMessage.Method, jsonObject.nextLink);
                } while (jsonObject.nextLink != null);

                // Each item is re-read through its JSON text, so T's property attributes decide
                // the mapping.
                return jsonObject.value.Select(item => JsonConvert.DeserializeObject<T>(item.ToString())).ToList();
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Error while reading data directly from the Azure Resource-api. Url: " + httpRequestMessage.RequestUri!.ToString(), auth, correlation, "GetListFromResourceAsync");
                return await Task.FromResult(new List<T>());
            }
        }

        /// <summary>
        /// Sends one authenticated request and returns the raw response body whatever the status
        /// code. Callers inspect it themselves for an error object. The result is null only when an
        /// exception occurs.
        /// </summary>
        private static async Task<string?> GetStringFromResourceAsync<T>(HttpRequestMessage httpRequestMessage, AuthenticationEngine.AuthenticationScene auth, ILogger logger, dynamic body, Correlation? correlation = null)
        {
            try
            {
                var httpClient = HydraHttpStaticClient.GetClient();
                await auth.GetResourceAuthenticationAsync(httpRequestMessage);
                var response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, Config.DefaultCancelationtoken);
                var responseString = await response.Content.ReadAsStringAsync();

                if (responseString == null)
                {
                    logger.LogError("Error while reading data directly from the Azure Resource-api - got a null value back. Url: " + httpRequestMessage.RequestUri!.ToString(), auth, correlation, "GetStringFromResourceAsync");
                    return null;
                }

                return responseString;
            }
            catch (Exception ex)
            {
                await auth.ServicePrincipalInvalidLoggingTest(ex);
                logger.LogError(ex, "Error while reading data directly from the Azure Resource-api. Url: " + httpRequestMessage.RequestUri!.ToString(), auth, correlation, "GetStringFromResourceAsync");
                return null;
            }
        }
        #endregion

        #region Class QuotaHandling

        /// <summary>
        /// Tracks compute quota increases. The first RequestQuotIdForRolloutAsync overload works
        /// out the missing cores and files increases through SetSubscriptionComputeQuotaAsync,
        /// which records each request in _processings. The string overload later polls
        /// GetSubscriptionComputeQuotaStateAsync by id. That poll refreshes from REST at most every
        /// 30 seconds and, once a final state is reached, updates the action record and forgets the
        /// request. All this state lives only in this process.
        /// </summary>
        public static class QuotaHandling
        {
            /// <summary>
            /// Minimum age in seconds of a tracked request's state before the REST status is read
            /// again.
            /// </summary>
            private const int _refreshQuotaStateEachSeconds = 30;
            #region Members

            public class VmRolloutQuotaRequest
            {
                public string? RequestIdFamily { get; set; }
                public string? RequestIdCore { get; set; }
                public int Cores { get; set; }
                public string? VmSize { get; set; }
                public string? Family { get; set; }
                public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
            }

            /// <summary>
            /// Maps a lowered VM size name to its SKU, with Cores filled in and Capabilities
            /// removed. It stays null until the first GetVmSizeInfoAsync call loads it from disk or
            /// starts it empty.
            /// </summary>
            private static ConcurrentDictionary<string, VmSku>? _vm2Family = null;

            /// <summary>
            /// In-flight quota requests, keyed by the lowered request id that the quota PATCH
            /// returned.
            /// </summary>
            private static ConcurrentDictionary<string, QuotaProcessing> _processings = new ConcurrentDictionary<string, QuotaProcessing>();

            /// <summary>
            /// Set while the VM size map is being loaded or refilled. A caller that sees it set
            /// waits 5 to 11 seconds before going on, because Random.Next excludes its upper bound.
            /// </summary>
            private static bool _vm2FamilyInProgress = false;

            private static ConcurrentDictionary<Guid, VmRolloutQuotaRequest> _vmRolloutQuotaRequests = new ConcurrentDictionary<Guid, VmRolloutQuotaRequest>();

            /// <summary>
            /// State of one filed quota increase. It is replaced as a whole rather than changed in
            /// place, so TryUpdate can detect concurrent writers.
            /// </summary>
            private class QuotaProcessing
            {
                public string? ResourceId { get; set; }
                public int NewValue { get; set; }
                public string? Family { get; set; }
                public string? Subscription { get; set; }
                public string? Location { get; set; }
                public QuotaState State { get; set; }
                public DateTime StartTime { get; set; } = DateTime.UtcNow;
                public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
                public Guid ActionId { get; set; } = Guid.Empty;
            }

            /// <summary>
            /// RestFailed means the status read itself failed and is never stored. Timeout means a
            /// request still in progress after 30 minutes. NotFound means no tracked request
            /// matched.
            /// </summary>
            public enum QuotaState
            {
                Failed,
                Succeeded,
                InProgress,
                NotFound,
                RestFailed,
                Timeout
            };
            #endregion

            #region Class QuotaRequest

            /// <summary>
            /// PATCH body for a quota change. For example, family "cores" with 120 serializes as
            /// {"properties":{"name":{"value":"cores"},"limit":{"limitObjectType":"LimitValue","value":120}}}.
            /// </summary>
            private class QuotaRequest
            {
                [JsonProperty(PropertyName = "properties")]
                public PropertiesObject Properties { get; set; }

                public class Limit
                {
                    /// <summary>
                    /// The limit object type is fixed to LimitValue. The value is the new absolute
                    /// limit, not an increment.
                    /// </summary>
                    [JsonProperty(PropertyName = "limitObjectType")]
                    public string LimitObjectType { get; set; } = "LimitValue";

                    [JsonProperty(PropertyName = "value")]
                    public int Value { get; set; }
                }

                public class Name
                {
                    [JsonProperty(PropertyName = "value")]
                    public string Value { get; set; } = null!;
                }

                public class PropertiesObject
                {
                    [JsonProperty(PropertyName = "name")]
                    public Name Name { get; set; }

                    [JsonProperty(PropertyName = "limit")]
                    public Limit Limit { get; set; }
                }
            }
            #endregion

            #region Class QuotaRequestResponse

            /// <summary>
            /// Answer to both the quota PATCH and the status GET. Its Id is the tracking key, and
            /// Properties.ProvisioningState drives the state mapping.
            /// </summary>
            public class QuotaRequestResponse
            {
                public PropertiesObj Properties { get; set; }
                public string Id { get; set; } = null!;
                public string Type { get; set; } = null!;
                public string Name { get; set; } = null!;

                public class Limit
                {
                    public string LimitObjectType { get; set; } = null!;
                    public string LimitType { get; set; } = null!;
                    public int Value { get; set; }
                }

                public class NameObj
                {
                    public string Value { get; set; } = null!;
                }

                public class PropertiesObj
                {
                    public Limit Limit { get; set; }
                    public NameObj Name { get; set; } = null!;
                    public string ProvisioningState { get; set; } = null!;
                    public bool IsQuotaApplicable { get; set; }
                }
            }
            #endregion

            #region Class ErrorResponse

            /// <summary>
            /// Shape of an error body. When error is present, the callers turn its code and message
            /// into an exception.
            /// </summary>
            private class ErrorResponse
            {
                public ErrorObj error { get; set; }

                public class ErrorObj
                {
                    public string Code { get; set; } = null!;
                    public string Message { get; set; } = null!;
                }
            }
            #endregion

            #region GetVmSizeInfo

            /// <summary>
            /// Finds the SKU of a VM size, looking first in the in-memory map. On the first call
            /// the map is loaded from AzureVmFamily.json under LocalDataPath. On a miss, every SKU
            /// of the subscription and location is fetched and the virtualMachines entries are
            /// added to the map, then the map is written back to disk. The result is the SKU whose
            /// name matches ignoring case, or null when none does or an error occurs.
            /// </summary>
            public static async Task<VmSku?> GetVmSizeInfoAsync(string vmSize, string subscriptionId, string location, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                try
                {
                    if (_vm2FamilyInProgress)
                    {
                        // Spreads concurrent callers out while another call fills the map, instead
                        // of making them wait on a lock.
                        await Task.Delay(new Random().Next(5, 12) * 1000);
                    }

                    if (_vm2Family == null)
                    {
                        _vm2FamilyInProgress = true;

                        if (!Directory.Exists(Config.LocalDataPath))
                        {
                            Directory.CreateDirectory(Config.LocalDataPath);
                        }

                        if (File.Exists(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json")))
                        {
                            var json = await File.ReadAllTextAsync(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json"));
                            try
                            {
                                // A file that cannot be read as the map is deleted and replaced by
                                // an empty map. The next miss then rebuilds it from Azure.
                                _vm2Family = JsonConvert.DeserializeObject<ConcurrentDictionary<string, VmSku>>(json);
                            }
                            catch (Exception)
                            {
                                System.IO.File.Delete(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json"));
                                _vm2Family = new ConcurrentDictionary<string, VmSku>();
                            }
                        }
                        else
                        {
                            _vm2Family = new ConcurrentDictionary<string, VmSku>();
                        }
                    }
                    _vm2FamilyInProgress = false;

                    // Keys are stored lowered, so the lookup lowers the size name too.
                    if (_vm2Family.TryGetValue(vmSize.ToLower(), out var family))
                        return family;

                    _vm2FamilyInProgress = true;
                    var list = await VmSkusAsync(subscriptionId, location, auth, logger);
                    if (list != null)
                    {
                        family = null;
                        foreach (var item in list)
                        {
                            if (string.Equals(item.ResourceType, "virtualMachines", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The vCPUs capability is parsed into Cores. When it is missing or
                                // not an integer, Cores keeps the value it was deserialized with.
                                var vCpus = item.Capabilities.FirstOrDefault(n => string.Equals(n.Name, "vCPUs", StringComparison.CurrentCultureIgnoreCase));
                                if (vCpus != null)
                                {
                                    int tryGetCores;
                                    if (int.TryParse(vCpus?.Value, out tryGetCores))
                                    {
                                        item.Cores = tryGetCores;
                                    }
                                }

                                // Capabilities are removed so the map and the JSON file hold only
                                // the fields used here.
                                item.Capabilities = null!;
                                if (string.Equals(item.Name, vmSize, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    family = item;
                                }

                                // TryAdd keeps the first SKU seen for each lowered name. Later
                                // rows with the same name, for example from other zones or
                                // restrictions, are ignored.
                                _vm2Family.TryAdd(item.Name.ToLower(), item);
                            }
                        }

                        try
                        {
                            // The map is written to a side file first, then moved over the real
                            // one. A failed write therefore never leaves a partial
                            // AzureVmFamily.json. Write errors are ignored, and the map stays in
                            // memory.
                            await File.WriteAllTextAsync(Path.Combine(Config.LocalDataPath, "AzureVmFamily.A.json"), JsonConvert.SerializeObject(_vm2Family));
                            if (File.Exists(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json"))) File.Delete(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json"));
                            File.Move(Path.Combine(Config.LocalDataPath, "AzureVmFamily.A.json"), Path.Combine(Config.LocalDataPath, "AzureVmFamily.json"));
                        }
                        catch (Exception)
                        { }

                        _vm2FamilyInProgress = false;

                        // Null when the requested size was not among the fetched virtualMachines
                        // SKUs.
                        return family;
                    }
                    else
                    {
                        _vm2FamilyInProgress = false;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    logger!.Log(LogLevel.Warning, ex, "Cannot get family name for " + vmSize);
                    _vm2FamilyInProgress = false;
                    return null;
                }
            }
            #endregion

            #region Set quota

            /// <summary>
            /// Sets an absolute compute quota limit for a family or core counter in one location.
            /// It refuses while a tracked request for the same subscription, location and family is
            /// still in progress. An error body becomes a failed result carrying "code - message".
            /// On success the request is tracked under its response id together with actionId, and
            /// the response object is returned.
            /// </summary>
            public static async Task<Hydra.Result> SetSubscriptionComputeQuotaAsync(string subscriptionId, string location, string family, int count, Guid actionId, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                try
                {
                    if (await GetSubscriptionComputeQuotaStateAsync(subscriptionId, location, family, auth, logger, correlation) == QuotaState.InProgress)
                    {
                        logger.Log(LogLevel.Warning, "Cannot set the quota for " + family + " while a quota increase is still running");
                        return new Hydra.Result(false, "Cannot set the quota for " + family + " while a quota increase is still running");
                    }

                    var body = new QuotaRequest()
                    {
                        Properties = new QuotaRequest.PropertiesObject
                        {
                            Name = new QuotaRequest.Name { Value = family },
                            Limit = new QuotaRequest.Limit { Value = count },
                        }
                    };

                    // The resource path has no leading slash and is appended directly to the
                    // endpoint. The same path is stored as ResourceId on the tracking entry.
                    var resourceId = $@"subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{location}/providers/Microsoft.Quota/quotas/{family}";
                    var httpRequest = new HttpRequestMessage
                    {
                        Method = HttpMethod.Patch,
                        RequestUri = new System.Uri(Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + resourceId + @"?api-version=2021-03-15-preview"),
                        Content = new StringContent(JsonConvert.SerializeObject(body), null, "application/json")
                    };

                    var result = await GetStringFromResourceAsync<SubscriptionUsage>(httpRequest, auth, logger, body, correlation);

                    // The raw body is checked for an error object first, because
                    // GetStringFromResourceAsync returns bodies whatever their status code.
                    var error = Tools.JsonTryDeserialize<ErrorResponse>(result!);
                    if (error?.error != null)
                    {
                        throw new Exception(error.error.Code + " - " + error.error.Message);
                    }

                    // If the body cannot be read as a quota response, reading its Id in the
                    // tracking step throws and the call returns a failed result. The tracking
                    // entry keeps the family and subscription lowered, and TryAdd leaves an
                    // existing entry for the same id untouched.
                    var resultObject = Tools.JsonTryDeserialize<QuotaRequestResponse>(result!);

                    //Save it to in memory state dictionary
                    _processings.TryAdd(resultObject.Id.ToLower(), new QuotaProcessing
                    {
                        State = QuotaState.InProgress,
                        NewValue = count,
                        ResourceId = resourceId,
                        Family = family.ToLower(),
                        Subscription = subscriptionId.ToLower(),
                        Location = location,
                        ActionId = actionId
                    });

                    return new Hydra.Result(true, null!, resultObject);
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, ex, "Cannot set the current quota");
                    return new Hydra.Result(false, ex.Message);
                }
            }

            /// <summary>
            /// Looks up the state of a tracked request by subscription, location and family,
            /// ignoring case. Finished states are returned as stored. An in-progress entry older
            /// than 30 seconds is read again from REST and turns into Timeout 30 minutes after its
            /// start. This overload neither removes entries nor touches the action record.
            /// </summary>
            public static async Task<QuotaState> GetSubscriptionComputeQuotaStateAsync(string subscription, string location, string family, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                // Step 1: Try to recover the request ID from memory
                var processing = _processings.FirstOrDefault(n => string.Equals(n.Value.Subscription, subscription, StringComparison.CurrentCultureIgnoreCase) && string.Equals(n.Value.Location, location, StringComparison.CurrentCultureIgnoreCase) && string.Equals(n.Value.Family, family, StringComparison.CurrentCultureIgnoreCase));

                // Step 2: If the request ID is present, use the request ID directly
                if (processing.Key != null) //Found in current memory
                {
                    var id = processing.Key;
                    var p = processing.Value;

                    if (p.State == QuotaState.InProgress)
                    {
                        // Refreshes only when the entry is older than the interval. For example,
                        // an entry updated 40 seconds ago is read again, while one updated 10
                        // seconds ago returns InProgress without a call.
                        if (p.LastUpdated < DateTime.UtcNow.AddSeconds(-_refreshQuotaStateEachSeconds))
                        {
                            var checkState = await CheckSubscriptionComputeQuotaStateInternalAsync(id, auth, logger, correlation);
                            // A new object is built instead of changing p. TryUpdate then compares
                            // against p and drops this write if another caller replaced the entry
                            // first.
                            var newP = new QuotaProcessing
                            {
                                LastUpdated = DateTime.UtcNow,
                                NewValue = p.NewValue,
                                ResourceId = p.ResourceId,
                                StartTime = p.StartTime,
                                Family = p.Family,
                                Location = p.Location,
                                Subscription = p.Subscription,
                                ActionId = p.ActionId,
                            };

                            if (checkState == QuotaState.InProgress)
                            {
                                // A request started more than 30 minutes ago that the service
                                // still reports in progress is stored as Timeout.
                                if (p.StartTime.AddMinutes(30) < DateTime.UtcNow)
                                {
                                    checkState = QuotaState.Timeout;
                                }
                            }

                            // A failed status read is not stored. The state stays InProgress while
                            // LastUpdated moves, so the next REST attempt waits another full
                            // interval.
                            if (checkState != QuotaState.RestFailed)
                            {
                                newP.State = checkState;
                                _processings.TryUpdate(id, newP, p);
                                return checkState;
                            }
                            else
                            {
                                newP.State = p.State;
                                _processings.TryUpdate(id, newP, p);
                                return QuotaState.InProgress;
                            }
                        }
                        else
                        {
                            return QuotaState.InProgress;
                        }
                    }
                    else
                    {
                        return p.State;
                    }
                }

                return QuotaState.NotFound;
            }


            /// <summary>
            /// Looks up a tracked request by id. Its state is refreshed from REST when older than
            /// the interval. Once the state is no longer InProgress, the linked action is set to
            /// Failed for Failed or Timeout and to Completed otherwise, and the entry is removed.
            /// Unknown ids, including requests tracked by another process, return NotFound. This
            /// overload never turns a long-running request into Timeout.
            /// </summary>
            public static async Task<QuotaState> GetSubscriptionComputeQuotaStateAsync(string id, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                if (_processings.TryGetValue(id.ToLower(), out var processing))
                {
                    if (processing.LastUpdated < DateTime.UtcNow.AddSeconds(-_refreshQuotaStateEachSeconds))
                    {
                        // Only one refresh runs at a time across all ids. Callers arriving
                        // meanwhile skip the REST call and use the stored state.
                        if (!_inProgressGetSubscriptionComputeQuotaStateAsync)
                        {
                            _inProgressGetSubscriptionComputeQuotaStateAsync = true;
                            var checkState = await CheckSubscriptionComputeQuotaStateInternalAsync(id, auth, logger, correlation);
                            var newP = new QuotaProcessing
                            {
                                LastUpdated = DateTime.UtcNow,
                                NewValue = processing.NewValue,
                                ResourceId = processing.ResourceId,
                                StartTime = processing.StartTime,
                                Family = processing.Family,
                                Location = processing.Location,
                                Subscription = processing.Subscription,
                                ActionId = processing.ActionId,
                                State = processing.State
                            };

                            // A failed status read keeps the previous state, so the request is not
                            // settled on a transient error.
                            if (checkState != QuotaState.RestFailed)
                            {
                                newP.State = checkState;
                            }

                            _processings.TryUpdate(id.ToLower(), newP, processing);
                            processing = newP;

                            _inProgressGetSubscriptionComputeQuotaStateAsync = false;
                        }
                    }

                    // In-progress requests stay tracked, and their action record is left
                    // unchanged.
                    if (processing.State == QuotaState.InProgress)
                    {
                        return QuotaState.InProgress;
                    }

                    // Only Succeeded, Failed or Timeout can reach this point, since RestFailed and
                    // NotFound are never stored. Succeeded completes the action.
                    var action = await Repository.ActionGetAsync(processing.ActionId);
                    if (action != null)
                    {
                        if (processing.State == QuotaState.Failed || processing.State == QuotaState.Timeout)
                        {
                            action.State = ActionState.Failed;
                        }
                        else
                        {
                            action.State = ActionState.Completed;
                        }
                        await Repository.ActionSetOrUpdateAsync(action);
                    }

                    // Removing the entry means a second query for the same id returns NotFound.
                    // The state-by-family overload also stops seeing this request.
                    _processings.TryRemove(id.ToLower(), out var removed);
                    return processing.State;
                }

                return QuotaState.NotFound;
            }
            /// <summary>
            /// Set while one refresh in the id-based overload is running, and cleared when it
            /// finishes.
            /// </summary>
            private static bool _inProgressGetSubscriptionComputeQuotaStateAsync = false;
            /// <summary>
            /// Maps the service's provisioningState to a QuotaState. "InProgress" and "Succeeded"
            /// map to themselves, ignoring case, and any other value, including a missing one, maps
            /// to Failed. A failed read maps to RestFailed.
            /// </summary>
            private static async Task<QuotaState> CheckSubscriptionComputeQuotaStateInternalAsync(string id, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                try
                {
                    var result = await GetSubscriptionComputeQuotaStateFromRestAsync(id, auth, logger, correlation);
                    if (result.Success)
                    {
                        var resultObject = result.ResultObj as QuotaRequestResponse;
                        if (string.Equals(resultObject?.Properties?.ProvisioningState, "InProgress", StringComparison.CurrentCultureIgnoreCase))
                        {
                            return QuotaState.InProgress;
                        }
                        else if (string.Equals(resultObject?.Properties?.ProvisioningState, "Succeeded", StringComparison.CurrentCultureIgnoreCase))
                        {
                            return QuotaState.Succeeded;
                        }
                        else
                        {
                            return QuotaState.Failed;
                        }
                    }

                    return QuotaState.RestFailed;
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, ex, "Cannot get the current quota state");
                    return QuotaState.RestFailed;
                }
            }

            /// <summary>
            /// Reads a tracked quota request by its id, with any leading slash removed before it is
            /// appended to the endpoint. An error body becomes a failed result carrying "code -
            /// message".
            /// </summary>
            private static async Task<Hydra.Result> GetSubscriptionComputeQuotaStateFromRestAsync(string id, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                try
                {
                    var httpRequest = new HttpRequestMessage(HttpMethod.Get, new System.Uri(Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint + id.TrimStart('/') + @"?api-version=2021-03-15-preview"));
                    var result = await GetStringFromResourceAsync<SubscriptionUsage>(httpRequest, auth, logger, null, correlation)!;
                    var error = Tools.JsonTryDeserialize<ErrorResponse>(result!);
                    if (error?.error != null)
                    {
                        throw new Exception(error.error.Code + " - " + error.error.Message);
                    }

                    var resultObject = Tools.JsonTryDeserialize<QuotaRequestResponse>(result!);
                    return new Hydra.Result(true, null!, resultObject);
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, ex, "Cannot get the current quota");
                    return new Hydra.Result(false, ex.Message);
                }
            }



            /// <summary>
            /// Lists compute usage counters, each with a name, current value and limit, for one
            /// location. GetListFromResourceAsync answers failures with an empty list, so null
            /// comes back only if building or sending the request throws past it.
            /// </summary>
            public static async Task<List<SubscriptionUsage>?> GetSubscriptionComputeUsageAsync(string subscriptionId, string location, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                List<SubscriptionUsage>? usageList = null;
                try
                {
                    var httpRequest = new HttpRequestMessage(HttpMethod.Get, new System.Uri($"{Tools.Az.GetAzureEnvironmentFromName(auth.ResEndpoints!).ResourceManagerEndpoint}subscriptions/{subscriptionId}/providers/Microsoft.Compute/locations/{location}/usages?api-version=2022-03-01"));
                    usageList = await GetListFromResourceAsync<SubscriptionUsage>(httpRequest, auth, logger, correlation);
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, ex, "Cannot get the current quota from subscription");
                }

                return usageList;
            }


            /// <summary>
            /// Works out how many hosts of a VM size can be rolled out now and files quota
            /// increases for the missing cores. Family cores and total cores are both checked,
            /// using low-priority cores when spot is set. Progress is logged to an action record.
            /// It returns the number of hosts that fit now and "familyRequestId;coreRequestId", or
            /// an empty string when nothing was requested. Failures give -1 and null.
            /// </summary>
            public static async Task<(int, string)> RequestQuotIdForRolloutAsync(int countOfHosts, string subscriptionId, string location, string vmSize, bool spot, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                Entities.Action action = new Entities.Action
                {
                    CorrelationParentId = correlation?.ParentId ?? Guid.Empty,
                    CreatedFrom = "System",
                    ResourceType = ResourceType.VmQuota,
                    Type = ActionType.AzResourceAutomationAzVmQuota,
                    Scene = auth.Id,
                    Result = "Validate the amount of available cores (quota settings)",
                    State = ActionState.Running
                };

                string result;
                try
                {
                    result = "";

                    //Get VM details
                    var sku = await GetVmSizeInfoAsync(vmSize, subscriptionId, location, auth, logger, correlation);
                    if (sku == null)
                    {
                        result = "Cannot get SKU information about " + vmSize;
                        logger.LogError(result, correlation, "RequestQuotIdForRolloutAsync");
                        action.Result += "\n" + result;
                        action.State = ActionState.Failed;
                        action.FinishedUtc = DateTime.UtcNow;
                        await Repository.ActionSetOrUpdateAsync(action);
                        return (-1, null!);
                    }

                    //List quota for subscription
                    var quotas = await GetSubscriptionComputeUsageAsync(subscriptionId, location, auth, logger, correlation);
                    if (quotas == null)
                    {
                        result = "Cannot get current quotas from " + subscriptionId + " in " + location;
                        logger.LogError(result, correlation, "RequestQuotIdForRolloutAsync");
                        action.Result += "\n" + result;
                        action.State = ActionState.Failed;
                        action.FinishedUtc = DateTime.UtcNow;
                        await Repository.ActionSetOrUpdateAsync(action);
                        return (-1, null!);
                    }

                    action.ResourceName = sku.Family + " in " + location;
                    action.ResourceId = @"Quota\VM\" + sku.Family + @"\" + location;
                    // The family counter is the usage entry whose name equals the SKU family. The
                    // total counter is "cores", or "lowPriorityCores" for spot VMs.
                    var quotaFamily = quotas.FirstOrDefault(n => string.Equals(n.Name?.Value, sku.Family, StringComparison.CurrentCultureIgnoreCase));
                    var quotaCore = quotas.FirstOrDefault(n => string.Equals(n.Name?.Value, (spot ? "lowPriorityCores" : "cores"), StringComparison.CurrentCultureIgnoreCase));
                    if (quotaFamily == null || quotaCore == null)
                    {
                        result = $"Didn't found quota for type family:{quotaFamily == null}/core:{quotaCore == null}";
                        logger.LogError(result, correlation, "RequestQuotIdForRolloutAsync");
                        action.Result += "\n" + result;
                        action.State = ActionState.Failed;
                        action.FinishedUtc = DateTime.UtcNow;
                        await Repository.ActionSetOrUpdateAsync(action);
                        return (-1, null!);
                    }

                    var quotaFamilyCoresAvailable = quotaFamily.Limit - quotaFamily.CurrentValue;
                    if (spot)
                    {
                        // For spot VMs the family availability is set to exactly the cores needed.
                        // The family shortfall is then 0 and no family request is filed.
                        quotaFamilyCoresAvailable = countOfHosts * sku.Cores; //We do not have hassels with the family cores of a VM
                    }
                    var quotaCoreCoresAvailable = quotaCore.Limit - quotaCore.CurrentValue;
                    // Hosts that fit in the free cores, truncated. For example, 10 free cores with
                    // 4-core VMs gives 2. A negative free count (usage above the limit) gives 0.
                    var quotaFamilyHostAvailable = Math.Max(quotaFamilyCoresAvailable / sku.Cores, 0);
                    // Cores still needed beyond the free family cores, never below 0. For example,
                    // 5 hosts of 4 cores need 20. With a limit of 100 and 90 used, 10 are free, so
                    // 2 hosts fit and 10 cores are missing.
                    int quotaFamilyCoresAreMissing = Math.Max(((countOfHosts * sku.Cores) - quotaFamilyCoresAvailable), 0);
                    var quotaCoreHostAvailable = Math.Max(quotaCoreCoresAvailable / sku.Cores, 0);
                    int quotaCoreCoresAreMissing = Math.Max(((countOfHosts * sku.Cores) - quotaCoreCoresAvailable), 0);
                    // Hosts that fit under both counters at once. With 2 hosts by family and 12 by
                    // total cores, 2 can roll out now.
                    int directRollout = Math.Min(quotaFamilyHostAvailable, quotaCoreHostAvailable);
                    var requestIdFamily = "";
                    var requestIdCore = "";
                    bool requestFailed = false;
                    if (quotaFamilyCoresAreMissing > 0)
                    {
                        result = $"Requesting additional {quotaFamilyCoresAreMissing} cores for {sku.Family}";
                        logger.LogInformation(result, correlation, "RequestQuotIdForRolloutAsync");
                        action.Result += "\n" + result;
                        await Repository.ActionSetOrUpdateAsync(action);
                        // The new limit is absolute: current limit plus missing cores plus the
                        // configured extra. For example, limit 100, 10 missing and an extra of 20
                        // request 130. The action id links the request to this action for later
                        // settling.
                        var resp = await SetSubscriptionComputeQuotaAsync(subscriptionId, location, sku.Family, quotaFamily.Limit + quotaFamilyCoresAreMissing + Config.GlobalConfig.RolloutSetQuotaAddCores, action.Id, auth, logger, correlation);
                        if (resp.Success)
                        {
                            var resultObject = resp.ResultObj as QuotaRequestResponse;
                            requestIdFamily = resultObject.Id;
                        }
                        else
                        {
                            // A failed family request does not stop the core request. The action
                            // is marked failed, but the method still returns the direct rollout
                            // count.
                            requestFailed = true;
                            result = "Failed: " + resp.Message;
                            logger.LogError(result, correlation, "RequestQuotIdForRolloutAsync");
                            action.Result += "\n" + result;
                            action.State = ActionState.Failed;
                            action.FinishedUtc = DateTime.UtcNow;
                            await Repository.ActionSetOrUpdateAsync(action);
                        }
                    }

                    if (quotaCoreCoresAreMissing > 0)
                    {
                        result = $"Requesting additional {quotaCoreCoresAreMissing} cores for general compute cores";
                        logger.LogInformation(result, correlation, "RequestQuotIdForRolloutAsync");
                        action.Result += "\n" + result;
                        await Repository.ActionSetOrUpdateAsync(action);
                        var resp = await SetSubscriptionComputeQuotaAsync(subscriptionId, location, spot ? "lowPriorityCores" : "cores", quotaCore.Limit + quotaCoreCoresAreMissing + Config.GlobalConfig.RolloutSetQuotaAddCores, action.Id, auth, logger, correlation);
                        if (resp.Success)
                        {
                            var resultObject = resp.ResultObj as QuotaRequestResponse;
                            requestIdCore = resultObject!.Id;
                        }
                        else
                        {
                            requestFailed = true;
                            result = "Failed: " + resp.Message;
                            logger.LogError(result, correlation, "RequestQuotIdForRolloutAsync");
                            action.Result += "\n" + result;
                            action.State = ActionState.Failed;
                            action.FinishedUtc = DateTime.UtcNow;
                            await Repository.ActionSetOrUpdateAsync(action);
                        }
                    }

                    // This message is replaced by the waiting message below when increases were
                    // filed and none failed.
                    result = $"Up to {directRollout} VMs can be rolled out directly.";
                    if (!requestFailed)
                    {
                        action.State = ActionState.Completed;
                    }

                    if (!requestFailed && (quotaFamilyCoresAreMissing + quotaCoreCoresAreMissing) > 0)
                    {
                        result = $"{directRollout} VMs can be rolled out directly, other VMs have to wait for quota. We have {Math.Max(quotaFamilyCoresAreMissing, quotaCoreCoresAreMissing)} cores we are waiting for.";
                    }

                    logger.LogInformation(result, correlation, "RequestQuotIdForRolloutAsync");
                    action.Result += "\n" + result;
                    action.FinishedUtc = DateTime.UtcNow;
                    await Repository.ActionSetOrUpdateAsync(action);
                    // Either id may be empty. For example, only a core request gives ";<coreId>".
                    // The string overload below parses exactly this format.
                    var returnRequestString = requestIdFamily + ";" + requestIdCore;
                    if (string.IsNullOrEmpty(requestIdFamily) && string.IsNullOrEmpty(requestIdCore))
                    {
                        returnRequestString = "";
                    }
                    return (directRollout, returnRequestString);
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Error, ex, "Cannot request quota: " + ex.Message);
                    action.Result += $"\nCannot request quota: {ex.Message}";
                    action.State = ActionState.Failed;
                    await Repository.ActionSetOrUpdateAsync(action);
                }


                // Reached only through the exception path, with the action saved as failed.
                return (-1, null!);
            }

            /// <summary>
            /// Checks the "familyId;coreId" string from the rollout overload. It returns false
            /// while either request is still in progress and true otherwise. Each state query may
            /// settle the action record and forget the request. An empty string or ";" is ready at
            /// once. Any exception, for example an input without ";", is logged and counts as
            /// ready.
            /// </summary>
            public static async Task<bool> RequestQuotIdForRolloutAsync(string resourceIds, AuthenticationEngine.AuthenticationScene auth, ILogger logger, Correlation? correlation = null)
            {
                try
                {
                    if (string.IsNullOrEmpty(resourceIds) || string.Equals(resourceIds, ";"))
                    {
                        return true;
                    }

                    var ids = resourceIds.Split(";");
                    var requestIdFamily = ids[0];
                    var requestIdCore = ids[1];
                    var familyReady = true;
                    var coreReady = true;
                    if (!string.IsNullOrEmpty(requestIdFamily))
                    {
                        if (await GetSubscriptionComputeQuotaStateAsync(requestIdFamily, auth, logger, correlation) == QuotaState.InProgress)
                        {
                            familyReady = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(requestIdCore))
                    {
                        if (await GetSubscriptionComputeQuotaStateAsync(requestIdCore, auth, logger, correlation) == QuotaState.InProgress)
                        {
                            coreReady = false;
                        }
                    }

                    return familyReady && coreReady;
                }
                catch (Exception ex)
                {
                    logger.Log(LogLevel.Warning, ex, "Cannot get the quota state");
                }

                return true;
            }


            #endregion
        }

        #endregion

        /// <summary>
        /// Builds the Shared Key Authorization header for Azure Storage. The canonical string to
        /// sign is made from the request, HMAC-SHA256 is computed with the base64-decoded account
        /// key, and the header is "SharedKey account:signature".
        /// </summary>
        private static class AzureStorageAuthenticationHelper
        {
            internal static AuthenticationHeaderValue GetAuthorizationHeader(
                string storageAccountName,
                string storageAccountKey,
                DateTime now,
                HttpRequestMessage httpRequestMessage,
                string ifMatch = "",
                string md5 = "")
            {
                // This is the raw representation of the message signature.
                HttpMethod method = httpRequestMessage.Method;

                // Field order is verb, Content-Encoding, Content-Language, Content-Length,
                // Content-MD5, Content-Type, Date, If-Modified-Since, If-Match, If-None-Match,
                // If-Unmodified-Since, Range, then the canonical headers and resource. Date stays
                // empty because x-ms-date carries the time. Content-Length is empty for GET, HEAD
                // and PUT.
                string stringToSign = string.Format("{0}\n\n\n{1}\n{5}\n\n\n\n{2}\n\n\n\n{3}{4}",
                    method.ToString(),
                    (method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Put) ? String.Empty : httpRequestMessage.Content.Headers.ContentLength.ToString(),
                    ifMatch,
                    GetCanonicalizedHeaders(httpRequestMessage),
                    GetCanonicalizedResource(httpRequestMessage.RequestUri, storageAccountName),
                    md5);

                // Now turn it into a byte array.
                byte[] signatureBytes = Encoding.UTF8.GetBytes(stringToSign);

                // Create the HMACSHA256 version of the storage key.
                HMACSHA256 sha256 = new HMACSHA256(Convert.FromBase64String(storageAccountKey));

                // Compute the hash of the SignatureBytes and convert it to a base64 string.
                string signature = Convert.ToBase64String(sha256.ComputeHash(signatureBytes));

                // This is the actual header that will be added to the list of request headers.
                AuthenticationHeaderValue authHV = new AuthenticationHeaderValue("SharedKey", storageAccountName + ":" + signature);

                // The header only matches the request as it stands now. Any x-ms- header or query
                // change made afterwards would invalidate the signature.
                return authHV;
            }

            /// <summary>
            /// Builds one line per x-ms- header, sorted by name, as "name:value" with multiple
            /// values joined by commas and each line ending in a newline. For example, with
            /// x-ms-date and x-ms-version set, the result is
            /// "x-ms-date:&lt;date&gt;\nx-ms-version:&lt;version&gt;\n". Header names keep the case
            /// they were added with.
            /// </summary>
            private static string GetCanonicalizedHeaders(HttpRequestMessage httpRequestMessage)
            {
                var headers = from kvp in httpRequestMessage.Headers
                              where kvp.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase)
                              orderby kvp.Key
                              select new { Key = kvp.Key, Value = kvp.Value };

                StringBuilder sb = new StringBuilder();

                foreach (var kvp in headers)
                {
                    StringBuilder headerBuilder = new StringBuilder(kvp.Key);
                    char separator = ':';

                    // Get the value for each header, strip out \r\n if found, then append it with the key.
                    foreach (string headerValues in kvp.Value)
                    {
                        // Leading whitespace and embedded CRLF are removed so the signed value
                        // matches what the service canonicalizes.
                        string trimmedValue = headerValues.TrimStart().Replace("\r\n", String.Empty);
                        headerBuilder.Append(separator).Append(trimmedValue);

                        // Set this to a comma.
                        separator = ',';
                    }

                    sb.Append(headerBuilder.ToString()).Append("\n");
                }

                return sb.ToString();
            }

            /// <summary>
            /// Builds "/account" plus the absolute path, then one "\nkey:value" line per query
            /// parameter sorted by key. For example, account "acct" and
            /// ".../share1?comp=listhandles&amp;marker=" give
            /// "/acct/share1\ncomp:listhandles\nmarker:". Query values are decoded by
            /// ParseQueryString before they are appended.
            /// </summary>
            private static string GetCanonicalizedResource(Uri address, string storageAccountName)
            {
                StringBuilder sb = new StringBuilder("/").Append(storageAccountName).Append(address.AbsolutePath);

                // Address.Query is the resource, such as "?comp=list".
                // This ends up with a NameValueCollection with 1 entry having key=comp, value=list.
                // It will have more entries if you have more query parameters.
                System.Collections.Specialized.NameValueCollection values = System.Web.HttpUtility.ParseQueryString(address.Query);

                foreach (var item in from string k in values.AllKeys
                                     orderby k
                                     select new { key = k, value = values[k] })
                {
                    sb.Append('\n').Append(item.key).Append(':').Append(item.value);
                }

                return sb.ToString();
            }
        }



        #region Shares Helper

        /// <summary>
        /// XML shape of a share listing. The constructor creates an empty share list so callers can
        /// add to it without null checks.
        /// </summary>
        [XmlRoot(ElementName = "EnumerationResults")]
        public class AzureFilesShares
        {
            public AzureFilesShares()
            {
                this.Shares = new SharesObj();
                this.Shares.Share = new List<Share>();
            }
            [XmlElement(ElementName = "Shares")]
            public SharesObj Shares { get; set; }
            /// <summary>
            /// Continuation token for the next page. It is empty or absent on the last page.
            /// </summary>
            [XmlElement(ElementName = "NextMarker")]
            public string NextMarker { get; set; } = null!;
            [XmlAttribute(AttributeName = "ServiceEndpoint")]
            public string ServiceEndpoint { get; set; } = null!;

            [XmlRoot(ElementName = "Properties")]
            public class Properties
            {
                [XmlElement(ElementName = "Last-Modified")]
                public string LastModified { get; set; } = null!;
                [XmlElement(ElementName = "Etag")]
                public string Etag { get; set; } = null!;
                [XmlElement(ElementName = "Quota")]
                public string Quota { get; set; } = null!;
                [XmlElement(ElementName = "DefaultEncryptionScope")]
                public string DefaultEncryptionScope { get; set; } = null!;
                [XmlElement(ElementName = "DenyEncryptionScopeOverride")]
                public string DenyEncryptionScopeOverride { get; set; } = null!;
            }

            [XmlRoot(ElementName = "Share")]
            public class Share
            {
                [XmlElement(ElementName = "Name")]
                public string Name { get; set; } = null!;
                [XmlElement(ElementName = "Properties")]
                public Properties Properties { get; set; } = null!;
            }

            [XmlRoot(ElementName = "Shares")]
            public class SharesObj
            {
                [XmlElement(ElementName = "Share")]
                public List<Share> Share { get; set; }
            }
        }
        #endregion

        #region File Handle Helper

        /// <summary>
        /// One open handle from a listhandles response. HandleId is sent back in x-ms-handle-id to
        /// close it, and Path is relative to the share root and used to build the close URI.
        /// </summary>
        [XmlRoot(ElementName = "Handle")]
        public class AzureStorageFileHandle
        {
            [XmlElement(ElementName = "HandleId")]
            public string HandleId { get; set; } = null!;
            [XmlElement(ElementName = "Path")]
            public string Path { get; set; } = null!;
            [XmlElement(ElementName = "FileId")]
            public string FileId { get; set; } = null!;
            [XmlElement(ElementName = "ParentId")]
            public string ParentId { get; set; } = null!;
            [XmlElement(ElementName = "SessionId")]
            public string SessionId { get; set; } = null!;
            [XmlElement(ElementName = "ClientIp")]
            public string ClientIp { get; set; } = null!;
            [XmlElement(ElementName = "OpenTime")]
            public string OpenTime { get; set; } = null!;
        }

        /// <summary>
        /// XML shape of a listhandles page. It also serves as the accumulator across pages in
        /// FileSharesOpenFilesAsync, which relies on the constructor creating the handle list.
        /// </summary>
        [XmlRoot(ElementName = "EnumerationResults")]
        public class AzureFilesHandler
        {
            public AzureFilesHandler()
            {
                this.Entries = new EntriesObj();
                this.Entries.Handle = new List<AzureStorageFileHandle>();
            }

            [XmlElement(ElementName = "MaxResults")]
            public string MaxResults { get; set; } = null!;
            [XmlElement(ElementName = "Entries")]
            public EntriesObj Entries { get; set; } = null!;
            /// <summary>
            /// Continuation token for the next page of handles. FileSharesOpenFilesAsync keeps
            /// paging while it is non-empty.
            /// </summary>
            [XmlElement(ElementName = "NextMarker")]
            public string NextMarker { get; set; } = null!;

            [XmlRoot(ElementName = "Entries")]
            public class EntriesObj
            {
                /// <summary>
                /// Each Handle child of Entries becomes one list item, because the element
                /// attribute sits on the list without a wrapper.
                /// </summary>
                [XmlElement(ElementName = "Handle")]
                public List<AzureStorageFileHandle>? Handle { get; set; }
            }
        }

        #endregion

    }
}
