/*
 * Checks Telegram alerting end to end. A failed admin database insert must log an error that
 * reaches the fixture's outbox file, addressed to the test chat. The informational sign-in log
 * line must not appear there. The outbox is polled because the line may land after the response
 * returns.
 */
using System.Net;
using Xunit;

namespace QuantEngine.Tests;

[Collection("app")]
public class TelegramAlertTests
{
    private readonly AppFixture _app;

    public TelegramAlertTests(AppFixture app) => _app = app;

    [Fact]
    public async Task Error_log_lines_reach_the_telegram_chat_and_information_lines_do_not()
    {
        var client = await _app.SignedInAdminAsync("127.0.0.51");
        var table = "quantengine.workspace_lock";
        // Posts a row naming a column the table lacks to the AddRow handler; the page still
        // redirects, and the failure surfaces as an error log line.
        var failed = await AppFixture.PostFormAsync(client, $"/Admin/Database?tableName={table}",
            new Dictionary<string, string> { ["tableName"] = table, ["no_column"] = "x" }, "/Admin/Database?handler=AddRow");
        Assert.Equal(HttpStatusCode.Redirect, failed.StatusCode);

        await AppFixture.WaitUntilAsync(() => Task.FromResult(
            File.Exists(_app.TelegramOutbox) && File.ReadAllText(_app.TelegramOutbox).Contains("Failed to insert row for \\u0022" + table.Replace("_", "\\\\_"))), 30);
        var outbox = File.ReadAllText(_app.TelegramOutbox);
        Assert.Contains("\"chat_id\":\"test-chat\"", outbox);
        // The sign-in success line is logged below error level, so its absence shows that only
        // error lines are forwarded.
        Assert.DoesNotContain("authenticated successfully", outbox);
    }
}
