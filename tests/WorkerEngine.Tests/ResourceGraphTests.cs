/*
 * Runs ResourceGraphClass and LogAnalyticsClass against the subscription and resources that
 * AzureResourcesTests and CloudStandIn set up. It checks how VM, imaging, storage account and
 * workspace rows are shaped, that results split by skip token are joined, that a refused query
 * gives null, and that a workspace's keys are read. Each test gets its scene from
 * AzureResourcesTests.SceneAsync. DisposeAsync turns the scene off after every test.
 */
using HydraShared;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>J21 Resource Graph queries (ResourceGraphClass) and J4 the Log Analytics workspace with its shared keys (LogAnalyticsClass).</summary>
public class ResourceGraphTests : IAsyncLifetime
{
    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => AzureResourcesTests.SceneOffAsync();

    /// <summary>
    /// Resource id prefix for the host resource group in the test subscription; the ids built below
    /// append a provider path to it.
    /// </summary>
    const string Rg = "/subscriptions/" + AzureResourcesTests.Sub + "/resourceGroups/rg-avd-hosts/providers/";

    [Fact]
    public async Task VmInfoStorageAccountsImagingVmsAndWorkspaces()
    {
        var auth = await AzureResourcesTests.SceneAsync();
        var graph = new ResourceGraphClass(auth, TestEngine.Logger, new Correlation());

        Assert.True(await graph.GetVmInfo());
        var vm = graph.VmShortInfo.Single(v => v.Name == "avd-host-0");
        Assert.Equal(("Standard_D4s_v5", "VM running", 128d, "rg-avd-hosts", "6d1c0e52-7a0f-4c3b-8f6e-1a2b3c4d5e60"), (vm.VmSize, vm.PowerState, vm.OsDiskSizeGb, vm.ResourceGroup, vm.VmId));
        Assert.Equal(Rg + "Microsoft.Compute/virtualMachines/avd-host-0", vm.VmResourceId, ignoreCase: true);
        var arc = graph.VmShortInfo.Single(v => v.Name == "onprem-host-0");
        // This host has no VM size, its power state holds cores and memory instead, and it has no
        // disk size.
        Assert.Equal(("unknown", "8 vCores / 32GByte", null), (arc.VmSize, arc.PowerState, arc.OsDiskSizeGb));

        var accounts = await graph.GetStorageAccountInfo();
        Assert.Contains(accounts, a => a.Name == "hydrastorage01" && a.Id == AzureResourcesTests.Account);
        // A second instance returns the very same list object, so the storage account result is
        // shared across instances rather than queried again.
        Assert.Same(accounts, await new ResourceGraphClass(auth, TestEngine.Logger).GetStorageAccountInfo());

        var imaging = await graph.GetVmForImagingInfo();
        var img = imaging.Single(v => v.Name == "avd-host-1");
        // DisplayName is the VM name padded to 20 characters, followed by subscription name and
        // resource group in parentheses.
        Assert.Equal(("Hydra Test Subscription", "V2", "VM deallocated", "avd-host-1".PadRight(20) + "(Hydra Test Subscription/rg-avd-hosts)"), (img.SubscriptionName, img.HyperV, img.PowerState, img.DisplayName));
        // The imaging list comes back sorted by DisplayName in ordinal order.
        Assert.Equal(imaging.Select(v => v.DisplayName).Order(StringComparer.Ordinal), imaging.Select(v => v.DisplayName));

        Assert.Contains(await graph.GetLogAnalyticsWorkspaces(), w => w.Name == "hydra-engine" && w.Id.EndsWith("/workspaces/hydra-engine"));
    }

    [Fact]
    public async Task GraphResultsArePagedBySkipToken()
    {
        var auth = await AzureResourcesTests.SceneAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // With a page size of 2, the five rows arrive in three pages (2, 2, 1). QueryResourceGraph
        // must follow the skip token to get all five in order.
        await CloudStandIn.SeedAsync(new
        {
            graphPageSize = 2,
            resources = Enumerable.Range(0, 5).Select(i => new { id = Rg + $"Microsoft.Network/virtualNetworks/vnet-{tag}-{i}", location = "westeurope" })
        });
        try
        {
            var rows = await new ResourceGraphClass(auth, TestEngine.Logger).QueryResourceGraph<GeneralResourceClassSimple>($"Resources | where name contains \"{tag}\" | project Name=name, Id=id | order by Name asc");
            Assert.Equal(Enumerable.Range(0, 5).Select(i => $"vnet-{tag}-{i}"), rows.Select(r => r.Name));
        }
        finally { await CloudStandIn.SeedAsync(new { graphPageSize = 1000 }); }
    }

    [Fact]
    public async Task QueryTheServiceRefusesGivesNullNotAnEmptyList()
    {
        var auth = await AzureResourcesTests.SceneAsync();
        // A query the service rejects yields null, which lets callers tell a failure apart from an
        // empty result.
        Assert.Null(await new ResourceGraphClass(auth, TestEngine.Logger).QueryResourceGraph<GeneralResourceClassSimple>("Resources | nosuchoperator"));
    }

    [Fact]
    public async Task WorkspaceAndItsSharedKeys()
    {
        var auth = await AzureResourcesTests.SceneAsync();
        var la = new LogAnalyticsClass(auth, TestEngine.Logger);

        await la.GetByIdAsync("/subscriptions/" + AzureResourcesTests.Sub + "/resourceGroups/rg-hydra/providers/Microsoft.OperationalInsights/workspaces/hydra-engine");

        Assert.Equal(("hydra-engine", "5f0c2b6e-3a41-4d7b-9c55-0a1e2f3b4c5d", "PerGB2018", 30), (la.Workspace.Name, la.Workspace.Properties.CustomerId, la.Workspace.Properties.Sku.Name, la.Workspace.Properties.RetentionInDays));
        // Only the start of each shared key is compared.
        Assert.StartsWith("V+VXM3U1RK7Zq41diU38", la.PrimarySharedKey);
        Assert.StartsWith("Yg4Vpsv0+ZEG2bmI", la.SecondarySharedKey);
    }
}
