/*
 * Pins the numeric rules of the stand-alone calculators with hand-worked inputs: tick snapping,
 * stop prices and exit ladders, trailing and pullback bands, sell-price sanity, anti-chasing,
 * regime detection, sizing, backtest and walk-forward gates, factor calibration and scoring,
 * formula gates, harness defaults, the game-theoretic allocator, report loading and the migration
 * registry. Each test calls static methods or fresh instances directly, with no host or database,
 * so they run independently of the app fixture.
 */
using QuantEngine.Application.Services;
using QuantEngine.Core.Domain;
using QuantEngine.Core.Infrastructure;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using QuantEngine.Core.QuantEngine;
using Xunit;

namespace QuantEngine.Tests;

public class CoreFormulaTests
{
    [Fact]
    public void KrxTickNormalizer_snaps_to_the_price_band_tick()
    {
        // 1999 and 2000 sit on either side of a band edge, where the tick grows from 1 to 5.
        Assert.Equal(1, KrxTickNormalizer.GetTickUnit(1999));
        Assert.Equal(5, KrxTickNormalizer.GetTickUnit(2000));
        Assert.Equal(70000, KrxTickNormalizer.NormalizeTick(70030));
        // At 70030 and 70050 the tick is 100: 30 rounds down to 70000 and 50 rounds up to 70100,
        // so halves go up.
        Assert.Equal(70100, KrxTickNormalizer.NormalizeTick(70050));
        Assert.Equal(0, KrxTickNormalizer.NormalizeTick(-5));
    }

    [Fact]
    public void ExitDecisions_stop_price_ladder_and_heat_thresholds()
    {
        // 10000 − 1.5 × 500 = 9250, matching the 1.5 ATR multiplier asserted next.
        var stop = ExitDecisions.ComputeStopPriceCore(10000, 500, 10000);
        Assert.Equal(9250, stop.StopPrice);
        Assert.Equal(1.5, stop.AtrMultiplier);
        Assert.Equal("PASS", stop.StopPriceStatus);
        Assert.Equal("NO_STOP_PRICE", ExitDecisions.ComputeStopPriceCore(null, 500).StopPriceStatus);
        var noAtr = ExitDecisions.ComputeStopPriceCore(10000, null, 10000, 1.5);
        // With no ATR the stop is 9200, 8% below 10000, and the status flags the missing data.
        Assert.Equal((9200.0, true), (noAtr.StopPrice!.Value, noAtr.StopPriceStatus.StartsWith("DATA_MISSING")));

        // An rw_partial of 4 yields a full exit with priority 1.0.
        var exit = ExitDecisions.ComputeStopActionLadder(new Dictionary<string, object> { ["rw_partial"] = 4 });
        Assert.Equal(("EXIT_100", "RW_EXIT_STRONG", 1.0), (exit.Action, exit.Reason, exit.Priority));
        Assert.Equal("REGIME_TRIM_50", ExitDecisions.ComputeStopActionLadder(new Dictionary<string, object> { ["regime_prelim"] = "risk_off" }).Action);
        // An empty input falls through every rule to human review.
        Assert.Equal("REVIEW_HUMAN", ExitDecisions.ComputeStopActionLadder(new Dictionary<string, object>()).Action);

        var heat = ExitDecisions.ComputeDynamicHeatThresholds("secular_leader_risk_on");
        Assert.Equal((13.0, 9.0), (heat.HardBlock, heat.Halve));
    }

    [Fact]
    public void ProfitLockCalculator_trails_by_stage()
    {
        // A first argument of 45 reaches the apex stage, with the stop 3000 below 100000; −1 stays
        // NORMAL with no stop.
        var apex = ProfitLockCalculator.ComputeTrailingStop(45, 100000, 2000, null, 80000);
        Assert.Equal("APEX_TRAILING", apex.RatchetStage);
        Assert.Equal(97000, apex.AutoTrailingStop);

        var normal = ProfitLockCalculator.ComputeTrailingStop(-1, 100000, 2000, null, 80000);
        Assert.Equal("NORMAL", normal.RatchetStage);
        Assert.Null(normal.AutoTrailingStop);
    }

