/*
 * Drives the engine's Repository, AuthenticationEngine and Hydra classes against the vault,
 * sign-in, ARM and Graph endpoints that CloudStandIn serves, plus a SQL Server reached at
 * sql.local. Seeded vault secrets and directory data shape each case, and the results are read
 * back from the vault, the database or CloudStandIn's request log. Repository and
 * AuthenticationEngine hold static state, so each test either restores it in a finally block or
 * runs inside OnCatalogAsync, which points them at a separate catalog and puts the shared
 * configuration back afterwards.
 */
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.Security.KeyVault.Secrets;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>
/// J13 database connection from the vault, J14 scenes, J15 group members, J16 crypto keys and
/// certificates, J24 app service actions: through the engine's classes against the Azure stand-in
/// (vault hydra-kv, sign-in, ARM, Graph) and the SQL Server stand-in.
/// </summary>
public class KeyVaultAndTenantTests
{
    /// <summary>
    /// Tenant and first application that the seeded app records and scenes use. App1's secret is
    /// what the engine must present to get a token for App1.
    /// </summary>
    const string Tenant = "00000000-0000-0000-0000-0000000000aa";
    const string App1 = "11111111-0000-0000-0000-000000000001", App1Secret = "hydra-app-secret-1";
    /// <summary>
    /// A new client for each use. DefaultAzureCredential(false) also tries interactive browser
    /// sign-in; the vault reads go against CloudStandIn.KeyVaultUri.
    /// </summary>
    static SecretClient Vault => new(new Uri(CloudStandIn.KeyVaultUri), new DefaultAzureCredential(false));

    /// <summary>
    /// Test configuration naming the vault. A fresh random crypto key is used unless one is given,
    /// so scenes from earlier tests cannot decrypt by accident.
    /// </summary>
    static IConfiguration KvConfig(string cryptoKey = null) => TestEngine.BuildConfiguration(new Dictionary<string, string>
    {
        ["config:KeyVaultUri"] = CloudStandIn.KeyVaultUri, ["Hydra-CryptoKey"] = cryptoKey ?? Tools.CryptoAes.GenerateKey()
    });

    /// <summary>
    /// Seeds secrets into the vault named hydra-kv. An array value seeds several versions, the last
    /// being the newest, as the J13 and J16 assertions show. An object value can carry value,
    /// enabled, deleted or contentType.
    /// </summary>
    static Task SeedSecretsAsync(Dictionary<string, object> secrets)
        => CloudStandIn.SeedAsync(new JObject { ["keyVaults"] = new JObject { ["hydra-kv"] = new JObject { ["secrets"] = JObject.FromObject(secrets) } } });

    /// <summary>
    /// SQL authentication string for the server sql.local on port 1433; the catalog selects an
    /// isolated database per test.
    /// </summary>
    static string Sql(string catalog, string user, string password) => $"Data Source=tcp:sql.local,1433;Initial Catalog={catalog};User ID={user};Password={password};";

    /// <summary>Runs on a catalog of its own (without the vault) and puts the shared Repository and AuthenticationEngine back after.</summary>
    static async Task OnCatalogAsync(string catalog, Func<Task> body)
    {
        // The engine must be started first, so that TestEngine.Configuration exists to restore
        // from in the finally block.
        await TestEngine.StartAsync();
        await Repository.InitializeAsync(TestEngine.Logger, TestEngine.BuildConfiguration(new Dictionary<string, string> { ["Hydra-DbConnectionString"] = Sql(catalog, "hydra", "Hydra-Test-1") }));
        try { await body(); }
        finally
        {
            // Restored even when the body throws; otherwise later tests would keep using the test
            // catalog and the test crypto keys.
            await Repository.InitializeAsync(TestEngine.Logger, TestEngine.Configuration);
            AuthenticationEngine.Initialize(TestEngine.Logger, TestEngine.Mapper, TestEngine.Configuration);
        }
    }

