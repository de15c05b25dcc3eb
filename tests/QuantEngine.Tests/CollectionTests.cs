/*
 * Runs KIS collection end to end against the hosted app: through the admin Start page, the
 * collection API, the orchestrator resolved straight from DI, and the Operations page's job
 * triggers. Results are read back from the kis_collection_runs and kis_collection_snapshots
 * tables, price_history_daily, and audit or lineage files under the repository root. Each web test
 * signs in its own admin from a distinct IP so login lockout stays per test. One test rewrites the
 * KIS secret environment variable and restores it in finally, which works only because the
 * collection runs its tests one at a time.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using QuantEngine.Application.Interfaces;
using QuantEngine.Application.Services;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using Xunit;

namespace QuantEngine.Tests;

[Collection("app")]
public class CollectionTests
{
    private readonly AppFixture _app;

    public CollectionTests(AppFixture app) => _app = app;

    /// <summary>
    /// Returns null until the run has a row, which the polling waits use as "finished".
    /// </summary>
    private static async Task<string?> RunStatusAsync(string runId)
    {
        await using var conn = AppFixture.Db();
        return await conn.ExecuteScalarAsync<string?>("SELECT status FROM quantengine.kis_collection_runs WHERE run_id = @runId", new { runId });
    }

    private static async Task<Dictionary<string, JsonElement>> SnapshotAsync(string runId, string ticker)
    {
        var payload = await AppFixture.ScalarAsync<string>(
            "SELECT payload_json FROM quantengine.kis_collection_snapshots WHERE run_id = @runId AND ticker = @ticker", new { runId, ticker });
        // payload_json is parsed into a key-to-JsonElement map so tests can check fields and their
        // absence.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload)!;
    }

    private async Task<CollectionRunResult> RunAsync(string runId, params string[] tickers)
    {
        // The orchestrator is resolved inside a fresh scope, so scoped services used by the run
        // live only for this call.
        using var scope = _app.Factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ICollectionOrchestrator>().RunCollectionAsync(runId, "mock", tickers.ToList());
    }

    [Fact]
    public async Task Start_page_enqueues_a_run_that_collects_every_ticker_from_the_stand_in()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.31");
        var page = await client.GetStringAsync("/Admin/Collection/Start");
        // The run id is taken from the page's Detail link; the Start page itself enqueues the run.
        var runId = Regex.Match(page, "Detail\\?runId=([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith("admin-", runId);

        await AppFixture.WaitUntilAsync(async () => await RunStatusAsync(runId) != null, 120);
        Assert.Equal("COMPLETED", await RunStatusAsync(runId));
        // Six snapshots are expected for a run started with no ticker list.
        Assert.Equal(6, await AppFixture.ScalarAsync<long>("SELECT COUNT(*) FROM quantengine.kis_collection_snapshots WHERE run_id = @runId", new { runId }));
        // 10400 is today's close in the fixture CSV: 10000 + 4 × 100.
        Assert.Equal(10400, (await SnapshotAsync(runId, "005930"))["current_price"].GetDouble());
        // trade_date is matched as midnight of the KST day, the date the CSV's last bar carries.
        Assert.Equal(10400m, await AppFixture.ScalarAsync<decimal>(
            "SELECT close FROM quantengine.price_history_daily WHERE ticker = '005930' AND trade_date = @day", new { day = AppFixture.KstToday.ToDateTime(TimeOnly.MinValue) }));

        Assert.True(File.Exists(Path.Combine(AppFixture.RepoRoot, "Temp", "collection_audit", runId + ".jsonl")));
        Assert.Contains(runId, File.ReadAllText(Path.Combine(AppFixture.RepoRoot, "runtime", "lineage_events.jsonl")));
        Assert.Contains("KIS_DOTNET_COLLECTION_V1", File.ReadAllText(Path.Combine(AppFixture.RepoRoot, "Temp", "kis_dotnet_collection_v1.json")));
        Assert.Contains("COMPLETED", await client.GetStringAsync($"/Admin/Collection/Detail?runId={runId}"));
    }

    [Fact]
    public async Task Collection_run_api_enqueues_a_run()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.32");
        var response = await client.PostAsync("/api/collection/run", null);
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var runId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("runId").GetString()!;
        // A second POST must get its own run id, not reuse the first.
        var secondRunId = (await (await client.PostAsync("/api/collection/run", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("runId").GetString()!;
        Assert.NotEqual(runId, secondRunId);

        // Waits for both runs so the second is not still running when later tests start.
        await AppFixture.WaitUntilAsync(async () => await RunStatusAsync(runId) != null && await RunStatusAsync(secondRunId) != null, 120);
        Assert.Equal("COMPLETED", await RunStatusAsync(runId));
    }

    [Fact]
    public async Task Orchestrator_keeps_short_sale_share_and_skips_bars_that_break_ohlc_rules()
    {
        var runId = "bars-" + Guid.NewGuid().ToString("N")[..8];
        var result = await RunAsync(runId, "900001", "900002");

        // Both tickers count as successes, even though 900002's bar breaks the OHLC rules.
        Assert.Equal(("COMPLETED", 2, 0), (result.Status, result.SuccessCount, result.ErrorCount));
        var snapshot = await SnapshotAsync(runId, "900001");
        // The program asks the short-sale window up to the machine's local date; the stand-in knows bars up to the KST date.
        var localToday = DateOnly.FromDateTime(DateTime.Now);
        // The asked day is the earlier of local and KST date; when the machine is a day behind
        // KST, back = 1 and the share is 2.5 + 1 = 3.5.
        var askedDay = localToday < AppFixture.KstToday ? localToday : AppFixture.KstToday;
        Assert.Equal(2.5 + AppFixture.KstToday.DayNumber - askedDay.DayNumber, snapshot["short_turnover_share"].GetDouble());
        Assert.Equal("OK", snapshot["price_status"].GetString());
        using (var scope = _app.Factory.Services.CreateScope())
        {
            var source = await new KisApiPriceSource(scope.ServiceProvider.GetRequiredService<IKisApiClient>()).GetPriceDataAsync("900001", "mock");
            // Reads ssts_vol_rlim straight from KisApiPriceSource and parses it invariantly, to
            // show the snapshot value is that raw field.
            Assert.Equal(snapshot["short_turnover_share"].GetDouble(), double.Parse(source.ShortSaleRaw["ssts_vol_rlim"]!.ToString()!, CultureInfo.InvariantCulture));
        }

        var day = AppFixture.KstToday.ToDateTime(TimeOnly.MinValue);
        Assert.Equal(1L, await AppFixture.ScalarAsync<long>("SELECT COUNT(*) FROM quantengine.price_history_daily WHERE ticker = '900001' AND trade_date = @day", new { day }));
        // The test expects no price_history_daily rows at all for 900002.
        Assert.Equal(0L, await AppFixture.ScalarAsync<long>("SELECT COUNT(*) FROM quantengine.price_history_daily WHERE ticker = '900002'"));
    }

    [Fact]
    public void Normalizer_reads_dot_decimals_in_a_comma_culture_and_takes_naver_prices_only_when_asked()
    {
        var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // With "," as decimal and "." as group separator, parsing "70000.5" by current culture
        // would not give 70000.5.
        commaCulture.NumberFormat.NumberDecimalSeparator = ",";
        commaCulture.NumberFormat.NumberGroupSeparator = ".";
        var normalizer = new PriceDataNormalizer(new SourcePriorityResolver());
        var naver = new PriceSourceResult { Status = "OK", CurrentPrice = 9999 };
        var previous = CultureInfo.CurrentCulture;
        // CurrentCulture is swapped for the test and restored in finally so later code on this
        // thread keeps the old culture.
        CultureInfo.CurrentCulture = commaCulture;
        try
        {
            var row = new Dictionary<string, object?> { ["Ticker"] = "005930", ["close"] = "70000.5" };
            // Without includeNaver the 9999 Naver price is ignored and the row's own close is
            // used.
            Assert.Equal(70000.5, normalizer.NormalizeCollectionRow(row, null, naver).Normalized["current_price"]);
            Assert.Equal(9999.0, normalizer.NormalizeCollectionRow(row, null, naver, includeNaver: true).Normalized["current_price"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public async Task Unknown_ticker_ends_as_price_status_error_not_a_crashed_run()
    {
        var runId = "unknown-" + Guid.NewGuid().ToString("N")[..8];
        // 999999 is not in the fixture CSV, so the StandInServer has no bars for it.
        var result = await RunAsync(runId, "999999");

        Assert.Equal("COMPLETED", result.Status);
        var snapshot = await SnapshotAsync(runId, "999999");
        Assert.Equal("ERROR", snapshot["price_status"].GetString());
        // On error the snapshot omits current_price instead of carrying a zero or null.
        Assert.False(snapshot.ContainsKey("current_price"));
    }

    [Fact]
    public async Task Refused_credentials_give_snapshots_that_carry_the_error()
    {
        var runId = "badkey-" + Guid.NewGuid().ToString("N")[..8];
        // The changed secret applies process-wide, so it is put back in finally before any other
        // test can run.
        Environment.SetEnvironmentVariable("KIS_APP_Secret_TEST", "wrong-secret");
        try
        {
            await RunAsync(runId, "900003");
        }
        finally
        {
            Environment.SetEnvironmentVariable("KIS_APP_Secret_TEST", AppFixture.AppSecret);
        }

        var snapshot = await SnapshotAsync(runId, "900003");
        Assert.Equal("ERROR", snapshot["price_status"].GetString());
        // The snapshot's error text is expected to contain "failed".
        Assert.Contains("failed", snapshot["error"].GetString());
    }

    [Fact]
    public async Task Operations_trigger_runs_each_recurring_job()
    {
        // Taken before triggering, so audit lines from earlier runs don't count.
        var since = DateTimeOffset.UtcNow;
        var client = await _app.SignedInAdminAsync("127.0.0.33");
        foreach (var jobId in new[] { "daily-collection", "hourly-price-update", "weekly-report", "monthly-optimization" })
        {
            var response = await AppFixture.PostFormAsync(client, "/Admin/Operations", new Dictionary<string, string> { ["jobId"] = jobId }, "/Admin/Operations?handler=TriggerJob");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        }

        var auditRoot = Path.Combine(AppFixture.RepoRoot, "Temp", "scheduler_audit");
        // The audits awaited are daily-collection, weekly-report, monthly-optimization and
        // fetch-price; no audit file named hourly-price-update is checked.
        foreach (var jobId in new[] { "daily-collection", "weekly-report", "monthly-optimization", "fetch-price" })
        {
            await AppFixture.WaitUntilAsync(() => Task.FromResult(SucceededSince(Path.Combine(auditRoot, jobId + ".jsonl"), since)), 120);
        }
        // Report files are named by today's UTC date.
        Assert.True(File.Exists(Path.Combine(auditRoot, "reports", $"weekly-report-{DateTime.UtcNow:yyyyMMdd}.json")));
        Assert.True(File.Exists(Path.Combine(auditRoot, "reports", $"monthly-optimization-{DateTime.UtcNow:yyyyMMdd}.json")));
        Assert.Contains("\"ResourceKey\":\"005930\"", File.ReadAllText(Path.Combine(auditRoot, "fetch-price.jsonl")));
        var fetchRunId = await AppFixture.ScalarAsync<string>(
            "SELECT run_id FROM quantengine.kis_collection_snapshots WHERE run_id LIKE 'fetch-005930-%' AND ticker = '005930' LIMIT 1");
        Assert.Contains($"Detail?runId={fetchRunId}", await client.GetStringAsync("/Admin/Collection"));
        Assert.Contains("Succeeded", await client.GetStringAsync("/Admin/Operations"));
    }

    private static bool SucceededSince(string auditFile, DateTimeOffset since) =>
        File.Exists(auditFile) && File.ReadAllLines(auditFile)
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Any(audit => audit.GetProperty("State").GetString() == "SUCCEEDED" && audit.GetProperty("StartedAt").GetDateTimeOffset() >= since.AddSeconds(-1));
}
