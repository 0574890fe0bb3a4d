/*
 * Loads configuration from appsettings.json, environment variables and command-line arguments,
 * with later sources overriding earlier ones, and copies six settings into the static Config
 * class. Each setting keeps its current value when its key is missing or empty. One cancellation
 * source is shared through Config.DefaultCancelationtoken and is cancelled by Ctrl+C or by process
 * exit. The class initializers receive the logger, mapper and configuration before the startup
 * calls run one after another. An exception in startup or in the wait makes Main return 1;
 * otherwise it returns 0.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WorkerEngine;

/// <summary>
/// The engine's start: settings, logger, mapper, the engine's classes, the database and Log
/// Analytics, the license and the scenes; then it runs until Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();

        Config.LocalDataPath = Setting(config, "LocalDataPath", Config.LocalDataPath);
        Config.LocalHostPoolStatisticPath = Setting(config, "LocalHostPoolStatisticPath", Config.LocalHostPoolStatisticPath);
        Config.LocalSpReminderPath = Setting(config, "LocalSpReminderPath", Config.LocalSpReminderPath);
        Config.LocalExchangePath = Setting(config, "LocalExchangePath", Config.LocalExchangePath);
        Config.LicenseBackendUrl = Setting(config, "LicenseBackendUrl", Config.LicenseBackendUrl);
        Config.LicensePublicKey = Setting(config, "LicensePublicKey", Config.LicensePublicKey);

        var stop = new CancellationTokenSource();
        Config.DefaultCancelationtoken = stop.Token;
        // Setting e.Cancel to true stops the runtime from ending the process on Ctrl+C, so the
        // finally block and the return code still run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

        using var loggerFactory = LoggerFactory.Create(builder => builder
            .AddProvider(new ProConsoleLoggerProvider(new ProConsoleLoggerConfiguration())));
        var logger = loggerFactory.CreateLogger("WorkerEngine");

        var mapper = new Mapper(new MapperConfiguration(cfg =>
            cfg.CreateMap<Scene, AuthenticationEngine.AuthenticationScene>().ReverseMap()));

        try
        {
            logger.LogInformation("Engine starts");
            Hydra.HydraClassInit(logger, mapper, config);
            AuthenticationEngine.Initialize(logger, mapper, config);
            HydraLicense.Initialize(logger);
            await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
            await HydraLicense.UpdateLicenseAsync();
            await Hydra.IsUsVersion();
            await AuthenticationEngine.SetAllCryptoKeys();
            await AuthenticationEngine.SceneLoadAsync();
            logger.LogInformation("Engine started; press Ctrl+C to stop");

            // ContinueWith absorbs the cancellation that ends the delay, so a normal stop reaches
            // return 0 instead of the catch.
            await Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { });
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Engine stopped on an error");
            return 1;
        }
        finally
        {
            Hydra.AppIsTerminating = true;
            logger.LogInformation("Engine stops");
        }
        return 0;
    }

    /// <summary>
    /// An empty value counts as missing, so passing LicenseBackendUrl= on the command line keeps
    /// the built-in value.
    /// </summary>
    private static string Setting(IConfiguration config, string key, string current) =>
        string.IsNullOrEmpty(config[key]) ? current : config[key];
}
