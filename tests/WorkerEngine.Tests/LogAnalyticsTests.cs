/*
 * Checks both of the engine's paths into Log Analytics against CloudStandIn. For the classic path,
 * signed Data Collector posts carry logged lines and finished actions into tables named with a _CL
 * suffix. For the modern path, LogAnalyticsEngineModern reaches a data collection rule and
 * workspace through ARM, declares streams, flows and tables from sample classes, and uploads rows
 * to an ingestion endpoint. Every outcome is read back from CloudStandIn's recorded requests,
 * polled by WaitForAsync, since uploads may be sent later than the call that queues them.
 */
using Azure.Identity;
using Azure.ResourceManager.OperationalInsights.Models;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkerEngine.Tests;

/// <summary>
/// Log Analytics: the classic Data Collector post (engine log upload, finished actions) and the
/// modern engine (rule, endpoint, workspace tables, ingestion) against the Azure stand-in.
/// </summary>
public class LogAnalyticsTests
{
    /// <summary>
    /// Seeded workspace that the engine's start uses as its default Log Analytics target.
    /// </summary>
    private const string WorkspaceId = "5f0c2b6e-3a41-4d7b-9c55-0a1e2f3b4c5d"; // seeded workspace rg-hydra/hydra-engine
    /// <summary>
    /// Must equal the shared key seeded for the workspaces, because the posts are signed with it.
    /// </summary>
    private const string WorkspaceKey = "V+VXM3U1RK7Zq41diU38sYlqWpYIR60NL2L1vBtwAhLjfFElQYRqs6au1Dx7tqy4dBBzBUAA5bpXUSueUhNGDw==";
    /// <summary>
    /// Ingestion endpoint of the seeded collection endpoint; the rows uploaded to it are recorded
    /// as "ingestion".
    /// </summary>
    private const string IngestHost = "https://hydra-dce-a1b2.westeurope-1.ingest.monitor.azure.com";
    /// <summary>
    /// One suffix per test run, so resource groups and log types from earlier runs in
    /// CloudStandIn's retained state do not match.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];
    private static readonly string Rg = $"/subscriptions/{CloudStandIn.Subscription}/resourceGroups/rg-la-tests-{Run}";
    private static readonly string Ws = Rg + "/providers/Microsoft.OperationalInsights/workspaces/la-tests";
    private static readonly string Dce = Rg + "/providers/Microsoft.Insights/dataCollectionEndpoints/la-tests-dce";
    private static readonly string Dcr = Rg + "/providers/Microsoft.Insights/dataCollectionRules/la-tests-dcr";
    /// <summary>
    /// Workspace customer id seeded into the workspace properties for this run.
    /// </summary>
    private static readonly string CustomerId = Guid.NewGuid().ToString();

    /// <summary>
    /// Sample for table declarations: one property per column type, including a list and a nested
    /// class.
    /// </summary>
    public class Sample
    {
        public string Message { get; set; }
        public int Count { get; set; }
        public long Bytes { get; set; }
        public double Ratio { get; set; }
        public bool Ok { get; set; }
        public DateTime TimeGenerated { get; set; }
        public Guid Ref { get; set; }
        /// <summary>
        /// The list is declared as a dynamic column in the current naming.
        /// </summary>
        public List<string> Tags { get; set; }
        public SampleInner Inner { get; set; }
    }

    public class SampleInner
    {
        public string Note { get; set; }
    }

    /// <summary>
    /// Sample with a Uri, which has no parameterless constructor, an array, and a getter-only
    /// property.
    /// </summary>
    public class Listed
    {
        public Uri Link { get; set; }
        public string[] Hosts { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Getter-only, and still declared as a column (Kind_s).
        /// </summary>
        public string Kind { get; } = "listed";
    }

    /// <summary>
    /// Polls the recorded requests of one kind every 500 ms until one matches or the deadline
    /// passes. It returns null on timeout, and it checks at least once even with zero seconds.
    /// </summary>
    private static async Task<JObject> WaitForAsync(string kind, Func<JObject, bool> match, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(500))
        {
            var hit = (await CloudStandIn.ReceivedAsync(kind)).OfType<JObject>().FirstOrDefault(match);
            if (hit != null || DateTime.UtcNow > until) return hit;
        }
    }

