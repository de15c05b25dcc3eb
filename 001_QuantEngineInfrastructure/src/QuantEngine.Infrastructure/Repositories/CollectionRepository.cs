/*
 * Stores and reads collection runs, per-ticker snapshots, collection errors and daily price rows
 * in PostgreSQL through Dapper. Every public method goes through one of three private helpers, and
 * each helper opens a fresh connection from the factory and disposes it when the call ends, so no
 * connection or transaction is shared between calls. Runs and snapshots are written as upserts
 * keyed on their primary keys, so writing them again updates the row in place. Error rows are only
 * ever appended. Timestamps are passed and stored as text.
 */
using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;

namespace QuantEngine.Infrastructure.Repositories;

/// <summary>
/// Unified repository for KIS collection runs, snapshots, and errors.
/// Implements both read and write interfaces for collection management.
/// </summary>
public class CollectionRepository : ICollectionReadRepository, ICollectionWriteRepository
{
    private readonly IDbConnectionFactory _connectionFactory;

    public CollectionRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Runs a statement on its own connection and discards the affected-row count. An UPDATE that
    /// matches no row therefore completes silently.
    /// </summary>
    private async Task ExecuteAsync(string sql, object? param = null)
    {
        using var conn = _connectionFactory.CreateConnection();
        await conn.ExecuteAsync(sql, param);
    }

    /// <summary>
    /// Materializes all rows into a list before the connection is disposed. An empty result gives
    /// an empty list, not null.
    /// </summary>
    private async Task<List<T>> QueryListAsync<T>(string sql, object? param = null)
    {
        using var conn = _connectionFactory.CreateConnection();
        return (await conn.QueryAsync<T>(sql, param)).ToList();
    }

    /// <summary>
    /// Despite the name, this uses QueryFirstOrDefault, so several matching rows return the first
    /// one instead of throwing, and no rows return default (null for the record types used here).
    /// </summary>
    private async Task<T?> QuerySingleOrDefaultAsync<T>(string sql, object? param = null)
    {
        using var conn = _connectionFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<T>(sql, param);
    }

