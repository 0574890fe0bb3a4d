// Replacement of the package Azure.ResourceManager.Monitor, which NuGet does not serve here, with only the
// members src/HydraShared/LogAnalyticsEngineModern.cs calls: data collection rules (get, delete, put) and
// endpoints (get), real ARM calls (2023-03-11) through the ArmClient's pipeline; the service answers them
// synchronously, so returned operations are complete. Unmodelled rule JSON is kept as read and written back.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Monitor.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.Monitor
{
    /// <summary>
    /// Rules and endpoints are requested by id through one shared sender that fixes the api-version
    /// and turns error statuses into RequestFailedException. Replies are parsed into data objects
    /// whose id, name and type fall back to the requested id when the reply lacks them. A rule put
    /// with CreateOrUpdateAsync is serialised from its modelled fields laid over copies of the JSON
    /// it was read with, so reading a rule, editing it and putting it back keeps the fields that
    /// are not modelled.
    /// </summary>
    public static class MonitorExtensions
    {
        public static DataCollectionRuleResource GetDataCollectionRuleResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
        public static DataCollectionEndpointResource GetDataCollectionEndpointResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
        public static DataCollectionRuleCollection GetDataCollectionRules(this ResourceGroupResource resourceGroup) => new(resourceGroup.GetCachedClient(c => c), resourceGroup.Id);
    }

    public class DataCollectionRuleResource : ArmResource
    {
        private readonly DataCollectionRuleData _data;
        internal DataCollectionRuleResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }
        internal DataCollectionRuleResource(ArmClient client, DataCollectionRuleData data) : this(client, data.Id) { _data = data; HasData = true; }

        public virtual bool HasData { get; }
        public virtual DataCollectionRuleData Data => HasData ? _data : throw new InvalidOperationException("No data: call Get first.");

        public virtual async Task<Response<DataCollectionRuleResource>> GetAsync(CancellationToken cancellationToken = default)
        {
            var r = await Rest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id, null, cancellationToken);
            return Response.FromValue(new DataCollectionRuleResource(Client, DataCollectionRuleData.FromJson(Rest.Parse(r), Id)), r);
        }

        /// <summary>
        /// waitUntil is ignored and the returned operation is complete at once, unlike the library,
        /// which with WaitUntil.Completed polls a long-running delete until it ends.
        /// </summary>
        public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
            => new DoneOperation(await Rest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id, null, cancellationToken));
    }

    public class DataCollectionRuleCollection : ArmCollection
    {
        internal DataCollectionRuleCollection(ArmClient client, ResourceIdentifier id) : base(client, id) { }

        /// <summary>
        /// As with delete, waitUntil is ignored and the operation is complete on return, and the
        /// rule's data is rebuilt from the PUT reply rather than taken from the data passed in.
        /// </summary>
        public virtual async Task<ArmOperation<DataCollectionRuleResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string dataCollectionRuleName, DataCollectionRuleData data, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(dataCollectionRuleName);
            ArgumentNullException.ThrowIfNull(data);
            var id = Id.AppendProviderResource("Microsoft.Insights", "dataCollectionRules", dataCollectionRuleName);
            var r = await Rest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id, data.ToJson(), cancellationToken);
            return new DoneOperation<DataCollectionRuleResource>(new DataCollectionRuleResource(Client, DataCollectionRuleData.FromJson(Rest.Parse(r), id)), r);
        }
    }

    /// <summary>
    /// Only the listed properties are typed, unlike the library's data, which also has members such
    /// as Description and Identity; here those survive only as JSON kept from a read rule.
    /// </summary>
    public class DataCollectionRuleData : TrackedResourceData
    {
        private JsonObject _top, _props; // parts read but not modelled
        public DataCollectionRuleData(AzureLocation location) : base(location) { }
        private DataCollectionRuleData(ResourceIdentifier id, string name, ResourceType type, IDictionary<string, string> tags, AzureLocation location) : base(id, name, type, null, tags, location) { }

        public DataCollectionRuleResourceKind? Kind { get; set; }
        public string ImmutableId { get; private set; }
        public ResourceIdentifier DataCollectionEndpointId { get; set; }
        public DataCollectionRuleDestinations Destinations { get; set; }
        public DataCollectionRuleDataSources DataSources { get; set; }
        public IList<DataFlow> DataFlows { get; } = new List<DataFlow>();
        public IDictionary<string, DataStreamDeclaration> StreamDeclarations { get; } = new Dictionary<string, DataStreamDeclaration>();

        internal static DataCollectionRuleData FromJson(JsonObject o, ResourceIdentifier requestedId)
        {
            var (id, name, type, tags, location) = Rest.Head(o, requestedId);
            var d = new DataCollectionRuleData(id, name, type, tags, location);
            var p = o["properties"] as JsonObject ?? new JsonObject();
            if ((string)o["kind"] is string kind) d.Kind = new DataCollectionRuleResourceKind(kind);
            d.ImmutableId = (string)p["immutableId"];
            d.DataCollectionEndpointId = Rest.Id(p["dataCollectionEndpointId"]);
            if (p["destinations"] is JsonObject dest) d.Destinations = DataCollectionRuleDestinations.FromJson(dest);
            if (p["dataSources"] is JsonNode ds) d.DataSources = new DataCollectionRuleDataSources { Json = ds.DeepClone() };
            foreach (var f in Rest.Objects(p["dataFlows"])) d.DataFlows.Add(DataFlow.FromJson(f));
            foreach (var s in p["streamDeclarations"] as JsonObject ?? new JsonObject()) if (s.Value is JsonObject so) d.StreamDeclarations[s.Key] = DataStreamDeclaration.FromJson(so);
            d._top = Rest.Without(o, "id", "name", "type", "systemData", "etag", "location", "tags", "kind", "properties");
            d._props = Rest.Without(p, "immutableId", "endpoints", "provisioningState", "metadata", "dataCollectionEndpointId", "destinations", "dataSources", "dataFlows", "streamDeclarations");
            return d;
        }

        internal JsonObject ToJson()
        {
            var p = Rest.Copy(_props);
            if (DataCollectionEndpointId != null) p["dataCollectionEndpointId"] = DataCollectionEndpointId.ToString();
            if (StreamDeclarations.Count > 0) p["streamDeclarations"] = new JsonObject(StreamDeclarations.Select(s => KeyValuePair.Create(s.Key, (JsonNode)s.Value.ToJson())));
            if (DataSources?.Json != null) p["dataSources"] = DataSources.Json.DeepClone();
            if (Destinations != null) p["destinations"] = Destinations.ToJson();
            if (DataFlows.Count > 0) p["dataFlows"] = Rest.Array(DataFlows.Select(f => f.ToJson()));
            var o = Rest.Copy(_top);
            o["location"] = Location.Name;
            if (Tags.Count > 0) o["tags"] = Rest.Obj(Tags.Select(t => (t.Key, t.Value)).ToArray());
            if (Kind != null) o["kind"] = Kind.Value.ToString();
            o["properties"] = p;
            return o;
        }
    }

    /// <summary>
    /// Only the logs ingestion endpoint is read from the reply and there is no HasData, unlike the
    /// library's resource, whose data exposes the endpoint's other properties as well.
    /// </summary>
    public class DataCollectionEndpointResource : ArmResource
    {
        private readonly DataCollectionEndpointData _data;
        internal DataCollectionEndpointResource(ArmClient client, ResourceIdentifier id) : base(client, id) { }
        internal DataCollectionEndpointResource(ArmClient client, DataCollectionEndpointData data) : this(client, data.Id) => _data = data;

        public virtual DataCollectionEndpointData Data => _data ?? throw new InvalidOperationException("No data: call Get first.");

        public virtual async Task<Response<DataCollectionEndpointResource>> GetAsync(CancellationToken cancellationToken = default)
        {
            var r = await Rest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, Id, null, cancellationToken);
            var o = Rest.Parse(r);
            var (id, name, type, tags, location) = Rest.Head(o, Id);
            var data = new DataCollectionEndpointData(id, name, type, tags, location)
            { LogsIngestionEndpoint = (string)o["properties"]?["logsIngestion"]?["endpoint"] };
            return Response.FromValue(new DataCollectionEndpointResource(Client, data), r);
        }
    }

    public class DataCollectionEndpointData : TrackedResourceData
    {
        internal DataCollectionEndpointData(ResourceIdentifier id, string name, ResourceType type, IDictionary<string, string> tags, AzureLocation location) : base(id, name, type, null, tags, location) { }
        public string LogsIngestionEndpoint { get; internal set; }
    }

    internal sealed class DoneOperation(Response r) : ArmOperation
    {
        public override string Id => r.ClientRequestId;
        public override bool HasCompleted => true;
        public override Response GetRawResponse() => r;
        public override Response UpdateStatus(CancellationToken cancellationToken) => r;
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken) => new(r);
    }

    internal sealed class DoneOperation<T>(T value, Response r) : ArmOperation<T>
    {
        public override string Id => r.ClientRequestId;
        public override T Value => value;
        public override bool HasValue => true;
        public override bool HasCompleted => true;
        public override Response GetRawResponse() => r;
        public override Response UpdateStatus(CancellationToken cancellationToken) => r;
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken) => new(r);
    }

    internal static class Rest
    {
        // The message is not disposed, so GetRawResponse().Content stays readable.
        public static async Task<Response> SendAsync(HttpPipeline pipeline, Uri endpoint, RequestMethod method, ResourceIdentifier id, JsonNode body, CancellationToken ct)
        {
            var message = pipeline.CreateMessage();
            var request = message.Request;
            request.Method = method;
            request.Uri.Reset(endpoint);
            request.Uri.AppendPath(id.ToString(), false);
            request.Uri.AppendQuery("api-version", "2023-03-11", true);
            request.Headers.Add("Accept", "application/json");
            if (body != null)
            {
                request.Headers.Add("Content-Type", "application/json");
                request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
            }
            await pipeline.SendAsync(message, ct);
            return message.Response.IsError ? throw new RequestFailedException(message.Response) : message.Response;
        }

        public static JsonObject Parse(Response r) => r.Content.ToMemory().IsEmpty ? new JsonObject() : JsonNode.Parse(r.Content.ToString()) as JsonObject ?? new JsonObject();
        public static ResourceIdentifier Id(JsonNode n) => (string)n is { Length: > 0 } s ? new ResourceIdentifier(s) : null;
        public static (ResourceIdentifier, string, ResourceType, IDictionary<string, string>, AzureLocation) Head(JsonObject o, ResourceIdentifier requestedId)
        {
            var id = Id(o["id"]) ?? requestedId;
            return (id, (string)o["name"] ?? id.Name, (string)o["type"] ?? id.ResourceType.ToString(),
                (o["tags"] as JsonObject)?.ToDictionary(t => t.Key, t => (string)t.Value) ?? new Dictionary<string, string>(), new AzureLocation((string)o["location"] ?? ""));
        }
        public static IEnumerable<JsonObject> Objects(JsonNode n) => (n as JsonArray)?.OfType<JsonObject>() ?? [];
        public static IEnumerable<string> Strings(JsonNode n) => (n as JsonArray)?.Select(x => (string)x) ?? [];
        public static JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray());
        public static JsonObject Copy(JsonObject o) => (JsonObject)o?.DeepClone() ?? new JsonObject();
        public static JsonObject Obj(params (string Key, string Value)[] items) => new(items.Where(i => i.Value != null).Select(i => KeyValuePair.Create(i.Key, (JsonNode)i.Value)));

        public static JsonObject Without(JsonObject o, params string[] names)
        {
            var copy = Copy(o);
            foreach (var n in names) copy.Remove(n);
            return copy;
        }
    }
}

