/*
 * Builds rows for PostgreSQL history tables and appends them through IPostgresqlHistoryStore. The
 * dictionary overloads forward a caller-built payload to a fixed table after a null check. The
 * typed overloads build decision and factor rows themselves: they trim text, fill fallbacks,
 * generate an id and timestamp, and repeat the key fields in a nested provenance dictionary. Each
 * method returns the store's task as it is, so failures surface to the awaiting caller.
 */
using QuantEngine.Core.Domain;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

/// <summary>
/// PostgreSQL audit adapter for the permanent Formula Engine.
/// Records computed outputs only; it never changes formula semantics.
/// </summary>
public class HistoryIngestionService
{
    private readonly IPostgresqlHistoryStore _store;

    public HistoryIngestionService(IPostgresqlHistoryStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Pass-through overloads: only a null payload is rejected, and its contents reach the store
    /// unchanged.
    /// </summary>
    public Task<int> AppendDecisionAsync(IDictionary<string, object?> payload) =>
        _store.AppendAsync("decision_result_history", RequirePayload(payload));

    public Task<int> AppendFactorOutputAsync(IDictionary<string, object?> payload) =>
        _store.AppendAsync("factor_output_history", RequirePayload(payload));

    public Task<int> AppendMarketRawAsync(IDictionary<string, object?> payload) =>
        _store.AppendAsync("market_raw_history", RequirePayload(payload));

    public Task<int> AppendGapAsync(IDictionary<string, object?> payload) =>
        _store.AppendAsync("market_vs_engine_gap_history", RequirePayload(payload));

    /// <summary>Appends a completed formula decision to the PostgreSQL audit table.</summary>
    public Task<int> AppendDecisionAsync(
        FinalDecisionResult decision,
        SellDecisionResult? sellDecision = null,
        TimingDecisionResult? timingDecision = null,
        string? instrumentId = null,
        string? sourceVersion = null,
        string? gate = null)
    {
        ArgumentNullException.ThrowIfNull(decision);

        string? normalizedInstrumentId = NormalizeOptional(instrumentId);
        // Source version falls back to the decision's own DecisionSource, which must then be
        // non-blank or this throws.
        string normalizedSourceVersion = NormalizeOptional(sourceVersion) ?? RequireValue(decision.DecisionSource, nameof(decision.DecisionSource));
        string? normalizedGate = NormalizeOptional(gate);
        if (normalizedGate is null)
        {
            // Gate precedence is an explicit gate, then the sell decision's trimmed Validation,
            // then PASS. For example, no gate and a Validation of " HOLD " gives "HOLD", and no
            // sell decision gives "PASS".
            normalizedGate = string.IsNullOrWhiteSpace(sellDecision?.Validation) ? "PASS" : sellDecision!.Validation.Trim();
        }

        string normalizedAction = RequireValue(decision.FinalAction, nameof(decision.FinalAction));
        // The "N" format gives a 32-digit hex id without hyphens. A missing instrument id is
        // stored as an empty string at the top level but as null inside provenance. The provenance
        // sell and timing fields are null when those results are absent.
        var payload = new Dictionary<string, object?>
        {
            ["decision_id"] = Guid.NewGuid().ToString("N"),
            ["decided_at"] = DateTimeOffset.UtcNow,
            ["instrument_id"] = normalizedInstrumentId ?? string.Empty,
            ["action"] = normalizedAction,
            ["gate"] = normalizedGate,
            ["score"] = decision.PriorityScore,
            ["source_version"] = normalizedSourceVersion,
            ["provenance"] = new Dictionary<string, object?>
            {
                ["final_action"] = normalizedAction,
                ["action_priority"] = decision.ActionPriority,
                ["priority_score"] = decision.PriorityScore,
                ["decision_source"] = decision.DecisionSource,
                ["sell_action"] = NormalizeOptional(sellDecision?.Action),
                ["sell_validation"] = NormalizeOptional(sellDecision?.Validation),
                ["timing_action"] = NormalizeOptional(timingDecision?.Action),
                ["timing_reason"] = NormalizeOptional(timingDecision?.Reason),
            },
        };

        return _store.AppendAsync("decision_result_history", payload);
    }

    /// <summary>Appends a computed factor output to the PostgreSQL audit table.</summary>
    public Task<int> AppendFactorOutputAsync(
        string factorId,
        string factorVersion,
        double outputValue,
        string outputGate,
        string? sourceVersion = null,
        DateTimeOffset? observedAt = null,
        string? instrumentId = null)
    {
        // Id, version and gate must be non-blank and are trimmed. A blank or missing source
        // version is replaced by the factor version; for example, factor version " v2 " with a
        // null source version stores "v2" in both columns.
        factorId = RequireValue(factorId, nameof(factorId));
        factorVersion = RequireValue(factorVersion, nameof(factorVersion));
        outputGate = RequireValue(outputGate, nameof(outputGate));
        sourceVersion = NormalizeOptional(sourceVersion) ?? factorVersion;
        // observed_at defaults to now only when the caller passes none. The instrument id appears
        // only inside provenance, not as a top-level column.
        var payload = new Dictionary<string, object?>
        {
            ["factor_output_id"] = Guid.NewGuid().ToString("N"),
            ["observed_at"] = observedAt ?? DateTimeOffset.UtcNow,
            ["factor_id"] = factorId,
            ["factor_version"] = factorVersion,
            ["output_value"] = outputValue,
            ["output_gate"] = outputGate,
            ["source_version"] = sourceVersion,
            ["provenance"] = new Dictionary<string, object?>
            {
                ["instrument_id"] = NormalizeOptional(instrumentId),
                ["factor_id"] = factorId,
                ["factor_version"] = factorVersion,
                ["output_value"] = outputValue,
                ["output_gate"] = outputGate,
                ["source_version"] = sourceVersion ?? factorVersion,
            },
        };

        return _store.AppendAsync("factor_output_history", payload);
    }

    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null, so the ?? fallbacks above treat it as
    /// missing.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static IDictionary<string, object?> RequirePayload(IDictionary<string, object?> payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return payload;
    }
}
