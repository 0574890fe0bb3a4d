// Stand-in for Azure data-plane services used in tests and local runs: Key Vault secrets, Graph group members, file-service handles (SharedKey), the Log Analytics Data Collector and logs-ingestion APIs, the winget source download, a Teams webhook and a licence server that always refuses.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static CloudStandIn.S;

namespace CloudStandIn;

/// <summary>
/// Serves in-memory imitations of several Azure data-plane endpoints from the shared state in S.
/// Key Vault secrets, Graph group members, file-share handles, the Data Collector and
/// logs-ingestion APIs, a winget source package, a Teams webhook and a licence refusal are each
/// answered by one handler. Five of the seven handlers check a bearer token or a SharedKey HMAC
/// before looking up seeded data under the lock L. They answer with JSON or XML, and most of them
/// log accepted calls through Record.
/// </summary>
public static class Services
{
    static JsonObject ByType(string type, Func<JsonObject, bool> f) { lock (L) return Res.Values.FirstOrDefault(r => Eq(Str(r, "type"), type) && f(r)); }

    // ---------------- Key Vault ----------------

    public static JsonObject AddSecret(string vault, string name, JsonObject s)
    {
        lock (L)
        {
            if (!Vaults.TryGetValue(vault, out var secrets)) Vaults[vault] = secrets = new(StringComparer.OrdinalIgnoreCase);
            if (!secrets.TryGetValue(name, out var versions)) secrets[name] = versions = new();
            var a = s["attributes"] as JsonObject ?? new();
            foreach (var k in new[] { "enabled", "nbf", "exp" }) if (s[k] != null) { a[k] = s[k].DeepClone(); s.Remove(k); }
            a["enabled"] ??= true; a["created"] ??= Auth.Now; a["updated"] = Auth.Now; a["recoveryLevel"] = "Recoverable+Purgeable";
            s["attributes"] = a; s["version"] ??= Guid.NewGuid().ToString("N"); s["name"] = name;
            versions.Add(s);
            return s;
        }
    }

    static JsonObject Bundle(string host, JsonObject s, bool value)
    {
        var o = new JsonObject { ["id"] = $"https://{host}/secrets/{Str(s, "name")}/{Str(s, "version")}", ["attributes"] = s["attributes"].DeepClone(), ["tags"] = s["tags"]?.DeepClone() ?? new JsonObject() };
        if (value) o["value"] = Str(s, "value") ?? "";
        if (Str(s, "contentType") is string ct) o["contentType"] = ct;
        return o;
    }

