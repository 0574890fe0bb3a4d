// Stand-in for Azure sign-in used in tests and local runs: managed identity (App Service protocols), the sign-in token endpoint (client secret or certificate assertion) and the bearer tokens it issues and checks.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using static CloudStandIn.S;

namespace CloudStandIn;

public static class Auth
{
    static byte[] Key => Encoding.UTF8.GetBytes(Str(Data, "tokenSigningKey") ?? "hydra-cloud-standin-token-key");
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromB64u(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static int Life => Int("tokenLifetimeSeconds", 3600);
    static string Sign(string data) => B64u(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(data)));

    /// <summary>An access token: a JWT signed (HS256) with the stand-in's key, carrying aud, tid, oid and appid.</summary>
    static string Issue(string tid, string aud, string appid, string oid, long exp)
    {
        var c = new JsonObject { ["aud"] = aud, ["iss"] = $"https://sts.windows.net/{tid}/", ["iat"] = Now, ["nbf"] = Now, ["exp"] = exp, ["appid"] = appid, ["idtyp"] = "app", ["oid"] = oid, ["sub"] = oid, ["tid"] = tid, ["ver"] = "1.0" };
        var hb = B64u(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"HS256\"}")) + "." + B64u(Encoding.UTF8.GetBytes(c.ToJsonString()));
        return hb + "." + Sign(hb);
    }

    /// <summary>Claims of the request's bearer token when it was issued here, is unexpired and is for this audience; else null.</summary>
    public static JsonObject Check(HttpContext ctx, params string[] audiences)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        var p = h.StartsWith("Bearer ", OI) ? h[7..].Trim().Split('.') : [];
        try
        {
            if (p.Length != 3 || p[2] != Sign(p[0] + "." + p[1])) return null;
            var c = JsonNode.Parse(FromB64u(p[1])) as JsonObject;
            return (long)c["exp"] >= Now && audiences.Any(a => Eq((Str(c, "aud") ?? "").TrimEnd('/'), a)) ? c : null;
        }
        catch { return null; }
    }

    static string ResourceOf(string scope) { var r = scope.Split(' ')[0]; return r.EndsWith("/.default") ? r[..^9] : r; }

    /// <summary>GET /msi/token: App Service managed identity, 2019-08-01 (X-IDENTITY-HEADER) and 2017-09-01 (Secret).</summary>
    public static async Task Msi(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        var id = Data["identity"] as JsonObject ?? new();
        bool old = q["api-version"] == "2017-09-01";
        Record("msi", ctx, null);
        var clientId = Str(id, "clientId") ?? "00000000-0000-0000-0000-0000000000c1";
        var want = q["client_id"].ToString() + q["clientid"];
        string err = ctx.Request.Headers[old ? "Secret" : "X-IDENTITY-HEADER"] != (Str(id, "header") ?? "hydra-standin-identity-header") ? "The identity header or secret is missing or wrong."
            : string.IsNullOrEmpty(q["resource"]) ? "No resource given." : want != "" && !Eq(want, clientId) ? "No managed identity with that client id." : null;
        if (err != null) { await Json(ctx, 400, new JsonObject { ["statusCode"] = 400, ["message"] = err }); return; }
        var exp = Now + Life;
        await Json(ctx, 200, new JsonObject
        {
            ["access_token"] = Issue(Tenant, ResourceOf(q["resource"]), clientId, Str(id, "principalId") ?? "00000000-0000-0000-0000-0000000000b1", exp),
            ["expires_on"] = old ? DateTimeOffset.FromUnixTimeSeconds(exp).ToString("MM/dd/yyyy hh:mm:ss tt +00:00", System.Globalization.CultureInfo.InvariantCulture) : exp.ToString(),
            ["resource"] = q["resource"].ToString(), ["token_type"] = "Bearer", ["client_id"] = clientId
        });
    }

    static JsonObject AadError(int code, string error, string desc) => new() { ["error"] = error, ["error_description"] = $"AADSTS{code}: {desc}\r\nTrace ID: {Guid.NewGuid()}\r\nTimestamp: {DateTime.UtcNow:u}", ["error_codes"] = new JsonArray(code) };

    static bool KnownTenant(string t) => Eq(t, Tenant) || Arr("tenants").Any(x => Eq(Text(x), t)) || Objs(Arr("apps")).Any(a => Eq(Str(a, "tenantId"), t));

    /// <summary>login.microsoftonline.com: instance discovery, OpenID metadata and the client-credentials token endpoint.</summary>
    public static async Task Login(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value.Trim('/');
        var t = path.Split('/')[0];
        var host = "https://" + ctx.Request.Host.Host;
        if (path.EndsWith("discovery/instance", OI)) // MSAL's instance discovery and OpenID metadata
            await Json(ctx, 200, new JsonObject { ["tenant_discovery_endpoint"] = $"{host}/{Tenant}/v2.0/.well-known/openid-configuration", ["metadata"] = new JsonArray(new JsonObject { ["preferred_network"] = host[8..], ["preferred_cache"] = host[8..], ["aliases"] = new JsonArray(host[8..]) }) });
        else if (path.EndsWith("openid-configuration", OI))
            await Json(ctx, 200, new JsonObject { ["token_endpoint"] = $"{host}/{t}/oauth2/v2.0/token", ["authorization_endpoint"] = $"{host}/{t}/oauth2/v2.0/authorize", ["issuer"] = $"{host}/{t}/v2.0" });
        else if (ctx.Request.Method == "POST" && path.EndsWith("/token", OI))
        {
            var f = await ctx.Request.ReadFormAsync();
            var clientId = f["client_id"].ToString();
            Record("signin", ctx, new JsonObject { ["tenant"] = t, ["client_id"] = clientId, ["scope"] = f["scope"].ToString() + f["resource"] });
            var app = Objs(Arr("apps")).FirstOrDefault(a => Eq(clientId, Str(a, "clientId")) && Eq(t, Str(a, "tenantId") ?? Tenant));
            JsonObject e = null;
            // Only the client_credentials grant is accepted, unlike Entra ID, which also serves
            // grants such as authorization_code and refresh_token; here those fail with
            // AADSTS70003.
            if (!KnownTenant(t)) e = AadError(90002, "invalid_request", $"Tenant '{t}' not found.");
            else if (f["grant_type"] != "client_credentials") e = AadError(70003, "unsupported_grant_type", "The app requested an unsupported grant type.");
            else if (app == null) e = AadError(700016, "unauthorized_client", $"Application with identifier '{clientId}' was not found in the directory '{t}'.");
            else if (f.ContainsKey("client_assertion")) { if (CheckAssertion(app, f["client_assertion"], clientId) is string why) e = AadError(700027, "invalid_client", "Client assertion failed signature validation. " + why); }
            else if (!(app["secrets"] as JsonArray ?? new JsonArray(Str(app, "secret"))).Any(s => Text(s) == f["client_secret"]))
                e = AadError(7000215, "invalid_client", $"Invalid client secret provided for app '{clientId}'.");
            else if (app["expired"]?.GetValue<bool>() == true) e = AadError(7000222, "invalid_client", $"The provided client secret keys for app '{clientId}' are expired.");
            if (e != null) { await Json(ctx, e["error"].ToString() == "invalid_client" ? 401 : 400, e); return; }
            var res = ResourceOf(f.ContainsKey("resource") ? f["resource"] : f["scope"]);
            var exp = Now + Life;
            var o = new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = Life - 1, ["ext_expires_in"] = Life - 1, ["access_token"] = Issue(t, res, clientId, Str(app, "objectId") ?? clientId, exp) };
            if (!path.Contains("/v2.0/")) { o["expires_on"] = exp.ToString(); o["resource"] = res; }
            await Json(ctx, 200, o);
        }
        else await Json(ctx, 404, AadError(90000, "not_found", "The stand-in has no such sign-in endpoint."));
    }

    /// <summary>Checks a client assertion (a JWT signed with a certificate registered for the app); null when valid, else why not.</summary>
    static string CheckAssertion(JsonObject app, string jwt, string clientId)
    {
        try
        {
            var p = jwt.Split('.');
            var (head, body) = (JsonNode.Parse(FromB64u(p[0])), JsonNode.Parse(FromB64u(p[1])));
            if (Str(body, "sub") != clientId || Str(body, "iss") != clientId) return "Wrong iss or sub.";
            if (long.Parse(Text(body["exp"])) < Now) return "The assertion expired.";
            var ct = Str(app, "certificate");
            var cert = ct == null ? null : ct.Contains("BEGIN") ? X509Certificate2.CreateFromPem(ct) : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(ct));
            var prints = cert == null ? new List<string>() : [B64u(cert.GetCertHash()), B64u(cert.GetCertHash(HashAlgorithmName.SHA256))];
            if (Str(app, "certificateThumbprint") is string tp) prints.Add(B64u(Convert.FromHexString(tp)));
            if (!prints.Contains(Str(head, "x5t#S256") ?? Str(head, "x5t") ?? "")) return "No certificate with that thumbprint is registered for the app.";
            // When the app has only a certificateThumbprint and no certificate, rsa is null and
            // the signature is not verified, and the assertion's aud, nbf and jti are never read,
            // unlike Entra ID, which always verifies the signature and requires aud to name its
            // token endpoint.
            using var rsa = cert?.GetRSAPublicKey();
            if (rsa != null && !rsa.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), FromB64u(p[2]), HashAlgorithmName.SHA256, Str(head, "alg") == "PS256" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1)) return "Bad signature.";
            return null;
        }
        catch (Exception ex) { return "Malformed assertion: " + ex.Message; }
    }
}
