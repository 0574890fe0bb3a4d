/*
 * Checks the repository's storage for host pools, host pool statistics and session hosts against a
 * started test engine. Each test uses fresh GUID-based ids and scenes so that rows written by
 * other tests in the same store don't interfere. NewSceneAsync starts the engine and stores an
 * enabled scene; the session tests reuse it. One host pool test follows a pool from its first
 * store through configuration, statistics, overviews and purge. Another checks list sync and
 * unknown ids. The statistic tests cover the database table and the per-pool local files, and the
 * last test syncs, looks up, resets and removes session hosts.
 */
using HydraShared;
using HydraShared.Classes;
using HydraShared.Entities;
using Newtonsoft.Json;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>J5 host pools, J6 statistics (database and local files), J7 session hosts, through Repository.</summary>
public class RepositoryHostPoolTests
{
    /// <summary>
    /// One correlation object is handed to every repository call that takes one; no test reads it
    /// back.
    /// </summary>
    static readonly Correlation Corr = new();

    /// <summary>
    /// Starts the engine before touching the repository, then stores the scene with removeOlder
    /// false so scenes stored by other tests stay in place.
    /// </summary>
    internal static async Task<Scene> NewSceneAsync(bool enabled = true)
    {
        await TestEngine.StartAsync();
        var scene = new Scene { Id = Guid.NewGuid(), Enabled = enabled, DisplayName = "Scene " + Guid.NewGuid().ToString()[..8] };
        Assert.True(await Repository.ScenesSetAllAsync(new List<Scene> { scene }, removeOlder: false));
        return scene;
    }

    /// <summary>
    /// The subscription segment sub-5 and resource group rg-5 are what the overview later returns
    /// as SubscriptionId and ResourceGroupName; the GUID suffix keeps each pool id unique.
    /// </summary>
    static string PoolId(string name) => $"/subscriptions/sub-5/resourceGroups/rg-5/providers/Microsoft.DesktopVirtualization/hostpools/{name}-{Guid.NewGuid()}";

    [Fact]
    public async Task HostPoolIsStoredConfiguredAndShownUntilPurged()
    {
        var scene = await NewSceneAsync();
        var rid = PoolId("hp");
        // The resource carries maxSessionLimit 4 and a registrationInfo block; the overview shows
        // the limit but leaves RegistrationInfo null.
        var resource = "{\"name\":\"hp\",\"properties\":{\"maxSessionLimit\":4,\"registrationInfo\":{\"token\":\"secret\"}}}";
        var pool = new HostPoolEntity { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = rid, Exist = true, Configuration = "{\"x\":1}", Resource = resource };

        // A new pool starts with the default configuration; found again under a new Id it keeps row and configuration.
        var stored = await Repository.HostPoolEntitySetOrUpdateAsync(pool, scene, Corr);
        // The Configuration "{\"x\":1}" given with a new pool is not stored: the row holds the
        // serialized default HostPoolConfiguration.
        Assert.Equal(JsonConvert.SerializeObject(new HostPoolConfiguration()), stored.Configuration);
        var again = new HostPoolEntity { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = rid, Exist = true, Configuration = "{\"x\":2}", Resource = resource };
        // Same ResourceId under a fresh Id: the repository matches by resource id and returns the
        // existing row, so the Id is still pool.Id.
        Assert.Equal(pool.Id, (await Repository.HostPoolEntitySetOrUpdateAsync(again, scene, Corr)).Id);

        var config = new HostPoolConfiguration { Base = new HostPoolConfiguration.BaseClass { ServiceDomainPwEncrypted = "enc" } };
        Assert.True(await Repository.HostPoolEntityConfigurationSetAsync(pool.Id, config));
        Assert.Equal("enc", (await Repository.HostPoolEntityConfigurationGetAsync(pool.Id)).Base.ServiceDomainPwEncrypted);

        var history = new HostPoolHistoryList { StatisticDetail = new HostPoolStatisticDetail { UserSessions = 7 } };
        // Statistic data is stored as a JSON string of HostPoolHistoryList and comes back in the
        // overview as HostPoolHistoryAndStatistic with UserSessions 7.
        Assert.True(await Repository.HostPoolEntityUpdateStatisticDataAsync(pool.Id, JsonConvert.SerializeObject(history)));
        // This overload takes the pool id as a string; the unknown-pool test shows a non-GUID
        // string yields Guid.Empty.
        Assert.Equal(scene.Id, await Repository.HostPoolEntityGetSceneIdAsync(pool.Id.ToString()));

        var overview = Assert.Single(await Repository.GetAllAsHostPoolOverviewsAsync(), o => o.Id == pool.Id);
        // Combines the scene name, the two ids parsed from PoolId's path and the stored statistic
        // into one tuple comparison.
        Assert.Equal((scene.DisplayName, "sub-5", "rg-5", 7L), (overview.SceneDisplayName, overview.SubscriptionId, overview.ResourceGroupName, overview.HostPoolHistoryAndStatistic.StatisticDetail.UserSessions));
        Assert.Equal(4, overview.V2HostPool.Properties.MaxSessionLimit);
        // The registration info present in the stored resource is dropped from the overview.
        Assert.Null(overview.V2HostPool.Properties.RegistrationInfo);
        var single = await Repository.GetSceneAsync(pool.Id);
        Assert.Equal(("enc", 7L), (single.Configuration.Base.ServiceDomainPwEncrypted, single.HostPoolHistoryAndStatistic.StatisticDetail.UserSessions));

        // Set all: a pool last changed eleven minutes ago leaves the overviews and is purged; a current one stays.
        var old = await Repository.HostPoolEntityGetAsync(pool.Id);
        // Eleven minutes is older than the five-minute purge cutoff below; after SetAll the pool
        // is also missing from GetSceneAsync, so the sync keeps this ChangedUtc.
        old.ChangedUtc = DateTime.UtcNow.AddMinutes(-11);
        var current = new HostPoolEntity { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = PoolId("hp2"), Exist = true };
        Assert.True(await Repository.HostPoolEntitiesSetAllAsync(new List<HostPoolEntity> { old, current }));
        // For the stale pool GetSceneAsync returns an object whose ResourceId is null, not null
        // itself.
        Assert.Null((await Repository.GetSceneAsync(pool.Id)).ResourceId);
        Assert.Equal(current.Id, (await Repository.GetSceneAsync(current.Id)).Id);

        // Cutoff five minutes back: the pool changed eleven minutes ago is deleted, the one just
        // stored is kept.
        Assert.True(await Repository.HostPoolsDeleteOldDataAsync(DateTime.UtcNow.AddMinutes(-5)));
        Assert.Null(await Repository.HostPoolEntityGetAsync(pool.Id));
        Assert.NotNull(await Repository.HostPoolEntityGetAsync(current.Id));
    }