    /// <summary>
    /// Both the directory app and the resource app of the scene use the same app and ciphertext.
    /// The short random display-name suffix keeps scenes from different runs apart.
    /// </summary>
    static Scene NewScene(string app, string secretEncrypted) => new()
    {
        Id = Guid.NewGuid(), Enabled = true, DisplayName = "kv scene " + Guid.NewGuid().ToString()[..8],
        AadTenantId = Guid.Parse(Tenant), AadApplicationId = Guid.Parse(app), AadApplicationSecretEncrypted = secretEncrypted,
        ResTenantId = Guid.Parse(Tenant), ResApplicationId = Guid.Parse(app), ResApplicationSecretEncrypted = secretEncrypted
    };

    /// <summary>
    /// Returns the appid claim of the bearer token placed on the request, so a test can see which
    /// application signed in.
    /// </summary>
    static string AppIdOfToken(HttpRequestMessage request)
    {
        // A JWT's payload is its second dot-separated part in base64url; '-' and '_' are mapped
        // back to the standard base64 alphabet.
        var part = request.Headers.Authorization!.Parameter!.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a length of 22 gives (4 - 2) % 4 = 2 '=' characters, while a
        // length of 24 gives (4 - 0) % 4 = 0.
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='))))["appid"]!.ToString();
    }

    /// <summary>
    /// Seeds one app registration in the tenant, with either a client secret or a base64 public
    /// certificate as its credential.
    /// </summary>
    static object NewApp(string clientId, string secret = null, string certificate = null) => new { apps = new[] { new { clientId, tenantId = Tenant, secret, certificate } } };

