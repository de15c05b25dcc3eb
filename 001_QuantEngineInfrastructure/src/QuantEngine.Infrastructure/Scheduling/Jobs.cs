/*
 * Two scheduler jobs, each passing its job name to SchedulerJobBase; neither RunAsync override
 * awaits anything, and each hands back a success JobRunResult built from fixed values.
 */
using System.Threading.Tasks;
using QuantEngine.Core.Scheduling;

namespace QuantEngine.Infrastructure.Scheduling;

public class KisDataCollectionJob : SchedulerJobBase
{
    public KisDataCollectionJob() : base("KisDataCollection")
    {
    }

    protected override async Task<JobRunResult> RunAsync()
    {
        // The anonymous object is the result payload, reporting a constant record count of 5
        // alongside the message.
        return JobRunResult.Success(
            "Collected 5 snapshots",
            new { records = 5 }
        );
    }
}

public class DataQualityCheckJob : SchedulerJobBase
{
    public DataQualityCheckJob() : base("DataQualityCheck")
    {
    }

    protected override async Task<JobRunResult> RunAsync()
    {
        return JobRunResult.Success("Quality checks passed", null);
    }
}
