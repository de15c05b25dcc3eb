/*
 * Plain data for a cash-raising sell plan: each item is one sale in the order the optimizer emits
 * it, and the result adds the summed proceeds and whether the minimum shortfall is covered.
 */
using System.Collections.Generic;

namespace QuantEngine.Core.Domain
{
    public class CashRecoveryPlanItem
    {
        public string Ticker { get; set; } = "";
        public string Name { get; set; } = "";
        public int Qty { get; set; }
        public double? LimitPrice { get; set; }
        public string PreserveStyle { get; set; } = "FULL";
        /// <summary>
        /// A percentage: the optimizer multiplies qty × price by this value / 100 to get
        /// ExpectedKrw.
        /// </summary>
        public double PreserveRatio { get; set; } = 100.0;
        public double ExpectedKrw { get; set; }
    }

    public class CashRecoveryPlanResult
    {
        public List<CashRecoveryPlanItem> SellSequence { get; set; } = new();
        public double ExpectedTotalKrw { get; set; }
        public double CashShortfallMinKrw { get; set; }
        public bool ShortfallMet { get; set; }
        public int ItemsNeeded { get; set; }
    }
}
