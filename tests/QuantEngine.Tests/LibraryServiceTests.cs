/*
 * Exercises the application services against the PostgreSQL database that the web host in
 * AppFixture also uses. The areas covered are formula decisions, decision learning and dataset
 * export, factor computation, the history store, workspace settings, approvals and locks, JSON
 * seed ingestion and the pipeline orchestrator. Each test builds its services directly over an
 * NpgsqlConnectionFactory and then checks the stored rows with raw SQL, so each assertion sees
 * what reached the tables. Keys get random suffixes from NewId because rows persist across tests
 * and runs. The seed test also reads admin pages through a signed-in client to show the web side
 * sees the new run.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using QuantEngine.Application.Services;
using QuantEngine.Core.Domain;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using QuantEngine.Infrastructure.Data;
using QuantEngine.Infrastructure.Repositories;
using Xunit;

namespace QuantEngine.Tests;

/// <summary>
/// Joins the "app" collection so this class shares one AppFixture with the web test classes, and
/// xUnit runs classes of one collection one after another, which the environment variable set in
/// the pipeline test relies on.
/// </summary>
[Collection("app")]
public class LibraryServiceTests
{
    private readonly AppFixture _app;
    /// <summary>
    /// Built from the fixture's connection string, so services here write to the same database the
    /// web host reads.
    /// </summary>
    private readonly IDbConnectionFactory _db = new NpgsqlConnectionFactory(AppFixture.ConnectionString);

    public LibraryServiceTests(AppFixture app) => _app = app;

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID to the prefix; rows are not cleaned up, so
    /// unique keys keep repeated runs from matching old rows.
    /// </summary>
    private static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A fresh service per test, wired to the PostgreSQL history store and a learning service over
    /// the normalized learning store, which the recording test needs to reach the decision and
    /// evidence tables.
    /// </summary>
    private FormulaService NewFormulaService() =>
        new(new PostgresqlHistoryStore(_db), new DecisionLearningService(new NormalizedLearningStore(_db)));

    /// <summary>
    /// Only the GUID, factor id and timestamp vary; it is a record, so a test can copy it with a
    /// with-expression to blank a single field.
    /// </summary>
    private static FactorEvidenceInput Evidence(string factorId) =>
        new(Guid.NewGuid(), factorId, "v1", DateTimeOffset.UtcNow, 1.25m, null, "PASS", "primary", "kis_open_api", "{\"close\":10400}", "{\"origin\":\"test\"}");

    [Fact]
    public void FormulaService_timing_sell_and_final_decisions()
    {
        var formulas = NewFormulaService();
        // With every input the timing rule reads supplied, the expected result is BUY_STAGE1_READY
        // at an entry score of 100.
        var timing = formulas.ComputeTimingDecision(new Dictionary<string, object>
        {
            ["entryModeGate"] = "PASS", ["entryMode"] = "PULLBACK", ["leaderTotal"] = 4, ["leaderGate"] = "PASS", ["flowCredit"] = 0.8,
            ["acGate"] = "CLEAR", ["ma20Slope"] = 1, ["disparity"] = 0, ["rsi14"] = 50, ["avgTradeValue5D"] = 100, ["priceStatus"] = "PRICE_OK", ["atr20"] = 300,
        });
        Assert.Equal(("BUY_STAGE1_READY", 100.0), (timing.Action, timing.EntryScore));
        // A dictionary holding only the gate key lacks the other inputs, so the action falls back
        // to OBSERVE_DATA_MISSING rather than throwing.
        Assert.Equal("OBSERVE_DATA_MISSING", formulas.ComputeTimingDecision(new Dictionary<string, object> { ["entryModeGate"] = "PASS" }).Action);

        // An rwPartial of 4 gives a full exit: ratio 100 percent and a limit of 9950, which is 50
        // below the 10000 close.
        var sell = formulas.ComputeSellDecision(new Dictionary<string, object> { ["close"] = 10000, ["rwPartial"] = 4 });
        Assert.Equal(("EXIT_100", 100.0, (double?)9950), (sell.Action, sell.RatioPct, sell.LimitPrice));

        var final = formulas.ComputeFinalDecision(new Dictionary<string, object>
        {
            ["sellAction"] = "TRIM_50", ["sellValidation"] = "SIGNAL_CONFIRMED", ["timingScoreExit"] = 80, ["rwPartial"] = 2, ["profitPct"] = 10,
        });
        Assert.Equal(("SELL_READY", 10), (final.FinalAction, final.ActionPriority));
        // The priority score is a double, so it is compared to six decimal places.
        Assert.Equal(61.0, final.PriorityScore, 6);
        // Naming a field in missingFields is enough to switch the decision source label, even with
        // no other inputs.
        Assert.Equal("RULE_ENGINE_WITH_MISSING_DATA", formulas.ComputeFinalDecision(new Dictionary<string, object> { ["missingFields"] = "atr20" }).DecisionSource);
    }

    [Fact]
    public void FormulaService_cash_shortfall_and_recovery_plan()
    {
        var formulas = NewFormulaService();
        // Cash of 1,000,000 against a 10,000,000 total is 10 percent; reaching the 15 percent
        // minimum needs 1,500,000, so the minimum shortfall is 500,000, and the target percent is
        // also expected at 15, giving the same target shortfall.
        var shortfall = formulas.ComputeCashShortfallHarness(
            new Dictionary<string, object> { ["settlementCashD2Krw"] = 1_000_000 }, 10_000_000, new Dictionary<string, object> { ["minPct"] = 15 }, 4);
        Assert.Equal((10.0, 15.0, 500_000.0, 500_000.0), (shortfall.CashCurrentPctD2, shortfall.CashTargetPct, shortfall.CashShortfallMinKrw, shortfall.CashShortfallTargetKrw));

        // The first line alone sells 10 at 30,030, that is 300,300, which already covers the
        // 200,000 shortfall, so only one item is needed and the expected total leaves out the
        // second line.
        var plan = formulas.ComputeCashRecoveryOptimizer(new List<Dictionary<string, object>>
        {
            new() { ["Ticker"] = "005930", ["Sell_Qty"] = 10, ["Sell_Limit_Price"] = 30_030, ["Cash_Preserve_Ratio"] = 100 },
            new() { ["Ticker"] = "000660", ["Sell_Qty"] = 5, ["Sell_Limit_Price"] = 180_000 },
        }, 200_000);
        Assert.Equal((1, true, 300_300.0), (plan.ItemsNeeded, plan.ShortfallMet, plan.ExpectedTotalKrw));
        // The first planned sell carries a limit of 30,050 instead of the 30,030 supplied, so the
        // optimizer adjusts the price rather than copying it.
        Assert.Equal(30_050, plan.SellSequence[0].LimitPrice);
    }

    [Fact]
    public async Task FormulaService_records_the_final_decision_with_its_factor_evidence()
    {
        var decisionKey = NewId("decision");
        // Computes the final decision from the timing inputs and writes a decision event with its
        // evidence links in one call, returning the new decision id.
        var decisionId = await NewFormulaService().ComputeAndRecordFinalDecisionAsync(
            new Dictionary<string, object> { ["timingAction"] = "EXIT_REVIEW", ["timingScoreExit"] = 60 }, decisionKey, "005930", "formula-v1", new[] { Evidence("momentum_20d") });

        await using var conn = AppFixture.Db();
        // EXIT_REVIEW with an exit score of 60 is expected to be stored with score 21 and the
        // source version passed in.
        var row = await conn.QuerySingleAsync("SELECT action, score, source_version FROM engine_history.decision_event WHERE decision_id = @decisionId", new { decisionId });
        Assert.Equal(("EXIT_REVIEW", 21m, "formula-v1"), ((string)row.action, (decimal)row.score, (string)row.source_version));
        // The count joins evidence to factor observation to source observation, so a single row
        // shows the whole chain was written for the one evidence item.
        Assert.Equal(1L, await conn.ExecuteScalarAsync<long>(@"SELECT COUNT(*) FROM engine_history.decision_factor_evidence e
            JOIN engine_history.factor_observation f ON f.factor_observation_id = e.factor_observation_id
            JOIN engine_history.source_observation s ON s.observation_id = f.observation_id
            WHERE e.decision_id = @decisionId AND f.factor_id = 'momentum_20d'", new { decisionId }));
        // A whitespace-only decision key is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => NewFormulaService().ComputeAndRecordFinalDecisionAsync(new(), " ", "005930", "v1", Array.Empty<FactorEvidenceInput>()));
    }

    [Fact]
    public async Task DecisionLearning_outcomes_replace_per_horizon_and_export_as_a_dataset()
    {
        var learning = new DecisionLearningService(new NormalizedLearningStore(_db));
        var decisionKey = NewId("learn");
        // Records a decision with one evidence item and returns its id, which the outcome calls
        // attach to.
        var decisionId = await learning.RecordDecisionAsync(decisionKey, DateTimeOffset.UtcNow, "000660", "BUY_STAGE1_READY", "PASS", 70m, "v1", new[] { Evidence("rs_20d") });
        await learning.RecordOutcomeAsync(decisionId, 5, DateTimeOffset.UtcNow, 0.05m, 0.01m, "WIN", "PASS");
        // A second outcome for the same horizon of 5 replaces the first: QuerySingleAsync below
        // throws if two rows exist. Its excess return is 0.02 minus 0.03, or -0.01, with class
        // LOSS.
        await learning.RecordOutcomeAsync(decisionId, 5, DateTimeOffset.UtcNow, 0.02m, 0.03m, "LOSS", "PASS");

        await using (var conn = AppFixture.Db())
        {
            var outcome = await conn.QuerySingleAsync("SELECT outcome_class, excess_return FROM engine_history.outcome_evaluation WHERE decision_id = @decisionId", new { decisionId });
            Assert.Equal(("LOSS", -0.01m), ((string)outcome.outcome_class, (decimal)outcome.excess_return));
        }
        // An empty instrument id fails validation, even though the decision key is reused.
        await Assert.ThrowsAsync<ArgumentException>(() => learning.RecordDecisionAsync(decisionKey, DateTimeOffset.UtcNow, "", "BUY", "PASS", null, "v1", Array.Empty<FactorEvidenceInput>()));
        var blankRoleKey = NewId("learn");
        await Assert.ThrowsAsync<ArgumentException>(() => learning.RecordDecisionAsync(blankRoleKey, DateTimeOffset.UtcNow, "000660", "BUY", "PASS", null, "v1", new[] { Evidence("rs_20d") with { Role = " " } }));
        // The blank role is rejected before anything lasting is stored: no decision_event row
        // exists for the key afterwards.
        Assert.Equal(0L, await AppFixture.ScalarAsync<long>("SELECT COUNT(*) FROM engine_history.decision_event WHERE decision_key = @blankRoleKey", new { blankRoleKey }));

        var path = Path.Combine(Path.GetTempPath(), NewId("dataset") + ".json");
        // Exports up to 10,000 training examples to a JSON file; the status must read PASS and the
        // freshly recorded decision key must be among the examples.
        await new LearningDatasetService(new LearningDatasetReader(_db)).ExportJsonAsync(path, 10_000);
        var report = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal("PASS", report.GetProperty("status").GetString());
        Assert.Contains(report.GetProperty("examples").EnumerateArray(), e => e.GetProperty("decision_key").GetString() == decisionKey);

        var emptyPath = Path.Combine(Path.GetTempPath(), NewId("empty") + ".json");
        // With a reader that returns no examples, the export still writes a file, with status
        // DATA_MISSING.
        await new LearningDatasetService(new EmptyDatasetReader()).ExportJsonAsync(emptyPath);
        Assert.Equal("DATA_MISSING", JsonDocument.Parse(File.ReadAllText(emptyPath)).RootElement.GetProperty("status").GetString());
        // A limit of zero is out of range for the database reader.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new LearningDatasetReader(_db).ReadTrainingExamplesAsync(0));
    }

    /// <summary>
    /// Stub reader that returns an empty list, used to reach the empty-dataset path without the
    /// database.
    /// </summary>
    private sealed class EmptyDatasetReader : ILearningDatasetReader
    {
        public Task<IReadOnlyList<IDictionary<string, object>>> ReadTrainingExamplesAsync(int limit = 1000) =>
            Task.FromResult<IReadOnlyList<IDictionary<string, object>>>(new List<IDictionary<string, object>>());
    }

    [Fact]
    public async Task FactorComputation_appends_seven_factor_outputs()
    {
        var store = new PostgresqlHistoryStore(_db);
        var service = new FactorComputationService(new HistoryIngestionService(store), new RuntimeAuditTrailService());
        // Thirty daily bars from 1 January, with closes running 101 through 130, one higher each
        // day.
        var bars = Enumerable.Range(0, 30)
            .Select(i => new PriceHistoryDailyRecord("005930", new DateOnly(2026, 1, 1).AddDays(i), 100 + i, 102 + i, 99 + i, 101 + i, 1000, "test"))
            .ToList();
        var outputs = service.Compute("005930", bars, bars, "factor-test");
        // Twenty-bar momentum: the last close 130 against 110 twenty bars earlier is a rise of 20,
        // and 100 × 20 / 110 ≈ 18.18 percent.
        Assert.Equal(100.0 * 20 / 110, outputs.Momentum20D, 6);

        var sourceVersion = NewId("factors");
        // Writes one history row per factor, tagged with the source version and with the
        // instrument in its provenance JSON; afterwards an audit file named after the instrument
        // must exist under Temp/factor_audit.
        await service.AppendFactorOutputsAsync("005930", sourceVersion, outputs);
        Assert.Equal(7L, await AppFixture.ScalarAsync<long>("SELECT COUNT(DISTINCT factor_id) FROM engine_history.factor_output_history WHERE source_version = @sourceVersion AND provenance->>'instrument_id' = '005930'", new { sourceVersion }));
        Assert.True(File.Exists(Path.Combine(AppFixture.RepoRoot, "Temp", "factor_audit", "005930.jsonl")));
        // A whitespace instrument id is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => service.AppendFactorOutputsAsync(" ", sourceVersion, outputs));
    }

    [Fact]
    public async Task HistoryStore_appends_snapshots_and_records_executions()
    {
        var store = new PostgresqlHistoryStore(_db);
        var sourceId = NewId("raw");
        // Appends one row to market_raw_history by column name, with the provenance dictionary
        // stored as JSON.
        await store.AppendAsync("market_raw_history", new Dictionary<string, object>
        {
            ["source_id"] = sourceId, ["observed_at"] = DateTimeOffset.UtcNow, ["instrument_id"] = "005930", ["field_name"] = "close", ["field_value"] = "10400",
            ["provenance"] = new Dictionary<string, object?> { ["source"] = "test" },
        });
        var rows = await new PostgresqlHistorySnapshotReader(store).ReadAsync("market_raw_history", 2_000);
        var row = rows.Single(r => (string?)r["source_id"] == sourceId);
        // The read-back provenance text has a space after the colon, so this check depends on that
        // JSON formatting.
        Assert.Contains("\"source\": \"test\"", row["provenance"]!.ToString());
        // Table names outside the store's known set throw for both append and snapshot.
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync("unknown_history", new Dictionary<string, object>()));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SnapshotAsync("unknown_history"));

        var runId = NewId("waterfall");
        var first = await store.RecordWaterfallExecutionAsync(runId, "005930", 1, "STAGE_1", "TRIM_50", 10, 10400m, 12.5m, null, "PLANNED", "test");
        var second = await store.RecordWaterfallExecutionAsync(runId, "000660", 2, "STAGE_1", "TRIM_50", 5, null, null, null, "PLANNED", "test");
        // The second execution row must get a larger id than the first.
        Assert.True(second > first);
        // Records a blocked sell in the shadow ledger and returns its row id, which is then used
        // to read back the stored blocked reason.
        var shadowId = await store.RecordShadowLedgerAsync(runId, "005930", "SELL_PRICE_SANITY", "INVALID_TICK", 10405m, 10, null, 9800m);
        Assert.Equal("INVALID_TICK", await AppFixture.ScalarAsync<string>("SELECT blocked_reason FROM quantengine.shadow_ledger_history WHERE id = @shadowId", new { shadowId }));
    }

    [Fact]
    public async Task WorkspaceService_settings_snapshots_and_history()
    {
        var workspace = new WorkspaceService(new WorkspaceRepository(_db), new PostgresqlHistoryStore(_db));
        var key = NewId("setting");
        await workspace.UpsertSettingAsync(new Setting { Ordinal = 1, Key = key, ValueJson = "1000", UpdatedAt = "t1" });
        // Upserting the same key again updates the one setting, so the later value and note win.
        await workspace.UpsertSettingAsync(new Setting { Ordinal = 1, Key = key, ValueJson = "2000", Note = "raised", UpdatedAt = "t2" });
        // The space-padded key still finds the setting, so lookups trim the key.
        var setting = await workspace.GetSettingByKeyAsync(" " + key + " ");
        Assert.Equal(("2000", "raised"), (setting!.ValueJson, setting.Note));
        Assert.True(await workspace.DeleteSettingAsync(key));
        Assert.Null(await workspace.GetSettingByKeyAsync(key));
        // A blank key throws instead of returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => workspace.GetSettingByKeyAsync(" "));

        // Clears first, so only the two rows inserted here are read back, in insert order.
        await workspace.ClearAccountSnapshotsAsync();
        await workspace.InsertAccountSnapshotsAsync(new[]
        {
            new AccountSnapshot { Ordinal = 1, RowJson = "{}", Account = "A1", Ticker = "005930", ParseStatus = "OK" },
            new AccountSnapshot { Ordinal = 2, RowJson = "{}", Account = "A1", Ticker = "000660", ParseStatus = "OK" },
        });
        Assert.Equal(new[] { "005930", "000660" }, (await workspace.GetAccountSnapshotsAsync()).Select(s => s.Ticker));
        await workspace.ClearAccountSnapshotsAsync();
        Assert.Empty(await workspace.GetAccountSnapshotsAsync());

        var gapId = NewId("gap");
        // AppendHistoryAsync returns the number of rows written, 1 here.
        Assert.Equal(1, await workspace.AppendHistoryAsync("market_vs_engine_gap_history", new Dictionary<string, object?> { ["gap_id"] = gapId, ["gap_pct"] = 1.5 }));
        Assert.Contains(await workspace.ReadHistorySnapshotAsync("market_vs_engine_gap_history", 0), r => (string?)r["gap_id"] == gapId);
    }

    [Fact]
    public async Task ApprovalService_approvals_and_exclusive_locks()
    {
        var approvals = new ApprovalService(new WorkspaceRepository(_db));
        var target = NewId("target");
        await approvals.UpsertApprovalAsync(new WorkspaceApproval { Domain = "sell_plan", TargetRef = target, Status = "PENDING", UpdatedAt = "t1" });
        // Keyed by domain and target: this second upsert turns PENDING into APPROVED with an
        // approver.
        await approvals.UpsertApprovalAsync(new WorkspaceApproval { Domain = "sell_plan", TargetRef = target, Status = "APPROVED", ApprovedBy = "ops", UpdatedAt = "t2" });
        Assert.Equal(("APPROVED", "ops"), ((await approvals.GetApprovalAsync("sell_plan", target))!.Status, (await approvals.GetApprovalAsync("sell_plan", target))!.ApprovedBy));

        var held = new WorkspaceLock { Domain = "rebalance", TargetRef = target, LockedBy = "worker-1", LockedAt = "t1" };
        Assert.True(await approvals.AcquireLockAsync(held));
        // The first holder of a domain and target lock wins; a second worker gets false, and the
        // holder stays worker-1 until release.
        Assert.False(await approvals.AcquireLockAsync(new WorkspaceLock { Domain = "rebalance", TargetRef = target, LockedBy = "worker-2", LockedAt = "t2" }));
        Assert.Equal("worker-1", (await approvals.GetLockAsync("rebalance", target))!.LockedBy);
        Assert.True(await approvals.ReleaseLockAsync("rebalance", target));
        Assert.Null(await approvals.GetLockAsync("rebalance", target));
        // An empty domain throws.
        await Assert.ThrowsAsync<ArgumentException>(() => approvals.GetLockAsync("", target));
    }

    [Fact]
    public async Task JsonSeedIngestion_creates_a_run_that_the_collection_pages_show()
    {
        var path = Path.Combine(Path.GetTempPath(), NewId("GatherTradingData") + ".json");
        // Two data_feed rows and one core_satellite row, with 880002 in both sections; the run is
        // expected to finish with two successes.
        File.WriteAllText(path, """
            {"data": {"data_feed": [{"Ticker": "880001", "Name": "Alpha"}, {"Ticker": "880002"}],
                      "core_satellite": [{"Ticker": "880002", "Name": "Beta", "Sector": "Chips"}]}}
            """);
        var runId = NewId("seed");
        var result = await new JsonSeedIngestionService(new GatherTradingDataParser(), new CollectionRepository(_db), NullLogger<JsonSeedIngestionService>.Instance).IngestAsync(path, runId);
        Assert.Equal(("COMPLETED", 2), (result.Status, result.SuccessCount));

        var client = await _app.SignedInAdminAsync("127.0.0.41");
        // HTML-decoded before matching; both the ticker cell and the Sector value from
        // core_satellite must appear.
        var snapshots = System.Net.WebUtility.HtmlDecode(await client.GetStringAsync($"/Admin/Collection/Snapshots?runId={runId}"));
        Assert.Contains("<td>880001</td>", snapshots);
        Assert.Contains("Chips", snapshots);
        Assert.Contains("COMPLETED", await client.GetStringAsync($"/Admin/Collection/Detail?runId={runId}"));

        // A status-only update keeps the finish time and totals.
        await new CollectionRepository(_db).UpdateRunStatusAsync(runId, "REVIEWED");
        Assert.Equal("REVIEWED 2 0 true", await AppFixture.ScalarAsync<string>(
            "SELECT status || ' ' || total_snapshots || ' ' || total_errors || ' ' || (finished_at IS NOT NULL) FROM quantengine.kis_collection_runs WHERE run_id = @runId", new { runId }));
    }

    [Fact]
    public async Task PipelineOrchestrator_writes_its_report_under_QE_TEMP_ROOT()
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), NewId("pipeline"));
        // The orchestrator takes its report folder from QE_TEMP_ROOT; the finally block clears it
        // so the variable does not leak into later tests in the same process.
        Environment.SetEnvironmentVariable("QE_TEMP_ROOT", tempRoot);
        try
        {
            var result = await new PipelineOrchestrator().RunPipelineAsync();
            // Seven steps, all successful, give the PASS gate, and the JSON report lists
            // scores_calculation as the first step.
            Assert.Equal(("PASS", 7), (result.Gate, result.Steps.Count));
            Assert.All(result.Steps, step => Assert.True(step.Success));
            var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(tempRoot, "dotnet_pipeline_e2e_v1.json"))).RootElement;
            Assert.Equal("scores_calculation", report.GetProperty("steps")[0].GetProperty("stepName").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("QE_TEMP_ROOT", null);
        }
    }
}