    [Fact]
    public async Task HostPoolListSyncKeepsStoredConfigurationAndUnknownPoolsAreRefused()
    {
        var scene = await NewSceneAsync();
        // Neither entity has an Id yet; the sync below gives them one, which is why a.Id and b.Id
        // are usable afterwards.
        var (a, b) = (new HostPoolEntity { Scene = scene.Id, ResourceId = PoolId("a"), Exist = true }, new HostPoolEntity { Scene = scene.Id, ResourceId = PoolId("b"), Exist = true });
        Assert.True(await Repository.HostPoolsObjSetOrUpdateAsync(new List<HostPoolEntity> { a, b }, scene, Corr));
        Assert.True(await Repository.HostPoolEntityConfigurationSetAsync(a.Id, new HostPoolConfiguration { Base = new() { ServiceDomainPwEncrypted = "kept" } }));

        // The next scan brings fresh objects: matched by resource id, they keep Id and stored configuration.
        var a2 = new HostPoolEntity { Id = Guid.NewGuid(), Scene = scene.Id, ResourceId = a.ResourceId, Exist = true, Configuration = "{}" };
        Assert.True(await Repository.HostPoolsObjSetOrUpdateAsync(new List<HostPoolEntity> { a2 }, scene, Corr));
        // The incoming object's Id is overwritten in place with the stored one.
        Assert.Equal(a.Id, a2.Id);
        // The "{}" on a2 does not replace the stored configuration.
        Assert.Equal("kept", (await Repository.HostPoolEntityConfigurationGetAsync(a.Id)).Base.ServiceDomainPwEncrypted);
        // b was not in the second list yet remains, so this pool sync does not remove missing
        // pools.
        Assert.NotNull(await Repository.HostPoolEntityGetAsync(b.Id));

        var unknown = Guid.NewGuid();
        // Every call with an id that has no row fails softly: false for writes, null for the
        // configuration, Guid.Empty for the scene id, including for a string that is not a GUID.
        Assert.False(await Repository.HostPoolEntityUpdateStatisticDataAsync(unknown, "{}"));
        Assert.False(await Repository.HostPoolEntityConfigurationSetAsync(unknown, new HostPoolConfiguration()));
        Assert.Null(await Repository.HostPoolEntityConfigurationGetAsync(unknown));
        Assert.Equal(Guid.Empty, await Repository.HostPoolEntityGetSceneIdAsync(unknown));
        Assert.Equal(Guid.Empty, await Repository.HostPoolEntityGetSceneIdAsync("not a guid"));
    }

