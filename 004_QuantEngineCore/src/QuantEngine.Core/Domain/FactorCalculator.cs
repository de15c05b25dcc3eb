/*
 * Computes seven price-based factors for one stock from daily bars, two of them measured against
 * an index series. CalculateFactors normalizes both bar lists first, sorting by TradeDate and
 * keeping one bar per date, then passes the cleaned lists to each private helper. Each helper
 * reads from the end of its list, so the newest bar is "now". When history is too short, each
 * helper returns a fallback: 0, or 1.0 for beta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Core.Domain;

public record FactorOutputs(
    double Momentum20D,
    double Momentum60D,
    double Momentum120D,
    double Atr20Pct,
    double StDev20D,
    double Beta60D,
    double Rs20D
);

public static class FactorCalculator
{
    public static FactorOutputs CalculateFactors(List<PriceHistoryDailyRecord> stockBars, List<PriceHistoryDailyRecord> indexBars)
    {
        // Too few stock bars gives zeros everywhere except beta, which uses the same 1.0 fallback
        // as its helper.
        if (stockBars == null || stockBars.Count < 2)
        {
            return new FactorOutputs(0, 0, 0, 0, 0, 1.0, 0);
        }

        // Normalize and sort bars
        var normStock = NormalizeBars(stockBars);
        // A null or empty index list becomes an empty list here, so beta falls back to 1.0 and RS
        // to 0.
        var normIndex = NormalizeBars(indexBars);

        // Basic Momentum
        double mom20 = CalculateMomentum(normStock, 20);
        double mom60 = CalculateMomentum(normStock, 60);
        double mom120 = CalculateMomentum(normStock, 120);

        // ATR20% (Normalized)
        double atr20Pct = CalculateAtr20Pct(normStock);

        // Price StDev 20D
        double stDev20 = CalculatePriceStDev20D(normStock);

        // Beta 60D (vs Index)
        double beta60 = CalculateBeta60D(normStock, normIndex);

        // RS 20D (vs Index)
        double rs20 = CalculateRs20D(normStock, normIndex);

        return new FactorOutputs(mom20, mom60, mom120, atr20Pct, stDev20, beta60, rs20);
    }

    private static List<PriceHistoryDailyRecord> NormalizeBars(List<PriceHistoryDailyRecord> bars)
    {
        if (bars == null || bars.Count == 0) return new List<PriceHistoryDailyRecord>();
        // OrderBy is stable, so g.Last() keeps the last duplicate-date bar in input order. Unique
        // dates also stop the later ToDictionary calls from throwing on duplicate keys.
        return bars.OrderBy(b => b.TradeDate)
                   .GroupBy(b => b.TradeDate)
                   .Select(g => g.Last())
                   .ToList();
    }

    private static double CalculateMomentum(List<PriceHistoryDailyRecord> bars, int period)
    {
        // Needs period + 1 bars. For period 20, a last close of 110 against 100 at bars[^21] gives
        // 10.
        if (bars.Count <= period) return 0;
        double current = (double)bars[^1].Close;
        double past = (double)bars[^(period + 1)].Close;
        if (past <= 0 || double.IsNaN(past) || double.IsInfinity(past)) return 0;
        return ((current - past) / past) * 100;
    }

    private static double CalculateAtr20Pct(List<PriceHistoryDailyRecord> bars)
    {
        if (bars.Count < 21) return 0;

        var trs = new List<double>();
        // Covers the last 20 bars. Requiring 21 bars keeps i - 1 valid for the previous close.
        for (int i = bars.Count - 20; i < bars.Count; i++)
        {
            double h = (double)bars[i].High;
            double l = (double)bars[i].Low;
            double pc = (double)bars[i - 1].Close;
            
            // True range takes the largest of the day's range and the gaps from the previous
            // close. For example, H 105, L 100 and previous close 95 give 10.
            double tr = Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));
            trs.Add(tr);
        }

        double avgTr = trs.Average();
        double currPrice = (double)bars[^1].Close;
        if (currPrice <= 0 || double.IsNaN(currPrice) || double.IsInfinity(currPrice)) return 0;
        return (avgTr / currPrice) * 100;
    }

    private static double CalculatePriceStDev20D(List<PriceHistoryDailyRecord> bars)
    {
        if (bars.Count < 20) return 0;
        var last20 = bars.Skip(bars.Count - 20).Select(b => (double)b.Close).ToList();
        double avg = last20.Average();
        double sumSq = last20.Sum(val => Math.Pow(val - avg, 2));
        // Sample standard deviation (n - 1) of raw closes, in price units rather than returns.
        return Math.Sqrt(sumSq / (last20.Count - 1));
    }

    private static double CalculateBeta60D(List<PriceHistoryDailyRecord> stock, List<PriceHistoryDailyRecord> index)
    {
        if (stock.Count < 61 || index.Count < 61) return 1.0;

        var stockMap = stock.ToDictionary(b => b.TradeDate);
        var indexMap = index.ToDictionary(b => b.TradeDate);

        // Only dates present in both series are kept, so each stock return pairs with the index
        // return over the same interval. A gap in either series makes one return span several
        // bars.
        var commonDates = stockMap.Keys.Intersect(indexMap.Keys).OrderBy(d => d).ToList();
        if (commonDates.Count < 61) return 1.0;

        var alignedStock = commonDates.Select(d => stockMap[d]).ToList();
        var alignedIndex = commonDates.Select(d => indexMap[d]).ToList();

        var stockReturns = new List<double>();
        var indexReturns = new List<double>();

        // At least 61 common dates exist here, so this covers exactly the last 60 return
        // intervals.
        for (int i = Math.Max(1, alignedStock.Count - 60); i < alignedStock.Count; i++)
        {
            double stockPast = (double)alignedStock[i - 1].Close;
            double stockNow = (double)alignedStock[i].Close;
            double indexPast = (double)alignedIndex[i - 1].Close;
            double indexNow = (double)alignedIndex[i].Close;

            // Pairs are added or skipped together, which keeps both lists the same length for the
            // covariance loop.
            if (stockPast > 0 && indexPast > 0)
            {
                stockReturns.Add((stockNow - stockPast) / stockPast);
                indexReturns.Add((indexNow - indexPast) / indexPast);
            }
        }

        if (stockReturns.Count < 10) return 1.0;

        double avgS = stockReturns.Average();
        double avgI = indexReturns.Average();

        double covariance = 0;
        double varianceI = 0;

        for (int i = 0; i < stockReturns.Count; i++)
        {
            double ds = stockReturns[i] - avgS;
            double di = indexReturns[i] - avgI;
            covariance += ds * di;
            varianceI += di * di;
        }

        if (varianceI <= 0) return 1.0;
        // The shared n divisor cancels, so raw sums suffice. If stock returns are always twice the
        // index returns, then ds = 2·di and beta = 2.
        return covariance / varianceI;
    }

    private static double CalculateRs20D(List<PriceHistoryDailyRecord> stock, List<PriceHistoryDailyRecord> index)
    {
        if (stock.Count < 21 || index.Count < 21) return 0;

        var stockMap = stock.ToDictionary(b => b.TradeDate);
        var indexMap = index.ToDictionary(b => b.TradeDate);

        var commonDates = stockMap.Keys.Intersect(indexMap.Keys).OrderBy(d => d).ToList();
        if (commonDates.Count < 21) return 0;

        var alignedStock = commonDates.Select(d => stockMap[d]).ToList();
        var alignedIndex = commonDates.Select(d => indexMap[d]).ToList();

        double stockNow = (double)alignedStock[^1].Close;
        // ^21 is 20 common dates before the latest one.
        double stockPast = (double)alignedStock[^21].Close;
        double indexNow = (double)alignedIndex[^1].Close;
        double indexPast = (double)alignedIndex[^21].Close;

        if (stockPast <= 0 || indexPast <= 0) return 0;

        double stockRet = ((stockNow - stockPast) / stockPast) * 100;
        double indexRet = ((indexNow - indexPast) / indexPast) * 100;

        // The difference is in percentage points. For example, a stock up 8% against an index up
        // 3% gives 5.
        return stockRet - indexRet;
    }
}
