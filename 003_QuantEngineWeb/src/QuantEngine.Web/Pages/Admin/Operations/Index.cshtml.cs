/*
 * Renders an admin-only operations view of Hangfire and lets an admin fire a recurring job on
 * demand. A GET request calls LoadOperationsData, which reads the current Hangfire storage for
 * recurring jobs, the latest succeeded and failed runs, the registered servers and the default
 * queue length, and fills the page properties the view binds to. The trigger post asks Hangfire to
 * run the chosen job now, stores a success or error message in TempData and redirects back to the
 * page. Job IDs and cron expressions pass through two lookup tables that give readable labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace QuantEngine.Web.Pages.Admin.Operations;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly ILogger<IndexModel> _logger;

    public List<ScheduledJobInfo> ScheduledJobs { get; set; }
    public List<JobExecutionInfo> RecentExecutions { get; set; }
    public int TotalJobsCount { get; set; }
    public int ActiveJobsCount { get; set; }
    public int InactiveJobsCount { get; set; }
    public int PendingJobsCount { get; set; }
    public bool IsJobProcessorRunning { get; set; }
    public DateTime? LastRefreshTime { get; set; }
    public string? StatusMessage { get; set; }

    public IndexModel(ILogger<IndexModel> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Loading is synchronous, so the handler only returns an already completed task.
    /// </summary>
    public Task OnGetAsync()
    {
        LoadOperationsData();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The outcome reaches the next GET only through TempData, because every path ends in a
    /// redirect back to this page.
    /// </summary>
    public async Task<IActionResult> OnPostTriggerJobAsync(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
        {
            TempData["ErrorMessage"] = "올바르지 않은 작업 ID입니다.";
            return RedirectToPage();
        }

        try
        {
            // Triggers the recurring job to run immediately (non-blocking; runs in background).
            RecurringJob.TriggerJob(jobId);
            TempData["SuccessMessage"] = $"작업 '{DescribeJobId(jobId)}'이(가) 즉시 실행 큐에 등록되었습니다.";
            _logger.LogInformation("Manually triggered Hangfire recurring job: {JobId}", jobId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger Hangfire job: {JobId}", jobId);
            // The exception text is shown to the admin unchanged in the error banner.
            TempData["ErrorMessage"] = $"작업 실행 실패: {ex.Message}";
        }

        return RedirectToPage();
    }

    private void LoadOperationsData()
    {
        try
        {
            // This is stamped before any storage call, so it is set even when the load below
            // fails.
            LastRefreshTime = DateTime.UtcNow;

            // The connection is disposed at the end of the try block, and the monitoring API comes
            // from the same current storage.
            using var connection = JobStorage.Current.GetConnection();
            var monitoring = JobStorage.Current.GetMonitoringApi();

            // Recurring (cron) jobs
            var recurringJobs = connection.GetRecurringJobs();
            // A job counts as enabled when Hangfire recorded no error for it; NextRun stays null
            // when Hangfire has no next execution.
            ScheduledJobs = recurringJobs.Select(j => new ScheduledJobInfo(
                JobId: j.Id,
                JobName: DescribeJobId(j.Id),
                Schedule: DescribeCron(j.Cron),
                NextRun: j.NextExecution,
                IsEnabled: string.IsNullOrEmpty(j.Error)
            )).ToList();

            TotalJobsCount = ScheduledJobs.Count;
            ActiveJobsCount = ScheduledJobs.Count(j => j.IsEnabled);
            // Inactive is derived, so the counts always add up: 4 jobs with 1 error give 3 active
            // and 1 inactive.
            InactiveJobsCount = TotalJobsCount - ActiveJobsCount;

            // Recent executions: combine succeeded + failed jobs from Hangfire monitoring
            var succeeded = monitoring.SucceededJobs(0, 10);
            var failed = monitoring.FailedJobs(0, 10);

            // The start time is worked back from completion minus the total duration in
            // milliseconds: completion at 09:00:05 with 5000 ms gives 09:00:00. A missing
            // completion time falls back to now.
            var successExecs = succeeded.Select(kv => new JobExecutionInfo(
                JobName: kv.Value.Job?.Method.Name ?? kv.Key,
                StartedAt: (kv.Value.SucceededAt ?? DateTime.UtcNow).AddMilliseconds(-(kv.Value.TotalDuration ?? 0)),
                CompletedAt: kv.Value.SucceededAt ?? DateTime.UtcNow,
                IsSuccess: true
            ));
            // Failed entries get no duration, so their start and completion are the same instant.
            var failedExecs = failed.Select(kv => new JobExecutionInfo(
                JobName: kv.Value.Job?.Method.Name ?? kv.Key,
                StartedAt: kv.Value.FailedAt ?? DateTime.UtcNow,
                CompletedAt: kv.Value.FailedAt ?? DateTime.UtcNow,
                IsSuccess: false
            ));

            // Up to 20 entries, 10 of each kind, are merged, sorted newest start first and cut to
            // 10, so one kind can push the other out entirely.
            RecentExecutions = successExecs.Concat(failedExecs)
                .OrderByDescending(e => e.StartedAt)
                .Take(10)
                .ToList();

            // Queue & server info
            var servers = monitoring.Servers();
            IsJobProcessorRunning = servers.Count > 0;
            // Only the queue named default is counted, and its long count is narrowed to int.
            PendingJobsCount = (int)monitoring.EnqueuedCount("default");
            StatusMessage = IsJobProcessorRunning
                ? $"{servers.Count}개 워커 서버 운영 중"
                : "Hangfire 서버가 등록되어 있지 않습니다";

            _logger.LogInformation("Operations data loaded from Hangfire ({Count} recurring jobs, {Servers} servers)",
                ScheduledJobs.Count, servers.Count);
        }
        catch (Exception ex)
        {
            // On any failure both lists are reset to empty so the view can render, while counts
            // already set keep their values.
            _logger.LogError(ex, "Failed to load operations data from Hangfire");
            ScheduledJobs = new List<ScheduledJobInfo>();
            RecentExecutions = new List<JobExecutionInfo>();
            IsJobProcessorRunning = false;
            StatusMessage = "Hangfire 상태 조회 실패 - 로그 확인 필요";
        }
    }

    /// <summary>
    /// Only these exact cron strings get a label; any other expression, even one that differs only
    /// in spacing, is shown raw.
    /// </summary>
    private static string DescribeCron(string cron)
    {
        return cron switch
        {
            "0 9 * * *" => "매일 09:00",
            "0 9,11,13,15 * * 1-5" => "평일 2시간 단위 (09:00~15:00)",
            "0 17 * * 5" => "매주 금요일 17:00",
            "0 2 1 * *" => "매월 1일 02:00",
            _ => cron
        };
    }

    /// <summary>
    /// Unknown job IDs are displayed unchanged.
    /// </summary>
    private static string DescribeJobId(string jobId)
    {
        return jobId switch
        {
            "daily-collection" => "일일 데이터 수집",
            "hourly-price-update" => "시간별 가격 갱신",
            "weekly-report" => "주간 리포트 생성",
            "monthly-optimization" => "월간 최적화",
            _ => jobId
        };
    }
}

public record ScheduledJobInfo(
    string JobId,
    string JobName,
    string Schedule,
    DateTime? NextRun,
    bool IsEnabled);

/// <summary>
/// CompletedAt is nullable, but every row built in LoadOperationsData fills it.
/// </summary>
public record JobExecutionInfo(
    string JobName,
    DateTime StartedAt,
    DateTime? CompletedAt,
    bool IsSuccess);
