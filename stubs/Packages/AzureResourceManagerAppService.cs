// Replacement of the package Azure.ResourceManager.AppService, which NuGet does not serve here, with only the
// members src/Hydra.cs calls (AppServiceRestart, AppServiceSync, AppServiceSetAppSettingsIfNotSetSync): get,
// restart and sync a web site, list and replace its app settings; real ARM calls (Microsoft.Web/sites,
// 2022-03-01) through the ArmClient's pipeline.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager.AppService.Models;

namespace Azure.ResourceManager.AppService
{
    /// <summary>
    /// Each call builds an ARM request on the client's pipeline from the site's resource id, a path
    /// suffix and the api-version, and an error status becomes a RequestFailedException. Listing
    /// and updating parse the reply's properties object into a settings dictionary, reading an
    /// empty body as no settings, and an update sends back only that properties object.
    /// </summary>
    public static class AppServiceExtensions
    {
        public static WebSiteResource GetWebSiteResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
    }

    public class WebSiteResource : ArmResource
    {
        internal WebSiteResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }

        // The site's data is not modelled; a missing site throws RequestFailedException.
        public virtual async Task<Response<WebSiteResource>> GetAsync(CancellationToken cancellationToken = default)
            => Response.FromValue(new WebSiteResource(Client, Id), await SendAsync(RequestMethod.Get, "", null, cancellationToken));

        public virtual Task<Response> RestartAsync(bool? softRestart = null, bool? synchronous = null, CancellationToken cancellationToken = default)
            => SendAsync(RequestMethod.Post, "/restart", null, cancellationToken, ("softRestart", softRestart), ("synchronous", synchronous));

        public virtual Task<Response> SyncRepositoryAsync(CancellationToken cancellationToken = default)
            => SendAsync(RequestMethod.Post, "/sync", null, cancellationToken);

        public virtual async Task<Response<AppServiceConfigurationDictionary>> GetApplicationSettingsAsync(CancellationToken cancellationToken = default)
        {
            var r = await SendAsync(RequestMethod.Post, "/config/appsettings/list", null, cancellationToken);
            return Response.FromValue(AppServiceConfigurationDictionary.FromJson(Parse(r)), r);
        }

        // Replaces all settings of the site.
        public virtual async Task<Response<AppServiceConfigurationDictionary>> UpdateApplicationSettingsAsync(AppServiceConfigurationDictionary appSettings, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appSettings);
            var body = new JsonObject { ["properties"] = new JsonObject(appSettings.Properties.Select(p => KeyValuePair.Create(p.Key, (JsonNode)p.Value))) };
            var r = await SendAsync(RequestMethod.Put, "/config/appsettings", body, cancellationToken);
            return Response.FromValue(AppServiceConfigurationDictionary.FromJson(Parse(r)), r);
        }

        private async Task<Response> SendAsync(RequestMethod method, string suffix, JsonNode body, CancellationToken ct, params (string Name, bool? Value)[] query)
        {
            HttpMessage message = Pipeline.CreateMessage();
            Request request = message.Request;
            request.Method = method;
            request.Uri.Reset(Endpoint);
            request.Uri.AppendPath(Id.ToString() + suffix, false);
            foreach (var (name, value) in query) if (value != null) request.Uri.AppendQuery(name, value.Value ? "true" : "false", true);
            request.Uri.AppendQuery("api-version", "2022-03-01", true);
            request.Headers.Add("Accept", "application/json");
            if (body != null)
            {
                request.Headers.Add("Content-Type", "application/json");
                request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
            }
            await Pipeline.SendAsync(message, ct);
            return message.Response.IsError ? throw new RequestFailedException(message.Response) : message.Response;
        }

        private static JsonObject Parse(Response r)
            => r.Content.ToMemory().IsEmpty ? new JsonObject() : JsonNode.Parse(r.Content.ToString()) as JsonObject ?? new JsonObject();
    }
}

namespace Azure.ResourceManager.AppService.Models
{
    /// <summary>
    /// Only Properties is modelled, unlike the library's class, which also exposes Kind and the
    /// resource's Id, Name and type.
    /// </summary>
    public class AppServiceConfigurationDictionary
    {
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        internal static AppServiceConfigurationDictionary FromJson(JsonObject o)
        {
            var d = new AppServiceConfigurationDictionary();
            foreach (var p in (o["properties"] as JsonObject) ?? new JsonObject()) d.Properties[p.Key] = p.Value?.ToString();
            return d;
        }
    }
}
