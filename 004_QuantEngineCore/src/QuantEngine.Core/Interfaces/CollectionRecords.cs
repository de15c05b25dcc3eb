/*
 * Immutable records describe data-collection runs, captured JSON snapshots and errors, plus a
 * dashboard summary that nests recent error records; every timestamp travels as a string.
 */
using System.Collections.Generic;

namespace QuantEngine.Core.Interfaces;
/// <summary>
/// Record equality compares RecentErrors by list reference, not by its contents.
/// </summary>
public record CollectionDashboardStateRecord(string LastRunId, string LastRunStatus, string LastFinishedAt, int TotalSnapshots, int TotalErrors, List<CollectionErrorRecord> RecentErrors);
/// <summary>
/// FinishedAt and both totals are nullable here, unlike their non-null dashboard counterparts.
/// </summary>
public record CollectionRunRecord(string RunId, string Status, string StartedAt, string? FinishedAt, int? TotalSnapshots, int? TotalErrors, string UpdatedAt);
/// <summary>
/// CreatedAt may be omitted by callers.
/// </summary>
public record CollectionSnapshotRecord(string RunId, string DatasetName, string Ticker, string SourceName, string PayloadJson, string CapturedAt, string CreatedAt = "");
public record CollectionErrorRecord(string RunId, string SourceName, string ErrorKind, string ErrorMessage, string Ticker, string CreatedAt);
