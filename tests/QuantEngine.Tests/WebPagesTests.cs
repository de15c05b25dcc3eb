/*
 * Drives the admin web pages over HTTP from the shared fixture. The areas covered are sign-in and
 * sign-out, per-address lockout, the collection, monitoring, decision and operations pages, user
 * management and the generic database browser. Data is seeded through the app's own repositories
 * in a DI scope or through raw SQL, then read back from page HTML by string and regex matching.
 * Each sign-in uses its own loopback address because failed attempts are counted per address, so
 * one test's failures cannot lock another's.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using QuantEngine.Application.Services;
using QuantEngine.Core.Domain;
using QuantEngine.Core.Interfaces;
using Xunit;

namespace QuantEngine.Tests;

[Collection("app")]
public class WebPagesTests
{
    private readonly AppFixture _app;

    public WebPagesTests(AppFixture app) => _app = app;

    [Fact]
    public async Task Sign_in_opens_the_dashboard_and_sign_out_closes_it()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.11");

        var dashboard = await client.GetStringAsync("/Admin/Dashboard");
        Assert.Contains("Connected", dashboard);

        var logout = await client.GetAsync("/Account/Logout");
        // Sign-out redirects to the login page, and the dashboard then redirects the anonymous
        // request there with an absolute URL.
        Assert.Equal("/Account/Login", logout.Headers.Location!.OriginalString);
        var afterLogout = await client.GetAsync("/Admin/Dashboard");
        Assert.Equal(HttpStatusCode.Redirect, afterLogout.StatusCode);
        Assert.StartsWith("http://localhost/Account/Login", afterLogout.Headers.Location!.ToString());
    }

    [Fact]
    public async Task Wrong_password_is_refused_and_five_failures_lock_the_ip()
    {
        // A fresh Viewer account created through the API, so the lockout touches no other test's
        // user.
        var username = "lock_" + Guid.NewGuid().ToString("N")[..8];
        using var api = await _app.SignedInAdminAsync("127.0.0.12");
        (await api.PostAsJsonAsync("/api/users", new { username, password = "Right1234", role = "Viewer" })).EnsureSuccessStatusCode();

        var client = _app.Browser("127.0.0.12");
        var refused = await AppFixture.SignInAsync(client, username, "wrong");
        // A wrong password re-renders the login page with 200 and the invalid-credentials message
        // instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("아이디 또는 비밀번호가 올바르지 않습니다.", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));

        // Attempts two to five bring this address to five failures.
        for (var attempt = 2; attempt <= 5; attempt++)
        {
            await AppFixture.SignInAsync(client, username, "wrong");
        }
        // After five failures even the right password is refused, with the try-again-in-15-minutes
        // message.
        var locked = await AppFixture.SignInAsync(client, username, "Right1234");
        Assert.Equal(HttpStatusCode.OK, locked.StatusCode);
        Assert.Contains("15분 후에 다시 시도해 주세요", WebUtility.HtmlDecode(await locked.Content.ReadAsStringAsync()));

        // The same account signs in from another address, which shows the lock is keyed by
        // address, not by account.
        var otherIp = await AppFixture.SignInAsync(_app.Browser("127.0.0.13"), username, "Right1234");
        Assert.Equal(HttpStatusCode.Redirect, otherIp.StatusCode);
    }

    [Fact]
    public async Task Collection_monitoring_and_decision_pages_show_stored_data()
    {
        var runId = "pages-" + Guid.NewGuid().ToString("N")[..8];
        var now = DateTime.UtcNow.ToString("O");
        var client = await _app.SignedInAdminAsync("127.0.0.14");
        // Failed-run count taken before seeding, so the later check can show the seeded error did
        // not add a failed run.
        var failedBefore = FailedRuns24h(await client.GetStringAsync("/Admin/Monitoring"));
        long decisionRowId;
        using (var scope = _app.Factory.Services.CreateScope())
        {
            var writer = scope.ServiceProvider.GetRequiredService<ICollectionWriteRepository>();
            // The main run plus a companion with zero totals, both RUNNING, so the dashboard's
            // recent-run count must reach at least two.
            await writer.SaveRunAsync(new CollectionRunRecord(runId, "RUNNING", now, null, 1, 1, now));
            await writer.SaveRunAsync(new CollectionRunRecord(runId + "-starting", "RUNNING", now, null, 0, 0, now));
            await writer.SaveSnapshotAsync(new CollectionSnapshotRecord(runId, "data_feed", "777001", "kis_open_api", "{\"current_price\":4321}", now, now));
            // An error row on a run that stays RUNNING; the monitoring failed count must not
            // change because of it.
            await writer.SaveErrorAsync(new CollectionErrorRecord(runId, "kis_collector", "HttpRequestException", "stand-in unreachable " + runId, "777001", now));
            await writer.SavePriceHistoryDailyAsync(new PriceHistoryDailyRecord("777001", new DateOnly(2026, 1, 5), 10, 12, 9, 11, 500, "test"));

            var history = new HistoryIngestionService(scope.ServiceProvider.GetRequiredService<IPostgresqlHistoryStore>());
            // The run id doubles as the instrument id, giving a unique key to find this decision
            // row's id.
            await history.AppendDecisionAsync(new FinalDecisionResult { FinalAction = "BUY_STAGE1_READY", PriorityScore = 42, DecisionSource = "RULE_ENGINE" }, instrumentId: runId);
            decisionRowId = await AppFixture.ScalarAsync<long>("SELECT id FROM engine_history.decision_result_history WHERE instrument_id = @runId", new { runId });
        }
        // One run older than a hundred others.
        await using (var conn = AppFixture.Db())
        {
            // generate_series(0, 100) inserts 101 runs; g = 0 gets the year-2000 start and the
            // rest 2001, so run -old-0 is older than every other, yet its detail page must still
            // load by id.
            await conn.ExecuteAsync(@"INSERT INTO quantengine.kis_collection_runs (run_id, status, started_at, finished_at, total_snapshots, total_errors, updated_at)
                SELECT @runId || '-old-' || g, 'COMPLETED', CASE WHEN g = 0 THEN '2000-01-01T00:00:00' ELSE '2001-01-01T00:00:00' END, NULL, 1, 0, '2001-01-01T00:00:00'
                FROM generate_series(0, 100) g", new { runId });
        }

        var index = await client.GetStringAsync("/Admin/Collection");
        Assert.Contains($"Detail?runId={runId}", index);
        Assert.Contains("<td>777001</td><td>1</td>", index);
        Assert.Contains("RUNNING", await client.GetStringAsync($"/Admin/Collection/Detail?runId={runId}"));
        Assert.Contains($"<td>{runId}-old-0</td>", await client.GetStringAsync($"/Admin/Collection/Detail?runId={runId}-old-0"));
        Assert.True(int.Parse(Regex.Match(await client.GetStringAsync("/Admin/Dashboard"), "Recent runs</th><td>(\\d+)<").Groups[1].Value) >= 2);
        Assert.Contains("4321", await client.GetStringAsync($"/Admin/Collection/Snapshots?runId={runId}"));
        Assert.Contains("stand-in unreachable " + runId, await client.GetStringAsync($"/Admin/Collection/Errors?runId={runId}"));

        var monitoring = await client.GetStringAsync("/Admin/Monitoring");
        // Slices the HTML between the Ongoing runs and Recent errors headings so the run id is
        // matched only in the ongoing section; if either heading is missing, IndexOf returns -1
        // and the range throws.
        var ongoing = monitoring[monitoring.IndexOf("Ongoing runs")..monitoring.IndexOf("Recent errors")];
        Assert.Contains(runId, ongoing);
        Assert.Equal(failedBefore, FailedRuns24h(monitoring));

        // The decision list links to the row id, and the detail page shows the action and the
        // decision_source key.
        Assert.Contains($"Detail?id={decisionRowId}", await client.GetStringAsync("/Admin/Decisions"));
        var detail = await client.GetStringAsync($"/Admin/Decisions/Detail?id={decisionRowId}");
        Assert.Contains("BUY_STAGE1_READY", detail);
        Assert.Contains("decision_source", detail);

        var operations = await client.GetStringAsync("/Admin/Operations");
        // Each scheduled job name must appear as its own table cell.
        foreach (var job in new[] { "daily-collection", "hourly-price-update", "weekly-report", "monthly-optimization" })
        {
            Assert.Contains($"<td>{job}</td>", operations);
        }
    }

    [Fact]
    public async Task User_pages_create_edit_and_deactivate()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.15");
        var username = "page_" + Guid.NewGuid().ToString("N")[..8];

        var created = await AppFixture.PostFormAsync(client, "/Admin/Users/Create", new Dictionary<string, string>
        {
            ["Input.Username"] = username, ["Input.Password"] = "Created123", ["Input.Role"] = "Operator", ["Input.IsActive"] = "true",
        });
        // Create redirects back to the list, and the new account can then sign in from a fresh
        // address.
        Assert.Equal("/Admin/Users", created.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await AppFixture.SignInAsync(_app.Browser("127.0.0.16"), username, "Created123")).StatusCode);
        // The same name with surrounding spaces is refused as an existing username, so names are
        // trimmed before the duplicate check.
        var padded = await AppFixture.PostFormAsync(client, "/Admin/Users/Create", new Dictionary<string, string>
        {
            ["Input.Username"] = $" {username} ", ["Input.Password"] = "Replaced123", ["Input.Role"] = "Admin",
        });
        Assert.Contains("이미 존재하는 사용자명입니다.", WebUtility.HtmlDecode(await padded.Content.ReadAsStringAsync()));

        // A five-character password fails the eight-character minimum and the form is shown again
        // with that message.
        var tooShort = await AppFixture.PostFormAsync(client, "/Admin/Users/Create", new Dictionary<string, string>
        {
            ["Input.Username"] = username + "x", ["Input.Password"] = "short",
        });
        Assert.Contains("비밀번호는 최소 8자 이상이어야 합니다.", WebUtility.HtmlDecode(await tooShort.Content.ReadAsStringAsync()));

        // Edit takes the username from the query string; only role and active flag are posted
        // here.
        var edited = await AppFixture.PostFormAsync(client, $"/Admin/Users/Edit?username={username}", new Dictionary<string, string>
        {
            ["Input.Role"] = "Viewer", ["Input.IsActive"] = "true",
        });
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        Assert.Equal("Viewer", await AppFixture.ScalarAsync<string>("SELECT role FROM quantengine.workspace_account WHERE username = @username", new { username }));

        // The Delete handler sets is_active to false instead of removing the row, and signing in
        // afterwards re-renders the login page with 200.
        var deactivated = await AppFixture.PostFormAsync(client, "/Admin/Users", new Dictionary<string, string> { ["username"] = username }, "/Admin/Users?handler=Delete");
        Assert.Equal(HttpStatusCode.Redirect, deactivated.StatusCode);
        Assert.Equal("false", await AppFixture.ScalarAsync<string>("SELECT is_active FROM quantengine.workspace_account WHERE username = @username", new { username }));
        Assert.Equal(HttpStatusCode.OK, (await AppFixture.SignInAsync(_app.Browser("127.0.0.17"), username, "Created123")).StatusCode);
    }

    [Fact]
    public async Task Database_browser_views_adds_and_edits_rows()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.18");
        const string table = "quantengine.workspace_session";
        var hash = "hash-" + Guid.NewGuid().ToString("N")[..8];

        Assert.Contains($"?tableName={table}", await client.GetStringAsync("/Admin/Database"));
        var row = new Dictionary<string, string>
        {
            ["tableName"] = table, ["session_token_hash"] = hash, ["username"] = "dbuser", ["role"] = "Admin",
            ["created_at"] = "2026-12-01T00:00:00Z", ["expires_at"] = "2026-12-02T00:00:00Z", ["revoked_at"] = "",
        };
        // AddRow redirects on success; the next view must carry the success message, name the
        // primary key and show the new hash.
        var added = await AppFixture.PostFormAsync(client, $"/Admin/Database?tableName={table}", row, $"/Admin/Database?handler=AddRow");
        Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);

        var view = await client.GetStringAsync($"/Admin/Database?tableName={table}");
        Assert.Contains("새 데이터 행이 성공적으로 추가되었습니다.", WebUtility.HtmlDecode(view));
        Assert.Contains("Primary key: session_token_hash", view);
        Assert.Contains(hash, view);

        // Drops tableName and adds it back in the edit form together with pkColumn and pkValue,
        // which tell SaveRow which row to update.
        row.Remove("tableName");
        row["role"] = "Viewer";
        var edit = new Dictionary<string, string>(row) { ["tableName"] = table, ["pkColumn"] = "session_token_hash", ["pkValue"] = hash };
        var saved = await AppFixture.PostFormAsync(client, $"/Admin/Database?tableName={table}", edit, $"/Admin/Database?handler=SaveRow");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.Equal("Viewer", await AppFixture.ScalarAsync<string>("SELECT role FROM quantengine.workspace_session WHERE session_token_hash = @hash", new { hash }));

        // A bigint key, timestamptz and jsonb columns, and a NULL column shown as "null" and posted back unchanged.
        const string typedTable = "engine_history.market_raw_history";
        // Inserts a row with only source_id set, so field_value starts as NULL.
        var id = (await AppFixture.ScalarAsync<long>($"INSERT INTO {typedTable} (source_id) VALUES ('db-source') RETURNING id")).ToString();
        var typed = new Dictionary<string, string>
        {
            ["tableName"] = typedTable, ["pkColumn"] = "id", ["pkValue"] = id, ["id"] = id, ["source_id"] = "db-source-2",
            ["observed_at"] = "2026-12-01T09:00:00Z", ["field_value"] = "null", ["provenance"] = "{\"edited\": true}",
        };
        // Posting the literal text null for field_value leaves the column NULL, as the final check
        // shows, while source_id changes.
        await AppFixture.PostFormAsync(client, $"/Admin/Database?tableName={typedTable}", typed, "/Admin/Database?handler=SaveRow");
        Assert.Contains("행 데이터가 성공적으로 수정되었습니다.", WebUtility.HtmlDecode(await client.GetStringAsync($"/Admin/Database?tableName={typedTable}")));
        Assert.Equal("db-source-2 true", await AppFixture.ScalarAsync<string>($"SELECT source_id || ' ' || (field_value IS NULL) FROM {typedTable} WHERE id = {id}"));
    }

    /// <summary>
    /// Reads the first "failed: N" count on the page; if that text is missing, the group is empty
    /// and int.Parse throws a FormatException.
    /// </summary>
    private static int FailedRuns24h(string monitoringPage) =>
        int.Parse(Regex.Match(monitoringPage, "failed: (\\d+)").Groups[1].Value);
}
