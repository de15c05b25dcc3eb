// STAND-IN, not the real service: a small local replacement for the KIS (Korea Investment & Securities)
// Open API and the Telegram Bot API, which these machines cannot reach. It serves only the calls that
// QuantEngine makes (KisApiClient, TelegramSink), computed from a CSV of daily bars:
//   ticker,date,open,high,low,close,volume,short_share   (date yyyyMMdd or yyyy-MM-dd, short_share in %)
// Settings (command line --Name=value or environment): Bars (CSV path), AppKey, AppSecret,
// TelegramToken, TelegramOutbox (file that receives each accepted message as a JSON line).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace KisOpenApiStandIn;

public static class StandInServer
{
    private static readonly Dictionary<string, string> TrIdByPath = new()
    {
        ["/uapi/domestic-stock/v1/quotations/inquire-price"] = "FHKST01010100",
        ["/uapi/domestic-stock/v1/quotations/inquire-asking-price-exp-ccn"] = "FHKST01010200",
        ["/uapi/domestic-stock/v1/quotations/daily-short-sale"] = "FHPST04830000",
        ["/uapi/domestic-stock/v1/quotations/inquire-daily-itemchartprice"] = "FHKST03010100",
    };

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var bars = LoadBars(config["Bars"] ?? throw new InvalidOperationException("--Bars=<csv path> is required"));
        var appKey = config["AppKey"] ?? "";
        var appSecret = config["AppSecret"] ?? "";
        var outboxLock = new object();

        app.MapPost("/oauth2/tokenP", async (HttpRequest request) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body) ?? new();
            if (body.GetValueOrDefault("appkey") != appKey || body.GetValueOrDefault("appsecret") != appSecret || appKey == "")
            {
                return Results.Json(new { error_code = "EGW00103", error_description = "유효하지 않은 AppKey입니다." }, statusCode: 403);
            }

