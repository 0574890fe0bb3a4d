/*
 * Checks engine services that go over the network against CloudStandIn, reading back what it
 * recorded by kind (winget, teams, license, arm-post). Because records from other tests stay in
 * that list, each test counts only new records or those matching its own path or marker. Covered
 * are the winget list and its cache file, Teams messages, the alert for a rejected service
 * principal, and licence refresh with refusal of a forged stored licence. Also covered are the US
 * version, installation date, App Service restart, and the HTTP clients with their retry handler.
 * Global settings a test changes are put back in finally blocks.
 */
using System.Net;
using System.Text;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolteTra.ProductInteractionClasses;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>
/// J25 winget list, J23 Teams message, J17 service principal alert, J22 licence, US version and
/// installation date, J26 HTTP clients with retry; against the Azure stand-in.
/// </summary>
public class EngineServicesTests
{
    private const string Tenant = "00000000-0000-0000-0000-0000000000aa";
    private const string App = "11111111-0000-0000-0000-000000000001";

    /// <summary>
    /// Keeps one kind of record that matches, so assertions see only this test's path or marker.
    /// </summary>
    private static async Task<List<JToken>> ReceivedAsync(string kind, Func<JToken, bool> match) =>
        (await CloudStandIn.ReceivedAsync(kind)).Where(match).ToList();

    /// <summary>
    /// Swaps the shared TeamsWebHook while run executes and restores the previous value even when
    /// run throws.
    /// </summary>
    private static async Task<T> WithTeamsWebHook<T>(string hook, Func<Task<T>> run)
    {
        var old = Config.GlobalConfig.TeamsWebHook;
        Config.GlobalConfig.TeamsWebHook = hook;
        try { return await run(); }
        finally { Config.GlobalConfig.TeamsWebHook = old; }
    }

    [Fact]
    public async Task WingetListIsDownloadedReadAndCachedForADay()
    {
        await TestEngine.StartAsync();
        await CloudStandIn.SeedAsync(new { winget = new[] { new { id = "Hydra.J25Tool", name = "Hydra J25 Tool", versions = new[] { "1.0", "1.1" } } } });
        // The cache is deleted so the first call must download; downloads holds the earlier count,
        // since the record list is shared.
        var cache = Path.GetTempPath() + "\\msix-source.json";
        File.Delete(cache);
        var downloads = (await CloudStandIn.ReceivedAsync("winget")).Count;

        var apps = await Winget.Winget.GetWinGetPackages();

        Assert.NotNull(apps);
        Assert.Single(apps, a => a.Id == "Hydra.J25Tool" && a.Name == "Hydra J25 Tool");
        Assert.Single(apps, a => a.Id == "7zip.7zip" && a.Name == "7-Zip");
        // Names must come back sorted in ordinal order.
        Assert.Equal(apps.Select(a => a.Name).OrderBy(n => n, StringComparer.Ordinal), apps.Select(a => a.Name));
        Assert.Equal(downloads + 1, (await CloudStandIn.ReceivedAsync("winget")).Count);

        // A second call within the day is served from the cache, so no download is added.
        var cached = await Winget.Winget.GetWinGetPackages();
        Assert.Equal(apps.Select(a => a.Id), cached.Select(a => a.Id));
        Assert.Equal(downloads + 1, (await CloudStandIn.ReceivedAsync("winget")).Count);

        // Moving LastUpdate two days back makes the cache stale, so the third call downloads
        // again.
        var stale = JObject.Parse(File.ReadAllText(cache));
        stale["LastUpdate"] = DateTime.UtcNow.AddDays(-2);
        File.WriteAllText(cache, stale.ToString());
        Assert.Equal(apps.Count, (await Winget.Winget.GetWinGetPackages()).Count);
        Assert.Equal(downloads + 2, (await CloudStandIn.ReceivedAsync("winget")).Count);
    }

