/*
 * Maps a position's profit percentage to a ratchet stage. For stages from 20% upward it proposes a
 * trailing stop below the highest close, at a multiple of ATR that tightens as profit grows. The
 * stop is floored at the existing ratchet stop, or at the average cost when none is given, before
 * tick normalization.
 */
using System;

namespace QuantEngine.Core.Domain;

public class ProfitLockResult
{
    public string RatchetStage { get; set; } = "NORMAL";
    public double? AutoTrailingStop { get; set; }
    public string TpLadderAction { get; set; } = "적용 안함";
    public bool ApexSuperActive { get; set; }
}

public static class ProfitLockCalculator
{
    /// <summary>
    /// RatchetStage 분류
    /// </summary>
    public static string ClassifyProfitLockStage(double profitPct)
    {
        // Thresholds are percentage points checked from the highest down, so the first match wins;
        // any negative profit is NORMAL.
        if (profitPct >= 60.0) return "APEX_SUPER";
        if (profitPct >= 40.0) return "APEX_TRAILING";
        if (profitPct >= 30.0) return "PROFIT_LOCK_30";
        if (profitPct >= 20.0) return "PROFIT_LOCK_20";
        if (profitPct >= 10.0) return "PROFIT_LOCK_10";
        if (profitPct >= 0.0) return "BREAKEVEN_RATCHET";
        return "NORMAL";
    }

    /// <summary>
    /// 자동 트레일링 스톱 계산 (ATR 기반)
    /// </summary>
    public static ProfitLockResult ComputeTrailingStop(double profitPct, double highestClose, double atr20, double? ratchetStop, double averageCost)
    {
        string stage = ClassifyProfitLockStage(profitPct);
        // Floor for every proposed stop; without a prior ratchet it is the entry cost.
        double currentRatchet = ratchetStop ?? averageCost;
        double? autoStop = null;
        string tpAction = "적용 안함";

        if (stage == "APEX_SUPER")
        {
            // 초고수익 구간: 1.2 ATR 추적
            double candidate = highestClose - (1.2 * atr20);
            // Example: highest close 50,000, ATR 1,000, floor 45,000 → candidate 48,800 exceeds
            // the floor and is tick-normalized.
            autoStop = KrxTickNormalizer.NormalizeTick(Math.Max(currentRatchet, candidate));
            tpAction = "강제 10% 익절 권고";
        }
        else if (stage == "APEX_TRAILING")
        {
            // 고수익 구간: 1.5 ATR 추적
            double candidate = highestClose - (1.5 * atr20);
            autoStop = KrxTickNormalizer.NormalizeTick(Math.Max(currentRatchet, candidate));
            tpAction = "부분익절 검토";
        }
        else if (stage == "PROFIT_LOCK_30" || stage == "PROFIT_LOCK_20")
        {
            double candidate = highestClose - (2.0 * atr20);
            autoStop = KrxTickNormalizer.NormalizeTick(Math.Max(currentRatchet, candidate));
            tpAction = "래칫 유지";
        }

        // PROFIT_LOCK_10, BREAKEVEN_RATCHET and NORMAL arrive here with no stop and the default
        // action.
        return new ProfitLockResult
        {
            RatchetStage = stage,
            AutoTrailingStop = autoStop,
            TpLadderAction = tpAction,
            ApexSuperActive = stage == "APEX_SUPER"
        };
    }
}
