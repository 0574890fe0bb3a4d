/*
 * Records one file share's quota and usage in gigabytes for a scene, stamped with its creation
 * time in UTC, and derives a percentage load from them.
 */
using System;

namespace HydraShared
{
    public class AzResStorageAccountShareUsage
    {
        public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;

        public Guid Scene { get; set; }
        public string SceneName { get; set; }
        public string Name { get; set; }
        public string ResourceId { get; set; }
        public string Share { get; set; }
        public long QuotaGb { get; set; }
        public long UsageGb { get; set; }
        public bool Warning { get; set; }

        public double Load
        {
            get
            {
                // A zero quota returns 0 instead of dividing by zero.
                if (QuotaGb == 0)
                {
                    return 0;
                }

                // Multiplying by 1d first forces floating-point division, so usage 30 of quota 120
                // gives 25, and usage above quota gives more than 100.
                return 1d * UsageGb / QuotaGb * 100d;
            }
        }
    }
}
