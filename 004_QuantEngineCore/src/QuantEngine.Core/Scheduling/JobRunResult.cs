namespace QuantEngine.Core.Scheduling;

/// <summary>
/// Result of a job execution.
/// </summary>
public record JobRunResult
{
    /// <summary>
    /// Whether the job completed successfully.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Descriptive message about the result.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Optional data payload from the job.
    /// </summary>
    public object? Data { get; init; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static JobRunResult Success(string message, object? data = null) =>
        new() { Succeeded = true, Message = message, Data = data };

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static JobRunResult Failure(string message, object? data = null) =>
        new() { Succeeded = false, Message = message, Data = data };
}
