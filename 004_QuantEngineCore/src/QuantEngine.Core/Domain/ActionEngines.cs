/*
 * Plain result containers with no behaviour for timing, sell, final-decision, cash-shortfall and
 * cash-recovery-plan outcomes; every property is settable and preset, so an untouched instance
 * reads as a hold or empty result with zero numbers.
 */
namespace QuantEngine.Core.Domain;

public class TimingDecisionResult
{
    /// <summary>
    /// Defaults to a hold action, so an instance that is never filled in still describes no trade.
    /// </summary>
    public string Action { get; set; } = "HOLD_NO_TIMING_EDGE";
    public double EntryScore { get; set; }
    public double ExitScore { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public class SellDecisionResult
{
    public string Action { get; set; } = "HOLD";
    public double RatioPct { get; set; }
    public string PriceSource { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset limit price stays distinct from a price of zero.
    /// </summary>
    public double? LimitPrice { get; set; }
    public string PriceBasis { get; set; } = string.Empty;
    public string ExecutionWindow { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Starts as NO_SELL_ACTION, matching the HOLD default of Action.
    /// </summary>
    public string Validation { get; set; } = "NO_SELL_ACTION";
    public double CashPreserveRatio { get; set; }
    public string CashPreserveStyle { get; set; } = string.Empty;
    /// <summary>
    /// Initialised to an empty list rather than null, so reasons can be appended without a null
    /// check.
    /// </summary>
    public List<string> CashPreserveReason { get; set; } = new();
}

public class FinalDecisionResult
{
    public string FinalAction { get; set; } = "HOLD";
    public double PriorityScore { get; set; }
    /// <summary>
    /// Stays at 99 until a priority is assigned.
    /// </summary>
    public int ActionPriority { get; set; } = 99;
    public string DecisionSource { get; set; } = "RULE_ENGINE";
}

public class CashShortfallResult
{
    public double CashCurrentPctD2 { get; set; }
    public double CashTargetPct { get; set; }
    public double CashShortfallMinKrw { get; set; }
    public double CashShortfallTargetKrw { get; set; }
}

public class CashRecoveryPlanItem
{
    public string Ticker { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Qty { get; set; }
    public double? LimitPrice { get; set; }
    public double PreserveRatio { get; set; }
    public string PreserveStyle { get; set; } = string.Empty;
    public double ExpectedKrw { get; set; }
}

public class CashRecoveryPlanResult
{
    /// <summary>
    /// Empty by default, and the total, item count and ShortfallMet start at zero or false to match
    /// an empty plan.
    /// </summary>
    public List<CashRecoveryPlanItem> SellSequence { get; set; } = new();
    public double ExpectedTotalKrw { get; set; }
    public double CashShortfallMinKrw { get; set; }
    public bool ShortfallMet { get; set; }
    public int ItemsNeeded { get; set; }
}
