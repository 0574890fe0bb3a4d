/*
 * Four shared instances, each with its cloud's Resource Manager endpoint;
 * Tools.Az.GetAzureEnvironmentFromName picks one by a part of a name, else the global cloud.
 */
namespace HydraShared
{
    /// <summary>
    /// A cloud with its Resource Manager endpoint (ending with "/").
    /// </summary>
    public class AzureEnvironment
    {
        /// <summary>
        /// Only code inside this class can set it, as the four initializers below do.
        /// </summary>
        public string ResourceManagerEndpoint { get; private set; }

        public static AzureEnvironment AzureGlobalCloud { get; } = new() { ResourceManagerEndpoint = "https://management.azure.com/" };
        public static AzureEnvironment AzureChinaCloud { get; } = new() { ResourceManagerEndpoint = "https://management.chinacloudapi.cn/" };
        public static AzureEnvironment AzureGermanCloud { get; } = new() { ResourceManagerEndpoint = "https://management.microsoftazure.de/" };
        public static AzureEnvironment AzureUSGovernment { get; } = new() { ResourceManagerEndpoint = "https://management.usgovcloudapi.net/" };
    }
}
