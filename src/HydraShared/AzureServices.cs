using System.Security.Cryptography;
using System.Text;

namespace HydraShared
{
    public static class AzureServices
    {
        /// <summary>
        /// A stable hash (SHA-256, hex) of the lower-cased text, the same in every process.
        /// </summary>
        public static string GetHash(this string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((text ?? "").ToLowerInvariant())));
        }
    }
}