    /// <summary>
    /// False when the record has no rows array, so records of other shapes are skipped.
    /// </summary>
    private static bool HasRow(JObject record, string field, string value) =>
        record["rows"] is JArray rows && rows.OfType<JObject>().Any(r => (string)r[field] == value);

    /// <summary>Runs the engine's start of Log Analytics with the seeded workspace as its default, as the start does, and restores the tests' engine afterwards.</summary>
    private static async Task WithEngineLogAnalyticsAsync(Func<Task> body)
    {
        // Switches CloudStandIn to the App Service environment before the engine starts its Log
        // Analytics setup.
        CloudStandIn.UseAppServiceEnvironment();
        await TestEngine.StartAsync();
        // Kept so the finally block can put back the engine the other tests use.
        var before = LogAnalyticsData.Engine;
        try
        {
            // Re-initializes the Hydra class with the seeded workspace as default id and key; the
            // same call with TestEngine.Configuration undoes this below.
            Hydra.HydraClassInit(TestEngine.Logger, TestEngine.Mapper, TestEngine.BuildConfiguration(new Dictionary<string, string>
            {
                ["Hydra-LogAnalyticsDefaultId"] = WorkspaceId,
                ["Hydra-LogAnalyticsDefaultKey"] = WorkspaceKey,
            }));
            // The same start step as the engine: the database connection, then Log Analytics,
            // which must leave LogAnalyticsData.Engine set.
            await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
            Assert.NotNull(LogAnalyticsData.Engine);
            await body();
        }
        finally
        {
            LogAnalyticsData.Engine = before;
            Hydra.HydraClassInit(TestEngine.Logger, TestEngine.Mapper, TestEngine.Configuration);
        }
    }

    [Fact]
    public async Task LoggedLinesReachTheDataCollectorExceptNoDbLogOnes()
    {
        await WithEngineLogAnalyticsAsync(async () =>
        {
            // A console logger writing files to the tests' folder with Log Analytics upload
            // switched on.
            var logger = new ProConsoleLoggerProvider(new ProConsoleLoggerConfiguration { FilePath = TestEngine.Folder, LogToLogAnalytics = true }).CreateLogger("la-tests");
            var (sent, kept) = ("uploaded " + Guid.NewGuid(), "local only " + Guid.NewGuid());
            var correlation = new Correlation();
            // A line whose template starts with {noDBLog} is written locally only and never
            // uploaded.
            logger.LogWarning("{noDBLog}" + kept, "");
            // The Correlation argument has no placeholder, yet its Id must appear as the row's
            // CorrelationId.
            logger.LogInformation(sent, correlation);

            // Records matched by the unique message, not by order, because other lines may be
            // uploaded in the same batch.
            var record = await WaitForAsync("datacollector", r => HasRow(r, "Message", sent));
            Assert.NotNull(record);
            Assert.Equal(WorkspaceId, (string)record["workspaceId"]);
            Assert.Equal("Hydra_Logs_CL", (string)record["logType"]);
            Assert.Equal("DateTimeUtc", (string)record["timeGeneratedField"]);
            var row = record["rows"].OfType<JObject>().First(r => (string)r["Message"] == sent);
            Assert.Equal(correlation.Id, (Guid)row["CorrelationId"]);
            // CallerMethod names the test method that logged the line.
            Assert.Equal(nameof(LoggedLinesReachTheDataCollectorExceptNoDbLogOnes), (string)row["CallerMethod"]);
            Assert.Equal("Information", (string)row["LogLevel"]);
            // Logged before the other line, so it would have gone in the same batch or an earlier one.
            Assert.DoesNotContain((await CloudStandIn.ReceivedAsync("datacollector")).OfType<JObject>(), r => r["rows"].ToString().Contains(kept));
        });
    }