    [Fact]
    public void PullbackTriggerCalculator_passes_inside_the_band_only()
    {
        var inside = PullbackTriggerCalculator.ComputePullbackTrigger(10200, 10000, 400);
        // 10200 lies between the 9800 trigger (10000 − 400) and the 10300 upper band, so it
        // passes; 10400 is above the band and is blocked.
        Assert.Equal(("PULLBACK_ZONE", "PASS", 9800.0, 10300.0), (inside.PullbackEntryVerdict, inside.PullbackState, inside.PullbackEntryTriggerPrice, inside.PullbackUpperBand));
        Assert.Equal("BLOCKED", PullbackTriggerCalculator.ComputePullbackTrigger(10400, 10000, 400).PullbackState);
    }

    [Fact]
    public void SellPriceSanityChecker_flags_inversion_unrealistic_price_and_tick()
    {
        var inverted = SellPriceSanityChecker.CheckSellPriceSanity(9990, 10000, 10000, "005930");
        // 9990 is below the 10000 second argument, an inversion that blocks HTS and sends the
        // order to the shadow ledger.
        Assert.Equal("INVALID_PRICE_INVERSION", inverted.SellPriceSanityStatus);
        Assert.False(inverted.HtsAllowed);
        Assert.True(inverted.ShadowLedger);
        // 14000 is 40% above the 10000 reference and is rejected as unrealistic.
        Assert.Equal("INVALID_UNREALISTIC_PRICE", SellPriceSanityChecker.CheckSellPriceSanity(14000, null, 10000).SellPriceSanityStatus);
        // 10005 is off a 10-won step, while 10010 with 9000 passes.
        Assert.Equal("INVALID_TICK", SellPriceSanityChecker.CheckSellPriceSanity(10005, null, 10000).SellPriceSanityStatus);
        Assert.True(SellPriceSanityChecker.CheckSellPriceSanity(10010, 9000, 10000).HtsAllowed);
    }

    [Fact]
    public void AntiChasingCalculator_verdict_by_velocity()
    {
        Assert.Equal("BLOCK_CHASE", AntiChasingCalculator.ComputeAntiChasing(3.0).AntiChasingVerdict);
        Assert.Equal("PULLBACK_WAIT", AntiChasingCalculator.ComputeAntiChasing(1.5).AntiChasingVerdict);
        // 1.5 itself already waits, so the band edges are inclusive; 1.49 is clear.
        Assert.Equal("CLEAR", AntiChasingCalculator.ComputeAntiChasing(1.49).AntiChasingVerdict);
    }

    [Fact]
    public void MarketRegimeDetector_classifies_trend_and_volatility()
    {
        var detector = new MarketRegimeDetector();
        // Ten closes are too few for the detector.
        Assert.Equal("DATA_INSUFFICIENT", detector.DetectRegime("2026-12-01", Enumerable.Repeat(100m, 10).ToList()).Provenance);

        var steadyRise = Enumerable.Range(0, 30).Select(i => 100m + i).ToList();
        Assert.Equal(MarketRegimeType.BULL_LOW_VOL, detector.DetectRegime("2026-12-01", steadyRise).Regime);

        // The closes fall 2 a step while jumping ±10 in turn, a downtrend with high volatility.
        var choppyFall = Enumerable.Range(0, 30).Select(i => 200m - i * 2 + (i % 2 == 0 ? 10m : -10m)).ToList();
        Assert.Equal(MarketRegimeType.BEAR_HIGH_VOL, detector.DetectRegime("2026-12-01", choppyFall).Regime);
    }

