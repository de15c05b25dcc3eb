/*
 * Holds one price source's result for a ticker as a mutable bag: overall status, source and
 * account, nullable numeric fields, a status string for each of the quote, orderbook and
 * short-sale parts, and the raw dictionaries behind each part.
 */
using System.Collections.Generic;

namespace QuantEngine.Core.Models
{
    /// <summary>
    /// Result of one price source for one ticker: quote, orderbook and short-sale parts, each with its own status.
    /// </summary>
    public class PriceSourceResult
    {
        public string Status { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public string? Error { get; set; }

        /// <summary>
        /// These fields are nullable, so a value the source did not supply stays null rather than
        /// reading as zero.
        /// </summary>
        public double? CurrentPrice { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? PrevClose { get; set; }
        public double? Volume { get; set; }
        public double? ChangePct { get; set; }
        public double? Ask1 { get; set; }
        public double? Bid1 { get; set; }
        public double? ShortTurnoverShare { get; set; }

        public string PriceStatus { get; set; } = string.Empty;
        public string OrderbookStatus { get; set; } = string.Empty;
        public string ShortSaleStatus { get; set; } = string.Empty;

        /// <summary>
        /// The raw dictionaries start empty rather than null, so readers can enumerate them without
        /// a null check.
        /// </summary>
        public Dictionary<string, object?> CurrentPriceRaw { get; set; } = new();
        public Dictionary<string, object?> OrderbookRaw { get; set; } = new();
        public Dictionary<string, object?> ShortSaleRaw { get; set; } = new();
    }
}
