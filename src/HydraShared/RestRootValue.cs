/*
 * Holds one page of a REST list response: its items as untyped objects and the link to the next
 * page.
 */
using System.Collections.Generic;

namespace HydraShared
{
    public class RestRootValue
    {
        public string nextLink { get; set; }
        public List<object> value { get; set; }
    }
}