    [Fact]
    public async Task FinishedActionIsReportedAndWaitingOneIsNot()
    {
        await WithEngineLogAnalyticsAsync(async () =>
        {
            // A completed action with a finish time and a result; only this kind of action is
            // expected in Hydra_Actions_CL.
            var done = new HydraShared.Entities.Action { CreatedFrom = "la-tests", ResourceName = "vm-la-1", State = ActionState.Completed, FinishedUtc = DateTime.UtcNow, Result = "ok" };
            var waiting = new HydraShared.Entities.Action { CreatedFrom = "la-tests", ResourceName = "vm-la-2", State = ActionState.Waiting };
            Assert.True(await Repository.ActionSetOrUpdateAsync(done));
            Assert.True(await Repository.ActionsSetOrUpdateAsync(new List<HydraShared.Entities.Action> { waiting }));

            // Matched by the action's Id, which is set by the time the save returns.
            var record = await WaitForAsync("datacollector", r => HasRow(r, "Id", done.Id.ToString()));
            Assert.NotNull(record);
            Assert.Equal("Hydra_Actions_CL", (string)record["logType"]);
            // The first row of the matched batch is taken as the finished action.
            var row = (JObject)record["rows"][0];
            Assert.Equal("Completed", (string)row["State"]);
            Assert.Equal("vm-la-1", (string)row["ResourceName"]);
            // Two seconds without any row for the waiting action: only finished ones are reported.
            Assert.Null(await WaitForAsync("datacollector", r => HasRow(r, "Id", waiting.Id.ToString()), 2));
        });
    }

    [Fact]
    public async Task ClassicPostIsSignedWithTheWorkspaceKeyAndRefusedWithAWrongOne()
    {
        var (good, bad) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        // With a prefix the log type becomes prefix + name with '-' turned into '_' + "_CL":
        // "LaTests" and "Classic-Post" give "LaTests_Classic_Post_CL". The é checks that non-ASCII
        // text survives the signed body.
        await new LogAnalyticsEngineModern("LaTests", WorkspaceId, WorkspaceKey).PostDataAsync("Classic-Post", $"[{{\"Marker\":\"{good}\",\"Text\":\"é\"}}]");
        // Without a prefix the log type is "Denied" + Run + "_CL". A key other than the
        // workspace's makes the post go to the denied log.
        await new LogAnalyticsEngineModern(WorkspaceId, Convert.ToBase64String(new byte[64])).PostDataAsync("Denied" + Run, $"{{\"Marker\":\"{bad}\"}}");
        await new LogAnalyticsEngineModern(WorkspaceId, null).PostDataAsync("Denied" + Run, $"{{\"Marker\":\"{bad}\"}}"); // no key: nothing is sent

        // The post signed with the workspace key is accepted within five seconds.
        var record = await WaitForAsync("datacollector", r => HasRow(r, "Marker", good), 5);
        Assert.Equal("LaTests_Classic_Post_CL", (string)record["logType"]);
        Assert.Equal("é", (string)record["rows"][0]["Text"]);
        // The post with the wrong key is rejected, and its Log-Type header is recorded in the
        // denied log.
        Assert.NotNull(await WaitForAsync("datacollector-denied", r => (string)r["headers"]?["Log-Type"] == $"Denied{Run}_CL", 5));
        // Exactly one denied post under this log type, so the engine without a key sent nothing.
        Assert.Single(await CloudStandIn.ReceivedAsync("datacollector-denied"), r => (string)r["headers"]?["Log-Type"] == $"Denied{Run}_CL");
        // No row from the rejected posts reaches the accepted log.
        Assert.Null(await WaitForAsync("datacollector", r => HasRow(r, "Marker", bad), 1));
    }

    /// <summary>
    /// Seeds a fresh resource group with a workspace, a classic table Legacy_CL, a collection
    /// endpoint and a rule that already has a Windows event flow; the assertions check that the
    /// engine keeps these while adding its own.
    /// </summary>
    private static async Task SeedModernAsync() => await CloudStandIn.SeedAsync(new
    {
        resources = new object[]
        {
            new { id = Rg, location = "westeurope" },
            new { id = Ws, location = "westeurope", properties = new { customerId = CustomerId }, sharedKeys = new { primarySharedKey = WorkspaceKey, secondarySharedKey = WorkspaceKey } },
            new { id = Ws + "/tables/Legacy_CL", properties = new { schema = new { name = "Legacy_CL", tableType = "CustomLog", tableSubType = "Classic", columns = new[] { new { name = "Message_s", type = "string" } } } } },
            new { id = Dce, location = "westeurope", properties = new { logsIngestion = new { endpoint = IngestHost } } },
            new
            {
                id = Dcr, location = "westeurope",
                properties = new
                {
                    dataCollectionEndpointId = Dce,
                    destinations = new { logAnalytics = new[] { new { name = "la-tests-ws", workspaceResourceId = Ws } } },
                    dataFlows = new[] { new { streams = new[] { "Microsoft-Event" }, destinations = new[] { "la-tests-ws" }, outputStream = "Microsoft-Event" } },
                    dataSources = new { windowsEventLogs = new[] { new { name = "ev", streams = new[] { "Microsoft-Event" }, xPathQueries = new[] { "System!*" } } } },
                },
            },
        },
    });

