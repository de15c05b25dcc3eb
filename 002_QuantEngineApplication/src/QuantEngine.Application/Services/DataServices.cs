/*
 * Collects per-ticker market data from the KIS client and stores it as snapshots, daily price
 * bars, error records and run records, and also writes evidence files. KisApiPriceSource makes
 * three independent client calls: current price, the 10-level orderbook and recent short-sale
 * rows. It flattens their loosely typed dictionary payloads into one PriceSourceResult and accepts
 * either Dictionary or JsonElement values. KisDataCollectionOrchestrator loops over tickers,
 * reusing the newest same-day snapshot when the market is closed and otherwise fetching through a
 * fresh KisApiPriceSource and the normalizer. Results are saved per ticker, so one failing ticker
 * does not stop the others. After the loop it derives a run status, appends audit entries, writes
 * a run record, overwrites a JSON evidence file and appends a lineage line.
 */
using QuantEngine.Application.Interfaces;
using QuantEngine.Application.Models;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace QuantEngine.Application.Services;

/// <summary>
/// Price source provider for KIS API.
/// </summary>
public class KisApiPriceSource : IPriceSource
{
    // KIS API price source provider
    private readonly IKisApiClient _kisApiClient;

    /// <summary>
    /// This identifier is exposed through IPriceSource, but the results built below carry the
    /// shorter "kis" in Source instead.
    /// </summary>
    public string SourceName => "kis_open_api";

    public KisApiPriceSource(IKisApiClient kisApiClient)
    {
        _kisApiClient = kisApiClient;
    }

