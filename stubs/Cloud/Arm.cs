// Stand-in for Azure Resource Manager (management.azure.com) used in tests and local runs: a resource store by id plus the reads and actions the engine calls.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using static CloudStandIn.S;

namespace CloudStandIn;

public record R(int Status, JsonNode Body);

public static class Arm
{
    const string Mgmt = "https://management.azure.com";
    static Match M(string s, string re) => Regex.Match(s, re, RegexOptions.IgnoreCase);
    static string Norm(string p) => "/" + Regex.Replace(p ?? "", "/+", "/").Trim('/');
    static string Parent(string id) => id[..Math.Max(0, id.LastIndexOf('/'))];
    static string Last(string id) => id[(id.LastIndexOf('/') + 1)..];
    static bool TypeIs(JsonObject r, string t) => Eq(Str(r, "type"), t);
    static string NewKey() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
    static string Ingest => "https://" + (Str(Data, "ingestionHost") ?? "hydra-dce.westeurope-1.ingest.monitor.azure.com");

    /// <summary>Resource type of an id or collection path, and whether the path ends at a collection.</summary>
    static (string Type, bool Coll) TypeOf(string path)
    {
        var s = path.Trim('/').Split('/');
        string ns = null; var types = new List<string>(); bool coll = false;
        for (int i = 0; i < s.Length;)
            if (Eq(s[i], "providers") && i + 1 < s.Length) { ns = s[i + 1]; types.Clear(); i += 2; coll = i >= s.Length; }
            else { types.Add(s[i]); coll = i + 1 >= s.Length; i += 2; }
        return ns == null ? ("Microsoft.Resources/" + types.LastOrDefault(), coll) : (string.Join("/", types.Prepend(ns)), coll);
    }

    /// <summary>Creates or replaces a resource, filling id, name, type and what the service adds itself.</summary>
    public static JsonObject Put(string path, JsonObject body, bool seed = false)
    {
        var id = Norm(path);
        var type = TypeOf(id).Type;
        lock (L)
        {
            if (Res.TryGetValue(id, out var old)) id = Str(old, "id");
            if (!Hidden.TryGetValue(id, out var hid)) Hidden[id] = hid = new();
            foreach (var k in new[] { "keys", "sharedKeys" }) if (body[k] != null) { hid[k] = body[k].DeepClone(); body.Remove(k); }
            body["id"] = id; body["name"] = Last(id); body["type"] = seed ? Str(body, "type") ?? type : type;
            if (body["properties"] is not JsonObject p) body["properties"] = p = new();
            var (tl, name) = (type.ToLowerInvariant(), Last(id));
            // Resources here are finished at once with provisioningState Succeeded, whereas
            // Resource Manager runs long operations such as creating a storage account
            // asynchronously and answers 202 with a status to poll.
            if (!tl.StartsWith("microsoft.web/sites/config")) p["provisioningState"] ??= "Succeeded";
            // This stub gives a resource group PUT without a location the value westeurope,
            // whereas Resource Manager refuses such a request.
            if (tl == "microsoft.resources/resourcegroups") body["location"] ??= "westeurope";
            if (tl == "microsoft.storage/storageaccounts")
            {
                p["primaryEndpoints"] ??= new JsonObject { ["blob"] = $"https://{name}.blob.core.windows.net/", ["file"] = $"https://{name}.file.core.windows.net/" };
                hid["keys"] ??= new JsonArray(new JsonObject { ["keyName"] = "key1", ["value"] = NewKey(), ["permissions"] = "FULL" }, new JsonObject { ["keyName"] = "key2", ["value"] = NewKey(), ["permissions"] = "FULL" });
            }
            if (tl == "microsoft.storage/storageaccounts/fileservices/shares")
            {
                if (long.TryParse(Str(p, "shareQuota"), out var q)) p["shareQuota"] = q; // the engine sends the quota as a string
                p["shareQuota"] ??= 5120; p["shareUsageBytes"] ??= 0; p["enabledProtocols"] ??= "SMB"; p["lastModifiedTime"] ??= DateTime.UtcNow.ToString("o");
            }
            if (tl == "microsoft.operationalinsights/workspaces")
            {
                p["customerId"] ??= Guid.NewGuid().ToString();
                hid["sharedKeys"] ??= new JsonObject { ["primarySharedKey"] = NewKey(), ["secondarySharedKey"] = NewKey() };
            }
            if (tl == "microsoft.operationalinsights/workspaces/tables")
            {
                if (p["schema"] is not JsonObject sc) p["schema"] = sc = new();
                sc["name"] = name; sc["tableSubType"] ??= Str(old?["properties"]?["schema"], "tableSubType") ?? "DataCollectionRuleBased"; sc["tableType"] ??= "CustomLog";
                p["plan"] ??= "Analytics"; p["retentionInDays"] ??= 30;
            }
            if (tl is "microsoft.insights/datacollectionrules" or "microsoft.insights/datacollectionendpoints")
            {
                bool dcr = tl.EndsWith("rules");
                p["immutableId"] = Str(old?["properties"], "immutableId") ?? Str(p, "immutableId") ?? (dcr ? "dcr-" : "dce-") + Guid.NewGuid().ToString("N");
                if (!dcr) p["logsIngestion"] ??= new JsonObject { ["endpoint"] = Ingest };
                else if (Eq(Str(body, "kind"), "Direct")) p["endpoints"] ??= new JsonObject { ["logsIngestion"] = Ingest };
                foreach (var d in Objs(p["destinations"]?["logAnalytics"])) // the service adds each workspace's customer id
                    if (Res.TryGetValue(Norm(Str(d, "workspaceResourceId")), out var ws) && Str(ws["properties"], "customerId") is string cid) d["workspaceId"] = cid;
            }
            return Res[id] = body;
        }
    }

