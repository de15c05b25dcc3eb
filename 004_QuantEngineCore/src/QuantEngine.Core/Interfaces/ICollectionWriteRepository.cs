/*
 * Declares writes for collection runs, snapshots, errors and daily price-history records.
 */
using QuantEngine.Core.Models;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface ICollectionWriteRepository
    {
        Task SaveRunAsync(CollectionRunRecord run);
        /// <summary>
        /// Only runId and status are required, and the finish time and totals default to null.
        /// </summary>
        Task UpdateRunStatusAsync(string runId, string status, string? finishedAt = null, int? totalSnapshots = null, int? totalErrors = null);
        Task SaveSnapshotAsync(CollectionSnapshotRecord snapshot);
        Task SaveErrorAsync(CollectionErrorRecord error);
        Task SavePriceHistoryDailyAsync(PriceHistoryDailyRecord record);
    }
}
