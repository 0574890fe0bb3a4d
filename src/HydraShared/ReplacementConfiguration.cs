/*
 * Settings for a host replacement run. They select which hosts to target, set the bucket size and
 * how long to wait, control how users with sessions are messaged or logged off, set what the hosts
 * do afterward, and hold the rollout configuration for new hosts.
 */
namespace HydraShared;

public class ReplacementConfiguration
{
    public enum HostTarget
    {
        All,
        DrainMode,
        AllWithoutSessions,
        AllWithSessions,
        NotInDrainMode,
        /// <summary>
        /// FailedHosts is fixed at 6, so the two members after it are 7 and 8; the members before
        /// it are 0 to 4, so no member has the value 5.
        /// </summary>
        FailedHosts = 6,
        AllWithoutSessionsNotInDrainmode,
        AllWithoutSessionsInDrainmode
    }

    public enum ReplacementActionAfterComplete
    {
        KeepRunning,
        Deallocate
    }

    public enum ReplacementDrainModeAfterComplete
    {
        AllowUserSessions,
        DoNotAllowUserSessions,
        KeepSetting
    }

    /// <summary>
    /// Defaults to true; every other setting starts at its type default.
    /// </summary>
    public bool IgnoreHostsWithEqualImage { get; set; } = true;

    public int BucketSize { get; set; }
    public bool RecreateInsteadOfReplace { get; set; }
    public bool HostsWithSessionsSendMessage { get; set; }
    public string HostsWithSessionsSendMessageText { get; set; }
    public int HostsWithSessionsSendMessageTimeoutMinutes { get; set; }
    public bool HostsWithSessionsSendMessageLogoffAfterTimeout { get; set; }
    public int MaxWaitForAllHostsInMinutes { get; set; }

    public ReplacementActionAfterComplete
        ActionAfterComplete
    {
        get;
        set;
    }

    public ReplacementDrainModeAfterComplete
        DrainModeAfterComplete
    {
        get;
        set;
    }

    public RolloutClass HostConfiguration { get; set; }

    public HostTarget ReplaceHosts { get; set; }


    public bool UseSameSubnet { get; set; }

    public bool KeepNic { get; set; }

    public int OnlyTopN { get; set; }
}