    /// <summary>
    /// On a run_id conflict, every column except started_at is overwritten, so the first save fixes
    /// the start time. For example, saving run "r1" as running and then as done keeps the original
    /// started_at and replaces status, counts and updated_at.
    /// </summary>
    public async Task SaveRunAsync(CollectionRunRecord run)
    {
        await ExecuteAsync(@"
                INSERT INTO quantengine.kis_collection_runs (run_id, status, started_at, finished_at, total_snapshots, total_errors, updated_at)
                VALUES (@RunId, @Status, @StartedAt, @FinishedAt, @TotalSnapshots, @TotalErrors, @UpdatedAt)
                ON CONFLICT (run_id) DO UPDATE SET
                    status = EXCLUDED.status,
                    finished_at = EXCLUDED.finished_at,
                    total_snapshots = EXCLUDED.total_snapshots,
                    total_errors = EXCLUDED.total_errors,
                    updated_at = EXCLUDED.updated_at", run);
    }

    /// <summary>
    /// Each COALESCE keeps the stored value when its argument is null, so passing only a status
    /// leaves finished_at and the totals unchanged. Status and updated_at are always overwritten.
    /// updated_at is the current UTC time in round-trip ("o") format. An unknown runId updates
    /// nothing and raises no error.
    /// </summary>
    public async Task UpdateRunStatusAsync(string runId, string status, string? finishedAt = null, int? totalSnapshots = null, int? totalErrors = null)
    {
        await ExecuteAsync(@"
                UPDATE quantengine.kis_collection_runs
                SET status = @Status, finished_at = COALESCE(@FinishedAt, finished_at), total_snapshots = COALESCE(@TotalSnapshots, total_snapshots),
                    total_errors = COALESCE(@TotalErrors, total_errors), updated_at = @UpdatedAt
                WHERE run_id = @RunId",
            new { runId, status, finishedAt, totalSnapshots, totalErrors, updatedAt = DateTime.UtcNow.ToString("o") });
    }

    /// <summary>
    /// At most one snapshot exists per (run_id, ticker, source_name). A repeat save replaces
    /// payload_json and captured_at but keeps the first dataset_name and created_at.
    /// </summary>
    public async Task SaveSnapshotAsync(CollectionSnapshotRecord snapshot)
    {
        await ExecuteAsync(@"
                INSERT INTO quantengine.kis_collection_snapshots (run_id, dataset_name, ticker, source_name, payload_json, captured_at, created_at)
                VALUES (@RunId, @DatasetName, @Ticker, @SourceName, @PayloadJson, @CapturedAt, @CreatedAt)
                ON CONFLICT (run_id, ticker, source_name) DO UPDATE SET
                    payload_json = EXCLUDED.payload_json,
                    captured_at = EXCLUDED.captured_at", snapshot);
    }

    /// <summary>
    /// This is a plain insert against a serial id, so identical errors are stored as separate rows.
    /// </summary>
    public async Task SaveErrorAsync(CollectionErrorRecord error)
    {
        await ExecuteAsync(@"
                INSERT INTO quantengine.kis_collection_errors (run_id, source_name, error_kind, error_message, ticker, created_at)
                VALUES (@RunId, @SourceName, @ErrorKind, @ErrorMessage, @Ticker, @CreatedAt)", error);
    }

    /// <summary>
    /// started_at is TEXT, so the DESC order is string order. That matches time order only while
    /// every value uses one fixed-width format.
    /// </summary>
    public async Task<List<CollectionRunRecord>> GetRecentRunsAsync(int limit = 20)
    {
        return await QueryListAsync<CollectionRunRecord>(@"
                SELECT run_id as RunId, status, started_at as StartedAt, finished_at as FinishedAt,
                       total_snapshots as TotalSnapshots, total_errors as TotalErrors, updated_at as UpdatedAt
                FROM quantengine.kis_collection_runs
                ORDER BY started_at DESC
                LIMIT @Limit", new { limit });
    }

    public async Task<CollectionRunRecord?> GetRunAsync(string runId)
    {
        return await QuerySingleOrDefaultAsync<CollectionRunRecord>(@"
                SELECT run_id as RunId, status, started_at as StartedAt, finished_at as FinishedAt,
                       total_snapshots as TotalSnapshots, total_errors as TotalErrors, updated_at as UpdatedAt
                FROM quantengine.kis_collection_runs
                WHERE run_id = @RunId", new { runId });
    }

    /// <summary>
    /// Returns every snapshot of the run, unpaged and newest capture first. An unknown run gives an
    /// empty list.
    /// </summary>
    public async Task<List<CollectionSnapshotRecord>> GetRunSnapshotsAsync(string runId)
    {
        return await QueryListAsync<CollectionSnapshotRecord>(@"
                SELECT run_id as RunId, dataset_name as DatasetName, ticker, source_name as SourceName,
                       payload_json as PayloadJson, captured_at as CapturedAt, created_at as CreatedAt
                FROM quantengine.kis_collection_snapshots
                WHERE run_id = @RunId
                ORDER BY captured_at DESC", new { runId });
    }

    /// <summary>
    /// Returns at most limit errors for the run, newest first by text-ordered created_at.
    /// </summary>
    public async Task<List<CollectionErrorRecord>> GetRunErrorsAsync(string runId, int limit = 50)
    {
        return await QueryListAsync<CollectionErrorRecord>(@"
                SELECT run_id as RunId, source_name as SourceName, error_kind as ErrorKind,
                       error_message as ErrorMessage, ticker as Ticker, created_at as CreatedAt
                FROM quantengine.kis_collection_errors
                WHERE run_id = @RunId
                ORDER BY created_at DESC
                LIMIT @Limit", new { runId, limit });
    }

    /// <summary>
    /// Builds the dashboard from three separate queries, each on its own connection, so rows
    /// written between them can make the parts slightly inconsistent.
    /// </summary>
    public async Task<CollectionDashboardStateRecord> GetDashboardStateAsync()
    {
        // With no runs yet, lastRun is null and the three Last* fields of the result become null.
        var lastRun = await QuerySingleOrDefaultAsync<CollectionRunRecord>(@"
                SELECT run_id as RunId, status, started_at as StartedAt, finished_at as FinishedAt,
                       total_snapshots as TotalSnapshots, total_errors as TotalErrors, updated_at as UpdatedAt
                FROM quantengine.kis_collection_runs
                ORDER BY started_at DESC
                LIMIT 1");

        // SUM over an empty table yields NULL, and COALESCE turns that into 0. The aliases are
        // quoted so PostgreSQL keeps their casing, which the dynamic member access on stats relies
        // on. The totals add up the stored per-run counts and do not count snapshot or error rows
        // directly.
        var stats = await QuerySingleOrDefaultAsync<dynamic>(@"
                SELECT
                    COALESCE(SUM(total_snapshots), 0)::int as ""TotalSnapshots"",
                    COALESCE(SUM(total_errors), 0)::int as ""TotalErrors""
                FROM quantengine.kis_collection_runs");

        // Takes the five newest errors across all runs.
        var recentErrors = await QueryListAsync<CollectionErrorRecord>(@"
                SELECT run_id as RunId, source_name as SourceName, error_kind as ErrorKind,
                       error_message as ErrorMessage, ticker as Ticker, created_at as CreatedAt
                FROM quantengine.kis_collection_errors
                ORDER BY created_at DESC
                LIMIT 5");

        return new CollectionDashboardStateRecord(
            LastRunId: lastRun?.RunId,
            LastRunStatus: lastRun?.Status,
            LastFinishedAt: lastRun?.FinishedAt,
            TotalSnapshots: stats?.TotalSnapshots ?? 0,
            TotalErrors: stats?.TotalErrors ?? 0,
            RecentErrors: recentErrors);
    }

    /// <summary>
    /// Returns the most recent snapshots for one ticker across runs, capped at limit.
    /// </summary>
    public async Task<List<CollectionSnapshotRecord>> GetLatestSnapshotsForTickerAsync(string ticker, int limit = 10)
    {
        return await QueryListAsync<CollectionSnapshotRecord>(@"
                SELECT run_id as RunId, dataset_name as DatasetName, ticker, source_name as SourceName,
                       payload_json as PayloadJson, captured_at as CapturedAt, created_at as CreatedAt
                FROM quantengine.kis_collection_snapshots
                WHERE ticker = @Ticker
                ORDER BY captured_at DESC
                LIMIT @Limit", new { ticker, limit });
    }

    /// <summary>
    /// Converts TradeDate to midnight of that date. A null provenance becomes the empty JSON object
    /// "{}" before the jsonb cast. ON CONFLICT DO NOTHING means the first row stored for a ticker
    /// and date wins, and later saves with different prices are ignored without error.
    /// </summary>
    public async Task SavePriceHistoryDailyAsync(PriceHistoryDailyRecord record)
    {
        await ExecuteAsync(@"
                INSERT INTO quantengine.price_history_daily (ticker, trade_date, open, high, low, close, volume, source, provenance)
                VALUES (@Ticker, @TradeDate, @Open, @High, @Low, @Close, @Volume, @Source, @Provenance::jsonb)
                ON CONFLICT (ticker, trade_date) DO NOTHING",
            new
            {
                record.Ticker,
                TradeDate = record.TradeDate.ToDateTime(TimeOnly.MinValue),
                record.Open,
                record.High,
                record.Low,
                record.Close,
                record.Volume,
                record.Source,
                Provenance = record.ProvenanceJson ?? "{}"
            });
    }

    /// <summary>
    /// Returns one row per ticker with its row count and first and last trade dates, sorted by
    /// ticker. An empty table gives an empty list.
    /// </summary>
    public async Task<List<PriceHistorySummaryRecord>> GetPriceHistorySummaryAsync()
    {
        return await QueryListAsync<PriceHistorySummaryRecord>(@"
                SELECT ticker AS Ticker, count(*)::int AS RowCount, min(trade_date) AS FirstDate, max(trade_date) AS LastDate
                FROM quantengine.price_history_daily
                GROUP BY ticker
                ORDER BY ticker", new { });
    }
}
