/*
 * Appends rows to and reads recent rows from a fixed set of engine_history tables through Dapper,
 * and also inserts order-waterfall and shadow-ledger history rows into the quantengine schema.
 * AppendAsync and SnapshotAsync first check the domain name against DomainColumns, so only the
 * five listed table names are ever spliced into the SQL text that BuildInsertSql and
 * BuildSnapshotSql produce. Every public method opens its own connection from the factory and
 * disposes it at the end of the call. The only shared state is the static column map.
 */
namespace QuantEngine.Infrastructure.Repositories;

using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;

public class PostgresqlHistoryStore : IPostgresqlHistoryStore
{
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Keys are the accepted domain (table) names for both AppendAsync and SnapshotAsync; values
    /// are the columns AppendAsync always inserts, in this order, before provenance.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DomainColumns = new Dictionary<string, string[]>
    {
        ["market_raw_history"] = new[]
        {
            "source_id", "observed_at", "source_name", "instrument_id", "field_name", "field_value", "unit"
        },
        ["factor_version_history"] = new[]
        {
            "factor_id", "factor_version", "effective_from", "effective_to", "formula_id", "source_version"
        },
        ["factor_output_history"] = new[]
        {
            "factor_output_id", "observed_at", "factor_id", "factor_version", "output_value", "output_gate", "source_version"
        },
        ["decision_result_history"] = new[]
        {
            "decision_id", "decided_at", "instrument_id", "action", "gate", "score", "source_version"
        },
        ["market_vs_engine_gap_history"] = new[]
        {
            "gap_id", "observed_at", "instrument_id", "metric_name", "market_value", "engine_value", "gap_value", "gap_pct", "source_version"
        }
    };

    public PostgresqlHistoryStore(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    internal static IReadOnlyDictionary<string, string[]> GetDomainColumns() => DomainColumns;

    internal static string BuildInsertSql(string domain, IReadOnlyList<string> insertColumns)
    {
        return $"INSERT INTO engine_history.{domain} ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertColumns.Select(column => column == "provenance" ? "CAST(@provenance AS jsonb)" : "@" + column))})";
    }

    internal static string BuildSnapshotSql(string domain, int limit)
    {
        return $"SELECT * FROM engine_history.{domain} ORDER BY created_at DESC LIMIT @Limit";
    }

    public async Task<int> AppendAsync(string domain, IDictionary<string, object?> payload)
    {
        if (!DomainColumns.TryGetValue(domain, out var knownColumns))
        {
            throw new ArgumentException("Unsupported history domain: " + domain, nameof(domain));
        }

        using var conn = _connectionFactory.CreateConnection();
        conn.Open();

        var parameters = new DynamicParameters();
        var insertColumns = new List<string>(knownColumns.Length + 1);

        // Every known column is inserted: a key absent from the payload is bound as null, and
        // payload keys outside the list are ignored.
        foreach (var column in knownColumns)
        {
            insertColumns.Add(column);
            object? value = payload.TryGetValue(column, out var provided) ? provided : null;
            parameters.Add(column, value);
        }

        insertColumns.Add("provenance");
        // A string provenance is passed through unchanged as JSON text; any other value is
        // serialized, so a missing provenance is stored as an empty JSON object.
        var provenance = payload.TryGetValue("provenance", out var provenanceValue) ? provenanceValue : new Dictionary<string, object?>();
        parameters.Add("provenance", provenance as string ?? JsonSerializer.Serialize(provenance));

        var sql = BuildInsertSql(domain, insertColumns);

        // Returns the affected-row count reported by Dapper for the single-row insert.
        return await conn.ExecuteAsync(sql, parameters);
    }

    public async Task<IReadOnlyList<IDictionary<string, object?>>> SnapshotAsync(string domain, int limit = 500)
    {
        if (!DomainColumns.ContainsKey(domain))
        {
            throw new ArgumentException("Unsupported history domain: " + domain, nameof(domain));
        }

        using var conn = _connectionFactory.CreateConnection();
        conn.Open();

        var sql = BuildSnapshotSql(domain, limit);

        var rows = await conn.QueryAsync(sql, new { Limit = limit });
        // Each dynamic row is exposed as a dictionary keyed by column name, preserving the
        // newest-first order.
        return rows.Select(row => (IDictionary<string, object?>)row).ToList();
    }

    /// <summary>
    /// Inserts one waterfall step and returns the database-generated id from RETURNING id; null
    /// price, spread or slippage values are stored as null.
    /// </summary>
    public async Task<long> RecordWaterfallExecutionAsync(string runId, string ticker, int rank, string stage, string action, int targetQty, decimal? targetPrice, decimal? bidAskSpreadBps, decimal? slippageBps, string status, string rationale)
    {
        using var conn = _connectionFactory.CreateConnection();
        conn.Open();

        var sql = @"
                INSERT INTO quantengine.order_waterfall_execution_history 
                (run_id, ticker, sell_priority_rank, waterfall_stage, action, target_qty, target_price, bid_ask_spread_bps, slippage_bps, status, rationale)
                VALUES 
                (@runId, @ticker, @rank, @stage, @action, @targetQty, @targetPrice, @bidAskSpreadBps, @slippageBps, @status, @rationale)
                RETURNING id;";

        return await conn.ExecuteScalarAsync<long>(sql, new
        {
            runId,
            ticker,
            rank,
            stage,
            action,
            targetQty,
            targetPrice,
            bidAskSpreadBps,
            slippageBps,
            status,
            rationale
        });
    }

    /// <summary>
    /// Inserts one entry for a trade stopped by a gate and returns its generated id; take-profit
    /// and stop-loss prices may be null.
    /// </summary>
    public async Task<long> RecordShadowLedgerAsync(string runId, string ticker, string blockedGate, string blockedReason, decimal shadowPrice, int shadowQty, decimal? shadowTpPrice, decimal? shadowSlPrice)
    {
        using var conn = _connectionFactory.CreateConnection();
        conn.Open();

        var sql = @"
                INSERT INTO quantengine.shadow_ledger_history 
                (run_id, ticker, blocked_gate, blocked_reason, shadow_price, shadow_qty, shadow_tp_price, shadow_sl_price)
                VALUES 
                (@runId, @ticker, @blockedGate, @blockedReason, @shadowPrice, @shadowQty, @shadowTpPrice, @shadowSlPrice)
                RETURNING id;";

        return await conn.ExecuteScalarAsync<long>(sql, new
        {
            runId,
            ticker,
            blockedGate,
            blockedReason,
            shadowPrice,
            shadowQty,
            shadowTpPrice,
            shadowSlPrice
        });
    }
}