    /// <summary>{vault}.vault.azure.net: 401 challenge without a token; GET/PUT /secrets/{name}[/{version}], GET /secrets/{name}/versions; a seeded "deleted" secret is soft-deleted.</summary>
    public static async Task KeyVault(HttpContext ctx)
    {
        var host = ctx.Request.Host.Host.ToLowerInvariant();
        // Only the token is checked here, and the api-version query parameter is never validated,
        // whereas real Key Vault rejects a request without one with 400.
        if (Auth.Check(ctx, "https://vault.azure.net") == null)
        {
            ctx.Response.Headers.WWWAuthenticate = $"Bearer authorization=\"https://login.microsoftonline.com/{Tenant}\", resource=\"https://vault.azure.net\"";
            await Json(ctx, 401, Error("Unauthorized", "AKV10000: Request is missing a Bearer or PoP token."));
            return;
        }
        var seg = ctx.Request.Path.Value.Trim('/').Split('/');
        var req = ctx.Request.Method == "PUT" ? Parse(await Body(ctx)) as JsonObject : null;
        var (q, name) = (ctx.Request.Query, seg.Length > 1 ? seg[1] : "");
        R r;
        lock (L)
        {
            List<JsonObject> vs = null;
            Vaults.GetValueOrDefault(host.Split('.')[0])?.TryGetValue(name, out vs);
            // A secret whose newest version is seeded with "deleted": true is soft-deleted: reads find nothing, writes conflict.
            var deleted = vs?.LastOrDefault()?["deleted"]?.GetValue<bool>() == true;
            if (deleted && req == null) vs = null;
            var nf = new R(404, Error("SecretNotFound", $"A secret with (name/id) {string.Join("/", seg.Skip(1))} was not found in this key vault."));
            if (seg.Length < 2 || !Eq(seg[0], "secrets")) r = new(400, Error("BadParameter", "The request URI is not valid."));
            else if (req != null && seg.Length == 2)
            {
                if (req["value"] == null) r = new(400, Error("BadParameter", "Property value is required."));
                else if (deleted) r = new(409, Error("Conflict", $"Secret {name} is currently in a deleted but recoverable state, and its name cannot be reused; in this state, the secret can only be recovered or purged."));
                else
                {
                    var s = AddSecret(host.Split('.')[0], name, new JsonObject { ["value"] = Str(req, "value"), ["tags"] = req["tags"]?.DeepClone(), ["attributes"] = req["attributes"]?.DeepClone() });
                    if (Str(req, "contentType") is string ct) s["contentType"] = ct;
                    r = new(200, Bundle(host, s, true));
                    Record("keyvault-set", ctx, new JsonObject { ["vault"] = host.Split('.')[0], ["name"] = name, ["version"] = Str(s, "version") });
                }
            }
            else if (ctx.Request.Method != "GET") r = new(405, Error("BadParameter", "Not supported by the stand-in."));
            else if (seg.Length == 3 && Eq(seg[2], "versions"))
            {
                // The $skiptoken here is a plain numeric offset and maxresults is not capped,
                // whereas real Key Vault issues opaque skip tokens and rejects maxresults above
                // 25.
                int max = int.TryParse(q["maxresults"], out var mr) ? mr : 25, skip = int.TryParse(q["$skiptoken"], out var sk) ? sk : 0;
                r = vs == null ? nf : new(200, new JsonObject
                {
                    ["value"] = JArr(vs.Skip(skip).Take(max).Select(v => (JsonNode)Bundle(host, v, false))),
                    ["nextLink"] = skip + max < vs.Count ? $"https://{host}/secrets/{name}/versions?api-version={q["api-version"]}&$skiptoken={skip + max}&maxresults={max}" : null
                });
            }
            else
            {
                var v = seg.Length > 2 && seg[2] != "" ? vs?.FirstOrDefault(x => Eq(Str(x, "version"), seg[2])) : vs?.LastOrDefault();
                r = v == null ? nf : v["attributes"]["enabled"]?.GetValue<bool>() == false ? new(403, Error("Forbidden", "Operation get is not allowed on a disabled secret.")) : new(200, Bundle(host, v, true));
            }
        }
        await Json(ctx, r.Status, r.Body);
    }

    // ---------------- Microsoft Graph ----------------

