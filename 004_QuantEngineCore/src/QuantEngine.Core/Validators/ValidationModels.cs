/*
 * Plain records for validation findings: an outlier ties one field value of a market data row to
 * its z-score, and a duplicate check carries groups of row ids, each with one RecordedAt and a
 * reason.
 */
using System;
using System.Collections.Generic;

namespace QuantEngine.Core.Validators
{
    /// <summary>
    /// Record representing an outlier detection.
    /// </summary>
    public record OutlierRecord
    {
        public int MarketDataId { get; init; }
        public DateTime RecordedAt { get; init; }
        public string Field { get; init; } = string.Empty;
        public decimal Value { get; init; }
        public double ZScore { get; init; }
    }

    /// <summary>
    /// Result of duplicate check.
    /// </summary>
    public record DuplicateCheckResult
    {
        public bool IsValid { get; init; }
        public double Score { get; init; }
        public List<DuplicateGroup> Duplicates { get; init; } = new();
        /// <summary>
        /// Derived from Duplicates, so it counts groups, not rows: one group holding three ids adds
        /// one.
        /// </summary>
        public int Count => Duplicates.Count;
        public string Message { get; init; } = string.Empty;
    }

    /// <summary>
    /// Group of duplicate records.
    /// </summary>
    public record DuplicateGroup
    {
        public List<int> MarketDataIds { get; init; } = new();
        public DateTime RecordedAt { get; init; }
        public string Reason { get; init; } = string.Empty;
    }
}
