/*
 * Wraps a resource list, initially empty, with the UTC time the object was created.
 */
using System;
using System.Collections.Generic;

namespace HydraShared
{
    public class GeneralResourceClassSimpleListWithDateTIme
    {
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
        public List<GeneralResourceClassSimple> Resources { get; set; } = [];
    }
}
