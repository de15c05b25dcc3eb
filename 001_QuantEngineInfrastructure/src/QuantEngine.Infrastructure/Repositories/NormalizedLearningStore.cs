namespace QuantEngine.Infrastructure.Repositories;

using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;
using Dapper;

/// <summary>
/// Concrete Dapper implementation of the append-only normalized learning store.
/// Targets the `engine_history.*` normalized learning tables.
///
/// Immutable-append contract: every write is an INSERT executed through Dapper with
/// parameter binding exactly as PostgresqlHistoryStore does - there is no UPDATE/DELETE,
/// and the only ON CONFLICT is on outcome_evaluation's natural key (decision_id,
/// horizon_days) which is an idempotent evaluation pass, never a mutation of captured
/// history. JSON payload columns are bound as text cast to jsonb, exactly as
/// PostgresqlHistoryStore.AppendAsync binds provenance.
/// </summary>
public sealed class NormalizedLearningStore : INormalizedLearningStore
{
    private readonly IDbConnectionFactory _connectionFactory;

    public NormalizedLearningStore(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<Guid> AppendSourceObservationAsync(SourceObservationRecord record)
    {
        // The id is generated here and returned because the INSERT has no RETURNING clause. The
        // caller gets the same value that was written as observation_id.
        var id = Guid.NewGuid();
        // The connection is not opened explicitly. Dapper opens a closed connection for the call
        // and closes it afterwards, and the using disposes it.
        using var conn = _connectionFactory.CreateConnection();

        await conn.ExecuteAsync(
            @"INSERT INTO engine_history.source_observation
            (observation_id, observed_at, instrument_id, source_name, source_version, payload, provenance)
            VALUES (@Id, @ObservedAt, @InstrumentId, @SourceName, @SourceVersion,
                    CAST(@PayloadJson AS jsonb), CAST(@ProvenanceJson AS jsonb))",
            new
            {
                Id = id,
                record.ObservedAt,
                record.InstrumentId,
                record.SourceName,
                record.SourceVersion,
                record.PayloadJson,
                record.ProvenanceJson
            });

        return id;
    }

    /// <summary>
    /// Unlike the other appends, the id comes from the caller and is echoed back, not generated.
    /// There is no ON CONFLICT here, so a repeated id is not absorbed the way outcome rows are.
    /// </summary>
    public async Task<Guid> AppendFactorObservationAsync(FactorObservationRecord record)
    {
        using var conn = _connectionFactory.CreateConnection();

        await conn.ExecuteAsync(
            @"INSERT INTO engine_history.factor_observation
            (factor_observation_id, observation_id, factor_id, factor_version, observed_at,
             numeric_value, text_value, gate, provenance)
            VALUES (@FactorObservationId, @ObservationId, @FactorId, @FactorVersion, @ObservedAt,
                    @NumericValue, @TextValue, @Gate, CAST(@ProvenanceJson AS jsonb))",
            new
            {
                record.FactorObservationId,
                record.ObservationId,
                record.FactorId,
                record.FactorVersion,
                record.ObservedAt,
                record.NumericValue,
                record.TextValue,
                record.Gate,
                record.ProvenanceJson
            });

        return record.FactorObservationId;
    }

    public async Task<Guid> AppendDecisionAsync(DecisionEventRecord record)
    {
        // decision_id is generated per call, while DecisionKey is bound exactly as supplied.
        // Appending the same record twice therefore yields two different decision ids.
        var id = Guid.NewGuid();
        using var conn = _connectionFactory.CreateConnection();

        await conn.ExecuteAsync(
            @"INSERT INTO engine_history.decision_event
            (decision_id, decision_key, decided_at, instrument_id, action, gate, score,
             source_version, trace, provenance)
            VALUES (@Id, @DecisionKey, @DecidedAt, @InstrumentId, @Action, @Gate, @Score,
                    @SourceVersion, CAST(@TraceJson AS jsonb), CAST(@ProvenanceJson AS jsonb))",
            new
            {
                Id = id,
                record.DecisionKey,
                record.DecidedAt,
                record.InstrumentId,
                record.Action,
                record.Gate,
                record.Score,
                record.SourceVersion,
                record.TraceJson,
                record.ProvenanceJson
            });

        return id;
    }

    /// <summary>
    /// This links one decision to one factor observation under a caller-chosen role string. Nothing
    /// is generated or returned, because both ids already exist.
    /// </summary>
    public async Task AppendDecisionFactorEvidenceAsync(Guid decisionId, Guid factorObservationId, string role)
    {
        using var conn = _connectionFactory.CreateConnection();

        await conn.ExecuteAsync(
            @"INSERT INTO engine_history.decision_factor_evidence
            (decision_id, factor_observation_id, role) VALUES (@DecisionId, @FactorObservationId, @Role)",
            new
            {
                DecisionId = decisionId,
                FactorObservationId = factorObservationId,
                Role = role
            });
    }

    /// <summary>
    /// The record itself is the parameter object, so its property names must match every @
    /// placeholder, including ProvenanceJson for the jsonb cast.
    /// </summary>
    public async Task AppendOutcomeAsync(OutcomeEvaluationRecord record)
    {
        using var conn = _connectionFactory.CreateConnection();

        // Idempotent apply on the natural key (decision_id, horizon_days): re-running an evaluation
        // replaces the same outcome row. This is not a mutation of captured history - the outcome is
        // an evaluation computed from append-only history, recomputable at any time.
        await conn.ExecuteAsync(
            @"INSERT INTO engine_history.outcome_evaluation
            (decision_id, horizon_days, evaluated_at, realized_return, benchmark_return,
             excess_return, outcome_class, evaluation_gate, provenance)
            VALUES (@DecisionId, @HorizonDays, @EvaluatedAt, @RealizedReturn, @BenchmarkReturn,
                    @ExcessReturn, @OutcomeClass, @EvaluationGate, CAST(@ProvenanceJson AS jsonb))
            ON CONFLICT (decision_id, horizon_days) DO UPDATE SET
                evaluated_at = EXCLUDED.evaluated_at,
                realized_return = EXCLUDED.realized_return,
                benchmark_return = EXCLUDED.benchmark_return,
                excess_return = EXCLUDED.excess_return,
                outcome_class = EXCLUDED.outcome_class,
                evaluation_gate = EXCLUDED.evaluation_gate,
                provenance = EXCLUDED.provenance",
            record);
    }
}
