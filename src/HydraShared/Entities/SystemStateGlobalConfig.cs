/*
 * Global settings with their defaults, covering monitoring, statistics retention, rollout
 * behaviour, the user interface, a Teams webhook, debug switches and script collection rights. At
 * the five-minute interval noted below, the default retention of 12 hours keeps 12 × 12 = 144
 * samples per pool.
 */
namespace HydraShared.Entities
{
    public class SystemStateGlobalConfig
    {    
        
        public bool MonitoringStoreFileShareUsage { get; set; }

        /// <summary>
        /// Defaults to 60 minutes, but monitoring of the file share is off by default.
        /// </summary>
        public int MonitoringStoreFileShareUsageIntervalMinutes { get; set; } = 60;


        public bool MonitoringAzureOrphanResources { get; set; } = true;

        /// <summary>
        /// Samples to keep in the database (Normal monitoring interval is five (5) minutes)
        /// </summary>
        public int HostPoolStatisticDataRetentionInHours { get; set; } = 12; //Roughly 150 items per hp per scene

        public bool RolloutReadyIfUpdating { get; set; } = true;

        public bool RolloutIgnoreSingleDrainEvent { get; set; } = true;

        public bool RolloutFailedDeallocate { get; set; } = false;

        public bool RolloutSetQuota { get; set; } = false;

        public int RolloutSetQuotaAddCores { get; set; } = 12;

        /// <summary>
        /// An integer rather than a flag, with a default of 1.
        /// </summary>
        public int RolloutCleanUpAfterEngineRestart { get; set; } = 1;

        /// <summary>
        /// CustomLogoUrl and TeamsWebHook have no default and stay null until set.
        /// </summary>
        public string CustomLogoUrl { get; set; }

        public bool HideFooter { get; set; } = false;

        public string TeamsWebHook { get; set; }
                    
        public bool HostPoolShowFriendlyNames { get; set; } = false;

        public bool EnableFeatureEndpointManagement { get; set; } = false;

        public bool ViewDashboardAsTable { get; set; } = false;

        public bool DebugStoreHostStateToLogAnalytics { get; set; } = false;

        public bool DebugStoreHostPoolStateToLogAnalytics { get; set; } = false;

        /// <summary>
        /// The debug options all default to false.
        /// </summary>
        public bool DebugFlagHostAsFailedIfStartFailed { get; set; } = false;

        public bool DebugDontDeallocateVmIfImagingFailed { get; set; } = false;

        public bool LogInsideTimeStamps { get; set; } = false;

        public bool ScriptCollectionAllowHostPoolAdmins { get; set; } = false;

        public bool ScriptCollectionAllowHostPoolAdminsSeeSharedScripts { get; set; } = false;
    }
}