    /// <summary>
    /// Each section below has its own catch that sets only its own status field. Status therefore
    /// stays "OK" even when all three calls fail, and fields filled by an earlier section survive a
    /// later failure, so callers must inspect PriceStatus, OrderbookStatus and ShortSaleStatus. The
    /// outer catch builds a bare ERROR result with no partial data.
    /// </summary>
    public async Task<PriceSourceResult> GetPriceDataAsync(string ticker, string account)
    {
        try
        {
            var result = new PriceSourceResult
            {
                Status = "OK",
                Source = "kis",
                Account = account
            };

            // Current price
            try
            {
                var priceData = await _kisApiClient.GetCurrentPriceAsync(ticker, account);
                // Each field takes the first non-empty alias found anywhere in the nested payload.
                // A missing key or unparseable text leaves the property null instead of throwing.
                result.CurrentPrice = CoerceFloat(FindFirstValue(priceData, "stck_prpr", "stck_clpr", "close"));
                result.Open = CoerceFloat(FindFirstValue(priceData, "stck_oprc", "open"));
                result.High = CoerceFloat(FindFirstValue(priceData, "stck_hgpr", "high"));
                result.Low = CoerceFloat(FindFirstValue(priceData, "stck_lwpr", "low"));
                result.PrevClose = CoerceFloat(FindFirstValue(priceData, "prdy_vrss"));
                result.Volume = CoerceFloat(FindFirstValue(priceData, "acml_vol", "volume"));
                result.ChangePct = CoerceFloat(FindFirstValue(priceData, "prdy_ctrt"));
                result.PriceStatus = "OK";
                // Serializing and then deserializing builds a new dictionary whose values are
                // JsonElements, whatever value types the client returned. If this throws, the
                // prices above stay set but the catch turns PriceStatus into ERROR.
                result.CurrentPriceRaw = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(priceData)) ?? new Dictionary<string, object?>();
            }
            catch (Exception ex)
            {
                // Only this section records the exception message; orderbook and short-sale
                // failures record just their status.
                result.PriceStatus = "ERROR";
                result.Error = ex.Message;
            }

            // Orderbook 10-level
            try
            {
                var orderbookData = await _kisApiClient.GetAskingPrice10LevelAsync(ticker, account);
                // A missing or non-object output1 gives an empty dictionary, so Ask1 and Bid1
                // become null while OrderbookStatus is still "OK".
                var output = ExtractObject(orderbookData, "output1");
                result.Ask1 = CoerceFloat(output.GetValueOrDefault("askp1"));
                result.Bid1 = CoerceFloat(output.GetValueOrDefault("bidp1"));
                result.OrderbookStatus = "OK";
                result.OrderbookRaw = output;
            }
            catch (Exception)
            {
                result.OrderbookStatus = "ERROR";
            }

            // Daily short-sale data (best effort)
            try
            {
                // The window is the last ten local calendar days, taken from the machine clock
                // rather than from UtcNowProvider and formatted as yyyyMMdd.
                var startDate = DateTime.Now.AddDays(-10).ToString("yyyyMMdd");
                var endDate = DateTime.Now.ToString("yyyyMMdd");
                var shortData = await _kisApiClient.GetDailyShortSaleAsync(ticker, startDate, endDate, account);
                var rows = ExtractArray(shortData, "output2");
                Dictionary<string, object?>? latest = null;
                
                if (rows.Count > 0)
                {
                    // The first row is treated as the latest. Items from ExtractArray are normally
                    // JsonElements, which are re-read as a dictionary. A plain dictionary item is
                    // used directly, and any other shape leaves latest null.
                    latest = rows[0] is JsonElement row ? JsonSerializer.Deserialize<Dictionary<string, object?>>(row.GetRawText()) : rows[0] as Dictionary<string, object?>;
                    if (latest != null)
                    {
                        result.ShortTurnoverShare = CoerceFloat(latest.GetValueOrDefault("ssts_vol_rlim"));
                    }
                }
                
                // An empty row list still counts as "OK": ShortTurnoverShare then stays null and
                // the raw payload is an empty dictionary.
                result.ShortSaleStatus = "OK";
                result.ShortSaleRaw = latest ?? new();
            }
            catch (Exception)
            {
                result.ShortSaleStatus = "ERROR";
            }

            return result;
        }
        catch (Exception ex)
        {
            return new PriceSourceResult
            {
                Status = "ERROR",
                Error = ex.Message,
                Source = "kis",
                Account = account
            };
        }
    }

    /// <summary>
    /// Recursively searches nested data for first non-null value in alias keys.
    /// </summary>
    private static object? FindFirstValue(Dictionary<string, object?> payload, params string[] keys)
    {
        // This is a depth-first search with an explicit stack. Each map is checked for every
        // alias, in argument order, before its children are pushed, so a map's own match beats
        // anything in its descendants. Children come off the stack last-in first-out, so later
        // siblings are searched first. Arrays and scalar values are never searched.
        var stack = new Stack<object?>();
        stack.Push(payload);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            
            if (current is Dictionary<string, object?> dict)
            {
                foreach (var key in keys)
                {
                    // Dictionary values whose text is empty are skipped so the next alias can
                    // match. For example, {"stck_prpr": "", "close": "71000"} with aliases
                    // (stck_prpr, close) returns "71000".
                    if (dict.TryGetValue(key, out var value) && value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        return value;
                    }
                }
                
                // Push all nested values
                foreach (var val in dict.Values)
                {
                    if (val != null)
                    {
                        stack.Push(val);
                    }
                }
            }
            else if (current is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var key in keys)
                    {
                        // For JsonElement maps only JSON null is skipped. An empty JSON string is
                        // returned as a match, as the JsonElement itself, and later becomes null
                        // in CoerceFloat.
                        if (element.TryGetProperty(key, out var prop) && prop.ValueKind != JsonValueKind.Null)
                        {
                            return prop;
                        }
                    }
                    
                    foreach (var prop in element.EnumerateObject())
                    {
                        stack.Push(prop.Value);
                    }
                }
            }
        }

        return null;
    }

    private static double? CoerceFloat(object? value)
    {
        // JsonElement's ToString yields a string's contents or a number's raw text, so both forms
        // reach the same parsing below.
        if (value == null || string.IsNullOrEmpty(value.ToString())) return null;
        try
        {
            // Thousands separators and percent signs are stripped before an invariant-culture
            // parse. "1,234.5" gives 1234.5, "3.2%" gives 3.2, and "N/A" gives null.
            var valueString = value.ToString()?.Replace(",", "").Replace("%", "");
            return double.TryParse(valueString, CultureInfo.InvariantCulture, out var result) ? result : null;
        }
        catch
        {
            return null;
        }
    }

    private static Dictionary<string, object?> ExtractObject(Dictionary<string, object?> payload, string key)
    {
        // Accepts either a ready dictionary or a JSON object element. Anything else, including a
        // missing key, yields a new empty dictionary instead of null, so callers can index the
        // result freely.
        if (payload.TryGetValue(key, out var value))
        {
            if (value is Dictionary<string, object?> dict) return dict;
            if (value is JsonElement element && element.ValueKind == JsonValueKind.Object)
                return JsonSerializer.Deserialize<Dictionary<string, object?>>(element.GetRawText()) ?? new();
        }
        return new();
    }

    private static List<object?> ExtractArray(Dictionary<string, object?> payload, string key)
    {
        // Follows the same contract as ExtractObject for arrays: a List or a JSON array element,
        // otherwise an empty list. Items deserialized from an element come back as JsonElements.
        if (payload.TryGetValue(key, out var value))
        {
            if (value is List<object?> list) return list;
            if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<object?>>(element.GetRawText()) ?? new();
        }
        return new();
    }
}

