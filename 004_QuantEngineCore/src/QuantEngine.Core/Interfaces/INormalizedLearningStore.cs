/*
 * Appends source, factor, decision and outcome records. The first three return Guids so that
 * AppendDecisionFactorEvidenceAsync can link a decision to a factor observation under a role
 * string.
 */
using System;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface INormalizedLearningStore
    {
        Task<Guid> AppendSourceObservationAsync(SourceObservationRecord record);
        Task<Guid> AppendFactorObservationAsync(FactorObservationRecord record);
        Task<Guid> AppendDecisionAsync(DecisionEventRecord record);
        Task AppendDecisionFactorEvidenceAsync(Guid decisionId, Guid factorObservationId, string role);
        Task AppendOutcomeAsync(OutcomeEvaluationRecord record);
    }
}
