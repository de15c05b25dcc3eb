namespace QuantEngine.Core.Scheduling;

using System;
using System.Threading.Tasks;

/// <summary>
/// Base class for scheduled background jobs.
/// </summary>
public abstract class SchedulerJobBase
{
    /// <summary>
    /// Job name identifier.
    /// </summary>
    public string JobName { get; }

    /// <summary>
    /// Unique job execution identifier.
    /// </summary>
    public string JobId { get; } = Guid.NewGuid().ToString("N").Substring(0, 12);

    /// <summary>
    /// Creates a new scheduler job.
    /// </summary>
    /// <param name="jobName">Name for identification</param>
    protected SchedulerJobBase(string jobName)
    {
        // A null name fails construction at once, so JobName is never null in results.
        JobName = jobName ?? throw new ArgumentNullException(nameof(jobName));
    }

    /// <summary>
    /// Executes the scheduled job.
    /// </summary>
    /// <returns>Execution result with metrics</returns>
    public async Task<JobExecutionResult> ExecuteAsync()
    {
        // Duration comes from the stopwatch, not from CompletedAt minus StartedAt.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var startTime = DateTime.UtcNow;

        try
        {
            // This runs inside the try, so an exception from this hook becomes a failed result
            // rather than escaping.
            await OnStartingAsync();

            var result = await RunAsync();

            stopwatch.Stop();

            // JobId is set once per instance, so repeated ExecuteAsync calls on the same job
            // report the same id.
            var executionResult = new JobExecutionResult(
                JobName,
                JobId,
                startTime,
                DateTime.UtcNow,
                stopwatch.ElapsedMilliseconds,
                result.Succeeded,
                result.Message,
                result.Data,
                null);

            if (result.Succeeded)
            {
                // If this hook throws, the catch below records a failure and OnFailedAsync runs as
                // well.
                await OnCompletedAsync(executionResult);
            }
            else
            {
                await OnFailedAsync(executionResult);
            }
            return executionResult;
        }
        catch (OperationCanceledException ex)
        {
            stopwatch.Stop();
            var result = new JobExecutionResult(
                JobName,
                JobId,
                startTime,
                DateTime.UtcNow,
                stopwatch.ElapsedMilliseconds,
                false,
                $"Task cancelled: {ex.Message}",
                null,
                ex);

            // An exception thrown from this hook escapes ExecuteAsync.
            await OnFailedAsync(result);
            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var result = new JobExecutionResult(
                JobName,
                JobId,
                startTime,
                DateTime.UtcNow,
                stopwatch.ElapsedMilliseconds,
                false,
                $"Task failed: {ex.Message}",
                null,
                ex);

            await OnFailedAsync(result);
            return result;
        }
    }

    /// <summary>
    /// Called before job execution starts.
    /// </summary>
    protected virtual Task OnStartingAsync() => Task.CompletedTask;

    /// <summary>
    /// Called after successful job completion.
    /// </summary>
    /// <param name="result">Execution result</param>
    protected virtual Task OnCompletedAsync(JobExecutionResult result) => Task.CompletedTask;

    /// <summary>
    /// Called when job execution fails.
    /// </summary>
    /// <param name="result">Execution result with error</param>
    protected virtual Task OnFailedAsync(JobExecutionResult result) => Task.CompletedTask;

    /// <summary>
    /// Executes the core job logic.
    /// </summary>
    /// <returns>Execution result with optional data</returns>
    protected abstract Task<JobRunResult> RunAsync();

    /// <summary>
    /// Retries a task with exponential backoff.
    /// </summary>
    /// <typeparam name="T">Return type</typeparam>
    /// <param name="operation">Operation to retry</param>
    /// <param name="maxRetries">Maximum retry attempts</param>
    /// <param name="initialDelayMs">Initial delay between retries</param>
    /// <returns>Operation result</returns>
    protected async Task<T> RetryAsync<T>(
        Func<Task<T>> operation,
        int maxRetries = 3,
        int initialDelayMs = 1000)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // Once attempt equals maxRetries the filter below is false, so the last failure
                // propagates unchanged.
                return await operation();
            }
            catch (Exception) when (attempt < maxRetries)
            {
                // Backoff doubles each time: with 1000 ms and three retries it waits 1000 then
                // 2000 ms.
                await Task.Delay(initialDelayMs * (int)Math.Pow(2, attempt - 1));
            }
        }

        // This is reached only when maxRetries is below 1; the operation then runs once with no
        // retry.
        return await operation(); // Final attempt
    }
}

public class JobExecutionResult
{
    public JobExecutionResult(
        string jobName,
        string jobId,
        DateTime startedAt,
        DateTime completedAt,
        long elapsedMs,
        bool succeeded,
        string message,
        object? data,
        Exception? exception)
    {
        JobName = jobName;
        JobId = jobId;
        StartedAt = startedAt;
        CompletedAt = completedAt;
        ElapsedMilliseconds = elapsedMs;
        Succeeded = succeeded;
        Message = message;
        Data = data;
        Exception = exception;
    }

    public string JobName { get; }
    public string JobId { get; }
    public DateTime StartedAt { get; }
    public DateTime CompletedAt { get; }
    public long ElapsedMilliseconds { get; }
    public bool Succeeded { get; }
    public string Message { get; }
    public object? Data { get; }
    public Exception? Exception { get; }
}