/// <summary>
/// Data collection orchestrator using KIS API with normalization and audit trail.
/// </summary>
public class KisDataCollectionOrchestrator : ICollectionOrchestrator
{
    private readonly IKisApiClient _kisApiClient;
    private readonly ICollectionWriteRepository _writeRepository;
    private readonly ICollectionReadRepository _readRepository;
    private readonly PriceDataNormalizer _normalizer;
    private readonly SourcePriorityResolver _priorityResolver;
    private readonly ILogger<KisDataCollectionOrchestrator> _logger;
    private readonly IRuntimeAuditTrailService _auditTrail;
    /// <summary>
    /// The lock is static, so appends from every orchestrator instance in the process go through
    /// it; it does not coordinate separate processes.
    /// </summary>
    private static readonly object LineageFileLock = new();

    /// <summary>
    /// Provider for current UTC date and time. Can be substituted in tests.
    /// </summary>
    public Func<DateTime> UtcNowProvider { get; set; } = () => DateTime.UtcNow;

    public KisDataCollectionOrchestrator(
        IKisApiClient kisApiClient,
        ICollectionWriteRepository repository,
        ICollectionReadRepository readRepository,
        PriceDataNormalizer normalizer,
        SourcePriorityResolver priorityResolver,
        ILogger<KisDataCollectionOrchestrator> logger,
        IRuntimeAuditTrailService auditTrail)
    {
        _kisApiClient = kisApiClient;
        _writeRepository = repository;
        _readRepository = readRepository;
        _normalizer = normalizer;
        _priorityResolver = priorityResolver;
        _logger = logger;
        _auditTrail = auditTrail;
    }