    /// <summary>
    /// Engine for a rule (default: the seeded one) and the seeded workspace, optionally with an
    /// endpoint resource, signed in through the managed identity.
    /// </summary>
    private static LogAnalyticsEngineModern NewEngine(string dcr = null, string dce = null) => new(dcr ?? Dcr, Ws, dce, new ManagedIdentityCredential());

    /// <summary>The seeded rule and workspace, reached by a new engine.</summary>
    private static async Task<LogAnalyticsEngineModern> ReadyEngineAsync()
    {
        // The managed identity sign-in works only in the App Service environment.
        CloudStandIn.UseAppServiceEnvironment();
        await SeedModernAsync();
        var engine = NewEngine(dce: Dce);
        // Later calls need the rule and workspace read here; a false result means one of them
        // could not be reached.
        Assert.True(await engine.InitializeEngineResourceAccess());
        return engine;
    }

    /// <summary>The rule (default: the seeded one) as last written to the stand-in.</summary>
    private static async Task<JObject> StoredRuleAsync(string rule = null) =>
        (JObject)(await CloudStandIn.ReceivedAsync("arm-write")).Last(r => string.Equals((string)r["resourcePath"], rule ?? Dcr, StringComparison.OrdinalIgnoreCase))["body"]["properties"];

    /// <summary>
    /// Column declarations of one stream in the rule as last written; this throws if the stream was
    /// not declared.
    /// </summary>
    private static async Task<JToken> DeclaredColumnsAsync(string stream, string rule = null) => (await StoredRuleAsync(rule))["streamDeclarations"][stream]["columns"];

    [Fact]
    public async Task TableStreamAndFlowAreCreatedAndRowsUploaded()
    {
        var engine = await ReadyEngineAsync();
        Assert.True(engine.IsDcrAvailable() && engine.IsLaAvailable());
        // Neither the table nor the stream exists before the first create.
        Assert.False(await engine.LogAnalyticsTableExist("Sample"));
        Assert.False(await engine.DcrStreamExist("Sample"));

        // Creates the workspace table, the stream and the flow from the public properties of
        // Sample.
        Assert.True(await engine.CreateOrUpdateTableAsync("Sample", "Sample rows [v3]", new Sample()));
        Assert.True(await engine.LogAnalyticsTableExist("Sample"));
        Assert.True(await engine.DcrStreamExist("Sample"));
        // Version 3 is taken from "[v3]" in the table's description.
        Assert.Equal(3, await engine.LogAnalyticsTableVersionFromDescription("Sample"));
        Assert.Equal(OperationalInsightsTableSubType.DataCollectionRuleBased, await engine.GetTableTypeAsync("Sample"));

        // The rule as stored: the new stream with typed columns, a flow to the workspace, and what it had before.
        var fresh = NewEngine(dce: Dce);
        Assert.True(await fresh.InitializeEngineResourceAccess());
        // The stream is found by the table name with the _CL suffix too.
        Assert.True(await fresh.DcrStreamExist("Sample_CL"));
        // A second run with a fresh engine finds the destination and stream again and leaves one of each.
        Assert.True(await fresh.CreateOrUpdateTableAsync("Sample", "Sample rows [v3]", new Sample(), forceUpdateOfLogAnalyticsSchema: true));
        var rule = await StoredRuleAsync();
        Assert.Single(rule["destinations"]["logAnalytics"]);
        // The existing Microsoft-Event flow stays first and the new flow follows it, once.
        Assert.Equal(new[] { "Microsoft-Event", "Custom-Sample_CL" }, rule["dataFlows"].Select(f => (string)f["outputStream"]));
        // The Guid travels as a string column and the flow's transform turns it back into a guid
        // with toguid.
        Assert.Equal("source|extend Ref=toguid(Ref)", (string)rule["dataFlows"][1]["transformKql"]);
        // Type per Sample property in order: Message string, Count int, Bytes long, Ratio real, Ok
        // boolean, TimeGenerated datetime, Ref string, Tags dynamic, Inner dynamic.
        Assert.Equal("string,int,long,real,boolean,datetime,string,dynamic,dynamic", string.Join(",", rule["streamDeclarations"]["Custom-Sample_CL"]["columns"].Select(c => (string)c["type"])));
        Assert.NotNull(rule["dataSources"]?["windowsEventLogs"]);

        // Bytes is 1L << 40 = 1099511627776, beyond the int range, so the long column is
        // exercised.
        var row = new Sample { Message = "hello " + Run, Count = 2, Bytes = 1L << 40, Ratio = 0.5, Ok = true, TimeGenerated = DateTime.UtcNow, Ref = Guid.NewGuid(), Tags = new() { "a" } };
        Assert.True(await engine.UploadDataAsync("Sample", row));
        var got = await WaitForAsync("ingestion", r => HasRow(r, "Message", row.Message), 5);
        Assert.Equal("Custom-Sample_CL", (string)got["stream"]);
        // The upload goes to the seeded rule, compared case-insensitively because ARM ids may
        // differ in case.
        Assert.Equal(Dcr, (string)got["rule"], ignoreCase: true);
        Assert.Equal(row.Ref, (Guid)got["rows"][0]["Ref"]);
        // A table that was never declared in the rule cannot be uploaded to.
        Assert.False(await engine.UploadDataAsync("Undeclared", row));
    }

