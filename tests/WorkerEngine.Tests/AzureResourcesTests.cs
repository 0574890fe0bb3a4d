/*
 * Exercises AzureResources against the Azure endpoints that CloudStandIn seeds and records:
 * subscriptions, regions, VM sizes and SKUs, resource groups, host pool scaling, file shares with
 * their quotas and open handles, and compute quota requests. Each test first calls SceneAsync,
 * which starts the engine, leaves only this class's scene enabled and loads its managed-identity
 * authentication. It then passes that scene's AuthenticationScene to every call. Data a test
 * changes gets a random eight-character tag (share names, locations, VM families), so tests
 * sharing the seeded state do not disturb each other. The quota tests reach private static state
 * of QuotaHandling by reflection to age tracked requests and to clear the in-memory family lookup.
 */
using System.Collections;
using System.Reflection;
using HydraShared;
using HydraShared.Entities;
using Xunit;
using EngineAction = HydraShared.Entities.Action;
using static HydraShared.AzureResources.QuotaHandling;

namespace WorkerEngine.Tests;

/// <summary>J18 subscriptions, regions, sizes, SKUs, resource groups, native scaling; J19 file shares; J20 compute quota — AzureResources against the ARM and file-service stand-ins.</summary>
public class AzureResourcesTests : IAsyncLifetime
{
    /// <summary>
    /// The subscription id CloudStandIn serves; Account and Pools are full resource ids built on
    /// it.
    /// </summary>
    internal const string Sub = CloudStandIn.Subscription;
    internal const string Account = "/subscriptions/" + Sub + "/resourceGroups/rg-avd-hosts/providers/Microsoft.Storage/storageAccounts/hydrastorage01";
    /// <summary>
    /// Ends in a slash, so a host pool name can be appended to form a host pool resource id.
    /// </summary>
    internal const string Pools = "/subscriptions/" + Sub + "/resourceGroups/rg-avd-hosts/providers/Microsoft.DesktopVirtualization/hostPools/";
    /// <summary>
    /// A fixed id, so SceneAsync and SceneOffAsync find the same stored scene in every test.
    /// </summary>
    static readonly Guid SceneId = new("a7a7a7a7-0000-4000-8000-000000000018");
    /// <summary>
    /// One correlation shared by every call in the class.
    /// </summary>
    static readonly Correlation Corr = new();

    /// <summary>
    /// The scene as the engine loads it: stored, then SceneLoadAsync (managed identity, global endpoints).
    /// The community licence loads only the first enabled scene, so other tests' scenes are switched off.
    /// </summary>
    internal static async Task<AuthenticationEngine.AuthenticationScene> SceneAsync()
    {
        // Order matters: engine started, App Service variables set, other scenes disabled, this
        // scene stored, then loaded. SceneLoadAsync must return true or the test stops here.
        await TestEngine.StartAsync();
        CloudStandIn.UseAppServiceEnvironment();
        // Every stored scene except this one is disabled and saved, so the one enabled scene the
        // licence allows is SceneId.
        foreach (var other in (await Repository.ScenesGetAsync()).Where(s => s.Id != SceneId))
        {
            other.Enabled = false;
            await Repository.ScenesSetOrUpdateAsync(other);
        }
        // An upsert, so a scene left disabled by SceneOffAsync is enabled again on the next test.
        await Repository.ScenesSetOrUpdateAsync(new Scene { Id = SceneId, Enabled = true, DisplayName = "ARM tests", UseManagedServiceIdentity = true });
        Assert.True(await AuthenticationEngine.SceneLoadAsync());
        // Single throws if the load produced no scene with this id, or more than one.
        return AuthenticationEngine.AuthenticationScenes.Single(s => s.Id == SceneId);
    }

    /// <summary>Switched off after each test, so that later tests load scenes of their own.</summary>
    internal static async Task SceneOffAsync()
    {
        // The row is kept and only disabled, so the next SceneAsync can enable it again.
        var scene = await Repository.SceneGetAsync(SceneId);
        scene.Enabled = false;
        await Repository.ScenesSetOrUpdateAsync(scene);
    }

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// xUnit builds an instance per test and calls DisposeAsync after each one, so the scene is
    /// disabled after every test, failed ones included.
    /// </summary>
    public Task DisposeAsync() => SceneOffAsync();