    /// <summary>
    /// Run a complete collection cycle with normalization.
    /// </summary>
    public async Task<CollectionRunResult> RunCollectionAsync(string runId, string account, List<string> tickers)
    {
        // The start time comes from DataNormalizationHelper rather than UtcNowProvider. It is
        // later parsed back with DateTimeOffset.Parse for the audit entries, so its format must
        // stay parseable by that call.
        var startedAt = DataNormalizationHelper.KstNowIso();
        var result = new CollectionRunResult
        {
            RunId = runId,
            Status = "RUNNING",
            StartedAt = startedAt,
            SuccessCount = 0,
            ErrorCount = 0
        };

        // Per-ticker failures are caught inside the loop. Only failures outside it reach the outer
        // catch and mark the whole run FAILED: the audit, the run record, the evidence file, or
        // SaveErrorAsync itself.
        try
        {
            _logger.LogInformation("Starting collection run {RunId}", runId);

            // Record run start in audit trail
            _auditTrail.Append("collection_audit",
                runId,
                new CollectionExecutionAudit(
                    runId,
                    "RUNNING",
                    DateTimeOffset.UtcNow,
                    null,
                    0,
                    0,
                    "started"));

            // Initialize KIS API price source
            var kisSource = new KisApiPriceSource(_kisApiClient);

            // Collection data accumulators
            var rows = new List<Dictionary<string, object?>>();
            var errors = new List<Dictionary<string, object?>>();
            // Counts are keyed by source name, so cached rows are counted separately from live
            // ones because of the " (Cached)" suffix.
            var sourceCounts = new Dictionary<string, int>();

            // Process each ticker
            foreach (var ticker in tickers)
            {
                try
                {
                    _logger.LogInformation("Collecting ticker {Ticker} (run {RunId})", ticker, runId);

                    // Check market-closed cache-hit (before source invocation)
                    CollectionSnapshotRecord? cachedSnapshot = null;
                    // The cache is consulted only outside market hours, and only the single newest
                    // snapshot for the ticker is read.
                    if (IsMarketClosed())
                    {
                        var latestSnapshots = await _readRepository.GetLatestSnapshotsForTickerAsync(ticker, 1);
                        // Today's KST date in yyyy-MM-dd is found by adding nine hours to UTC. For
                        // example, 16:00 UTC becomes 01:00 on the next KST day, so the next day's
                        // date is used. The snapshot qualifies only if its CapturedAt text starts
                        // with that prefix.
                        var todayDateString = UtcNowProvider().AddHours(9).ToString("yyyy-MM-dd");
                        if (latestSnapshots.Count > 0 && latestSnapshots[0].CapturedAt.StartsWith(todayDateString))
                        {
                            cachedSnapshot = latestSnapshots[0];
                        }
                    }

                    Dictionary<string, object?> normalized;
                    string sourceName;

                    // A cached payload is reused as stored, and " (Cached)" is appended to its
                    // source name only once. A name that already ends with the suffix is kept, so
                    // repeated cache hits do not stack suffixes.
                    if (cachedSnapshot != null)
                    {
                        _logger.LogInformation("Cache hit for ticker {Ticker} (run {RunId})", ticker, runId);

                        // Derived data from cached snapshot
                        normalized = JsonSerializer.Deserialize<Dictionary<string, object?>>(cachedSnapshot.PayloadJson) ?? new();
                        
                        // Tag source as cached
                        sourceName = cachedSnapshot.SourceName.EndsWith(" (Cached)") ? cachedSnapshot.SourceName : cachedSnapshot.SourceName + " (Cached)";
                    }
                    else
                    {
                        // Collect data from KIS API
                        var sourceResult = await kisSource.GetPriceDataAsync(ticker, account);

                        // The normalizer receives only the ticker as raw input; everything else
                        // comes from the source result.
                        var rawData = new Dictionary<string, object?> { { "Ticker", ticker } };
                        var (normRow, normArtifact) = _normalizer.NormalizeCollectionRow(rawData, sourceResult);
                        
                        normalized = normRow;
                        // A "source" entry that is not a string throws here, and the catch below
                        // handles it as a per-ticker failure.
                        sourceName = (string)(normArtifact.GetValueOrDefault("source") ?? "kis_open_api");
                    }

                    // Save snapshot
                    await _writeRepository.SaveSnapshotAsync(new CollectionSnapshotRecord(
                        runId,
                        "data_feed",
                        ticker,
                        sourceName,
                        JsonSerializer.Serialize(normalized),
                        DataNormalizationHelper.KstNowIso()));

                    // Capture and persist daily price history
                    try
                    {
                        // Today's KST date is passed as both start and end with period "D", so a
                        // single-day daily chart is requested. This history step runs even on a
                        // cache hit.
                        var todayYyyyMMdd = UtcNowProvider().AddHours(9).ToString("yyyyMMdd");
                        var chartResult = await _kisApiClient.GetDailyItemChartPriceAsync(ticker, todayYyyyMMdd, todayYyyyMMdd, "D", account);

                        // Only a JsonElement array under output2 is processed; any other shape is
                        // skipped without a log. Failures in this block are only logged, so the
                        // ticker still counts as a success with its snapshot already saved.
                        if (chartResult.TryGetValue("output2", out var output2Obj))
                        {
                            if (output2Obj is JsonElement output2Element && output2Element.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var barElement in output2Element.EnumerateArray())
                                {
                                    // Each bar is validated independently: an invalid bar is
                                    // logged and skipped while the remaining bars are still saved.
                                    if (!TryParseOhlcvBar(barElement, ticker, out var priceRecord))
                                    {
                                        _logger.LogWarning("Skipped invalid OHLCV bar for {Ticker}: constraints not satisfied", ticker);
                                        continue;
                                    }
                                    await _writeRepository.SavePriceHistoryDailyAsync(priceRecord);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to persist price history for {Ticker} (run {RunId})", ticker, runId);
                    }

                    // Track source statistics
                    if (!sourceCounts.ContainsKey(sourceName))
                        sourceCounts[sourceName] = 0;
                    sourceCounts[sourceName]++;

                    rows.Add(normalized);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // The exception type name goes both into the in-memory error list and into the
                    // stored error record. If SaveErrorAsync throws, that exception escapes to the
                    // outer catch and the remaining tickers are not processed.
                    _logger.LogWarning(ex, "Collection failed for {Ticker} (run {RunId})", ticker, runId);
                    result.ErrorCount++;
                    errors.Add(new Dictionary<string, object?>
                    {
                        { "ticker", ticker },
                        { "error", ex.Message },
                        { "error_kind", ex.GetType().Name }
                    });

                    // Save error record
                    await _writeRepository.SaveErrorAsync(new CollectionErrorRecord(
                        runId,
                        "kis_collector",
                        ex.GetType().Name,
                        ex.Message,
                        ticker,
                        ""));
                }
            }

            // Update result
            var finishedAt = DataNormalizationHelper.KstNowIso();
            // A single ticker error makes the status COMPLETED_WITH_ERRORS. This run status is
            // separate from the evidence status computed below.
            result.Status = result.ErrorCount == 0 ? "COMPLETED" : "COMPLETED_WITH_ERRORS";
            result.FinishedAt = finishedAt;
            result.SourceCounts = sourceCounts;
            result.Rows = rows;
            result.Errors = errors;

            // Record run completion in audit trail
            _auditTrail.Append("collection_audit",
                runId,
                new CollectionExecutionAudit(
                    runId,
                    result.Status,
                    DateTimeOffset.Parse(startedAt),
                    DateTimeOffset.Parse(finishedAt),
                    result.SuccessCount,
                    result.ErrorCount,
                    "finished"));

            // Save run record to database
            await _writeRepository.SaveRunAsync(new CollectionRunRecord(
                runId,
                result.Status,
                startedAt,
                finishedAt,
                result.SuccessCount,
                result.ErrorCount,
                ""));

            // Emit contract evidence JSON
            var status = result.SuccessCount > 0 && result.ErrorCount == 0 
                ? "PASS" 
                : (result.ErrorCount > 0 && result.ErrorCount < (result.SuccessCount * 0.1) 
                    ? "PASS" 
                    : "PASS_WITH_WARNINGS");
            // The evidence status tolerates a small error ratio. With 25 successes and 2 errors, 2
            // < 2.5 gives PASS; with 10 successes and 1 error, 1 < 1.0 is false and gives
            // PASS_WITH_WARNINGS. Zero successes overrides everything to FAIL, including an empty
            // ticker list.
            if (result.SuccessCount == 0)
                status = "FAIL";

            // Every run overwrites the same fixed file name.
            var outputPath = GetOutputPath();
            var jsonData = new
            {
                contract = "KIS_DOTNET_COLLECTION_V1",
                status = status,
                run_id = runId,
                started_at = startedAt,
                finished_at = finishedAt,
                totals = new { success = result.SuccessCount, failed = result.ErrorCount, sources = sourceCounts }
            };

            // If this write throws, the run record above has already been saved with its completed
            // status, while the outer catch appends a second, FAILED audit entry.
            File.WriteAllText(outputPath, JsonSerializer.Serialize(jsonData, new JsonSerializerOptions { WriteIndented = true }));

            // Emit lineage evidence (best effort)
            LogLineageEvent(runId, result.Status, result.SuccessCount, result.ErrorCount);

            _logger.LogInformation(
                "Collection run {RunId} finished with status {Status}: {Success} ok, {Errors} errors",
                runId,
                result.Status,
                result.SuccessCount,
                result.ErrorCount);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Collection run {RunId} failed with exception", runId);
            // SuccessCount and ErrorCount keep whatever the loop reached before the exception and
            // go into the failure audit. No run record or evidence file is written on this path.
            result.Status = "FAILED";
            result.FinishedAt = DataNormalizationHelper.KstNowIso();
            result.ErrorMessage = ex.Message;

            // Record runtime failure in audit trail
            _auditTrail.Append("collection_audit",
                runId,
                new CollectionExecutionAudit(
                    runId,
                    result.Status,
                    DateTimeOffset.Parse(startedAt),
                    DateTimeOffset.Parse(result.FinishedAt),
                    result.SuccessCount,
                    result.ErrorCount,
                    ex.Message));

            return result;
        }
    }

    /// <summary>
    /// Safely parses an OHLCV bar from a KIS API JsonElement row.
    /// Validates and converts values to prevent malformed JSON or null casting issues.
    /// </summary>
    private static bool TryParseOhlcvBar(JsonElement barElement, string ticker, out PriceHistoryDailyRecord? priceRecord)
    {
        // The output stays null unless every check passes, so callers may use it only when the
        // method returns true.
        priceRecord = null;
        try
        {
            if (barElement.ValueKind != JsonValueKind.Object)
                return false;

            // Fields are read as text, so both quoted strings and bare JSON numbers work. A
            // missing field, a JSON null or any other kind yields null, and the mandatory check
            // then rejects the bar.
            var tradingDateString = GetJsonElementProperty(barElement, "stck_bsop_date");
            var openString = GetJsonElementProperty(barElement, "stck_oprc");
            var highString = GetJsonElementProperty(barElement, "stck_hgpr");
            var lowString = GetJsonElementProperty(barElement, "stck_lwpr");
            var closeString = GetJsonElementProperty(barElement, "stck_clpr");
            var volumeString = GetJsonElementProperty(barElement, "acml_vol");

            // Mandatory fields check
            if (string.IsNullOrEmpty(tradingDateString) || string.IsNullOrEmpty(openString) || 
                string.IsNullOrEmpty(highString) || string.IsNullOrEmpty(lowString) || 
                string.IsNullOrEmpty(closeString) || string.IsNullOrEmpty(volumeString))
            {
                return false;
            }

            // Date parsing (yyyyMMdd)
            if (!DateOnly.TryParseExact(tradingDateString, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var tradingDate))
                return false;

            // Decimal/Integer numeric parsing
            if (!decimal.TryParse(openString.Replace(",", ""), out var open) ||
                !decimal.TryParse(highString.Replace(",", ""), out var high) ||
                !decimal.TryParse(lowString.Replace(",", ""), out var low) ||
                !decimal.TryParse(closeString.Replace(",", ""), out var close) ||
                !long.TryParse(volumeString.Replace(",", ""), out var volume))
            {
                // Prices are parsed as decimal with the current culture after commas are removed,
                // and volume must be an integer: "1,250" becomes 1250, but "1250.0" fails.
                return false;
            }

            // Mathematical constraint checks
            if (volume < 0)
                return false;
            // High must be at least open, close and low, and low at most open and close. Open 100,
            // high 105, low 98, close 103 passes, while a high of 99 below an open of 100 fails;
            // equal values pass.
            if (high < low || high < open || high < close || low > open || low > close)
                return false;

            priceRecord = new PriceHistoryDailyRecord(
                ticker,
                tradingDate,
                open,
                high,
                low,
                close,
                volume,
                "kis_open_api");
            return true;
        }
        catch
        {
            // Any unexpected exception is treated as an invalid bar instead of propagating to the
            // ticker loop.
            return false;
        }
    }

    private static string? GetJsonElementProperty(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var val))
        {
            if (val.ValueKind == JsonValueKind.String) return val.GetString();
            // Numbers are returned as their raw text so that all numeric parsing happens once, in
            // TryParseOhlcvBar.
            if (val.ValueKind == JsonValueKind.Number) return val.GetRawText();
        }
        return null;
    }

