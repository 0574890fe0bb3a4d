/*
 * Carries a resource group's id and name with the subscription it belongs to.
 */
using System;

namespace HydraShared
{
    public class AzResResourceGroups
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Guid SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
    }
}