    [Fact]
    public async Task StatisticsAreAddedReadByTimeAndPurgedInBatches()
    {
        await TestEngine.StartAsync();
        var hp = Guid.NewGuid();
        // Three hours back lies before the one-hour purge cutoff used below.
        var old = DateTime.UtcNow.AddHours(-3);
        // More rows than one batch of the purge (200), so the loop must run again.
        for (var i = 0; i < 210; i++)
            Assert.True(await Repository.HostPoolStatisticAddAsync(old.AddSeconds(i).Ticks, hp, new HostPoolStatisticDetail { UserSessions = i }, null, Corr));
        // The two recent rows are added newest first; the read below returns them oldest first, 40
        // then 50.
        Assert.True(await Repository.HostPoolStatisticAddAsync(DateTime.UtcNow.AddMinutes(-10).Ticks, hp, new HostPoolStatisticDetail { UserSessions = 50 }, null, Corr));
        Assert.True(await Repository.HostPoolStatisticAddAsync(DateTime.UtcNow.AddMinutes(-30).Ticks, hp, new HostPoolStatisticDetail { UserSessions = 40 }, null, Corr));

        // A window of 60 returns only the two rows from the last half hour; 600 also covers the
        // three-hour-old ones, 210 + 2 = 212.
        Assert.Equal(new long[] { 40, 50 }, (await Repository.HostPoolStatisticsGetWithoutKeyAsync(60, hp)).Select(d => d.UserSessions));
        Assert.Equal(212, (await Repository.HostPoolStatisticsGetWithoutKeyAsync(600, hp)).Count);

        // Removes all 210 old rows, which takes more than one purge batch, and leaves the two
        // recent ones.
        Assert.True(await Repository.HostPoolStatisticDeleteOldDataAsync(DateTime.UtcNow.AddHours(-1)));
        Assert.Equal(new long[] { 40, 50 }, (await Repository.HostPoolStatisticsGetWithoutKeyAsync(600, hp)).Select(d => d.UserSessions));
    }

    [Fact]
    public async Task LocalStatisticsContinueFromTheTempFileAndOldFilesArePurged()
    {
        await TestEngine.StartAsync();
        var hp = Guid.NewGuid();
        // Base path without extension: the engine writes "<hp>.json" and uses "<hp>.A.json" as its
        // temp file.
        var file = Path.Combine(Config.LocalHostPoolStatisticPath, hp.ToString());
        // Only the temp file of an interrupted write is there: the first add continues from it.
        var earlier = new List<HostPoolStatisticShortEntity>
        {
            new() { DateTimeUtc = DateTime.UtcNow.AddMinutes(-5), UserSessions = 3 },
            new() { DateTimeUtc = DateTime.UtcNow.AddHours(-Config.GlobalConfig.HostPoolStatisticDataRetentionInHours - 1), UserSessions = 1 },
        };
        // The temp file holds an entry 5 minutes old and one just past the retention limit.
        File.WriteAllText(file + ".A.json", JsonConvert.SerializeObject(earlier));

        // Added entry is dated ten minutes back, older than the entry already in the temp file.
        Assert.True(await Repository.LocalHostPoolStatisticDetailsAddAsync(hp, new HostPoolStatisticDetail { DateTimeUtc = DateTime.UtcNow.AddMinutes(-10), UserSessions = 4, SessionHostsAvailable = 2, UserSessionsPerHost = 5 }));
        Assert.True(await Repository.LocalHostPoolStatisticDetailsAddAsync(hp, new HostPoolStatisticDetail { UserSessions = 6 }));

        var read = await Repository.LocalHostPoolStatisticsGetAsync(hp);
        // Read order 4, 3, 6 follows time (-10 min, -5 min, then the undated add), not write
        // order; the entry past retention (UserSessions 1) is gone.
        Assert.Equal(new long[] { 4, 3, 6 }, read.Select(d => d.UserSessions));
        Assert.Equal(2, read[0].SessionHostsAvailable);
        // After the write only the final file remains; the temp file is removed.
        Assert.False(File.Exists(file + ".A.json"));

        // The file the engine wrote for the pool is aged; one written for another pool stays.
        var freshPool = Guid.NewGuid();
        // Creates a second pool's file with a current write time.
        Assert.True(await Repository.LocalHostPoolStatisticDetailsAddAsync(freshPool, new HostPoolStatisticDetail { UserSessions = 1 }));
        // Purge goes by the file's last write time: this one is set three hours past retention.
        File.SetLastWriteTimeUtc(file + ".json", DateTime.UtcNow.AddHours(-Config.GlobalConfig.HostPoolStatisticDataRetentionInHours - 3));
        Assert.True(await Repository.LocalHostPoolStatisticDetailsDeleteOldDataAsync());
        Assert.False(File.Exists(file + ".json"));
        Assert.True(File.Exists(Path.Combine(Config.LocalHostPoolStatisticPath, $"{freshPool}.json")));
    }