    /// <summary>GET /v1.0/groups/{id}/members[/microsoft.graph.user] with $select, paged by @odata.nextLink.</summary>
    public static async Task Graph(HttpContext ctx)
    {
        var m = Regex.Match(ctx.Request.Path.Value, @"^/(v1\.0|beta)/groups/([^/]+)/members(/(microsoft\.)?graph\.user)?$", RegexOptions.IgnoreCase);
        var q = ctx.Request.Query;
        R r;
        if (Auth.Check(ctx, "https://graph.microsoft.com") == null) r = new(401, Error("InvalidAuthenticationToken", "Access token is empty or not valid for Microsoft Graph."));
        else if (!m.Success) r = new(404, Error("Request_ResourceNotFound", "The stand-in does not serve this Graph request."));
        else lock (L)
        {
            var (users, groups) = (Objs(Data["graph"]?["users"]).ToList(), Objs(Data["graph"]?["groups"]).ToList());
            var group = groups.FirstOrDefault(g => Eq(m.Groups[2].Value, Str(g, "id")));
            var members = (group?["members"] as JsonArray ?? new()).Select(x => x as JsonObject ?? users.FirstOrDefault(u => Eq(Str(u, "id"), Text(x))) ?? new JsonObject { ["@odata.type"] = "#microsoft.graph.group", ["id"] = Text(x) })
                .Where(x => !m.Groups[3].Success || Str(x, "@odata.type") is null or "#microsoft.graph.user").ToList();
            var select = q["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            // The $skiptoken here is a numeric offset and $top has no upper bound, whereas real
            // Graph issues opaque skip tokens and limits $top on members to 999.
            int top = int.TryParse(q["$top"], out var tp) ? tp : Int("graphMembersPageSize", 100), skip = int.TryParse(q["$skiptoken"], out var sk) ? sk : 0;
            var o = new JsonObject
            {
                ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#users",
                ["value"] = JArr(members.Skip(skip).Take(top).Select(x => (JsonNode)(select.Length == 0 ? x : new JsonObject(select.Select(f => KeyValuePair.Create(f, x[f]?.DeepClone()))))))
            };
            if (skip + top < members.Count) o["@odata.nextLink"] = $"https://graph.microsoft.com{ctx.Request.Path}?{string.Join("&", q.Where(k => k.Key != "$skiptoken").Select(k => k.Key + "=" + Uri.EscapeDataString(k.Value)).Append("$skiptoken=" + (skip + top)))}";
            r = group == null ? new(404, Error("Request_ResourceNotFound", $"Resource '{m.Groups[2].Value}' does not exist.")) : new(200, o);
        }
        await Json(ctx, r.Status, r.Body);
    }

    // ---------------- file service (SharedKey) ----------------

    static async Task Xml(HttpContext ctx, int status, XElement x, string code = null)
    {
        ctx.Response.StatusCode = status;
        if (code != null) ctx.Response.Headers["x-ms-error-code"] = code;
        ctx.Response.ContentType = "application/xml";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + x.ToString(SaveOptions.DisableFormatting));
    }
    static Task StorageError(HttpContext ctx, int status, string code, string msg) => Xml(ctx, status, new XElement("Error", new XElement("Code", code), new XElement("Message", msg)), code);

    /// <summary>The Shared Key string to sign of a file-service request.</summary>
    static string StringToSign(HttpRequest r, string account)
    {
        string H(string n) => r.Headers[n].ToString();
        var raw = r.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>().RawTarget.Split('?')[0];
        var hdrs = r.Headers.Where(h => h.Key.StartsWith("x-ms-", OI)).OrderBy(h => h.Key.ToLowerInvariant(), StringComparer.Ordinal).Select(h => $"{h.Key.ToLowerInvariant()}:{h.Value.ToString().Trim()}\n");
        var qs = r.Query.OrderBy(x => x.Key.ToLowerInvariant(), StringComparer.Ordinal).Select(x => $"\n{x.Key.ToLowerInvariant()}:{string.Join(",", x.Value.ToArray())}");
        return $"{r.Method}\n{H("Content-Encoding")}\n{H("Content-Language")}\n{(r.ContentLength > 0 ? r.ContentLength.ToString() : "")}\n{H("Content-MD5")}\n{H("Content-Type")}\n{H("Date")}\n{H("If-Modified-Since")}\n{H("If-Match")}\n{H("If-None-Match")}\n{H("If-Unmodified-Since")}\n{H("Range")}\n{string.Concat(hdrs)}/{account}{raw}{string.Concat(qs)}";
    }

