/*
 * Exercises the static Repository against the engine's store: scenes, role rows and the effective
 * role they give a user, scripts and script collections and the scenes they may run in, the global
 * config kept in system state, notifications and their valid-to times, per-user reminder files and
 * resource automations. Scenes come from RepositoryHostPoolTests.NewSceneAsync, and the tests from
 * SystemStateCarriesTheGlobalConfig on call TestEngine.StartAsync first. Records get fresh Guids
 * or Guid-tagged names so tests on the one store stay apart. Role rows differ:
 * RoleBasedAccessSetAllAsync replaces the whole table, so each role test writes all its rows in
 * one call.
 */
using HydraShared;
using HydraShared.Entities;
using Newtonsoft.Json;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>J10 scenes, roles, scripts; J11 system state, global config, notifications, reminders; J12 resource automations.</summary>
public class RepositoryTests
{
    [Fact]
    public async Task ScenesAndEffectiveRoleByUserAndGroup()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var off = await RepositoryHostPoolTests.NewSceneAsync(enabled: false);
        // The second scene is disabled: ScenesGetAsync with no argument leaves it out, with true
        // it is listed, and ScenesGetNamesByIdAsync maps its Id to its DisplayName whether or not
        // it is enabled.
        Assert.Contains(await Repository.ScenesGetAsync(), s => s.Id == scene.Id);
        Assert.DoesNotContain(await Repository.ScenesGetAsync(), s => s.Id == off.Id);
        Assert.Contains(await Repository.ScenesGetAsync(true), s => s.Id == off.Id);
        Assert.Equal(off.DisplayName, (await Repository.ScenesGetNamesByIdAsync())[off.Id]);

        // The UPN has upper-case letters, but the lookups below pass it lower-cased and still
        // match the stored row. The group rows carry the name "group" and are matched through
        // GroupId.
        var (upn, group, admins, hp) = ($"Rbac-{Guid.NewGuid()}@contoso.test", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // A scene-wide row names the scene, a host pool row only its pool.
        RoleBasedAccess Role(RoleBasedAccessRole role, Guid groupId, Guid hostPool) =>
            new() { Id = Guid.NewGuid(), UpnOrGroupName = groupId == Guid.Empty ? upn : "group", GroupId = groupId, SceneId = hostPool == Guid.Empty ? scene.Id : Guid.Empty, HostPoolId = hostPool, Role = role };
        // The user reads the scene. The group is UserManager on the scene and HostPoolAdmin on
        // pool hp. The admins group has AdminFull on the scene.
        var roles = new List<RoleBasedAccess>
        {
            Role(RoleBasedAccessRole.Reader, Guid.Empty, Guid.Empty), Role(RoleBasedAccessRole.UserManager, group, Guid.Empty),
            Role(RoleBasedAccessRole.HostPoolAdmin, group, hp), Role(RoleBasedAccessRole.AdminFull, admins, Guid.Empty),
        };
        Assert.True(await Repository.RoleBasedAccessSetAllAsync(roles));

        var lower = upn.ToLowerInvariant();
        // With no groups, only the user's own Reader row applies.
        Assert.Equal(RoleBasedAccessRole.Reader, await Repository.RoleBasedAccessGetEffectiveRoleAsync(lower, null, scene.Id, Guid.Empty));
        // Adding the group brings in UserManager, which wins over the user's Reader row.
        Assert.Equal(RoleBasedAccessRole.UserManager, await Repository.RoleBasedAccessGetEffectiveRoleAsync(lower, new List<Guid> { group }, scene.Id, Guid.Empty));
        // Asking for pool hp brings in the group's HostPoolAdmin row on that pool, which wins over
        // both scene-wide roles.
        Assert.Equal(RoleBasedAccessRole.HostPoolAdmin, await Repository.RoleBasedAccessGetEffectiveRoleAsync(lower, new List<Guid> { group }, scene.Id, hp));
        // The user has no row for the disabled scene, so the answer is NoPermission rather than
        // null.
        Assert.Equal(RoleBasedAccessRole.NoPermission, await Repository.RoleBasedAccessGetEffectiveRoleAsync(lower, null, off.Id, Guid.Empty));
        // The AdminFull row names the first scene, yet it applies to the other scene and a pool,
        // for a user with no rows of its own.
        Assert.Equal(RoleBasedAccessRole.AdminFull, await Repository.RoleBasedAccessGetEffectiveRoleAsync("other@contoso.test", new List<Guid> { admins }, off.Id, hp));

        // Set all replaces the whole table: the admin group's row goes.
        Assert.True(await Repository.RoleBasedAccessSetAllAsync(roles.Take(3).ToList()));
        // Ids are sorted on both sides because only the set of rows is checked, not the order they
        // are read back in.
        Assert.Equal(roles.Take(3).Select(r => r.Id).OrderBy(x => x), (await Repository.RoleBasedAccessGetAsync()).Select(r => r.Id).OrderBy(x => x));
        // Once the admins row is gone the same query falls to NoPermission, so no role survives
        // from the earlier set.
        Assert.Equal(RoleBasedAccessRole.NoPermission, await Repository.RoleBasedAccessGetEffectiveRoleAsync("other@contoso.test", new List<Guid> { admins }, off.Id, hp));
    }