    [Fact]
    public async Task TeamsMessageCarriesTenantHeaderAndEachMessage()
    {
        await TestEngine.StartAsync();
        var path = "/webhookb2/j23-" + Guid.NewGuid();

        await WithTeamsWebHook("https://webhook.office.com" + path, async () =>
        {
            await Hydra.SendTeamsMessage("Tenant J23", "Host pool full", new List<string> { "First line", "Second line" });
            return true;
        });
        var all = (await CloudStandIn.ReceivedAsync("teams")).Count;
        // With no webhook set nothing is posted, so the total count of teams records stays the
        // same.
        await WithTeamsWebHook(null, async () =>
        {
            await Hydra.SendTeamsMessage("Tenant J23", "Not sent", new List<string> { "Nothing" });
            return true;
        });

        Assert.Equal(all, (await CloudStandIn.ReceivedAsync("teams")).Count);
        var post = Assert.Single(await ReceivedAsync("teams", p => (string)p["path"] == path));
        // Collects every text value in the card body: the tenant and title header must be among
        // them, and the two messages must be the last two, in order.
        var texts = post["body"]["attachments"][0]["content"]["body"].SelectTokens("$..text").Select(t => (string)t).ToList();
        Assert.Contains(" Tenant J23:  Host pool full", texts);
        Assert.Equal(new[] { "First line", "Second line" }, texts.TakeLast(2));
    }

    [Fact]
    public async Task RejectedServicePrincipalWritesNoticeAndAlertsOnce()
    {
        await TestEngine.StartAsync();
        var path = "/webhookb2/j17-" + Guid.NewGuid();
        var auth = new AuthenticationEngine.AuthenticationScene
        {
            Id = Guid.NewGuid(), DisplayName = "Tenant J17", AadTenantId = Guid.Parse(Tenant), AadApplicationId = Guid.Parse(App)
        };
        // A secret the principal does not accept, so this scene's ARM calls are refused.
        auth.TestSecret("not-the-secret");
        var share = $"/subscriptions/{CloudStandIn.Subscription}/resourceGroups/rg-j17/providers/Microsoft.Storage/storageAccounts/j17/fileServices/default/shares/profiles";

        // Two calls with the same rejected principal: both return false, yet only one notification
        // and one Teams alert may result.
        var results = await WithTeamsWebHook("https://webhook.office.com" + path, async () => new[]
        {
            await AzureResources.FileShareQuotaSet(share, 100, auth, TestEngine.Logger),
            await AzureResources.FileShareQuotaSet(share, 100, auth, TestEngine.Logger),
        });

        Assert.Equal(new[] { false, false }, results);
        var notice = Assert.Single(await Repository.SystemNotificationsActiveGetAsync(), n => n.Scene == auth.Id);
        Assert.Equal(SystemNotificationType.PrincipalIssue, notice.Type);
        Assert.Contains("Tenant J17", notice.Message);
        var alert = Assert.Single(await ReceivedAsync("teams", p => (string)p["path"] == path));
        Assert.Contains("Tenant J17:  Critical error", alert["body"].ToString());

        var other = new AuthenticationEngine.AuthenticationScene { Id = Guid.NewGuid(), DisplayName = "Tenant J17 other" };
        // A timeout is not a rejection of the principal, so no notification is stored for this
        // scene.
        await other.ServicePrincipalInvalidLoggingTest(new HttpRequestException("The operation timed out"));
        Assert.DoesNotContain(await Repository.SystemNotificationsActiveGetAsync(), n => n.Scene == other.Id);
    }

    private static void UseLicenceSettings()
    {
        // appsettings.json beside the test binaries supplies the backend URL and public key, and
        // HydraLicense is initialized again with them.
        var settings = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
        Config.LicenseBackendUrl = settings["LicenseBackendUrl"];
        Config.LicensePublicKey = settings["LicensePublicKey"];
        HydraLicense.Initialize(TestEngine.Logger);
    }

