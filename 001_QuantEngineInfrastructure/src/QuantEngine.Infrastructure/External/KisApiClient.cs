/*
 * Read-only client for a stock quotation API. Credentials come from environment variables, and an
 * access token is cached per account in the quantengine.kis_tokens table. Each public query method
 * sends one GET request through a shared path. AssertReadOnly first rejects order-related paths
 * and TR_IDs. IssueOrReuseTokenAsync then returns a cached token or fetches and stores a new one,
 * and only then is the request sent. The query methods differ only in endpoint, TR_ID and query
 * fields, and each returns the response body parsed into a string-keyed dictionary.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;

namespace QuantEngine.Infrastructure.External;

/// <summary>
/// Holds one account's key and secret, with the base host picked from the account name. Only the
/// exact, case-sensitive string "real" selects the live host; every other value, including "mock"
/// or a typo, selects the test host.
/// </summary>
public class KisCredentials
{
    public string AppKey { get; }
    public string AppSecret { get; }
    public string Account { get; }
    public string Domain { get; }

    public KisCredentials(string appKey, string appSecret, string account)
    {
        AppKey = appKey;
        AppSecret = appSecret;
        Account = account;
        Domain = account == "real" 
            ? "https://openapi.koreainvestment.com:9443"
            : "https://openapivts.koreainvestment.com:29443";
    }

    /// <summary>
    /// Picks the environment variable names with the same "real" test, so any other account name
    /// reads the _TEST variables. An unset or empty key or secret throws before any object is
    /// built.
    /// </summary>
    public static KisCredentials Load(string account = "mock")
    {
        var keyVar = account == "real" ? "KIS_APP_Key" : "KIS_APP_Key_TEST";
        var secretVar = account == "real" ? "KIS_APP_Secret" : "KIS_APP_Secret_TEST";

        var appKey = Environment.GetEnvironmentVariable(keyVar);
        var appSecret = Environment.GetEnvironmentVariable(secretVar);

        if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))
        {
            throw new InvalidOperationException($"KIS Credentials Environment Variables missing: {keyVar} or {secretVar}.");
        }

        return new KisCredentials(appKey, appSecret, account);
    }
}

public class KisApiClient : IKisApiClient
{
    private readonly HttpClient _httpClient;
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly KisCredentials _creds;

    /// <summary>
    /// Credentials load here, so a missing environment variable makes construction throw rather
    /// than the first request.
    /// </summary>
    public KisApiClient(HttpClient httpClient, IDbConnectionFactory dbConnectionFactory, string account = "mock")
    {
        _httpClient = httpClient;
        _dbConnectionFactory = dbConnectionFactory;
        _creds = KisCredentials.Load(account);
    }

    /// <summary>
    /// Paths are matched as case-insensitive substrings and TR_IDs as case-insensitive prefixes; a
    /// single match anywhere throws.
    /// </summary>
    private static readonly string[] ForbiddenPathSubstrings = new[] { "/trading/" };
    private static readonly string[] ForbiddenTrIdPrefixes = new[] { "TTTC08", "VTTC08", "TTTC01", "VTTC01", "TTTC8434R", "VTTC8434R" };

    /// <summary>
    /// Throws on the first match; it returns normally only when neither list matches.
    /// </summary>
    private void AssertReadOnly(string path, string trId)
    {
        foreach (var banned in ForbiddenPathSubstrings)
        {
            if (path.Contains(banned, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"BLOCKED: 주문 관련 경로 호출 시도 차단 — path={path}");
            }
        }
        foreach (var banned in ForbiddenTrIdPrefixes)
        {
            if (trId.StartsWith(banned, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"BLOCKED: 주문 관련 TR_ID 호출 시도 차단 — tr_id={trId}");
            }
        }
    }

    /// <summary>
    /// Opens its own connection, which is disposed on return. That connection is used both for the
    /// cached-token read and for the upsert after a fresh token is issued.
    /// </summary>
    private async Task<string> IssueOrReuseTokenAsync(KisCredentials creds)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        conn.Open();

        // When the account has no row, Dapper yields the default tuple; its null fields skip reuse
        // and force a new token request.
        var row = await conn.QueryFirstOrDefaultAsync<(string? access_token, string? expires_at)>(
            "SELECT access_token, expires_at FROM quantengine.kis_tokens WHERE account = @Account", new { Account = creds.Account });

        // The stored text is parsed as UTC, matching the round-trip "o" format written below. An
        // unparsable value is treated like a missing token.
        if (row.access_token != null && row.expires_at != null && DateTime.TryParse(row.expires_at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiresAt))
        {
            // Reuse stops ten minutes before expiry. For example, a token stored as expiring at
            // 12:00 UTC is returned until 11:50, and after that a new one is requested.
            if (DateTime.UtcNow < expiresAt.AddMinutes(-10))
            {
                return row.access_token;
            }
        }

        var path = creds.Domain + "/oauth2/tokenP";
        var payload = new
        {
            grant_type = "client_credentials",
            appkey = creds.AppKey,
            appsecret = creds.AppSecret
        };

        var response = await _httpClient.PostAsJsonAsync(path, payload);
        // A non-success status throws here, before anything is written to the table.
        response.EnsureSuccessStatusCode();

        var parsed = await response.Content.ReadFromJsonAsync<JsonElement>();
        var accessToken = parsed.GetProperty("access_token").GetString() 
            ?? throw new InvalidOperationException("Failed to parse access_token from response.");
        // A missing access_token or expires_in property throws from GetProperty rather than
        // returning null.
        var expiresIn = parsed.GetProperty("expires_in").GetInt32();

        // Expiry is measured from when the response arrives. For example, expires_in of 86400
        // stores now plus one day.
        var newExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);

        // The upsert keeps one row per account, overwriting the previous token and both
        // timestamps.
        var sql = @"
                INSERT INTO quantengine.kis_tokens (account, access_token, expires_at, updated_at)
                VALUES (@Account, @AccessToken, @ExpiresAt, @UpdatedAt)
                ON CONFLICT (account) DO UPDATE SET
                    access_token = EXCLUDED.access_token,
                    expires_at = EXCLUDED.expires_at,
                    updated_at = EXCLUDED.updated_at";

        await conn.ExecuteAsync(sql, new
        {
            Account = creds.Account,
            AccessToken = accessToken,
            ExpiresAt = newExpiresAt.ToString("o"),
            UpdatedAt = DateTime.UtcNow.ToString("o")
        });

        return accessToken;
    }

    /// <summary>
    /// Shared path for every query method: guard, then credentials, then token, then the GET
    /// request. The raw body is returned unparsed.
    /// </summary>
    private async Task<string> SendRequestAsync(string path, string trId, Dictionary<string, string> queryParams, string account)
    {
        // This runs first, so a blocked call never reaches the database or the network.
        AssertReadOnly(path, trId);
        // Any account other than the one loaded at construction re-reads its credentials from the
        // environment on every call.
        var creds = account == _creds.Account ? _creds : KisCredentials.Load(account);

        var accessToken = await IssueOrReuseTokenAsync(creds);

        var query = new List<string>();
        foreach (var kvp in queryParams)
        {
            query.Add($"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}");
        }
        var queryString = string.Join("&", query);
        // An empty parameter dictionary still leaves a trailing "?" on the URL.
        var url = creds.Domain + path + "?" + queryString;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Each request carries the bearer token plus the app key, app secret and TR_ID as headers.
        request.Headers.Add("authorization", "Bearer " + accessToken);
        request.Headers.Add("appkey", creds.AppKey);
        request.Headers.Add("appsecret", creds.AppSecret);
        request.Headers.Add("tr_id", trId);
        request.Headers.Add("custtype", "P");

        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    public async Task<Dictionary<string, object>> GetCurrentPriceAsync(string code, string account = "mock")
    {
        var raw = await SendRequestAsync("/uapi/domestic-stock/v1/quotations/inquire-price", "FHKST01010100", new Dictionary<string, string>
        {
            { "FID_COND_MRKT_DIV_CODE", "J" },
            { "FID_INPUT_ISCD", code }
        }, account);
        // Because the value type is object, System.Text.Json returns each value as a JsonElement.
        // A body of literal JSON null gives an empty dictionary.
        return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new();
    }

    public async Task<Dictionary<string, object>> GetAskingPrice10LevelAsync(string code, string account = "mock")
    {
        var raw = await SendRequestAsync("/uapi/domestic-stock/v1/quotations/inquire-asking-price-exp-ccn", "FHKST01010200", new Dictionary<string, string>
        {
            { "FID_COND_MRKT_DIV_CODE", "J" },
            { "FID_INPUT_ISCD", code }
        }, account);
        return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new();
    }

    /// <summary>
    /// The start and end date strings are passed through unchanged as query values.
    /// </summary>
    public async Task<Dictionary<string, object>> GetDailyShortSaleAsync(string code, string startDate, string endDate, string account = "mock")
    {
        var raw = await SendRequestAsync("/uapi/domestic-stock/v1/quotations/daily-short-sale", "FHPST04830000", new Dictionary<string, string>
        {
            { "FID_COND_MRKT_DIV_CODE", "J" },
            { "FID_INPUT_ISCD", code },
            { "FID_INPUT_DATE_1", startDate },
            { "FID_INPUT_DATE_2", endDate }
        }, account);
        return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new();
    }

    /// <summary>
    /// The period defaults to "D". FID_ORG_ADJ_PRC is always sent as "0".
    /// </summary>
    public async Task<Dictionary<string, object>> GetDailyItemChartPriceAsync(string code, string startDate, string endDate, string period = "D", string account = "mock")
    {
        var raw = await SendRequestAsync("/uapi/domestic-stock/v1/quotations/inquire-daily-itemchartprice", "FHKST03010100", new Dictionary<string, string>
        {
            { "FID_COND_MRKT_DIV_CODE", "J" },
            { "FID_INPUT_ISCD", code },
            { "FID_INPUT_DATE_1", startDate },
            { "FID_INPUT_DATE_2", endDate },
            { "FID_PERIOD_DIV_CODE", period },
            { "FID_ORG_ADJ_PRC", "0" }
        }, account);
        return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new();
    }

    public async Task<Dictionary<string, object>> GetInvestorTrendAsync(string code, string account = "mock")
    {
        var raw = await SendRequestAsync("/uapi/domestic-stock/v1/quotations/inquire-investor", "FHKST01010900", new Dictionary<string, string>
        {
            { "FID_COND_MRKT_DIV_CODE", "J" },
            { "FID_INPUT_ISCD", code }
        }, account);
        return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new();
    }
}