    [Fact]
    public async Task J13_ConnectionStringFromTheVaultFallsBackDetectsMsiAndRotatesThePassword()
    {
        await TestEngine.StartAsync();
        // Reads the private static _connectionString by reflection; renaming that field breaks
        // this test at runtime with a null reference.
        var field = typeof(Repository).GetField("_connectionString", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var login = "kv" + Guid.NewGuid().ToString("N")[..10];
        var (good, stale) = (Sql("HydraTest", login, "Good-Passw0rd!"), Sql("HydraTest", login, "Stale-Passw0rd!"));
        new SqlConnection(good).Open(); // the login exists with the good password
        // The vault's current values are kept so the finally block can put them back for the other
        // tests.
        var (before, beforeNative) = ((await Vault.GetSecretAsync("Hydra-DbConnectionString")).Value.Value, (await Vault.GetSecretAsync("Hydra-DbConnectionString-Native")).Value.Value);
        // "stale" is last, so it is the newest version; the engine must fall back to "good" when
        // the newest login fails.
        await SeedSecretsAsync(new() { ["Hydra-DbConnectionString"] = new[] { good, stale }, ["Hydra-DbConnectionString-Native"] = good });
        var config = TestEngine.BuildConfiguration(new Dictionary<string, string> { ["config:KeyVaultUri"] = CloudStandIn.KeyVaultUri });
        try
        {
            // No managed identity for SQL: the newest version's login fails, the older one is used.
            Environment.SetEnvironmentVariable("AzureServicesAuthConnectionString", "RunAs=Developer; DeveloperTool=AzureCli");
            // With UseMsi false the engine must rely on SQL logins, and the assert after
            // initialization shows that the fallback leaves UseMsi false.
            Repository.UseMsi = false;
            await Repository.InitializeAsync(TestEngine.Logger, config);
            Assert.Contains("Password=Good-Passw0rd!", (string)field.GetValue(null));
            Assert.False(Repository.UseMsi);

            // With the managed identity the newest string is kept and used without its SQL login.
            Environment.SetEnvironmentVariable("AzureServicesAuthConnectionString", null);
            // Without AzureServicesAuthConnectionString the managed identity is available, which
            // switches UseMsi on for the same configuration.
            await Repository.InitializeAsync(TestEngine.Logger, config);
            Assert.True(Repository.UseMsi);
            // Lower-cased so a password key in any casing would be caught; under the managed
            // identity the string must carry no password.
            Assert.DoesNotContain("password", ((string)field.GetValue(null)).ToLowerInvariant());
            Assert.NotNull(await Repository.ScenesGetAsync());

            // Rotation: the native string logs in, the login gets a new password, the vault both new strings.
            Assert.Null(await Repository.EstablishSqlPassword());
            // Rotation writes both secrets, so they are read back fresh from the vault.
            var (main, native) = ((await Vault.GetSecretAsync("Hydra-DbConnectionString")).Value.Value, (await Vault.GetSecretAsync("Hydra-DbConnectionString-Native")).Value.Value);
            var password = new SqlConnectionStringBuilder(main).Password;
            // The native string keeps the original login, and both strings carry the same new
            // password of 120 characters.
            Assert.Equal((login, 120, password), (new SqlConnectionStringBuilder(native).UserID, password.Length, new SqlConnectionStringBuilder(native).Password));
            // SQL Server error 18456 is a failed login, which proves the old password no longer
            // works.
            Assert.Equal(18456, Assert.Throws<SqlException>(() => new SqlConnection(good).Open()).Number);
            new SqlConnection(main).Open();
            new SqlConnection(native).Open();

            // The second vault write fails (the native secret is soft-deleted): password and main string both stay old.
            await SeedSecretsAsync(new() { ["Hydra-DbConnectionString-Native"] = new { value = native, deleted = true } });
            // Writing the soft-deleted native secret fails, so rotation reports an error.
            Assert.NotNull(await Repository.EstablishSqlPassword());
            // The main secret was not overwritten, and the next line shows the server password was
            // not changed either.
            Assert.Equal(main, (await Vault.GetSecretAsync("Hydra-DbConnectionString")).Value.Value);
            new SqlConnection(main).Open();
        }
        finally
        {
            Environment.SetEnvironmentVariable("AzureServicesAuthConnectionString", null);
            // Restores the vault values captured at the start.
            await SeedSecretsAsync(new() { ["Hydra-DbConnectionString"] = before, ["Hydra-DbConnectionString-Native"] = beforeNative });
            await Repository.InitializeAsync(TestEngine.Logger, TestEngine.Configuration);
        }
    }

    [Fact]
    public async Task J14_ScenesLoadWithinTheLicenceDecryptRotateAppsAndReachArm()
    {
        // Two vault versions of the crypto key; newest is seeded last.
        var (older, newest) = (Tools.CryptoAes.GenerateKey(), Tools.CryptoAes.GenerateKey());
        var app2 = Guid.NewGuid().ToString();
        // Seeds the key versions before SetAllCryptoKeys loads them in the body below.
        await SeedSecretsAsync(new() { ["Hydra-CryptoKey"] = new[] { older, newest } });
        await CloudStandIn.SeedAsync(NewApp(app2, "secret-" + app2));
        // A separate catalog, so the two scenes added here do not mix with other tests' scenes.
        await OnCatalogAsync("KvScenes", async () =>
        {
            // KvConfig gets a random local crypto key, so decrypting scene secrets depends on the
            // vault versions alone.
            AuthenticationEngine.Initialize(TestEngine.Logger, TestEngine.Mapper, KvConfig());
            await AuthenticationEngine.SetAllCryptoKeys();
            var scenes = Enumerable.Range(0, 2).Select(_ => NewScene(App1, Tools.CryptoAes.EncryptString(App1Secret, older))).ToList();
            foreach (var s in scenes)
            {
                (s.ResApplication2Id, s.ResApplication2SecretEncrypted) = (Guid.Parse(app2), Tools.CryptoAes.EncryptString("secret-" + app2, newest));
                Assert.True(await AuthenticationEngine.SceneAddAsync(s));
                // Per-scene proxy secrets, named by scene id, that GetSceneByHydraProxyAgentSecret
                // maps back to the scene.
                await SeedSecretsAsync(new() { [$"Hydra-X-HydraAgent-{s.Id}-ProxySecret"] = "proxy-" + s.Id, [$"Hydra-X-HydraAgent-{s.Id}-ProxyASE"] = "ase" });
            }

            // Community licence: one tenant of the two.
            Assert.True(await AuthenticationEngine.SceneLoadAsync());
            // The community licence allows one tenant, so only one of the two added scenes is
            // loaded; which one is not fixed, hence the Contains check below.
            Assert.Equal(1, HydraLicense.ProductInteractionHydra.MaxTenants());
            var scene = Assert.Single(AuthenticationEngine.AuthenticationScenes);
            Assert.Contains(scene.Id, scenes.Select(s => s.Id));
            // Looking a scene up by its proxy secret returns the loaded scene's id.
            Assert.Equal(scene.Id, AuthenticationEngine.GetSceneByHydraProxyAgentSecret("proxy-" + scene.Id));

            // REST requests get bearer tokens of the resource apps in turn, and ARM accepts them.
            var http = new HttpClient();
            // Three identical requests, so the assertion below can observe which app signs each
            // one.
            var requests = Enumerable.Range(0, 3).Select(_ => new HttpRequestMessage(HttpMethod.Get, "https://management.azure.com/subscriptions?api-version=2022-12-01")).ToList();
            foreach (var r in requests) await scene.GetResourceAuthenticationAsync(r);
            // The tokens alternate between App1 and the second resource app, and the third request
            // returns to App1.
            Assert.Equal(new[] { App1, app2, App1 }, requests.Select(AppIdOfToken));
            // Sending the first signed request shows that ARM accepts the token and lists the
            // seeded subscription.
            Assert.Contains("Hydra Test Subscription", await (await http.SendAsync(requests[0])).EnsureSuccessStatusCode().Content.ReadAsStringAsync());

            // The ARM client built from the scene's credentials must list exactly one subscription
            // with the seeded id and read the resource group's location.
            var arm = await scene.GetAzResArmClientAsync();
            var subscription = Assert.Single(await arm!.GetSubscriptions().GetAllAsync().ToListAsync(), s => s.Data.SubscriptionId == CloudStandIn.Subscription);
            Assert.Equal("westeurope", (await subscription.GetResourceGroupAsync("rg-hydra")).Value.Data.Location.Name);

            // SaveAsync writes the changed scene, and reading the scenes back from the repository
            // proves the new name was stored.
            scene.DisplayName += " renamed";
            await scene.SaveAsync();
            Assert.Contains(await Repository.ScenesGetAsync(), s => s.Id == scene.Id && s.DisplayName == scene.DisplayName);
        });
    }

    [Fact]
    public async Task J15_GroupMembersComeFromGraphPageByPageThenFromTheCache()
    {
        // Graph data is seeded fresh under a new group id, so only the engine's own cache can
        // still hold results.
        await TestEngine.StartAsync();
        var group = Guid.NewGuid().ToString();
        // User 0 has no userPrincipalName, only an other mail, so the engine must fall back to
        // otherMails for it.
        var users = Enumerable.Range(0, 130).Select(i => new JObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["userPrincipalName"] = i == 0 ? null : $"user{i}-{group[..8]}@contoso.example",
            ["otherMails"] = new JArray(i == 0 ? new[] { $"guest-{group[..8]}@fabrikam.example" } : Array.Empty<string>())
        }).ToList();
        // 131 members: 130 users plus one id that is a nested group. The count asserted below is
        // 130, so the nested group adds no name.
        var members = users.Select(u => u["id"]!.ToString()).Append("33333333-0000-0000-0000-000000000002"); // and a nested group
        await CloudStandIn.SeedAsync(new { graph = new { users, groups = new[] { new { id = group, displayName = "kv group", members } } } });

        // Maps a Scene to the engine's AuthenticationScene. The secret is encrypted with the
        // scene's own key and must be decrypted with DecryptSecretsAsync before the scene can sign
        // in.
        var scene = TestEngine.Mapper.Map<Scene, AuthenticationEngine.AuthenticationScene>(NewScene(App1, null));
        scene.AadApplicationSecretEncrypted = scene.EncryptString(App1Secret);
        await scene.DecryptSecretsAsync();

        // 130 users is more than fits in one page at smaller page sizes, so the engine must follow
        // the pages to collect every name.
        var names = await scene.GetGroupMembers(Guid.Parse(group));
        // 130 names, one per user: 129 principal names and the guest's other mail.
        Assert.Equal(130, names!.Count);
        Assert.Contains($"guest-{group[..8]}@fabrikam.example", names);
        Assert.Contains($"user129-{group[..8]}@contoso.example", names);

        // The group changes in the directory; within the cache time the cached list is returned.
        await CloudStandIn.SeedAsync(new { graph = new { groups = new[] { new { id = group, displayName = "kv group", members = new[] { users[1]["id"]!.ToString() } } } } });
        // The directory now lists one member, but the cached list of 130 is returned unchanged.
        Assert.Equal(names, await scene.GetGroupMembers(Guid.Parse(group)));
        // A group id the directory does not know gives null, not an empty list.
        Assert.Null(await scene.GetGroupMembers(Guid.NewGuid()));
    }

