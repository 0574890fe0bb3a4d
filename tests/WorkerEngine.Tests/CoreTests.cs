/*
 * Checks without a host: the file logger puts caller name, scene and correlation on each line,
 * fills placeholders and rotates its file. Further checks cover the enum fallback and deep clone
 * of host pool models, the AES and RSA helpers, and the resource id and cloud helpers of Tools.Az.
 * Each logger test writes into a fresh temporary folder, so files left by other tests cannot
 * affect its reads.
 */
using System.Security.Cryptography;
using System.Text;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>
/// Jobs that need no host (J2 console and file lines, J27 models) and the rules later jobs rest on.
/// </summary>
public class CoreTests
{
    [Fact]
    public void LogLineCarriesCallerSceneAndCorrelationToFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // LogToLogAnalytics false keeps the line local, so only the file is checked.
        var config = new ProConsoleLoggerConfiguration { FilePath = folder, FileName = "engine.log", LogToLogAnalytics = false };
        var logger = new ProConsoleLoggerProvider(config).CreateLogger("test");
        var scene = new Scene { Id = Guid.NewGuid() };
        // Built from another Correlation, so it has a ParentId as well as an Id.
        var correlation = new Correlation(new Correlation());

        // The scene and correlation go in as arguments of a template whose braces are no valid
        // placeholder. The line must keep the braces, add Scene and both correlation ids, and
        // carry the calling method's name.
        logger.LogInformation("Host pool {not a placeholder} checked", scene, correlation);

        var text = File.ReadAllText(Path.Combine(folder, "engine.log"));
        Assert.Contains(nameof(LogLineCarriesCallerSceneAndCorrelationToFile), text);
        Assert.Contains("Host pool {not a placeholder} checked", text);
        Assert.Contains($"Scene:{scene.Id}", text);
        Assert.Contains($"CorrelationParentId:{correlation.ParentId} CorrelationId:{correlation.Id}", text);
    }

    [Fact]
    public void CorrelationIdGivenAsTextIsLogged()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var config = new ProConsoleLoggerConfiguration { FilePath = folder, FileName = "engine.log" };
        var logger = new ProConsoleLoggerProvider(config).CreateLogger("test");

        // The text argument fills the CorrelationId placeholder as it is.
        logger.LogInformation("Job {CorrelationId} started", "job-7");

        Assert.Contains("Job job-7 started", File.ReadAllText(Path.Combine(folder, "engine.log")));
    }

    [Fact]
    public void LogFileIsRotatedPastItsSize()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // MaxFileSize 10 is smaller than one logged line, so before the second write the file is
        // moved to engine.log.old and a new engine.log is started.
        var config = new ProConsoleLoggerConfiguration { FilePath = folder, FileName = "engine.log", LogToLogAnalytics = false, MaxFileSize = 10 };
        var logger = new ProConsoleLoggerProvider(config).CreateLogger("test");

        logger.LogInformation("first line");
        logger.LogInformation("second line");

        Assert.Contains("first line", File.ReadAllText(Path.Combine(folder, "engine.log.old")));
        Assert.DoesNotContain("first line", File.ReadAllText(Path.Combine(folder, "engine.log")));
    }

    [Fact]
    public void UnknownEnumStringFallsBackAndCloneIsDeep()
    {
        // SomethingNew is no known hostPoolType and falls back to Pooled instead of failing.
        var hostPool = JsonConvert.DeserializeObject<V2.HostPool>("{\"name\":\"pool\",\"properties\":{\"hostPoolType\":\"SomethingNew\",\"maxSessionLimit\":5}}");
        Assert.Equal(V2.HostPoolType.Pooled, hostPool.Properties.HostPoolType);

        // Changing the clone's MaxSessionLimit leaves the original at 5, so the nested properties
        // are copied, not shared.
        var copy = hostPool.Clone();
        copy.Properties.MaxSessionLimit = 9;
        Assert.Equal(5, hostPool.Properties.MaxSessionLimit);
        Assert.Equal(V2.HostPoolType.Pooled, copy.Properties.HostPoolType);
    }

    [Fact]
    public void AesRoundTripsAndFallsBackToOlderKeys()
    {
        var oldKey = Tools.CryptoAes.GenerateKey();
        var newKey = Tools.CryptoAes.GenerateKey();
        var cipher = Tools.CryptoAes.EncryptString("secret value", oldKey);

        Assert.NotEqual("secret value", cipher);
        Assert.Equal("secret value", Tools.CryptoAes.DecryptString(cipher, oldKey));
        // The third argument lists older keys that are tried when the given key fails.
        Assert.Equal("secret value", Tools.CryptoAes.DecryptString(cipher, newKey, new List<string> { oldKey }));
        // A wrong key without fallback, or null input, gives null rather than an exception.
        Assert.Null(Tools.CryptoAes.DecryptString(cipher, newKey));
        Assert.Null(Tools.CryptoAes.DecryptString(null, newKey));
    }

    [Fact]
    public void RsaRefusesABadSignatureAndAMissingKey()
    {
        using var signer = RSA.Create(2048);
        var rsa = new Tools.CryptoRsa();
        rsa.Initialize(signer.ExportSubjectPublicKeyInfoPem());
        var payload = Encoding.UTF8.GetBytes("{\"Id\":\"HOST\"}");
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Signed text is the base64 payload, a dot, then the base64 SHA-256 PKCS#1 signature.
        var signed = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);

        Assert.Equal("{\"Id\":\"HOST\"}", rsa.ReadSignedData(signed));
        var tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Id\":\"OTHER\"}")) + "." + Convert.ToBase64String(signature);
        // The same signature over a different payload must throw CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => rsa.ReadSignedData(tampered));

        var noKey = new Tools.CryptoRsa();
        // Initialized from Config.LicensePublicKey instead of the signer's key, the same signed
        // text is refused.
        noKey.Initialize(Config.LicensePublicKey);
        Assert.ThrowsAny<CryptographicException>(() => noKey.ReadSignedData(signed));
    }

    [Fact]
    public void ResourceIdPartsAndClouds()
    {
        var id = "/subscriptions/sub-1/resourceGroups/rg-1/providers/Microsoft.Web/sites/engine";
        // Example: split on slashes, the id gives empty, subscriptions, sub-1, resourceGroups,
        // rg-1, providers, Microsoft.Web, sites, engine. Parts up to 4 rebuild the group id, and
        // part 8 is engine.
        Assert.Equal("/subscriptions/sub-1/resourceGroups/rg-1", Tools.Az.GetPartsOfId(id, 4));
        Assert.Equal("engine", Tools.Az.GetPartOfId(id, 8));
        Assert.Equal("sub-1", Tools.Az.GetSubscriptionFromId(id));
        Assert.Equal("rg-1", Tools.Az.GetResourceGroupFromId(id));
        // A null id gives an empty string, not an exception.
        Assert.Equal("", Tools.Az.GetPartsOfId(null, 4));
        Assert.Equal("https://management.azure.com/", Tools.Az.GetAzureEnvironmentFromName("Global").ResourceManagerEndpoint);
        Assert.Equal(AzureEnvironment.AzureChinaCloud, Tools.Az.GetAzureEnvironmentFromName("AzureChinaCloud"));
    }
}
