namespace HydraShared.Entities
{
    /// <summary>
    /// The part of a HostPoolStatisticDetail kept in the local statistic files (same names).
    /// </summary>
    public class HostPoolStatisticShortEntity
    {
        public DateTime DateTimeUtc { get; set; }
        public long UserCapacityNow { get; set; }
        public long UserSessions { get; set; }
        public long? UserSessionsConnected { get; set; }
        public long SessionHostsStarting { get; set; }
        public long SessionHostsInCreation { get; set; }
        public long SessionHostsStopping { get; set; }
        public long SessionHostsInDeletion { get; set; }
        public long SessionHostsAvailable { get; set; }
        public long UserSessionsPerHost { get; set; }
    }
}
