/*
 * Brings up the engine's static classes for the tests. Each test that needs them calls StartAsync.
 * Under a semaphore, the first call sets the SQL folder variable, points Config's local paths at
 * subfolders of Folder and creates them, builds configuration, logger and mapper, and then
 * initializes Hydra, AuthenticationEngine, HydraLicense and Repository in that order. Later calls
 * return at once.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WorkerEngine.Tests;

/// <summary>
/// Starts the engine's classes once per test run as the start does, on the SQL Server stand-in
/// (a fresh folder) and with local folders of its own.
/// </summary>
public static class TestEngine
{
    /// <summary>
    /// A SemaphoreSlim rather than a lock statement, because StartAsync awaits while holding it and
    /// await is not allowed inside a lock.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static bool _started;

    /// <summary>
    /// Created when the class is first used, as a new temp folder with a unique name.
    /// </summary>
    public static readonly string Folder = Directory.CreateTempSubdirectory("engine-tests-").FullName;
    public static ILogger Logger { get; private set; }
    public static Mapper Mapper { get; private set; }
    public static IConfiguration Configuration { get; private set; }

    /// <summary>
    /// Managed identity points at the stand-in on loopback before any credential is made, so no
    /// test lets a credential probe the link-local metadata address.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointManagedIdentityAtLoopback()
    {
        // Both the IDENTITY_* and the MSI_* pairs are set, so whichever pair a managed identity
        // credential reads points at loopback.
        Environment.SetEnvironmentVariable("IDENTITY_ENDPOINT", "http://127.0.0.1:42356/msi/token");
        Environment.SetEnvironmentVariable("IDENTITY_HEADER", "hydra-standin-identity-header");
        Environment.SetEnvironmentVariable("MSI_ENDPOINT", "http://127.0.0.1:42356/msi/token");
        Environment.SetEnvironmentVariable("MSI_SECRET", "hydra-standin-identity-header");
    }

    public static IConfiguration BuildConfiguration(IDictionary<string, string> settings = null)
    {
        var values = new Dictionary<string, string>
        {
            ["AzureAd:TenantId"] = "00000000-0000-0000-0000-00000000000a",
            ["Hydra-DbConnectionString"] = "Data Source=tcp:sql.local,1433;Initial Catalog=HydraTest;User Id=hydra;Password=Hydra-Test-1;",
            ["HostPoolStatisticDataLocal"] = "1",
        };
        // Caller settings override the defaults key by key; with null only the defaults are used.
        foreach (var setting in settings ?? new Dictionary<string, string>()) values[setting.Key] = setting.Value;
        return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    public static async Task StartAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // _started is set only after every step succeeds, so a start that throws is tried
            // again by the next caller.
            if (_started) return;
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(Folder, "sql"));
            Config.LocalDataPath = Path.Combine(Folder, "data");
            Config.LocalHostPoolStatisticPath = Path.Combine(Folder, "statistics");
            Config.LocalSpReminderPath = Path.Combine(Folder, "reminders");
            Config.LocalExchangePath = Path.Combine(Folder, "exchange");
            foreach (var path in new[] { Config.LocalDataPath, Config.LocalHostPoolStatisticPath, Config.LocalSpReminderPath, Config.LocalExchangePath })
                Directory.CreateDirectory(path);

            Configuration = BuildConfiguration();
            Logger = new ProConsoleLoggerProvider(new ProConsoleLoggerConfiguration { FilePath = Folder, LogToLogAnalytics = false }).CreateLogger("tests");
            // Maps Scene to AuthenticationEngine.AuthenticationScene and back; the same Mapper
            // goes to both Hydra and AuthenticationEngine.
            Mapper = new Mapper(new MapperConfiguration(cfg => cfg.CreateMap<Scene, AuthenticationEngine.AuthenticationScene>().ReverseMap()));
            Hydra.HydraClassInit(Logger, Mapper, Configuration);
            AuthenticationEngine.Initialize(Logger, Mapper, Configuration);
            HydraLicense.Initialize(Logger);
            await Repository.InitializeAsync(Logger, Configuration);
            _started = true;
        }
        finally
        {
            // Released in finally so a failed start does not leave later callers waiting forever.
            _lock.Release();
        }
    }
}
