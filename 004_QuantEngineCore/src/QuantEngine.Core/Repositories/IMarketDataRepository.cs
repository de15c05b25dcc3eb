using QuantEngine.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Repositories
{
    /// <summary>
    /// Market data (ohlcv_daily) repository contract.
    /// </summary>
    public interface IMarketDataRepository
    {
        // ------------------------------------------------------------------ Read

        /// <summary>Returns all bars for a stock, optionally filtered by source.</summary>
        Task<IReadOnlyList<MarketDataSnapshot>> GetByStockIdAsync(
            int stockId,
            int? sourceId = null,
            DateTime? start = null,
            DateTime? end = null);

        /// <summary>Returns the most recent bar for a stock.</summary>
        Task<MarketDataSnapshot?> GetLatestByTickerAsync(string ticker, int? sourceId = null);

        /// <summary>Returns a dictionary of stock_id → latest bar.</summary>
        Task<Dictionary<int, MarketDataSnapshot>> GetLatestByStockIdsAsync(
            IEnumerable<int> stockIds,
            DateTime? asOf = null);

        // ------------------------------------------------------------------ Write

        /// <summary>Inserts or replaces a single OHLCV bar.</summary>
        Task<int> InsertAsync(MarketDataSnapshot snapshot);

        /// <summary>Inserts or replaces multiple OHLCV bars.</summary>
        Task<IReadOnlyList<int>> InsertBatchAsync(IEnumerable<MarketDataSnapshot> snapshots);

        /// <summary>Replaces an existing bar by id.</summary>
        Task<bool> UpdateAsync(int marketDataId, MarketDataSnapshot updated);

        // ------------------------------------------------------------------ Validation

        /// <summary>
        /// Scans the requested date range and returns any calendar dates for which
        /// no OHLCV row exists for the given stock.
        /// </summary>
        Task<List<DateTime>> ValidateCompletenessAsync(
            int                 stockId,      
            DateTime            start,        
            DateTime            end);         

        /// <summary>
        /// Returns OHLCV bars whose close_price deviates more than
        /// <paramref name="stdDevThreshold"/> standard deviations from the rolling
        /// 20-day close price mean for the same stock.
        /// </summary>
        Task<List<MarketDataOutlier>> DetectOutliersAsync(
            int    stockId,
            DateTime start,
            DateTime end,
            double stdDevThreshold = 3.0);
    }
}
