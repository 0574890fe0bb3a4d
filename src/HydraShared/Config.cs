using HydraShared.Entities;

namespace HydraShared
{
    /// <summary>
    /// Engine settings. The local folders and the license backend differ per machine and are set
    /// by the start from its settings; the rest are the engine's fixed values.
    /// </summary>
    public static class Config
    {
        private static readonly string _home = Environment.GetEnvironmentVariable("home") ?? Path.Combine(Path.GetTempPath(), "hydra");

        public static bool UseAppServiceLogFilePath { get; set; } = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        public static string LocalDataPath { get; set; } = Path.Combine(_home, "data");
        public static string LocalHostPoolStatisticPath { get; set; } = Path.Combine(_home, "data", "HostPoolStatistics");
        public static string LocalSpReminderPath { get; set; } = Path.Combine(_home, "data", "SpReminders");
        public static string LocalExchangePath { get; set; } = Path.Combine(_home, "data", "Exchange");
        public static bool HostPoolStatisticDataLocal { get; set; } = true;
        public static SystemStateGlobalConfig GlobalConfig { get; set; } = new();
        public static CancellationToken DefaultCancelationtoken { get; set; } = CancellationToken.None;
        public static string HydraIndex { get; set; }

        public static int AuthEngineDeleteCachedGroupAfterMinutes { get; set; } = 60;
        public static int AuthEngineGroupsCacheInMinutes { get; set; } = 5;
        public static int SkipSessionAccelerationCalculationIfHavingToLessDataInSeconds { get; set; } = 300;
        public static int SpReminderIntervalMonth { get; set; } = 1;
        public static int MasterJobEngineReadConfigEachSeconds { get; set; } = 60;
        public static int ShowOnlyUpdatedInTheLastSeconds { get; set; } = 300;
        public static bool UseLocalDbUserSessions { get; set; } = false;
        public static bool UseLocalDbMemoryPack { get; set; } = true;
        public static int StoreLocalDataEachSeconds { get; set; } = 60;

        /// <summary>
        /// The value of the {noDBLog} marker: entries carrying it are not written to the database log.
        /// </summary>
        public static string NoDBLog { get; set; } = "";

        /// <summary>
        /// The license backend's public key (set from the settings); without it no license verifies.
        /// </summary>
        public static string LicensePublicKey { get; set; } = "";
        public static string LicenseBackendUrl { get; set; } = "";
        public static string LicenseAesKey { get; set; } = "";
    }
}
