/*
 * Maps one usage history row: the generation time kept as text, and quota and usage in gigabytes
 * as integers.
 */
using Newtonsoft.Json;

namespace HydraShared
{
    public class StorageAccountFileShareUsageView
    {
        [JsonProperty("TimeGenerated")]
        public string TimeGenerated { get; set; }
        
        [JsonProperty("QuotaGb")]
        public int QuotaGb { get; set; }
        
        [JsonProperty("UsageGb")]
        public int UsageGb { get; set; }
    }
}