    [Fact]
    public async Task SubscriptionsRegionsSizesSkusGroupsAndScaling()
    {
        var auth = await SceneAsync();
        var log = TestEngine.Logger;

        Assert.Contains(await AzureResources.SubscriptionsListAsync(auth, log), s => s.SubscriptionId == Sub && s.DisplayName == "Hydra Test Subscription" && s.State == "Enabled");
        var regions = await AzureResources.LocationsAsync(Sub, auth, log, Corr);
        Assert.Contains(regions, r => r.Name == "westeurope" && r.DisplayName == "West Europe");
        // The region list is expected to leave out entries named europe and global.
        Assert.DoesNotContain(regions, r => r.Name is "europe" or "global");

        var sizes = await AzureResources.VmSizesAsync(Sub, "northeurope", auth, log);
        Assert.Equal(4, sizes.Single(s => s.Name == "Standard_D4s_v5").NumberOfCores);
        // The overload without subscription and location still lists the GPU size with its memory.
        Assert.Contains(await AzureResources.VmSizesAsync(auth, log), s => s.Name == "Standard_NV12ads_A10_v5" && s.MemoryInMB == 112640);
        var skus = await AzureResources.VmSkusAsync(Sub, "northeurope", auth, log);
        // Order sorts the names, so the check does not depend on the order of the listing.
        Assert.Equal(new[] { "Standard_D2s_v5", "Standard_D4s_v5" }, skus.Select(s => s.Name).Order());
        Assert.Contains(await AzureResources.VmSkusAsync(auth, log), s => s.Name == "Standard_E4s_v5" && s.Family == "standardESv5Family");

        var arm = await auth.GetAzResArmClientAsync();
        // The method takes a SubscriptionResource from the scene's ARM client rather than an id
        // string.
        var groups = await AzureResources.GetResourceGroupsNameAndIdOnlyAsync(arm.GetSubscriptionResource(new Azure.Core.ResourceIdentifier("/subscriptions/" + Sub)));
        Assert.Contains(groups, g => g.Name == "rg-avd-hosts" && g.Id == "/subscriptions/" + Sub + "/resourceGroups/rg-avd-hosts");

        // Takes a full host pool resource id; the served data gives true for hp-pooled and false
        // for hp-personal.
        Assert.True(await AzureResources.IsNativeScalingEnabledAsync(Pools + "hp-pooled", auth, log));
        Assert.False(await AzureResources.IsNativeScalingEnabledAsync(Pools + "hp-personal", auth, log));
    }

