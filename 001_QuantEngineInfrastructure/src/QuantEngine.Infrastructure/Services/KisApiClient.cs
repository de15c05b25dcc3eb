/*
 * Read-only client for a brokerage quotations REST API. Each public method names an endpoint path,
 * a TR_ID and query parameters, and funnels into SendRequestAsync. That method first rejects
 * order-related paths and TR_ID prefixes, then loads per-account credentials from the environment
 * or the Windows user registry, gets a bearer token and issues a GET with up to three attempts.
 * Tokens come from ITokenCache while still valid; otherwise one caller per account, serialized by
 * a static per-account semaphore, posts for a new token and saves it. Every outgoing call, token
 * posts included, passes through ApplyRateLimitDelayAsync, which spaces requests on this instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Infrastructure.Services;

/// <summary>
/// KIS (Korea Investment & Securities) Open API 호출 클라이언트 — 읽기 전용.
/// 이 클래스는 매수/매도 주문 TR_ID를 코드 차원에서 차단한다.
/// 거래는 Claude가 자동으로 실행하지 않으며, 최종 투자 판단과 주문 실행은 사용자가 직접 수행한다.
/// 보안:
///   - 자격증명은 Windows User 환경변수 또는 HKCU\Environment 레지스트리에서만 읽는다.
/// OAuth 토큰은 `ITokenCache`에 캐시하여 재사용한다.
/// </summary>

public class KisApiClient : IKisApiClient
{
    /// <summary>
    /// Default hosts picked per account in KisCredentials when KIS_API_DOMAIN is unset; each call's
    /// path is appended to the chosen host.
    /// </summary>
    private const string RealDomain = "https://openapi.koreainvestment.com:9443";
    private const string MockDomain = "https://openapivts.koreainvestment.com:29443"; // 모의투자 도메인 (포트 29443)

    // 오더·체결조회 등 거래성 엔드포인트 세그먼트 — 있으면 무조건 거부
    private static readonly string[] ForbiddenPathSubstrings = { "/trading/" };

    // 매수/매도 TR_ID 접두사 — 실전 TTTC, 모의 VTTC
    private static readonly string[] ForbiddenTrIdPrefixes =
    {
        "TTTC08", "VTTC08", // 국내 주식 매수/매도 주문
        "TTTC01", "VTTC01", // 지정가 주문
        "TTTC8434R", "VTTC8434R", // 주문 정정/취소
    };

    // 토큰 refresh 10분 전부터 갱신 (만료 전에 사전 갱신)
    private const int TokenRefreshSkewMinutes = 10;

    /// <summary>
    /// Used for both quotation GETs and token POSTs; the injected instance is not disposed by this
    /// class.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ITokenCache _tokenCache;
    private readonly ILogger<KisApiClient> _logger;
    /// <summary>
    /// Per-instance gate so only one caller at a time reads and updates _lastRequestTime; it is
    /// held through the throttling delay, so concurrent requests queue behind it.
    /// </summary>
    private readonly SemaphoreSlim _rateLimitSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// UTC time the last request was let through on this instance, for both accounts; MinValue lets
    /// the first call go out with no wait.
    /// </summary>
    private DateTime _lastRequestTime = DateTime.MinValue;

    // 계좌별 토큰 갱신 직렬화
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TokenLocks = new();

    public KisApiClient(
        HttpClient httpClient,
        ITokenCache tokenCache,
        ILogger<KisApiClient> logger)
    {
        // Null dependencies fail at construction rather than on the first request.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _tokenCache = tokenCache ?? throw new ArgumentNullException(nameof(tokenCache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // ---- 공개 API (읽기 전용) -----------------------------------------------

    public async Task<Dictionary<string, object?>> GetCurrentPriceAsync(string code, string account = "mock")
    {
        // Current price for one stock code; market division "J" is sent on every quotation call
        // here, and account selects credentials, host and throttle spacing.
        return await SendRequestAsync(
            account: account,
            path: "/uapi/domestic-stock/v1/quotations/inquire-price",
            trId: "FHKST01010100",
            parameters: new Dictionary<string, string>
            {
                { "FID_COND_MRKT_DIV_CODE", "J" },
                { "FID_INPUT_ISCD", code }
            });
    }

    public async Task<Dictionary<string, object?>> GetAskingPrice10LevelAsync(string code, string account = "mock")
    {
        // Ten-level order book; same parameter shape as the price query, only path and TR_ID
        // differ.
        return await SendRequestAsync(
            account: account,
            path: "/uapi/domestic-stock/v1/quotations/inquire-asking-price-exp-ccn",
            trId: "FHKST01010200",
            parameters: new Dictionary<string, string>
            {
                { "FID_COND_MRKT_DIV_CODE", "J" },
                { "FID_INPUT_ISCD", code }
            });
    }

    public async Task<Dictionary<string, object?>> GetDailyShortSaleAsync(
        string code,
        string startDate,
        string endDate,
        string account = "mock")
    {
        // startDate and endDate go out unchanged as FID_INPUT_DATE_1 and FID_INPUT_DATE_2; they
        // are URL-escaped but not validated, so their format must already be what the API expects.
        return await SendRequestAsync(
            account: account,
            path: "/uapi/domestic-stock/v1/quotations/daily-short-sale",
            trId: "FHPST04830000",
            parameters: new Dictionary<string, string>
            {
                { "FID_COND_MRKT_DIV_CODE", "J" },
                { "FID_INPUT_ISCD", code },
                { "FID_INPUT_DATE_1", startDate },
                { "FID_INPUT_DATE_2", endDate }
            });
    }

    public async Task<Dictionary<string, object?>> GetDailyItemChartPriceAsync(
        string code,
        string startDate,
        string endDate,
        string period = "D",
        string account = "mock")
    {
        // Period chart; period defaults to "D" and FID_ORG_ADJ_PRC is fixed at "0".
        return await SendRequestAsync(
            account: account,
            path: "/uapi/domestic-stock/v1/quotations/inquire-daily-itemchartprice",
            trId: "FHKST03010100",
            parameters: new Dictionary<string, string>
            {
                { "FID_COND_MRKT_DIV_CODE", "J" },
                { "FID_INPUT_ISCD", code },
                { "FID_INPUT_DATE_1", startDate },
                { "FID_INPUT_DATE_2", endDate },
                { "FID_PERIOD_DIV_CODE", period },
                { "FID_ORG_ADJ_PRC", "0" }
            });
    }

    public async Task<Dictionary<string, object?>> GetInvestorTrendAsync(string code, string account = "mock")
    {
        // Investor trend for the code; again only path and TR_ID differ from the price query.
        return await SendRequestAsync(
            account: account,
            path: "/uapi/domestic-stock/v1/quotations/inquire-investor",
            trId: "FHKST01010900",
            parameters: new Dictionary<string, string>
            {
                { "FID_COND_MRKT_DIV_CODE", "J" },
                { "FID_INPUT_ISCD", code }
            });
    }

    // ---- 내부 구현 ----------------------------------------------------------

    private async Task<Dictionary<string, object?>> SendRequestAsync(
        string account,
        string path,
        string trId,
        Dictionary<string, string> parameters)
    {
        // Runs before credentials or tokens are touched, so a blocked path or TR_ID throws without
        // reading secrets or making any network call.
        AssertReadOnly(path, trId);
        // Throws ArgumentException for any account other than exactly "real" or "mock", and
        // InvalidOperationException when the key or secret is missing.
        var creds = KisCredentials.Load(account);
        var url = creds.Domain + path;
        // May wait on the per-account token lock and perform a token POST before this request goes
        // out.
        var accessToken = await GetOrRefreshTokenAsync(creds);

        // Built once and copied onto each attempt's message; custtype is fixed at "P".
        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {accessToken}" },
            { "appkey", creds.AppKey },
            { "appsecret", creds.AppSecret },
            { "tr_id", trId },
            { "custtype", "P" }
        };

        // Values are URL-escaped, keys are not; e.g. code "123456" gives
        // FID_COND_MRKT_DIV_CODE=J&FID_INPUT_ISCD=123456. An empty parameter set leaves the URL
        // without a '?'.
        var query = string.Join("&", parameters.Select(kvp => $"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}"));
        if (!string.IsNullOrEmpty(query))
        {
            url = $"{url}?{query}";
        }

        // Three attempts with doubling backoff: waits of 1000 ms after the first failure and 2000
        // ms after the second; the third failure is rethrown wrapped.
        int maxAttempts = 3;
        int delayMs = 1000;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // A new message per attempt, because an HttpRequestMessage instance cannot be sent
                // twice.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var h in headers)
                {
                    request.Headers.Add(h.Key, h.Value);
                }

                // The throttle sits inside the loop, so retries are spaced as well as first
                // attempts.
                await ApplyRateLimitDelayAsync(account);
                var response = await _httpClient.SendAsync(request);
                // Any non-2xx status throws here and counts as a failed attempt, so 4xx responses
                // are retried too.
                response.EnsureSuccessStatusCode();

                // Values deserialized into object arrive as JsonElement, so callers must read them
                // that way; a literal JSON null body becomes an empty dictionary.
                return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>() 
                       ?? new Dictionary<string, object?>();
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                // The exception filter routes failures of attempts 1 and 2 here; the third falls
                // through to the next catch.
                _logger.LogWarning(ex, "KIS request failed on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms...", 
                    attempt, maxAttempts, delayMs);
                await Task.Delay(delayMs);
                delayMs *= 2; // Exponential backoff
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "KIS request failed after {MaxAttempts} attempts: {Path} / {TrId}", 
                    maxAttempts, path, trId);
                // Wraps the last failure as InnerException, so callers see one exception type once
                // retries are exhausted.
                throw new InvalidOperationException(
                    $"KIS read-only request failed for {path} / {trId} after {maxAttempts} attempts.", ex);
            }
        }

        // Every iteration returns or throws, so this is never reached; C# still requires the
        // method to end in a return or throw after the loop.
        throw new InvalidOperationException("Unreachable code in KIS client SendRequestAsync");
    }

    private async Task<string> GetOrRefreshTokenAsync(KisCredentials creds)
    {
        // TokenLocks is static, so the lock is shared by all client instances in the process; one
        // entry is created per account on first use and kept.
        var tokenLock = TokenLocks.GetOrAdd(creds.Account, _ => new SemaphoreSlim(1, 1));
        // Held across the cache read and the whole refresh with its retries, so concurrent callers
        // for one account wait and then find the freshly saved token in the cache instead of
        // posting again.
        await tokenLock.WaitAsync();
        try
        {
            // 캐시의 token_expires를 기준으로 판단. 10분 이내 만료 예정이면 refresh.
            var cached = await _tokenCache.GetCachedTokenAsync(creds.Account);
            // The cache yields null when no token is stored or it expires within its skew window,
            // which leads to a refresh below.
            if (!string.IsNullOrEmpty(cached))
            {
                // 캐시된 토큰은 PostgresTokenCache에서 만료 시각을 보장함
                return cached;
            }

            var tokenRequest = new
            {
                grant_type = "client_credentials",
                appkey = creds.AppKey,
                appsecret = creds.AppSecret
            };

            int maxAttempts = 3;
            int delayMs = 1000;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Token posts count against the same throttle as quotation calls.
                    await ApplyRateLimitDelayAsync(creds.Account);
                    var response = await _httpClient.PostAsJsonAsync($"{creds.Domain}/oauth2/tokenP", tokenRequest);
                    response.EnsureSuccessStatusCode();
                    
                    var tokenData = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>();
                    if (tokenData is null)
                    {
                        throw new InvalidOperationException("Token response body is empty");
                    }
                    
                    // A missing or JSON-null access_token counts as a failed attempt and is
                    // retried like a network error.
                    if (!tokenData.TryGetValue("access_token", out var accessTokenObj) || accessTokenObj is null)
                    {
                        throw new InvalidOperationException("No access_token in response");
                    }
                    
                    // ToString on a JsonElement string gives the raw token text without quotes.
                    var accessToken = accessTokenObj.ToString()!;
                    
                    // 86400 s (24 hours) is assumed when expires_in is absent or not an integer.
                    int expiresIn = 86400;
                    // ToString on a number or string element gives the digit text, so either JSON
                    // form parses; e.g. 3600 makes the token expire one hour after receipt.
                    if (tokenData.TryGetValue("expires_in", out var expiresInObj) && expiresInObj is not null
                        && int.TryParse(expiresInObj.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedExpiresIn))
                    {
                        expiresIn = parsedExpiresIn;
                    }

                    // Expiry is measured from this machine's clock at receipt, not from any server
                    // timestamp.
                    var expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
                    // Saved before returning, so callers waiting on the lock pick the token up
                    // from the cache.
                    await _tokenCache.SaveTokenAsync(creds.Account, accessToken, expiresAt);
                    
                    _logger.LogInformation("KIS token refreshed for {Account}; expires at {ExpiresAtUtc}", 
                        creds.Account, expiresAt);
                    return accessToken;
                }
                catch (Exception ex) when (attempt < maxAttempts)
                {
                    _logger.LogWarning(ex, "KIS token refresh failed on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms...", 
                        attempt, maxAttempts, delayMs);
                    await Task.Delay(delayMs);
                    delayMs *= 2;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "KIS token refresh failed after {MaxAttempts} attempts", maxAttempts);
                    throw new InvalidOperationException(
                        $"KIS token refresh failed after {maxAttempts} attempts; check credentials and API availability.", ex);
                }
            }
            
            throw new InvalidOperationException("Unreachable code in KIS client TokenRefresh");
        }
        finally
        {
            // Released on every exit path, including the final exception, so a failed refresh does
            // not block the account for later callers.
            tokenLock.Release();
        }
    }

    /// <summary>
    /// Guard applied to every request: a path containing "/trading/" in any case, or a TR_ID
    /// starting with any listed prefix, throws InvalidOperationException.
    /// </summary>
    private static void AssertReadOnly(string path, string trId)
    {
        foreach (var forbidden in ForbiddenPathSubstrings)
        {
            if (path.Contains(forbidden, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"BLOCKED: 주문 관련 경로 호출 시도 차단 — path={path}. " +
                    "이 엔진은 매수/매도를 API로 직접 실행하지 않습니다 (governance/rules/06_no_direct_api_trading.yaml).");
            }
        }
        foreach (var forbidden in ForbiddenTrIdPrefixes)
        {
            // Prefix match ignoring case, so e.g. "vttc0802U" is rejected through "VTTC08".
            if (trId.StartsWith(forbidden, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"BLOCKED: 주문 관련 TR_ID 호출 시도 차단 — tr_id={trId}. " +
                    "이 엔진은 매수/매도를 API로 직접 실행하지 않습니다 (governance/rules/06_no_direct_api_trading.yaml).");
            }
        }
    }

    /// <summary>
    /// Enforces a minimum gap between consecutive outgoing calls on this instance.
    /// </summary>
    private async Task ApplyRateLimitDelayAsync(string account)
    {
        await _rateLimitSemaphore.WaitAsync();
        try
        {
            // Load only accepts "real" or "mock", so this gives 150 ms spacing for real and 400 ms
            // for mock.
            var isRealTrading = account.Contains("real", StringComparison.OrdinalIgnoreCase);
            var delayMs = isRealTrading ? 150 : 400;
            
            // Measured from the last request on this instance whatever its account, so a real call
            // right after a mock one still waits until 150 ms have passed since it.
            var elapsed = (DateTime.UtcNow - _lastRequestTime).TotalMilliseconds;
            if (elapsed < delayMs)
            {
                // E.g. mock with 100 ms elapsed waits 400 - 100 = 300 ms.
                var waitTime = delayMs - (int)elapsed;
                _logger.LogDebug("Rate limit throttling: delaying for {Delay}ms (Mode: {Mode})", 
                    waitTime, isRealTrading ? "real" : "mock");
                await Task.Delay(waitTime);
            }
            
            // Stamped after the wait, just before the caller sends, so the next request is spaced
            // from this one's start.
            _lastRequestTime = DateTime.UtcNow;
        }
        finally
        {
            _rateLimitSemaphore.Release();
        }
    }

    // ---- 자격증명 헬퍼 ------------------------------------------------------

    private class KisCredentials
    {
        /// <summary>
        /// Immutable credential set for one account; only Load creates it.
        /// </summary>
        public string AppKey { get; }
        public string AppSecret { get; }
        public string Account { get; }
        public string Domain { get; }

        private KisCredentials(string appKey, string appSecret, string account)
        {
            AppKey = appKey;
            AppSecret = appSecret;
            Account = account;
            // A non-empty KIS_API_DOMAIN overrides the host for both accounts; otherwise "real"
            // maps to RealDomain and anything else to MockDomain.
            Domain = ReadEnvVar("KIS_API_DOMAIN") ?? (account == "real" ? RealDomain : MockDomain);
        }

        public static KisCredentials Load(string account = "mock")
        {
            // Ordinal, case-sensitive comparison, so "Real" or an empty string is rejected.
            if (account != "real" && account != "mock")
            {
                throw new ArgumentException("account must be 'real' or 'mock'");
            }

            // Real reads KIS_APP_Key and KIS_APP_Secret, mock the names with the _TEST suffix.
            var appKeyName = account == "real" ? "KIS_APP_Key" : "KIS_APP_Key_TEST";
            var appSecretName = account == "real" ? "KIS_APP_Secret" : "KIS_APP_Secret_TEST";

            var appKey = ReadEnvVar(appKeyName);
            var appSecret = ReadEnvVar(appSecretName);

            // Empty values count as missing; ReadEnvVar already maps empty to null.
            if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))
            {
                throw new InvalidOperationException(
                    $"{appKeyName}/{appSecretName} 환경변수를 찾을 수 없습니다. " +
                    "Windows 환경변수 설정 후 새 셸에서 재시도하거나 HKCU\\Environment 레지스트리를 확인하세요.");
            }

            return new KisCredentials(appKey, appSecret, account);
        }

        private static string? ReadEnvVar(string name)
        {
            // The process environment is checked first; an empty value there falls through to the
            // registry.
            var fromEnv = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(fromEnv))
            {
                return fromEnv;
            }

            // On Windows the persisted per-user HKCU\Environment values are read too, which covers
            // variables set after this process started.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // A missing key yields null through key?, and any registry exception is
                    // swallowed so lookup ends in null.
                    using var key = Registry.CurrentUser.OpenSubKey("Environment");
                    var val = key?.GetValue(name) as string;
                    if (!string.IsNullOrEmpty(val))
                    {
                        return val;
                    }
                }
                catch
                {
                    // Fall through
                }
            }

            // Null tells Load and the Domain fallback that the variable is absent.
            return null;
        }
    }
}
