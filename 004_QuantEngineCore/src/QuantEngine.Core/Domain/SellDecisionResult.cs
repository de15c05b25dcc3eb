/*
 * One position's sell plan: action, percent of the position to sell, limit price (null when none
 * could be derived), descriptive labels and a validation flag.
 */
namespace QuantEngine.Core.Domain
{
    public class SellDecisionResult
    {
        public string Action { get; set; } = "HOLD";
        public double RatioPct { get; set; }
        public double? LimitPrice { get; set; }
        public string PriceSource { get; set; } = "";
        public string PriceBasis { get; set; } = "";
        public string ExecutionWindow { get; set; } = "";
        public string OrderType { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Validation { get; set; } = "";
    }
}
