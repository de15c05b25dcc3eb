/*
 * Exposes the formula engine's decision and cash calculations to the application and adds optional
 * recording around them. The Compute methods check the context only for null and pass it straight
 * to FormulaEngine. ComputeAndRecordFinalDecisionAsync runs the final decision and hands its
 * action and score to DecisionLearningService. AppendFormulaRunAsync writes a free-form payload to
 * a history table named after the formula. Neither recording path feeds back into a calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuantEngine.Core.Domain;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

/// <summary>
/// Permanent formula boundary. The engine adds persistence/audit only;
/// analytical formula semantics stay in QuantEngine.Core.Domain.FormulaEngine.
/// </summary>
public class FormulaService
{
    private readonly IPostgresqlHistoryStore _historyStore;
    private readonly DecisionLearningService _learningService;

    public FormulaService(IPostgresqlHistoryStore historyStore, DecisionLearningService learningService)
    {
        _historyStore = historyStore;
        _learningService = learningService;
    }

    public TimingDecisionResult ComputeTimingDecision(Dictionary<string, object> ctx) =>
        FormulaEngine.ComputeTimingDecision(RequireContext(ctx));

    public SellDecisionResult ComputeSellDecision(Dictionary<string, object> ctx) =>
        FormulaEngine.ComputeSellDecision(RequireContext(ctx));

    public FinalDecisionResult ComputeFinalDecision(Dictionary<string, object> ctx) =>
        FormulaEngine.ComputeFinalDecision(RequireContext(ctx));

    /// <summary>
    /// Runs a current-contract formula decision and writes the canonical decision row.
    /// </summary>
    public async Task<Guid> ComputeAndRecordFinalDecisionAsync(
        Dictionary<string, object> ctx,
        string decisionKey,
        string instrumentId,
        string sourceVersion,
        IEnumerable<FactorEvidenceInput> factorEvidence)
    {
        // The same validated dictionary is used for the computation and for the recorded key list,
        // so both describe one input set.
        Dictionary<string, object> inputs = RequireContext(ctx);
        FinalDecisionResult result = ComputeFinalDecision(inputs);
        // Arguments are evaluated in order, so a blank decision key, instrument id or source
        // version throws only after the decision has been computed. These values are trimmed
        // before recording. Input keys are sorted so the recorded list does not depend on
        // insertion order; for example, {"mrs","atr"} becomes ["atr","mrs"].
        return await _learningService.RecordDecisionAsync(
            RequireValue(decisionKey, nameof(decisionKey)),
            DateTimeOffset.UtcNow,
            RequireValue(instrumentId, nameof(instrumentId)),
            result.FinalAction,
            "PASS",
            Convert.ToDecimal(result.PriorityScore),
            RequireValue(sourceVersion, nameof(sourceVersion)),
            factorEvidence,
            inputs.Keys.OrderBy(key => key).ToArray(),
            new Dictionary<string, string>
            {
                ["FormulaEngine.ComputeFinalDecision"] = sourceVersion,
            });
    }

    /// <summary>
    /// Unlike the decision methods, this method passes its nullable arguments through unchecked and
    /// leaves null handling to FormulaEngine.
    /// </summary>
    public CashShortfallResult ComputeCashShortfallHarness(
        Dictionary<string, object>? asResult,
        double totalAsset,
        Dictionary<string, object>? cashFloorInfo,
        double mrsScore) =>
        FormulaEngine.ComputeCashShortfallHarness(asResult, totalAsset, cashFloorInfo, mrsScore);

    public CashRecoveryPlanResult ComputeCashRecoveryOptimizer(
        List<Dictionary<string, object>>? sellCandidates,
        double cashShortfallMinKrw) =>
        FormulaEngine.ComputeCashRecoveryOptimizer(sellCandidates, cashShortfallMinKrw);

    /// <summary>
    /// Optional PostgreSQL audit append. Calculation never depends on DB success.
    /// </summary>
    public Task<int> AppendFormulaRunAsync(string formulaName, Dictionary<string, object> payload) =>
        _historyStore.AppendAsync($"formula_{RequireValue(formulaName, nameof(formulaName))}_history", payload);

    /// <summary>
    /// Null guard shared by the decision methods. It returns the same dictionary instance, not a
    /// copy.
    /// </summary>
    private static Dictionary<string, object> RequireContext(Dictionary<string, object>? ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return ctx;
    }

    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }
}
