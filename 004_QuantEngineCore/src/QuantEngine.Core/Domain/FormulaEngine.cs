/*
 * Runs one holding or candidate through fixed rule tables. ComputeTimingDecision turns indicator
 * readings into entry and exit scores and a timing action. ComputeSellDecision turns price levels
 * and signals into a sell ratio and limit price. ComputeFinalDecision merges those actions into
 * one final action with a priority and score. Earlier results feed later steps only through
 * context keys such as timingAction and sellAction. Separately, ComputeCashShortfallHarness
 * measures cash against its floor and target, and ComputeCashRecoveryOptimizer picks sales until
 * the floor gap is covered; all inputs are loose dictionaries read through the helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantEngine.Core.Domain
{
    public static class FormulaEngine
    {
        /// <summary>
        /// Rejects null, NaN and ±Infinity, so a value that parsed from a string such as "NaN" adds
        /// no points.
        /// </summary>
        private static bool IsValidNumber(double? value) => value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

        /// <summary>
        /// Adds points rule by rule into two scores, rounds them and clamps each to 0..100, then
        /// takes the first action that matches in a fixed priority chain. Entries in reasons are
        /// short codes in the order the rules fire; only the first six are returned.
        /// </summary>
        public static TimingDecisionResult ComputeTimingDecision(Dictionary<string, object> ctx)
        {
            var reasons = new List<string>();
            double entryScore = 0;
            double exitScore = 0;

            string entryModeGate = GetString(ctx, "entryModeGate");
            string entryMode = GetString(ctx, "entryMode");
            string leaderGate = GetString(ctx, "leaderGate");
            string acGate = GetString(ctx, "acGate");
            string exitSignalDetail = GetString(ctx, "exitSignalDetail");

            double? flowCredit = GetNullableDouble(ctx, "flowCredit");
            double? leaderTotal = GetNullableDouble(ctx, "leaderTotal");
            double? rwPartial = GetNullableDouble(ctx, "rwPartial");
            double? rsi14 = GetNullableDouble(ctx, "rsi14");
            double? disparity = GetNullableDouble(ctx, "disparity");
            double? ma20Slope = GetNullableDouble(ctx, "ma20Slope");
            double? spreadPct = GetNullableDouble(ctx, "spreadPct");
            double? avgTradeValue5D = GetNullableDouble(ctx, "avgTradeValue5D");
            double? profitPct = GetNullableDouble(ctx, "profitPct");
            double? daysToTimeStop = GetNullableDouble(ctx, "daysToTimeStop");

            // 1. Entry Score
            if (entryModeGate == "PASS")
            {
                // The entry mode is appended to the code as given, so an empty mode gives
                // "entry_".
                entryScore += 25;
                reasons.Add("entry_" + entryMode);
            }
            else if (entryModeGate == "BLOCK")
            {
                entryScore -= 25;
                reasons.Add("entry_block");
            }

            if (IsValidNumber(leaderTotal))
            {
                // Bands: 4 or more adds 20, 3 up to but not including 4 adds 10, and anything
                // below 3 adds nothing.
                if (leaderTotal.Value >= 4)
                {
                    entryScore += 20;
                    reasons.Add("leader_scan>=4");
                }
                else if (leaderTotal.Value >= 3)
                {
                    entryScore += 10;
                    reasons.Add("leader_watch");
                }
            }

            if (leaderGate == "PASS" || leaderGate == "EXPLORE_CANDIDATE")
            {
                // This bonus records no reason code.
                entryScore += 10;
            }

            if (IsValidNumber(flowCredit))
            {
                if (flowCredit.Value >= 0.7)
                {
                    entryScore += 20;
                    reasons.Add("flow_strong");
                }
                else if (flowCredit.Value >= 0.4)
                {
                    entryScore += 10;
                    reasons.Add("flow_partial");
                }
            }

            if (acGate == "CLEAR")
            {
                entryScore += 15;
                reasons.Add("anti_climax_clear");
            }
            else if (acGate == "CAUTION")
            {
                entryScore += 5;
                reasons.Add("anti_climax_caution");
            }
            else if (acGate == "BLOCK")
            {
                entryScore -= 35;
                exitScore += 15;
                reasons.Add("anti_climax_block");
            }

            if (IsValidNumber(ma20Slope))
            {
                // A slope of exactly 0 counts as falling and takes the penalty branch.
                if (ma20Slope.Value > 0)
                    entryScore += 8;
                else
                {
                    entryScore -= 8;
                    exitScore += 8;
                    reasons.Add("ma20_down");
                }
            }

            if (IsValidNumber(disparity))
            {
                // Bands in percent: -5..4 adds 10, above 4 up to 8 adds 5, above 12 and below -10
                // are penalized; values in (8, 12] and [-10, -5) change nothing.
                if (disparity.Value >= -5 && disparity.Value <= 4)
                {
                    entryScore += 10;
                }
                else if (disparity.Value > 4 && disparity.Value <= 8)
                {
                    entryScore += 5;
                }
                else if (disparity.Value > 12)
                {
                    entryScore -= 25;
                    exitScore += 20;
                    reasons.Add("overextended");
                }
                else if (disparity.Value < -10)
                {
                    entryScore -= 10;
                    exitScore += 10;
                    reasons.Add("trend_damage");
                }
            }

            if (IsValidNumber(rsi14))
            {
                // RSI bands: 40..65 adds 10, above 65 up to 72 adds 4, above 75 and below 35 are
                // penalized; (72, 75] and [35, 40) change nothing.
                if (rsi14.Value >= 40 && rsi14.Value <= 65)
                {
                    entryScore += 10;
                }
                else if (rsi14.Value > 65 && rsi14.Value <= 72)
                {
                    entryScore += 4;
                }
                else if (rsi14.Value > 75)
                {
                    entryScore -= 25;
                    exitScore += 20;
                    reasons.Add("rsi_overbought");
                }
                else if (rsi14.Value < 35)
                {
                    entryScore -= 5;
                    exitScore += 8;
                    reasons.Add("weak_rsi");
                }
            }

            // Passes only when the 5-day average trade value is present and at least 50 and the
            // spread is absent or at most 0.8; a missing average counts as a failure and costs 15.
            if (IsValidNumber(avgTradeValue5D) && avgTradeValue5D.Value >= 50 && (!IsValidNumber(spreadPct) || spreadPct.Value <= 0.8))
            {
                entryScore += 10;
            }
            else
            {
                entryScore -= 15;
                reasons.Add("liquidity_or_spread_fail");
            }

            // 2. Exit Score
            if (IsValidNumber(rwPartial))
            {
                // The int cast truncates before scaling: 2.9 → 2 → 50 points, 4.5 → 100; negative
                // values clamp to 0.
                exitScore += Math.Min(100, Math.Max(0, (int)rwPartial.Value * 25));
            }

            if (!string.IsNullOrEmpty(exitSignalDetail))
            {
                // Each non-empty pipe-separated code adds 10, so "A||B" counts as two codes and
                // adds 20.
                var codes = exitSignalDetail.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                exitScore += codes.Length * 10;
            }

            // Both ends inclusive: 0 to 7 days left adds 20.
            if (IsValidNumber(daysToTimeStop) && daysToTimeStop.Value >= 0 && daysToTimeStop.Value <= 7)
            {
                exitScore += 20;
                reasons.Add("time_stop_near");
            }

            if (IsValidNumber(profitPct) && profitPct.Value >= 10)
            {
                exitScore += 15;
                reasons.Add("profit_protect_zone");
            }

            // Rules can push either score past the 0..100 range, so both are clamped only here;
            // e.g. an entry total of -40 becomes 0.
            entryScore = Math.Max(0, Math.Min(100, Math.Round(entryScore)));
            exitScore = Math.Max(0, Math.Min(100, Math.Round(exitScore)));

            string action = "HOLD_NO_TIMING_EDGE";
            double? atr20 = GetNullableDouble(ctx, "atr20");
            // Checked first, so a price status other than exactly "PRICE_OK", or a missing ATR,
            // overrides every exit or buy signal.
            if (GetString(ctx, "priceStatus") != "PRICE_OK" || !IsValidNumber(atr20))
            {
                action = "OBSERVE_DATA_MISSING";
            }
            else if (exitScore >= 75 || (IsValidNumber(rwPartial) && rwPartial.Value >= 4))
            {
                // Here rwPartial is compared untruncated, unlike the scoring above: 3.9 scores 75
                // points there and reaches this branch through the exit score, not the ≥ 4 test.
                action = "STOP_OR_TIME_EXIT_READY";
            }
            else if (exitScore >= 50 || (IsValidNumber(rwPartial) && rwPartial.Value >= 3))
            {
                action = "EXIT_REVIEW";
            }
            else if (entryModeGate == "BLOCK" || acGate == "BLOCK" || entryMode == "OVERBOUGHT")
            {
                // Any blocking gate or an OVERBOUGHT mode wins over buy signals but not over exit
                // actions.
                action = "NO_BUY_OVERHEATED";
            }
            else if (entryScore >= 75 && entryModeGate == "PASS" && leaderTotal.HasValue && leaderTotal.Value >= 4)
            {
                // Example: PASS 25, leaderTotal 4 adds 20, leaderGate PASS 10, flowCredit 0.5 adds
                // 10, CLEAR 15, rising slope 8 and liquidity 10 give 98. With an exit score below
                // 50 this yields BUY_STAGE1_READY, or the pilot action for a BREAKOUT mode.
                action = entryMode == "BREAKOUT" ? "BUY_BREAKOUT_PILOT_ONLY" : "BUY_STAGE1_READY";
            }
            else if (entryScore >= 60 && entryModeGate == "PASS")
            {
                // Same PASS requirement, but no leader condition and a lower bar of 60.
                action = entryMode == "BREAKOUT" ? "BUY_BREAKOUT_PILOT_ONLY" : "BUY_PULLBACK_WAIT";
            }
            else if ((leaderTotal.HasValue && leaderTotal.Value >= 3) || (flowCredit.HasValue && flowCredit.Value >= 0.4))
            {
                // A weak setup that still has a leader or flow reading; otherwise the default
                // HOLD_NO_TIMING_EDGE stays.
                action = "WATCH_TIMING_SETUP";
            }

            // Codes from rules late in the order, such as time_stop_near or profit_protect_zone,
            // are dropped when six earlier codes were already recorded.
            var rc = Math.Min(6, reasons.Count);
            string reasonStr = string.Join("|", reasons.GetRange(0, rc));

            return new TimingDecisionResult
            {
                EntryScore = entryScore,
                ExitScore = exitScore,
                Action = action,
                Reason = reasonStr
            };
        }

        /// <summary>
        /// Walks a fixed ladder of rules: full exit, relative-weakness trims, trailing-stop breach,
        /// profit tiers, then time-stop tiers. The first match sets the action, the ratio to sell
        /// and a limit price plus labels; when none match the action stays HOLD. Because each rule
        /// is an else-if, order is the precedence, e.g. rwPartial 2 beats a 60% profit.
        /// </summary>
        public static SellDecisionResult ComputeSellDecision(Dictionary<string, object> ctx)
        {
            // Inputs
            double? close = GetNullableDouble(ctx, "close");
            double? stopPriceIn = GetNullableDouble(ctx, "stopPrice");
            double? trailingStopIn = GetNullableDouble(ctx, "trailingStop");
            double? tp1PriceIn = GetNullableDouble(ctx, "tp1Price");
            double? tp2PriceIn = GetNullableDouble(ctx, "tp2Price");

            double? profitPct = GetNullableDouble(ctx, "profitPct");
            double? rwPartial = GetNullableDouble(ctx, "rwPartial");
            double? timingExitScore = GetNullableDouble(ctx, "timingExitScore");
            double? daysToTimeStop = GetNullableDouble(ctx, "daysToTimeStop");
            string timingAction = GetString(ctx, "timingAction");
            double? atr20 = GetNullableDouble(ctx, "atr20");

            // Missing inputs become NaN; every comparison with NaN is false, and each rule also
            // tests IsNaN, so an absent field never triggers a rule.
            double c = close ?? double.NaN;
            double stopP = stopPriceIn ?? double.NaN;
            double trailSt = trailingStopIn ?? double.NaN;
            double tp1P = tp1PriceIn ?? double.NaN;
            double tp2P = tp2PriceIn ?? double.NaN;
            double profitP = profitPct ?? double.NaN;
            double rwP = rwPartial ?? double.NaN;
            double exitSc = timingExitScore ?? double.NaN;
            double timeStopDays = daysToTimeStop ?? double.NaN;
            double atr = atr20 ?? double.NaN;

            string action = "HOLD";
            double ratio = 0;
            double? limitPrice = null;
            string reason = "";
            string priceSource = "";
            string priceBasis = "";
            string executionWindow = "";
            string orderType = "";

            // Uses a positive trailing stop first, then stopPrice; when neither is positive it
            // falls back to 0.5% below close.
            double effectiveStop = (!double.IsNaN(trailSt) && trailSt > 0) ? trailSt : stopP;
            if (double.IsNaN(effectiveStop) || effectiveStop <= 0)
            {
                if (!double.IsNaN(c) && c > 0)
                {
                    effectiveStop = c * 0.995;
                }
            }

            double? stopLimit = null;
            if (!double.IsNaN(c) && c > 0)
            {
                // The protective limit never exceeds 0.5% below close. Example: close 10,000 and
                // stop 9,800 give min(9,950, 9,800) = 9,800; a stop of 10,200 gives 9,950. It
                // stays null when close is missing or not positive.
                double baseLimit = (double.IsNaN(effectiveStop) || effectiveStop <= 0) ? (c * 0.995) : effectiveStop;
                stopLimit = Math.Round(Math.Min(c * 0.995, baseLimit));
            }

            // The offset is 0.3 × ATR when ATR is positive, else 0.5% of close. Example: close
            // 10,000 and ATR 400 give 10,000 − 120 = 9,880.
            double limitOffset = (!double.IsNaN(atr) && atr > 0) ? (atr * 0.3) : (double.IsNaN(c) ? 0 : c * 0.005);
            double? normalClose = (!double.IsNaN(c) && c > 0) ? Math.Round(c - limitOffset) : null;

            // Decision Flow
            if (timingAction == "STOP_OR_TIME_EXIT_READY" || (!double.IsNaN(rwP) && rwP >= 4))
            {
                // Reached by a timing exit or rwPartial ≥ 4, and it sells the whole position at
                // the protective limit.
                action = "EXIT_100";
                ratio = 100;
                reason = (!double.IsNaN(rwP) && rwP >= 4) ? "RW_EXIT_STRONG" : "STOP_OR_TIME_EXIT_READY";
                limitPrice = stopLimit;
                // The labels test only whether a trailing stop was supplied, not whether it was
                // positive and used for stopLimit.
                priceSource = (!double.IsNaN(trailSt)) ? "TRAILING_STOP" : "STOP_OR_CLOSE";
                priceBasis = (!double.IsNaN(trailSt)) ? "TRAILING_STOP_TRIGGER" : "STOP_OR_CLOSE_PROTECT";
                executionWindow = "INTRADAY_ON_TRIGGER";
                orderType = "PROTECTIVE_LIMIT_SELL";
            }
            else if ((!double.IsNaN(rwP) && rwP >= 3) || (!double.IsNaN(exitSc) && exitSc >= 75))
            {
                // rwPartial ≥ 3 or a timing exit score ≥ 75 sells 70%; the reason names the
                // rwPartial test when it held.
                action = "TRIM_70";
                ratio = 70;
                reason = (!double.IsNaN(rwP) && rwP >= 3) ? "RW_EXIT" : "TIMING_EXIT_SCORE";
                limitPrice = stopLimit;
                priceSource = "RISK_REDUCTION";
                priceBasis = "RISK_REDUCTION_CLOSE_PROTECT";
                executionWindow = "INTRADAY_AFTER_09_30";
                orderType = "PROTECTIVE_LIMIT_SELL";
            }
            else if (!double.IsNaN(trailSt) && trailSt > 0 && !double.IsNaN(c) && c <= trailSt)
            {
                // The trailing stop is checked only after the relative-weakness and exit-score
                // rules. Its limit is the trailing stop itself, rounded, not stopLimit, which
                // would cap it at 0.5% below close.
                action = "TRAILING_STOP_BREACH";
                ratio = 70;
                reason = "TRAILING_STOP_PRICE_BREACH";
                limitPrice = Math.Round(trailSt);
                priceSource = "TRAILING_STOP_PRICE";
                priceBasis = "TRAILING_STOP_TRIGGER";
                executionWindow = "INTRADAY_ON_TRIGGER";
                orderType = "PROTECTIVE_LIMIT_SELL";
            }
            else if ((!double.IsNaN(rwP) && rwP >= 2) || (!double.IsNaN(rwP) && rwP >= 1 && !double.IsNaN(exitSc) && exitSc >= 50))
            {
                // rwPartial ≥ 2, or rwPartial ≥ 1 with exit score ≥ 50; the two tiers below are
                // reached only when rwPartial is in [1, 2).
                action = "TRIM_50";
                ratio = 50;
                reason = (!double.IsNaN(rwP) && rwP >= 2) ? "RW_REVIEW" : "TIMING_EXIT_REVIEW";
                limitPrice = normalClose;
                priceSource = "RELATIVE_WEAKNESS_CLOSE";
                priceBasis = "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_AFTER_09_30";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(rwP) && rwP >= 1 && !double.IsNaN(exitSc) && exitSc >= 30)
            {
                // rwPartial in [1, 2) with exit score in [30, 50) sells a third at the
                // close-minus-offset price.
                action = "TRIM_33";
                ratio = 33;
                reason = "RW_EARLY_WARNING";
                limitPrice = normalClose;
                priceSource = "EARLY_WARNING_CLOSE";
                priceBasis = "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_AFTER_09_30";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(rwP) && rwP >= 1)
            {
                // rwPartial in [1, 2) with exit score below 30 or missing; the only
                // relative-weakness tier aimed at the close or next open.
                action = "TRIM_25";
                ratio = 25;
                reason = "RW_SIGNAL_ONLY";
                limitPrice = normalClose;
                priceSource = "SIGNAL_ONLY_CLOSE";
                priceBasis = "PRIOR_CLOSE_X_0.998";
                executionWindow = "CLOSE_REVIEW_OR_NEXT_OPEN";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(profitP) && profitP >= 50)
            {
                // Profit tiers are checked from highest to lowest and only when no
                // relative-weakness rule fired. TP2 is used when positive, else the close-based
                // price.
                action = "PROFIT_TRIM_50";
                ratio = 50;
                reason = "PROFIT_PROTECT_50";
                limitPrice = (!double.IsNaN(tp2P) && tp2P > 0) ? Math.Round(tp2P) : normalClose;
                // These labels test only whether TP2 was supplied, so a TP2 of 0 reports TP2_PRICE
                // while limitPrice came from normalClose.
                priceSource = !double.IsNaN(tp2P) ? "TP2_PRICE" : "CLOSE_PROFIT_PROTECT";
                priceBasis = !double.IsNaN(tp2P) ? "TAKE_PROFIT_TIER2_PRICE" : "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_LIMIT_OR_CLOSE_REVIEW";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(profitP) && profitP >= 30)
            {
                action = "PROFIT_TRIM_35";
                ratio = 35;
                reason = "PROFIT_PROTECT_30";
                limitPrice = (!double.IsNaN(tp2P) && tp2P > 0) ? Math.Round(tp2P) : normalClose;
                priceSource = !double.IsNaN(tp2P) ? "TP2_PRICE" : "CLOSE_PROFIT_PROTECT";
                priceBasis = !double.IsNaN(tp2P) ? "TAKE_PROFIT_TIER2_PRICE" : "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_LIMIT_OR_CLOSE_REVIEW";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(profitP) && profitP >= 20)
            {
                action = "PROFIT_TRIM_25";
                ratio = 25;
                reason = "PROFIT_PROTECT_20";
                limitPrice = (!double.IsNaN(tp1P) && tp1P > 0) ? Math.Round(tp1P) : normalClose;
                priceSource = !double.IsNaN(tp1P) ? "TP1_PRICE" : "CLOSE_PROFIT_PROTECT";
                priceBasis = !double.IsNaN(tp1P) ? "TAKE_PROFIT_TIER1_PRICE" : "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_LIMIT_OR_CLOSE_REVIEW";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(profitP) && profitP >= 10)
            {
                // Profit 10% up to 20% sells 25% at TP1, the same ratio as the 20% tier.
                action = "TAKE_PROFIT_TIER1";
                ratio = 25;
                reason = "TP1_PROFIT_10PCT";
                limitPrice = (!double.IsNaN(tp1P) && tp1P > 0) ? Math.Round(tp1P) : normalClose;
                priceSource = !double.IsNaN(tp1P) ? "TP1_PRICE" : "CLOSE_PROFIT_PROTECT";
                priceBasis = !double.IsNaN(tp1P) ? "TAKE_PROFIT_TIER1_PRICE" : "PRIOR_CLOSE_X_0.998";
                executionWindow = "INTRADAY_LIMIT_OR_CLOSE_REVIEW";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(timeStopDays) && timeStopDays <= 0)
            {
                // Zero or negative days left count as expired and sell everything; it is reached
                // only when no weakness or profit rule matched.
                action = "TIME_EXIT_100";
                ratio = 100;
                reason = "TIME_STOP_EXPIRED";
                limitPrice = stopLimit;
                priceSource = "TIME_STOP_CLOSE";
                priceBasis = "TIME_STOP_CLOSE_PROTECT";
                executionWindow = "CLOSE_REVIEW_OR_NEXT_OPEN";
                orderType = "PROTECTIVE_LIMIT_SELL";
            }
            else if (!double.IsNaN(timeStopDays) && timeStopDays <= 7)
            {
                // 1 to 7 days left sells half, and 8 to 14 days a quarter, both at the
                // close-minus-offset price.
                action = "TIME_TRIM_50";
                ratio = 50;
                reason = "TIME_STOP_NEAR";
                limitPrice = normalClose;
                priceSource = "TIME_STOP_NEAR_CLOSE";
                priceBasis = "ATR_PROTECT_LIMIT";
                executionWindow = "CLOSE_REVIEW_OR_NEXT_OPEN";
                orderType = "LIMIT_SELL";
            }
            else if (!double.IsNaN(timeStopDays) && timeStopDays <= 14)
            {
                action = "TIME_TRIM_25";
                ratio = 25;
                reason = "TIME_STOP_APPROACHING";
                limitPrice = normalClose;
                priceSource = "TIME_STOP_APPROACHING_CLOSE";
                priceBasis = "ATR_PROTECT_LIMIT";
                executionWindow = "CLOSE_REVIEW_OR_NEXT_OPEN";
                orderType = "LIMIT_SELL";
            }

            string validation = "NO_SELL_ACTION";
            if (action != "HOLD")
            {
                // A sell action without a positive limit reports NO_SELL_PRICE. For example, a
                // missing close leaves both stopLimit and normalClose null, and
                // ComputeFinalDecision then does not count the sell.
                validation = (limitPrice.HasValue && limitPrice.Value > 0) ? "SIGNAL_CONFIRMED" : "NO_SELL_PRICE";
            }

            return new SellDecisionResult
            {
                Action = action,
                RatioPct = ratio,
                LimitPrice = limitPrice,
                PriceSource = priceSource,
                PriceBasis = priceBasis,
                ExecutionWindow = executionWindow,
                OrderType = orderType,
                Reason = reason,
                Validation = validation
            };
        }

        /// <summary>
        /// Takes the first match in a precedence chain: a confirmed sell, then exit signals, the
        /// overheated block, the buy tiers, watch, and otherwise HOLD. Lower priority numbers are
        /// more urgent. It then computes PriorityScore with a formula chosen by priority band, so
        /// scores rank items only within one band.
        /// </summary>
        public static FinalDecisionResult ComputeFinalDecision(Dictionary<string, object> ctx)
        {
            string sellAction = GetString(ctx, "sellAction");
            // An empty sell action counts as HOLD, so an absent sell step never triggers
            // SELL_READY.
            if (string.IsNullOrEmpty(sellAction)) sellAction = "HOLD";
            string sellValidation = GetString(ctx, "sellValidation");
            string allowedAction = GetString(ctx, "allowedAction");
            string timingAction = GetString(ctx, "timingAction");

            double? timingEntry = GetNullableDouble(ctx, "timingScoreEntry");
            double? timingExit = GetNullableDouble(ctx, "timingScoreExit");
            double? ss001Total = GetNullableDouble(ctx, "ss001Total");
            double? flowCredit = GetNullableDouble(ctx, "flowCredit");
            double? leaderTotal = GetNullableDouble(ctx, "leaderTotal");
            double? rwPartial = GetNullableDouble(ctx, "rwPartial");
            double? profitPct = GetNullableDouble(ctx, "profitPct");
            double? daysToTimeStop = GetNullableDouble(ctx, "daysToTimeStop");
            double? weightPct = GetNullableDouble(ctx, "weightPct");

            string acGate = GetString(ctx, "acGate");
            string liquidityStatus = GetString(ctx, "liquidityStatus");
            string spreadStatus = GetString(ctx, "spreadStatus");
            bool dartRisk = GetBool(ctx, "dartRisk");
            string missingFields = GetString(ctx, "missingFields");

            string finalAction = "HOLD";
            int actionPriority = 99;
            string decisionSource = "RULE_ENGINE";

            if (sellAction != "HOLD" && sellValidation == "SIGNAL_CONFIRMED")
            {
                // A sell whose validation is NO_SELL_PRICE falls through to the exit and buy
                // checks below.
                finalAction = "SELL_READY";
                actionPriority = 10;
            }
            else if (allowedAction == "EXIT_SIGNAL" || timingAction == "STOP_OR_TIME_EXIT_READY")
            {
                finalAction = "EXIT_SIGNAL";
                actionPriority = 28;
            }
            else if (allowedAction == "REVIEW_EXIT" || timingAction == "EXIT_REVIEW")
            {
                finalAction = "EXIT_REVIEW";
                actionPriority = 32;
            }
            else if (timingAction == "NO_BUY_OVERHEATED" && !dartRisk)
            {
                // Only when dartRisk is false; with dartRisk true this timing action falls through
                // and only the allowedAction checks below can match.
                finalAction = "NO_BUY_OVERHEATED";
                actionPriority = 50;
            }
            else if (allowedAction == "BUY_STAGE1_READY" || timingAction == "BUY_STAGE1_READY")
            {
                finalAction = "BUY_STAGE1_READY";
                actionPriority = 60;
            }
            else if (allowedAction == "BUY_BREAKOUT_PILOT_ONLY" || timingAction == "BUY_BREAKOUT_PILOT_ONLY")
            {
                finalAction = "BUY_BREAKOUT_PILOT_ONLY";
                actionPriority = 70;
            }
            else if (allowedAction == "BUY_PULLBACK_WAIT" || timingAction == "BUY_PULLBACK_WAIT")
            {
                finalAction = "BUY_PULLBACK_WAIT";
                actionPriority = 80;
            }
            else if (allowedAction == "WATCH_CANDIDATE")
            {
                // Only allowedAction maps to watch here; a timingAction of WATCH_TIMING_SETUP
                // alone stays HOLD.
                finalAction = "WATCH_TIMING_SETUP";
                actionPriority = 90;
            }

            if (!string.IsNullOrEmpty(missingFields))
            {
                // Changes only the label; the action and score are computed the same way.
                decisionSource = "RULE_ENGINE_WITH_MISSING_DATA";
            }

            double rank = 0;
            // Time-stop urgency adds 20 − 3 × days, floored at 0. Two days adds 14, six days 2,
            // and seven or more adds nothing. This rank feeds only the exit band's score.
            if (daysToTimeStop.HasValue && !double.IsNaN(daysToTimeStop.Value) && daysToTimeStop.Value >= 0)
                rank += Math.Max(0, 20 - Math.Min(20, daysToTimeStop.Value * 3));

            if (weightPct.HasValue && !double.IsNaN(weightPct.Value) && weightPct.Value > 7)
                rank += 15;

            // The gate and liquidity penalties apply only in the buy band below.
            double gatePen = acGate == "BLOCK" ? 30 : (acGate == "CAUTION" ? 10 : 0);
            double liquidityPen = (liquidityStatus == "LOW" || liquidityStatus == "DATA_MISSING" || spreadStatus == "BLOCK" || spreadStatus == "WIDE" || spreadStatus == "QUOTE_NO_MATCH") ? 15 : 0;
            double currentTotal = 0;

            // Covers priorities 10, 28 and 32. Example: exit 60, rwPartial 2, profit 12 and 2 days
            // left give 21 + 30 + 3.6 + 14 = 68.6; losses add nothing through profit.
            if (actionPriority <= 40) // SELL or EXIT
            {
                double ex = timingExit ?? 0;
                double rw = rwPartial ?? 0;
                double pf = profitPct ?? 0;
                currentTotal = (ex * 0.35) + (rw * 15.0) + (Math.Max(0.0, pf) * 0.3) + rank;
            }
            else if (actionPriority >= 50 && actionPriority <= 80)
            {
                double en = timingEntry ?? 0;
                double ss = ss001Total ?? 0;
                double fc = flowCredit ?? 0;
                double ld = leaderTotal ?? 0;
                currentTotal = (en * 0.35) + (ss * 0.30) + (fc * 20.0) + (ld * 5.0) - gatePen - liquidityPen;
            }
            else // WATCH_TIMING_SETUP or HOLD
            {
                // Priorities 90 and 99 get a light blend of both timing scores and flow.
                double en = timingEntry ?? 0;
                double ex = timingExit ?? 0;
                double fc = flowCredit ?? 0;
                currentTotal = (en * 0.2) + (ex * 0.2) + (fc * 10.0);
            }

            // PriorityScore is floored at 0, so large buy-band penalties cannot go negative.
            return new FinalDecisionResult
            {
                FinalAction = finalAction,
                ActionPriority = actionPriority,
                PriorityScore = Math.Max(0, currentTotal),
                DecisionSource = decisionSource
            };
        }

        /// <summary>
        /// Reads D2 settlement cash and the floor percent from loose dictionaries, defaulting to 0
        /// when absent or unparsable. It derives a target percent from mrsScore. A total asset that
        /// is not finite or not positive becomes 0, which makes the current percent 0 and reduces
        /// each shortfall to max(0, −cash).
        /// </summary>
        public static CashShortfallResult ComputeCashShortfallHarness(Dictionary<string, object> asResult, double totalAsset, Dictionary<string, object> cashFloorInfo, double mrsScore)
        {
            double resolvedTotalAsset = double.IsFinite(totalAsset) && totalAsset > 0 ? totalAsset : 0;
            double currentCash = 0;
            if (asResult.TryGetValue("settlementCashD2Krw", out object cObj))
            {
                if (double.TryParse(cObj?.ToString(), out double cParsed)) currentCash = cParsed;
            }
            double minPct = 0;
            if (cashFloorInfo.TryGetValue("minPct", out object mObj))
            {
                if (double.TryParse(mObj?.ToString(), out double mParsed)) minPct = mParsed;
            }

            // The target is 5% plus 1.5 points per mrsScore unit, never below the floor: mrsScore
            // 6 gives 14%, but a 20% floor gives 20%. mrsScore itself is not clamped.
            double targetPct = Math.Max(5.0 + (mrsScore / 10.0 * 15.0), minPct);

            // Example: total asset 100,000,000, cash 8,000,000, floor 10% and mrsScore 6 give
            // 8.00%, a floor gap of 2,000,000 and a target gap of 14,000,000 − 8,000,000 =
            // 6,000,000.
            return new CashShortfallResult
            {
                CashCurrentPctD2 = resolvedTotalAsset > 0 ? Math.Round((currentCash / resolvedTotalAsset) * 100.0, 2) : 0,
                CashTargetPct = targetPct,
                CashShortfallMinKrw = Math.Max(0, Math.Round((resolvedTotalAsset * minPct / 100.0) - currentCash)),
                CashShortfallTargetKrw = Math.Max(0, Math.Round((resolvedTotalAsset * targetPct / 100.0) - currentCash))
            };
        }

        /// <summary>
        /// Takes candidates in the order given and stops once the expected proceeds reach the
        /// minimum shortfall. A shortfall of 0 or less returns an empty sequence with ShortfallMet
        /// true; running out of candidates leaves ShortfallMet false.
        /// </summary>
        public static CashRecoveryPlanResult ComputeCashRecoveryOptimizer(List<Dictionary<string, object>> sellCandidates, double cashShortfallMinKrw)
        {
            var sellSequence = new List<CashRecoveryPlanItem>();
            double expectedTotalKrw = 0;

            foreach (var cand in sellCandidates)
            {
                // The check runs before each candidate, so the candidate that crosses the
                // threshold is included and later ones are not.
                if (expectedTotalKrw >= cashShortfallMinKrw) break;

                string ticker = GetString(cand, "Ticker");
                // PascalCase keys are tried first, then lowercase.
                if (string.IsNullOrEmpty(ticker)) ticker = GetString(cand, "ticker");
                string name = GetString(cand, "Name");
                if (string.IsNullOrEmpty(name)) name = GetString(cand, "name");
                int qty = 0;
                if (cand.TryGetValue("Sell_Qty", out object qObj))
                {
                    if (int.TryParse(qObj?.ToString(), out int qParsed)) qty = qParsed;
                }
                double limitPrice = 0;
                // Falls back to current_price when Sell_Limit_Price is absent or does not parse.
                if (cand.TryGetValue("Sell_Limit_Price", out object lObj) && double.TryParse(lObj?.ToString(), out double lParsed))
                {
                    limitPrice = lParsed;
                }
                else if (cand.TryGetValue("current_price", out object cObj))
                {
                    if (double.TryParse(cObj?.ToString(), out double cParsed)) limitPrice = cParsed;
                }

                double preserveRatio = 100;
                if (cand.TryGetValue("Cash_Preserve_Ratio", out object prObj))
                {
                    if (double.TryParse(prObj?.ToString(), out double prParsed)) preserveRatio = prParsed;
                }
                string preserveStyle = GetString(cand, "Cash_Preserve_Style");
                if (string.IsNullOrEmpty(preserveStyle)) preserveStyle = "FULL";

                double expectedKrw = 0;
                if (qty > 0 && limitPrice > 0)
                {
                    // Proceeds use the raw price, not the tick-rounded one. Example: 10 shares at
                    // 52,340 with ratio 50 expect 261,700, while the item shows a limit of 52,300.
                    expectedKrw = qty * limitPrice * (preserveRatio / 100.0);
                }

                // Candidates with zero quantity or price are still added, with 0 expected
                // proceeds, and count toward ItemsNeeded.
                sellSequence.Add(new CashRecoveryPlanItem
                {
                    Ticker = ticker,
                    Name = name,
                    Qty = qty,
                    LimitPrice = limitPrice > 0 ? KrxTickNormalizer.NormalizeTick(limitPrice) : null,
                    PreserveStyle = preserveStyle,
                    PreserveRatio = preserveRatio,
                    ExpectedKrw = Math.Round(expectedKrw)
                });

                expectedTotalKrw += expectedKrw;
            }

            bool shortfallMet = expectedTotalKrw >= cashShortfallMinKrw;

            return new CashRecoveryPlanResult
            {
                SellSequence = sellSequence,
                ExpectedTotalKrw = Math.Round(expectedTotalKrw),
                CashShortfallMinKrw = cashShortfallMinKrw,
                ShortfallMet = shortfallMet,
                ItemsNeeded = sellSequence.Count
            };
        }

        /// <summary>
        /// Any non-null value is turned into its ToString text, so a boxed number becomes its
        /// culture-formatted string; a missing or null value gives "".
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            if (dict.TryGetValue(key, out var val) && val != null)
                return val.ToString() ?? "";
            return "";
        }

        /// <summary>
        /// Round-trips the value through its string form and double.TryParse with the current
        /// culture; unparsable text gives null rather than 0.
        /// </summary>
        private static double? GetNullableDouble(Dictionary<string, object> dict, string key)
        {
            if (dict.TryGetValue(key, out var val) && val != null)
            {
                if (double.TryParse(val.ToString(), out double res))
                    return res;
            }
            return null;
        }

        /// <summary>
        /// Accepts "true" or "false" in any case, or a number where nonzero is true; anything else,
        /// including a missing key, is false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            if (dict.TryGetValue(key, out var val) && val != null)
            {
                if (bool.TryParse(val.ToString(), out bool res))
                    return res;
                if (double.TryParse(val.ToString(), out double dres))
                    return dres != 0;
            }
            return false;
        }
    }
}
