/*
 * Carries one gallery image's id, name, owning subscription and Hyper-V value.
 */
using System;

namespace HydraShared
{
    public class AzResGalleryImages
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Guid SubscriptionId { get; set; }
        public string SubscriptionName { get; set; }
        public string HyperV { get; set; }
    }
}
