/*
 * Appends domain-keyed payloads, reads per-domain snapshots and records waterfall execution steps
 * and shadow ledger entries, each keyed by runId and ticker.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IPostgresqlHistoryStore
    {
        /// <summary>
        /// Returns an int for each append, while the two record methods return a long.
        /// </summary>
        Task<int> AppendAsync(string domain, IDictionary<string, object> payload);
        Task<IReadOnlyList<IDictionary<string, object>>> SnapshotAsync(string domain, int limit = 500);
        Task<long> RecordWaterfallExecutionAsync(string runId, string ticker, int rank, string stage, string action, int targetQty, decimal? targetPrice, decimal? bidAskSpreadBps, decimal? slippageBps, string status, string rationale);
        /// <summary>
        /// A shadow entry stores the gate and reason that blocked the trade together with a price
        /// and quantity, and the Tp and Sl prices may be null.
        /// </summary>
        Task<long> RecordShadowLedgerAsync(string runId, string ticker, string blockedGate, string blockedReason, decimal shadowPrice, int shadowQty, decimal? shadowTpPrice, decimal? shadowSlPrice);
    }
}
