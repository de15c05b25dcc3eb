/*
 * Immutable record of one job run's state, timing and resource key; FinishedAt may be null.
 */
namespace QuantEngine.Web.Services;

public sealed record SchedulerJobExecutionAudit(
    string JobId,
    string RunId,
    string State,
    string Reason,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string ResourceKey);