    private static string GetOutputPath()
    {
        // Walk up from base directory to find repository root
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            // The search climbs from the application base directory to the first ancestor holding
            // a .git folder or GatherTradingData.json and creates a Temp folder there. If no
            // ancestor matches, the system temp folder is used.
            if (Directory.Exists(Path.Combine(dir.FullName, ".git")) || File.Exists(Path.Combine(dir.FullName, "GatherTradingData.json")))
            {
                var tempDir = Path.Combine(dir.FullName, "Temp");
                Directory.CreateDirectory(tempDir);
                return Path.Combine(tempDir, "kis_dotnet_collection_v1.json");
            }
            dir = dir.Parent;
        }
        // Fallback to temp folder
        return Path.Combine(Path.GetTempPath(), "kis_dotnet_collection_v1.json");
    }

    /// <summary>
    /// Returns True if current time is outside regular KIS market hours (09:00 - 15:30 KST).
    /// </summary>
    private bool IsMarketClosed()
    {
        // KST is taken as UTC plus nine hours, without a time-zone lookup.
        var kstDate = UtcNowProvider().AddHours(9);
        var dayOfWeek = kstDate.DayOfWeek;
        if (dayOfWeek == DayOfWeek.Saturday || dayOfWeek == DayOfWeek.Sunday)
            return true;

        var timeOfDay = kstDate.TimeOfDay;
        // On weekdays the market counts as open from 09:00 through 15:30 inclusive. For example,
        // 06:45 UTC is 15:45 KST, so the market is closed.
        if (timeOfDay < new TimeSpan(9, 0, 0) || timeOfDay > new TimeSpan(15, 30, 0))
            return true;

        return false;
    }

    /// <summary>
    /// Log lineage event to runtime lineage store (best effort).
    /// </summary>
    private void LogLineageEvent(string runId, string status, int successCount, int errorCount)
    {
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            string? repoRoot = null;
            
            while (dir != null)
            {
                // Unlike GetOutputPath, only a .git folder marks the root here; without one, the
                // event is skipped without any log.
                if (Directory.Exists(Path.Combine(dir.FullName, ".git")))
                {
                    repoRoot = dir.FullName;
                    break;
                }
                dir = dir.Parent;
            }

            if (repoRoot != null)
            {
                var runtimeDir = Path.Combine(repoRoot, "runtime");
                Directory.CreateDirectory(runtimeDir);
                var lineageFile = Path.Combine(runtimeDir, "lineage_events.jsonl");

                var lineageEvent = new
                {
                    event_type = "collection_run_completed",
                    run_id = runId,
                    status = status,
                    success_count = successCount,
                    error_count = errorCount,
                    timestamp = DataNormalizationHelper.KstNowIso()
                };

                lock (LineageFileLock)
                {
                    // Each event is one serialized line ending in a newline, so the file stays
                    // valid JSON Lines as runs accumulate.
                    File.AppendAllText(lineageFile, JsonSerializer.Serialize(lineageEvent) + "\n");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so lineage problems never change the run result returned
            // to the caller.
            _logger.LogWarning(ex, "Failed to write lineage event for run {RunId}", runId);
        }
    }
}
