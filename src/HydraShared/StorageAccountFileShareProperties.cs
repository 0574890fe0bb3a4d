/*
 * Maps a file share's properties from JSON using System.Text.Json names: lease details, access
 * tier, modification times, quota, protocols and usage in bytes.
 */
using System;
using System.Text.Json.Serialization;

namespace HydraShared
{
    public class StorageAccountFileShareProperties
    {
        [JsonPropertyName("leaseStatus")]
        public string LeaseStatus { get; set; }

        [JsonPropertyName("leaseState")]
        public string LeaseState { get; set; }

        [JsonPropertyName("accessTier")]
        public string AccessTier { get; set; }

        /// <summary>
        /// This DateTime is not nullable, so when the value is absent it stays at
        /// DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("accessTierChangeTime")]
        public DateTime AccessTierChangeTime { get; set; }

        [JsonPropertyName("lastModifiedTime")]
        public DateTime LastModifiedTime { get; set; }

        [JsonPropertyName("shareQuota")]
        public long ShareQuota { get; set; }

        [JsonPropertyName("enabledProtocols")]
        public string EnabledProtocols { get; set; }
        
        /// <summary>
        /// Usage is in bytes, while ShareQuota carries no unit in its name, so check the units
        /// before comparing the two.
        /// </summary>
        [JsonPropertyName("shareUsageBytes")]
        public long ShareUsageBytes { get; set; }
    }
}
