/*
 * Starts the built engine as a child dotnet process, with its paths and site variables pointed
 * into a fresh temporary folder. It waits for the start line on standard output, interrupts the
 * process with SIGINT, and then checks the exit code, the logged start steps, the files left in
 * the folder and the license request that CloudStandIn recorded.
 */
using System.Diagnostics;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>
/// J1: the engine's start as a process, as on an App Service against the stand-ins, until Ctrl+C.
/// </summary>
public class EngineStartTests
{
    [Fact]
    public async Task StartRunsEveryStepAndStopsOnCtrlC()
    {
        // A new uniquely named temporary folder per run, so the database, logs and statistics the
        // assertions look for can only come from this run.
        var folder = Directory.CreateTempSubdirectory("engine-start-").FullName;
        // Runs the engine DLL copied next to the test assembly. Output is redirected so the start
        // line can be detected, but standard error is only redirected and never read.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WorkerEngine.dll"))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Every local path the engine writes to is set inside the temporary folder. The log file
        // is expected under "home", at LogFiles/WorkerEngine.log, and the license query is
        // expected to carry WEBSITE_HOSTNAME in upper case.
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["SQLSERVER_STANDIN_DIR"] = Path.Combine(folder, "sql"),
            ["home"] = folder,
            ["LocalDataPath"] = Path.Combine(folder, "data"),
            ["LocalHostPoolStatisticPath"] = Path.Combine(folder, "statistics"),
            ["LocalSpReminderPath"] = Path.Combine(folder, "reminders"),
            ["LocalExchangePath"] = Path.Combine(folder, "exchange"),
            ["WEBSITE_SITE_NAME"] = "hydra-engine",
            ["WEBSITE_RESOURCE_GROUP"] = "rg-hydra",
            ["WEBSITE_OWNER_NAME"] = CloudStandIn.Subscription + "+westeurope",
            ["WEBSITE_HOSTNAME"] = "hydra-engine-start.local",
            ["config:KeyVaultUri"] = CloudStandIn.KeyVaultUri,
        })
            start.Environment[key] = value;

        using var engine = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        var started = new TaskCompletionSource();
        engine.OutputDataReceived += (_, e) =>
        {
            // The handler runs on a thread-pool thread, so appends are locked. At end of stream
            // e.Data is null, and AppendLine then adds only a newline.
            lock (output) output.AppendLine(e.Data);
            // TrySetResult tolerates the marker appearing more than once; the ?. guards the null
            // line sent at end of stream.
            if (e.Data?.Contains("Engine started") == true) started.TrySetResult();
        };
        engine.BeginOutputReadLine();

        // Throws TimeoutException and fails the test if "Engine started" is not seen within three
        // minutes.
        await started.Task.WaitAsync(TimeSpan.FromMinutes(3));
        // Sends SIGINT, the signal Ctrl+C raises, through the external kill command, so this step
        // needs a host that has kill.
        Process.Start("kill", $"-INT {engine.Id}")!.WaitForExit();
        // The process has one minute to shut down; ExitCode is read only after this wait, because
        // it is not available earlier.
        await engine.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));

        var log = output.ToString();
        Assert.Equal(0, engine.ExitCode);
        Assert.Contains("Hydra class created", log);
        Assert.Contains("Can connect to database using managed service credentials", log);
        Assert.Contains("Database migration finish", log);
        Assert.DoesNotContain("Database migration failed", log);
        Assert.Contains("Unable to update the license key", log);
        Assert.Contains("Getting current Crypto-Key", log);
        Assert.Contains("Engine stops", log);
        Assert.True(File.Exists(Path.Combine(folder, "sql", "hydra.db")));
        Assert.True(Directory.Exists(Path.Combine(folder, "statistics")));
        Assert.True(File.Exists(Path.Combine(folder, "LogFiles", "WorkerEngine.log")));
        // "HYDRA-ENGINE-START.LOCAL" is WEBSITE_HOSTNAME from the environment above, upper-cased.
        Assert.Contains(await CloudStandIn.ReceivedAsync("license"), r => r["query"]!.ToString().Contains("id=HYDRA-ENGINE-START.LOCAL"));
    }
}
