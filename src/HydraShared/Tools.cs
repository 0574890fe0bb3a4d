using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Azure.Identity;
using Azure.ResourceManager;
using Newtonsoft.Json;

namespace HydraShared
{
    /// <summary>
    /// Helpers shared by the engine: encoding, deep copies, connection strings, resource ids,
    /// cloud endpoints and the crypto used for stored secrets and the license.
    /// </summary>
    public static class Tools
    {
        public static string EncodeTo64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Deep copy through a JSON round trip, so the copy shares no reference with the source.
        /// </summary>
        public static T DeepCopy<T>(T source)
        {
            if (source is null) return default;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// Returns default instead of throwing when the text is not valid JSON for T.
        /// </summary>
        public static T JsonTryDeserialize<T>(string json)
        {
            try
            {
                return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default;
            }
        }

        public static string ConnectionStringUpdate(string connectionString, Action<DbConnectionStringBuilder> edit)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            edit(builder);
            return builder.ConnectionString;
        }

        public static string ConnectionStringRemoveItems(string connectionString, string[] keys)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            foreach (var key in keys) builder.Remove(key);
            return builder.ConnectionString;
        }

        /// <summary>
        /// Resource ids and the endpoints of the clouds, chosen by name ("Global" or an unknown
        /// name is the public cloud).
        /// </summary>
        public static class Az
        {
            /// <summary>
            /// The first <paramref name="parts"/> segments as an id, e.g. 4 gives the resource group id.
            /// </summary>
            public static string GetPartsOfId(string resourceId, int parts)
            {
                if (string.IsNullOrEmpty(resourceId)) return "";
                var segments = resourceId.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < parts) return "";
                return "/" + string.Join("/", segments.Take(parts));
            }

            /// <summary>
            /// One segment of the id, counted as split on '/' (index 8 is the resource name).
            /// </summary>
            public static string GetPartOfId(string resourceId, int index)
            {
                var segments = (resourceId ?? "").Split('/');
                return index < segments.Length ? segments[index] : "";
            }

            public static string GetSubscriptionFromId(string resourceId) => GetPartOfId(resourceId, 2);

            public static string GetResourceGroupFromId(string resourceId) => GetPartOfId(resourceId, 4);

            private static bool Is(string name, string part) => (name ?? "").Contains(part, StringComparison.InvariantCultureIgnoreCase);

            public static AzureEnvironment GetAzureEnvironmentFromName(string endpointsName)
            {
                if (Is(endpointsName, "China")) return AzureEnvironment.AzureChinaCloud;
                if (Is(endpointsName, "German")) return AzureEnvironment.AzureGermanCloud;
                if (Is(endpointsName, "Gov")) return AzureEnvironment.AzureUSGovernment;
                return AzureEnvironment.AzureGlobalCloud;
            }

            public static Uri GetAzureAuthorityHostUriFromName(string name)
            {
                if (Is(name, "China")) return AzureAuthorityHosts.AzureChina;
                if (Is(name, "German")) return new Uri("https://login.microsoftonline.de/");
                if (Is(name, "Gov")) return AzureAuthorityHosts.AzureGovernment;
                return AzureAuthorityHosts.AzurePublicCloud;
            }

            public static string GetGraphEndpointFromName(string name)
            {
                if (Is(name, "China")) return "https://microsoftgraph.chinacloudapi.cn/.default";
                if (Is(name, "German")) return "https://graph.microsoft.de/.default";
                if (Is(name, "Gov")) return "https://graph.microsoft.us/.default";
                return "https://graph.microsoft.com/.default";
            }

            public static ArmEnvironment GetAzureArmEnvironmentFromName(string name)
            {
                if (Is(name, "China")) return ArmEnvironment.AzureChina;
                if (Is(name, "German")) return ArmEnvironment.AzureGermany;
                if (Is(name, "Gov")) return ArmEnvironment.AzureGovernment;
                return ArmEnvironment.AzurePublicCloud;
            }
        }

        /// <summary>
        /// AES-256-CBC for stored secrets. The key text is hashed (SHA-256) to the AES key; the
        /// result is Base64 of IV and cipher text.
        /// </summary>
        public static class CryptoAes
        {
            private static byte[] KeyBytes(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));

            public static string EncryptString(string plainText, string key)
            {
                using var aes = Aes.Create();
                aes.Key = KeyBytes(key);
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? ""), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }

            /// <summary>
            /// Tries the key, then each fallback key; null when the text is empty or no key fits. A wrong
            /// key that passes the padding check by chance (about one in 256) almost never yields valid UTF-8, so it
            /// falls through to the next key instead of returning garbage.
            /// </summary>
            public static string? DecryptString(string cipherText, string key, List<string> fallbackKeys = null)
            {
                if (string.IsNullOrEmpty(cipherText)) return null;
                foreach (var candidate in new[] { key }.Concat(fallbackKeys ?? new List<string>()))
                {
                    try
                    {
                        var data = Convert.FromBase64String(cipherText);
                        using var aes = Aes.Create();
                        aes.Key = KeyBytes(candidate);
                        return new UTF8Encoding(false, true).GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
                    }
                    catch (Exception)
                    {
                    }
                }
                return null;
            }

            public static string GenerateKey()
            {
                return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            }
        }

        /// <summary>
        /// Verifies data signed with the license backend's private key. Signed data is
        /// Base64(payload) + "." + Base64(RSA-SHA256 PKCS#1 signature of the payload).
        /// </summary>
        public class CryptoRsa
        {
            private RSA _rsa;

            /// <summary>
            /// Takes a PEM or XML public key. A key that cannot be read leaves the engine without
            /// one, so every signed data is refused.
            /// </summary>
            public void Initialize(string publicKey)
            {
                try
                {
                    var rsa = RSA.Create();
                    if (publicKey.TrimStart().StartsWith("<")) rsa.FromXmlString(publicKey);
                    else rsa.ImportFromPem(publicKey);
                    _rsa = rsa;
                }
                catch (Exception)
                {
                    _rsa = null;
                }
            }

            public string ReadSignedData(string signedData)
            {
                if (_rsa is null) throw new CryptographicException("No public key to verify the signed data");
                var parts = (signedData ?? "").Trim().Split('.');
                if (parts.Length != 2) throw new CryptographicException("Signed data has no signature");
                var payload = Convert.FromBase64String(parts[0]);
                if (!_rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("The signature of the signed data is not valid");
                return Encoding.UTF8.GetString(payload);
            }
        }
    }
}
