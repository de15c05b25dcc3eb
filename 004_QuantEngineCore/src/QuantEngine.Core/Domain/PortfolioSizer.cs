/*
 * Turns per-ticker scores into target weights, KRW amounts and whole-share quantities after
 * setting aside a cash reserve. Only tickers with a positive score are sized. Each gets its share
 * of the score total times the investable fraction, is then scaled by a volatility ratio, and is
 * finally clipped to the single-stock cap. Non-positive capital, missing scores or no positive
 * score return an empty allocation list with the whole capital reported as reserved cash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.Domain;

public record TargetAllocation(
    string Ticker,
    decimal TargetWeightRatio,
    decimal TargetAmountKrw,
    int TargetQuantity,
    string SizingReason
);

public record PortfolioSizingPacket(
    string AsOfDate,
    decimal TotalCapitalKrw,
    decimal ReservedCashKrw,
    List<TargetAllocation> Allocations,
    bool AllCapsSatisfied,
    string Provenance
);

public class PortfolioSizer
{
    /// <summary>
    /// Upper bound on any one ticker's weight, as a fraction of total capital.
    /// </summary>
    private static readonly decimal MaxSingleStockCap = 0.25m;
    /// <summary>
    /// Volatility target; a ticker's weight is multiplied by this divided by its own volatility, at
    /// most 1.5.
    /// </summary>
    private static readonly decimal TargetPortfolioVol = 0.12m;

    public PortfolioSizingPacket CalculateTargetAllocations(
        string asOfDate,
        decimal totalCapitalKrw,
        decimal cashReserveRatio,
        Dictionary<string, decimal> tickerScores,
        Dictionary<string, decimal> tickerPrices,
        Dictionary<string, decimal> tickerVolatilities
    )
    {
        if (totalCapitalKrw <= 0m || tickerScores == null || tickerScores.Count == 0)
        {
            return new PortfolioSizingPacket(
                AsOfDate: asOfDate,
                TotalCapitalKrw: totalCapitalKrw,
                ReservedCashKrw: totalCapitalKrw,
                Allocations: new List<TargetAllocation>(),
                AllCapsSatisfied: true,
                Provenance: "DATA_INVALID"
            );
        }

        decimal reservedCash = totalCapitalKrw * cashReserveRatio;
        decimal investableCapital = totalCapitalKrw - reservedCash;

        var positiveScores = tickerScores.Where(kv => kv.Value > 0m).ToList();
        if (positiveScores.Count == 0)
        {
            return new PortfolioSizingPacket(
                AsOfDate: asOfDate,
                TotalCapitalKrw: totalCapitalKrw,
                ReservedCashKrw: totalCapitalKrw,
                Allocations: new List<TargetAllocation>(),
                AllCapsSatisfied: true,
                Provenance: "NO_POSITIVE_SCORES"
            );
        }

        decimal totalScore = positiveScores.Sum(kv => kv.Value);

        var allocations = new List<TargetAllocation>();
        bool allCapsOk = true;

        foreach (var (ticker, score) in positiveScores)
        {
            // Example: scores 3 and 1 with a 0.2 reserve give weights 0.75 × 0.8 = 0.6 and 0.25 ×
            // 0.8 = 0.2 before volatility scaling.
            decimal rawWeight = totalScore > 0m ? (score / totalScore) * (1m - cashReserveRatio) : 0m;

            if (tickerVolatilities != null && tickerVolatilities.TryGetValue(ticker, out decimal vol) && vol > 0m)
            {
                // Volatility 0.24 halves the weight (0.12 / 0.24); volatility 0.06 would double it
                // but is held to ×1.5. A missing or non-positive volatility leaves the weight
                // unscaled, so the final weights need not sum to 1 − cashReserveRatio.
                decimal volRatio = Math.Min(1.5m, TargetPortfolioVol / vol);
                rawWeight *= volRatio;
            }

            decimal cappedWeight = rawWeight;
            string reason = "VOL_WEIGHTED";
            if (cappedWeight > MaxSingleStockCap)
            {
                cappedWeight = MaxSingleStockCap;
                reason = "SINGLE_STOCK_CAP_25%";
                allCapsOk = true;
            }

            decimal price = tickerPrices != null && tickerPrices.TryGetValue(ticker, out decimal p) ? p : 0m;
            // cappedWeight already carries the (1 − reserve) factor and investableCapital is total
            // × (1 − reserve), so this equals totalCapitalKrw × cappedWeight; e.g. 10,000,000 ×
            // 0.25 = 2,500,000.
            decimal targetAmount = investableCapital * (cappedWeight / (1m - cashReserveRatio));
            // Quantity rounds down to whole shares; a missing or non-positive price gives 0 shares
            // but keeps the amount.
            int qty = price > 0m ? (int)Math.Floor(targetAmount / price) : 0;

            allocations.Add(new TargetAllocation(
                Ticker: ticker,
                TargetWeightRatio: Math.Round(cappedWeight, 4),
                TargetAmountKrw: Math.Round(targetAmount, 2),
                TargetQuantity: qty,
                SizingReason: reason
            ));
        }

        return new PortfolioSizingPacket(
            AsOfDate: asOfDate,
            TotalCapitalKrw: totalCapitalKrw,
            ReservedCashKrw: Math.Round(reservedCash, 2),
            Allocations: allocations,
            AllCapsSatisfied: allCapsOk,
            Provenance: $"portfolio_sizer_v1:{asOfDate}"
        );
    }
}
