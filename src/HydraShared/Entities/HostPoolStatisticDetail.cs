/*
 * Holds one snapshot of a host pool's session and host counts at a UTC time, defaulting to the
 * moment of creation. All counts are plain settable properties except UserCapacityNow, which is
 * derived, and Clone, which copies the snapshot.
 */
using System;
using Newtonsoft.Json;

namespace HydraShared.Entities
{
    public class HostPoolStatisticDetail
    {
        public Guid HostPoolId { get; set; }
        public string HostPoolName { get; set; } = "";
        public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;

        public long UserSessions { get; set; }
        public long? UserSessionsConnected { get; set; }  // Total Connected
        /// <summary>
        /// Computed on every read and never stored, e.g. 10 sessions per host × 4 available hosts =
        /// 40.
        /// </summary>
        public long UserCapacityNow => UserSessionsPerHost * SessionHostsAvailable;

        public long UserSessionsCapacitySoon { get; set; }

        public long UserSessionsPerHost { get; set; }

        public long SessionHosts { get; set; }  // In Host Pool

        public long SessionHostsAvailable { get; set; }
        public long SessionHostsAvailableWithoutSessions { get; set; }

        public long SessionHostsUnavailable { get; set; } // Not Available
        public long SessionHostsInCreation { get; set; }
        public long SessionHostsInDeletion { get; set; } 
        public long SessionHostsStarting { get; set; }
        public long SessionHostsStopping { get; set; }
        public long SessionHostsInDrainMode { get; set; }
        public long SessionHostsNotOff { get; set; }
        public long SessionHostsTemporarilyScaledAndAvailable { get; set; }

        public long UserSessionsInDrainMode { get; set; }

        public long SessionHostsFailed { get; set; }      

        public HostPoolStatisticDetail Clone()
        {
            // Deep copy by a JSON round trip. The get-only UserCapacityNow has no setter to fill
            // and is recomputed from the copied fields.
            return JsonConvert.DeserializeObject<HostPoolStatisticDetail>(JsonConvert.SerializeObject(this));
        }

    }
}