namespace Azure.ResourceManager.Monitor.Models
{
    /// <summary>
    /// Unlike the library's extensible enums, which convert implicitly from string and define ==
    /// and named values, this kind has only a string constructor and ToString.
    /// </summary>
    public readonly struct DataCollectionRuleResourceKind(string value)
    {
        private readonly string _value = value ?? throw new ArgumentNullException(nameof(value));
        public override string ToString() => _value;
    }

    public readonly struct DataFlowStream(string value)
    {
        private readonly string _value = value ?? throw new ArgumentNullException(nameof(value));
        public static implicit operator DataFlowStream(string value) => new(value);
        public override string ToString() => _value;
    }

    /// <summary>
    /// There is no implicit conversion from string and no == operator here, unlike the library's
    /// type.
    /// </summary>
    public readonly struct DataColumnDefinitionType(string value)
    {
        private readonly string _value = value ?? throw new ArgumentNullException(nameof(value));
        public static DataColumnDefinitionType String { get; } = new("string");
        public static DataColumnDefinitionType Int { get; } = new("int");
        public static DataColumnDefinitionType Long { get; } = new("long");
        public static DataColumnDefinitionType Real { get; } = new("real");
        public static DataColumnDefinitionType Boolean { get; } = new("boolean");
        public static DataColumnDefinitionType Datetime { get; } = new("datetime");
        public static DataColumnDefinitionType Dynamic { get; } = new("dynamic");
        public override string ToString() => _value;
    }

