/*
 * Models a scaling plan as JSON: a name plus properties that list the host pools it covers and
 * whether scaling is enabled on each.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace HydraShared
{
    public class NativeScalingPlan
    {
        public NativeScalingPlan()
        {
        }

        /// <summary>
        /// The copy is produced by Tools.DeepCopy from the whole plan, including its properties.
        /// </summary>
        public NativeScalingPlan Clone()
        {
            return Tools.DeepCopy(this);
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("properties")]
        public NativeScalingPlanProperties Properties { get; set; }

        public class HostPoolReference
        {
            [JsonProperty("hostPoolArmPath")]
            public string HostPoolArmPath { get; set; }
            [JsonProperty("scalingPlanEnabled")]
            public bool ScalingPlanEnabled { get; set; }
        }

        public class NativeScalingPlanProperties
        {
            /// <summary>
            /// This property has no JSON attribute, so Newtonsoft serializes it under its own name,
            /// hostPoolReferences.
            /// </summary>
            public List<HostPoolReference> hostPoolReferences { get; set; }
        }
    }
}