    [Fact]
    public async Task FileSharesQuotaHandlesAndUsageReport()
    {
        var auth = await SceneAsync();
        var log = TestEngine.Logger;
        // Eight random hex characters keep this run's share names and handle ids apart from those
        // of other runs.
        var name = "arm" + Guid.NewGuid().ToString("N")[..8];
        var (shareA, shareB) = (Account + "/fileServices/default/shares/" + name + "a", Account + "/fileServices/default/shares/" + name + "b");
        // Share A has quota 100 and 32212254720 usage bytes (30 × 1024³, reported below as 30 GB);
        // share B has quota 10 and 5368709120 bytes (5 × 1024³, 5 GB). Handles are keyed by
        // account name, slash, share name. Each HandleId is 1 or 2 plus name without its first
        // three characters, so the ids differ within the run and between runs.
        await CloudStandIn.SeedAsync(new
        {
            resources = new object[] { new { id = shareA, properties = new { shareQuota = 100, shareUsageBytes = 32212254720L } }, new { id = shareB, properties = new { shareQuota = 10, shareUsageBytes = 5368709120L } } },
            fileHandles = new Dictionary<string, object[]>
            {
                ["hydrastorage01/" + name + "a"] = new object[]
                {
                    new { HandleId = "1" + name[3..], Path = "Profile_eve/Profile_eve.vhdx", SessionId = "1", ClientIp = "10.0.1.6:49802", OpenTime = "Mon, 06 May 2024 08:00:00 GMT" },
                    new { HandleId = "2" + name[3..], Path = "Profile_dan/Profile_dan.vhdx", SessionId = "2", ClientIp = "10.0.1.7:49803", OpenTime = "Mon, 06 May 2024 08:00:00 GMT" }
                }
            }
        });

        // Raises B from 10 to 20 first, so the filtered report below must show 20, not the seeded
        // 10.
        Assert.True(await AzureResources.FileShareQuotaSet(shareB, 20, auth, log, Corr));
        // The id list filters the account's shares, so only A comes back.
        var shares = await AzureResources.FileSharesAsync(Account, new List<string> { shareA }, auth, log, Corr);
        var a = shares.Single();
        Assert.Equal((shareA, 100L, 32212254720L), (a.Id, a.Properties.ShareQuota, a.Properties.ShareUsageBytes));
        // A report filtered to one share, before any unfiltered call for the account: that share alone, with its usage.
        var filtered = (await AzureResources.GetStorageAccountShareUsagesAsync(new List<Guid> { SceneId }, new List<string> { shareB }, false, false, log)).Single();
        // UsageGb 5 is 5368709120 bytes divided by 1024³.
        Assert.Equal((shareB, 20L, 5L), (filtered.ResourceId, filtered.QuotaGb, filtered.UsageGb));

        // Handles are looked up by scene, account resource id and bare share name, not by share
        // resource id.
        var handles = await AzureResources.FileSharesOpenFilesAsync(SceneId, Account, name + "a", auth, log, Corr);
        Assert.Equal(new[] { "Profile_dan/Profile_dan.vhdx", "Profile_eve/Profile_eve.vhdx" }, handles.Select(h => h.Path).Order());
        // Only the handle picked by the Contains filter is closed; the next listing must still
        // hold the other.
        Assert.True(await AzureResources.FileSharesOpenFileCloseAsync(SceneId, Account, name + "a", handles.Where(h => h.Path.Contains("eve")).ToList(), auth, log, Corr));
        Assert.Equal("Profile_dan/Profile_dan.vhdx", (await AzureResources.FileSharesOpenFilesAsync(SceneId, Account, name + "a", auth, log, Corr)).Single().Path);
        // CloudStandIn records the close under handles-closed; exactly one record for this share
        // with one closed handle shows a single close was sent.
        Assert.Equal(1, (await CloudStandIn.ReceivedAsync("handles-closed")).Count(r => (string)r["body"]["share"] == name + "a" && (int)r["body"]["closed"] == 1));
        // A share that is not there: no handles known (null, not empty) and no quota set.
        Assert.Null(await AzureResources.FileSharesOpenFilesAsync(SceneId, Account, name + "x", auth, log, Corr));
        // Setting the quota of a missing share returns false rather than throwing.
        Assert.False(await AzureResources.FileShareQuotaSet(Account + "/fileServices/default/shares/" + name + "x", 20, auth, log, Corr));

        // An enabled automation on share A whose last run failed; the report below must flag A
        // with Warning and leave B, which has no automation, unflagged.
        await Repository.AzResourceAutomationsSetAsync(new List<AzResourceAutomation>
        {
            new() { Id = Guid.NewGuid(), Enabled = true, Scene = SceneId, ResourceId = shareA, Type = AzResourceAutomationType.StorageAccountFileShare, LastRunOk = false, LastRunTimeUtc = DateTime.UtcNow, ConfigurationJson = "{}", LastRunMessage = "resize failed" }
        });
        // An empty scene list and a null filter still return this scene's shares, as the Single
        // lookups below require.
        var usages = await AzureResources.GetStorageAccountShareUsagesAsync(new List<Guid>(), null, true, true, log);
        var usageA = usages.Single(u => u.ResourceId == shareA);
        // SceneName comes from the stored DisplayName, and Name is the storage account, not the
        // share.
        Assert.Equal((SceneId, "ARM tests", "hydrastorage01", 100L, 30L, true), (usageA.Scene, usageA.SceneName, usageA.Name, usageA.QuotaGb, usageA.UsageGb, usageA.Warning));
        Assert.Equal((false, 5L), (usages.Single(u => u.ResourceId == shareB).Warning, usages.Single(u => u.ResourceId == shareB).UsageGb));
    }

    [Fact]
    public async Task ArmListsAreReadAcrossPages()
    {
        var auth = await SceneAsync();
        var loc = "armpages" + Guid.NewGuid().ToString("N")[..8];
        // 150 sizes for a fresh location, with cores 1 to 150, so one assertion checks both that
        // every entry across all pages is returned and that their order is kept.
        await CloudStandIn.SeedAsync(new { vmSizes = new Dictionary<string, object> { [loc] = Enumerable.Range(1, 150).Select(i => new { name = "Standard_P" + i, numberOfCores = i }) } });

        Assert.Equal(Enumerable.Range(1, 150), (await AzureResources.VmSizesAsync(Sub, loc, auth, TestEngine.Logger)).Select(s => s.NumberOfCores));
    }

