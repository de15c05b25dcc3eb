using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Dapper;
using KisOpenApiStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace QuantEngine.Tests;

/// <summary>
/// Every test class tagged [Collection("app")] shares one AppFixture, and xUnit runs those classes
/// one after another, so the process-wide environment variables set here are not raced.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

/// <summary>
/// Hosts the real web app against the test database, with the KIS/Telegram stand-in on a free loopback port.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    public const string AppKey = "test-app-key";
    public const string AppSecret = "test-app-secret";
    public const string BotToken = "test-bot-token";

    /// <summary>
    /// An environment value wins over the local default, and InitializeAsync writes the chosen
    /// string back so the app reads the same database.
    /// </summary>
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
        ?? "Host=localhost;Port=5432;Database=quantengine_test;Username=postgres;Password=postgres";

    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Korea time is UTC+9 with no daylight saving, so at 20:00 UTC this already gives the next
    /// calendar day.
    /// </summary>
    public static DateOnly KstToday => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

    /// <summary>
    /// A fresh GUID directory per fixture keeps the CSV and Telegram outbox of one run apart from
    /// any other.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "quantengine-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _standIn;
    private HttpClient? _admin;

    public string TelegramOutbox => Path.Combine(_dataDir, "telegram_outbox.jsonl");
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDir);
        var csv = Path.Combine(_dataDir, "bars.csv");
        var lines = new List<string> { "ticker,date,open,high,low,close,volume,short_share" };
        foreach (var ticker in new[] { "005930", "000660", "051910", "005380", "010140", "005490", "900001", "900002", "900003" })
        {
            for (var back = 4; back >= 0; back--)
            {
                // Closes rise 100 a day: back = 4 gives 10000 and back = 0 (today) gives 10400,
                // the price the collection tests expect.
                var close = 10000 + (4 - back) * 100;
                // Only 900002's bar for today gets a high 500 below its close, which breaks the
                // OHLC rules the orchestrator test checks.
                var high = ticker == "900002" && back == 0 ? close - 500 : close + 200;
                // short_share is 2.5 + back, so today reads 2.5 and yesterday 3.5; the short-sale
                // test depends on this offset.
                lines.Add($"{ticker},{KstToday.AddDays(-back):yyyyMMdd},{close - 50},{high},{close - 300},{close},{100000 + back},{2.5 + back}");
            }
        }
        File.WriteAllLines(csv, lines);

        // Port 0 lets the OS pick a free port, so the real URL is only known after StartAsync.
        _standIn = StandInServer.Create(new[]
        {
            "--urls=http://127.0.0.1:0", $"--Bars={csv}", $"--AppKey={AppKey}", $"--AppSecret={AppSecret}",
            $"--TelegramToken={BotToken}", $"--TelegramOutbox={TelegramOutbox}",
        });
        await _standIn.StartAsync();
        var standInUrl = _standIn.Urls.First();

        // These must be set before Factory.Server builds the host, because the app reads its
        // configuration then.
        Environment.SetEnvironmentVariable("KIS_API_DOMAIN", standInUrl);
        Environment.SetEnvironmentVariable("KIS_APP_Key_TEST", AppKey);
        Environment.SetEnvironmentVariable("KIS_APP_Secret_TEST", AppSecret);
        Environment.SetEnvironmentVariable("Telegram__BotToken", BotToken);
        Environment.SetEnvironmentVariable("Telegram__ChatId", "test-chat");
        Environment.SetEnvironmentVariable("Telegram__ApiBaseUrl", standInUrl);
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString);

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.ConfigureServices(services => services.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, ClientIpStartupFilter>()));
        // Touching Server forces the host to build and start now, not on the first client call.
        _ = Factory.Server;

        // The first account is created without a cookie, as the README's first sign-in does; later ones by that admin.
        await using (var conn = Db())
        {
            // With no accounts left, /api/users accepts the first user without a signed-in caller.
            await conn.ExecuteAsync("DELETE FROM quantengine.workspace_account");
        }
        _admin = await SignedInAdminAsync();
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        if (_standIn != null)
        {
            await _standIn.DisposeAsync();
        }
    }

    /// <summary>A browser-like client (cookies, no auto-redirect) whose requests come from the given IP.</summary>
    public HttpClient Browser(string ip = "127.0.0.10")
    {
        // Auto-redirect stays off so tests can assert the 302 after a form post, and cookies keep
        // the sign-in session.
        var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        client.DefaultRequestHeaders.Add(ClientIpStartupFilter.Header, ip);
        return client;
    }

    public static NpgsqlConnection Db() => new(ConnectionString);

    public static async Task<T> ScalarAsync<T>(string sql, object? param = null)
    {
        await using var conn = Db();
        // A null result throws, naming the SQL, so a missing row fails loudly rather than giving a
        // default.
        return await conn.ExecuteScalarAsync<T>(sql, param) ?? throw new InvalidOperationException("No value for " + sql);
    }

    public static async Task<string> TokenAsync(HttpClient client, string url)
    {
        var html = await client.GetStringAsync(url);
        // If the page has no token field, the group is empty and the later post is sent with an
        // empty token.
        return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>Gets the form page for its antiforgery token, then posts the fields to postUrl (default: the same page).</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string pageUrl, IEnumerable<KeyValuePair<string, string>> fields, string? postUrl = null)
    {
        var token = await TokenAsync(client, pageUrl);
        // The token is appended after the caller's fields, under the form field name antiforgery
        // validation reads.
        var form = fields.Append(new("__RequestVerificationToken", token));
        return await client.PostAsync(postUrl ?? pageUrl, new FormUrlEncodedContent(form));
    }

    public static Task<HttpResponseMessage> SignInAsync(HttpClient client, string username, string password) =>
        PostFormAsync(client, "/Account/Login", new Dictionary<string, string> { ["username"] = username, ["password"] = password });

    public async Task<HttpClient> SignedInAdminAsync(string ip = "127.0.0.10")
    {
        // Eight hex chars of a GUID keep each admin's name unique across tests.
        var username = "admin_" + Guid.NewGuid().ToString("N")[..8];
        using var anonymous = Browser(ip);
        (await (_admin ?? anonymous).PostAsJsonAsync("/api/users", new { username, password = "Admin1234", role = "Admin" })).EnsureSuccessStatusCode();
        var client = Browser(ip);
        var response = await SignInAsync(client, username, "Admin1234");
        // A successful login answers with a redirect; any other status fails here.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition runs before the deadline is checked, so it fails only after a false result
        // past the deadline; it polls every 500 ms.
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Condition not met within " + seconds + "s");
            }
            await Task.Delay(500);
        }
    }

    private static string FindRepoRoot()
    {
        // Walks up from the test binary folder to the first folder holding .git, falling back to
        // the current directory.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, ".git")))
            {
                return dir.FullName;
            }
        }
        return Directory.GetCurrentDirectory();
    }

    /// <summary>Lets each test client present its own remote IP (TestServer has none), so IP lockout is per test.</summary>
    private sealed class ClientIpStartupFilter : Microsoft.AspNetCore.Hosting.IStartupFilter
    {
        public const string Header = "X-Test-Client-IP";

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Added before next(app), so this middleware runs ahead of the whole app pipeline.
            app.Use((context, nextMiddleware) =>
            {
                // A missing or unparsable header leaves RemoteIpAddress as TestServer set it.
                if (IPAddress.TryParse(context.Request.Headers[Header], out var ip))
                {
                    context.Connection.RemoteIpAddress = ip;
                }
                return nextMiddleware(context);
            });
            next(app);
        };
    }
}
