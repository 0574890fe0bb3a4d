/*
 * Manages authentication for a set of tenant configurations (scenes), handing out Azure
 * credentials, bearer tokens, Graph clients and ARM clients for each of them, and holds the
 * symmetric crypto key that protects stored secrets. Initialize must set the logger, mapper and
 * configuration before use. SceneLoadAsync then maps stored scenes into AuthenticationScene
 * objects, and each of those decrypts its secrets into memory, loading a certificate from Key
 * Vault when a secret is an https URL. Each scene rotates round robin over up to five resource
 * applications and caches one credential and ARM client per slot until ResetAccessTokens clears
 * them. The static key and its list of older versions are shared by all scenes.
 * EstablishNewCryptoKey rotates the key in Key Vault, re-encrypts stored secrets and leaves a flag
 * file that makes a portal process reload its keys.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Azure;
using Azure.Core;
using Azure.Core.Diagnostics;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Resources.Models;
using Azure.Security.KeyVault.Secrets;
using HydraShared.Classes;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TableQuery = Microsoft.WindowsAzure.Storage.Table.TableQuery;

namespace HydraShared;

/// <summary>
/// All members are static, so the key material, certificate cache, partner ids and scene list are
/// shared by every caller and every AuthenticationScene in the process.
/// </summary>
public static class AuthenticationEngine
{
    private static ILogger? _logger;
    private static AutoMapper.Mapper? _mapper;
    private static IConfiguration? _config;
    /// <summary>
    /// Older key values passed next to the current key to Tools.CryptoAes.DecryptString.
    /// SetCryptoKey resets the list to only the given key. SetAllCryptoKeys replaces it with the
    /// other usable Key Vault versions, newest first and without the current one.
    /// EstablishNewCryptoKey inserts the replaced key at position 0.
    /// </summary>
    private static List<string> _cryptoKeys = new();
    /// <summary>
    /// Current crypto key, used for every encryption in this class; it is null until SetCryptoKey
    /// or SetAllCryptoKeys has run.
    /// </summary>
    private static string? _cryptoKey;
    /// <summary>
    /// Scene ids, as strings, that have already run SetAzurePartnerAdminLink in this process.
    /// DecryptSecretsAsync adds to it. SetAssignmentId swaps in an empty list when the partner ids
    /// change, so every scene runs the link once more.
    /// </summary>
    private static List<string> _onceOnRuntimeLastAadTenantList = new();
    /// <summary>
    /// Certificates read from Key Vault, keyed by the URL as normalized in GetCertificateAsync.
    /// Entries are never removed here, so a changed certificate behind the same URL is only seen
    /// after the process restarts.
    /// </summary>
    private static Dictionary<string, X509Certificate2> _certificates = new();
    /// <summary>
    /// Plain websocket key, filled once by GetWebSocketKeyAsync and then returned without reading
    /// the store again.
    /// </summary>
    private static string? _webSocketKey;
    /// <summary>
    /// Old and new partner ids. Both start with the same placeholder, so SetAzurePartnerAdminLink
    /// returns at once until SetAssignmentId gives them different values. A new id of "-" asks for
    /// the link to be removed.
    /// </summary>
    private static string _idOld = "_";
    private static string _idNew = "_";
    private static DateTime _lastCryptoKeyRefresh = DateTime.MinValue;
    /// <summary>
    /// Scenes currently loaded. SceneLoadAsync inserts, replaces and removes entries by Id, and the
    /// lookups at the end of the class scan the list in order.
    /// </summary>
    public static List<AuthenticationScene> AuthenticationScenes = new();

    #region Class AuthenticationScene


    
    /// <summary>
    /// One tenant configuration with its decrypted secrets and cached clients. Service principal
    /// logins work only after DecryptSecretsAsync has filled the per-slot arrays and the two
    /// application counts, which are zero before that.
    /// </summary>
    public class AuthenticationScene : Scene
    {
        #region Variables 
        
            /// <summary>
            /// Application ids for up to five resource applications. Slot 0 holds ResApplicationId,
            /// slot 1 ResApplication2Id and so on. The secret, certificate, credential and client
            /// arrays and the round-robin counters all use the same index.
            /// </summary>
            private Guid[] _resApplicationIds = {
                Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty
            };
            private string?[] _resApplicationSecrets = new string?[5];
            /// <summary>
            /// Certificate per slot, set when the matching decrypted secret is an https URL and
            /// null otherwise. A non-null entry makes the credential methods use certificate login
            /// for that slot instead of the secret.
            /// </summary>
            private X509Certificate2[] _resApplicationCertificates = new X509Certificate2[5];
            private string? _aadApplicationSecret;
            private X509Certificate2? _aadApplicationCertificate;

            private ArmClient? _armClientAad = null;
            private Azure.Identity.ClientSecretCredential?[] _ResClientCreds = new Azure.Identity.ClientSecretCredential?[5];
            private Azure.Identity.ClientCertificateCredential?[] _ResClientCertCreds = new Azure.Identity.ClientCertificateCredential?[5];
            /// <summary>
            /// Credential and ARM client caches per slot. A slot is built on first use and reused
            /// until ResetAccessTokens puts fresh empty arrays in place.
            /// </summary>
            private ArmClient?[] _armClients = new ArmClient?[5];
            private Azure.Identity.ClientSecretCredential? _AadClientCreds = null;
            private Azure.Identity.ClientCertificateCredential? _AadClientCertCreds = null;
            
            /// <summary>
            /// Set by SceneLoadAsync for managed identity scenes. Then tokens and clients come from
            /// DefaultAzureCredential, the service principal secrets are not decrypted, and the
            /// credential methods return empty tuples.
            /// </summary>
            public bool UseMsi = false;
            private GraphServiceClient? _graphServiceClient;
            /// <summary>
            /// Decides whether GetGraphClientAsync rebuilds the client. Every successful build
            /// stores DateTime.MaxValue, so a built client is reused until ResetAccessTokens sets
            /// this back to DateTime.MinValue.
            /// </summary>
            private DateTime _graphServiceClientValidTo = DateTime.MinValue;
            /// <summary>
            /// Group members cached by group object id and shared by concurrent GetGroupMembers
            /// calls.
            /// </summary>
            private ConcurrentDictionary<Guid, GroupMembers> _groupsAndMembers = new();
            
            /// <summary>
            /// Proxy agent secret and ASE value, read from the configured Key Vault in
            /// DecryptSecretsAsync. When that read fails on a new instance they stay null, and
            /// IsHydraProxyAgentSecretValid then rejects every secret.
            /// </summary>
            private string? _proxySecret;
            private string? _proxyAse;

            /// <summary>
            /// Number of resource slots the round robin uses: the filled slots before the first
            /// empty id, but at least 1, as worked out in DecryptSecretsAsync. It stays 0 for
            /// managed identity scenes.
            /// </summary>
            private int _resApplicationCount = 0;
            /// <summary>
            /// Last slot returned by GetNextResourceIndex; starting at -1 makes the first call
            /// return slot 0.
            /// </summary>
            private int _resCredCounter = -1;

            /// <summary>
            /// Number of resource slots GetNextAadIndex passes through before it returns to the Aad
            /// application; DecryptSecretsAsync sets it to the resource count.
            /// </summary>
            private int _aadApplicationCount = 0;

            /// <summary>
            /// Last value returned by GetNextAadIndex: -1 means the Aad application, and 0 or
            /// higher means a resource slot.
            /// </summary>
            private int _aadCredCounter = -1;
            
            #endregion
        
        #region Classes

            /// <summary>
            /// Internal class for passing credentials
            /// </summary>
            private class ResCredentials
            {

                public Guid TenantId { get; set; }

                public Guid AppId { get; set; }

                public string? Secret { get; set; }
                /// <summary>
                /// When Certificate is set, callers build a certificate credential and ignore
                /// Secret. Endpoint is the endpoint name that Tools.Az maps to an authority host.
                /// </summary>
                public X509Certificate2? Certificate { get; set; }

                public string? Endpoint { get; set; }
            }

            /// <summary>
            /// Internal class to serialiaze Access token from login.microsoftonline.com
            /// </summary>
            public class AccessTokenRest
            {
                /// <summary>
                /// These JsonProperty attributes belong to Newtonsoft.Json, so the snake_case names
                /// only map when the response is read with JsonConvert; System.Text.Json ignores
                /// them.
                /// </summary>
                [JsonProperty("token_type")] public string? TokenType { get; set; }

                [JsonProperty("expires_in")] public long ExpiresIn { get; set; }

                [JsonProperty("ext_expires_in")] public long ExtExpiresIn { get; set; }

                [JsonProperty("expires_on")] public long ExpiresOn { get; set; }

                [JsonProperty("not_before")] public long NotBefore { get; set; }

                [JsonProperty("resource")] public Uri? Resource { get; set; }

                [JsonProperty("access_token")] public string? Token { get; set; }
            }

            /// <summary>
            /// Bearer token provider for the GraphClient
            /// </summary>
            public class TokenProvider : IAccessTokenProvider
            {
                /// <summary>
                /// Holds a ready bearer token. GetAuthorizationTokenAsync returns it for any URI
                /// without fetching or refreshing it, so the user of this provider must call
                /// SetToken again before the token expires. Before the first SetToken it returns an
                /// empty string.
                /// </summary>
                private string _token = "";
                public void SetToken(string newToken)
                {
                    _token = newToken;
                }

                public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
                {
                    return Task.FromResult(_token);
                }

                public AllowedHostsValidator AllowedHostsValidator { get; }
            }
            
            /// <summary>
            /// Internal class to hold groups
            /// </summary>
            private class GroupMembers
            {
                /// <summary>
                /// LastUpdate decides when the members are read again from Graph, and LastAccess
                /// decides when the entry is evicted; both start at construction time.
                /// </summary>
                public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
                public DateTime LastAccess { get; set; } = DateTime.UtcNow;
                public List<string> UserPrincipalNames = new();
            }
            
            #endregion

        #region Auth methods
        /// <summary>
        /// Plain ordinal string comparison. A scene whose proxy secret could not be read has null
        /// here and matches nothing.
        /// </summary>
        public bool IsHydraProxyAgentSecretValid(string secret)
            {
                if (_proxySecret is not null && _proxySecret.Equals(secret))
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Get the credentials of the resource app
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            private ResCredentials GetResCredentials(int index)
            {
                // The Aad application's credentials are built first so they can be returned as the
                // fallback below.
                ResCredentials aadCredentials = new()
                {
                    TenantId = AadTenantId,
                    Secret = _aadApplicationSecret,
                    AppId = AadApplicationId,
                    Certificate = _aadApplicationCertificate,
                    Endpoint = AadEndpoints
                };

                // With no resource tenant or resource application configured, the Aad application
                // stands in for every slot and index is ignored. This branch also overwrites
                // ResEndpoints with AadEndpoints, so ARM clients built later from ResEndpoints use
                // the Aad endpoint too.
                if (ResTenantId==Guid.Empty || ResApplicationId==Guid.Empty)
                {
                    // Use Aad for res credentials, if the value are not filled
                    ResEndpoints = AadEndpoints;
                    return aadCredentials;
                }
                
                  // Tenant and endpoint are shared by all slots; only the id, secret and
                  // certificate come from the slot. index must be 0 to 4, or the array access
                  // throws.
                  ResCredentials resCredentials = new()
                {
                    TenantId = ResTenantId,
                    Secret = _resApplicationSecrets[index],
                    AppId = _resApplicationIds[index],
                    Certificate = _resApplicationCertificates[index],
                    Endpoint = ResEndpoints
                };
                return resCredentials;
            }

            /// <summary>
            /// Get the credentials of the Aad app
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            private ResCredentials GetAadCredentials(int index)
            {
                // A negative index means the Aad application itself, as produced by
                // GetNextAadIndex. Any other index returns the resource slot, which
                // GetNextAadIndex only hands out when the Aad and resource tenants and endpoints
                // match.
                if (index < 0)
                {
                    ResCredentials aadCredentials = new()
                    {
                        TenantId = AadTenantId,
                        Secret = _aadApplicationSecret,
                        AppId = AadApplicationId,
                        Certificate = _aadApplicationCertificate,
                        Endpoint = AadEndpoints
                    };
                    return aadCredentials;
                }

                ResCredentials resCredentials = new()
                {
                    TenantId = ResTenantId,
                    Secret = _resApplicationSecrets[index],
                    AppId = _resApplicationIds[index],
                    Certificate = _resApplicationCertificates[index],
                    Endpoint = ResEndpoints
                };
                return resCredentials;
            }
            #endregion

        #region Graph

            public async Task<List<string>?> GetGroupMembers(Guid objectId, Correlation? correlation = null)
            {
                if (correlation == null)
                {
                    correlation = new Correlation();
                }
                // First, entries not read within Config.AuthEngineDeleteCachedGroupAfterMinutes
                // are dropped; then a fresh enough entry is served. Removing during the Where
                // enumeration is allowed because ConcurrentDictionary enumeration tolerates
                // concurrent changes. Any failure is logged and gives null, which callers must
                // tell apart from an empty member list.
                try
                {
                    // Remove cached groups that were not accessed recently
                    foreach (var cachedGroup in _groupsAndMembers.Where(n=>n.Value.LastAccess < DateTime.UtcNow.AddMinutes(-Config.AuthEngineDeleteCachedGroupAfterMinutes)))
                    {   
                      _groupsAndMembers.TryRemove(cachedGroup.Key, out _);
                    }
                    
                    if (_groupsAndMembers.TryGetValue(objectId, out GroupMembers? group))
                    {
                        // Example: with a 30 minute cache setting, an entry updated 20 minutes ago
                        // is served from memory and its LastAccess is refreshed. An entry updated
                        // 40 minutes ago falls through and is read again from Graph.
                        if (group.LastUpdate > DateTime.UtcNow.AddMinutes(-Config.AuthEngineGroupsCacheInMinutes))
                        {
                            group.LastAccess = DateTime.UtcNow;
                            return group.UserPrincipalNames;
                        }
                    }

                    var graphClient = await GetGraphClientAsync();
                    List<string> users = new();
                    // Members.GraphUser limits the members to users, so nested groups, devices and
                    // service principals are not listed. Only the two selected properties are
                    // requested.
                    var groupMembers = await graphClient.Groups[objectId.ToString()].Members.GraphUser.GetAsync(requestConfiguration =>
                    {
                        requestConfiguration.QueryParameters.Select = new string[] { "otherMails", "userPrincipalName" };
                    });
                    // The page iterator follows the next-page links for as long as the callback
                    // returns true, so every page of members flows into users.
                    var pageIterator = PageIterator<User, UserCollectionResponse>
                        .CreatePageIterator(
                            graphClient,
                            groupMembers!,
                            userMember => 
                            {
                                // Each member adds exactly one entry: the user principal name,
                                // else the first other mail address, else the literal "unknown".
                                // The list length therefore equals the number of user members.
                                users.Add(userMember?.UserPrincipalName ?? userMember?.OtherMails?.FirstOrDefault()??"unknown");
                                return true;
                            }
                            );
                    
                    await pageIterator!.IterateAsync();
                    
                    GroupMembers members = new()
                    {
                        UserPrincipalNames = users
                    };
                    
                    // TryUpdate replaces the entry only if it still holds the stale instance read
                    // above. If another call has refreshed it in the meantime, this result is not
                    // cached but is still returned.
                    if (group is not null)
                    {
                        _groupsAndMembers.TryUpdate(objectId, members, group);
                    }
                    else
                    {
                        _groupsAndMembers.TryAdd(objectId, members);
                    }
                    
                    return users;
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, $"Cannot read users from group: {e.Message}", correlation, "GetGroupMembers");
                }
                return null;
            }

            #endregion
        
        /// <summary>
        /// Reset all access tokens
        /// </summary>
        public void ResetAccessTokens()
        {
            // Dropping the cached clients and credentials makes the next call of each getter build
            // new ones from the current secrets and certificates, for example after
            // DecryptSecretsAsync has loaded changed values.
            _graphServiceClient = null;
            _graphServiceClientValidTo = DateTime.MinValue;
            _AadClientCreds = null;
            _AadClientCertCreds = null;
            _ResClientCreds = new Azure.Identity.ClientSecretCredential?[5];
            _ResClientCertCreds = new Azure.Identity.ClientCertificateCredential?[5];
            _armClientAad = null;
            _armClients = new ArmClient?[5];

        }

        #region Rest & Graph tokens
        /// <summary>
        /// Adds a bearer token for the request's host, using the next resource slot, so successive
        /// calls spread across the resource applications.
        /// </summary>
        public async Task GetResourceAuthenticationAsync(HttpRequestMessage httpRequest, Correlation? correlation = null)
            {
                // Runs even with a managed identity, where it returns two nulls; it still advances
                // the round-robin counter.
                var credentials = await GetAzResCredentials(GetNextResourceIndex(), correlation);
                var creds = credentials.Item1;
                var certCreds = credentials.Item2;

                // The scope is the request's host followed by /.default, so one method serves
                // every API host. A request to the management host gets a token for the management
                // audience.
                TokenRequestContext tokenRequestContext = new(
                    scopes: new[] { "https://" + httpRequest.RequestUri!.Authority + "/.default" });
                AccessToken accessToken;
                
                if (UseMsi)
                {
                  DefaultAzureCredential msiCreds = new(false);
                  accessToken = await msiCreds.GetTokenAsync(tokenRequestContext);  
                }
                else
                {
                  // A certificate credential takes precedence over a secret credential.
                  accessToken = certCreds == null ? await creds!.GetTokenAsync(tokenRequestContext) : await certCreds.GetTokenAsync(tokenRequestContext);
                }
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Token);
            }
        
        /// <summary>
            /// Set the authentication header for HttpRequestMessage for Entra ID API
            /// </summary>
            /// <param name="httpRequest">Http request that schould be enhanced</param>
            public async Task GetRestAuthenticationAsync(HttpRequestMessage httpRequest, Correlation? correlation = null)
            {
                // Same steps as GetResourceAuthenticationAsync, but the slot comes from
                // GetNextAadIndex. The token is therefore issued to the Aad application, or in
                // turn to a resource application when those are shared with it.
                var credentials = await GetAzAadCredentials(GetNextAadIndex(), correlation);
                var creds = credentials.Item1;
                var certCreds = credentials.Item2;

                TokenRequestContext tokenRequestContext = new(
                    scopes: new[] { "https://" + httpRequest.RequestUri!.Authority + "/.default" });
                AccessToken accessToken;
                
                if (UseMsi)
                {
                  DefaultAzureCredential msiCreds = new(false);
                  accessToken = await msiCreds.GetTokenAsync(tokenRequestContext);  
                }
                else
                {
                  accessToken = certCreds == null ? await creds!.GetTokenAsync(tokenRequestContext) : await certCreds.GetTokenAsync(tokenRequestContext);
                }
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Token);
            }

            /// <summary>
            /// Create the GraphClient with a service principal from the project Settings/Scene settings
            /// </summary>
            /// <returns></returns>
            public async Task<GraphServiceClient?> GetGraphClientAsync(Correlation? correlation = null)
            {
                // Rebuilt only when no client exists or the stored expiry is within ten minutes.
                // Every build stores DateTime.MaxValue, so in effect this happens on first use and
                // after ResetAccessTokens.
                if (_graphServiceClient == null || _graphServiceClientValidTo < DateTime.UtcNow.AddMinutes(10))
                {
                    try
                    {
                        // The config
                        int idx = GetNextAadIndex();
                        // Tenant and endpoints always come from the Aad side. GetNextAadIndex only
                        // returns a slot when the Aad and resource tenants and endpoints are
                        // equal, so pairing the Aad tenant with a resource app id stays
                        // consistent.
                        Guid tenant = AadTenantId;
                        Guid app = AadApplicationId;
                        string? secret = _aadApplicationSecret;
                        X509Certificate2? certificate = _aadApplicationCertificate;
                        string graphEndpoint = AadEndpoints!;
                        string endpoint = AadEndpoints!;
                        
                        // Use resource login
                        if (idx > -1)
                        {
                            app = _resApplicationIds[idx];
                            secret = _resApplicationSecrets[idx];
                            certificate = _resApplicationCertificates[idx];
                        }

                        // The authority host and the Graph scope are both derived from the same
                        // Aad endpoint name.
                        Uri authorityHost = Tools.Az.GetAzureAuthorityHostUriFromName(endpoint);
                        string scope = Tools.Az.GetGraphEndpointFromName(graphEndpoint);
                        ClientSecretCredential? creds = default!;
                        ClientCertificateCredential? certCreds = default!;

                        // With a managed identity the scope is passed explicitly; the service
                        // principal branches below rely on the GraphServiceClient default scopes
                        // instead.
                        if (UseMsi)
                        {
                            DefaultAzureCredential msiCreds = new(false);
                            _graphServiceClient = new GraphServiceClient(msiCreds, new[] { scope });
                            _graphServiceClientValidTo = DateTime.MaxValue;
                            return _graphServiceClient;
                        }
                        // DecryptSecretsAsync turned an https secret into a certificate, so a
                        // non-null certificate means certificate login and the secret string is
                        // not used.
                        if (certificate is null)
                        {
                            creds = new ClientSecretCredential(
                                tenant.ToString(), app.ToString(), secret,
                                new ClientSecretCredentialOptions() { AuthorityHost = authorityHost });
                        }
                        else
                        {
                           certCreds = new ClientCertificateCredential(
                               tenant.ToString(), app.ToString(), certificate,
                                new ClientCertificateCredentialOptions() { AuthorityHost = authorityHost });
                        }

                       
                        _logger?.LogDebug(
                            $"Getting a new access token for the Graph API. Old token expired on {_graphServiceClientValidTo:o}",
                            this, correlation);
                        if (certCreds != null)
                        {
                            _graphServiceClient = new GraphServiceClient(certCreds);
                            _graphServiceClientValidTo = DateTime.MaxValue;
                            return _graphServiceClient;
                        }

                        _graphServiceClient = new GraphServiceClient(creds);
                        _graphServiceClientValidTo = DateTime.MaxValue;
                    }
                    catch (Exception e)
                    {
                        _logger?.LogError(e, "Can not connect to Graph API with service principal", this, correlation);
                        return null;
                    }
                }

                return _graphServiceClient;
            }

        #endregion
        
        #region Azure credentials

            /// <summary>
            /// Returns the credentials for the Azure login with service principals 
            /// </summary>
            /// <returns></returns>
            public async Task<Tuple<ClientSecretCredential?, ClientCertificateCredential?>> GetAzResCredentials(int idx, Correlation? correlation = null)
            {
                // Not needed, when ManagedServiceIdentity is used
                if (UseMsi)
                {
                    // Two nulls tell callers to use DefaultAzureCredential instead; nothing is
                    // cached for the slot.
                    return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(null, null);
                }

                // return cached endpoint if available
                if (_ResClientCreds[idx] != null || _ResClientCertCreds[idx] != null)
                {
                    // The cache is filled only when both entries of the slot are null, and only
                    // the credential kind that fits the slot is created, so the cached pair is
                    // returned unchanged.
                    return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(_ResClientCreds[idx],
                        _ResClientCertCreds[idx]);
                }

                if (correlation == null)
                {
                    correlation = new Correlation();
                }

                #region get credentials

                // GetResCredentials may return the Aad application's values when no resource
                // tenant or app is set. The credential built from them is still cached under this
                // slot index.
                ResCredentials credentials = GetResCredentials(idx);
                
                // Tools.Az maps the endpoint name to the sign-in authority host; every credential
                // in this class is built with the same mapping.
                Uri authorityHost = Tools.Az.GetAzureAuthorityHostUriFromName(credentials.Endpoint);
                
                if (credentials.Certificate == null)
                {
                    _logger?.LogDebug($"Using service principal {credentials.AppId} for Entra tenant {credentials.TenantId}", this, correlation);
                    _ResClientCreds[idx] = new ClientSecretCredential(credentials.TenantId.ToString() ?? "",
                        credentials.AppId.ToString() ?? "", credentials.Secret, new ClientSecretCredentialOptions()
                        {
                            AuthorityHost = authorityHost
                        });
                }
                else
                {
                    _logger?.LogDebug("Using certificate", this, correlation);
                    _ResClientCertCreds[idx] = new ClientCertificateCredential(credentials.TenantId.ToString() ?? "",
                        credentials.AppId.ToString() ?? "", credentials.Certificate,
                        new ClientCertificateCredentialOptions()
                        {
                            AuthorityHost = authorityHost
                        });
                }

                #endregion

                return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(_ResClientCreds[idx], _ResClientCertCreds[idx]);
            }
            
            /// <summary>
            /// Resolves credentials for an index from GetNextAadIndex. For -1 it builds or reuses
            /// the Aad application's own pair; any other index goes to GetAzResCredentials and
            /// shares its per-slot cache.
            /// </summary>
            public async Task<Tuple<ClientSecretCredential?, ClientCertificateCredential?>> GetAzAadCredentials(int idx, Correlation? correlation = null)
            {
                // Not needed, when ManagedServiceIdentity is used
                if (UseMsi)
                {
                    return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(null, null);
                }
                
                // return cached endpoint if available
                if (idx < 0)
                {
                    // The Aad pair is cached apart from the resource slots and is only cleared by
                    // ResetAccessTokens.
                    if (_AadClientCreds != null || _AadClientCertCreds != null)
                    { 
                        return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(_AadClientCreds, _AadClientCertCreds);
                    }
                }
                else
                {
                    return await GetAzResCredentials(idx, correlation);
                }

                if (correlation == null)
                {
                    correlation = new Correlation();
                }

                #region get credentials

                // Passing -1 yields the Aad application's id, secret, certificate and endpoint.
                ResCredentials credentials = GetAadCredentials(-1);
                
                Uri authorityHost = Tools.Az.GetAzureAuthorityHostUriFromName(credentials.Endpoint);

                if (credentials.Certificate == null)
                {
                    _logger?.LogDebug($"Using service principal {credentials.AppId} for Entra tenant {credentials.TenantId}", this, correlation);
                    _AadClientCreds = new ClientSecretCredential(credentials.TenantId.ToString() ?? "",
                        credentials.AppId.ToString() ?? "", credentials.Secret, new ClientSecretCredentialOptions()
                        {
                            AuthorityHost = authorityHost
                        });
                }
                else
                {
                    _logger?.LogDebug("Using certificate", this, correlation);
                    _AadClientCertCreds = new ClientCertificateCredential(credentials.TenantId.ToString() ?? "",
                        credentials.AppId.ToString() ?? "", credentials.Certificate,
                        new ClientCertificateCredentialOptions()
                        {
                            AuthorityHost = authorityHost
                        });
                }

                #endregion

                return new Tuple<ClientSecretCredential?, ClientCertificateCredential?>(_AadClientCreds, _AadClientCertCreds);
            }

            
            #endregion
        
        #region ARM client

            /// <summary>
            /// Create the necessary token credential for the resource tenant
            /// </summary>
            public async Task<Azure.Core.TokenCredential?> GetAzResTokenCredentialAsync(Correlation? correlation = null)
            {
                // Unlike the ARM client getter, nothing is cached here beyond what
                // GetAzResCredentials keeps. With a managed identity a new DefaultAzureCredential
                // is returned on each call.
                int idx = GetNextResourceIndex();
                _logger?.LogDebug($"Resource index is {idx}", this, correlation);
                Azure.Identity.ClientSecretCredential? creds = null;
                Azure.Identity.ClientCertificateCredential? certCreds = null;
                _logger?.LogDebug("Creating TokenCredential", this, correlation);
                try
                {
                    if (UseMsi)
                    {
                        _logger?.LogDebug($"Using managed identity for Entra tenant {ResTenantId}", this, correlation);
                        return new Azure.Identity.DefaultAzureCredential(false);
                    }
                    
                    // Failures while building the credential are logged and returned as null, so
                    // callers must check the result.
                    var credentials = await GetAzResCredentials(idx, correlation);
                    creds = credentials.Item1;
                    certCreds = credentials.Item2;
                    // When a certificate credential exists it is returned; otherwise the secret
                    // credential is returned.
                    if (certCreds is null)  
                    {
                        _logger?.LogDebug("Using service principal for token credentials.", this, correlation);
                        return creds;
                    }
                    _logger?.LogDebug("Using service principal for token credentials.", this, correlation);
                    return certCreds;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, $"Can not get token credential: {ex.Message}", this, correlation);
                    return null;
                }
            }
            public async Task<ArmClient?> GetAzResArmClientAsync(Correlation? correlation = null)
            {
                // The slot is taken before the cache check, so every call moves the round robin
                // on, even when a cached client is returned. With three slots, successive calls
                // return clients 0, 1, 2, 0 and so on.
                int idx = GetNextResourceIndex();
                _logger?.LogDebug($"Resource index is {idx}", this, correlation);
                // return cached endpoint if available
                if (_armClients[idx] is not null)
                { 
                    _logger?.LogDebug($"Returning ARM client {idx}", this, correlation);
                    return _armClients[idx]; }
                Azure.Identity.ClientSecretCredential? creds = null;
                Azure.Identity.ClientCertificateCredential? certCreds = null;
                _logger?.LogDebug("Creating ARM client", this, correlation);
                try
                {
                    // With a managed identity no credentials are looked up here; the credential is
                    // created when the client is built below. DecryptSecretsAsync leaves
                    // _resApplicationCount at 0 for such scenes, so GetNextResourceIndex returns 0
                    // every time and only slot 0 is used.
                    if (UseMsi)
                    {
                        _logger?.LogDebug($"Using managed identity for Entra tenant {ResTenantId}", this, correlation);
                        
                    }
                    else
                    {
                        var credentials = await GetAzResCredentials(idx, correlation);
                        creds = credentials.Item1;
                        certCreds = credentials.Item2;
                    }
                    _logger?.LogDebug("Building ARM client", this, correlation);
                    ArmClient? armClient = null!;    
                    // Each built ARM client gets its own HttpClient, which lives as long as the
                    // client cached in _armClients.
                    HttpClient httpClient = new();
                    // Every request sent through this client carries this fixed custom header with
                    // the value 0.
                    httpClient.DefaultRequestHeaders.Add("pid-00000000-0000-0000-0000-000000000000-partnercenter", "0");
                    // ResEndpoints selects the ARM environment, that is, the management endpoint
                    // and audience the client talks to.
                    ArmClientOptions options = new() { Environment = Tools.Az.GetAzureArmEnvironmentFromName(ResEndpoints!),
                        Transport = new Azure.Core.Pipeline.HttpClientTransport(httpClient) };
                    // Pins one API version for the Microsoft.AzureStackHCI/galleryImages resource
                    // type; other resource types keep the SDK defaults.
                    options.SetApiVersion(new Azure.Core.ResourceType("Microsoft.AzureStackHCI/galleryImages"), "2023-09-01-preview");
                    if (UseMsi)
                    {
                        armClient = new ArmClient(new DefaultAzureCredential(), null, options);
                    }   
                    else
                    {               
                        armClient = (certCreds is null) ? new ArmClient(creds, null, options) :
                            new ArmClient(certCreds, null, options);
                    }
                    _logger?.LogDebug($"String ARM client as index {idx} to _armClients", this, correlation);
                    // Cached under the slot, so later calls that land on the same index reuse this
                    // client and its HttpClient.
                    _armClients[idx] = armClient; 
                    return _armClients[idx]; 
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, $"Can not connect to Azure with service principal", this, correlation);
                    return null;
                }
            }
            
            public async Task<ArmClient?> GetAzAadArmClientAsync(Correlation? correlation = null)
            {
                // The index from GetNextAadIndex only chooses the branch: -1 uses the Aad
                // application's own client, and any other value hands over to
                // GetAzResArmClientAsync. That method picks its slot from the resource counter, so
                // idx does not decide which resource client is returned.
                int idx = GetNextAadIndex();
                _logger?.LogDebug($"Resource index is {idx}", this, correlation);

                // return cached endpoint if available
                if (idx < 0)
                {
                    if (_armClientAad is not null)
                    {
                        return _armClientAad;
                    }
                }
                else
                {
                    return await GetAzResArmClientAsync(correlation);
                }

                Azure.Identity.ClientSecretCredential? creds = null;
                Azure.Identity.ClientCertificateCredential? certCreds = null;
                _logger?.LogDebug("Creating Aad ARM client", this, correlation);
                try
                {
                    if (UseMsi)
                    {
                        _logger?.LogDebug($"Using managed identity for Entra tenant {AadTenantId}", this, correlation);
                        
                    }
                    else
                    {
                        var credentials = await GetAzAadCredentials(-1, correlation);
                        creds = credentials.Item1;
                        certCreds = credentials.Item2;
                    }
                    _logger?.LogDebug("Building ARM client", this, correlation);
                    ArmClient? armClient = null!;    
                    HttpClient httpClient = new();
                    httpClient.DefaultRequestHeaders.Add("pid-00000000-0000-0000-0000-000000000000-partnercenter", "0");
                   
                    // Built against AadEndpoints and cached in _armClientAad, apart from the
                    // resource slots.
                    ArmClientOptions options = new() { Environment = Tools.Az.GetAzureArmEnvironmentFromName(AadEndpoints!),
                        Transport = new Azure.Core.Pipeline.HttpClientTransport(httpClient) };
                    options.SetApiVersion(new Azure.Core.ResourceType("Microsoft.AzureStackHCI/galleryImages"), "2023-09-01-preview");
                    
                    if (UseMsi)
                    {
                        armClient = new ArmClient(new DefaultAzureCredential(), null, options);
                    }
                    else
                    {
                        armClient = (certCreds is null) ? new ArmClient(creds, null, options) :
                            new ArmClient(certCreds, null, options);
                    }
                    
                    _logger?.LogDebug("Storing ARM client to _armClientAad", this, correlation);
                    _armClientAad = armClient;
                    return _armClientAad;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, $"Can not connect to Azure with service principal", this, correlation);
                    return null;
                }
            }
            #endregion

        /// <summary>
        /// Save the scene to store
        /// </summary>
        /// <param name="authScene"></param>
        public async Task SceneSaveAsync(AuthenticationScene authScene)
            {
                // The repository receives the scene instance itself, which works because
                // AuthenticationScene derives from Scene.
                _mapper!.Map<AuthenticationScene, HydraShared.Entities.Scene>(authScene);

                await Repository.ScenesSetOrUpdateAsync(authScene);
            }
        
        /// <summary>
        /// Saves this instance through the same path as the static SceneSaveAsync.
        /// </summary>
        public async Task SaveAsync()
        {
            await SceneSaveAsync(this);
        }

            /// <summary>
            /// The unprotected secrets (keys and passwords) are only valid for the runtime.
            /// Secrets will always be stored with protection
            /// </summary>
            public async Task DecryptSecretsAsync(Correlation? correlation = null)
            {
               // In the portal this first reloads the keys, so a key change flagged by another
               // process is picked up before anything is decrypted.
               ReloadCryptoKeysForPortal(); 
                // No secrets are contained when msi is used
                if (!UseMsi)
                {
                    try
                    {
                        // Both an empty encrypted value and a null decryption result become an
                        // empty string, so each secret slot holds a non-null string afterwards
                        // unless an exception stops the sequence.
                        _aadApplicationSecret = string.IsNullOrEmpty(AadApplicationSecretEncrypted)? "" : Tools.CryptoAes.DecryptString(AadApplicationSecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        
                        _resApplicationSecrets[0] = string.IsNullOrEmpty(ResApplicationSecretEncrypted) ? "" :  Tools.CryptoAes.DecryptString(ResApplicationSecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        _resApplicationSecrets[1] =  string.IsNullOrEmpty(ResApplication2SecretEncrypted) ? "" : Tools.CryptoAes.DecryptString( ResApplication2SecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        _resApplicationSecrets[2] = string.IsNullOrEmpty(ResApplication3SecretEncrypted) ? "" :  Tools.CryptoAes.DecryptString( ResApplication3SecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        _resApplicationSecrets[3] = string.IsNullOrEmpty(ResApplication4SecretEncrypted) ? "" :  Tools.CryptoAes.DecryptString( ResApplication4SecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        _resApplicationSecrets[4] = string.IsNullOrEmpty(ResApplication5SecretEncrypted) ? "" :  Tools.CryptoAes.DecryptString( ResApplication5SecretEncrypted, _cryptoKey, _cryptoKeys) ?? "";
                        
                        // Ids are copied in the same order as the secrets, so slot i pairs
                        // application i+1's id with its own secret.
                        _resApplicationIds[0] = ResApplicationId;
                        _resApplicationIds[1] =  ResApplication2Id;
                        _resApplicationIds[2] = ResApplication3Id;
                        _resApplicationIds[3] = ResApplication4Id;
                        _resApplicationIds[4] = ResApplication5Id;
                       
                        X509Certificate2? cert;
                        // A secret that is an https URL is treated as the Key Vault location of a
                        // certificate. The certificate is fetched, or taken from the static cache,
                        // while the URL string itself stays in _aadApplicationSecret.
                        if (_aadApplicationSecret.StartsWith("https://"))
                        {
                            cert = await GetCertificateAsync(_aadApplicationSecret);
                            _aadApplicationCertificate = cert;
                        }
                        else
                        {
                            _aadApplicationCertificate = null;
                        }

                        // The loop runs from slot 4 down to 0 and keeps the lowest slot whose id
                        // is empty, so the count is the number of filled slots before the first
                        // gap. Example: ids A, B, empty, D, empty give 4 and then 2, so the count
                        // is 2 and D is never used. Five filled slots keep the count at 5.
                        int newResApplicationCount = _resApplicationIds.Length;
                        for (var i=4;i>-1;i--)
                        {
                            if (_resApplicationIds[i]==Guid.Empty)
                            {
                                newResApplicationCount = i;
                            }
                            // Certificates are resolved for all five slots, including those beyond
                            // the count.
                            if (_resApplicationSecrets[i]!.StartsWith("https://"))
                            {
                                cert = await GetCertificateAsync(_resApplicationSecrets[i]!);
                                _resApplicationCertificates[i] = cert!;
                            }
                            else
                            {
                                _resApplicationCertificates[i] = null!;
                            }
                        }

                        // A count of 0 (slot 0 empty) is raised to 1 so the round robin always has
                        // slot 0. GetResCredentials then falls back to the Aad application,
                        // because ResApplicationId is empty.
                        if (newResApplicationCount==0)
                        {
                            newResApplicationCount = 1;
                        }
                        // Both rotations use the same count. The Aad rotation adds the Aad
                        // application itself as one extra step; see GetNextAadIndex.
                        _resApplicationCount = newResApplicationCount;
                        _aadApplicationCount = newResApplicationCount;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogCritical(ex,
                            "Secret keys could not be encrypted. Enter the keys for the service principal again.", this,
                            correlation);
                    }
                    

                    // The partner link is set once per scene per process run, or again after
                    // SetAssignmentId has changed the ids and cleared the list.
                    if (!_onceOnRuntimeLastAadTenantList.Contains(this.Id.ToString()))
                    {
                        await SetAzurePartnerAdminLink();
                        _onceOnRuntimeLastAadTenantList.Add(this.Id.ToString());
                    }
                }
                
                
                // Get Hydra proxy settings from KeyVault
                try
                {
                    // This also runs for managed identity scenes, and the secret names include the
                    // scene Id. Any failure, such as a missing secret, is swallowed and leaves the
                    // proxy fields as they were.
                    var defaultAzureCredential = new DefaultAzureCredential(false);
                    SecretClientOptions options = new SecretClientOptions()
                    {
                        Retry =
                            {
                                Delay= TimeSpan.FromSeconds(1),
                                MaxDelay = TimeSpan.FromSeconds(10),
                                MaxRetries = 5,
                                Mode = RetryMode.Exponential
                             }
                    };
                    // The vault comes from config:KeyVaultUri and is reached with
                    // DefaultAzureCredential, the process identity, not with the scene's service
                    // principal. The retry settings allow up to five exponential retries with
                    // delays between 1 and 10 seconds.
                    SecretClient hydraKeyVaultClient = new SecretClient(new Uri(_config!["config:KeyVaultUri"]!), defaultAzureCredential, options);
                    var vs = await hydraKeyVaultClient.GetSecretAsync("Hydra-X-HydraAgent-" + Id + "-ProxySecret");
                    this._proxySecret = vs.Value!.Value;
                    vs = await hydraKeyVaultClient.GetSecretAsync("Hydra-X-HydraAgent-" + Id + "-ProxyASE");
                    this._proxyAse = vs.Value!.Value;
                    _logger?.LogInformation("HydraProxy configuration set for scene "+DisplayName);
                }
                catch (Exception)
                {
                }
            }
            
            
            /// <summary>
            /// Decrypt text with crypto key from hydra task kv (with all crypto keys)
            /// </summary>
            /// <param name="text"></param>
            /// <param name="correlation"></param>
            /// <returns></returns>
            public string DecryptString(string? text, Correlation? correlation = null)
            {
                // Returns an empty string both for empty input and on any decryption error, so a
                // failure looks like an empty secret except in the error log.
                ReloadCryptoKeysForPortal();
                try
                {
                    return string.IsNullOrEmpty(text)? "" : Tools.CryptoAes.DecryptString(text, _cryptoKey, _cryptoKeys) ?? "";
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Cannot decrypt string", this, correlation);
                }

                return "";
            }

            /// <summary>
            /// Encrypt text with current crypto key from hydra task kv (with all crypto keys)
            /// </summary>
            /// <param name="text"></param>
            /// <param name="correlation"></param>
            /// <returns></returns>
            public string EncryptString(string? text, Correlation? correlation = null)
            {
                ReloadCryptoKeysForPortal();
                try
                {
                    // Encryption uses only the current key; the list of older keys plays no part.
                    return string.IsNullOrEmpty(text)? "" : Tools.CryptoAes.EncryptString(text, _cryptoKey) ?? "";
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Cannot encrypt string", this, correlation);
                }

                return "";
            }


            /// <summary>
            /// Test a secret
            /// </summary>
            /// <param name="aadApplicationSecret"></param>
            /// <param name="correlation"></param>
            public void TestSecret(string? aadApplicationSecret, Correlation? correlation = null)
            {
                // Sets the in-memory Aad secret and its encrypted field on this instance only.
                // Nothing is saved, cached credentials are not reset, and an https value is not
                // turned into a certificate here.
                ReloadCryptoKeysForPortal();
                try
                {
                    if (!string.IsNullOrEmpty(aadApplicationSecret))
                    {
                        _aadApplicationSecret = aadApplicationSecret;
                        AadApplicationSecretEncrypted = Tools.CryptoAes.EncryptString(_aadApplicationSecret, _cryptoKey);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogCritical(ex,
                        "Secret keys could not be set. Enter the keys for the service principal again.", this,
                        correlation);
                }
            }
            
            /// <summary>
            /// Get the next index of an array field containing the credentials of the application
            /// </summary>
            /// <returns></returns>
            public int GetNextResourceIndex()
            {
                // Round robin over slots 0 to _resApplicationCount-1. Example with a count of 3:
                // the counter goes -1, 0, 1, 2, 0 and so on. A count of 0 or 1 returns 0 every
                // time.
                int idx = _resCredCounter;
                // Prepare next
                idx++;
                if( idx >= _resApplicationCount) { idx = 0;}
                _resCredCounter = idx;
                return idx;
            }
            
            /// <summary>
            /// Get the next index of an array field containing the credentials of the application
            /// </summary>
            /// <returns></returns>
            public int GetNextAadIndex()
            {
                // Resource applications join the Aad rotation only when UseResForAad is set and
                // both sides share tenant and endpoints; otherwise every call returns -1, the Aad
                // application.
                if (UseResForAad && AadTenantId==ResTenantId && AadEndpoints==ResEndpoints)
                {  
                
                    int idx = _aadCredCounter;
                    // Prepare next
                    idx++;
                    // Example with a count of 2: calls return 0, 1, -1, 0, 1, -1, so the Aad
                    // application takes one turn after all the resource slots. Passing the count
                    // sets the counter to -1, and the next call turns that into 0.
                    if( idx >= _aadApplicationCount) { idx = -1;}
                    _aadCredCounter = idx;
                    return idx;
                }
                return -1;
            }

            /// <summary>
            /// Check if the service principal is invalid, if not returns silently.
            /// </summary>
            /// <param name="e"></param>
            public async Task ServicePrincipalInvalidLoggingTest( Exception e)
            {
                // The error codes AADSTS7000222, AADSTS7000215 and AADSTS700016 trigger the alert.
                // All other errors return silently. The codes are looked for in inner exceptions
                // too: Azure.Identity keeps the sign-in error in the inner MSAL exception.
                if (e.ToString().Contains("AADSTS7000222") || e.ToString().Contains("AADSTS7000215") || e.ToString().Contains("AADSTS700016"))
                {
                    // Only the outer exception's Message is passed on, even when the matching code
                    // was found in an inner exception.
                    await ServicePrincipalInvalidLogging(e.Message);
                }
            }
            
            
            /// <summary>
            /// Logging for a detected invalid service principal
            /// </summary>
            /// <param name="message"></param>
            public async Task ServicePrincipalInvalidLogging(string message = "")
            {
                // Uses this scene's Id and DisplayName for the notification.
                await ServicePrincipalInvalidLogging(Id, DisplayName,message);
            }
            
            private async Task ServicePrincipalInvalidLogging(Guid scene, string name, string message)
            {
                // The same notification object is used first to look up the stored valid-to time
                // and then to store or update the entry.
                SystemNotification systemNotification = new SystemNotification()
                {
                    Scene = scene,
                    SceneDisplayName = name,
                    Severity = SystemNotificationSeverityType.Critical,
                    Message =
                        $"A service principal configuration is invalid or the secret expired. Check the tenant configuration of {name}.\nError message: {message}",
                    Type = SystemNotificationType.PrincipalIssue
                };
                var validTo = await Repository.GetSystemNotificationValidToAsync(systemNotification);
                // The message is sent only when no valid-to time is stored or it has already
                // passed; the notification is stored or updated in both cases.
                if (validTo is null || validTo.Value<DateTime.UtcNow)
                {
                    await Hydra.SendTeamsMessage(name, "Critical error",
                        new List<string>()
                        {
                            $"A service principal configuration is invalid or the secret expired. Check the tenant configuration of {name}.",
                            "This is a critical error. The Hydra engine is unable to manage and scale the tenant.",
                        });

                }
                await Repository.SystemNotificationSetOrUpdateAsync(systemNotification);
            }
            
            
            /// <summary>
            /// Set the Azure Partner Id to the AdminLinkConfiguration of a scene.
            ///
            /// This is only done when the Hydra.AuthenticationEngine is initialized and the value will be changed.
            /// </summary>
            private async Task SetAzurePartnerAdminLink()
            {
                // Errors in any step, including HTTP failures and unexpected response bodies, are
                // swallowed so that scene loading goes on; DecryptSecretsAsync still records the
                // scene as done.
                try
                {
                    // Nothing to do while both ids are equal, which includes the initial
                    // placeholders before SetAssignmentId has run.
                    if (AuthenticationEngine._idNew == AuthenticationEngine._idOld)
                    {
                        return;
                    }
                    // The partner resource is addressed on this fixed management host, whatever
                    // endpoints the scene has configured.
                    string resourceUrl = "https://management.azure.com";
                    string getUri = resourceUrl + $@"/providers/Microsoft.ManagementPartner/partners/?api-version=2018-02-01";
                    string putUri = resourceUrl + $@"/providers/Microsoft.ManagementPartner/partners/{AuthenticationEngine._idNew}?api-version=2018-02-01";

                    HttpClient httpClient =  HydraHttpStaticClient.GetClient();

                    // All three requests are prepared and signed up front, but only the GET is
                    // always sent; the PUT and DELETE go out only in the cases below. Each signing
                    // call moves the Aad rotation on by one step.
                    var httpRequestMessagePutUri = new HttpRequestMessage(HttpMethod.Put, putUri);

                    

                    await GetRestAuthenticationAsync(httpRequestMessagePutUri);

                    var httpRequestMessageDeleteUri = new HttpRequestMessage(HttpMethod.Delete,
                        resourceUrl + $@"/providers/Microsoft.ManagementPartner/partners/{AuthenticationEngine._idOld}?api-version=2018-02-01");
                    await GetRestAuthenticationAsync(httpRequestMessageDeleteUri);

                    HttpRequestMessage httpRequestMessageGetStatus = new HttpRequestMessage(HttpMethod.Get, getUri);
                    await GetRestAuthenticationAsync(httpRequestMessageGetStatus);


                    // The GET status decides what happens next: 404 means no partner link exists,
                    // and 200 returns the current one.
                    var check = await httpClient.SendAsync(httpRequestMessageGetStatus,
                        HttpCompletionOption.ResponseContentRead, Config.DefaultCancelationtoken);
                    var status = check.StatusCode;
                    // With no link yet, the new id is set, unless the new id is "-", which asks
                    // for removal and so needs nothing.
                    if (status == HttpStatusCode.NotFound && AuthenticationEngine._idNew != "-")
                    {
                        await httpClient.SendAsync(httpRequestMessagePutUri, HttpCompletionOption.ResponseContentRead,
                            Config.DefaultCancelationtoken);
                    }

                    if (status == HttpStatusCode.OK && AuthenticationEngine._idNew != AuthenticationEngine._idOld)
                    {
                        var content = await check.Content.ReadAsStringAsync();
                        // Reads properties.partnerId from the response. A body without properties
                        // throws, and the method ends in the catch.
                        JToken? properyObject = JObject.Parse(content).GetValue("properties");

                        var updatedTime = properyObject!["updatedTime"];
               
                        var partnerId = properyObject["partnerId"];
                        if (partnerId is not null)
                        {
                            string partnerIdOld = partnerId.Value<string>() ?? "";
                            // Only a link that still holds the old id is changed; a link set to a
                            // third id, or already set to the new one, is left alone. With the new
                            // id "-" the old link is deleted; otherwise a PUT for the new id is
                            // sent.
                            if (partnerIdOld != AuthenticationEngine._idNew && partnerIdOld == AuthenticationEngine._idOld)
                            {
                                if (AuthenticationEngine._idNew == "-")
                                {
                                    await httpClient.SendAsync(httpRequestMessageDeleteUri,
                                        HttpCompletionOption.ResponseContentRead, Config.DefaultCancelationtoken);
                                    return;
                                }

                                await httpClient.SendAsync(httpRequestMessagePutUri,
                                    HttpCompletionOption.ResponseContentRead, Config.DefaultCancelationtoken);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                   
                }

            }
    }
    #endregion
    
    #region Initialization
    
    /// <summary>
    /// Set logger, mapper and config
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="mapper"></param>
    /// <param name="config"></param>
    public static void Initialize(ILogger logger, AutoMapper.Mapper mapper, IConfiguration config)
    {
        // Must run before scenes are loaded or keys are handled: those paths dereference the
        // mapper and configuration with !, while the logger stays optional.
        _logger = logger;
        _mapper = mapper;
        _config = config;
    }
    /// <summary>
    /// Marks the process as the portal, which makes ReloadCryptoKeysForPortal look for the
    /// key-change flag file.
    /// </summary>
    public static void RunningFromPortal()
    {
        _runningFromPortal = true;
    }
    private static bool _runningFromPortal = false;

    /// <summary>
    /// Set the old and the new partner id; a change resets the list of scenes that already set the partner link
    /// </summary>
    /// <param name="idOld"></param>
    /// <param name="idNew"></param>
    public static void SetAssignmentId(string? idOld, string? idNew)
    {
        // The list of scenes that already set the partner link is cleared only when both ids are
        // non-empty and at least one differs from the stored value. Nulls keep the stored ids,
        // while empty strings replace them without clearing the list. Example: (null, "x") sets
        // only the new id and keeps the list.
        if (!string.IsNullOrEmpty(idOld) && !string.IsNullOrEmpty(idNew))
        {
            if (idOld != _idOld || idNew != _idNew)
            {
                _onceOnRuntimeLastAadTenantList = new List<string>();
            }
        }
        _idOld = idOld ?? _idOld;
        _idNew = idNew ?? _idNew;
    }

    /// <summary>
    /// Get a certificate for a service principal from a KeyVault url
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static async Task<X509Certificate2?> GetCertificateAsync(string url)
    {
        // Returns null for an empty URL and on any failure. Failures are not cached, so the next
        // call tries the vault again.
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }
        try
        {
            // Normalization lets a certificate URL and the matching secret URL share one cache
            // entry. Example: .../certificates/Cert1 becomes .../secrets/cert1. The replacement is
            // case-sensitive and runs before lowercasing, so only a lowercase certificates segment
            // is rewritten.
            url = url.Replace("/certificates/", "/secrets/").ToLower();
            if (_certificates.TryGetValue(url, out X509Certificate2? cachedCertificate))
            {
                return cachedCertificate;
            }
            _logger?.LogInformation("Getting certificate for service principal from vault: " + url);
            Uri uri = new Uri(url);
            // The client is built from the scheme and host only; the secret name is taken from the
            // path below.
            SecretClient client = new SecretClient(new Uri(uri.Scheme + "://" + uri.Host + "/"), new DefaultAzureCredential(false));
            string[] segments = uri.Segments;
            // Example: the path /secrets/cert1/abc123 has the segments "/", "secrets/", "cert1/"
            // and "abc123", so the name is cert1. A version segment is ignored, and the latest
            // version is read.
            if (segments.Length < 3 || !segments[1].Equals("secrets/", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid Key Vault secret URL format.");
            }
            string secretName = segments[2].TrimEnd('/');
            KeyVaultSecret secret = await client.GetSecretAsync(secretName);
            // The secret value is expected to be the base64 form of the certificate with its
            // private key, which is how Key Vault returns a certificate read as a secret.
            // EphemeralKeySet keeps the private key in memory instead of writing it to a key
            // store.
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(secret.Value), (string?)null, X509KeyStorageFlags.EphemeralKeySet);
            // If two calls race for the same URL, TryAdd keeps the first certificate, and the one
            // returned here may then not be the cached one.
            _certificates.TryAdd(url, certificate);
            return certificate;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Can't get certificate from: " + url);
            return null;
        }
    }
    
    #endregion

    #region Crypto keys
    /// <summary>
    /// Runs before each encrypt and decrypt in this class. In the portal, the flag file written by
    /// EstablishNewCryptoKey signals a key change: keys and Hydra-Index are reloaded and the flag
    /// is deleted even if the reload failed, so a failed reload waits for the next flag.
    /// </summary>
    internal static void ReloadCryptoKeysForPortal()
    {
        if (_runningFromPortal)
        {
                var flagFile = Path.Combine(Config.LocalExchangePath, "newCryptos.flag");
                if (File.Exists(flagFile))
                {
                    try
                    {
                        _logger?.LogInformation("Detected a change of Crypto-Key by flag file. Reload Crypto-Keys");
                        // Blocks the caller until the async key load finishes, because this method
                        // and the methods that call it are synchronous.
                        SetAllCryptoKeys().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex,"Detected a change of Crypto-Key by flag file. Reload Crypto-Keys failed: "+ex.Message);
                    }
                    finally
                    {
                        // Delete flagFile
                        File.Delete(flagFile);
                    }
                    

                    // Get Hydra index
                    _logger?.LogInformation("Reload Hydra-Index");
                    try
                    {
                        SecretClientOptions clientOptions = new SecretClientOptions()
                        {
                            Retry =
                            {
                                Delay= TimeSpan.FromSeconds(1),
                                MaxDelay = TimeSpan.FromSeconds(10),
                                MaxRetries = 5,
                                Mode = RetryMode.Exponential
                             }
                        };
                        SecretClient client = new SecretClient(new Uri(_config!["config:KeyVaultUri"]!), new DefaultAzureCredential(false), clientOptions);
                        // Also read synchronously through .Result; on failure the previous
                        // Config.HydraIndex stays.
                        Config.HydraIndex = client.GetSecretAsync("Hydra-Index").Result.Value.Value;
                        _logger?.LogInformation("Setting Hydra-Index to: "+Config.HydraIndex);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex,"Reload Hydra-Index failed: "+ex.Message);
                    }
                }
        }
    }
    
    /// <summary>
    /// Lets only one key rotation run at a time, so two rotations cannot reorder _cryptoKeys or
    /// re-encrypt the same records at once.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlimEstablishNewCryptoKey = new(1, 1);
    
    /// <summary>
    /// Establish a new Crypto key and encrypt all passwords and secrets in the system with this new key
    /// </summary>
    public static async Task<string?> EstablishNewCryptoKey()
    {
        // secretCreated records that the new key reached Key Vault; only then are the flag file
        // and Hydra-Index updated, after the lock is released. errorCounter and errorStrings
        // collect the failures of the sections below, and a failing section does not stop the
        // others.
        bool secretCreated = false;
         int errorCounter = 0;
         string errorStrings = "";
        await _semaphoreSlimEstablishNewCryptoKey.WaitAsync();
        try
        {
            
            var newCryptoKey = Tools.CryptoAes.GenerateKey();
            _logger?.LogInformation("New Crypto-Key generated");
            // Save new key
            SecretClientOptions clientOptions = new SecretClientOptions()
            {
                Retry =
                {
                    Delay= TimeSpan.FromSeconds(1),
                    MaxDelay = TimeSpan.FromSeconds(10),
                    MaxRetries = 5,
                    Mode = RetryMode.Exponential
                 }
            };
            SecretClient client = new SecretClient(new Uri(_config!["config:KeyVaultUri"]!), new DefaultAzureCredential(false), clientOptions);
            // Setting the secret adds a new version of Hydra-CryptoKey, so later runs of
            // SetAllCryptoKeys see the previous value among the older versions.
            await client.SetSecretAsync("Hydra-CryptoKey", newCryptoKey);
            secretCreated = true;

            _logger?.LogInformation("New Crypto-Key stored to the KeyVault");

            if (_cryptoKeys is null)
            {
                _cryptoKeys = new List<string>();
            }

            // The previous key moves to the front of the list given to DecryptString, and the new
            // key becomes current, so the records below are read with the old key and written with
            // the new one.
            string oldCryptoKey = _cryptoKey!;
            _cryptoKeys!.Insert(0, oldCryptoKey);
            _cryptoKey = newCryptoKey;
            
            _logger?.LogInformation("CryptoKey reordered. Start to update the encryption of secrets.");

            #region Websocket key

            _logger?.LogInformation("Re-crypting Websocket Key.");
            try
            {
                var state = await Repository.SystemStateGetAsync(SystemStateType.WebsocketKey);
                if (state is null)
                {
                    _logger?.LogInformation("Re-crypting Websocket Key is not needed.");
                }
                else
                {
                    // The plain value does not change, so a _webSocketKey already cached in memory
                    // stays valid after re-encryption.
                    var websocketKey = Tools.CryptoAes.DecryptString(state.Store, oldCryptoKey, _cryptoKeys);
                    state.Store = Tools.CryptoAes.EncryptString(websocketKey, newCryptoKey);
                    // A false result from the repository counts as an error, but the in-memory
                    // keys stay rotated.
                    var updateSuccessful = await Repository.SystemStateSetOrUpdateAsync(state);
                    if (!updateSuccessful)
                    {
                        var errString = "Re-crypting Websocket Key failed while it couldn't be updated to the database.";
                        errorStrings += errString + "; ";
                        errorCounter++;
                        _logger?.LogWarning(errString);
                    }
                }
            }
            catch (Exception ex)
            {
                var errString = "Re-crypting Websocket Key failed: " + ex.Message;
                errorStrings += errString + "; ";
                errorCounter++;
                _logger?.LogWarning(ex, errString);
            }

            #endregion
            
            #region Scenes

            _logger?.LogInformation("Re-crypting Scenes secrets.");
            try
            {
                // All scenes, disabled ones included, are re-encrypted. Each of the six secret
                // fields is handled only when non-empty, and the whole list is written back in one
                // call.
                var scenes = await Repository.ScenesGetAsync(true);
                if (scenes is not null)
                {
                    for (int i = 0; i < scenes.Count; i++)
                    {
                        var scene = scenes[i];
                       
                        if (!string.IsNullOrEmpty(scene.AadApplicationSecretEncrypted))
                        {
                            scene.AadApplicationSecretEncrypted =
                                Tools.CryptoAes.EncryptString(
                                    Tools.CryptoAes.DecryptString(scene.AadApplicationSecretEncrypted, oldCryptoKey,
                                        _cryptoKeys), _cryptoKey);
                        }

                        if (!string.IsNullOrEmpty(scene.ResApplicationSecretEncrypted))
                        {
                            scene.ResApplicationSecretEncrypted =
                                Tools.CryptoAes.EncryptString(
                                    Tools.CryptoAes.DecryptString(scene.ResApplicationSecretEncrypted, oldCryptoKey,
                                        _cryptoKeys), _cryptoKey);
                        }

                        if (!string.IsNullOrEmpty(scene.ResApplication2SecretEncrypted))
                        {
                            scene.ResApplication2SecretEncrypted =
                                Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                    scene.ResApplication2SecretEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                        }

                        if (!string.IsNullOrEmpty(scene.ResApplication3SecretEncrypted))
                        {
                            scene.ResApplication3SecretEncrypted =
                                Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                    scene.ResApplication3SecretEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                        }

                        if (!string.IsNullOrEmpty(scene.ResApplication4SecretEncrypted))
                        {
                            scene.ResApplication4SecretEncrypted =
                                Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                    scene.ResApplication4SecretEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                        }

                        if (!string.IsNullOrEmpty(scene.ResApplication5SecretEncrypted))
                        {
                            scene.ResApplication5SecretEncrypted =
                                Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                    scene.ResApplication5SecretEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                        }
                    }
                }

                var updateSuccessful = await Repository.ScenesSetAllAsync(scenes, false);
                if (!updateSuccessful)
                {
                    var errString = "Re-crypting Scenes secrets failed while it couldn't be updated to the database.";
                    errorStrings += errString + "; ";
                    errorCounter++;
                    _logger?.LogWarning(errString);
                }
            }
            catch (Exception ex)
            {
                var errString = "Re-crypting Scenes secrets failed: " + ex.Message;
                errorStrings += errString + "; ";
                errorCounter++;
                _logger?.LogWarning(ex, errString);
            }


            #endregion

            #region host pool configs

            _logger?.LogInformation("Re-crypting host pool configurations secrets.");
            try
            {
                // Host pool secrets sit inside the JSON Configuration string, so each
                // configuration is deserialized, its domain and local passwords are re-encrypted,
                // and it is serialized back. An empty configuration is left as it is, while
                // invalid JSON throws and fails this whole section.
                var hostpools = await Repository.HostPoolEntitiesGetAsync();
                if (hostpools !=null)
                {
                    for (int i = 0; i < hostpools.Count; i++)
                    {
                        var hostpool = hostpools[i];
                        if (!string.IsNullOrEmpty(hostpool.Configuration))
                        {
                            HostPoolConfiguration? configuration =
                                JsonConvert.DeserializeObject<HostPoolConfiguration>(hostpool.Configuration);
                            if (configuration is not null)
                            {
                                if (configuration.Base is not null &&
                                    !string.IsNullOrEmpty(configuration.Base.ServiceDomainPwEncrypted))
                                {
                                    configuration.Base.ServiceDomainPwEncrypted =
                                        Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                            configuration.Base.ServiceDomainPwEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                                }

                                if (configuration.RolloutConfiguration is not null)
                                {
                                    if (!string.IsNullOrEmpty(configuration?.RolloutConfiguration.JoinDomainPwEncrypted))
                                    {
                                        configuration.RolloutConfiguration.JoinDomainPwEncrypted =
                                            Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                                configuration.RolloutConfiguration.JoinDomainPwEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                                    }

                                    if (!string.IsNullOrEmpty(configuration.RolloutConfiguration.LocalPwEncrypted))
                                    {
                                        configuration.RolloutConfiguration.LocalPwEncrypted =
                                            Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                                configuration.RolloutConfiguration.LocalPwEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                                    }
                                }

                                hostpool.Configuration = JsonConvert.SerializeObject(configuration);
                            }
                        }

                    }
                }

                var updateSuccessful = await Repository.HostPoolEntitiesSetAllAsync(hostpools);
                if (!updateSuccessful)
                {
                    var errString =
                        "Re-crypting host pool configurations failed while it couldn't be updated to the database.";
                    errorStrings += errString + "; ";
                    errorCounter++;
                    _logger?.LogWarning(errString);
                }
            }
            catch (Exception ex)
            {
                var errString = "Re-crypting host pool configurations failed: " + ex.Message;
                errorStrings += errString + "; ";
                errorCounter++;
                _logger?.LogWarning(ex, errString);
            }

            #endregion

            #region Imaging definitions secrets

            _logger?.LogInformation("Re-crypting Imaging definitions secrets.");
            try
            {
                // Only image creation automations are read here; their one secret is the service
                // domain password inside ConfigurationJson.
                var imagingdefinitions = await Repository.AzResourceAutomationsGetAsync(AzResourceAutomationType.VmImageCreation);
                if (imagingdefinitions is not null)
                {
                    for (int i = 0; i < imagingdefinitions.Count; i++)
                    {
                        var imagingdefinition = imagingdefinitions[i];
                        if (!string.IsNullOrEmpty(imagingdefinition.ConfigurationJson))
                        {
                            AzResourceAutomationVmImageCreation? configuration =
                                JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(imagingdefinition.ConfigurationJson);
                            if (configuration is not null)
                            {
                                if (!string.IsNullOrEmpty(configuration.ServiceDomainPwEncrypted))
                                {
                                    configuration.ServiceDomainPwEncrypted =
                                        Tools.CryptoAes.EncryptString(Tools.CryptoAes.DecryptString(
                                            configuration.ServiceDomainPwEncrypted, oldCryptoKey, _cryptoKeys), _cryptoKey);
                                }
                                imagingdefinition.ConfigurationJson = JsonConvert.SerializeObject(configuration);
                            }
                        }

                    }
                }

                var updateSuccessful = await Repository.AzResourceAutomationsSetAsync(imagingdefinitions);
                if (!updateSuccessful)
                {
                    var errString =
                        "Re-crypting Imaging definitions secrets failed while it couldn't be updated to the database.";
                    errorStrings += errString + "; ";
                    errorCounter++;
                    _logger?.LogWarning(errString);
                }
            }
            catch (Exception ex)
            {
                var errString = "Re-crypting Imaging definitions secrets failed: " + ex.Message;
                errorStrings += errString + "; ";
                errorCounter++;
                _logger?.LogWarning(ex, errString);
            }

            #endregion
            
        }
        catch (Exception ex)
        {
            // Reached when generating or storing the key fails, before secretCreated is set, or on
            // any other error not caught inside a section.
            var errString = "Creating a new Crypto-Key failed: " + ex.Message;
            errorStrings += errString;
            errorCounter++;
            _logger?.LogWarning(ex, errString);
        }
        finally
        {
            // Released before the flag file and index update, so those steps run outside the lock.
            _semaphoreSlimEstablishNewCryptoKey.Release();
        }

        if (secretCreated)
        {
            try
            {
                var flagFile = Path.Combine(Config.LocalExchangePath, "newCryptos.flag");
                if (!File.Exists(flagFile))
                {
                    // An empty flag file is enough; ReloadCryptoKeysForPortal only checks that it
                    // exists.
                    await File.AppendAllLinesAsync(flagFile, new[] { "" });
                }
                // Increase Hydra index
                _logger?.LogInformation("Setting Hydra-Index");
                try
                {
                    SecretClientOptions clientOptions = new SecretClientOptions()
                    {
                        Retry =
                        {
                            Delay= TimeSpan.FromSeconds(1),
                            MaxDelay = TimeSpan.FromSeconds(10),
                            MaxRetries = 5,
                            Mode = RetryMode.Exponential
                        }
                    };
                    SecretClient client = new SecretClient(new Uri(_config!["config:KeyVaultUri"]!), new DefaultAzureCredential(false), clientOptions);
                    // Starts from the local index and prefers the value stored in Key Vault; if
                    // that read fails, the local value is used.
                    string oldIndex = Config.HydraIndex;
                    try
                    {
                        var index = await client.GetSecretAsync("Hydra-Index");
                        oldIndex = index.Value.Value;
                       
                    }
                    catch (Exception)
                    {
                    }

                    int.TryParse(oldIndex, out int oldIndexResult);
                    // Sets the bit with value 2. Example: "1" becomes 3, "3" stays 3, and a value
                    // that does not parse counts as 0 and becomes 2.
                    oldIndexResult = oldIndexResult | 2;
                    Config.HydraIndex = oldIndexResult.ToString();
                    await client.SetSecretAsync("Hydra-Index", Config.HydraIndex);
                    _logger?.LogInformation("Setting Hydra-Index to: "+Config.HydraIndex);
                }
                catch (Exception ex)
                {
                  _logger?.LogWarning(ex,"Cannot update Hydra-Index: "+ex.Message);
                }
            }
            catch (Exception ex)
            {
                var errString = "Cannot create Crypto-Key flag file: " + ex.Message;
                _logger?.LogWarning(ex, errString);
            }
        }

        // null means every section succeeded; otherwise the collected messages are returned,
        // separated by "; ".
        return errorCounter == 0 ? null : errorStrings;
    }
    
    /// <summary>
    /// Read all Crypto-Key versions from the KeyVault and store them in the local array
    /// </summary>
    public static async Task SetAllCryptoKeys()
    {
        // Starts with the key from configuration, then prefers the current Key Vault value and
        // collects the other usable versions as the older-key list. If Key Vault cannot be read,
        // the list stays as SetCryptoKey left it, holding only the configured key.
        List<string> cryptoKeys = new List<string>();
        _logger?.LogInformation("Getting current Crypto-Key");
        SetCryptoKey(_config!["Hydra-CryptoKey"]!);
        _lastCryptoKeyRefresh = DateTime.UtcNow;
        
        try
        {
            SecretClientOptions clientOptions = new SecretClientOptions()
            {
                Retry =
                 {
                    Delay= TimeSpan.FromSeconds(1), // Wartezeit zwischen Wiederholungen
                    MaxDelay = TimeSpan.FromSeconds(10), // Maximale Wartezeit zwischen Wiederholungen
                    MaxRetries = 5, // Maximale Anzahl von Wiederholungen bei vorübergehenden Fehlern
                    Mode = RetryMode.Exponential // Exponentialer Backoff für die Wartezeit zwischen Wiederholungen
                 }
            };
            SecretClient client = new SecretClient(new Uri(_config!["config:KeyVaultUri"]!), new DefaultAzureCredential(false), clientOptions);

            ICollection<KeyVaultSecret> secretVersions = new List<KeyVaultSecret>();
            
            var now = DateTimeOffset.UtcNow;
            var secret = await client.GetSecretAsync("Hydra-CryptoKey");
            if (secret is not null && secret.Value is not null)
            {
                // If the key was rotated after the configuration was loaded, the current Key Vault
                // value replaces it.
                if (!string.Equals(secret.Value?.Value,_config!["Hydra-CryptoKey"]))
                {
                    _logger?.LogInformation("Crypto-Key was updated during the runtime");
                    SetCryptoKey(secret.Value!.Value!);
                }
            }
            var currentVersion = secret!.Value.Properties.Version;
            await foreach (var secretVersion in client.GetPropertiesOfSecretVersionsAsync("Hydra-CryptoKey"))
            {
                // A version is kept when it is enabled and either lies inside its
                // NotBefore/ExpiresOn window or is the current version; a disabled current version
                // is skipped.
                if (secretVersion.Enabled == true && (((secretVersion.NotBefore == null || secretVersion.NotBefore <= now) && (secretVersion.ExpiresOn == null || secretVersion.ExpiresOn > now)) || string.Equals(secretVersion.Version, currentVersion, StringComparison.CurrentCultureIgnoreCase)))
                {
                    var version = await client.GetSecretAsync("Hydra-CryptoKey",secretVersion.Version);
                    secretVersions.Add(version);
                    continue;
                }
            }
            // The current version is removed because it is already _cryptoKey. The rest is ordered
            // newest first, with duplicate values dropped. Example: versions v3 (current), v2 and
            // v1 give [v2 value, v1 value], and the log reports 3 values.
            cryptoKeys = secretVersions.Where(n=>!string.Equals(n.Properties.Version, currentVersion))
                .OrderByDescending(m=>m.Properties.CreatedOn)
                .DistinctBy(x=>x.Value).Select(s=>s.Value).ToList();

            _logger?.LogInformation($"Crypto-Key version is: {currentVersion} - Number of values overall: {cryptoKeys.Count+1}");
            _cryptoKeys = cryptoKeys;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Cannot get all values of the Crypto-Key from KeyVault");
        }

    }
    
    #endregion

    #region Scenes
    
    /// <summary>
    /// Load all scenes from store
    /// </summary>
    /// <returns></returns>
    public static async Task<bool> SceneLoadAsync(bool includeDisabled=false)
    {
        // Returns false only when the repository gives no list; a failure on a single scene is
        // logged and that scene is skipped.
        List<HydraShared.Entities.Scene>? scenes = await Repository.ScenesGetAsync(includeDisabled);
       
        if (scenes is not null)
        {
            // Only the first MaxTenants scenes, in repository order, are loaded. The removal step
            // below applies the same limit, so scenes beyond it are also dropped from memory.
            foreach (var scene in scenes.Take( HydraLicense.ProductInteractionHydra.MaxTenants()))
            {
                AuthenticationScene newAuthScene = _mapper!.Map<Scene, AuthenticationScene>(scene);
                try
                {
                    // Managed identity scenes use the master tenant as both Aad and resource
                    // tenant, overwriting the values mapped from the store.
                    if ( scene.UseManagedServiceIdentity)
                    {
                        newAuthScene.UseMsi = true;
                        newAuthScene.AadTenantId = Guid.Parse(Hydra.GetMasterTenant());
                        newAuthScene.ResTenantId = newAuthScene.AadTenantId;
                        Hydra.GetMasterTenant();
                    }
                    
                    await newAuthScene.DecryptSecretsAsync();
                    
                 
                    // Insert the newAuthScene if not already in the array, otherwise update the array
                    int idx = AuthenticationScenes!.FindIndex(n => n.Id == newAuthScene.Id);
                    // An existing entry is replaced by the new instance, which drops that scene's
                    // cached clients, credentials and group cache.
                    if (idx > -1)
                    {
                        AuthenticationScenes[idx] = newAuthScene;
                        continue;
                    }

                    AuthenticationScenes!.Add(newAuthScene);
                    string authDetails = newAuthScene.UseMsi ? "MSI" : "Service Principal";
                    _logger!.LogInformation("Adding scene "+scene.DisplayName+ " with authentication "+authDetails);
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, "Cannot load scene "+scene.DisplayName);
                }
                
            }
            
            // Remove scenes from list that don't exist anymore
            try
            {
                // Walking backwards keeps the remaining indexes valid while RemoveAt shifts the
                // later entries down.
                for (int i = AuthenticationScenes!.Count-1;i>-1;i--)
                {
                    if (!scenes.Take( HydraLicense.ProductInteractionHydra.MaxTenants()).Any(n=>n.Id==AuthenticationScenes[i].Id))
                    {
                        _logger?.LogInformation("Removing scene "+AuthenticationScenes[i].DisplayName);
                        AuthenticationScenes.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Cannot remove scenes");
            }
            
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Save the scenes to store
    /// </summary>
    /// <param name="authScene"></param>
    public static async Task SceneSaveAsync(AuthenticationScene authScene)
    {
        _mapper!.Map<AuthenticationScene, HydraShared.Entities.Scene>(authScene);
        
        await Repository.ScenesSetOrUpdateAsync(authScene);
    }
    
    /// <summary>
    /// Save the scenes to store
    /// </summary>
    /// <param name="scene"></param>
    public static async Task<bool> SceneAddAsync(HydraShared.Entities.Scene scene)
    {
        // Hands the plain entity to the repository without mapping it and without touching
        // AuthenticationScenes.
        return await Repository.ScenesSetOrUpdateAsync(scene);
    }
    #endregion

    #region Crypto

    /// <summary>
    /// Change the Crypto key for the runtime
    /// </summary>
    /// <param name="key"></param>
    public static void SetCryptoKey(string key)
    {
        // Leaves only the given key in the older-key list, dropping earlier keys until
        // SetAllCryptoKeys or a rotation adds them again.
        _cryptoKey = key;
        _cryptoKeys = new List<string>(1) { key };
    }

    #endregion

    #region Other

   

    /// <summary>
    /// Get Scene name
    /// </summary>
    /// <returns></returns>
    public static string GetSceneDisplayName(Guid sceneId)
    {
        // An unknown id, or any error during the search, falls back to the id as text.
        try
        {
            var scene = AuthenticationScenes?.FirstOrDefault(n => n.Id == sceneId);
            if (scene is not null)
            {
                return scene.DisplayName;
            }
        }
        catch (Exception)
        {
        }

        return sceneId.ToString();
    }

    
    /// <summary>
    /// Get the Websocket key and generates a new one if not available
    /// </summary>
    /// <returns></returns>
    public static async Task<string> GetWebSocketKeyAsync()
    {
        // The first call creates a key if none is stored: a generated key plus a new Guid, stored
        // encrypted with the current key. Later calls return the cached plain value without going
        // to the store.
        ReloadCryptoKeysForPortal();
        if (string.IsNullOrEmpty(_webSocketKey))
        {
           var webSocketKey = await Repository.SystemStateGetAsync(SystemStateType.WebsocketKey);
           if (webSocketKey is null || string.IsNullOrEmpty(webSocketKey.Store))
           {
               webSocketKey = new SystemState()
               {
                   Id = SystemStateType.WebsocketKey,
                   Store = Tools.CryptoAes.EncryptString(Tools.CryptoAes.GenerateKey()+Guid.NewGuid(),
                       _cryptoKey)
               };
               await Repository.SystemStateSetOrUpdateAsync(webSocketKey);
           }

           _webSocketKey = Tools.CryptoAes.DecryptString(webSocketKey.Store, _cryptoKey, _cryptoKeys);
        }

        return _webSocketKey;
    }


    /// <summary>
    /// Return the scene id by the secret the agent is using to authenticate
    /// to hydra proxy
    /// </summary>
    /// <param name="secret"></param>
    /// <returns></returns>
    public static Guid GetSceneByHydraProxyAgentSecret(string secret)
    {
        // Returns the first scene whose proxy secret matches, or Guid.Empty when none matches or
        // the scan throws, for example because the list changes during the loop.
        try
        {
            foreach (var scene in AuthenticationScenes )
            {
                if(scene.IsHydraProxyAgentSecretValid(secret))
                {
                    return scene.Id;
                }
            }
        }
        catch (Exception)
        {
        }

        return Guid.Empty;
    }
    #endregion
}
