/*
 * Holds a subscription's usage entries. Each gives a current value against a limit in some unit,
 * and a name in both raw and localized form.
 */
using System.Collections.Generic;

namespace HydraShared
{
    public class SubscriptionQuota
    {
        public List<SubscriptionUsage> SubscriptionUsages { get; set; }
    }

    public class SubscriptionUsage
    {
        public int Limit { get; set; }
        public string Unit { get; set; }
        public int CurrentValue { get; set; }
        public SubscriptionUsageNameClass Name { get; set; }

        public class SubscriptionUsageNameClass
        {
            public string Value { get; set; }
            public string LocalizedValue { get; set; }
        }
    }
}
