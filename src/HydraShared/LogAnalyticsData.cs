/*
 * Sends JSON records to a Log Analytics workspace, signing each request with an HMAC-SHA256 shared
 * key. The static holder creates one engine whose log types all get the "Hydra_" prefix. The full
 * constructor picks the Azure cloud from the Key Vault address and resolves the upload endpoint.
 * The public post methods hand work to the thread pool and return at once. The private sender
 * builds the signature and posts, and any exception is only written to the console. The nested
 * classes give the shape of a query response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace HydraShared
{
    public static class LogAnalyticsDataOOOOOO
    {
        /// <summary>
        /// Null until Initialize runs, and each call to Initialize replaces it.
        /// </summary>
        public static LogAnalyticsEngine Engine;

        public static void Initialize(string workspaceId, string workspaceKey)
        {
            Engine = new("Hydra_", workspaceId, workspaceKey);
        }
    }
    
    public class LogAnalyticsEngine
    {
        private readonly string _workspaceKey;
        private readonly string _workspaceId;
        private readonly string _endpointQuery;
        private readonly string _endpointSend;
        /// <summary>
        /// The initializer runs under both constructors, so the prefix stays empty when the
        /// two-argument constructor is used.
        /// </summary>
        private readonly string _logName = "";

        public LogAnalyticsEngine(string logName, string workspaceId, string workspaceKey)
        {
            _logName = logName;
            _workspaceId = workspaceId;
            _workspaceKey = workspaceKey;

            // The Key Vault suffix selects the cloud. ".vault.azure.cn" selects China and
            // ".vault.usgovcloudapi.net" selects US Government. If the variable is unset or the
            // suffix is anything else, the global cloud stays selected.
            var keyVaultUri = Environment.GetEnvironmentVariable("config:KeyVaultUri") ?? "";
            
            var cloudName = AzureEnvironment.AzureGlobalCloud.Name;
            if (!string.IsNullOrEmpty(keyVaultUri))
            {
                if (keyVaultUri.EndsWith(".vault.azure.cn"))
                {
                    cloudName = AzureEnvironment.AzureChinaCloud.Name;
                }
                else if (keyVaultUri.EndsWith(".vault.usgovcloudapi.net"))
                {
                    cloudName = AzureEnvironment.AzureUSGovernment.Name;
                }
            }
            // The send endpoint is appended directly after the workspace id to form the upload
            // host.
            _endpointQuery = Tools.Az.GetLogAnalyticsEndpointQuery(cloudName);
            _endpointSend = Tools.Az.GetLogAnalyticsEndpointUpload(cloudName);
        }
        
        /// <summary>
        /// This constructor sets no endpoints.
        /// </summary>
        public LogAnalyticsEngine(string workspaceId, string workspaceKey)
        {
            _workspaceId = workspaceId;
            _workspaceKey = workspaceKey;
        }

        /// <summary>
        /// WebClient that applies a timeout of 1200 milliseconds to each request it creates.
        /// </summary>
        private class NewWebClient : System.Net.WebClient
        {
            private int Timeout = 1200;

            protected override System.Net.WebRequest GetWebRequest(Uri uri)
            {
                System.Net.WebRequest w = base.GetWebRequest(uri);
                w.Timeout = Timeout;
                return w;
            }
        }

        /// <summary>
        /// Fire-and-forget: the discarded task means the caller neither waits nor sees failures. No
        /// time-generated field is named, so an empty header is sent.
        /// </summary>
        public void PostDataAsync(string logNamePostfix, string json)
        {
            _ = Task.Run(() => PostDataAsync(_logName + logNamePostfix, json, "", _workspaceId, _workspaceKey));
        }
        
        /// <summary>
        /// Also names the JSON field the service should read as each record's time.
        /// </summary>
        public void PostDataAsync(string logNamePostfix, string json, string timeGenField)
        {
            _ = Task.Run(() => PostDataAsync(_logName + logNamePostfix, json, timeGenField, _workspaceId, _workspaceKey));
        }

        private async Task PostDataAsync(string logName, string json, string timeGenField, string workspaceId, string workspaceKey)
        {
            // Without a workspace id or key, nothing is sent and nothing is reported.
            if (string.IsNullOrEmpty(workspaceId) || string.IsNullOrEmpty(workspaceKey)) return;
            
            try
            {
                // Uses an RFC1123 date. The same string goes into both the signed text and the
                // x-ms-date header, so the signature matches.
                var dateString = DateTime.UtcNow.ToString("r");

                // Hyphens become underscores, and a dotted name keeps only its second
                // dot-separated part. For example, "Hydra_a.b-c" becomes "b_c".
                logName = logName.Replace("-", "_");
                if (logName.Contains("."))
                {
                    logName = logName.Split('.')[1];
                }

                // The length in the signed text is the body's UTF-8 byte count, not its character
                // count.
                var jsonBytes = Encoding.UTF8.GetByteCount(json);
                // The signed text holds the method, length, content type, date header and resource
                // path, joined by newlines in this fixed order.
                var stringToHash =
                    "POST\n" + jsonBytes.ToString() + "\n" + "application/json\n" + "x-ms-date:" + dateString + "\n" + "/api/logs";
                var hashedString = LogAnalyticsBuildSignature(stringToHash, workspaceKey);
                // Sent as SharedKey, then the workspace id, a colon and the base64 signature.
                var signature = "SharedKey " + workspaceId + ":" + hashedString;

                var url = "https://" + workspaceId + _endpointSend + "/api/logs?api-version=2016-04-01";

                HttpClient client = HydraHttpStaticClient.GetClient();

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("Authorization", signature);
                request.Headers.Add("Log-Type", logName);
                request.Headers.Add("x-ms-date", dateString);
                request.Headers.Add("time-generated-field", timeGenField);
                
                request.Content = new StringContent(json, Encoding.Default, "application/json");
                // Clearing the charset leaves the Content-Type as plain application/json, matching
                // the content type in the signed text.
                request.Content.Headers.ContentType.CharSet = "";
                
                // The response status is not checked. Only exceptions reach the catch below.
                await client.SendAsync(request);
            }
            catch (Exception e)
            {
                Console.WriteLine("LogAnalytics: Cannot send data\n" + "Error Message:\n" + e.Message);
            }
        }
        /// <summary>
        /// The secret is decoded from base64. A key that is not valid base64 throws here, and the
        /// caller's catch turns that into a console message.
        /// </summary>
        private string LogAnalyticsBuildSignature(string message, string secret)
        {
            var encoding = new UTF8Encoding();
            var keyByte = Convert.FromBase64String(secret);
            var messageBytes = encoding.GetBytes(message);
            using var hmacSHA256 = new HMACSHA256(keyByte);
            var hash = hmacSHA256.ComputeHash(messageBytes);
            return Convert.ToBase64String(hash);
        }
        
        /// <summary>
        /// Deserializes a query response: tables, each with named, typed columns and rows given as
        /// lists of raw values.
        /// </summary>
        public class LogAnalyticsResult
        {
            [Newtonsoft.Json.JsonProperty("tables")] public List<Table> Tables { get; set; }
        }

        public class Table
        {
            [Newtonsoft.Json.JsonProperty("name")] public string Name {get; set;}
            [Newtonsoft.Json.JsonProperty("columns")] public List<Column> Columns {get; set;}
            [Newtonsoft.Json.JsonProperty("rows")] public List<List<Object>> Rows {get; set;}
        }

        public class Column
        {
            [Newtonsoft.Json.JsonProperty("name")] public string Name { get; set; }
            [Newtonsoft.Json.JsonProperty("type")] public string Type { get; set; }
        }
    }
}
