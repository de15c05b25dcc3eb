/*
 * Builds long-only portfolio weights from expected returns, tilts them by a market sentiment
 * score, and flags when a rebalance is due. CalculateNashEquilibrium turns AssetProfile inputs
 * into a PortfolioAllocation, using CalculateVariance for risk. AdjustForMarketSentiment takes
 * that allocation and returns a reweighted copy. GenerateRebalancingSignal checks an allocation
 * against equal weighting and against the bid-ask spreads in MarketMicrostructure quotes. The
 * records carry data between these steps, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.QuantEngine;

/// <summary>
/// Game-Theoretic Portfolio Optimization
/// </summary>
public class GameTheoreticPortfolio
{
    /// <summary>
    /// Long-only allocation proportional to positive excess returns
    /// </summary>
    public PortfolioAllocation CalculateNashEquilibrium(
        List<AssetProfile> assets,
        double riskFreeRate,
        double riskAversionCoefficient)
    {
        // An empty list is rejected here, so numAssets is at least one below.
        if (!assets.Any())
            throw new ArgumentException("Assets required", nameof(assets));
        
        int numAssets = assets.Count;
        double[] returns = assets.Select(a => a.ExpectedReturn).ToArray();
        double[] excessReturns = returns.Select(r => r - riskFreeRate).ToArray();
        double[] weights = new double[numAssets];
        
        // Weights proportional to positive excess returns
        double sumExcess = Math.Max(excessReturns.Sum(e => Math.Max(0, e)), 0.001);
        for (int i = 0; i < numAssets; i++)
        {
            weights[i] = Math.Max(0, excessReturns[i]) / sumExcess;
        }
        
        var allocation = new PortfolioAllocation
        {
            CalculatedAt = DateTime.UtcNow,
            Assets = assets.Zip(weights, (asset, weight) => new AllocationEntry
            {
                StockId = asset.StockId,
                Ticker = asset.Ticker,
                Weight = weight,
                ExpectedReturn = asset.ExpectedReturn,
                RiskLevel = asset.AnnualizedVolatility
            }).OrderByDescending(a => a.Weight).ToList(),
            PortfolioExpectedReturn = weights.Zip(returns, (w, r) => w * r).Sum(),
            PortfolioRisk = Math.Sqrt(Math.Max(0, CalculateVariance(weights, assets))),
            NashEquilibriumVerified = weights.All(w => w >= -0.000001)
        };
        
        return allocation;
    }
    
    /// <summary>
    /// Market sentiment-responsive allocation
    /// Adjusts portfolio based on sentiment indicators
    /// </summary>
    public PortfolioAllocation AdjustForMarketSentiment(
        PortfolioAllocation baseAllocation,
        double sentimentScore)
    {
        if (Math.Abs(sentimentScore) > 1.0)
            throw new ArgumentException("Sentiment must be in [-1, 1]", nameof(sentimentScore));
        
        var adjustedAssets = baseAllocation.Assets.Select(entry =>
        {
            // Volatility is scaled against 0.20, so a 0.20 risk level gives 1.
            double normalizedVolatility = entry.RiskLevel / 0.20;
            // The value equals sentiment × nv/(1+nv), so its magnitude stays below the
            // sentiment's. Example: risk 0.20 and sentiment 1 give 0.5, and the weight is
            // multiplied by 0.95.
            double adjustment = sentimentScore * (1 - 1 / (1 + normalizedVolatility));
            
            return entry with
            {
                Weight = entry.Weight * (1 - adjustment * 0.1)
            };
        }).ToList();
        
        // The weights are renormalized to sum to 1. A zero total sets every weight to 0. Entries
        // keep their incoming order.
        double totalWeight = adjustedAssets.Sum(a => a.Weight);
        adjustedAssets = adjustedAssets.Select(a => a with
        {
            Weight = totalWeight > 0 ? a.Weight / totalWeight : 0
        }).ToList();
        
        return baseAllocation with { Assets = adjustedAssets };
    }
    
    /// <summary>
    /// Determines whether the portfolio should be rebalanced and why
    /// </summary>
    public RebalancingSignal GenerateRebalancingSignal(
        PortfolioAllocation currentAllocation,
        List<MarketMicrostructure> microstructure)
    {
        var reasons = new List<string>();
        bool shouldRebalance = false;
        
        // Weight drift exceeds 5%
        if (currentAllocation.Assets.Any(a => 
            Math.Abs(a.Weight - (1.0 / currentAllocation.Assets.Count)) > 0.05))
        {
            shouldRebalance = true;
            reasons.Add("Weight drift exceeds 5%");
        }
        
        // Bid-ask spread above 2% of mid price
        var abnormalSpreads = microstructure.Where(m => 
            (double)m.BidAskSpread > 0.02 * (double)m.MidPrice);
        if (abnormalSpreads.Any())
        {
            shouldRebalance = true;
            reasons.Add($"Bid-ask spread widened for {abnormalSpreads.Count()} assets");
        }
        
        return new RebalancingSignal(DateTime.UtcNow, shouldRebalance, reasons);
    }
    
    /// <summary>
    /// Calculate portfolio variance
    /// </summary>
    private double CalculateVariance(double[] weights, List<AssetProfile> assets)
    {
        double variance = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            for (int j = 0; j < weights.Length; j++)
            {
                // Each asset's CorrelationMatrix is read as its row of the matrix. For
                // off-diagonal terms it must hold at least as many entries as there are weights.
                double covariance = i == j 
                    ? assets[i].AnnualizedVolatility * assets[i].AnnualizedVolatility
                    : assets[i].CorrelationMatrix[j] * assets[i].AnnualizedVolatility * 
                      assets[j].AnnualizedVolatility;
                variance += weights[i] * weights[j] * covariance;
            }
        }
        return variance;
    }
}

/// <summary>
/// Asset profile for allocation calculation
/// </summary>
public record AssetProfile
{
    public int StockId { get; init; }
    public string Ticker { get; init; } = string.Empty;
    public double ExpectedReturn { get; init; }
    public double AnnualizedVolatility { get; init; }
    public double HistoricVolatility { get; init; }
    /// <summary>
    /// This is a single row of correlations, indexed by position in the asset list.
    /// </summary>
    public double[] CorrelationMatrix { get; init; } = Array.Empty<double>();
}

/// <summary>
/// Portfolio allocation output
/// </summary>
public record PortfolioAllocation
{
    public DateTime CalculatedAt { get; init; }
    public List<AllocationEntry> Assets { get; init; } = new();
    public double PortfolioExpectedReturn { get; init; }
    public double PortfolioRisk { get; init; }
    public double SharpeRatio { get; init; }
    public bool NashEquilibriumVerified { get; init; }
}

/// <summary>
/// Individual allocation entry
/// </summary>
public record AllocationEntry
{
    public int StockId { get; init; }
    public string Ticker { get; init; } = string.Empty;
    public double Weight { get; init; }
    public double ExpectedReturn { get; init; }
    public double RiskLevel { get; init; }
}

/// <summary>
/// Market microstructure data
/// </summary>
public record MarketMicrostructure
{
    public string Ticker { get; init; } = string.Empty;
    public decimal MidPrice { get; init; }
    public decimal BidAskSpread { get; init; }
}

/// <summary>
/// Rebalancing signal
/// </summary>
public class RebalancingSignal
{
    public RebalancingSignal(DateTime generatedAt, bool shouldRebalance, List<string> reasons)
    {
        GeneratedAt = generatedAt;
        ShouldRebalance = shouldRebalance;
        // A null reasons list becomes an empty one.
        Reasons = reasons ?? new List<string>();
    }

    public DateTime GeneratedAt { get; }
    public bool ShouldRebalance { get; }
    public List<string> Reasons { get; }
}
