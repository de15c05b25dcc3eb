/*
 * Computes summary metrics for a backtest run from a daily series of portfolio values and a list
 * of trades. RunBacktest turns consecutive values into daily returns and derives Sharpe from their
 * mean and sample deviation. It takes maximum drawdown from a running peak and turnover and cost
 * from trade notionals, and the private helpers supply the deviation, the bps conversion and the
 * annualization. Every metric is rounded to four decimals, and fewer than two values yield zero
 * metrics with a failure status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.Domain;

public record BacktestTrade(
    string Ticker,
    DateTime EntryDate,
    DateTime ExitDate,
    decimal EntryPrice,
    decimal ExitPrice,
    int Quantity,
    decimal ReturnRate,
    decimal FeeCost
);

public record BacktestResult(
    string RunId,
    decimal SharpeRatio,
    decimal MaxDrawdown,
    decimal AnnualizedReturn,
    decimal TurnoverRate,
    decimal CostDrag,
    string GateStatus
);

public class Backtester
{
    /// <summary>
    /// The fee and slippage are added together and applied as a single 20 bps charge on total
    /// turnover.
    /// </summary>
    private static readonly decimal DefaultFeeRateBps = 15m; // 15bps
    private static readonly decimal SlippageBps = 5m;        // 5bps slippage

    /// <summary>
    /// 일별 펀드 가치 리스트와 거래 내역을 기반으로 Sharpe, MDD, 회전율, 비용 차감 수치를 계산합니다.
    /// </summary>
    public BacktestResult RunBacktest(string runId, List<decimal> dailyPortfolioValues, List<BacktestTrade> trades, decimal initialCapital)
    {
        if (dailyPortfolioValues == null || dailyPortfolioValues.Count < 2)
        {
            return new BacktestResult(runId, 0m, 0m, 0m, 0m, 0m, "FAIL_INSUFFICIENT_DATA");
        }

        // 1. 일별 수익률 산출
        var dailyReturns = new List<decimal>();
        for (int i = 1; i < dailyPortfolioValues.Count; i++)
        {
            var prev = dailyPortfolioValues[i - 1];
            var curr = dailyPortfolioValues[i];
            // A non-positive previous value gives a zero return for that day instead of a
            // division.
            var dailyReturn = prev > 0 ? (curr - prev) / prev : 0m;
            dailyReturns.Add(dailyReturn);
        }

        // 2. Sharpe Ratio 산출 (무위험 수익률 0 가정 약식, 일간 수익률 평균 / 표준편차 * sqrt(252))
        var avgReturn = dailyReturns.Average();
        var stdDev = CalculateStdDev(dailyReturns);
        // Example: a mean of 0.001 and a deviation of 0.01 give 0.1 × sqrt(252) ≈ 1.587. Zero
        // deviation, such as a flat series, gives 0.
        var annualizedSharpe = stdDev > 0 ? (avgReturn / stdDev) * (decimal)Math.Sqrt(252) : 0m;

        // 3. MDD (Maximum Drawdown) 산출
        var peak = dailyPortfolioValues[0];
        var maxDrawdown = 0m;
        foreach (var val in dailyPortfolioValues)
        {
            if (val > peak) peak = val;
            // Drawdown is a fraction of the highest value seen so far, so the values 100, 120, 90
            // give (120 − 90) / 120 = 0.25.
            var drawdown = peak > 0 ? (peak - val) / peak : 0m;
            if (drawdown > maxDrawdown) maxDrawdown = drawdown;
        }

        // 4. 회전율(Turnover Rate) 및 비용 차감(Cost Drag) 산출
        var totalTurnover = trades.Sum(t => (t.EntryPrice * t.Quantity) + (t.ExitPrice * t.Quantity));
        // Continuing the example, 2100 × 0.002 = 4.2 is added on top of the trades' own recorded
        // FeeCost values.
        var totalTransactionFees = trades.Sum(t => t.FeeCost) + (totalTurnover * FeeRateBpsToRatio(DefaultFeeRateBps + SlippageBps));
        var turnoverRate = initialCapital > 0 ? totalTurnover / initialCapital : 0m;
        var costDragRate = initialCapital > 0 ? totalTransactionFees / initialCapital : 0m;

        // 연평균 수익률 정산
        var totalReturn = (dailyPortfolioValues.Last() - dailyPortfolioValues[0]) / dailyPortfolioValues[0];
        // The number of values, not the number of returns, is passed as the day count.
        var annualizedReturn = TotalReturnToAnnualized(totalReturn, dailyPortfolioValues.Count);

        return new BacktestResult(
            RunId: runId,
            SharpeRatio: Math.Round(annualizedSharpe, 4),
            MaxDrawdown: Math.Round(maxDrawdown, 4),
            AnnualizedReturn: Math.Round(annualizedReturn, 4),
            TurnoverRate: Math.Round(turnoverRate, 4),
            CostDrag: Math.Round(costDragRate, 4),
            GateStatus: "PASS"
        );
    }

    private static decimal CalculateStdDev(List<decimal> values)
    {
        if (values.Count < 2) return 0m;
        var avg = values.Average();
        var sumSq = values.Sum(v => (v - avg) * (v - avg));
        // Sample deviation divides by n − 1, and the square root is taken in double and converted
        // back to decimal.
        return (decimal)Math.Sqrt((double)(sumSq / (values.Count - 1)));
    }

    private static decimal FeeRateBpsToRatio(decimal bps) => bps / 10000m;

    private static decimal TotalReturnToAnnualized(decimal totalReturn, int days)
    {
        if (days <= 0) return 0m;
        // A year is taken as 252 trading days. With 504 values and a total return of 0.21, this
        // gives 1.21^(1/2) − 1 = 0.10.
        var numYears = days / 252.0;
        if (numYears <= 0) return totalReturn;
        return (decimal)(Math.Pow((double)(1 + totalReturn), 1.0 / numYears) - 1.0);
    }
}
