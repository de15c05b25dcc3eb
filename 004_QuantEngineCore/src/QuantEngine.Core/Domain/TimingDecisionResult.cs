/*
 * Entry and exit scores, each 0 to 100, plus the timing action and up to six pipe-joined reason
 * codes.
 */
namespace QuantEngine.Core.Domain
{
    public class TimingDecisionResult
    {
        public double EntryScore { get; set; }
        public double ExitScore { get; set; }
        public string Action { get; set; } = "HOLD_NO_TIMING_EDGE";
        public string Reason { get; set; } = "";
    }
}
