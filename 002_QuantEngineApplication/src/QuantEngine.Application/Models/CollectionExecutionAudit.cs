/*
 * Immutable summary of one collection run: its state, start and optional finish times, success and
 * error counts, and a message.
 */
namespace QuantEngine.Application.Models;

public sealed record CollectionExecutionAudit(
    string RunId,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    int SuccessCount,
    int ErrorCount,
    string Message);
