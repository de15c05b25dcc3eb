/*
 * Merged action with its priority (lower is more urgent) and score; the defaults mean HOLD at 99.
 */
namespace QuantEngine.Core.Domain
{
    public class FinalDecisionResult
    {
        public string FinalAction { get; set; } = "HOLD";
        public int ActionPriority { get; set; } = 99;
        public double PriorityScore { get; set; }
        public string DecisionSource { get; set; } = "RULE_ENGINE";
    }
}