    public class DataCollectionRuleDestinations
    {
        private JsonObject _rest; // other destination kinds, kept as read
        public IList<LogAnalyticsDestination> LogAnalytics { get; } = new List<LogAnalyticsDestination>();

        internal static DataCollectionRuleDestinations FromJson(JsonObject o)
        {
            var d = new DataCollectionRuleDestinations { _rest = Rest.Without(o, "logAnalytics") };
            foreach (var la in Rest.Objects(o["logAnalytics"]))
                d.LogAnalytics.Add(new LogAnalyticsDestination { Name = (string)la["name"], WorkspaceResourceId = Rest.Id(la["workspaceResourceId"]), WorkspaceId = (string)la["workspaceId"] });
            return d;
        }

        internal JsonObject ToJson()
        {
            var o = Rest.Copy(_rest);
            if (LogAnalytics.Count > 0)
                o["logAnalytics"] = Rest.Array(LogAnalytics.Select(l => Rest.Obj(("workspaceResourceId", l.WorkspaceResourceId?.ToString()), ("name", l.Name))));
            return o;
        }
    }

    // Only carried from a read rule to a written one, as raw JSON.
    public class DataCollectionRuleDataSources
    {
        internal JsonNode Json { get; init; }
    }

    public class LogAnalyticsDestination
    {
        public string Name { get; set; }
        public ResourceIdentifier WorkspaceResourceId { get; set; }
        public string WorkspaceId { get; internal set; }
    }

