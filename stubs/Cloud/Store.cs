// Stand-in for the Azure cloud used in tests and local runs: in-memory state seeded from JSON, helpers, and the log of what was received.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class S
{
    public const StringComparison OI = StringComparison.OrdinalIgnoreCase;
    public static readonly object L = new();
    public static string SeedPath;
    public static JsonObject Data = new();  // seed settings and lists: apps, identity, locations, vmSizes, skus, usages, graph, winget, ...
    public static Dictionary<string, JsonObject> Res = new(StringComparer.OrdinalIgnoreCase), Hidden = new(StringComparer.OrdinalIgnoreCase); // ARM resources; their keys and counters
    public static Dictionary<string, Dictionary<string, List<JsonObject>>> Vaults = new(StringComparer.OrdinalIgnoreCase); // vault -> secret -> versions
    public static Dictionary<string, List<JsonObject>> Handles = new(StringComparer.OrdinalIgnoreCase), Received = new(StringComparer.OrdinalIgnoreCase);

    public static string Tenant => Str(Data, "tenantId") ?? "00000000-0000-0000-0000-0000000000aa";
    public static bool Eq(string a, string b) => string.Equals(a, b, OI);
    public static string Text(JsonNode v) => v is JsonValue jv && jv.TryGetValue(out string s) ? s : v?.ToString();
    public static string Str(JsonNode n, string k) => n is JsonObject o && o.TryGetPropertyValue(k, out var v) && v is JsonValue ? Text(v) : null;
    public static JsonArray Arr(string k) => Data[k] as JsonArray ?? new JsonArray();
    public static IEnumerable<JsonObject> Objs(JsonNode a) => (a as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    public static int Int(string k, int def) => Data[k] is JsonValue v && v.TryGetValue(out int i) ? i : def;
    public static JsonArray JArr(IEnumerable<JsonNode> items) => new(items.Select(x => x?.DeepClone()).ToArray());
    public static JsonObject Error(string code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>Parses JSON leniently, as the services do: raw control characters inside strings and trailing commas are accepted.</summary>
    public static JsonNode Parse(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new StringBuilder();
        bool inStr = false, esc = false;
        foreach (var c in s)
        {
            if (inStr && !esc && c < ' ') { sb.Append($"\\u{(int)c:x4}"); continue; }
            if (c == '"' && !esc) inStr = !inStr;
            esc = inStr && !esc && c == '\\';
            sb.Append(c);
        }
        try { return JsonNode.Parse(sb.ToString(), documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true }); } catch { return null; }
    }

    /// <summary>JSON merge patch: objects merge, null removes, anything else replaces.</summary>
    public static void Merge(JsonObject t, JsonObject p)
    {
        // Unlike RFC 7386, a patch object that replaces a missing or non-object member is copied
        // whole, so null members nested inside it stay as JSON nulls instead of being dropped.
        foreach (var (k, v) in p.ToList())
            if (v == null) t.Remove(k);
            else if (v is JsonObject po && t[k] is JsonObject to) Merge(to, po);
            else t[k] = v.DeepClone();
    }

    static string KeyOf(JsonNode n) => Str(n, "id") ?? Str(n, "clientId") ?? Str(n, "name") ?? n?.ToJsonString();

    /// <summary>Merges seed settings: objects deep-merge, lists are joined (entries with the same id/clientId/name replaced).</summary>
    static void MergeData(JsonObject t, JsonObject p)
    {
        foreach (var (k, v) in p.ToList())
            if (v is JsonObject po && t[k] is JsonObject to) MergeData(to, po);
            else if (v is JsonArray pa && t[k] is JsonArray ta)
                foreach (var item in pa)
                {
                    if (ta.FirstOrDefault(x => Eq(KeyOf(x), KeyOf(item))) is JsonNode old) ta.Remove(old);
                    ta.Add(item?.DeepClone());
                }
            else t[k] = v?.DeepClone();
    }

    public static void Reset()
    {
        lock (L)
        {
            Data = new(); Res.Clear(); Hidden.Clear(); Vaults.Clear(); Handles.Clear(); Received.Clear();
            if (File.Exists(SeedPath)) Apply(JsonNode.Parse(File.ReadAllText(SeedPath)) as JsonObject);
        }
    }

    /// <summary>Applies a seed (the format of seed.json) on top of the current state.</summary>
    public static void Apply(JsonObject seed)
    {
        lock (L)
        {
            var rest = (JsonObject)seed.DeepClone();
            foreach (var k in new[] { "resources", "keyVaults", "fileHandles", "subscriptions" }) rest.Remove(k);
            MergeData(Data, rest);
            foreach (var o in Objs(seed["subscriptions"]).Select(x => (JsonObject)x.DeepClone()))
            {
                var id = "/subscriptions/" + Str(o, "subscriptionId");
                // Fields the seed leaves out get fixed values: the seed's tenantId or the fixed
                // default tenant, state Enabled, the subscription id as display name, and
                // RoleBased. Azure reports each subscription's own values.
                o["id"] = id; o["type"] = "Microsoft.Resources/subscriptions"; o["tenantId"] ??= Tenant; o["state"] ??= "Enabled";
                o["displayName"] ??= Str(o, "subscriptionId"); o["authorizationSource"] ??= "RoleBased";
                Res[id] = o;
            }
            foreach (var r in Objs(seed["resources"])) Arm.Put(Str(r, "id"), (JsonObject)r.DeepClone(), true);
            foreach (var (vault, vn) in seed["keyVaults"] as JsonObject ?? new())
                foreach (var (name, val) in vn?["secrets"] as JsonObject ?? new())
                    foreach (var one in val is JsonArray a ? a.ToList() : new() { val })
                        Services.AddSecret(vault, name, one is JsonObject so ? (JsonObject)so.DeepClone() : new JsonObject { ["value"] = Text(one) });
            foreach (var (share, list) in seed["fileHandles"] as JsonObject ?? new())
            {
                if (!Handles.TryGetValue(share, out var hl)) Handles[share] = hl = new();
                hl.AddRange(Objs(list).Select(h => (JsonObject)h.DeepClone()));
            }
        }
    }

    public static void Record(string kind, HttpContext ctx, JsonNode body, JsonObject extra = null)
    {
        var o = new JsonObject
        {
            ["kind"] = kind, ["time"] = DateTime.UtcNow.ToString("o"), ["method"] = ctx.Request.Method, ["host"] = ctx.Request.Host.Host,
            ["path"] = ctx.Request.Path.Value, ["query"] = ctx.Request.QueryString.Value, ["body"] = body?.DeepClone(),
            ["headers"] = new JsonObject(ctx.Request.Headers.Where(h => !Eq(h.Key, "Authorization")).Select(h => KeyValuePair.Create(h.Key, (JsonNode)h.Value.ToString())))
        };
        if (extra != null) Merge(o, extra);
        lock (L)
        {
            if (!Received.TryGetValue(kind, out var l)) Received[kind] = l = new();
            l.Add(o);
            if (l.Count > 5000) l.RemoveAt(0);
        }
    }

    /// <summary>The host names the stand-in answers for: the fixed ones and those the seed needs.</summary>
    public static List<string> Hosts()
    {
        var h = new List<string> { "management.azure.com", "login.microsoftonline.com", "graph.microsoft.com", "cdn.winget.microsoft.com", "webhook.office.com", "license.hydra.local" };
        lock (L)
        {
            h.AddRange(new[] { "hosts", "teamsHosts", "licenseHosts" }.SelectMany(k => Arr(k)).Select(Text).Append(Str(Data, "ingestionHost")).Where(x => x != null));
            h.AddRange(Vaults.Keys.Select(v => v + ".vault.azure.net"));
            foreach (var r in Res.Values)
            {
                var (t, p) = (Str(r, "type")?.ToLowerInvariant(), r["properties"]);
                if (t == "microsoft.storage/storageaccounts") h.Add(Str(r, "name") + ".file.core.windows.net");
                if (t == "microsoft.operationalinsights/workspaces" && Str(p, "customerId") is string c) h.Add(c + ".ods.opinsights.azure.com");
                foreach (var ep in new[] { Str(p?["logsIngestion"], "endpoint"), Str(p?["endpoints"], "logsIngestion") })
                    if (Uri.TryCreate(ep, UriKind.Absolute, out var u)) h.Add(u.Host);
            }
        }
        return h.Select(x => x.ToLowerInvariant()).Distinct().ToList();
    }

    public static async Task<string> Body(HttpContext ctx)
    {
        var s = ctx.Request.Headers.ContentEncoding.ToString().Contains("gzip", OI) ? new System.IO.Compression.GZipStream(ctx.Request.Body, System.IO.Compression.CompressionMode.Decompress) : ctx.Request.Body;
        using var r = new StreamReader(s);
        return await r.ReadToEndAsync();
    }

    static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task Json(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        if (body == null) { ctx.Response.ContentLength = 0; return; }
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(body.ToJsonString(Out));
    }
}
