// Replacement of the package Azure.Monitor.Ingestion, which NuGet does not serve here, with only the members
// src/HydraShared/LogAnalyticsEngineModern.cs calls: LogsIngestionClient(Uri, TokenCredential) and the
// UploadAsync protocol method, a real POST to the Logs Ingestion API (2023-01-01) through an Azure.Core
// pipeline with a bearer token for the public-cloud Monitor audience (the real client's default).
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.Monitor.Ingestion
{
    public class LogsIngestionClient
    {
        private const string ApiVersion = "2023-01-01";
        private const string Scope = "https://monitor.azure.com//.default";
        private readonly Uri _endpoint;
        private readonly HttpPipeline _pipeline;

        public LogsIngestionClient(Uri endpoint, TokenCredential credential)
        {
            ArgumentNullException.ThrowIfNull(credential);
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _pipeline = HttpPipelineBuilder.Build(new Options(), new BearerTokenAuthenticationPolicy(credential, Scope));
        }

        // [Protocol method] content is a JSON array (gzipped when contentEncoding is "gzip"); an error status
        // throws RequestFailedException unless the context asks for NoThrow.
        public virtual async Task<Response> UploadAsync(string ruleId, string streamName, RequestContent content, string contentEncoding = null, RequestContext context = null)
        {
            ArgumentException.ThrowIfNullOrEmpty(ruleId);
            ArgumentException.ThrowIfNullOrEmpty(streamName);
            ArgumentNullException.ThrowIfNull(content);

            HttpMessage message = _pipeline.CreateMessage(context, new StatusCodeClassifier(stackalloc ushort[] { 204 }));
            Request request = message.Request;
            request.Method = RequestMethod.Post;
            request.Uri.Reset(_endpoint);
            request.Uri.AppendPath("/dataCollectionRules/", false);
            request.Uri.AppendPath(ruleId, true);
            request.Uri.AppendPath("/streams/", false);
            request.Uri.AppendPath(streamName, true);
            request.Uri.AppendQuery("api-version", ApiVersion, true);
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("Content-Type", "application/json");
            if (contentEncoding != null) request.Headers.Add("Content-Encoding", contentEncoding);
            request.Content = content;

            await _pipeline.SendAsync(message, context?.CancellationToken ?? default);
            Response response = message.Response;
            if (response.IsError && (context == null || (context.ErrorOptions & ErrorOptions.NoThrow) == 0))
                throw new RequestFailedException(response);
            return response;
        }

        private sealed class Options : ClientOptions { }
    }
}