    [Fact]
    public void PortfolioSizer_caps_single_stock_and_sizes_quantities()
    {
        var packet = new PortfolioSizer().CalculateTargetAllocations(
            "2026-12-01", 10_000_000m, 0.1m,
            new Dictionary<string, decimal> { ["A"] = 3m, ["B"] = 1m, ["C"] = 0m },
            new Dictionary<string, decimal> { ["A"] = 10_000m, ["B"] = 5_000m },
            new Dictionary<string, decimal>());

        // 10% of 10,000,000 is held back as cash.
        Assert.Equal(1_000_000m, packet.ReservedCashKrw);
        // C scores 0 and gets no allocation.
        Assert.Equal(2, packet.Allocations.Count);
        var a = packet.Allocations.Single(x => x.Ticker == "A");
        // A's weight is capped at 25%: 0.25 × 10,000,000 / 10,000 = 250 shares.
        Assert.Equal((0.25m, 250, "SINGLE_STOCK_CAP_25%"), (a.TargetWeightRatio, a.TargetQuantity, a.SizingReason));
        var b = packet.Allocations.Single(x => x.Ticker == "B");
        // B's 0.225 equals 1/4 of the 0.9 left after the reserve, and 0.225 × 10,000,000 / 5,000 =
        // 450.
        Assert.Equal((0.225m, 450), (b.TargetWeightRatio, b.TargetQuantity));
        // Zero capital yields DATA_INVALID instead of allocations.
        Assert.Equal("DATA_INVALID", new PortfolioSizer().CalculateTargetAllocations("d", 0m, 0.1m, new(), new(), new()).Provenance);
    }

    [Fact]
    public void Backtester_drawdown_and_insufficient_data()
    {
        var result = new Backtester().RunBacktest("bt", new List<decimal> { 100m, 110m, 99m, 120m }, new List<BacktestTrade>(), 100m);
        // The peak of 110 falling to 99 is an 11/110 = 0.1 drawdown.
        Assert.Equal(0.1m, result.MaxDrawdown);
        Assert.Equal("PASS", result.GateStatus);
        Assert.Equal("FAIL_INSUFFICIENT_DATA", new Backtester().RunBacktest("bt", new List<decimal> { 100m }, new List<BacktestTrade>(), 100m).GateStatus);
    }

    [Fact]
    public void WalkForwardEngine_needs_two_years_of_history()
    {
        var engine = new WalkForwardEngine();
        // 504 points is the smallest input that passes, giving 4 windows; 503 fails.
        var result = engine.RunWalkForward("F1", Enumerable.Repeat(1m, 504).ToList());
        Assert.Equal(("PASS", 4, 1.06m), (result.GateStatus, result.TotalWindows, result.AverageOosSharpe));
        Assert.Equal("FAIL_INSUFFICIENT_DATA", engine.RunWalkForward("F1", Enumerable.Repeat(1m, 503).ToList()).GateStatus);
        // A third argument of 13 makes the last window the thirteenth, whose train and test bounds
        // are pinned here.
        var thirteenth = engine.RunWalkForward("F1", Enumerable.Repeat(1m, 504).ToList(), 13).Windows.Last();
        Assert.Equal(("2025-01-01", "2026-01-01", "2026-01-02", "2026-07-01"), (thirteenth.TrainStartDate, thirteenth.TrainEndDate, thirteenth.TestStartDate, thirteenth.TestEndDate));
    }

    [Fact]
    public void FactorWeightCalibrator_shrinks_and_bounds_weights()
    {
        var calibrator = new FactorWeightCalibrator();
        var result = calibrator.CalibrateWeights("F1",
            new Dictionary<string, decimal> { ["momentum"] = 0.4m, ["value"] = 0.2m },
            new Dictionary<string, decimal> { ["momentum"] = 2.0m, ["value"] = 0.2m });
        // Momentum starts at 0.4 and comes out 0.6 with a 2.0 second input; value stays 0.2.
        Assert.Equal(0.6m, result.Weights.Single(w => w.FactorId == "momentum").CalibratedWeight);
        Assert.Equal(0.2m, result.Weights.Single(w => w.FactorId == "value").CalibratedWeight);
        Assert.Equal("PASS", result.GateStatus);
        // Empty maps fail as invalid input.
        Assert.Equal("FAIL_INVALID_INPUT", calibrator.CalibrateWeights("F1", new(), new()).GateStatus);
    }

