/*
 * Plain settings object whose defaults turn every flag on, set SpareSpaceInGb to 10, and leave
 * LastShrink at DateTime.MinValue.
 */
using System;

namespace HydraShared.Entities
{
    public class AzResourceAutomationStorageAccount 
    {
        public bool Enabled { get; set; } = true;
        public bool AutoScaleFileShare { get; set; } = true;
        public int SpareSpaceInGb { get; set; } = 10;
        public bool AllowShrinking { get; set; } = true;
        public DateTime LastShrink { get; set; } = DateTime.MinValue;
    }
}
