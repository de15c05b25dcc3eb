// Library example: computes timing, sell and final decisions for one ticker with FormulaService,
// appends the final decision to engine_history.decision_result_history (shown on /Admin/Decisions)
// and records it with its factor evidence in the learning tables.
using QuantEngine.Application.Services;
using QuantEngine.Infrastructure.Data;
using QuantEngine.Infrastructure.Repositories;

// The double-underscore name is the form that .NET configuration maps to
// ConnectionStrings:DefaultConnection, so the example reads the same setting as the web host and
// otherwise falls back to a local default.
var connectionString = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
    ?? "Host=localhost;Port=5432;Database=quantengine;Username=postgres;Password=postgres";
// One connection factory is shared by the history store and the learning store, so both use the
// same database.
var db = new NpgsqlConnectionFactory(connectionString);
var historyStore = new PostgresqlHistoryStore(db);
var formulas = new FormulaService(historyStore, new DecisionLearningService(new NormalizedLearningStore(db)));
var history = new HistoryIngestionService(historyStore);

const string ticker = "005930";
var ctx = new Dictionary<string, object>
{
    ["entryModeGate"] = "PASS", ["entryMode"] = "PULLBACK", ["leaderTotal"] = 4, ["leaderGate"] = "PASS", ["flowCredit"] = 0.8,
    ["acGate"] = "CLEAR", ["ma20Slope"] = 1, ["disparity"] = 0, ["rsi14"] = 50, ["avgTradeValue5D"] = 100, ["priceStatus"] = "PRICE_OK",
    ["atr20"] = 300, ["close"] = 71000, ["profitPct"] = 4,
};

var timing = formulas.ComputeTimingDecision(ctx);
Console.WriteLine($"Timing: {timing.Action} (entry {timing.EntryScore}, exit {timing.ExitScore})");
// The decisions are chained: timing results are written back into ctx before the sell decision is
// computed, and sell results before the final one, so each step sees the earlier outputs.
ctx["timingAction"] = timing.Action;
ctx["timingScoreEntry"] = timing.EntryScore;
ctx["timingScoreExit"] = timing.ExitScore;

var sell = formulas.ComputeSellDecision(ctx);
Console.WriteLine($"Sell: {sell.Action} ({sell.RatioPct}% at {sell.LimitPrice?.ToString() ?? "-"}, {sell.Validation})");
ctx["sellAction"] = sell.Action;
ctx["sellValidation"] = sell.Validation;

var final = formulas.ComputeFinalDecision(ctx);
Console.WriteLine($"Final: {final.FinalAction} (priority score {final.PriorityScore}, source {final.DecisionSource})");

var appended = await history.AppendDecisionAsync(final, sell, timing, ticker, "example-v1");
Console.WriteLine($"Appended {appended} row(s) to engine_history.decision_result_history");

// A single evidence item is built here and passed as an array because the recording call takes a
// collection.
var evidence = new FactorEvidenceInput(Guid.NewGuid(), "rsi14", "v1", DateTimeOffset.UtcNow, 50m, null, "PASS", "primary",
    "example", "{\"rsi14\":50}", "{\"origin\":\"QuantEngine.Example\"}");
// The key joins the ticker with a UTC timestamp to the second (example-005930- followed by
// yyyyMMddHHmmss), so two runs within the same second produce the same key.
var decisionId = await formulas.ComputeAndRecordFinalDecisionAsync(ctx, $"example-{ticker}-{DateTime.UtcNow:yyyyMMddHHmmss}", ticker, "example-v1", new[] { evidence });
Console.WriteLine($"Recorded decision {decisionId} in engine_history.decision_event");