    /// <summary>A location of its own per test, with a VM size of a family of its own, so that quota changes stay within the test.</summary>
    static async Task<(string Location, string Size, string Family)> QuotaLocationAsync(int familyLimit, int familyUsed)
    {
        // The tag makes location, size and family unique. The SKU gives the size 4 vCPUs. The
        // usages seed regional cores at 8 of 100, low-priority cores at 0 of 10, and the family
        // with the given limit and usage and a maximum of 500.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var (loc, size, family) = ("armtest" + tag, "Standard_T4_" + tag, "standardT" + tag + "Family");
        await CloudStandIn.SeedAsync(new
        {
            skus = new[] { new { resourceType = "virtualMachines", name = size, family, locations = new[] { loc }, capabilities = new[] { new { name = "vCPUs", value = "4" } } } },
            usages = new Dictionary<string, object>
            {
                [loc] = new object[]
                {
                    new { name = new { value = "cores", localizedValue = "Total Regional vCPUs" }, currentValue = 8, limit = 100, unit = "Count" },
                    new { name = new { value = "lowPriorityCores", localizedValue = "Total Regional Low-priority vCPUs" }, currentValue = 0, limit = 10, unit = "Count" },
                    new { name = new { value = family, localizedValue = "Test Family vCPUs" }, currentValue = familyUsed, limit = familyLimit, unit = "Count", maxLimit = 500 }
                }
            }
        });
        return (loc, size, family);
    }