    [Fact]
    public async Task J16_CryptoKeysComeFromTheVaultAndANewKeyReEncryptsEverySecret()
    {
        // Three vault versions; the middle one is seeded as disabled.
        var (older, disabled, newest) = (Tools.CryptoAes.GenerateKey(), Tools.CryptoAes.GenerateKey(), Tools.CryptoAes.GenerateKey());
        await SeedSecretsAsync(new() { ["Hydra-CryptoKey"] = new object[] { older, new { value = disabled, enabled = false }, newest } });
        // Local helper that encrypts with a named key version, so each stored secret can be placed
        // under a chosen key.
        string Enc(string text, string key) => Tools.CryptoAes.EncryptString(text, key);
        // Runs on its own catalog because EstablishNewCryptoKey rewrites every stored secret.
        await OnCatalogAsync("KvCrypto", async () =>
        {
            AuthenticationEngine.Initialize(TestEngine.Logger, TestEngine.Mapper, KvConfig());
            await AuthenticationEngine.SetAllCryptoKeys();
            // An empty scene, mapped only to reach the engine's encrypt and decrypt helpers with
            // the keys that SetAllCryptoKeys loaded.
            var probe = TestEngine.Mapper.Map<Scene, AuthenticationEngine.AuthenticationScene>(new Scene());
            Assert.Equal("now", Tools.CryptoAes.DecryptString(probe.EncryptString("now"), newest)); // the vault's newest version encrypts
            Assert.Equal("old", probe.DecryptString(Enc("old", older)));                           // older versions decrypt
            Assert.Equal("", probe.DecryptString(Enc("off", disabled)));                           // a disabled version is no key

            // Secrets everywhere, under the current and an older key.
            Assert.True(await Repository.SystemStateSetOrUpdateAsync(new SystemState { Id = SystemStateType.WebsocketKey, Store = Enc("websocket-key", older) }));
            Assert.Equal("websocket-key", await AuthenticationEngine.GetWebSocketKeyAsync());
            // Scene secrets use the newest and the older key, so re-encryption has to handle both.
            var scene = new Scene { Id = Guid.NewGuid(), Enabled = true, AadApplicationSecretEncrypted = Enc("aad", newest), ResApplication2SecretEncrypted = Enc("res2", older) };
            Assert.True(await Repository.ScenesSetOrUpdateAsync(scene));
            // Host pool passwords sit inside the serialized Configuration JSON, so re-encryption
            // must parse and rewrite the JSON, not just the entity columns.
            var config = new HostPoolConfiguration { Base = new() { ServiceDomainPwEncrypted = Enc("domain", newest) }, RolloutConfiguration = new() { JoinDomainPwEncrypted = Enc("join", older), LocalPwEncrypted = Enc("local", newest) } };
            var pool = new HostPoolEntity { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = "/subscriptions/kv/hostpools/kv", Configuration = JsonConvert.SerializeObject(config) };
            Assert.True(await Repository.HostPoolEntitiesSetAllAsync(new() { pool }));
            // The image automation password also lives inside ConfigurationJson.
            var image = new AzResourceAutomation { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = "/subscriptions/kv/images/kv", Type = AzResourceAutomationType.VmImageCreation, ConfigurationJson = JsonConvert.SerializeObject(new AzResourceAutomationVmImageCreation { ServiceDomainPwEncrypted = Enc("image", older) }) };
            Assert.True(await Repository.AzResourceAutomationsSetAsync(new() { image }));

            // Null means the new key was created and every secret was rewritten without error.
            Assert.Null(await AuthenticationEngine.EstablishNewCryptoKey());

            // Every secret is now under the new vault version alone; the old values still decrypt.
            var key = (await Vault.GetSecretAsync("Hydra-CryptoKey")).Value.Value;
            Assert.DoesNotContain(key, new[] { older, newest });
            // Decrypts with the new key alone; a value still under an older key would not yield
            // its plaintext here.
            string Dec(string text) => Tools.CryptoAes.DecryptString(text, key);
            var storedScene = (await Repository.ScenesGetAsync()).Single(s => s.Id == scene.Id);
            var storedConfig = JsonConvert.DeserializeObject<HostPoolConfiguration>((await Repository.HostPoolEntityGetAsync(pool.Id)).Configuration);
            var storedImage = JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>((await Repository.AzResourceAutomationsGetAsync(AzResourceAutomationType.VmImageCreation)).Single().ConfigurationJson);
            // Expected plaintexts in the same order as the stored values that follow.
            Assert.Equal(new[] { "websocket-key", "aad", "res2", "domain", "join", "local", "image" }, new[]
            {
                (await Repository.SystemStateGetAsync(SystemStateType.WebsocketKey)).Store, storedScene.AadApplicationSecretEncrypted, storedScene.ResApplication2SecretEncrypted,
                storedConfig.Base.ServiceDomainPwEncrypted, storedConfig.RolloutConfiguration.JoinDomainPwEncrypted, storedConfig.RolloutConfiguration.LocalPwEncrypted, storedImage.ServiceDomainPwEncrypted
            }.Select(Dec));
            // The ciphertexts written before the change still decrypt through the engine, and its
            // encryption now uses the new key.
            Assert.Equal(("aad", "res2", "now"), (probe.DecryptString(scene.AadApplicationSecretEncrypted), probe.DecryptString(scene.ResApplication2SecretEncrypted), Dec(probe.EncryptString("now"))));
            Assert.Equal("websocket-key", await AuthenticationEngine.GetWebSocketKeyAsync());
            // EstablishNewCryptoKey leaves newCryptos.flag in the exchange folder.
            Assert.True(File.Exists(Path.Combine(Config.LocalExchangePath, "newCryptos.flag")));
            // The vault's Hydra-Index value has its bit with value 2 set after the new key.
            Assert.Equal(2, int.Parse((await Vault.GetSecretAsync("Hydra-Index")).Value.Value) & 2);
        });
    }

