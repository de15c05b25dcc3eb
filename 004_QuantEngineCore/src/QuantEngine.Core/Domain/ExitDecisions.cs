/*
 * Provides three independent exit rules: a stop price from entry price and ATR, a ladder that
 * reduces a loosely typed context dictionary to one trim or exit action, and heat limits chosen
 * from regime text. The stop calculation falls back to a stop 8% below entry whenever an input
 * needed for the ATR stop is unusable, and records which one. The ladder returns the first rule
 * that matches, so the order of its checks is the priority order. Heat thresholds likewise take
 * the first matching regime substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.Domain;

public class StopPriceResult
{
    public double? StopPrice { get; set; }
    public string StopPriceStatus { get; set; } = "PASS";
    public List<string> DataMissing { get; set; } = new List<string>();
    public double? Atr20Pct { get; set; }
    public double? AtrMultiplier { get; set; }
}

public class StopActionLadderResult
{
    public string Action { get; set; } = "REVIEW_HUMAN";
    public string Reason { get; set; } = "NO_FORCED_EXIT";
    public double QuantityPct { get; set; } = 0.0;
    public double Priority { get; set; } = 7.0;
}

public class HeatThresholdResult
{
    public double HardBlock { get; set; }
    public double Halve { get; set; }
}

public static class ExitDecisions
{
    /// <summary>
    /// Null, NaN and either infinity all count as a missing value.
    /// </summary>
    private static bool IsValidNumber(double? value) => value != null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

    public static StopPriceResult ComputeStopPriceCore(double? entryPrice, double? atr20, double? currentPrice = null, double? atrMultiplier = null)
    {
        var result = new StopPriceResult();

        if (!IsValidNumber(entryPrice))
        {
            result.StopPrice = null;
            result.StopPriceStatus = "NO_STOP_PRICE";
            result.DataMissing.Add("entry_price");
            return result;
        }

        if (!IsValidNumber(atr20))
        {
            // Without ATR the stop is fixed at 92% of entry; for example, an entry of 50 gives 46.
            result.StopPrice = entryPrice!.Value * 0.92;
            result.StopPriceStatus = "DATA_MISSING — 하네스 업데이트 필요";
            result.DataMissing.Add("atr20");
            return result;
        }

        // A zero current price is treated as absent because it is used as a divisor below.
        bool hasPrice = IsValidNumber(currentPrice) && currentPrice!.Value != 0;

        // A multiplier can only be derived from ATR as a percentage of price, so without either
        // one the fixed 92% fallback is used.
        if (!IsValidNumber(atrMultiplier) && !hasPrice)
        {
            result.StopPrice = entryPrice!.Value * 0.92;
            result.StopPriceStatus = "DATA_MISSING — 하네스 업데이트 필요";
            if (!IsValidNumber(atr20)) result.DataMissing.Add("atr20");
            if (!hasPrice) result.DataMissing.Add("current_price");
            return result;
        }

        if (!IsValidNumber(atrMultiplier))
        {
            var atr20Pct = (atr20.GetValueOrDefault() / currentPrice.GetValueOrDefault()) * 100.0;
            // Example: an ATR of 4 at price 40 is 10%, which selects 2.0; an ATR of 2 at price 40
            // is 5%, which selects 1.5.
            atrMultiplier = atr20Pct >= 8.0 ? 2.0 : 1.5;
            result.Atr20Pct = atr20Pct;
        }
        else
        {
            // When the multiplier is supplied, the ATR percentage is only reported if a usable
            // price exists.
            result.Atr20Pct = hasPrice ? (atr20.GetValueOrDefault() / currentPrice.GetValueOrDefault()) * 100.0 : null;
        }

        var entryVal = entryPrice!.Value;
        var atr20Val = atr20.GetValueOrDefault();
        var multiplierVal = atrMultiplier.GetValueOrDefault();

        result.AtrMultiplier = atrMultiplier;
        // The stop never falls below 92% of entry. With entry 100 and multiplier 2, an ATR of 3
        // gives max(92, 94) = 94, and an ATR of 6 gives max(92, 88) = 92.
        result.StopPrice = Math.Max(entryVal * 0.92, entryVal - (atr20Val * multiplierVal));
        result.StopPriceStatus = "PASS";
        return result;
    }

    public static StopActionLadderResult ComputeStopActionLadder(Dictionary<string, object> context)
    {
        // Each local reader looks up the key, converts the value through ToString and returns a
        // default on a missing or unparsable entry. GetStr also upper-cases the result.
        string GetStr(string key)
        {
            if (context.TryGetValue(key, out var val)) return val?.ToString()?.ToUpper() ?? "";
            return "";
        }

        double GetDouble(string key)
        {
            if (context.TryGetValue(key, out var val) && double.TryParse(val?.ToString(), out var d)) return d;
            return 0.0;
        }

        int GetInt(string key, int def = 0)
        {
            if (context.TryGetValue(key, out var val) && int.TryParse(val?.ToString(), out var i)) return i;
            return def;
        }

        bool GetBool(string key)
        {
            if (context.TryGetValue(key, out var val) && bool.TryParse(val?.ToString(), out var b)) return b;
            return false;
        }

        // Each input is read first under its camelCase key and then under its snake_case key when
        // the first read yields the default.
        var timingAction = GetStr("timingAction");
        if (string.IsNullOrEmpty(timingAction)) timingAction = GetStr("timing_action");

        var rwPartial = GetInt("rw_partial");
        var rwPartialExcludingRw2b = GetInt("rw_partial_excluding_rw2b");
        
        var regime = GetStr("REGIME_PRELIM");
        if (string.IsNullOrEmpty(regime)) regime = GetStr("regime_prelim");

        var timingExitScore = GetDouble("timingExitScore");
        // The fallback key is consulted whenever the first read is 0.0, so an explicit zero under
        // the camelCase key still lets the snake_case value apply.
        if (timingExitScore == 0.0) timingExitScore = GetDouble("timing_exit_score");

        var profitPct = GetDouble("profitPct");
        if (profitPct == 0.0) profitPct = GetDouble("profit_pct");

        // 9999 stands for an absent time stop, which can never trigger the time-exit rule.
        var daysToTimeStop = GetInt("daysToTimeStop", 9999);
        if (daysToTimeStop == 9999) daysToTimeStop = GetInt("days_to_time_stop", 9999);

        // Either spelling set to a string that parses as true is enough to raise the flag.
        var trailingStopBreach = GetBool("trailingStopBreach") || GetBool("trailing_stop_breach");
        var rw2b = GetBool("RW2b_5d_rapid_weakness") || GetBool("rw2b_5d_rapid_weakness");

        // 1. 전량 매도 (Critical Priority 1)
        if (timingAction == "STOP_OR_TIME_EXIT_READY" || rwPartial >= 4)
        {
            return new StopActionLadderResult
            {
                Action = "EXIT_100",
                Reason = timingAction == "STOP_OR_TIME_EXIT_READY" ? "STOP_OR_TIME_EXIT_READY" : "RW_EXIT_STRONG",
                QuantityPct = 100.0,
                Priority = 1.0
            };
        }

        // 2. 국면 규칙 기반 (Priority 2)
        if (regime == "RISK_OFF" || regime == "RISK_OFF_CANDIDATE")
        {
            return new StopActionLadderResult
            {
                Action = "REGIME_TRIM_50",
                Reason = regime == "RISK_OFF" ? "REGIME_RISK_OFF" : "REGIME_RISK_OFF_CANDIDATE",
                QuantityPct = 50.0,
                Priority = 2.0
            };
        }

        // 3. RW2b 5일 급락 모니터링 (Priority 2.5)
        if (rw2b && rwPartialExcludingRw2b >= 1)
        {
            return new StopActionLadderResult
            {
                Action = "TRIM_50",
                Reason = "RW2B_FAST_TRACK",
                QuantityPct = 50.0,
                Priority = 2.5
            };
        }

        // 4. 일반 손절 / 청산 트림 (Priority 3: TRIM_70 / Priority 4: TRIM_50)
        if (rwPartial >= 3 || timingExitScore >= 75.0)
        {
            return new StopActionLadderResult
            {
                Action = "TRIM_70",
                Reason = rwPartial >= 3 ? "RW_EXIT" : "TIMING_EXIT_SCORE",
                QuantityPct = 70.0,
                Priority = 3.0
            };
        }

        // Example: rwPartial of 1 with a timing exit score of 60 reaches this rule and gives
        // TRIM_50 with reason RW_OR_TIMING_EXIT.
        if (trailingStopBreach || rwPartial >= 2 || (rwPartial >= 1 && timingExitScore >= 50.0))
        {
            return new StopActionLadderResult
            {
                Action = "TRIM_50",
                Reason = trailingStopBreach ? "TRAILING_STOP_BREACH" : "RW_OR_TIMING_EXIT",
                QuantityPct = 50.0,
                Priority = 4.0
            };
        }

        // 5. 이익 실현 (Priority 5)
        if (profitPct >= 10.0)
        {
            return new StopActionLadderResult
            {
                Action = "TAKE_PROFIT_TIER1",
                Reason = "PROFIT_PCT_THRESHOLD",
                QuantityPct = 25.0,
                Priority = 5.0
            };
        }

        // 6. 시간 만료
        if (daysToTimeStop <= 0)
        {
            return new StopActionLadderResult
            {
                Action = "TIME_EXIT_100",
                Reason = "TIME_STOP_EXPIRED",
                QuantityPct = 100.0,
                Priority = 6.0
            };
        }

        return new StopActionLadderResult(); // REVIEW_HUMAN default 7.0 priority
    }

    public static HeatThresholdResult ComputeDynamicHeatThresholds(string? regime)
    {
        var regimeStr = (regime ?? "").ToUpper();

        // The order of checks matters. A regime containing both EVENT_SHOCK and RISK_ON gets the
        // event-shock limits, and SECULAR_LEADER without RISK_ON falls through to the default 10 /
        // 7.
        if (regimeStr.Contains("EVENT_SHOCK"))
        {
            return new HeatThresholdResult { HardBlock = 5.0, Halve = 3.5 };
        }

        if (regimeStr.Contains("RISK_OFF"))
        {
            return new HeatThresholdResult { HardBlock = 7.0, Halve = 5.0 };
        }

        if (regimeStr.Contains("SECULAR_LEADER") && regimeStr.Contains("RISK_ON"))
        {
            return new HeatThresholdResult { HardBlock = 13.0, Halve = 9.0 };
        }

        if (regimeStr.Contains("RISK_ON"))
        {
            return new HeatThresholdResult { HardBlock = 12.0, Halve = 8.5 };
        }

        return new HeatThresholdResult { HardBlock = 10.0, Halve = 7.0 };
    }
}