    [Fact]
    public async Task ClassicTableMustBeMigratedBeforeTheRuleCanWriteToIt()
    {
        CloudStandIn.UseAppServiceEnvironment();
        await SeedModernAsync();
        var engine = NewEngine();
        Assert.True(await engine.InitializeEngineResourceAccess());
        // The seeded Legacy_CL table is still of the classic sub-type.
        Assert.Equal(OperationalInsightsTableSubType.Classic, await engine.GetTableTypeAsync("Legacy"));
        // A rule cannot write into a classic table, so the create fails until the table is
        // migrated.
        Assert.False(await engine.CreateOrUpdateTableAsync("Legacy", "Legacy", new Sample()));
        // Migrating a table that does not exist fails.
        Assert.False(await engine.MigrateTableAsync("Missing"));

        // After migration the table reports the rule-based sub-type.
        Assert.True(await engine.MigrateTableAsync("Legacy"));
        Assert.Equal(OperationalInsightsTableSubType.DataCollectionRuleBased, await engine.GetTableTypeAsync("Legacy"));
        Assert.True(await engine.MigrateTableAsync("Legacy")); // no longer classic: nothing to do
        var fresh = NewEngine();
        Assert.True(await fresh.InitializeEngineResourceAccess());
        // The table can also be declared from an assembly-qualified type name instead of a sample
        // object; a fresh engine is used so nothing from the failed attempt is reused.
        Assert.True(await fresh.CreateOrUpdateTableAsync("Legacy", "Legacy", typeof(Sample).AssemblyQualifiedName));
    }

