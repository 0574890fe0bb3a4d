namespace HydraShared
{
    /// <summary>
    /// A subscription as Resource Manager lists it.
    /// </summary>
    public class RestAzureSubscription
    {
        public string Id { get; set; }
        public string SubscriptionId { get; set; }
        public string DisplayName { get; set; }
        public string State { get; set; }
    }
}
