/*
 * Records trading decisions and their later outcomes in a normalized learning store. A decision
 * call first checks and trims all required text. It then appends the decision, and for each factor
 * a source observation, a factor observation tied to it, and an evidence row linking that
 * observation to the decision. Outcomes are a separate single append keyed by the decision id that
 * the decision call returned. Optional trace and provenance objects are stored as JSON text.
 */
using QuantEngine.Core.Interfaces;
using System.Text.Json;

namespace QuantEngine.Application.Services;

public sealed class DecisionLearningService
{
    private readonly INormalizedLearningStore _store;

    public DecisionLearningService(INormalizedLearningStore store)
        => _store = store;

    public async Task<Guid> RecordDecisionAsync(
        string decisionKey,
        DateTimeOffset decidedAt,
        string instrumentId,
        string action,
        string gate,
        decimal? score,
        string sourceVersion,
        IEnumerable<FactorEvidenceInput> factors,
        object? trace = null,
        object? provenance = null)
    {
        decisionKey = RequireValue(decisionKey, nameof(decisionKey));
        instrumentId = RequireValue(instrumentId, nameof(instrumentId));
        action = RequireValue(action, nameof(action));
        gate = RequireValue(gate, nameof(gate));
        sourceVersion = RequireValue(sourceVersion, nameof(sourceVersion));
        // All factors are checked and materialized by ToList before any write. A blank field in
        // any factor therefore throws before the decision itself is stored.
        var normalizedFactors = (factors ?? throw new ArgumentNullException(nameof(factors))).Select(NormalizeFactor).ToList();

        var decisionId = await _store.AppendDecisionAsync(new DecisionEventRecord(
            decisionKey,
            decidedAt,
            instrumentId,
            action,
            gate,
            score,
            sourceVersion,
            SerializeJson(trace),
            SerializeJson(provenance)));

        // Each factor takes three awaited appends in this order: the factor observation needs the
        // source id, and the evidence row needs the factor observation id returned by the store.
        foreach (var normalizedFactor in normalizedFactors)
        {
            var sourceId = await _store.AppendSourceObservationAsync(new SourceObservationRecord(
                normalizedFactor.ObservedAt,
                instrumentId,
                normalizedFactor.SourceName,
                sourceVersion,
                normalizedFactor.PayloadJson,
                normalizedFactor.ProvenanceJson));
            // The evidence link uses the id returned by the store, which is not necessarily the
            // caller's FactorObservationId passed in here.
            var factorObservationId = await _store.AppendFactorObservationAsync(new FactorObservationRecord(
                sourceId,
                normalizedFactor.FactorObservationId,
                normalizedFactor.FactorId,
                normalizedFactor.FactorVersion,
                normalizedFactor.ObservedAt,
                normalizedFactor.NumericValue,
                normalizedFactor.TextValue,
                normalizedFactor.Gate,
                normalizedFactor.ProvenanceJson));

            await _store.AppendDecisionFactorEvidenceAsync(decisionId, factorObservationId, normalizedFactor.Role);
        }

        return decisionId;
    }

    /// <summary>
    /// Excess return is realized minus benchmark only when both are present: 0.05 and 0.02 give
    /// 0.03, and either null gives null. outcomeClass and evaluationGate are not checked here.
    /// </summary>
    public Task RecordOutcomeAsync(
        Guid decisionId,
        int horizonDays,
        DateTimeOffset evaluatedAt,
        decimal? realizedReturn,
        decimal? benchmarkReturn,
        string outcomeClass,
        string evaluationGate,
        object? provenance = null)
        => _store.AppendOutcomeAsync(new OutcomeEvaluationRecord(
            decisionId,
            horizonDays,
            evaluatedAt,
            realizedReturn,
            benchmarkReturn,
            realizedReturn.HasValue && benchmarkReturn.HasValue ? realizedReturn.Value - benchmarkReturn.Value : null,
            outcomeClass,
            evaluationGate,
            SerializeJson(provenance)));

    /// <summary>
    /// A null value is serialized as an empty object, "{}", so stored JSON is never the literal
    /// null.
    /// </summary>
    private static string SerializeJson(object? value)
        => JsonSerializer.Serialize(value ?? new { });

    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// Throws for a null factor. The with-expression copies the record with every required text
    /// field checked and trimmed. The ids, ObservedAt, NumericValue and TextValue are kept as
    /// given. Errors name the property, for example "FactorId".
    /// </summary>
    private static FactorEvidenceInput NormalizeFactor(FactorEvidenceInput factor)
    {
        ArgumentNullException.ThrowIfNull(factor);
        return factor with
        {
            FactorId = RequireValue(factor.FactorId, nameof(factor.FactorId)),
            FactorVersion = RequireValue(factor.FactorVersion, nameof(factor.FactorVersion)),
            SourceName = RequireValue(factor.SourceName, nameof(factor.SourceName)),
            PayloadJson = RequireValue(factor.PayloadJson, nameof(factor.PayloadJson)),
            ProvenanceJson = RequireValue(factor.ProvenanceJson, nameof(factor.ProvenanceJson)),
            Gate = RequireValue(factor.Gate, nameof(factor.Gate)),
            Role = RequireValue(factor.Role, nameof(factor.Role)),
        };
    }
}

/// <summary>
/// Caller-supplied evidence for one factor. The two JSON fields are carried as text and only
/// checked for being non-blank, not parsed.
/// </summary>
public sealed record FactorEvidenceInput(
    Guid FactorObservationId,
    string FactorId,
    string FactorVersion,
    DateTimeOffset ObservedAt,
    decimal? NumericValue,
    string? TextValue,
    string Gate,
    string Role,
    string SourceName,
    string PayloadJson,
    string ProvenanceJson);