    /// <summary>{account}.file.core.windows.net: GET /{share}?comp=listhandles and PUT /{share}/{path}?comp=forceclosehandles, signed with an account key.</summary>
    public static async Task Files(HttpContext ctx)
    {
        var account = ctx.Request.Host.Host.Split('.')[0].ToLowerInvariant();
        var acct = ByType("Microsoft.Storage/storageAccounts", r => Eq(Str(r, "name"), account));
        if (acct == null) { await StorageError(ctx, 404, "AccountNotFound", "The storage account does not exist."); return; }
        var (auth, sts) = (ctx.Request.Headers.Authorization.ToString(), StringToSign(ctx.Request, account));
        // The Date or x-ms-date header only goes into the signed string, whereas real Azure
        // Storage also refuses requests dated more than 15 minutes away from its clock.
        if (!auth.StartsWith($"SharedKey {account}:", OI) || !Objs(Hidden[Str(acct, "id")]["keys"]).Any(k => auth[(auth.IndexOf(':') + 1)..] == Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(Str(k, "value")), Encoding.UTF8.GetBytes(sts)))))
        {
            Record("storage-denied", ctx, null, new JsonObject { ["stringToSign"] = sts });
            await StorageError(ctx, 403, "AuthenticationFailed", "Server failed to authenticate the request.");
            return;
        }
        var seg = ctx.Request.Path.Value.Trim('/').Split('/', 2);
        var (share, file, comp) = (seg[0], seg.Length > 1 ? seg[1] : "", ctx.Request.Query["comp"].ToString());
        bool exists; lock (L) exists = Res.ContainsKey(Str(acct, "id") + "/fileServices/default/shares/" + share);
        if (!exists) { await StorageError(ctx, 404, "ShareNotFound", "The specified share does not exist."); return; }
        bool recursive = Eq(ctx.Request.Headers["x-ms-recursive"], "true");
        bool Under(JsonObject h) { var p = Str(h, "Path") ?? ""; return file == "" ? recursive || !p.Contains('/') : Eq(p, file) || recursive && p.StartsWith(file.TrimEnd('/') + "/", OI); }
        // x-ms-version is echoed back without any check, whereas real Azure Storage rejects
        // versions it does not support.
        ctx.Response.Headers["x-ms-version"] = ctx.Request.Headers["x-ms-version"];
        if (ctx.Request.Method == "GET" && comp == "listhandles")
        {
            int max = int.TryParse(ctx.Request.Query["maxresults"], out var mr) ? mr : Int("handlesPageSize", 5000), skip = int.TryParse(ctx.Request.Query["marker"], out var mk) ? mk : 0;
            List<JsonObject> all; lock (L) all = Handles.GetValueOrDefault(account + "/" + share, new()).Where(Under).ToList();
            var names = new[] { "HandleId", "Path", "FileId", "ParentId", "SessionId", "ClientIp", "OpenTime" };
            await Xml(ctx, 200, new XElement("EnumerationResults", new XElement("Entries", all.Skip(skip).Take(max).Select(h => new XElement("Handle", names.Select(n => new XElement(n, Str(h, n) ?? ""))))),
                new XElement("NextMarker", skip + max < all.Count ? (skip + max).ToString() : "")));
        }
        else if (ctx.Request.Method == "PUT" && comp == "forceclosehandles")
        {
            var id = ctx.Request.Headers["x-ms-handle-id"].ToString();
            // Every matching handle is closed in one call and the failed count is always 0,
            // whereas the real service can stop partway and return x-ms-marker so the caller can
            // continue.
            int n; lock (L) n = Handles.GetValueOrDefault(account + "/" + share, new()).RemoveAll(h => Under(h) && (id == "*" || id == Str(h, "HandleId")));
            Record("handles-closed", ctx, new JsonObject { ["account"] = account, ["share"] = share, ["path"] = file, ["handleId"] = id, ["closed"] = n });
            ctx.Response.Headers["x-ms-number-of-handles-closed"] = n.ToString();
            ctx.Response.Headers["x-ms-number-of-handles-failed"] = "0";
        }
        else await StorageError(ctx, 400, "UnsupportedQueryParameter", "The stand-in serves only listhandles and forceclosehandles.");
    }

    // ---------------- Log Analytics ----------------

    /// <summary>{workspaceId}.ods.opinsights.azure.com: the Data Collector API, POST /api/logs signed with a workspace key.</summary>
    public static async Task Collector(HttpContext ctx)
    {
        var (wsid, text) = (ctx.Request.Host.Host.Split('.')[0], await Body(ctx));
        var ws = ByType("Microsoft.OperationalInsights/workspaces", r => Eq(Str(r["properties"], "customerId"), wsid));
        var keys = ws == null ? null : Hidden[Str(ws, "id")]["sharedKeys"];
        var sts = $"POST\n{Encoding.UTF8.GetByteCount(text)}\napplication/json\nx-ms-date:{ctx.Request.Headers["x-ms-date"]}\n/api/logs";
        var auth = ctx.Request.Headers.Authorization.ToString();
        var logType = ctx.Request.Headers["Log-Type"].ToString();
        var json = Parse(text);
        JsonObject E(string e, string m) => new() { ["Error"] = e, ["Message"] = m };
        var (status, err) = ctx.Request.Method != "POST" || !Eq(ctx.Request.Path, "/api/logs") ? (404, E("NotFound", "Only POST /api/logs is served."))
            : keys == null || !auth.StartsWith($"SharedKey {wsid}:", OI) || !new[] { "primarySharedKey", "secondarySharedKey" }.Any(k => auth[(auth.IndexOf(':') + 1)..] == Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(Str(keys, k)), Encoding.UTF8.GetBytes(sts))))
                ? (403, E("InvalidAuthorization", "An invalid scheme or signature was specified in the Authorization header"))
            : !Regex.IsMatch(logType, "^[A-Za-z0-9_]{1,100}$") ? (400, E("InvalidLogType", "Log-Type must hold only letters, digits and underscores, at most 100."))
            : json is not (JsonArray or JsonObject) ? (400, E("InvalidJson", "The body is not valid JSON.")) : (200, null);
        if (status == 200) Record("datacollector", ctx, null, new JsonObject { ["workspaceId"] = wsid, ["logType"] = logType, ["timeGeneratedField"] = ctx.Request.Headers["time-generated-field"].ToString(), ["rows"] = json is JsonArray ? json : new JsonArray(json) });
        else if (status == 403) Record("datacollector-denied", ctx, null);
        await Json(ctx, status, err);
    }

    /// <summary>*.ingest.monitor.azure.com: the logs-ingestion API, POST /dataCollectionRules/{immutableId}/streams/{stream} with a bearer token.</summary>
    public static async Task Ingestion(HttpContext ctx)
    {
        var m = Regex.Match(ctx.Request.Path.Value, "^/dataCollectionRules/([^/]+)/streams/([^/]+)$", RegexOptions.IgnoreCase);
        var rows = Parse(await Body(ctx));
        var dcr = m.Success ? ByType("Microsoft.Insights/dataCollectionRules", r => Str(r["properties"], "immutableId") == m.Groups[1].Value) : null;
        var stream = Uri.UnescapeDataString(m.Groups[2].Value);
        // The api-version query parameter is not checked here, whereas the real logs-ingestion API
        // requires it.
        var r = Auth.Check(ctx, "https://monitor.azure.com") == null ? new R(401, Error("InvalidToken", "The bearer token is missing or not valid for https://monitor.azure.com."))
            : ctx.Request.Method != "POST" || !m.Success ? new(404, Error("NotFound", "Only POST /dataCollectionRules/{id}/streams/{stream} is served."))
            : dcr == null ? new(404, Error("NotFound", $"Data collection rule with immutable Id '{m.Groups[1].Value}' not found."))
            : stream.StartsWith("Custom-") && !(dcr["properties"]?["streamDeclarations"] as JsonObject ?? new()).Any(d => Eq(d.Key, stream)) ? new(400, Error("InvalidStream", $"Stream '{stream}' is not declared in the data collection rule."))
            : rows is not JsonArray ? new(400, Error("InvalidContent", "The body must be a JSON array.")) : new(204, null);
        if (r.Status == 204) Record("ingestion", ctx, null, new JsonObject { ["immutableId"] = m.Groups[1].Value, ["rule"] = Str(dcr, "id"), ["stream"] = stream, ["rows"] = rows });
        await Json(ctx, r.Status, r.Body);
    }

    // ---------------- winget source, Teams webhook, licence server ----------------

    /// <summary>GET /cache/source.msix: a zip holding Public/index.db (SQLite, built with the sqlite3 tool) from the seed's "winget" packages.</summary>
    public static async Task Winget(HttpContext ctx)
    {
        if (!Eq(ctx.Request.Path, "/cache/source.msix")) { ctx.Response.StatusCode = 404; return; }
        JsonArray pkgs; lock (L) pkgs = (JsonArray)Arr("winget").DeepClone();
        string Q(string s) => "'" + (s ?? "").Replace("'", "''") + "'";
        // The index holds only these four tables and ends up in an unsigned zip, whereas the real
        // winget source.msix is a signed MSIX package with a fuller schema.
        var sql = new StringBuilder("CREATE TABLE ids(rowid INTEGER PRIMARY KEY, id TEXT NOT NULL);CREATE TABLE names(rowid INTEGER PRIMARY KEY, name TEXT NOT NULL);CREATE TABLE versions(rowid INTEGER PRIMARY KEY, version TEXT NOT NULL);" +
            "CREATE TABLE manifest(rowid INTEGER PRIMARY KEY, id INT64 NOT NULL, name INT64 NOT NULL, moniker INT64, version INT64 NOT NULL, channel INT64, pathpart INT64);BEGIN;\n");
        int n = 0, v = 0;
        foreach (var p in Objs(pkgs))
        {
            sql.Append($"INSERT INTO ids VALUES({++n},{Q(Str(p, "id"))});INSERT INTO names VALUES({n},{Q(Str(p, "name"))});\n");
            foreach (var ver in p["versions"] as JsonArray ?? new(JsonValue.Create("1.0.0")))
                sql.Append($"INSERT INTO versions VALUES({++v},{Q(Text(ver))});INSERT INTO manifest(id,name,version) VALUES({n},{n},{v});\n");
        }
        var dir = Directory.CreateTempSubdirectory("winget-standin-");
        try
        {
            Directory.CreateDirectory(Path.Combine(dir.FullName, "Public"));
            using (var proc = Process.Start(new ProcessStartInfo("sqlite3", [Path.Combine(dir.FullName, "Public", "index.db")]) { RedirectStandardInput = true, RedirectStandardError = true }))
            {
                await proc.StandardInput.WriteAsync(sql.Append("COMMIT;\n").ToString());
                proc.StandardInput.Close();
                var err = await proc.StandardError.ReadToEndAsync();
                await proc.WaitForExitAsync();
                if (proc.ExitCode != 0) throw new Exception("sqlite3 failed: " + err);
            }
            await File.WriteAllTextAsync(Path.Combine(dir.FullName, "AppxManifest.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><Package><Identity Name=\"Microsoft.Winget.Source\" Version=\"1.0.0.0\"/></Package>");
            using var ms = new MemoryStream();
            ZipFile.CreateFromDirectory(dir.FullName, ms);
            Record("winget", ctx, new JsonObject { ["packages"] = n, ["bytes"] = ms.Length });
            ctx.Response.ContentType = "application/msix";
            ctx.Response.ContentLength = ms.Length;
            await ctx.Response.Body.WriteAsync(ms.ToArray());
        }
        finally { dir.Delete(true); }
    }

    /// <summary>Teams incoming webhook: keeps what was posted (kind "teams").</summary>
    public static async Task Teams(HttpContext ctx)
    {
        var json = Parse(await Body(ctx));
        if (ctx.Request.Method == "POST" && json != null) Record("teams", ctx, json);
        ctx.Response.StatusCode = ctx.Request.Method != "POST" ? 405 : json == null ? 400 : 200;
        await ctx.Response.WriteAsync(ctx.Response.StatusCode == 200 ? "1" : "Bad payload.");
    }

    /// <summary>Licence server: records the request (kind "license") and always refuses.</summary>
    public static async Task License(HttpContext ctx)
    {
        Record("license", ctx, Parse(await Body(ctx)));
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsync("Licence refused: this installation has no licence (community limits apply).");
    }
}