    public static async Task Handle(HttpContext ctx)
    {
        if (Auth.Check(ctx, Mgmt, "https://management.core.windows.net") == null)
        {
            ctx.Response.Headers.WWWAuthenticate = $"Bearer authorization_uri=\"https://login.microsoftonline.com/{Tenant}\", error=\"invalid_token\"";
            await Json(ctx, 401, Error("AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing or the token is not valid for Resource Manager."));
            return;
        }
        var (method, path) = (ctx.Request.Method, Norm(ctx.Request.Path.Value));
        var query = ctx.Request.Query.ToDictionary(k => k.Key, v => v.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        var body = method is "PUT" or "PATCH" or "POST" ? Parse(await Body(ctx)) : null;
        if (Eq(path, "/api/invoke"))
        {
            // The portal's proxy: the real request is in x-ms-path-query, whose query may be escaped twice.
            var pq = ctx.Request.Headers["x-ms-path-query"].ToString() + "?";
            path = Norm(pq[..pq.IndexOf('?')]);
            query = QueryHelpers.ParseQuery(pq[pq.IndexOf('?')..].TrimEnd('?')).ToDictionary(k => Unescape(k.Key), k => Unescape(k.Value), StringComparer.OrdinalIgnoreCase);
            method = "GET";
        }
        if (method != "GET") Record(method == "POST" ? "arm-post" : "arm-write", ctx, body, new JsonObject { ["resourcePath"] = path });
        R r;
        try { lock (L) r = Dispatch(method, path, query, body as JsonObject); }
        catch (Exception ex) { r = new(400, Error("InvalidRequestContent", ex.Message)); }
        await Json(ctx, r.Status, r.Body);
    }

    static string G(IDictionary<string, string> q, string k) => q.TryGetValue(k, out var v) ? v : null;
    static string Unescape(string s) { for (int i = 0; i < 3 && s.Contains('%'); i++) s = Uri.UnescapeDataString(s); return s; }

    static R NotFound(string id)
    {
        var m = M(id, "^/subscriptions/([^/]+)(/resourcegroups/([^/]+))?");
        if (m.Success && !Res.ContainsKey("/subscriptions/" + m.Groups[1].Value)) return new(404, Error("SubscriptionNotFound", $"The subscription '{m.Groups[1].Value}' could not be found."));
        if (m.Groups[2].Success && !Res.ContainsKey(m.Value)) return new(404, Error("ResourceGroupNotFound", $"Resource group '{m.Groups[3].Value}' could not be found."));
        return new(404, Error("ResourceNotFound", $"The Resource '{TypeOf(id).Type}/{Last(id)}' was not found."));
    }

    static JsonObject Out(JsonObject r, IDictionary<string, string> q)
    {
        var o = (JsonObject)r.DeepClone();
        if (TypeIs(r, "Microsoft.Storage/storageAccounts/fileServices/shares") && !(q.TryGetValue("$expand", out var e) && e.Contains("stats"))) (o["properties"] as JsonObject)?.Remove("shareUsageBytes");
        return o;
    }

    static R Page(IEnumerable<JsonNode> items, string path, IDictionary<string, string> q)
    {
        var all = items.ToList();
        int size = Int("armPageSize", 100), skip = int.TryParse(G(q, "$skiptoken"), out var sk) ? sk : 0;
        var o = new JsonObject { ["value"] = JArr(all.Skip(skip).Take(size)) };
        if (skip + size < all.Count)
            o["nextLink"] = Mgmt + path + "?" + string.Join("&", q.Where(k => !Eq(k.Key, "$skiptoken")).Select(k => k.Key + "=" + Uri.EscapeDataString(k.Value)).Append("$skiptoken=" + (skip + size)));
        return new(200, o);
    }

    static R Dispatch(string method, string path, IDictionary<string, string> q, JsonObject body)
    {
        Match m;
        if (method == "POST" && Eq(path, "/providers/Microsoft.ResourceGraph/resources")) return Kql.Query(body);
        if ((m = M(path, @"/providers/Microsoft\.Compute/locations/([^/]+)/providers/Microsoft\.Quota/(quotas|quotaRequests)(/[^/]+)?$")).Success)
            return Quota(method, path, m.Groups[1].Value, m.Groups[2].Value.ToLowerInvariant(), m.Groups[3].Success, body, q);
        if (method == "GET")
        {
            if ((m = M(path, "^/subscriptions/([^/]+)/locations$")).Success)
                return !Res.ContainsKey(Parent(path)) ? NotFound(path) : Page(Objs(Arr("locations")).Select(l =>
                {
                    var o = (JsonObject)l.DeepClone();
                    o["id"] = path + "/" + Str(l, "name"); o["type"] = "Region"; o["regionalDisplayName"] ??= Str(o, "displayName");
                    if (o["metadata"] is not JsonObject md) o["metadata"] = md = new();
                    md["regionType"] ??= Str(o, "regionType") ?? "Physical"; o.Remove("regionType");
                    return (JsonNode)o;
                }), path, q);
            // This stub builds the provider's resource types only from resources already in the
            // store, each with a single API version, whereas Resource Manager lists every type the
            // provider supports with all of its API versions.
            if ((m = M(path, "^(/subscriptions/[^/]+)?/providers/([^/]+)$")).Success) return new(200, Provider(m.Groups[2].Value));
            if ((m = M(path, @"^/subscriptions/[^/]+/providers/Microsoft\.Compute/locations/([^/]+)/(vmSizes|usages)$")).Success)
                return Page((Data[Eq(m.Groups[2].Value, "usages") ? "usages" : "vmSizes"] as JsonObject)?.FirstOrDefault(k => Eq(k.Key, m.Groups[1].Value)).Value as JsonArray ?? new(), path, q);
            if (M(path, @"^/subscriptions/[^/]+/providers/Microsoft\.Compute/skus$").Success)
            {
                var loc = M(G(q, "$filter") ?? "", @"location\s+eq\s+'([^']*)'").Groups[1].Value;
                return Page(Objs(Arr("skus")).Where(s => loc == "" || (s["locations"] as JsonArray ?? new()).Any(l => Eq(Text(l), loc))), path, q);
            }
            if (Eq(path, "/providers/Microsoft.ManagementPartner/partners"))
                return Res.Values.FirstOrDefault(r => TypeIs(r, "Microsoft.ManagementPartner/partners")) is JsonObject pr ? new(200, pr.DeepClone()) : new(404, Error("PartnerNotFound", "No management partner is linked."));
            if ((m = M(path, "^(.*/hostPools/[^/]+)/scalingPlans$")).Success)
                return Page(Res.Values.Where(r => TypeIs(r, "Microsoft.DesktopVirtualization/scalingPlans") && Objs(r["properties"]?["hostPoolReferences"]).Any(x => Eq(Str(x, "hostPoolArmPath"), m.Groups[1].Value))), path, q);
            if (Res.TryGetValue(path, out var res)) return new(200, Out(res, q));
            var (type, coll) = TypeOf(path);
            if (!coll) return NotFound(path);
            // A collection: the children of the path, or at a scope ".../providers/{ns}/{type}" every resource of that type below the scope.
            var scope = M(path, "^(.*)/providers/[^/]+/[^/]+$");
            var items = Res.Values.Where(r => Eq(Parent(Str(r, "id")), path) || (scope.Success && Str(r, "id").StartsWith(scope.Groups[1].Value + "/", OI) && TypeIs(r, type)))
                .OrderBy(r => Str(r, "id"), StringComparer.OrdinalIgnoreCase).ToList();
            var parent = Regex.Replace(Parent(path), "/providers(/[^/]+)?$", "", RegexOptions.IgnoreCase);
            if (items.Count == 0 && parent != "" && !Res.ContainsKey(parent) && !M(parent, "(/default|/locations/[^/]+)$").Success) return NotFound(parent);
            return Page(items.Select(r => (JsonNode)Out(r, q)), path, q);
        }
        if (method == "PUT")
        {
            var g = M(path, "^/subscriptions/([^/]+)(/resourcegroups/[^/]+)?");
            if (TypeOf(path).Coll) return new(405, Error("MethodNotAllowed", "PUT needs a resource id."));
            if (g.Success && (!Res.ContainsKey("/subscriptions/" + g.Groups[1].Value) || g.Groups[2].Success && g.Length < path.Length && !Res.ContainsKey(g.Value))) return NotFound(path);
            var created = !Res.TryGetValue(path, out var before);
            var r = Put(path, body ?? new());
            if (TypeIs(r, "Microsoft.Insights/dataCollectionRules") && ClassicTarget(r) is string ct)
            {
                if (created) Res.Remove(path); else Res[Str(before, "id")] = before;
                return new(400, Error("InvalidPayload", $"Data collection rule is invalid: the output table '{ct}' is a classic custom log table. To send data to it, please migrate the table first."));
            }
            return new(created ? 201 : 200, Out(r, q));
        }
        if (method == "PATCH")
        {
            if (!Res.TryGetValue(path, out var r)) return NotFound(path);
            var merged = (JsonObject)r.DeepClone();
            Merge(merged, body ?? new());
            return new(200, Out(Put(Str(r, "id"), merged), q));
        }
        if (method == "DELETE")
        {
            var keys = Res.Keys.Where(k => Eq(k, path) || k.StartsWith(path + "/", OI)).ToList();
            keys.ForEach(k => { Res.Remove(k); Hidden.Remove(k); });
            return new(keys.Count > 0 ? 200 : 204, null);
        }
        if (method == "POST")
        {
            if ((m = M(path, @"^(.*/sites/[^/]+(/slots/[^/]+)?)/config/appsettings/list$")).Success)
                return !Res.ContainsKey(m.Groups[1].Value) ? NotFound(m.Groups[1].Value)
                    : new(200, Res.TryGetValue(Parent(path), out var st) ? st.DeepClone() : new JsonObject { ["id"] = Parent(path), ["name"] = "appsettings", ["type"] = "Microsoft.Web/sites/config", ["properties"] = new JsonObject() });
            if (!Res.TryGetValue(Parent(path), out var tr)) return NotFound(Parent(path));
            var h = Hidden[Str(tr, "id")];
            var action = Last(path).ToLowerInvariant();
            if (action == "listkeys" && h["keys"] != null) return new(200, new JsonObject { ["keys"] = h["keys"].DeepClone() });
            if (action == "sharedkeys" && h["sharedKeys"] != null) return new(200, h["sharedKeys"].DeepClone());
            if (action == "migrate" && tr["properties"]?["schema"] is JsonObject sc) sc["tableSubType"] = "DataCollectionRuleBased";
            // Apart from listKeys, sharedKeys and the schema change made by migrate, this stub
            // only counts a POST action and returns 200 with no body, whereas Resource Manager
            // carries out the action, for example a restart.
            h[action + "Count"] = (h[action + "Count"]?.GetValue<int>() ?? 0) + 1; // restart, sync, ...: counted and recorded
            return new(200, null);
        }
        return new(405, Error("MethodNotAllowed", method + " is not supported."));
    }

    /// <summary>A rule whose custom stream goes to a classic table is refused (the service asks to migrate the table first).</summary>
    static string ClassicTarget(JsonObject dcr)
    {
        foreach (var f in Objs(dcr["properties"]?["dataFlows"]))
            foreach (var d in Objs(dcr["properties"]?["destinations"]?["logAnalytics"]))
                if (Str(f, "outputStream") is string os && os.StartsWith("Custom-") && Res.TryGetValue(Norm(Str(d, "workspaceResourceId")) + "/tables/" + os[7..], out var t)
                    && Eq(Str(t["properties"]?["schema"], "tableSubType"), "Classic")) return os[7..];
        return null;
    }

    /// <summary>A resource provider with the resource types in the store, so ArmClient can pick an API version.</summary>
    static JsonObject Provider(string ns) => new()
    {
        ["id"] = "/providers/" + ns, ["namespace"] = ns, ["registrationState"] = "Registered",
        ["resourceTypes"] = JArr(Res.Values.Select(r => Str(r, "type") ?? "").Where(t => t.StartsWith(ns + "/", OI)).Select(t => t[(ns.Length + 1)..]).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(t => (JsonNode)new JsonObject { ["resourceType"] = t, ["apiVersions"] = new JsonArray(Str(Data, "genericApiVersion") ?? "2023-09-01") }))
    };

    // Compute quota (Microsoft.Quota): a limit change makes a quota request that is InProgress until polled, then Succeeded (limit applied) or Failed (above maxLimit).
    static R Quota(string method, string path, string loc, string kind, bool one, JsonObject body, IDictionary<string, string> q)
    {
        var scope = path[..path.IndexOf("/providers/Microsoft.Quota", OI)];
        if (Data["usages"] is not JsonObject us) Data["usages"] = us = new();
        if (us[loc] is not JsonArray list) us[loc] = list = new();
        JsonObject Usage(string fam) => Objs(list).FirstOrDefault(x => Eq(Str(x["name"], "value"), fam));
        JsonObject Of(JsonObject u, string fam, string state = null) => new()
        {
            ["id"] = $"{scope}/providers/Microsoft.Quota/quotas/{fam}", ["name"] = fam, ["type"] = "Microsoft.Quota/Quotas",
            ["properties"] = new JsonObject { ["limit"] = new JsonObject { ["limitObjectType"] = "LimitValue", ["value"] = u["limit"]?.DeepClone() }, ["name"] = u["name"]?.DeepClone(), ["unit"] = "Count", ["currentValue"] = u["currentValue"]?.DeepClone(), ["isQuotaApplicable"] = true }
        };
        if (kind == "quotas" && method == "GET")
            return !one ? Page(Objs(list).Select(u => (JsonNode)Of(u, Str(u["name"], "value"))), path, q) : Usage(Last(path)) is JsonObject u ? new(200, Of(u, Last(path))) : new(404, Error("QuotaNotFound", $"No quota '{Last(path)}' in {loc}."));
        if (kind == "quotas" && one && method is "PUT" or "PATCH")
        {
            var fam = Str(body?["properties"]?["name"], "value") ?? Last(path);
            var rid = Guid.NewGuid().ToString();
            var req = new JsonObject
            {
                ["id"] = $"{scope}/providers/Microsoft.Quota/quotaRequests/{rid}", ["name"] = rid, ["type"] = "Microsoft.Quota/quotaRequests",
                ["properties"] = new JsonObject { ["limit"] = new JsonObject { ["limitObjectType"] = "LimitValue", ["value"] = body["properties"]["limit"]["value"].GetValue<int>() }, ["name"] = new JsonObject { ["value"] = fam }, ["provisioningState"] = "InProgress", ["isQuotaApplicable"] = true }
            };
            Res[Str(req, "id")] = req;
            Hidden[Str(req, "id")] = new() { ["polls"] = 0, ["family"] = fam };
            return new(200, req.DeepClone());
        }
        if (kind == "quotarequests" && method == "GET")
        {
            if (!one) return Page(Res.Values.Where(r => TypeIs(r, "Microsoft.Quota/quotaRequests") && Str(r, "id").StartsWith(scope + "/", OI)), path, q);
            if (!Res.TryGetValue(path, out var req)) return new(404, Error("QuotaRequestNotFound", $"Quota request '{Last(path)}' was not found."));
            var (h, p) = (Hidden[Str(req, "id")], (JsonObject)req["properties"]);
            h["polls"] = h["polls"].GetValue<int>() + 1;
            if (Str(p, "provisioningState") == "InProgress" && h["polls"].GetValue<int>() >= Int("quotaRequestPolls", 1))
            {
                var (u, limit) = (Usage(Str(h, "family")), p["limit"]["value"].GetValue<int>());
                bool ok = u != null && limit <= (u["maxLimit"]?.GetValue<int>() ?? int.MaxValue);
                if (ok) u["limit"] = limit;
                p["provisioningState"] = ok ? "Succeeded" : "Failed";
            }
            return new(200, req.DeepClone());
        }
        return new(405, Error("MethodNotAllowed", method + " is not supported on " + kind + "."));
    }
}
