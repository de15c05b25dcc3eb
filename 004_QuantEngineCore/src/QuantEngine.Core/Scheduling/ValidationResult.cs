using System.Collections.Generic;

namespace QuantEngine.Core.Scheduling
{
    /// <summary>
    /// Result of a data validation job (used by the scheduler).
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> FailedChecks { get; set; } = new();
        /// <summary>
        /// Not tied to IsValid: starts as PASS while IsValid starts false.
        /// </summary>
        public string Status { get; set; } = "PASS";
    }
}
