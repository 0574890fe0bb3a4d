using System.Text;
using Newtonsoft.Json.Linq;

namespace WorkerEngine.Tests;

/// <summary>
/// Reaches the Azure stand-in (stubs/Cloud, started by .ci/run) over its control API, and sets
/// the environment the engine has on an App Service that uses it (managed identity is pointed
/// at it by TestEngine's module initializer).
/// </summary>
public static class CloudStandIn
{
    public const string ControlUrl = "http://127.0.0.1:42356/_standin/";
    public const string Subscription = "00000000-0000-0000-0000-000000000001";
    public const string KeyVaultUri = "https://hydra-kv.vault.azure.net/";
    private static readonly HttpClient _client = new();

    public static void UseAppServiceEnvironment()
    {
        Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", "hydra-engine");
        Environment.SetEnvironmentVariable("WEBSITE_RESOURCE_GROUP", "rg-hydra");
        Environment.SetEnvironmentVariable("WEBSITE_OWNER_NAME", Subscription + "+westeurope");
        Environment.SetEnvironmentVariable("WEBSITE_HOSTNAME", "hydra-engine.local");
        Environment.SetEnvironmentVariable("config:KeyVaultUri", KeyVaultUri);
    }

    /// <summary>
    /// Merges a seed (the format of stubs/Cloud/seed.json) into the stand-in's state.
    /// </summary>
    public static async Task SeedAsync(object seed)
    {
        var response = await _client.PostAsync(ControlUrl + "seed", new StringContent(JObject.FromObject(seed).ToString(), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// What the stand-in received of one kind (teams, license, datacollector, ingestion, arm-post, ...).
    /// </summary>
    public static async Task<JArray> ReceivedAsync(string kind)
    {
        var text = await _client.GetStringAsync(ControlUrl + "received?kind=" + Uri.EscapeDataString(kind));
        return JArray.Parse(text);
    }
}
