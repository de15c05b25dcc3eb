using QuantEngine.Core.Models;
using System;
using System.Threading.Tasks;

namespace QuantEngine.Core.Validators
{
    /// <summary>
    /// Data quality validator contract.
    /// </summary>
    public interface IDataQualityValidator
    {
        /// <summary>Validates completeness of a given data request result set.</summary>
        Task<DataQualityReport> ValidateAsync(
            int      stockId,
            DateTime start,
            DateTime end);

        /// <summary>
        /// Checks for missing trading days in the requested date range relative
        /// to the market calendar.
        /// </summary>
        Task<CompletenessCheckResult> CheckCompletenessAsync(
            int      stockId,
            DateTime start,
            DateTime end);

        /// <summary>
        /// Verifies that the data is as fresh as expected (i.e. the most recent
        /// trading day's bar is present given current time and market hours).
        /// </summary>
        Task<FreshnessCheckResult> CheckFreshnessAsync(int stockId);

        /// <summary>
        /// Checks logical consistency across related records:
        /// - High >= Low for all bars
        /// - Close >= Low and Close <= High for all bars
        /// - Open >= Low and Open <= High for all bars
        /// - Volume >= 0
        /// </summary>
        Task<ConsistencyCheckResult> CheckConsistencyAsync(
            int      stockId,
            DateTime start,
            DateTime end);

        /// <summary>
        /// Flags price bars whose close price deviates more than
        /// <paramref name="stdDevThreshold"/> standard deviations from
        /// the 20-day rolling mean close price.
        /// </summary>
        Task<OutlierCheckResult> CheckOutliersAsync(
            int    stockId,
            DateTime start,
            DateTime end,
            double stdDevThreshold = 3.0);

        /// <summary>
        /// Scans for duplicate (stock_id, source_id, trading_date) combinations
        /// that would cause the unique constraint to reject a bulk load.
        /// </summary>
        Task<DuplicateCheckResult> CheckDuplicatesAsync(
            int      stockId,
            DateTime start,
            DateTime end);
    }
}
