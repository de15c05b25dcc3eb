namespace QuantEngine.Web.Services;

/// <summary>
/// One recurring Hangfire job: its id (as SchedulerService resolves it), cron and description.
/// </summary>
public class SchedulerJobDefinition
{
    public string JobId { get; set; } = string.Empty;
    public string Cron { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsRecurring { get; set; } = true;
}

/// <summary>
/// Scheduler settings; defaults to the four recurring jobs of SchedulerService.
/// </summary>
public class SchedulerServiceOptions
{
    public List<SchedulerJobDefinition> JobDefinitions { get; set; } = new()
    {
        new() { JobId = "daily-collection", Cron = "0 9 * * *", Description = "Daily data collection" },
        new() { JobId = "hourly-price-update", Cron = "0 9,11,13,15 * * 1-5", Description = "Price update every two hours on weekdays" },
        new() { JobId = "weekly-report", Cron = "0 17 * * 5", Description = "Weekly report" },
        new() { JobId = "monthly-optimization", Cron = "0 2 1 * *", Description = "Monthly optimization" }
    };
}
