/*
 * Numeric codes for kinds of actions, grouped in thousands by what they act on, such as session
 * hosts, user sessions, host pools, scenes, VMs, scripts and Azure resource automation.
 */
namespace HydraShared.Entities;

public enum ActionType
{
    /// <summary>
    /// Codes below one thousand are general kinds that belong to no resource group.
    /// </summary>
    Nope = 0,
    NotImplemented = 1,
    Batch = 2,

    /// <summary>
    /// Values are explicit, so adding a member elsewhere never renumbers these; editing a number
    /// changes which member a previously produced integer maps to.
    /// </summary>
    SessionHostStart = 1000,
    SessionHostDeallocate = 1001,
    SessionHostRestart = 1002,
    SessionHostRemoveWithVm = 1003,
    SessionHostRemoveWithoutVm = 1004,
    SessionHostLogoffUsers = 1005,
    SessionHostEnableLogon = 1006,
    SessionHostDisableLogon = 1007,
    SessionHostScriptOrCollectionStart = 1008,
    SessionHostAssignUser = 1009,
    SessionHostHibernate = 1010,
    SessionHostHibernateOnlyLogoffUsers = 1011,
    SessionHostCreateManagedSnapShot = 1012,
    SessionHostRestoreManagedSnapShot = 1013,
    SessionHostMessageUsers = 1014,
    SessionHostResize = 1015,
    SessionHostStartAndStopWithMaintenance = 1016,
    SessionHostSetNote = 1017,
    SessionHostReplaceRecreate = 1018,

    /// <summary>
    /// Schedule setting sits in the 1800s, apart from the other session host actions in the low
    /// 1000s.
    /// </summary>
    SessionHostSchedulesSet = 1800,

    UserSessionLogoff = 2000,
    UserSessionDisconnect = 2001,
    UserSessionMessage = 2002,
    UserDeleteFsLogixProfiles = 2003,

    HostPoolSetSharedAutoScaleSettings = 3000,
    HostPoolSetVdiAutoScaleSettings = 3001,
    HostPoolSetBaseSettings = 3002,
    HostPoolSetAutoLogoffSettings = 3003,
    HostPoolSetMaintenanceSettings = 3004,
    HostPoolSetShutdownSettings = 3005,
    HostPoolSetAutoHealthSettings = 3006,
    HostPoolSetHostDeploymentSettings = 3007,
    HostPoolAddSessionHosts = 3008,
    HostPoolSetDeploymentTagsSettings = 3009,
    HostPoolSetScriptCollectionSettings = 3010,
    HostPoolReplaceSessionHosts = 3011,
    HostPoolAddTempSessionHosts = 3012,
    HostPoolAddSessionHostsPartial = 3013,
    HostPoolSetSessionHostOsSettings = 3014,
    HostPoolLogoffAllUsers = 3015,
    HostPoolDisconnectAllUsers = 3016,
    HostPoolMessageUsers = 3017,

    SceneTestServicePrincipal = 4000,
    SceneStoreConfiguration = 4001,
    SceneStoreRoleBasedAccesses = 4002,

    VmStart = 5000,
    VmDeallocate = 5001,
    VmCreateImage = 5002,
    ImageDelete = 5003,
    VmResize = 5004,
    VmCreate = 5005,
    VmOsDiskResize = 5006,

    ScriptAddOrUpdate = 6000,
    ScriptDelete = 6001,

    ScriptCollectionAddOrUpdate = 7000,
    ScriptCollectionDelete = 7001,

    ScriptsAndCollectionsUpdate = 8000,

    /// <summary>
    /// Automation codes split into the 9000s for configuration and the 9500s for quota operations.
    /// </summary>
    AzResourceAutomationStoreConfiguration = 9000,
    AzResourceAutomationDeleteConfiguration = 9001,
    AzResourceAutomationFileShareSetQuota = 9500,
    AzResourceAutomationAzVmQuota = 9501,

    /// <summary>
    /// The highest codes hold the log and security update actions.
    /// </summary>
    ProvideLogs = 10000,
    SecurityUpdate = 10001,
}