    [Fact]
    public async Task J16_CertificateSecretByUrlSignsTheAppIn()
    {
        // Only the engine and its configuration are needed; the certificate is made below.
        await TestEngine.StartAsync();
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=kv-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day back, so it is already in force when it is used, and for thirty days.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var (app, name) = (Guid.NewGuid().ToString(), "Kv-Cert-" + Guid.NewGuid().ToString("N")[..8]);
        // The app registration holds only the public certificate (DER).
        await CloudStandIn.SeedAsync(NewApp(app, certificate: Convert.ToBase64String(cert.Export(X509ContentType.Cert))));
        // The vault secret holds the PFX with its private key, marked with the PKCS#12 content
        // type.
        await SeedSecretsAsync(new() { [name] = new { value = Convert.ToBase64String(cert.Export(X509ContentType.Pfx)), contentType = "application/x-pkcs12" } });
        // A certificate URL with a version segment. The PFX is seeded as a secret of the same
        // name, so the lookup goes by that name.
        var url = $"{CloudStandIn.KeyVaultUri}certificates/{name}/0123456789abcdef";

        // The certificate is read back with the same thumbprint and with its private key.
        var read = await AuthenticationEngine.GetCertificateAsync(url);
        Assert.Equal((cert.Thumbprint, true), (read!.Thumbprint, read.HasPrivateKey));
        // A secret that does not exist gives null rather than an exception.
        Assert.Null(await AuthenticationEngine.GetCertificateAsync(CloudStandIn.KeyVaultUri + "secrets/kv-no-such-cert"));

        // A scene whose secret is the certificate's URL signs in with a client assertion.
        var scene = TestEngine.Mapper.Map<Scene, AuthenticationEngine.AuthenticationScene>(NewScene(app, null));
        // The encrypted secret is the certificate URL itself, which DecryptSecretsAsync must
        // resolve to the certificate.
        scene.ResApplicationSecretEncrypted = scene.EncryptString(url);
        await scene.DecryptSecretsAsync();
        var message = new HttpRequestMessage(HttpMethod.Get, "https://management.azure.com/subscriptions?api-version=2022-12-01");
        // Signs in with a client assertion from the certificate; the token's appid shows the right
        // app signed in.
        await scene.GetResourceAuthenticationAsync(message);
        Assert.Equal(app, AppIdOfToken(message));
        (await new HttpClient().SendAsync(message)).EnsureSuccessStatusCode();

        // After the tokens are reset the app still signs in with its certificate.
        scene.ResetAccessTokens();
        // There is no assertion: the test passes if the new sign-in after ResetAccessTokens does
        // not throw.
        await scene.GetResourceAuthenticationAsync(new HttpRequestMessage(HttpMethod.Get, "https://management.azure.com/subscriptions?api-version=2022-12-01"));
    }

