namespace HydraShared
{
    /// <summary>
    /// A cloud by name with its Resource Manager endpoint (ending with "/").
    /// </summary>
    public class AzureEnvironment
    {
        public string Name { get; private set; }
        public string ResourceManagerEndpoint { get; private set; }

        public static AzureEnvironment AzureGlobalCloud { get; } = new() { Name = "AzureGlobalCloud", ResourceManagerEndpoint = "https://management.azure.com/" };
        public static AzureEnvironment AzureChinaCloud { get; } = new() { Name = "AzureChinaCloud", ResourceManagerEndpoint = "https://management.chinacloudapi.cn/" };
        public static AzureEnvironment AzureGermanCloud { get; } = new() { Name = "AzureGermanCloud", ResourceManagerEndpoint = "https://management.microsoftazure.de/" };
        public static AzureEnvironment AzureUSGovernment { get; } = new() { Name = "AzureUSGovernment", ResourceManagerEndpoint = "https://management.usgovcloudapi.net/" };
    }
}
