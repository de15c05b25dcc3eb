/*
 * Combines initialization, upserts of runs and snapshots, error appends and reads in one contract
 * whose members overlap the separate schema, write and read repository interfaces.
 */
using QuantEngine.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    /// <summary>
    /// Unified data collection store interface with read and write operations.
    /// </summary>
    public interface IDataCollectionStore
    {
        Task InitializeAsync();
        Task UpsertRunAsync(CollectionRunRecord run);
        Task UpsertSnapshotAsync(CollectionSnapshotRecord snapshot);
        /// <summary>
        /// Errors are appended, while runs and snapshots are upserted.
        /// </summary>
        Task AppendErrorAsync(CollectionErrorRecord error);
        
        Task<List<CollectionRunRecord>> FetchRecentRunsAsync(int limit = 20);
        /// <summary>
        /// datasetName is optional, so callers may query by ticker alone, and the limit defaults to
        /// 10.
        /// </summary>
        Task<List<CollectionSnapshotRecord>> FetchLatestSnapshotsAsync(string ticker, string? datasetName = null, int limit = 10);
        Task<CollectionDashboardStateRecord> GetDashboardStateAsync();
    }
}
