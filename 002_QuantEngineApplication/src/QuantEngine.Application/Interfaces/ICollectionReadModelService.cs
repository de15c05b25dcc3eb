/*
 * Read side of collection runs: dashboard state, recent runs, one run's snapshots and errors, a
 * ticker's latest snapshots, and price history summaries.
 */
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Interfaces;

public interface ICollectionReadModelService
{
    Task<CollectionDashboardStateRecord> GetDashboardStateAsync();
    Task<List<CollectionRunRecord>> GetRecentRunsAsync(int limit = 20);
    Task<List<CollectionSnapshotRecord>> GetRunSnapshotsAsync(string runId);
    /// <summary>
    /// Omitted limits default to 20 runs, 50 errors and 10 snapshots per ticker.
    /// </summary>
    Task<List<CollectionErrorRecord>> GetRunErrorsAsync(string runId, int limit = 50);
    Task<List<CollectionSnapshotRecord>> GetLatestSnapshotsForTickerAsync(string ticker, int limit = 10);
    Task<List<PriceHistorySummaryRecord>> GetPriceHistorySummaryAsync();
}