    [Fact]
    public async Task SessionHostsSyncResetLookUpAndRemove()
    {
        var scene = await NewSceneAsync();
        var hp = Guid.NewGuid();
        var user = $"user-{Guid.NewGuid()}@contoso.test";
        // Each host gets its own resource id and VM resource id through fresh GUIDs; name and
        // state are the only inputs.
        SessionHostEntity Host(string name, DeploymentState state) => new()
        {
            Scene = scene.Id, HostPoolId = hp, ResourceId = $"{PoolId("hp")}/sessionhosts/{name}",
            VmResourceId = $"/subscriptions/sub-5/resourceGroups/rg-5/providers/Microsoft.Compute/virtualMachines/{name}-{Guid.NewGuid()}", DeploymentState = state,
        };
        // States chosen for the reset below: a is InCreation, b Stopping, c FailedCritical.
        var a = Host("a", DeploymentState.InCreation);
        a.AssignedUser = user;
        var b = Host("b", DeploymentState.Stopping);
        var c = Host("c", DeploymentState.FailedCritical);
        Assert.True(await Repository.SessionHostsObjSetOrUpdateAsync(new List<SessionHostEntity> { a, b, c }, hp, scene, Corr));

        // Sync again: b arrives under a new Id and keeps its row, c is missing and is removed.
        var b2 = Host("b", DeploymentState.Stopping);
        // Same resource id as b with a new Id, so the sync must match by resource id.
        b2.ResourceId = b.ResourceId;
        b2.Id = Guid.NewGuid();
        Assert.True(await Repository.SessionHostsObjSetOrUpdateAsync(new List<SessionHostEntity> { a, b2 }, hp, scene, Corr));
        Assert.Equal(b.Id, b2.Id);
        // c is absent from the second list for this pool and is removed; only a and b remain.
        Assert.Equal(new[] { a.Id, b.Id }.OrderBy(x => x), (await Repository.SessionHostEntitiesGetAsync(hp, scene, Corr)).Select(h => h.Id).OrderBy(x => x));

        Assert.Equal(a.Id, Assert.Single(await Repository.SessionHostEntitiesGetByAssignedUserAsync(user)).Id);
        Assert.Equal(a.Id, (await Repository.SessionHostEntityGetByVmResourceIdAsync(scene.Id, a.VmResourceId)).Id);
        // The VM lookup is scoped by scene: an unknown scene id gives null for an existing VM id.
        Assert.Null(await Repository.SessionHostEntityGetByVmResourceIdAsync(Guid.NewGuid(), a.VmResourceId));
        Assert.Equal(b.Id, (await Repository.SessionHostEntityGetAsync(scene.Id, b.ResourceId)).Id);

        // Every remaining host of the pool ends in Default.
        Assert.True(await Repository.SessionHostsEntityResetStartingStoppingDeletingCreatingAsync());
        Assert.All(await Repository.SessionHostEntitiesGetAsync(hp), h => Assert.Equal(DeploymentState.Default, h.DeploymentState));
        // Only a, the InCreation host, lands in FailedDeployedHostsDetection; the Stopping host b
        // does not.
        Assert.Equal(a.Id, Assert.Single(Repository.FailedDeployedHostsDetection, h => h.HostPoolId == hp).Id);

        // b2 carries b's Id after the sync, so this removes b's row.
        Assert.NotNull(await Repository.SessionHostEntityRemove(b2, scene, Corr));
        // The id-list lookup returns only a; b's id no longer finds a row.
        Assert.Equal(a.Id, Assert.Single(await Repository.SessionHostEntitiesGetAsync(new List<Guid> { a.Id, b.Id })).Id);
    }
}
