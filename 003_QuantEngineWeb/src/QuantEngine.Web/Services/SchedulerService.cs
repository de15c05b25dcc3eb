/*
 * Runs the app's recurring background work on Hangfire: InitializeSchedules registers each job
 * definition, either configured or default, against a method chosen by its job id. When a job
 * runs, it loads the ticker universe again from GatherTradingData.json (falling back to a single
 * default ticker) and does one of the following: runs a collection through a scoped
 * ICollectionOrchestrator, fans out per-ticker fetch jobs, or writes a dated JSON report. Every
 * job appends status records as JSON lines to a file named after its job id. These files sit under
 * a Temp/scheduler_audit directory found by walking up to the repository's .git root, and the
 * reports go in a reports subfolder there. The service is registered as scoped, so many instances
 * can exist, and they share one static lock for audit writes.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using QuantEngine.Application.Interfaces;
using QuantEngine.Application.Services;
using Microsoft.Extensions.Options;

namespace QuantEngine.Web.Services;

/// <summary>
/// Hangfire-based scheduler service for QuantEngine.
/// Manages recurring jobs for daily data collection, weekly reporting, and monthly analysis.
/// </summary>
public class SchedulerService
{
    private readonly ILogger<SchedulerService> _logger;
    private readonly IBackgroundJobClient _jobClient;
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly GatherTradingDataParser _parser;
    private readonly SchedulerServiceOptions _options;
    /// <summary>
    /// Computed once in the constructor. Every audit file and the reports folder live under this
    /// directory.
    /// </summary>
    private readonly string _auditRoot;
    /// <summary>
    /// Static rather than per instance because the service is scoped, so several instances in one
    /// process may append to the same audit file at once.
    /// </summary>
    private static readonly object AuditFileLock = new();

    public SchedulerService(
        ILogger<SchedulerService> logger,
        IBackgroundJobClient jobClient,
        IRecurringJobManager recurringJobManager,
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        GatherTradingDataParser parser,
        IOptions<SchedulerServiceOptions> options)
    {
        _logger = logger;
        _jobClient = jobClient;
        _recurringJobManager = recurringJobManager;
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _parser = parser;
        // Falls back to default options, whose JobDefinitions also serve as the fallback schedule
        // in GetRecurringJobDefinitions.
        _options = options.Value ?? new SchedulerServiceOptions();
        _auditRoot = FindRepoTempRoot();
    }

    /// <summary>
    /// Walks up from the app's base directory to the first ancestor that has a .git directory. For
    /// example, a base of repo/src/bin/Debug yields repo/Temp/scheduler_audit. Only a directory
    /// named .git counts here, not a file.
    /// </summary>
    private static string FindRepoTempRoot()
    {
        var current = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var gitDir = System.IO.Path.Combine(current.FullName, ".git");
            if (System.IO.Directory.Exists(gitDir))
            {
                return System.IO.Path.Combine(current.FullName, "Temp", "scheduler_audit");
            }
            current = current.Parent;
        }

        // If no .git is found anywhere up to the filesystem root, the audit root is placed under
        // the process's current working directory instead.
        return System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Temp", "scheduler_audit");
    }

    /// <summary>
    /// Writes one JSON object per line to a file per job id, so all runs of a job share a file. The
    /// directory is created on every call, so the write still works if it was deleted while the app
    /// runs. Serialization happens outside the lock, and only the append is serialized.
    /// </summary>
    private void AppendAudit(SchedulerJobExecutionAudit audit)
    {
        Directory.CreateDirectory(_auditRoot);
        var auditFile = Path.Combine(_auditRoot, $"{audit.JobId}.jsonl");
        var line = JsonSerializer.Serialize(audit, new JsonSerializerOptions { WriteIndented = false });
        lock (AuditFileLock)
        {
            File.AppendAllText(auditFile, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// Brackets an action with a RUNNING record and then a SUCCEEDED or FAILED record. All of them
    /// share one executionId: the job id plus a UTC timestamp to the millisecond. On failure, a
    /// supplied fallback's value is returned instead of the exception propagating.
    /// </summary>
    private async Task<T> ExecuteWithAuditAsync<T>(string jobId, Func<Task<T>> action, Func<T>? fallback = null, string? resourceKey = null)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var executionId = $"{jobId}-{startedAt:yyyyMMddHHmmssfff}";
        AppendAudit(new SchedulerJobExecutionAudit(jobId, executionId, "RUNNING", null, startedAt, null, resourceKey));

        try
        {
            var result = await action();
            AppendAudit(new SchedulerJobExecutionAudit(jobId, executionId, "SUCCEEDED", null, startedAt, DateTimeOffset.UtcNow, resourceKey));
            return result;
        }
        catch (Exception ex)
        {
            AppendAudit(new SchedulerJobExecutionAudit(jobId, executionId, "FAILED", ex.Message, startedAt, DateTimeOffset.UtcNow, resourceKey));
            if (fallback != null)
            {
                return fallback();
            }

            // Rethrows with the original stack trace once the FAILED record is written and no
            // fallback was given.
            throw;
        }
    }

    /// <summary>
    /// Adapts a plain Task action to the generic overload by returning a dummy true. No fallback is
    /// passed, so every failure is audited and then rethrown.
    /// </summary>
    private async Task ExecuteWithAuditAsync(string jobId, Func<Task> action, string? resourceKey = null)
    {
        await ExecuteWithAuditAsync<bool>(jobId, async () =>
        {
            await action();
            return true;
        }, resourceKey: resourceKey);
    }

    private string GetReportRoot()
    {
        var reportRoot = Path.Combine(_auditRoot, "reports");
        Directory.CreateDirectory(reportRoot);
        return reportRoot;
    }

    private static string BuildReportFilePath(string reportRoot, string reportName)
    {
        // One file per report name per UTC day. A second run on the same day overwrites that day's
        // file, because WriteAllTextAsync replaces existing content.
        var fileName = $"{reportName}-{DateTime.UtcNow:yyyyMMdd}.json";
        return Path.Combine(reportRoot, fileName);
    }

    /// <summary>
    /// Builds the distinct set of tickers from the parsed mappings. A missing file and any
    /// exception while parsing both give the same one-ticker default list, so callers never receive
    /// null.
    /// </summary>
    private List<string> LoadTickersFromJson()
    {
        try
        {
            var gatherTradingDataPath = FindGatherTradingDataJson();
            if (string.IsNullOrEmpty(gatherTradingDataPath))
            {
                _logger.LogWarning("GatherTradingData.json not found, falling back to default universe");
                return new List<string> { "005930" };
            }

            var tickers = _parser.ParseGatherTradingData(gatherTradingDataPath);
            var tickerSet = new HashSet<string>();
            
            foreach (var mapping in tickers)
            {
                // Only entries whose "Ticker" value is a non-empty string are kept. Values of
                // other types are skipped silently.
                if (mapping.TryGetValue("Ticker", out object? tickerObj) && tickerObj is string tickerStr && !string.IsNullOrEmpty(tickerStr))
                {
                    // Remove quotes if present
                    var cleanTicker = tickerStr.Trim('"');
                    // A value made only of quote characters trims to empty and is dropped here.
                    if (!string.IsNullOrEmpty(cleanTicker))
                    {
                        tickerSet.Add(cleanTicker);
                    }
                }
            }
            
            var result = tickerSet.ToList();
            
            _logger.LogInformation("Loaded {Count} tickers from GatherTradingData.json", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading tickers from GatherTradingData.json, falling back to default universe");
            return new List<string> { "005930" };
        }
    }

    /// <summary>
    /// A configured list is used only when it has at least one entry. An empty configured list
    /// falls back to the defaults of a freshly built options object.
    /// </summary>
    public IReadOnlyList<SchedulerJobDefinition> GetRecurringJobDefinitions()
    {
        if (_options.JobDefinitions.Count > 0)
        {
            return _options.JobDefinitions;
        }

        return new SchedulerServiceOptions().JobDefinitions;
    }

    /// <summary>
    /// Stops at the first directory that holds either the file or a .git directory. If the .git
    /// root itself lacks the file, the result is null, so a copy above the repository root is never
    /// found.
    /// </summary>
    private static string? FindGatherTradingDataJson()
    {
        // Search outward from the app's base directory up to the .git root.
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var candidate = Path.Combine(current.FullName, "GatherTradingData.json");
            if (Directory.Exists(Path.Combine(current.FullName, ".git")) || File.Exists(candidate))
            {
                return File.Exists(candidate) ? candidate : null;
            }
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Initializes all recurring Hangfire jobs.
    /// Called at application startup.
    /// </summary>
    public void InitializeSchedules()
    {
        // One try wraps the whole loop. If ResolveRecurringJob throws for an unknown job id, the
        // definitions after it are not registered, and the error is only logged.
        try
        {
            _logger.LogInformation("Initializing Hangfire schedules...");

            foreach (var definition in GetRecurringJobDefinitions())
            {
                // AddOrUpdate keys on JobId, so calling this again at startup updates existing
                // schedules instead of duplicating them. Cron expressions are read in the server's
                // local time zone.
                _recurringJobManager.AddOrUpdate(
                    definition.JobId,
                    ResolveRecurringJob(definition.JobId),
                    definition.Cron,
                    new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });

                _logger.LogInformation(
                    "Registered recurring job {JobId}: {Description}",
                    definition.JobId,
                    definition.Description);
            }

            _logger.LogInformation("Hangfire schedules initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing Hangfire schedules");
        }
    }

    /// <summary>
    /// Daily data collection job.
    /// Each execution is a new collection cycle identified by a unique RunId.
    /// </summary>
    public async Task RunDailyCollectionAsync()
    {
        // Writes a PENDING record with its own execution id first. ExecuteWithAuditAsync then adds
        // RUNNING and SUCCEEDED/FAILED records under a different id. A collection failure is
        // rethrown to the outer catch and only logged, so the method itself returns normally.
        try
        {
            _logger.LogInformation("Starting daily data collection job at {Time}", DateTime.Now);

            AppendAudit(new SchedulerJobExecutionAudit(
                "daily-collection",
                $"daily-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "PENDING",
                null,
                DateTimeOffset.UtcNow,
                null,
                "collection"));

            // Load ticker universe from GatherTradingData.json
            var tickers = LoadTickersFromJson();

            // Resolve the collection orchestrator from scope (CollectionOrchestrator is registered as Scoped)
            using var scope = _scopeFactory.CreateScope();
            // The scope is disposed when the method exits, after the awaited collection has
            // finished.
            var orchestrator = scope.ServiceProvider.GetRequiredService<ICollectionOrchestrator>();

            // Uses local time to the second, so two runs within the same second get the same run
            // id.
            var runId = $"daily-{DateTime.Now:yyyyMMdd-HHmmss}";
            // The account mode comes from configuration key Kis:AccountMode and defaults to "mock"
            // when the key is absent.
            var accountMode = _configuration["Kis:AccountMode"] ?? "mock";
            var run = await ExecuteWithAuditAsync(
                "daily-collection",
                () => orchestrator.RunCollectionAsync(runId, accountMode, tickers),
                resourceKey: "collection");

            _logger.LogInformation("Collection run {RunId} completed: {Snapshots} snapshots, {Errors} errors",
                runId, run.SuccessCount, run.ErrorCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during daily collection");
        }
    }

    /// <summary>
    /// Hourly price update — enqueues a price fetch job per ticker.
    /// Logs each ticker enqueue failure independently so partial failures are visible.
    /// </summary>
    public async Task UpdatePricesAsync()
    {
        // Enqueues one FetchPriceAsync job per ticker. This method does no fetching itself. An
        // enqueue failure for one ticker is logged and recorded with status RETRYING, and the loop
        // continues with the next ticker.
        try
        {
            _logger.LogInformation("Starting hourly price update at {Time}", DateTime.Now);

            AppendAudit(new SchedulerJobExecutionAudit(
                "hourly-price-update",
                $"hourly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "PENDING",
                null,
                DateTimeOffset.UtcNow,
                null,
                "price-update"));

            var tickers = LoadTickersFromJson();

            // Fan out individual fetch jobs so a failed ticker doesn't block the rest.
            foreach (var ticker in tickers)
            {
                try
                {
                    // The expression records the method and the ticker value. When a worker runs
                    // it later, it obtains a SchedulerService instance and calls FetchPriceAsync
                    // with that ticker.
                    _jobClient.Enqueue(() => FetchPriceAsync(ticker));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to enqueue price update for {Ticker}", ticker);
                    AppendAudit(new SchedulerJobExecutionAudit(
                        "hourly-price-update",
                        $"hourly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                        "RETRYING",
                        ex.Message,
                        DateTimeOffset.UtcNow,
                        null,
                        ticker));
                }
            }

            _logger.LogInformation("Hourly price update completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during price update");
        }
    }

    /// <summary>
    /// Price fetch job for one ticker.
    /// Validates that the ticker belongs to the current collection universe and records the outcome.
    /// </summary>
    public async Task FetchPriceAsync(string ticker)
    {
        // Trims the ticker and checks it against a freshly loaded universe. It then runs a
        // collection limited to that one ticker, for example a list holding only "005930".
        // Validation errors are caught like any other failure and recorded as FAILED, so this
        // method never throws.
        try
        {
            _logger.LogInformation("Fetching price for ticker: {Ticker}", ticker);

            var normalizedTicker = ticker?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedTicker))
            {
                throw new ArgumentException("Ticker is required.", nameof(ticker));
            }

            var tickers = LoadTickersFromJson();
            // The comparison uses the trimmed value, so " 005930 " matches a universe entry of
            // "005930".
            if (!tickers.Contains(normalizedTicker))
            {
                throw new InvalidOperationException($"Ticker {normalizedTicker} is not present in the current collection universe.");
            }

            using var scope = _scopeFactory.CreateScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<ICollectionOrchestrator>();
            // The run id is "fetch-", the ticker, and a local timestamp to the second.
            await orchestrator.RunCollectionAsync($"fetch-{normalizedTicker}-{DateTime.Now:yyyyMMdd-HHmmss}",
                _configuration["Kis:AccountMode"] ?? "mock", new List<string> { normalizedTicker });

            _logger.LogInformation("Price fetched successfully for {Ticker}", ticker);
            // Both timestamps are taken at completion, so the record carries no duration. The
            // ticker is logged as passed in, not trimmed.
            AppendAudit(new SchedulerJobExecutionAudit(
                "fetch-price",
                $"fetch-{ticker}-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "SUCCEEDED",
                null,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                ticker));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching price for {Ticker}", ticker);
            AppendAudit(new SchedulerJobExecutionAudit(
                "fetch-price",
                $"fetch-{ticker}-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "FAILED",
                ex.Message,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                ticker));
        }
    }

    /// <summary>
    /// Weekly report generation.
    /// Writes the job schedule, ticker universe and account mode to a report file.
    /// </summary>
    public async Task GenerateWeeklyReportAsync()
    {
        // Records PENDING, writes the report, then records SUCCEEDED or FAILED. Each record gets
        // its own execution id from the current UTC time, so the records of one run are not linked
        // by id.
        try
        {
            _logger.LogInformation("Starting weekly report generation at {Time}", DateTime.Now);

            AppendAudit(new SchedulerJobExecutionAudit(
                "weekly-report",
                $"weekly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "PENDING",
                null,
                DateTimeOffset.UtcNow,
                null,
                "report"));

            var reportRoot = GetReportRoot();
            var reportPath = BuildReportFilePath(reportRoot, "weekly-report");
            // Captures the effective job schedule, the current ticker list and the account mode at
            // generation time.
            var schedule = new
            {
                GeneratedAt = DateTimeOffset.UtcNow,
                ReportName = "weekly-report",
                Jobs = GetRecurringJobDefinitions()
                    .Select(job => new
                    {
                        job.JobId,
                        job.Cron,
                        job.Description,
                        job.IsRecurring
                    })
                    .ToList(),
                Tickers = LoadTickersFromJson(),
                AccountMode = _configuration["Kis:AccountMode"] ?? "mock"
            };

            await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(schedule, new JsonSerializerOptions { WriteIndented = true }));

            _logger.LogInformation("Weekly report generated successfully");
            AppendAudit(new SchedulerJobExecutionAudit(
                "weekly-report",
                $"weekly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "SUCCEEDED",
                null,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                "report"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating weekly report");
            AppendAudit(new SchedulerJobExecutionAudit(
                "weekly-report",
                $"weekly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "FAILED",
                ex.Message,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                "report"));
        }
    }

    /// <summary>
    /// Monthly strategy optimization.
    /// Writes the job schedule, ticker universe and execution mode to a report file.
    /// </summary>
    public async Task RunMonthlyOptimizationAsync()
    {
        // Follows the same PENDING → report → SUCCEEDED/FAILED sequence as the weekly report. Its
        // payload adds an ExecutionMode section with the ticker count and a UseAdvisoryWeights
        // flag fixed at true.
        try
        {
            _logger.LogInformation("Starting monthly optimization at {Time}", DateTime.Now);

            AppendAudit(new SchedulerJobExecutionAudit(
                "monthly-optimization",
                $"monthly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "PENDING",
                null,
                DateTimeOffset.UtcNow,
                null,
                "optimization"));

            var reportRoot = GetReportRoot();
            var reportPath = BuildReportFilePath(reportRoot, "monthly-optimization");
            // Loaded once and reused for both Tickers and TickerCount, so the two always agree
            // within one report.
            var tickers = LoadTickersFromJson();
            var payload = new
            {
                GeneratedAt = DateTimeOffset.UtcNow,
                ReportName = "monthly-optimization",
                Jobs = GetRecurringJobDefinitions()
                    .Select(job => new
                    {
                        job.JobId,
                        job.Cron,
                        job.Description,
                        job.IsRecurring
                    })
                    .ToList(),
                Tickers = tickers,
                ExecutionMode = new
                {
                    AccountMode = _configuration["Kis:AccountMode"] ?? "mock",
                    TickerCount = tickers.Count,
                    UseAdvisoryWeights = true
                }
            };

            await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            // Adds a fixed 25 ms pause after the file write and before completion is logged.
            await Task.Delay(25);

            _logger.LogInformation("Monthly optimization completed");
            AppendAudit(new SchedulerJobExecutionAudit(
                "monthly-optimization",
                $"monthly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "SUCCEEDED",
                null,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                "optimization"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during monthly optimization");
            AppendAudit(new SchedulerJobExecutionAudit(
                "monthly-optimization",
                $"monthly-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                "FAILED",
                ex.Message,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                "optimization"));
        }
    }

    /// <summary>
    /// Enqueues a background job on-demand.
    /// Useful for API-triggered or immediate operations.
    /// </summary>
    /// <param name="jobName">Name of the job.</param>
    /// <param name="job">Job expression.</param>
    /// <returns>Hangfire job ID.</returns>
    public string EnqueueJob(string jobName, System.Linq.Expressions.Expression<Func<Task>> job)
    {
        // The returned id is the one GetJobStatus expects.
        var jobId = _jobClient.Enqueue(job);
        _logger.LogInformation("Enqueued job {JobName} with ID {JobId}", jobName, jobId);
        return jobId;
    }

    /// <summary>
    /// Queries the status of a Hangfire job by ID.
    /// </summary>
    /// <param name="jobId">Hangfire job ID.</param>
    /// <returns>Job status information.</returns>
    public string? GetJobStatus(string jobId)
    {
        // Reads from the globally configured JobStorage.Current rather than an injected instance.
        // Returns null when the id has no stored job data.
        var jobData = JobStorage.Current.GetConnection().GetJobData(jobId);
        return jobData?.State;
    }

    /// <summary>
    /// Maps the four known recurring job ids to their methods and throws for any other id. Adding a
    /// new job id to the definitions also requires a case here.
    /// </summary>
    private System.Linq.Expressions.Expression<Func<Task>> ResolveRecurringJob(string jobId)
    {
        return jobId switch
        {
            "daily-collection" => () => RunDailyCollectionAsync(),
            "hourly-price-update" => () => UpdatePricesAsync(),
            "weekly-report" => () => GenerateWeeklyReportAsync(),
            "monthly-optimization" => () => RunMonthlyOptimizationAsync(),
            _ => throw new InvalidOperationException($"Unknown recurring job id: {jobId}")
        };
    }

    /// <summary>
    /// Cancels a scheduled recurring job.
    /// </summary>
    /// <param name="jobName">Name of the recurring job.</param>
    public void CancelScheduledJob(string jobName)
    {
        // Removes only the recurring schedule. Occurrences already enqueued are not affected, and
        // an unknown name is a no-op.
        _recurringJobManager.RemoveIfExists(jobName);
        _logger.LogInformation("Cancelled scheduled job: {JobName}", jobName);
    }
}
