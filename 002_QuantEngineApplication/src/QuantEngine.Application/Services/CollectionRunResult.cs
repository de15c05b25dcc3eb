namespace QuantEngine.Application.Services;

/// <summary>
/// Outcome of one collection run: status, timing, counts, the collected rows and the per-ticker errors.
/// </summary>
public class CollectionRunResult
{
    public string RunId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartedAt { get; set; } = string.Empty;
    public string? FinishedAt { get; set; }
    public int SuccessCount { get; set; }
    public int ErrorCount { get; set; }
    public Dictionary<string, int> SourceCounts { get; set; } = new();
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public List<Dictionary<string, object?>> Errors { get; set; } = new();
    public string? ErrorMessage { get; set; }
}
