using System.Collections.Generic;

namespace QuantEngine.Core.Interfaces;
public record CollectionDashboardStateRecord(string LastRunId, string LastRunStatus, string LastFinishedAt, int TotalSnapshots, int TotalErrors, List<CollectionErrorRecord> RecentErrors);
