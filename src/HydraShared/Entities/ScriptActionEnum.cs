/*
 * Kinds of script actions, grouped by numeric range: scripts and winget, VMs, session hosts, host
 * pools, agent deployment and waiting.
 */
namespace HydraShared.Entities;

public enum ScriptActionEnum
{
    /// <summary>
    /// Zero, the default value of this enum, is a plain script.
    /// </summary>
    Script = 0,
    WingetInstallApps = 50,
    WingetUpdateAllApps = 51,

    /// <summary>
    /// VM actions occupy the 200s, session host actions the 400s and host pool actions the 600s.
    /// </summary>
    VmStart = 200,
    VmDeallocate = 201,
    VmRestart = 202,
    VmDelete = 203,
    VmChangeDisk2Hdd = 204,
    VmChangeDisk2Ssd = 205,
    VmChangeDisk2Premium = 206,
    VmChangeType = 207,
    VmHibernate = 208,
    VmCreateManagedSnapShot = 209,
    VmRestoreManagedSnapShot = 210,
    VmDeleteManagedSnapShotIfExist = 211,
    VmSetTag = 212,
    VmRemoveTag = 213,
    VmStartIfNoSchedule = 214,
    VmApplyOsSettings = 215,
    VmChangeDiskSize = 216,

    SessionHostDrainModeEnable = 400,
    SessionHostDrainModeDisable = 401,
    SessionHostDeleteWithVm = 402,
    SessionHostDeleteWithoutVm = 403,
    SessionHostLogoffUsers = 404,
    SessionHostMessageUsers = 405,
    SessionHostReplace = 406,
    SessionHostWaitForAvailable = 407,
    SessionHostReinstallAvdAgent = 408,
    SessionHostVmFlagAsSpot = 409,
    SessionHostVmFlagAsSpotRemove = 410,
    SessionHostDrainModeRevert = 411,
    SessionDisconnectUsers = 412,
    SessionHostRecreate = 413,
    SessionHostAddAssignedUserToDesktopAdminRole = 414,
    SessionHostUnassignUser = 415,

    HostPoolChangeLoadbalancer2DepthFirst = 600,
    HostPoolChangeLoadbalancer2BreathFirst = 601,
    HostPoolInCreaseHostsToCount = 602,
    HostPoolDeCreaseHostsToCount = 603,

    DeployHydraAgent = 800,

    /// <summary>
    /// Values are explicit, so the ranges leave gaps for new members without renumbering existing
    /// ones.
    /// </summary>
    OtherWait = 1000
}