    [Fact]
    public async Task J24_AppServiceRestartSyncAndAppSettings()
    {
        // The engine must run as in an App Service for Hydra to find its own site;
        // UseAppServiceEnvironment switches CloudStandIn to that.
        await TestEngine.StartAsync();
        CloudStandIn.UseAppServiceEnvironment();
        // ARM path of the site built from the seeded subscription, resource group and
        // WEBSITE_SITE_NAME.
        var site = $"/subscriptions/{CloudStandIn.Subscription}/resourceGroups/rg-hydra/providers/Microsoft.Web/sites/hydra-engine";
        // Counts the ARM posts CloudStandIn recorded to the site path plus the action, compared
        // case-insensitively.
        async Task<int> Posts(string action) => (await CloudStandIn.ReceivedAsync("arm-post")).Count(p => string.Equals((string)p["resourcePath"], site + action, StringComparison.OrdinalIgnoreCase));
        // Counts before the calls, since the request log also holds earlier tests' posts.
        var (restarts, syncs) = (await Posts("/restart"), await Posts("/sync"));

        Assert.True(await Hydra.AppServiceRestart());
        Assert.True(await Hydra.AppServiceSync());
        // Together the two calls add two restart posts and one sync post.
        Assert.Equal((restarts + 2, syncs + 1), (await Posts("/restart"), await Posts("/sync")));

        // A setting already there (any case) is left alone, and nothing is written.
        async Task<JToken[]> Writes() => (await CloudStandIn.ReceivedAsync("arm-write")).Where(w => string.Equals((string)w["resourcePath"], site + "/config/appsettings", StringComparison.OrdinalIgnoreCase)).ToArray();
        var writes = (await Writes()).Length;
        // The key differs from the existing config:KeyVaultUri only in case, so it counts as
        // already set and no write is made.
        Assert.True(await Hydra.AppServiceSetAppSettingsIfNotSetSync(new() { ["CONFIG:KEYVAULTURI"] = "https://other.vault.azure.net/" }));
        Assert.Equal(writes, (await Writes()).Length);

        // A new one is added to the existing ones (the engine then waits for the restart it causes).
        var key = "KvTest-" + Guid.NewGuid().ToString("N")[..8];
        // Not awaited: the call writes the settings and then waits for the restart, so its task is
        // kept to check that it is still running.
        var adding = Hydra.AppServiceSetAppSettingsIfNotSetSync(new() { [key] = "on", ["WEBSITE_RUN_FROM_PACKAGE"] = "0" });
        // Polls up to 100 times every 100 ms, about ten seconds, for a new settings write.
        for (var i = 0; i < 100 && (await Writes()).Length == writes; i++) await Task.Delay(100);
        // Exactly one new write, whose body holds the full settings set.
        var settings = Assert.Single((await Writes()).Skip(writes))["body"]!["properties"]!;
        // The new key is added; WEBSITE_RUN_FROM_PACKAGE stays "1" though "0" was asked for; and
        // the existing config:KeyVaultUri is carried along in the write.
        Assert.Equal(("on", "1", CloudStandIn.KeyVaultUri), ((string)settings[key], (string)settings["WEBSITE_RUN_FROM_PACKAGE"], (string)settings["config:KeyVaultUri"]));
        // The call is still waiting, because no restart has followed the write.
        Assert.False(adding.IsCompleted);
    }
}
