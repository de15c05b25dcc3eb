namespace QuantEngine.Core.Models
{
    /// <summary>
    /// Point-in-time capture of a parsed CSV row.
    /// </summary>
    public class AccountSnapshot
    {
        /// <summary>Sequential capture ordinal within a batch.</summary>
        public int Ordinal { get; set; }

        /// <summary>Raw CSV row text as ingested.</summary>
        public string RowJson { get; set; } = string.Empty;

        /// <summary>ISO-8601 UTC timestamp at which the snapshot was captured.</summary>
        public string CapturedAt { get; set; } = string.Empty;

        /// <summary>Account identifier from the source CSV.</summary>
        public string Account { get; set; } = string.Empty;

        /// <summary>Account type classification (e.g., Spot, Cross Margin).</summary>
        public string AccountType { get; set; } = string.Empty;

        /// <summary>Ticker symbol from the source CSV row.</summary>
        public string Ticker { get; set; } = string.Empty;

        /// <summary>Human-readable asset name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Parser verdict string ("OK" or "INVALID").</summary>
        public string ParseStatus { get; set; } = string.Empty;

        /// <summary>User confirmation status ("true" or "false").</summary>
        public string UserConfirmed { get; set; } = string.Empty;

        /// <summary>ISO-8601 UTC timestamp of the most recent edit to this row.</summary>
        public string UpdatedAt { get; set; } = string.Empty;
    }
}