    [Fact]
    public void FactorEngine_composite_score_and_signal()
    {
        var engine = new FactorEngine();
        var score = engine.CalculateCompositeScore(0, 0, 50, 1);
        // Inputs (0, 0, 50, 1) score 75, which maps to Strong Buy.
        Assert.Equal((75.0, "Strong Buy"), (score.CompositeScore, score.Signal));
        Assert.Equal("Strong Sell", engine.CalculateCompositeScore(-0.5, 1, 0, 0).Signal);

        var rising = Enumerable.Range(0, 21).Select(i => 100m + i).ToList();
        Assert.Equal(100, engine.CalculateRSI(rising));
        // Prefixing 15 falling closes doesn't lower the RSI, since the rising tail is what it
        // measures.
        Assert.Equal(100, engine.CalculateRSI(Enumerable.Range(0, 15).Select(i => 130m - i).Concat(rising).ToList()));
        // Momentum over 21 closes is 120 / 100 − 1 = 0.2.
        Assert.Equal(20.0 / 100.0, engine.CalculateMomentum(rising), 6);
    }

    [Fact]
    public void FactorCalculator_momentum_from_sorted_bars()
    {
        var start = new DateOnly(2026, 1, 1);
        // Bars are built newest first (i = 0 is the latest date at 120), so the calculator has to
        // sort by date; it then returns a 20% momentum.
        var bars = Enumerable.Range(0, 21)
            .Select(i => new PriceHistoryDailyRecord("T", start.AddDays(20 - i), 100 + 20 - i, 100 + 20 - i, 100 + 20 - i, 100 + 20 - i, 1000, "test"))
            .ToList();
        var outputs = FactorCalculator.CalculateFactors(bars, new List<PriceHistoryDailyRecord>());
        Assert.Equal(20.0, outputs.Momentum20D, 6);
        Assert.Equal(1.0, outputs.Beta60D);
        // A single bar gives all-zero factors with a neutral beta of 1.0.
        Assert.Equal(new FactorOutputs(0, 0, 0, 0, 0, 1.0, 0), FactorCalculator.CalculateFactors(bars.Take(1).ToList(), bars));
    }

    [Fact]
    public void FormulaCanonicalCoverage_gates()
    {
        // (100 − 90) / 100 = 0.1 is past the 0.05 gap, so the gate is an immediate exit.
        var breach = FormulaCanonicalCoverage.StopBreachV1(new Dictionary<string, object?> { ["current_price"] = 90, ["stop_loss_price"] = 100, ["gap_threshold"] = 0.05 });
        Assert.Equal("BREACH_IMMEDIATE_EXIT", breach["gate"]);
        Assert.Equal(0.1, (double)breach["value"]!, 6);
        Assert.StartsWith("DATA_MISSING", (string)FormulaCanonicalCoverage.TickNormV1(new Dictionary<string, object?>())["gate"]!);
        // The string "true" counts as a detected cycle, the same as the bool.
        Assert.Equal("BLOCK", FormulaCanonicalCoverage.DfgV1(new Dictionary<string, object?> { ["cycle_detected"] = "true" })["gate"]);
        Assert.Equal("PASS", FormulaCanonicalCoverage.DfgV1(new Dictionary<string, object?> { ["cycle_detected"] = false })["gate"]);
        // 3.5 is above the threshold of 3, so the gate blocks.
        Assert.Equal("BLOCK", FormulaCanonicalCoverage.AntiChaseV1(new Dictionary<string, object?> { ["velocity_1d"] = 3.5, ["velocity_threshold"] = 3 })["gate"]);
    }

