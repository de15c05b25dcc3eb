/*
 * Builds a monitoring dashboard from up to 100 collection runs returned by GetRecentRunsAsync: the
 * runs with status running, counts for runs started in the last 24 hours, and the 10 newest errors
 * gathered from the first 20 runs. Any failure outside the per-run error lookups sets empty lists
 * and marks the database as unreachable.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Monitoring;

/// <summary>실시간 모니터링 대시보드</summary>
[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly ICollectionReadRepository _collectionRepository;
    private readonly ILogger<IndexModel> _logger;

    /// <summary>
    /// No initializer; OnGetAsync assigns this in both its success and failure paths.
    /// </summary>
    public List<CollectionRunRecord> OngoingRuns { get; set; }
    public int TotalRuns24h { get; set; }
    public int SuccessRuns24h { get; set; }
    public int FailedRuns24h { get; set; }
    public DateTime? LastRefreshTime { get; set; }
    public List<CollectionErrorRecord> RecentErrors { get; set; }
    public bool IsDatabaseConnected { get; set; }

    public IndexModel(ICollectionReadRepository collectionRepository, ILogger<IndexModel> logger)
    {
        _collectionRepository = collectionRepository;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            // Taken before the queries run, so it marks the start of the refresh.
            LastRefreshTime = DateTime.UtcNow;

            // Get recent collection runs from database
            var recentRuns = await _collectionRepository.GetRecentRunsAsync(limit: 100);

            // Process ongoing runs (status = 'running')
            OngoingRuns = recentRuns
                .Where(r => string.Equals(r.Status, "running", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Calculate 24h statistics
            var last24h = DateTime.UtcNow.AddHours(-24);
            // StartedAt is a string; values that DateTime.TryParse cannot read are left out of
            // every 24-hour count.
            var last24hRuns = recentRuns
                .Where(r => DateTime.TryParse(r.StartedAt, out var dt) && dt >= last24h)
                .ToList();

            TotalRuns24h = last24hRuns.Count;
            // Success needs status completed and at least one snapshot; a completed run with zero
            // snapshots counts as failed below.
            SuccessRuns24h = last24hRuns.Count(r => string.Equals(r.Status, "completed", StringComparison.OrdinalIgnoreCase) && r.TotalSnapshots > 0);
            // A failed run counts regardless of snapshots, and any non-running run with zero
            // snapshots also counts. A run that is neither, such as a cancelled run with
            // snapshots, counts in neither, so TotalRuns24h can exceed the sum of the two.
            FailedRuns24h = last24hRuns.Count(r => string.Equals(r.Status, "failed", StringComparison.OrdinalIgnoreCase) || (r.TotalSnapshots == 0 && !string.Equals(r.Status, "running", StringComparison.OrdinalIgnoreCase)));

            // Get recent errors from collection runs
            var allErrors = new List<CollectionErrorRecord>();
            // Lookups run one after another for the first 20 runs in returned order, each capped
            // at 5 errors, so at most 100 errors are gathered.
            foreach (var run in recentRuns.Take(20))
            {
                try
                {
                    var errors = await _collectionRepository.GetRunErrorsAsync(run.RunId, limit: 5);
                    allErrors.AddRange(errors);
                }
                catch (Exception ex)
                {
                    // A failed lookup for one run is logged and skipped, so the remaining runs
                    // still contribute errors.
                    _logger.LogWarning(ex, "Failed to load errors for run {RunId}", run.RunId);
                }
            }

            // Sort errors by creation time and take latest 10
            RecentErrors = allErrors
                .OrderByDescending(e => e.CreatedAt)
                .Take(10)
                .ToList();

            // Still true when some per-run error lookups failed, since those failures are caught
            // inside the loop.
            IsDatabaseConnected = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load monitoring data");

            // Initialize with empty data on error
            OngoingRuns = new();
            // The run counts are not reset here; each request creates a new model, so they keep
            // their default of zero unless they were set before the failure.
            RecentErrors = new();
            IsDatabaseConnected = false;
        }
    }
}
