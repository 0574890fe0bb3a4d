/*
 * Describes a VM size: name, family, core count, resource type, and named capabilities whose
 * values are kept as strings.
 */
using System.Collections.Generic;

namespace HydraShared
{
    public class VmSku
    {
        public string Name { get; set; }
        public string Family { get; set; }
        public int Cores { get; set; }
        public string ResourceType { get; set; }
        public List<CapabilityClass> Capabilities { get; set; }

        public class CapabilityClass
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}
