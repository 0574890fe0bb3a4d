// Stand-in for the Azure cloud used in tests and local runs: one HTTPS server on loopback answering for the Azure host names (mapped to 127.0.0.1), plain HTTP for the managed identity endpoint, and a control API under /_standin/ on every host.
// Usage: Cloud --seed seed.json --cert server.crt --key server.key [--https-port 443] [--http-port 42356]  |  Cloud --hosts seed.json (prints the host names)
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using CloudStandIn;
using static CloudStandIn.S;

// Arg returns the value after a named command-line option, or the default when the option is
// absent or last. Each request is routed by the /_standin/ control prefix first, then by the local
// port, then by host name. A failing handler is logged and answered with a 500 unless the response
// has already started.
string Arg(string name, string def = null) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : def;

SeedPath = Path.GetFullPath(Arg("--hosts") ?? Arg("--seed") ?? Environment.GetEnvironmentVariable("CLOUD_STANDIN_SEED") ?? "seed.json");
Reset();
if (Arg("--hosts") != null) { Hosts().ForEach(Console.WriteLine); return; }

int httpPort = int.Parse(Arg("--http-port", "42356"));
var pem = X509Certificate2.CreateFromPemFile(Arg("--cert"), Arg("--key"));
var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders().AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 64 << 20;
    k.Listen(IPAddress.Loopback, int.Parse(Arg("--https-port", "443")), l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, httpPort);
});
var app = builder.Build();
bool Listed(string host, string key, string def) { lock (L) return Arr(key).Select(Text).Append(def).Any(h => Eq(h, host)); }

app.Run(async ctx =>
{
    var (host, path) = (ctx.Request.Host.Host.ToLowerInvariant(), ctx.Request.Path.Value ?? "/");
    try
    {
        if (path.StartsWith("/_standin/", OI)) await Control(ctx, path[10..].Trim('/').ToLowerInvariant());
        else if (ctx.Connection.LocalPort == httpPort)
            await (Eq(path, "/msi/token") ? Auth.Msi(ctx) : Json(ctx, 404, Error("NotFound", "Plain HTTP serves /msi/token and /_standin/ only.")));
        else if (host == "management.azure.com") await Arm.Handle(ctx);
        else if (host == "login.microsoftonline.com") await Auth.Login(ctx);
        else if (host == "graph.microsoft.com") await Services.Graph(ctx);
        else if (host.EndsWith(".vault.azure.net")) await Services.KeyVault(ctx);
        else if (host.EndsWith(".file.core.windows.net")) await Services.Files(ctx);
        else if (host.EndsWith(".ods.opinsights.azure.com")) await Services.Collector(ctx);
        else if (host.EndsWith(".ingest.monitor.azure.com") || host == Str(Data, "ingestionHost")) await Services.Ingestion(ctx);
        else if (host == "cdn.winget.microsoft.com") await Services.Winget(ctx);
        else if (Listed(host, "teamsHosts", "webhook.office.com")) await Services.Teams(ctx);
        else if (Listed(host, "licenseHosts", "license.hydra.local")) await Services.License(ctx);
        else { Record("unknown", ctx, null); await Json(ctx, 404, Error("UnknownHost", $"The stand-in does not serve host '{host}'.")); }
    }
    catch (Exception ex)
    {
        app.Logger.LogError(ex, "{Method} {Host}{Path} failed", ctx.Request.Method, host, path);
        if (!ctx.Response.HasStarted) await Json(ctx, 500, Error("InternalServerError", ex.Message));
    }
});

// Control API: GET health | env | received[?kind=..&field=value]; POST seed (merge a seed) | reset (back to the file seed); DELETE received?kind=..
async Task Control(HttpContext ctx, string what)
{
    var (q, method) = (ctx.Request.Query, ctx.Request.Method);
    var header = Str(Data["identity"], "header") ?? "hydra-standin-identity-header";
    JsonNode res;
    lock (L)
        res = what switch
        {
            "health" => new JsonObject { ["status"] = "ok", ["seed"] = SeedPath, ["resources"] = Res.Count },
            "received" when string.IsNullOrEmpty(q["kind"]) => new JsonObject(Received.Select(k => KeyValuePair.Create(k.Key, (JsonNode)k.Value.Count))),
            "received" => JArr(Received.GetValueOrDefault(q["kind"].ToString(), new()).Where(r => q.Where(f => f.Key != "kind").All(f => Eq(Str(r, f.Key), f.Value)))),
            _ => null
        };
    if (what == "received" && method == "DELETE") lock (L) Received.Remove(q["kind"].ToString());
    if (what == "env")
    {
        ctx.Response.ContentType = "text/plain";
        await ctx.Response.WriteAsync($"IDENTITY_ENDPOINT=http://127.0.0.1:{httpPort}/msi/token\nIDENTITY_HEADER={header}\nMSI_ENDPOINT=http://127.0.0.1:{httpPort}/msi/token\nMSI_SECRET={header}\n");
    }
    else if (what == "reset" && method == "POST") { Reset(); await Json(ctx, 200, new JsonObject { ["status"] = "reset" }); }
    else if (what == "seed" && method == "POST")
    {
        if (Parse(await Body(ctx)) is not JsonObject seed) { await Json(ctx, 400, Error("BadSeed", "The body must be a JSON object in the format of seed.json.")); return; }
        Apply(seed);
        // Hosts that the new seed needs but that setup.sh did not map (and the certificate does not name): re-run setup.sh with a seed file holding them.
        var unmapped = Hosts().Where(h => { try { return !Dns.GetHostAddresses(h).Any(IPAddress.IsLoopback); } catch { return true; } });
        await Json(ctx, 200, new JsonObject { ["status"] = "merged", ["unmappedHosts"] = JArr(unmapped.Select(h => (JsonNode)h)) });
    }
    else await Json(ctx, res == null ? 404 : 200, res ?? Error("NotFound", "Control API: GET health|env|received?kind=.., POST seed|reset, DELETE received?kind=.."));
}

app.Logger.LogWarning("Cloud stand-in on https://127.0.0.1 and http://127.0.0.1:{Http}, seed {Seed}", httpPort, SeedPath);
app.Run();