    /// <summary>Lets the 30 seconds pass after which a tracked quota request is asked again.</summary>
    static void AgeTrackedRequests()
    {
        // _processings holds the tracked quota requests; each LastUpdated is moved a minute back,
        // past the 30-second wait. The next state query then asks the service again. If the field
        // or property is renamed, this throws.
        var tracked = (IDictionary)typeof(AzureResources.QuotaHandling).GetField("_processings", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var p in tracked.Values) p.GetType().GetProperty("LastUpdated")!.SetValue(p, DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task VmSizeInfoFromSkusThenFromItsCacheFile()
    {
        var auth = await SceneAsync();
        // Limit 24 and usage 0: only the SKU data matters here.
        var (loc, size, family) = await QuotaLocationAsync(24, 0);

        // The first lookup reads the SKUs and writes AzureVmFamily.json under
        // Config.LocalDataPath, which must then hold the size in lower case.
        var sku = await GetVmSizeInfoAsync(size, Sub, loc, auth, TestEngine.Logger);
        Assert.Equal((family, 4), (sku.Family, sku.Cores));
        Assert.Contains(size.ToLower(), File.ReadAllText(Path.Combine(Config.LocalDataPath, "AzureVmFamily.json")));

        // A new start reads the cache file: the SKU is found even where the subscription lists none.
        typeof(AzureResources.QuotaHandling).GetField("_vm2Family", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // With _vm2Family cleared and a subscription other than Sub, the size can only be found in
        // the cache file.
        var cached = await GetVmSizeInfoAsync(size, "00000000-0000-0000-0000-0000000000ff", loc, auth, TestEngine.Logger);
        Assert.Equal((family, 4), (cached.Family, cached.Cores));
        // A size in no SKU list and not in the cache gives null.
        Assert.Null(await GetVmSizeInfoAsync("Standard_None_" + loc, Sub, loc, auth, TestEngine.Logger));
    }

    [Fact]
    public async Task QuotaRequestIsTrackedToItsEndAndItsActionStored()
    {
        var auth = await SceneAsync();
        var log = TestEngine.Logger;
        var (loc, _, family) = await QuotaLocationAsync(24, 12);
        // Family usage reads back as the seeded limit 24 and usage 12.
        Assert.Equal((24, 12), (await GetSubscriptionComputeUsageAsync(Sub, loc, auth, log, Corr)).Where(u => u.Name.Value == family).Select(u => (u.Limit, u.CurrentValue)).Single());

        // The action is stored first, so the quota request can carry its id and set its state when
        // the request ends.
        var action = new EngineAction { Scene = SceneId, Type = ActionType.AzResourceAutomationAzVmQuota, State = ActionState.Running, CreatedFrom = "tests" };
        Assert.True(await Repository.ActionSetOrUpdateAsync(action));
        // Asks to raise the family limit from 24 to 40; ResultObj holds the service's
        // QuotaRequestResponse.
        var set = await SetSubscriptionComputeQuotaAsync(Sub, loc, family, 40, action.Id, auth, log, Corr);
        Assert.True(set.Success, set.Message);
        var request = (QuotaRequestResponse)set.ResultObj;
        Assert.Equal(("InProgress", 40), (request.Properties.ProvisioningState, request.Properties.Limit.Value));
        Assert.Equal(QuotaState.InProgress, await GetSubscriptionComputeQuotaStateAsync(Sub, loc, family, auth, log, Corr));
        // While the first request is tracked as in progress, a second request for the same family
        // is refused.
        Assert.False((await SetSubscriptionComputeQuotaAsync(Sub, loc, family, 50, action.Id, auth, log, Corr)).Success);

        AgeTrackedRequests();
        // Once aged, the request is asked again and now reports Succeeded, and the linked action
        // is set to Completed.
        Assert.Equal(QuotaState.Succeeded, await GetSubscriptionComputeQuotaStateAsync(request.Id, auth, log, Corr));
        Assert.Equal(ActionState.Completed, (await Repository.ActionGetAsync(action.Id)).State);
        // After it has reported its end, the request id is no longer known, so the state is
        // NotFound.
        Assert.Equal(QuotaState.NotFound, await GetSubscriptionComputeQuotaStateAsync(request.Id, auth, log, Corr));
        Assert.Equal(40, (await GetSubscriptionComputeUsageAsync(Sub, loc, auth, log, Corr)).Single(u => u.Name.Value == family).Limit);

        // Above the family's maximum the request fails, and so does its action.
        var refused = (QuotaRequestResponse)(await SetSubscriptionComputeQuotaAsync(Sub, loc, family, 600, action.Id, auth, log, Corr)).ResultObj;
        // 600 is above the seeded maximum of 500, so after aging the request is Failed and the
        // same action is marked Failed.
        AgeTrackedRequests();
        Assert.Equal(QuotaState.Failed, await GetSubscriptionComputeQuotaStateAsync(refused.Id, auth, log, Corr));
        Assert.Equal(ActionState.Failed, (await Repository.ActionGetAsync(action.Id)).State);
    }

    [Fact]
    public async Task RolloutQuotaRequestForASizeThatFitsAndOneThatNeedsMoreCores()
    {
        var auth = await SceneAsync();
        var log = TestEngine.Logger;
        // Limit 24 and usage 12 leave 12 free family cores, and the size has 4 vCPUs.
        var (loc, size, family) = await QuotaLocationAsync(24, 12);

        // 12 free family cores hold three 4-core hosts: nothing to request.
        Assert.Equal((3, ""), await RequestQuotIdForRolloutAsync(3, Sub, loc, size, false, auth, log, Corr));

        // Five hosts need 8 cores more: the family limit is raised by them and the configured headroom.
        var (direct, ids) = await RequestQuotIdForRolloutAsync(5, Sub, loc, size, false, auth, log, Corr);
        // Five 4-core hosts need 20 cores, but only 12 are free, so 3 hosts fit directly and 8
        // more cores are requested.
        Assert.Equal(3, direct);
        // The id string is the family part, a semicolon, then the low-priority part; here only the
        // family part is filled.
        Assert.Matches("^/subscriptions/.+/quotaRequests/[^;]+;$", ids);
        // Actions are fetched with System and the quota action type, then matched on a ResourceId
        // made of family and location. Two are expected, both Completed, one naming the 8 extra
        // cores.
        var actions = (await Repository.ActionsGetAsync("System", ActionType.AzResourceAutomationAzVmQuota, 1, 0)).Where(a => a.ResourceId == @"Quota\VM\" + family + @"\" + loc).ToList();
        Assert.Equal(2, actions.Count);
        Assert.All(actions, a => Assert.Equal(ActionState.Completed, a.State));
        Assert.Contains(actions, a => a.Result.Contains("Requesting additional 8 cores for " + family));

        // Before aging, the tracked request is not reported done, so false; after aging it is
        // asked again and returns true.
        Assert.False(await RequestQuotIdForRolloutAsync(ids, auth, log, Corr));
        AgeTrackedRequests();
        Assert.True(await RequestQuotIdForRolloutAsync(ids, auth, log, Corr));
        var usage = await GetSubscriptionComputeUsageAsync(Sub, loc, auth, log, Corr);
        // Example: 24 + 8 + RolloutSetQuotaAddCores, so the configured headroom is added on top of
        // the shortfall.
        Assert.Equal(24 + 8 + Config.GlobalConfig.RolloutSetQuotaAddCores, usage.Single(u => u.Name.Value == family).Limit);

        // Spot hosts ignore the family and count against the low-priority cores: 10 hold two hosts, three need 2 more.
        var (spotDirect, spotIds) = await RequestQuotIdForRolloutAsync(3, Sub, loc, size, true, auth, log, Corr);
        // Spot hosts use the 10 free low-priority cores, which hold 2 hosts of 4 cores. Three
        // hosts need 12, so 2 more cores are requested, and only the part after the semicolon is
        // filled.
        Assert.Equal(2, spotDirect);
        Assert.Matches("^;/subscriptions/.+/quotaRequests/[^;]+$", spotIds);
        // A size with no SKU gives -1 and null ids.
        Assert.Equal((-1, null), await RequestQuotIdForRolloutAsync(1, Sub, loc, "Standard_None_" + loc, false, auth, log, Corr));
    }
}
