/*
 * Tests user session sync to the database and to the local store, and the storage of jobs and
 * actions, each against a running test engine. Session sync matches incoming objects to stored
 * sessions by resource id, ignoring case, and writes the stored Id back into the incoming object;
 * the database sync also drops sessions missing from the pool's list. The local store test
 * switches static Config settings and restores them in finally, since other tests read the same
 * settings. Job tests check that system jobs are hidden unless asked for and guarded on request;
 * action tests cover lookup, WaitForAction and age-based purge.
 */
using HydraShared;
using HydraShared.Entities;
using MemoryPack;
using Newtonsoft.Json;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests;

/// <summary>J8 user sessions (database and local store), J9 jobs and actions, through Repository.</summary>
public class RepositorySessionTests
{
    static readonly Correlation Corr = new();

    /// <summary>
    /// The resource id embeds the pool and ends in the given name, so two calls with the same pool
    /// and name give the same id; Upn decides the user for distinct counts.
    /// </summary>
    static UserSessionEntity Session(Scene scene, Guid hp, string upn, string name) => new()
    {
        Scene = scene.Id, HostPoolId = hp, Upn = upn,
        ResourceId = $"/subscriptions/sub-8/resourceGroups/rg-8/providers/Microsoft.DesktopVirtualization/hostpools/{hp}/sessionhosts/h1/usersessions/{name}",
    };

    [Fact]
    public async Task UserSessionsSyncToTheDatabaseAndAreCountedAndPurged()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var hp = Guid.NewGuid();
        var (anna, ben) = ($"anna-{Guid.NewGuid()}@contoso.test", $"ben-{Guid.NewGuid()}@contoso.test");
        var (s1, s2, s3) = (Session(scene, hp, anna, "1"), Session(scene, hp, anna, "2"), Session(scene, hp, ben, "3"));
        // The count is taken first because other tests add users to the same store; assertions are
        // relative to it.
        var before = await Repository.UserSessionsEntityDistinctUserCountAsync();

        Assert.True(await Repository.UserSessionsObjSetOrUpdateAsync(scene, hp, new List<UserSessionEntity> { s1, s2, s3 }, Corr));
        // Three sessions but two distinct users, anna twice and ben once, so the count rises by 2.
        Assert.Equal(before + 2, await Repository.UserSessionsEntityDistinctUserCountAsync());

        // Sync again: session 1 comes as a new object and updates its row, session 3 is gone and is removed.
        var s1b = Session(scene, hp, anna, "1");
        // Changes the host so the update of the stored row can be seen below.
        s1b.SessionHostResourceId = "h2";
        Assert.True(await Repository.UserSessionsObjSetOrUpdateAsync(scene, hp, new List<UserSessionEntity> { s1b, s2 }, Corr));
        // The new object received s1's stored Id.
        Assert.Equal(s1.Id, s1b.Id);
        Assert.Equal(new[] { s1.Id, s2.Id }.OrderBy(x => x), (await Repository.UserSessionsOverviewGetAsync(hp)).Select(s => s.Id).OrderBy(x => x));
        Assert.Equal(2, (await Repository.UserSessionsOverviewByUserGetAsync(anna)).Count);
        // Ben's only session was removed, so just anna adds to the count.
        Assert.Equal(before + 1, await Repository.UserSessionsEntityDistinctUserCountAsync());
        Assert.Equal("h2", (await Repository.UserSessionEntityGetAsync(s1.Id)).SessionHostResourceId);