    [Fact]
    public async Task SceneRoleLeavesOutARoleOnOneHostPoolOfTheScene()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        var (upn, hp) = ($"pool-{Guid.NewGuid()}@contoso.test", Guid.NewGuid());
        Assert.True(await Repository.RoleBasedAccessSetAllAsync(new List<RoleBasedAccess>
        {
            new() { Id = Guid.NewGuid(), UpnOrGroupName = upn, SceneId = scene.Id, Role = RoleBasedAccessRole.Reader },
            new() { Id = Guid.NewGuid(), UpnOrGroupName = upn, SceneId = scene.Id, HostPoolId = hp, Role = RoleBasedAccessRole.HostPoolAdmin },
        }));
        // The scene-wide Reader row holds when no pool is asked for. The HostPoolAdmin row on hp
        // counts only when that pool is named.
        Assert.Equal(RoleBasedAccessRole.Reader, await Repository.RoleBasedAccessGetEffectiveRoleAsync(upn, null, scene.Id, Guid.Empty));
        Assert.Equal(RoleBasedAccessRole.HostPoolAdmin, await Repository.RoleBasedAccessGetEffectiveRoleAsync(upn, null, scene.Id, hp));
    }

    [Fact]
    public async Task ScriptsAndCollectionsAreAllowedOnlyInTheirScene()
    {
        var scene = await RepositoryHostPoolTests.NewSceneAsync();
        // No scene is created for this Guid; the allowed checks only compare it with the stored
        // Scene ids.
        var other = Guid.NewGuid();
        var own = new Script { Scene = scene.Id, Name = "own " + Guid.NewGuid(), Code = "Write-Host own" };
        // This script has no Scene set, which makes it usable from any scene.
        var shared = new Script { Name = "shared " + Guid.NewGuid(), Code = "Write-Host shared" };
        Assert.True(await Repository.ScriptSetOrUpdateAsync(own));
        Assert.True(await Repository.ScriptSetOrUpdateAsync(shared));
        // ConfigurationString is not the steps' JSON. The read-back below still finds the single
        // step, so what gets stored comes from the Configuration object.
        var collection = new ScriptCollection
        {
            Scene = other, Name = "steps " + Guid.NewGuid(), ConfigurationString = "ignored",
            Configuration = new ScriptCollectionConfiguration { RunScriptSteps = new List<ScriptStepConfiguration> { new() { Step = 1, ScriptId = shared.Id } } },
        };
        Assert.True(await Repository.ScriptCollectionSetOrUpdateAsync(collection));

        // The own script runs only in its scene and the shared one anywhere. The collection runs
        // in the scene it names and not in the first scene.
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(scene.Id, own.Id));
        Assert.False(await Repository.ScriptOrCollectionAllowedInScene(other, own.Id));
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(other, shared.Id));
        Assert.True(await Repository.ScriptOrCollectionAllowedInScene(other, collection.Id));
        Assert.False(await Repository.ScriptOrCollectionAllowedInScene(scene.Id, collection.Id));

        var stored = await Repository.ScriptCollectionGetAsync(collection.Id);
        Assert.Equal(shared.Id, Assert.Single(stored.Configuration.RunScriptSteps).ScriptId);
        Assert.Contains(await Repository.ScriptCollectionsGetAsync(), c => c.Id == collection.Id && c.Configuration.RunScriptSteps.Count == 1);
        // ScriptsGetShortAsync returns scripts with an empty Code. ScriptGetAsync returns the full
        // text.
        Assert.Equal("", (await Repository.ScriptsGetShortAsync()).Single(s => s.Id == own.Id).Code);
        Assert.Equal("Write-Host own", (await Repository.ScriptGetAsync(own.Id)).Code);

        // Each delete returns true while the row exists. Afterwards the gets return null, and a
        // second delete of the same Id returns false.
        Assert.True(await Repository.ScriptDeleteAsync(own.Id));
        Assert.True(await Repository.ScriptCollectionDeleteAsync(collection.Id));
        Assert.Null(await Repository.ScriptGetAsync(own.Id));
        Assert.Null(await Repository.ScriptCollectionGetAsync(collection.Id));
        Assert.False(await Repository.ScriptDeleteAsync(own.Id));
    }

    [Fact]
    public async Task SystemStateCarriesTheGlobalConfig()
    {
        await TestEngine.StartAsync();
        // Config.GlobalConfig and the read interval are static and shared by all tests. They are
        // saved here and put back in the finally block.
        var (config, interval) = (Config.GlobalConfig, Config.MasterJobEngineReadConfigEachSeconds);
        try
        {
            var store = JsonConvert.SerializeObject(new SystemStateGlobalConfig { HostPoolStatisticDataRetentionInHours = 7 });
            // The second write with the same Id replaces both Store and Message of the first; both
            // are read back.
            Assert.True(await Repository.SystemStateSetOrUpdateAsync(new SystemState { Id = SystemStateType.GlobalConfig, Store = "{}" }));
            Assert.True(await Repository.SystemStateSetOrUpdateAsync(new SystemState { Id = SystemStateType.GlobalConfig, Store = store, Message = "m" }));
            Assert.Equal((store, "m"), ((await Repository.SystemStateGetAsync(SystemStateType.GlobalConfig)).Store, (await Repository.SystemStateGetAsync(SystemStateType.GlobalConfig)).Message));

            // With the interval at -1 the read below returns the stored retention of 7 and also
            // places that config in Config.GlobalConfig.
            Config.MasterJobEngineReadConfigEachSeconds = -1;
            Assert.Equal(7, (await Repository.SystemStateGlobalConfigGetInterval()).HostPoolStatisticDataRetentionInHours);
            Assert.Equal(7, Config.GlobalConfig.HostPoolStatisticDataRetentionInHours);
        }
        finally
        {
            (Config.GlobalConfig, Config.MasterJobEngineReadConfigEachSeconds) = (config, interval);
        }
    }

    [Fact]
    public async Task NotificationValidToActiveAndPurge()
    {
        await TestEngine.StartAsync();
        var scene = Guid.NewGuid();
        // Same scene for all three: one shown and valid for two hours, one hidden but still valid,
        // one that expired two hours ago.
        var notice = new SystemNotification { Scene = scene, Type = SystemNotificationType.PrincipalIssue, Message = "Secret expires", ValidToUtc = DateTime.UtcNow.AddHours(2) };
        var hidden = new SystemNotification { Scene = scene, Type = SystemNotificationType.FileShareAlert, Show = false, ValidToUtc = DateTime.UtcNow.AddHours(2) };
        var expired = new SystemNotification { Scene = scene, Type = SystemNotificationType.OrphanVms, ValidToUtc = DateTime.UtcNow.AddHours(-2) };
        foreach (var n in new[] { notice, hidden, expired }) Assert.True(await Repository.SystemNotificationSetOrUpdateAsync(n));

        // Without an Id a notice of the same type and scene is the stored one: updated, and its valid-to read back.
        var validTo = DateTime.UtcNow.AddHours(3);
        // No Id is set. The stored notice with the same scene, type and message is found and
        // updated, and its Id is copied into update.
        var update = new SystemNotification { Scene = scene, Type = SystemNotificationType.PrincipalIssue, Message = "Secret expires", ValidToUtc = validTo };
        Assert.True(await Repository.SystemNotificationSetOrUpdateAsync(update));
        Assert.Equal(notice.Id, update.Id);
        // The message is matched regardless of case ("SECRET EXPIRES" finds "Secret expires"). A
        // lookup by Id ignores the empty message.
        Assert.Equal(validTo, await Repository.GetSystemNotificationValidToAsync(new SystemNotification { Scene = scene, Type = SystemNotificationType.PrincipalIssue, Message = "SECRET EXPIRES" }));
        Assert.Equal(validTo, await Repository.GetSystemNotificationValidToAsync(new SystemNotification { Id = notice.Id, Message = "" }));
        // Another message in the same scene and type, or the same type in another scene, finds
        // nothing and gives null.
        Assert.Null(await Repository.GetSystemNotificationValidToAsync(new SystemNotification { Scene = scene, Type = SystemNotificationType.PrincipalIssue, Message = "other text" }));
        Assert.Null(await Repository.GetSystemNotificationValidToAsync(new SystemNotification { Scene = Guid.NewGuid(), Type = SystemNotificationType.PrincipalIssue }));

        // Only the shown, unexpired notice is active in this scene; the hidden and the expired
        // ones are left out.
        Assert.Equal(new[] { notice.Id }, (await Repository.SystemNotificationsActiveGetAsync()).Where(n => n.Scene == scene).Select(n => n.Id));
        // The cutoff is one hour ago. The expired notice (valid to two hours ago) is purged, and
        // the hidden one (valid two hours ahead) stays.
        Assert.True(await Repository.SystemNotificationsDeleteOldDataAsync(DateTime.UtcNow.AddHours(-1)));
        Assert.Null(await Repository.SystemNotificationGetAsync(expired.Id));
        Assert.NotNull(await Repository.SystemNotificationGetAsync(hidden.Id));
    }

    [Fact]
    public async Task RemindersAreKeptPerUserAndOldFilesPurged()
    {
        await TestEngine.StartAsync();
        var upn = $"Reminder-{Guid.NewGuid()}@Contoso.test";
        Assert.True(await Repository.LocalSpReminderAddAsync(upn));
        // The reminder is read back by the lower-cased UPN, and its Upn holds the hash of that
        // lower-cased text rather than the address.
        var reminder = await Repository.LocalSpReminderGetAsync(upn.ToLowerInvariant());
        Assert.Equal(upn.ToLowerInvariant().GetHash(), reminder.Upn);
        Assert.True(reminder.LastReminded > DateTime.UtcNow.AddMinutes(-1));
        // An empty UPN is refused with false.
        Assert.False(await Repository.LocalSpReminderAddAsync(""));

        // The engine's file for this user is aged: the purge removes it, another user's fresh one stays.
        var freshUpn = $"Fresh-{Guid.NewGuid()}@contoso.test";
        Assert.True(await Repository.LocalSpReminderAddAsync(freshUpn));
        // Each reminder is a file named after the hash plus ".json". Its write time is set a day
        // past SpReminderIntervalMonth months ago so the purge sees it as old.
        File.SetLastWriteTimeUtc(Path.Combine(Config.LocalSpReminderPath, reminder.Upn + ".json"), DateTime.UtcNow.AddMonths(-Config.SpReminderIntervalMonth).AddDays(-1));
        Assert.True(await Repository.SpReminderDeleteOldDataAsync());
        // A missing reminder comes back as an object with a null Upn, not as null.
        Assert.Null((await Repository.LocalSpReminderGetAsync(upn.ToLowerInvariant())).Upn);
        Assert.Equal(freshUpn.GetHash(), (await Repository.LocalSpReminderGetAsync(freshUpn)).Upn);
    }

    [Fact]
    public async Task ResourceAutomationsSetFilterMultipleAndDelete()
    {
        await TestEngine.StartAsync();
        var (scene, rid) = (Guid.NewGuid(), $"/subscriptions/sub-12/storageAccounts/sa-{Guid.NewGuid()}");
        // Every automation shares the scene and resource id. Only type, Enabled and LastRunOk
        // differ, which the filters below pick on.
        AzResourceAutomation New(AzResourceAutomationType type, bool enabled, bool ok) =>
            new() { Id = Guid.NewGuid(), Scene = scene, ResourceId = rid, Type = type, Enabled = enabled, LastRunOk = ok, ConfigurationJson = "{}", LastRunMessage = "" };
        var (share, image) = (New(AzResourceAutomationType.StorageAccountFileShare, true, false), New(AzResourceAutomationType.VmImageCreation, false, true));
        Assert.True(await Repository.AzResourceAutomationsSetAsync(new List<AzResourceAutomation> { share, image }));

        // Without disabled ones, only the enabled share automation is returned. With true, both
        // are returned.
        Assert.Equal(share.Id, Assert.Single(await Repository.AzResourceAutomationsGetAsync(scene, false)).Id);
        Assert.Equal(2, (await Repository.AzResourceAutomationsGetAsync(scene, true)).Count);
        // onlyFailed keeps just the share automation, the one whose last run failed.
        Assert.Equal(share.Id, Assert.Single(await Repository.AzResourceAutomationsGetAsync(scene, AzResourceAutomationType.All, rid, true, onlyFailed: true)).Id);
        // The list-of-scenes overload filters by type and, with includeDisabled, keeps the
        // disabled image automation. The type-only overload also finds it across all scenes.
        Assert.Equal(image.Id, Assert.Single(await Repository.AzResourceAutomationsGetAsync(new List<Guid> { scene }, AzResourceAutomationType.VmImageCreation, includeDisabled: true)).Id);
        Assert.Contains(await Repository.AzResourceAutomationsGetAsync(AzResourceAutomationType.VmImageCreation), a => a.Id == image.Id);

        // One per scene, type and resource: a new Id updates the stored row; the multiple variant adds a second.
        var again = New(AzResourceAutomationType.StorageAccountFileShare, true, true);
        // Same scene, type and resource as share: the stored row is updated in place, again takes
        // share's Id, and LastRunOk becomes true.
        Assert.True(await Repository.AzResourceAutomationSetOrUpdateAsync(again));
        Assert.Equal(share.Id, again.Id);
        Assert.True((await Repository.AzResourceAutomationGetAsync(share.Id)).LastRunOk);
        var second = New(AzResourceAutomationType.StorageAccountFileShare, true, true);
        // The multiple variant stores a second row for the same scene, type and resource instead
        // of updating.
        Assert.True(await Repository.AzResourceAutomationMultipleSetOrUpdateAsync(second));
        Assert.Equal(2, (await Repository.AzResourceAutomationsGetAsync(scene, AzResourceAutomationType.StorageAccountFileShare)).Count);

        // Delete takes Id and type. It returns true once, and false when the row is already gone.
        Assert.True(await Repository.AzResourceAutomationDeleteAsync(second.Id, second.Type));
        Assert.Null(await Repository.AzResourceAutomationGetAsync(second.Id));
        Assert.False(await Repository.AzResourceAutomationDeleteAsync(second.Id, second.Type));
    }
}
