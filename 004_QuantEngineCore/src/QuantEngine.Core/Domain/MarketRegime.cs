/*
 * Classifies a market index into one of four trend/volatility regimes from its price history,
 * listed oldest to newest. The latest price is compared with an average of up to 200 prices to get
 * the trend. The standard deviation of the last 19 daily returns, annualized, gives the
 * volatility. Fewer than 20 prices skip all of this and return SIDEWAYS with zeroed figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.Domain;

public record MarketRegimeResult(
    string AsOfDate,
    MarketRegimeType Regime,
    decimal Sma200,
    decimal CurrentIndexPrice,
    decimal Volatility20d,
    string Provenance
);

public class MarketRegimeDetector
{
    /// <summary>
    /// Annualized volatility at or above 0.20 counts as high; e.g. a daily return deviation of
    /// 0.0126 gives 0.0126 × √252 ≈ 0.200, just reaching it.
    /// </summary>
    private static readonly decimal HighVolThreshold = 0.20m;

    public MarketRegimeResult DetectRegime(string asOfDate, List<decimal> indexPrices)
    {
        if (indexPrices == null || indexPrices.Count < 20)
        {
            return new MarketRegimeResult(
                AsOfDate: asOfDate,
                Regime: MarketRegimeType.SIDEWAYS,
                Sma200: 0m,
                CurrentIndexPrice: 0m,
                Volatility20d: 0m,
                Provenance: "DATA_INSUFFICIENT"
            );
        }

        decimal current = indexPrices.Last();
        // With fewer than 200 prices this averages every price given, so Sma200 is then a shorter
        // average.
        decimal sma200 = indexPrices.Count >= 200
            ? indexPrices.TakeLast(200).Average()
            : indexPrices.Average();

        var recent20 = indexPrices.TakeLast(20).ToList();
        var returns = new List<decimal>();
        // 20 prices give 19 simple returns; a non-positive previous price yields a 0 return rather
        // than a division by it.
        for (int i = 1; i < recent20.Count; i++)
        {
            decimal prev = recent20[i - 1];
            decimal curr = recent20[i];
            returns.Add(prev > 0 ? (curr - prev) / prev : 0m);
        }

        decimal avgRet = returns.Average();
        decimal variance = returns.Sum(r => (r - avgRet) * (r - avgRet));
        // Sample variance with an n − 1 divisor, routed through double because decimal has no
        // square root.
        decimal stdDev = (decimal)Math.Sqrt((double)(returns.Count > 1 ? variance / (returns.Count - 1) : 0m));
        decimal volatility = stdDev * (decimal)Math.Sqrt(252);

        // A price equal to the average counts as bull; SIDEWAYS only comes from the
        // insufficient-data path.
        bool isBull = current >= sma200;
        bool isHighVol = volatility >= HighVolThreshold;

        MarketRegimeType regime;
        if (isBull && !isHighVol)
        {
            regime = MarketRegimeType.BULL_LOW_VOL;
        }
        else if (isBull && isHighVol)
        {
            regime = MarketRegimeType.BULL_HIGH_VOL;
        }
        else if (!isBull && !isHighVol)
        {
            regime = MarketRegimeType.BEAR_LOW_VOL;
        }
        else
        {
            regime = MarketRegimeType.BEAR_HIGH_VOL;
        }

        return new MarketRegimeResult(
            AsOfDate: asOfDate,
            Regime: regime,
            Sma200: Math.Round(sma200, 4),
            CurrentIndexPrice: Math.Round(current, 4),
            Volatility20d: Math.Round(volatility, 4),
            Provenance: $"regime_detector_v1:{asOfDate}"
        );
    }
}