    [Fact]
    public async Task RefusedLicenceKeepsCommunityLimitsAndForgedLicenceIsRefused()
    {
        await TestEngine.StartAsync();
        UseLicenceSettings();
        var asked = (await CloudStandIn.ReceivedAsync("license")).Count;

        // force makes the refresh ask the backend; the refused answer keeps the community limits
        // of 1 tenant and 5 session hosts.
        await HydraLicense.UpdateLicenseAsync(3, force: true);

        Assert.True((await CloudStandIn.ReceivedAsync("license")).Count > asked);
        Assert.Equal((1, 5), (HydraLicense.ProductInteractionHydra.MaxTenants(), HydraLicense.ProductInteractionHydra.MaxSessionHosts()));
        var state = await Repository.SystemStateGetAsync(SystemStateType.License);
        Assert.Contains("couldn't be refreshed for a while and is now invalid", state.Message);
        Assert.True(state.ShowMessage);
        // The refresh also leaves ExtendedVersion stored as 1.
        Assert.Equal("1", (await Repository.SystemStateGetAsync(SystemStateType.ExtendedVersion)).Store);

        var forged = new ProductInteractionHydra(HydraLicense.ProductInteractionHydra.Id) { IsLicensed = true, ValidTo = DateTime.UtcNow.AddYears(1) };
        // Same payload-dot-signature shape as the RSA test in CoreTests, but the signature part
        // was not produced by signing the payload, so the licence must stay unlicensed.
        state.Store = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(forged))) + "." + Convert.ToBase64String(new byte[256]);
        await Repository.SystemStateSetOrUpdateAsync(state);
        await HydraLicense.UpdateLicenseAsync();

        Assert.False(HydraLicense.ProductInteractionHydra.IsLicensedAndValid());
        Assert.Equal(1, HydraLicense.ProductInteractionHydra.MaxTenants());
        // forged was built with the current Id, so this only checks the Id is kept.
        Assert.Equal(forged.Id, HydraLicense.ProductInteractionHydra.Id);
    }

    [Fact]
    public async Task UsVersionFollowsStoredCountryCodeUnlessExtended()
    {
        await TestEngine.StartAsync();
        // Stores the ExtendedVersion flag that IsUsVersion consults.
        Task Extended(string flag) => Repository.SystemStateSetOrUpdateAsync(new SystemState { Id = SystemStateType.ExtendedVersion, Store = flag });

        await Extended("0");
        // With flag 0 the expectations are: DE with the second argument gives false, US without it
        // gives false, us with it gives true regardless of case, and the call without arguments
        // then gives true.
        Assert.False(await Hydra.IsUsVersion("DE", true));
        Assert.False(await Hydra.IsUsVersion("US"));
        Assert.True(await Hydra.IsUsVersion("us", true));
        Assert.True(await Hydra.IsUsVersion());
        Assert.True(Hydra.TenantCountryCodeExist);
        await Extended("1");
        // Flag 1 turns the US version off, whatever country code is stored.
        Assert.False(await Hydra.IsUsVersion());
    }

    [Fact]
    public async Task InstallationDateIsTheMarkerFileCreation()
    {
        await TestEngine.StartAsync();
        // home points to a folder under TestEngine.Folder for this test and is restored in
        // finally.
        var old = Environment.GetEnvironmentVariable("home");
        Environment.SetEnvironmentVariable("home", Path.Combine(TestEngine.Folder, "home"));
        try
        {
            // The marker file is written now, so the date InstallationDate reads from it must fall
            // within the last few minutes.
            File.WriteAllText(Environment.GetEnvironmentVariable("home") + "\\pid.y.collect", "DE", Encoding.UTF32);
            Assert.InRange(await Hydra.InstallationDate(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
        }
        finally { Environment.SetEnvironmentVariable("home", old); }
    }

    [Fact]
    public async Task AppServiceRestartBuildsItsClientAgainAfterAFailedSetup()
    {
        await TestEngine.StartAsync();
        CloudStandIn.UseAppServiceEnvironment();
        // Clears the cached ARM client and engine resource id, so the restart has to build them
        // from scratch.
        foreach (var field in new[] { "_engineArmClient", "_engineResourceId" })
            typeof(Hydra).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        var site = $"/subscriptions/{CloudStandIn.Subscription}/resourceGroups/rg-hydra/providers/Microsoft.Web/sites/hydra-engine/restart";
        // Counts recorded POSTs to this site's restart path, compared without regard to case.
        async Task<int> Restarts() => (await ReceivedAsync("arm-post", p => string.Equals((string)p["resourcePath"], site, StringComparison.OrdinalIgnoreCase))).Count;
        var restarts = await Restarts();

        // CloudStandIn does not serve this cloud, so the subscription lookup fails and no restart
        // is posted; the variable is cleared in finally.
        Environment.SetEnvironmentVariable("AzureAd:Cloud", "AzureChinaCloud"); // not served here: the subscription lookup fails
        try { await Hydra.AppServiceRestart(); }
        finally { Environment.SetEnvironmentVariable("AzureAd:Cloud", null); }
        Assert.Equal(restarts, await Restarts());

        // After the failed attempt, the client is built again and exactly one restart is posted.
        Assert.True(await Hydra.AppServiceRestart());
        Assert.Equal(restarts + 1, await Restarts());
    }

    [Fact]
    public async Task HttpClientsReachTheStandIn()
    {
        var marker = "j26-" + Guid.NewGuid();
        var url = "https://license.hydra.local/api/license?source=" + marker;
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        // GetClient hands out the same instance on consecutive calls.
        Assert.Same(HydraHttpStaticClient.GetClient(), HydraHttpStaticClient.GetClient());
        // All three clients reach the licence host, which answers this request with 403; three
        // records with the marker show each request went out.
        foreach (var client in new[] { HydraHttpStaticClient.GetClient(), new HydraHttpClient(factory).Client, new GetHydraWebClient(factory).Client })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(url)).StatusCode);

        Assert.Equal(3, (await ReceivedAsync("license", p => ((string)p["query"]).Contains(marker))).Count);
    }

    [Fact]
    public void ConcurrentCallsAtTheDailySwapAreHandedClientsNotDisposed()
    {
        var lastUpdate = typeof(HydraHttpStaticClient).GetField("_lastUpdate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        for (var round = 0; round < 300; round++)
        {
            // MinValue makes every GetClient call in this round due for the daily swap.
            lastUpdate.SetValue(null, DateTime.MinValue);
            // The barrier releases the four threads together, so their GetClient calls race over
            // the swap; 300 rounds repeat the race.
            using var start = new Barrier(4);
            var clients = new HttpClient[4];
            var threads = Enumerable.Range(0, 4).Select(i => new Thread(() => { start.SignalAndWait(); clients[i] = HydraHttpStaticClient.GetClient(); })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            foreach (var client in clients) client.CancelPendingRequests(); // throws once disposed
        }
    }

    /// <summary>
    /// Counts each attempt that RetryHandler passes to the inner handler.
    /// </summary>
    private sealed class SendCounter(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        public int Sends;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sends++;
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task RetryHandlerRetriesFailingStatusThenGivesUp()
    {
        var counter = new SendCounter(new HttpClientHandler());
        var client = new HttpClient(new RetryHandler(counter));
        var request = new HttpRequestMessage(HttpMethod.Get, "https://license.hydra.local/api/license?source=j26-retry");
        // A 64 KiB header makes the server answer 431 every time. Three sends mean two retries
        // before the last response is returned.
        request.Headers.Add("x-j26-padding", new string('x', 64 * 1024));

        Assert.Equal(HttpStatusCode.RequestHeaderFieldsTooLarge, (await client.SendAsync(request)).StatusCode);
        Assert.Equal(3, counter.Sends);

        counter = new SendCounter(new HttpClientHandler());
        // Nothing accepts connections on loopback port 1, so after three attempts the
        // HttpRequestException reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient(new RetryHandler(counter)).GetAsync("http://127.0.0.1:1/"));
        Assert.Equal(3, counter.Sends);
    }
}
