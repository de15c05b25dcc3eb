/*
 * Loads a gathered trading data JSON file into a collection run. It records the run as RUNNING,
 * saves one snapshot per parsed row, then sets the final status and counts. Each snapshot is the
 * whole row serialized to JSON and stamped with the run's start time.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

public sealed class JsonSeedIngestionService
{
    private readonly GatherTradingDataParser _parser;
    private readonly ICollectionWriteRepository _repository;
    private readonly ILogger<JsonSeedIngestionService> _logger;

    public JsonSeedIngestionService(GatherTradingDataParser parser, ICollectionWriteRepository repository, ILogger<JsonSeedIngestionService> logger)
    {
        _parser = parser; _repository = repository; _logger = logger;
    }

    public async Task<CollectionRunResult> IngestAsync(string jsonPath, string runId)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var rows = _parser.ParseGatherTradingData(jsonPath);
        await _repository.SaveRunAsync(new CollectionRunRecord(runId, "RUNNING", startedAt.ToString("O"), null, rows.Count, 0, ""));
        var errors = 0;
        foreach (var row in rows)
        {
            // Rows without a usable Ticker are counted as errors and skipped. The parser stores
            // raw JSON text, so the surrounding quotes are trimmed; for example, "ABC" with quotes
            // becomes ABC.
            if (!row.TryGetValue("Ticker", out var ticker) || string.IsNullOrWhiteSpace(ticker?.ToString())) { errors++; continue; }
            var tickerText = ticker.ToString()!.Trim('"');
            await _repository.SaveSnapshotAsync(new CollectionSnapshotRecord(runId, "data_feed", tickerText, "json_seed", JsonSerializer.Serialize(row), startedAt.ToString("O"), ""));
        }
        var finishedAt = DateTimeOffset.UtcNow;
        // An empty run is reported as COMPLETED_WITH_ERRORS even with zero errors. If a snapshot
        // save throws, this point is never reached and the run stays RUNNING.
        var status = rows.Count > 0 && errors == 0 ? "COMPLETED" : "COMPLETED_WITH_ERRORS";
        await _repository.UpdateRunStatusAsync(runId, status, finishedAt.ToString("O"), rows.Count - errors, errors);
        _logger.LogInformation("JSON seed ingestion {RunId} completed: {Snapshots} snapshots, {Errors} errors", runId, rows.Count - errors, errors);
        return new CollectionRunResult { RunId = runId, Status = status, StartedAt = startedAt.ToString("O"), FinishedAt = finishedAt.ToString("O"), SuccessCount = rows.Count - errors, ErrorCount = errors, Rows = rows };
    }
}