    public class DataFlow
    {
        private JsonObject _rest; // e.g. builtInTransform, kept as read
        public IList<DataFlowStream> Streams { get; } = new List<DataFlowStream>();
        public IList<string> Destinations { get; } = new List<string>();
        public string TransformKql { get; set; }
        public string OutputStream { get; set; }

        internal static DataFlow FromJson(JsonObject o)
        {
            var f = new DataFlow { TransformKql = (string)o["transformKql"], OutputStream = (string)o["outputStream"], _rest = Rest.Without(o, "streams", "destinations", "transformKql", "outputStream") };
            foreach (var s in Rest.Strings(o["streams"])) f.Streams.Add(new DataFlowStream(s));
            foreach (var s in Rest.Strings(o["destinations"])) f.Destinations.Add(s);
            return f;
        }

        internal JsonObject ToJson()
        {
            var o = Rest.Copy(_rest);
            o["streams"] = Rest.Array(Streams.Select(s => (JsonNode)s.ToString()));
            o["destinations"] = Rest.Array(Destinations.Select(s => (JsonNode)s));
            if (TransformKql != null) o["transformKql"] = TransformKql;
            if (OutputStream != null) o["outputStream"] = OutputStream;
            return o;
        }
    }

    public class DataStreamDeclaration
    {
        public IList<DataColumnDefinition> Columns { get; } = new List<DataColumnDefinition>();

        internal static DataStreamDeclaration FromJson(JsonObject o)
        {
            var d = new DataStreamDeclaration();
            foreach (var c in Rest.Objects(o["columns"]))
                d.Columns.Add(new DataColumnDefinition { Name = (string)c["name"], DefinitionType = (string)c["type"] is string t ? new DataColumnDefinitionType(t) : null });
            return d;
        }

        internal JsonObject ToJson() => new() { ["columns"] = Rest.Array(Columns.Select(c => Rest.Obj(("name", c.Name), ("type", c.DefinitionType?.ToString())))) };
    }

    public class DataColumnDefinition
    {
        public string Name { get; set; }
        public DataColumnDefinitionType? DefinitionType { get; set; }
    }
}