    [Fact]
    public async Task RuleKindAndNewRules()
    {
        CloudStandIn.UseAppServiceEnvironment();
        await SeedModernAsync();
        var engine = NewEngine();
        // The seeded rule has no kind, which is reported as an empty string.
        Assert.Equal("", await engine.GetDrcResourceKind());
        // With no argument the kind is set on the engine's own rule, as the read of Dcr on the
        // next line shows.
        Assert.True(await engine.SetDrcResourceKindToDirect());
        Assert.Equal("Direct", await engine.GetDrcResourceKind(Dcr));
        // A rule that does not exist gives null, unlike the empty string for a rule without a
        // kind.
        Assert.Null(await engine.GetDrcResourceKind(Rg + "/providers/Microsoft.Insights/dataCollectionRules/none"));

        // A direct rule carries its own ingestion endpoint: the engine uploads without an endpoint resource.
        var direct = Rg + "/providers/Microsoft.Insights/dataCollectionRules/la-tests-direct";
        // Creates a direct rule pointing at the workspace in the given location.
        Assert.True(await engine.CreateNewDataCollectionRuleAsync(direct, Ws, "westeurope"));
        // Creating an existing rule again fails unless overwriting is asked for.
        Assert.False(await engine.CreateNewDataCollectionRuleAsync(direct, Ws, "westeurope"));
        Assert.True(await engine.CreateNewDataCollectionRuleAsync(direct, Ws, "westeurope", overwriteExisting: true));
        Assert.Equal("Direct", await engine.GetDrcResourceKind(direct));
        // Built from the direct rule alone, with no endpoint resource.
        var viaRule = NewEngine(direct);
        Assert.True(await viaRule.InitializeEngineResourceAccess());
        // The old naming: the flattened keys of an uploaded row are the columns declared from the sample.
        Assert.True(await viaRule.CreateOrUpdateTableAsync("Direct", "Direct rows", new Sample(), useOldNamingSchema: true));
        // The columns the old naming declared, compared below with what an upload actually sends.
        var declared = await DeclaredColumnsAsync("Custom-Direct_CL", direct);
        Assert.True(await viaRule.UploadDataAsync("Direct", new Sample { Message = "direct " + Run, Tags = new() { "x" }, Inner = new() { Note = "n" } }, useOldNamingSchema: true));
        var got = await WaitForAsync("ingestion", r => HasRow(r, "Message_s", "direct " + Run), 5);
        // Under the old naming, the keys of the uploaded row equal the declared column names
        // exactly, with suffixes such as _s and _g.
        Assert.Equal(declared.Select(c => (string)c["name"]).Order(), ((JObject)got["rows"][0]).Properties().Select(p => p.Name).Order());
        // The Guid is declared as the string column Ref_g.
        Assert.Contains(declared, c => (string)c["name"] == "Ref_g" && (string)c["type"] == "string");
        // The empty sample's nested class is flattened into its members' columns.
        Assert.Contains(declared, c => (string)c["name"] == "Inner_Note_s" && (string)c["type"] == "string");

        // Initializing against a rule that does not exist fails.
        Assert.False(await NewEngine(Rg + "/providers/Microsoft.Insights/dataCollectionRules/none").InitializeEngineResourceAccess());
    }

    [Fact]
    public async Task OldNamingTakesAnArrayAsOneColumnInTheTableAndTheRow()
    {
        var engine = await ReadyEngineAsync();
        // Old naming: the array property becomes one column, not one column per element.
        Assert.True(await engine.CreateOrUpdateTableAsync("Listed", "Listed rows", new Listed(), useOldNamingSchema: true));
        var declared = await DeclaredColumnsAsync("Custom-Listed_CL");

        Assert.True(await engine.UploadDataAsync("Listed", new Listed { Message = "listed " + Run, Hosts = new[] { "h1", "h2" } }, useOldNamingSchema: true));
        var row = (JObject)(await WaitForAsync("ingestion", r => HasRow(r, "Message_s", "listed " + Run), 5))["rows"][0];
        // Both hosts arrive as one JSON array in the single column Hosts_s.
        Assert.Equal(new[] { "h1", "h2" }, row["Hosts_s"].Select(h => (string)h));
        Assert.Equal(declared.Select(c => (string)c["name"]).Order(), row.Properties().Select(p => p.Name).Order());
    }

    [Fact]
    public async Task TableFromATypeNameWithAGetterOnlyAnArrayAndAClassWithoutParameterlessConstructor()
    {
        var engine = await ReadyEngineAsync();
        // Declared from the type name alone, so no instance of Listed is needed.
        Assert.True(await engine.CreateOrUpdateTableAsync("Typed", "Typed rows", typeof(Listed).AssemblyQualifiedName, useOldNamingSchema: true));
        // The getter-only Kind becomes Kind_s, the array Hosts_s, and the Uri property Link keeps
        // its bare name without a suffix.
        Assert.Equal(new[] { "Hosts_s", "Kind_s", "Link", "Message_s" }, (await DeclaredColumnsAsync("Custom-Typed_CL")).Select(c => (string)c["name"]).Order());
    }
}
