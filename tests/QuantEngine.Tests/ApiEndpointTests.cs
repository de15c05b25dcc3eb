/*
 * Integration tests that drive the web app over HTTP through the shared "app" fixture, using
 * browser clients that are anonymous or signed in as admin, each bound to its own 127.0.0.x
 * address. Each test creates its own data with random names and tickers, because the PostgreSQL
 * database is shared and keeps rows between runs. Results are checked through the API and also by
 * querying tables directly with AppFixture.ScalarAsync. Anonymous calls to cookie-protected
 * endpoints are expected to answer with a redirect, except user creation, which answers 401.
 * BuildXlsx assembles a spreadsheet in memory for the upload test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using QuantEngine.Core.Interfaces;
using Xunit;

namespace QuantEngine.Tests;

[Collection("app")]
public class ApiEndpointTests
{
    private readonly AppFixture _app;

    public ApiEndpointTests(AppFixture app) => _app = app;

    /// <summary>
    /// Example: NewName("auth") gives "auth_" followed by the first eight hex digits of a fresh
    /// GUID, such as "auth_3f2a9c1d". This keeps repeated runs from colliding on unique usernames
    /// or factor ids.
    /// </summary>
    private static string NewName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Auth_login_answers_200_for_a_valid_account_and_401_otherwise()
    {
        // An admin client creates a fresh Operator account first, so the JSON login below runs
        // against an account whose password the test knows.
        using var api = await _app.SignedInAdminAsync("127.0.0.21");
        var username = NewName("auth");
        (await api.PostAsJsonAsync("/api/users", new { username, password = "Valid1234", role = "Operator" })).EnsureSuccessStatusCode();

        var ok = await api.PostAsJsonAsync("/api/auth/login", new { username, password = "Valid1234" });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var body = await ok.Content.ReadFromJsonAsync<JsonElement>();
        // Comparing a tuple checks the role and the success flag in a single assertion.
        Assert.Equal(("Operator", true), (body.GetProperty("role").GetString(), body.GetProperty("success").GetBoolean()));

        var wrong = await api.PostAsJsonAsync("/api/auth/login", new { username, password = "nope" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // Only a fragment of the server's Korean message is matched, so small wording changes
        // elsewhere in it do not break the test.
        Assert.Contains("올바르지 않거나", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

        (await api.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/users") { Content = JsonContent.Create(new { username }) })).EnsureSuccessStatusCode();
        // After the DELETE the correct password is refused with 401. DELETE marks the account
        // inactive, as the next test shows, and an inactive account fails authentication like a
        // wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.PostAsJsonAsync("/api/auth/login", new { username, password = "Valid1234" })).StatusCode);
    }

    [Fact]
    public async Task User_api_creates_updates_deactivates_and_resets_passwords()
    {
        using var api = await _app.SignedInAdminAsync("127.0.0.22");
        var username = NewName("api");
        // Reads the stored hash straight from the table, bypassing the API, to see what form was
        // actually written.
        Task<string> StoredHash() => AppFixture.ScalarAsync<string>("SELECT password_hash FROM quantengine.workspace_account WHERE username = @username", new { username });

        Assert.Equal(HttpStatusCode.OK, (await api.PostAsJsonAsync("/api/users", new { username, password = "First1234", role = "Viewer" })).StatusCode);
        // The "$2" prefix shows the create endpoint stored a BCrypt hash, the form AuthService
        // checks first.
        Assert.StartsWith("$2", await StoredHash());
        // Creating the same username a second time must be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsJsonAsync("/api/users", new { username, password = "First1234", role = "Viewer" })).StatusCode);
        // This request breaks several rules at once: a short username, a one-character password
        // and an unknown role. Only the role message is asserted, so the role error must appear in
        // the body even when other fields are also invalid.
        var invalid = await api.PostAsJsonAsync("/api/users", new { username = "ab", password = "x", role = "Root" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Contains("올바르지 않은 역할 권한입니다.", await invalid.Content.ReadAsStringAsync());
        Assert.Contains(username, await api.GetStringAsync("/api/users"));
        Assert.Equal(HttpStatusCode.Redirect, (await AppFixture.SignInAsync(_app.Browser("127.0.0.23"), username, "First1234")).StatusCode);

        // One PUT changes both the password and the role. Signing in with the new password
        // confirms the change, and the hash prefix check confirms it was hashed again as BCrypt.
        var updated = await api.PutAsJsonAsync("/api/users", new { username, password = "Second1234", role = "Admin", isActive = true });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await AppFixture.SignInAsync(_app.Browser("127.0.0.23"), username, "Second1234")).StatusCode);
        Assert.StartsWith("$2", await StoredHash());
        // A PUT for a username that does not exist gives 404. The password is omitted here, so the
        // check does not depend on password validation.
        Assert.Equal(HttpStatusCode.NotFound, (await api.PutAsJsonAsync("/api/users", new { username = NewName("none"), role = "Admin", isActive = true })).StatusCode);

        var deleted = await api.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/users") { Content = JsonContent.Create(new { username }) });
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        // The account row remains after DELETE, and is_active holds the text "false" rather than a
        // boolean.
        Assert.Equal("false", await AppFixture.ScalarAsync<string>("SELECT is_active FROM quantengine.workspace_account WHERE username = @username", new { username }));

        var reset = await api.PostAsJsonAsync("/api/admin/reset-password", new { username, newPassword = "Third1234" });
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await AppFixture.SignInAsync(_app.Browser("127.0.0.23"), username, "Third1234")).StatusCode);
        // An empty username and password give 400, while a well-formed but unknown username gives
        // 404 on the next line.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsJsonAsync("/api/admin/reset-password", new { username = "", newPassword = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsJsonAsync("/api/admin/reset-password", new { username = NewName("none"), newPassword = "Third1234" })).StatusCode);

        // This client carries no cookie. User creation answers 401, while list, update, delete and
        // reset answer with a redirect, and these assertions pin that split.
        using var anonymous = _app.Browser("127.0.0.22");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/users", new { username = NewName("anon"), password = "Anon1234", role = "Admin" })).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.PutAsJsonAsync("/api/users", new { username, password = "Anon1234", role = "Admin", isActive = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/users") { Content = JsonContent.Create(new { username }) })).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.PostAsJsonAsync("/api/admin/reset-password", new { username, newPassword = "Anon1234" })).StatusCode);
        // Signing in with the last password set by the admin shows that none of the anonymous
        // calls changed the account.
        Assert.Equal(HttpStatusCode.Redirect, (await AppFixture.SignInAsync(_app.Browser("127.0.0.23"), username, "Third1234")).StatusCode);
    }

    [Fact]
    public async Task Collection_read_endpoints_return_stored_runs()
    {
        var runId = NewName("apirun");
        var now = DateTime.UtcNow.ToString("O");
        // Rows are written through the repository resolved from the app's own service provider, so
        // the read endpoints see exactly what the write side stored.
        using (var scope = _app.Factory.Services.CreateScope())
        {
            var writer = scope.ServiceProvider.GetRequiredService<ICollectionWriteRepository>();
            // The checks below expect this run to come first among all stored runs. Its far-future
            // start time is what sets it apart from every other run left in the shared database.
            // The values 3 and 2 are its snapshot and error totals.
            await writer.SaveRunAsync(new CollectionRunRecord(runId, "COMPLETED_WITH_ERRORS", "2999-01-01T00:00:00", now, 3, 2, now));
            await writer.SaveSnapshotAsync(new CollectionSnapshotRecord(runId, "data_feed", "778001", "kis_open_api", "{\"current_price\":1234}", "2999-01-01T00:00:01", now));
            await writer.SaveErrorAsync(new CollectionErrorRecord(runId, "kis_collector", "TimeoutException", "slow source", "778001", now));
            await writer.SavePriceHistoryDailyAsync(new PriceHistoryDailyRecord("778001", new DateOnly(2026, 2, 2), 10, 12, 9, 11, 500, "test"));
        }

        using var api = _app.Browser("127.0.0.24");
        var state = await api.GetFromJsonAsync<JsonElement>("/api/collection/state");
        Assert.Equal(runId, state.GetProperty("lastRunId").GetString());
        // The totals are compared with sums over the whole runs table, not with 3 and 2, because
        // runs from other tests and earlier executions stay in the table.
        Assert.Equal(await AppFixture.ScalarAsync<long>("SELECT SUM(total_snapshots) FROM quantengine.kis_collection_runs"), state.GetProperty("totalSnapshots").GetInt64());
        Assert.Equal(await AppFixture.ScalarAsync<long>("SELECT SUM(total_errors) FROM quantengine.kis_collection_runs"), state.GetProperty("totalErrors").GetInt64());

        var runs = await api.GetFromJsonAsync<JsonElement>("/api/collection/runs?limit=1");
        Assert.Equal(runId, runs.GetProperty("runs")[0].GetProperty("runId").GetString());
        Assert.Equal(1, runs.GetProperty("runs").GetArrayLength());
        Assert.Contains("1234", await api.GetStringAsync($"/api/collection/runs/{runId}/snapshots"));
        Assert.Contains("slow source", await api.GetStringAsync($"/api/collection/runs/{runId}/errors"));
        Assert.Contains(runId, await api.GetStringAsync("/api/collection/latest/778001"));
        // This fragment fixes the JSON key order, the camelCase names and the yyyy-MM-dd date
        // format. rowCount 1 holds only while ticker 778001 has this single stored row.
        Assert.Contains("\"ticker\":\"778001\",\"rowCount\":1,\"firstDate\":\"2026-02-02\"", await api.GetStringAsync("/api/collection/history-summary"));
        Assert.Contains(runId, await api.GetStringAsync("/api/admin/grid-data"));
    }

    [Fact]
    public async Task Database_tables_endpoint_needs_the_admin_cookie()
    {
        // The same address first gets a redirect without a cookie, then a non-empty table list
        // once signed in.
        Assert.Equal(HttpStatusCode.Redirect, (await _app.Browser("127.0.0.25").GetAsync("/api/database/tables")).StatusCode);
        var client = await _app.SignedInAdminAsync("127.0.0.25");
        var tables = await client.GetFromJsonAsync<JsonElement>("/api/database/tables");
        Assert.True(tables.GetProperty("tables").GetArrayLength() > 0);
    }

    [Fact]
    public async Task Excel_upload_streams_rows_into_market_raw_history()
    {
        // The ticker is "9" followed by eight random digits, for example "912345678", so the sum
        // below only sees rows from this upload.
        var ticker = "9" + Random.Shared.Next(10_000_000, 99_999_999);
        using var api = await _app.SignedInAdminAsync("127.0.0.26");
        using var form = new MultipartFormDataContent();
        // The sheet has a header, one valid row and an "ABC" row. Only the valid row is counted,
        // which gives processedCount 1.
        var file = new ByteArrayContent(BuildXlsx(new object[][]
        {
            new object[] { "ticker", "date", "close", "nav" },
            new object[] { ticker, "2026-12-01", 10500, 10000 },
            new object[] { "ABC", "2026-12-01", 1, 1 },
        }));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(file, "file", "market.xlsx");

        // The same form is posted first without a cookie, expecting a redirect, and then by the
        // admin.
        Assert.Equal(HttpStatusCode.Redirect, (await _app.Browser("127.0.0.26").PostAsync("/api/admin/market/upload-excel-stream", form)).StatusCode);
        var response = await api.PostAsync("/api/admin/market/upload-excel-stream", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(1, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("processedCount").GetInt32());
        // 0.05 equals (10500 − 10000) / 10000, the close-to-nav gap of the one accepted row.
        Assert.Equal(0.05m, await AppFixture.ScalarAsync<decimal>("SELECT SUM(disparate_ratio) FROM quantengine.market_raw_history WHERE ticker = @ticker", new { ticker }));

        // A multipart body with a text field but no "file" part must be refused with 400.
        using var empty = new MultipartFormDataContent { { new StringContent("x"), "note" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync("/api/admin/market/upload-excel-stream", empty)).StatusCode);
    }

    [Fact]
    public async Task Factor_report_threshold_and_versions_endpoints()
    {
        var factorId = NewName("factor");
        // One FINAL score row and one DRAFT version row are seeded directly in PostgreSQL, keyed
        // by the fresh factor id, so the assertions below find only this test's data.
        await using (var conn = AppFixture.Db())
        {
            await conn.OpenAsync();
            await new Npgsql.NpgsqlCommand(
                $"INSERT INTO quantengine.factor_output_history (ticker, as_of_date, factor_id, score, calculation_state) VALUES ('005930', '2026-12-01', '{factorId}', 0.75, 'FINAL');" +
                $"INSERT INTO quantengine.factor_version_history (factor_id, calibration_state) VALUES ('{factorId}', 'DRAFT');", conn).ExecuteNonQueryAsync();
        }

        using var anonymous = _app.Browser("127.0.0.27");
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.GetAsync("/api/admin/reports/export-factor-olap-stream")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.PostAsJsonAsync("/api/admin/factors/update-threshold", new { factorId, calibrationState = "CALIBRATED", thresholdParamsJson = "{}" })).StatusCode);
        // Reading the state straight from the table proves that the anonymous update was not
        // applied before the redirect.
        Assert.Equal("DRAFT", await AppFixture.ScalarAsync<string>("SELECT calibration_state FROM quantengine.factor_version_history WHERE factor_id = @factorId", new { factorId }));

        using var api = await _app.SignedInAdminAsync("127.0.0.27");
        var csv = await api.GetStringAsync("/api/admin/reports/export-factor-olap-stream");
        Assert.Contains("Ticker,AsOfDate,FactorId,Score,State", csv);
        // The export writes the date as yyyy-MM-dd and the score with its decimals unchanged.
        Assert.Contains($"005930,2026-12-01,{factorId},0.75,FINAL", csv);

        var updated = await api.PostAsJsonAsync("/api/admin/factors/update-threshold", new { factorId, calibrationState = "CALIBRATED", thresholdParamsJson = "{\"min\": 0.2}" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("CALIBRATED", await AppFixture.ScalarAsync<string>("SELECT calibration_state FROM quantengine.factor_version_history WHERE factor_id = @factorId", new { factorId }));
        // An unknown factor id gives 404 with success false in the body, and nothing is created.
        var unknown = await api.PostAsJsonAsync("/api/admin/factors/update-threshold", new { factorId = NewName("none"), calibrationState = "X", thresholdParamsJson = "{}" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.False((await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        var versions = await api.GetFromJsonAsync<JsonElement>("/api/factors/versions");
        // The first version id is a fixed value that does not depend on the rows this test
        // inserted.
        Assert.Equal("FACTOR-V4.2", versions.GetProperty("versions")[0].GetProperty("versionId").GetString());
    }

    /// <summary>Builds a minimal one-sheet .xlsx (inline strings and numbers).</summary>
    private static byte[] BuildXlsx(object[][] rows)
    {
        // The column letter is 'A' plus the index, so the cell references only work up to 26
        // columns. Strings are written as inline strings, so the package needs no shared-strings
        // part, and numbers go into a <v> element.
        static string Cell(int row, int col, object value) => value is string text
            ? $"<c r=\"{(char)('A' + col)}{row}\" t=\"inlineStr\"><is><t>{text}</t></is></c>"
            : $"<c r=\"{(char)('A' + col)}{row}\"><v>{value}</v></c>";

        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (var r = 0; r < rows.Length; r++)
        {
            // Spreadsheet rows and cell references are 1-based, so row index r is written as r +
            // 1.
            sheet.Append($"<row r=\"{r + 1}\">").Append(string.Concat(rows[r].Select((v, c) => Cell(r + 1, c, v)))).Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");

        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // These five parts form a minimal package: content types, the package relationship to the
        // workbook, the workbook, its relationship rId1 to the sheet, and the sheet itself.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = sheet.ToString(),
        };

        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because only then is the zip's central
        // directory written to the stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in parts)
            {
                // Each writer is disposed before the next CreateEntry, because a ZipArchive in
                // Create mode allows only one entry to be open for writing at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return stream.ToArray();
    }
}
