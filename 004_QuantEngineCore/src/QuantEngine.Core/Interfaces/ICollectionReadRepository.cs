/*
 * Declares read queries for collection runs, their snapshots and errors, dashboard state and
 * price-history summaries, with list queries capped by a caller limit that defaults to 20, 50 or
 * 10.
 */
using QuantEngine.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface ICollectionReadRepository
    {
        Task<List<CollectionRunRecord>> GetRecentRunsAsync(int limit = 20);
        /// <summary>
        /// The nullable result lets an implementation return no record for an unknown runId.
        /// </summary>
        Task<CollectionRunRecord?> GetRunAsync(string runId);
        Task<List<CollectionSnapshotRecord>> GetRunSnapshotsAsync(string runId);
        Task<List<CollectionErrorRecord>> GetRunErrorsAsync(string runId, int limit = 50);
        Task<CollectionDashboardStateRecord> GetDashboardStateAsync();
        Task<List<CollectionSnapshotRecord>> GetLatestSnapshotsForTickerAsync(string ticker, int limit = 10);
        Task<List<PriceHistorySummaryRecord>> GetPriceHistorySummaryAsync();
    }
}