            var expiresAt = DateTimeOffset.UtcNow.AddDays(1);
            return Results.Json(new
            {
                access_token = IssueToken(appSecret, expiresAt),
                token_type = "Bearer",
                expires_in = 86400,
                access_token_token_expired = expiresAt.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss"),
            });
        });

        app.MapGet("/uapi/domestic-stock/v1/quotations/{name}", (HttpRequest request) =>
        {
            var path = request.Path.Value ?? "";
            var headers = request.Headers;
            var bearer = headers.Authorization.ToString();
            if (!bearer.StartsWith("Bearer ") || !IsValidToken(appSecret, bearer["Bearer ".Length..]))
            {
                return Error(401, "EGW00123", "기간이 만료된 token 입니다.");
            }
            if (headers["appkey"] != appKey || headers["appsecret"] != appSecret)
            {
                return Error(403, "EGW00103", "유효하지 않은 AppKey입니다.");
            }
            if (!TrIdByPath.TryGetValue(path, out var trId) || headers["tr_id"] != trId)
            {
                return Error(400, "EGW00203", "tr_id가 올바르지 않습니다.");
            }

            var ticker = request.Query["FID_INPUT_ISCD"].ToString();
            if (!bars.TryGetValue(ticker, out var tickerBars))
            {
                return Error(500, "OPSQ0002", "종목코드를 찾을 수 없습니다: " + ticker);
            }

            var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));
            var known = tickerBars.Where(b => b.Date <= today).ToList();
            var from = ParseDate(request.Query["FID_INPUT_DATE_1"]) ?? DateOnly.MinValue;
            var to = ParseDate(request.Query["FID_INPUT_DATE_2"]) ?? today;
            var inRange = known.Where(b => b.Date >= from && b.Date <= to).OrderByDescending(b => b.Date).ToList();
            var latest = known.LastOrDefault();
            if (latest == null)
            {
                return Error(500, "OPSQ0003", "조회할 자료가 없습니다.");
            }

            // Quotes come from the CSV bars dated up to today in Korean time, not from live
            // trading. The asking-price branch returns only one ask level, one KRX tick above the
            // last close, and one bid level at the close. The KIS endpoint returns ten levels on
            // each side plus further quantity fields.
            object body = path[(path.LastIndexOf('/') + 1)..] switch
            {
                "inquire-price" => new { output = Quote(latest, known.Count > 1 ? known[^2] : null) },
                "inquire-asking-price-exp-ccn" => new
                {
                    output1 = new Dictionary<string, string> { ["askp1"] = Text(latest.Close + TickSize(latest.Close)), ["bidp1"] = Text(latest.Close) },
                },
                "daily-short-sale" => new
                {
                    output2 = inRange.Select(b => new Dictionary<string, string>
                    {
                        ["stck_bsop_date"] = b.Date.ToString("yyyyMMdd"),
                        ["stck_clpr"] = Text(b.Close),
                        ["acml_vol"] = b.Volume.ToString(CultureInfo.InvariantCulture),
                        ["ssts_cntg_qty"] = Math.Round(b.Volume * b.ShortShare / 100m).ToString(CultureInfo.InvariantCulture),
                        ["ssts_vol_rlim"] = Text(b.ShortShare),
                    }).ToList(),
                },
                _ => new
                {
                    output1 = new Dictionary<string, string> { ["stck_shrn_iscd"] = ticker, ["stck_prpr"] = Text(latest.Close) },
                    output2 = inRange.Select(b => new Dictionary<string, string>
                    {
                        ["stck_bsop_date"] = b.Date.ToString("yyyyMMdd"),
                        ["stck_oprc"] = Text(b.Open),
                        ["stck_hgpr"] = Text(b.High),
                        ["stck_lwpr"] = Text(b.Low),
                        ["stck_clpr"] = Text(b.Close),
                        ["acml_vol"] = b.Volume.ToString(CultureInfo.InvariantCulture),
                    }).ToList(),
                },
            };
            return Results.Json(Merge(new Dictionary<string, object> { ["rt_cd"] = "0", ["msg_cd"] = "MCA00000", ["msg1"] = "정상처리 되었습니다." }, body));
        });

        // Accepted messages are appended as JSON lines to a local outbox file and are never
        // delivered. The reply carries only the chat id, as a string, and the text. Telegram
        // instead returns a full Message object with message_id, date and a numeric chat id.
        app.MapPost("/{botToken}/sendMessage", async (string botToken, HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(config["TelegramToken"]) || botToken != "bot" + config["TelegramToken"])
            {
                return Results.Json(new { ok = false, error_code = 401, description = "Unauthorized" }, statusCode: 401);
            }

            var message = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            if (!message.TryGetProperty("chat_id", out var chatId) || !message.TryGetProperty("text", out var text))
            {
                return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: chat_id and text are required" }, statusCode: 400);
            }
            if (message.TryGetProperty("parse_mode", out var parseMode) && parseMode.GetString() == "Markdown" && !IsClosedMarkdown(text.GetString() ?? ""))
            {
                return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: can't parse entities" }, statusCode: 400);
            }

            var outbox = config["TelegramOutbox"] ?? "telegram_outbox.jsonl";
            lock (outboxLock)
            {
                File.AppendAllText(outbox, message.GetRawText().ReplaceLineEndings("") + Environment.NewLine);
            }
            return Results.Json(new { ok = true, result = new { chat = new { id = chatId.ToString() }, text = text.GetString() } });
        });

        return app;
    }

    // Legacy Markdown as Telegram reads it: _ * ` open an entity that the same mark closes, [ a link that ] closes;
    // outside an entity a backslash makes the next mark plain text.
    private static bool IsClosedMarkdown(string text)
    {
        char? open = null;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (open == null && c == '\\' && i + 1 < text.Length && "_*`[".Contains(text[i + 1]))
            {
                i++;
            }
            else if (open == null && "_*`[".Contains(c))
            {
                open = c == '[' ? ']' : c;
            }
            else if (open == c)
            {
                open = null;
            }
        }
        return open == null;
    }

    private sealed record DailyBar(DateOnly Date, decimal Open, decimal High, decimal Low, decimal Close, long Volume, decimal ShortShare);

    private static Dictionary<string, List<DailyBar>> LoadBars(string csvPath)
    {
        return File.ReadLines(csvPath)
            .Skip(1)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Split(','))
            .GroupBy(cells => cells[0].Trim())
            .ToDictionary(
                group => group.Key,
                group => group.Select(cells => new DailyBar(
                    ParseDate(cells[1]) ?? throw new FormatException("Bad date: " + cells[1]),
                    decimal.Parse(cells[2], CultureInfo.InvariantCulture),
                    decimal.Parse(cells[3], CultureInfo.InvariantCulture),
                    decimal.Parse(cells[4], CultureInfo.InvariantCulture),
                    decimal.Parse(cells[5], CultureInfo.InvariantCulture),
                    long.Parse(cells[6], CultureInfo.InvariantCulture),
                    cells.Length > 7 ? decimal.Parse(cells[7], CultureInfo.InvariantCulture) : 0m)).OrderBy(b => b.Date).ToList());
    }

    private static Dictionary<string, string> Quote(DailyBar bar, DailyBar? previous)
    {
        var change = previous == null ? 0m : bar.Close - previous.Close;
        var changePct = previous == null || previous.Close == 0 ? 0m : Math.Round(change / previous.Close * 100m, 2);
        return new Dictionary<string, string>
        {
            ["stck_prpr"] = Text(bar.Close),
            ["stck_oprc"] = Text(bar.Open),
            ["stck_hgpr"] = Text(bar.High),
            ["stck_lwpr"] = Text(bar.Low),
            ["prdy_vrss"] = Text(change),
            ["prdy_ctrt"] = Text(changePct),
            ["acml_vol"] = bar.Volume.ToString(CultureInfo.InvariantCulture),
        };
    }

    // KRX price tick by price band.
    private static decimal TickSize(decimal price) => price switch
    {
        < 2_000m => 1m,
        < 5_000m => 5m,
        < 20_000m => 10m,
        < 50_000m => 50m,
        < 200_000m => 100m,
        < 500_000m => 500m,
        _ => 1_000m,
    };

    private static string IssueToken(string secret, DateTimeOffset expiresAt)
    {
        var expiry = expiresAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return expiry + "." + Sign(secret, expiry);
    }

    private static bool IsValidToken(string secret, string token)
    {
        var parts = token.Split('.');
        return parts.Length == 2
            && long.TryParse(parts[0], out var expiry)
            && expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[1]), Encoding.ASCII.GetBytes(Sign(secret, parts[0])));
    }

    private static string Sign(string secret, string value) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(value)));

    private static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), new[] { "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static string Text(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { rt_cd = "1", msg_cd = code, msg1 = message }, statusCode: status);

    private static Dictionary<string, object> Merge(Dictionary<string, object> head, object body)
    {
        foreach (var property in body.GetType().GetProperties())
        {
            head[property.Name] = property.GetValue(body)!;
        }
        return head;
    }
}
