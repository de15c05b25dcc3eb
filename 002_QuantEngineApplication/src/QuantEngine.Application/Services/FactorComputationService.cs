/*
 * Computes factor values for one ticker from stock and index price bars and records each step in a
 * runtime audit trail. Compute hands the math to FactorCalculator and appends a SUCCEEDED entry.
 * AppendFactorOutputsAsync stores the seven outputs one by one through HistoryIngestionService and
 * ends with a PERSISTED entry. Both entries go to the "factor_audit" stream keyed by ticker, so a
 * stored result can be matched to its computation by ticker and source version.
 */
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Domain;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

/// <summary>
/// Audit payload: the bar counts are the input list sizes for a computation entry and zero for a
/// persistence entry.
/// </summary>
public sealed record FactorComputationAudit(
    string Ticker,
    int StockBars,
    int IndexBars,
    string State,
    DateTimeOffset ComputedAt,
    string? SourceVersion);

public sealed class FactorComputationService
{
    private readonly HistoryIngestionService _history;
    private readonly IRuntimeAuditTrailService _auditTrail;

    public FactorComputationService(HistoryIngestionService history, IRuntimeAuditTrailService auditTrail)
    {
        _history = history;
        _auditTrail = auditTrail;
    }

    public FactorOutputs Compute(string ticker, List<PriceHistoryDailyRecord> stockBars, List<PriceHistoryDailyRecord> indexBars, string? sourceVersion = null)
    {
        // The time is captured before the calculation runs, so the audit entry marks the start. If
        // CalculateFactors throws, no audit entry is written and the exception reaches the caller.
        DateTimeOffset computedAt = DateTimeOffset.UtcNow;
        FactorOutputs outputs = FactorCalculator.CalculateFactors(stockBars, indexBars);
        _auditTrail.Append("factor_audit", ticker, new FactorComputationAudit(
            ticker,
            stockBars.Count,
            indexBars.Count,
            "SUCCEEDED",
            computedAt,
            sourceVersion));

        return outputs;
    }

    public async Task AppendFactorOutputsAsync(
        string ticker,
        string sourceVersion,
        FactorOutputs outputs,
        DateTimeOffset? observedAt = null)
    {
        ticker = RequireValue(ticker, nameof(ticker));
        sourceVersion = RequireValue(sourceVersion, nameof(sourceVersion));
        ArgumentNullException.ThrowIfNull(outputs);

        // One timestamp is shared by all seven rows and the closing audit entry, so they read as a
        // single observation.
        DateTimeOffset when = observedAt ?? DateTimeOffset.UtcNow;

        // Each append is awaited before the next starts. If one fails, the rows already written
        // stay and the PERSISTED entry is not appended. The source version also serves as the
        // factor version, and every row is gated PASS.
        await _history.AppendFactorOutputAsync(
            "momentum_20d",
            sourceVersion,
            outputs.Momentum20D,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "momentum_60d",
            sourceVersion,
            outputs.Momentum60D,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "momentum_120d",
            sourceVersion,
            outputs.Momentum120D,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "atr_20pct",
            sourceVersion,
            outputs.Atr20Pct,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "stdev_20d",
            sourceVersion,
            outputs.StDev20D,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "beta_60d",
            sourceVersion,
            outputs.Beta60D,
            "PASS",
            sourceVersion,
            when,
            ticker);
        await _history.AppendFactorOutputAsync(
            "rs_20d",
            sourceVersion,
            outputs.Rs20D,
            "PASS",
            sourceVersion,
            when,
            ticker);

        _auditTrail.Append("factor_audit", ticker, new FactorComputationAudit(
            ticker,
            0,
            0,
            "PERSISTED",
            when,
            sourceVersion));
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