    [Fact]
    public void HarnessInjector_takes_total_asset_from_settings_and_fills_defaults()
    {
        var injected = HarnessInjector.InjectComputedHarness(
            new Dictionary<string, object> { ["mrs_score"] = 7.5 },
            new List<AccountSnapshot>(),
            new List<Setting> { new() { Key = "total_asset_krw", ValueJson = "12345678" } });

        // total_asset_krw's JSON text "12345678" becomes the double 12345678.0.
        Assert.Equal(12345678.0, injected["total_asset"]);
        Assert.Equal(7.5, injected["mrs_score"]);
        // A missing cla_score defaults to 60 and freshness to FRESH; given values such as STALE
        // and AFTER_HOURS are kept.
        Assert.Equal(60.0, injected["cla_score"]);
        Assert.Equal("FRESH", injected["data_freshness_status"]);

        var stale = HarnessInjector.InjectComputedHarness(
            new Dictionary<string, object> { ["data_freshness_status"] = "STALE", ["intraday_scope"] = "AFTER_HOURS" }, new List<AccountSnapshot>(), new List<Setting>());
        Assert.Equal(("STALE", "AFTER_HOURS"), ((string)stale["data_freshness_status"], (string)stale["intraday_scope"]));
    }

    [Fact]
    public void GameTheoreticPortfolio_allocates_to_positive_excess_returns()
    {
        var portfolio = new GameTheoreticPortfolio();
        var allocation = portfolio.CalculateNashEquilibrium(new List<AssetProfile>
        {
            new() { Ticker = "A", ExpectedReturn = 0.10, AnnualizedVolatility = 0.2, CorrelationMatrix = new[] { 1.0, 0.0 } },
            new() { Ticker = "B", ExpectedReturn = 0.02, AnnualizedVolatility = 0.3, CorrelationMatrix = new[] { 0.0, 1.0 } },
        }, 0.03, 2);

        // A beats the 0.03 risk-free rate by 0.07 and B falls 0.01 short, so all weight goes to A.
        Assert.Equal(1.0, allocation.Assets.Single(a => a.Ticker == "A").Weight, 6);
        Assert.Equal(0.0, allocation.Assets.Single(a => a.Ticker == "B").Weight, 6);
        // With A alone, portfolio risk equals A's 0.2 volatility.
        Assert.Equal(0.2, allocation.PortfolioRisk, 6);
        Assert.True(portfolio.GenerateRebalancingSignal(allocation, new List<MarketMicrostructure>()).ShouldRebalance);
        // A sentiment of 1.5 is out of range and throws.
        Assert.Throws<ArgumentException>(() => portfolio.AdjustForMarketSentiment(allocation, 1.5));
        var nothingBeatsRiskFree = portfolio.CalculateNashEquilibrium(new List<AssetProfile>
        {
            new() { Ticker = "C", ExpectedReturn = 0.01, AnnualizedVolatility = 0.2, CorrelationMatrix = new[] { 1.0 } },
        }, 0.03, 2);
        // When no asset beats the risk-free rate, the weight stays 0 after the sentiment
        // adjustment.
        Assert.Equal(0.0, portfolio.AdjustForMarketSentiment(nothingBeatsRiskFree, 0.5).Assets.Single().Weight);
        // An empty asset list throws.
        Assert.Throws<ArgumentException>(() => portfolio.CalculateNashEquilibrium(new List<AssetProfile>(), 0.03, 2));
    }

    [Fact]
    public void OperationalReportLoader_reads_sections_with_previews()
    {
        var path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, "{\"schema_version\":\"v2\",\"sections\":[{\"name\":\"s1\",\"title\":\"T\",\"markdown\":\"" + new string('x', 90) + "\"}]}");

        var report = OperationalReportLoader.Load(path);
        Assert.Equal(("v2", 1), (report.SchemaVersion, report.SectionCount));
        // The 90-char markdown is cut to an 80-char preview plus "...".
        Assert.Equal(new string('x', 80) + "...", report.Sections[0].Preview);
        // A missing file loads as schema "n/a" instead of throwing.
        Assert.Equal("n/a", OperationalReportLoader.Load(path + ".missing").SchemaVersion);
    }

    [Fact]
    public void MigrationBoundaryRegistry_finds_routes_by_id()
    {
        Assert.Equal("python_harness", MigrationBoundaryRegistry.Find("python_harness_validation")!.Classification);
        // An unknown route id returns null.
        Assert.Null(MigrationBoundaryRegistry.Find("unknown_route"));
    }
}
