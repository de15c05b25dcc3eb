/*
 * Immutable records for learning data: factor observations, decisions and their evaluated
 * outcomes. Values that may be absent are nullable, and provenance is kept as JSON text.
 */
namespace QuantEngine.Core.Interfaces;

public sealed record FactorObservationRecord(
    Guid ObservationId,
    Guid FactorObservationId,
    string FactorId,
    string FactorVersion,
    DateTimeOffset ObservedAt,
    decimal? NumericValue,
    string? TextValue,
    string Gate,
    string ProvenanceJson);

public sealed record DecisionEventRecord(
    string DecisionKey,
    DateTimeOffset DecidedAt,
    string InstrumentId,
    string Action,
    string Gate,
    decimal? Score,
    string SourceVersion,
    string TraceJson,
    string ProvenanceJson);

/// <summary>
/// Refers to its decision by a Guid, while DecisionEventRecord itself carries only a string
/// DecisionKey.
/// </summary>
public sealed record OutcomeEvaluationRecord(
    Guid DecisionId,
    int HorizonDays,
    DateTimeOffset EvaluatedAt,
    decimal? RealizedReturn,
    decimal? BenchmarkReturn,
    decimal? ExcessReturn,
    string OutcomeClass,
    string EvaluationGate,
    string ProvenanceJson);