        // A session last changed a day ago is no longer shown and is purged.
        s2.ChangedUtc = DateTime.UtcNow.AddDays(-1);
        // The stored ChangedUtc is the day-old value given here, since the overview hides s2 and
        // the one-hour purge removes it.
        Assert.True(await Repository.UserSessionsObjSetOrUpdateAsync(scene, hp, new List<UserSessionEntity> { s1b, s2 }, Corr));
        Assert.Equal(s1.Id, Assert.Single(await Repository.UserSessionsOverviewGetAsync(hp)).Id);
        Assert.True(await Repository.UserSessionsEntityDeleteOldDataAsync(DateTime.UtcNow.AddHours(-1)));
        Assert.Null(await Repository.UserSessionEntityGetAsync(s2.Id));
        Assert.NotNull(await Repository.UserSessionEntityGetAsync(s1.Id));
    }

    [Fact]
    public async Task UserSessionSyncMatchesAResourceIdInOtherCase()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var hp = Guid.NewGuid();
        var session = Session(scene, hp, $"cara-{Guid.NewGuid()}@contoso.test", "Case");
        Assert.True(await Repository.UserSessionsObjSetOrUpdateAsync(scene, hp, new List<UserSessionEntity> { session }, Corr));

        var upper = Session(scene, hp, session.Upn, "Case");
        // Only the case differs; the sync still finds the stored session, so the overview holds
        // one entry with the original Id.
        upper.ResourceId = upper.ResourceId.ToUpperInvariant();
        Assert.True(await Repository.UserSessionsObjSetOrUpdateAsync(scene, hp, new List<UserSessionEntity> { upper }, Corr));
        Assert.Equal((session.Id, upper.ResourceId), (Assert.Single(await Repository.UserSessionsOverviewGetAsync(hp)).Id, upper.ResourceId));
    }

    [Fact]
    public async Task UserSessionsLocalStoreIsWrittenInBothFormatsAndReadFromTheTempFile()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var hp = Guid.NewGuid();
        var (anna, ben) = ($"anna-{Guid.NewGuid()}@contoso.test", $"ben-{Guid.NewGuid()}@contoso.test");
        // Local store file that the sync below writes.
        var path = Path.Combine(Config.LocalDataPath, "UserSessions.dat");
        // Saved so the finally block can restore the static settings for other tests.
        var (local, memoryPack, storeEach) = (Config.UseLocalDbUserSessions, Config.UseLocalDbMemoryPack, Config.StoreLocalDataEachSeconds);
        try
        {
            (Config.UseLocalDbUserSessions, Config.UseLocalDbMemoryPack, Config.StoreLocalDataEachSeconds) = (true, true, -1);
            var before = await Repository.UserSessionsEntityDistinctUserCountAsync();
            var (s1, s2, s3) = (Session(scene, hp, anna, "1"), Session(scene, hp, anna, "2"), Session(scene, hp, ben, "3"));
            Assert.True(await Repository.UserSessionsObjLocalDbSetOrUpdateAsync(new List<UserSessionEntity> { s1, s2, s3 }, Corr));
            Assert.Equal(before + 2, await Repository.UserSessionsEntityDistinctUserCountAsync());

            // The next sync brings new objects (no Id; one resource id in other case): each replaces its entry, keeping the Id.
            var again = new[] { Session(scene, hp, anna, "1"), Session(scene, hp, anna, "2"), Session(scene, hp, ben, "3") };
            again[2].ResourceId = again[2].ResourceId.ToUpperInvariant();
            Assert.True(await Repository.UserSessionsObjLocalDbSetOrUpdateAsync(again.ToList(), Corr));
            // Each new object took the Id of the stored entry with the same resource id, the
            // upper-cased one included.
            Assert.Equal(new[] { s1.Id, s2.Id, s3.Id }, again.Select(s => s.Id));
            Assert.Equal(before + 2, await Repository.UserSessionsEntityDistinctUserCountAsync());
            // An upper-cased UPN still finds anna's two sessions.
            Assert.Equal(2, (await Repository.UserSessionsOverviewByUserGetAsync(anna.ToUpperInvariant())).Count);
            Assert.Equal(3, (await Repository.UserSessionsOverviewGetAsync(hp)).Count);
            // The local store holds the passed object itself: Assert.Same shows no copy was made.
            Assert.Same(again[2], await Repository.UserSessionEntityGetAsync(s3.Id));

            // Between the writer's delete and move only "<file>.A" exists: the reader takes it.
            File.Move(path, path + ".A");
            // Given path, the reader finds only "<path>.A" and reads that.
            var packed = MemoryPackSerializer.Deserialize<List<UserSessionEntity>>(await Repository.ReadListFromDisk(path));
            // The stored bytes carry the upper-cased resource id, so the replacement reached the
            // file.
            Assert.Equal(again[2].ResourceId, packed.Single(s => s.Id == s3.Id).ResourceId);
            File.Delete(path + ".A");

            // From here the store is written as JSON and read back with ReadJsonListFromDisk.
            Config.UseLocalDbMemoryPack = false;
            Assert.True(await Repository.UserSessionsObjLocalDbSetOrUpdateAsync(new List<UserSessionEntity> { s1 }, Corr));
            File.Move(path, path + ".A");
            var json = JsonConvert.DeserializeObject<List<UserSessionEntity>>(await Repository.ReadJsonListFromDisk(path));
            Assert.Equal(anna, json.Single(s => s.Id == s1.Id).Upn);
        }
        finally
        {
            (Config.UseLocalDbUserSessions, Config.UseLocalDbMemoryPack, Config.StoreLocalDataEachSeconds) = (local, memoryPack, storeEach);
        }
    }

    [Fact]
    public async Task LocalStoreKeepsOneOfTwoSessionsWithTheSameResourceIdAndTheOthers()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var (hp, upn) = (Guid.NewGuid(), $"dana-{Guid.NewGuid()}@contoso.test");
        // first and again share resource id "1"; other has "2".
        var (first, again, other) = (Session(scene, hp, upn, "1"), Session(scene, hp, upn, "1"), Session(scene, hp, upn, "2"));
        Assert.True(await Repository.UserSessionsObjLocalDbSetOrUpdateAsync(new List<UserSessionEntity> { first, again, other }, Corr));
        // Two entries remain, in order again then other: the later of the two duplicates is kept.
        Assert.Equal(new[] { again.Id, other.Id }, (await Repository.UserSessionsLocalDbOverviewGetAsync(hp)).Select(s => s.Id));
    }

    [Fact]
    public async Task LocalStoreMergesBesideASessionWithoutResourceId()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var (hp, upn) = (Guid.NewGuid(), $"emil-{Guid.NewGuid()}@contoso.test");
        var (none, other) = (Session(scene, hp, upn, "1"), Session(scene, hp, upn, "2"));
        // A session without a resource id must not stop the merge: both sessions are kept.
        none.ResourceId = null;
        Assert.True(await Repository.UserSessionsObjLocalDbSetOrUpdateAsync(new List<UserSessionEntity> { none, other }, Corr));
        Assert.Equal(2, (await Repository.UserSessionsLocalDbOverviewGetAsync(hp)).Count);
    }

    [Fact]
    public async Task JobsAreStoredAndSystemJobsProtectedOnRequest()
    {
        await TestEngine.StartAsync();
        // A disabled system job; the plain JobsGetAsync call does not list it, the call with true
        // does.
        var job = new Job { Type = JobType.System, Target = Guid.NewGuid(), IsEnabled = false, Name = "nightly" };
        Assert.True(await Repository.JobsSetOrUpdateAsync(job));
        Assert.DoesNotContain(await Repository.JobsGetAsync(), j => j.Id == job.Id);
        Assert.Contains(await Repository.JobsGetAsync(true), j => j.Id == job.Id);
        Assert.Equal(job.Id, (await Repository.JobGetAsync(JobType.System, job.Target)).Id);

        job.Name = "changed";
        // With allowOverwriteSystemJob false the update of a system job is refused and the stored
        // name stays "nightly"; the default call at the next step overwrites.
        Assert.False(await Repository.JobsSetOrUpdateAsync(job, allowOverwriteSystemJob: false));
        Assert.Equal("nightly", (await Repository.JobGetAsync(job.Id)).Name);
        Assert.True(await Repository.JobsSetOrUpdateAsync(job));
        Assert.Equal("changed", (await Repository.JobGetAsync(job.Id)).Name);
    }

    [Fact]
    public async Task ActionsAreStoredFoundWaitedForAndPurged()
    {
        await TestEngine.StartAsync();
        // The scene is a random Guid, not a stored scene; the action calls here accept it.
        var (scene, rid, user) = (Guid.NewGuid(), $"/subscriptions/sub-9/vm-{Guid.NewGuid()}", $"admin-{Guid.NewGuid()}@contoso.test");
        Action New(ActionState state) => new() { Scene = scene, Type = ActionType.SessionHostStart, ResourceId = rid, State = state, CreatedFrom = user };
        var (waiting, done, old) = (New(ActionState.Waiting), New(ActionState.Completed), New(ActionState.Failed));
        // Three days old, before the one-day purge cutoff at the end.
        old.CreatedUtc = DateTime.UtcNow.AddDays(-3);
        Assert.True(await Repository.ActionsSetOrUpdateAsync(new List<Action> { waiting, done, old }));

        // Of the three actions, only the Waiting one counts as running or waiting for this scene,
        // type and resource.
        Assert.Equal(waiting.Id, Assert.Single(await Repository.ActionsRunningWaitingGetAsync(scene, ActionType.SessionHostStart, rid)).Id);
        Assert.Contains(await Repository.ActionsGetAsync(ActionState.Waiting), a => a.Id == waiting.Id);
        // With arguments 1 and 0 the result holds the completed and waiting actions but not the
        // three-day-old one.
        Assert.Equal(new[] { done.Id, waiting.Id }.OrderBy(x => x), (await Repository.ActionsGetAsync(user, ActionType.SessionHostStart, 1, 0)).Select(a => a.Id).OrderBy(x => x));
        Assert.Equal(3, (await Repository.ActionsGetAsync(user, top: 5)).Count);
        Assert.Equal(3, (await Repository.ActionsGetAsync(new List<Guid> { waiting.Id, done.Id, old.Id })).Count);

        // The wait ends once the stored action leaves Waiting/Running.
        var wait = Repository.WaitForAction(waiting);
        waiting.State = ActionState.Running;
        Assert.True(await Repository.ActionSetOrUpdateAsync(waiting));
        // After 1.2 s in Running the wait has not ended.
        await Task.Delay(1200);
        Assert.False(wait.IsCompleted);
        waiting.State = ActionState.Completed;
        Assert.True(await Repository.ActionSetOrUpdateAsync(waiting));
        // The stored change to Completed ends the wait; the ten-second bound makes a hung wait
        // fail instead of blocking.
        Assert.Equal(ActionState.Completed, (await wait.WaitAsync(TimeSpan.FromSeconds(10))).State);

        // Cutoff one day back: the three-day-old action goes, the completed one from today stays.
        Assert.True(await Repository.ActionsDeleteOldDataAsync(DateTime.UtcNow.AddDays(-1)));
        Assert.Null(await Repository.ActionGetAsync(old.Id));
        Assert.NotNull(await Repository.ActionGetAsync(done.Id));
    }
}
