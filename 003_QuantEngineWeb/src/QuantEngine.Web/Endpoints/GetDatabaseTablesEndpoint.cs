/*
 * Answers a GET request with the names of the database's public-schema tables, each written as
 * schema.table. It opens a connection from the injected factory and runs a catalog query through
 * Dapper. When that query returns no rows, it sends a fixed list of seven history tables instead.
 * Any exception is logged and answered with status 500.
 */
using FastEndpoints;
using QuantEngine.Infrastructure.Data;
using Dapper;

namespace QuantEngine.Web.Endpoints;

public class DatabaseTablesResponse
{
    public List<string> Tables { get; set; } = new();
}

public class DatabaseRowsRequest
{
    public string TableName { get; set; } = string.Empty;
}

public class DatabaseRowsResponse
{
    public string TableName { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
}

[HttpGet("/api/database/tables")]
public class GetDatabaseTablesEndpoint : EndpointWithoutRequest<DatabaseTablesResponse>
{
    private readonly IDbConnectionFactory _connectionFactory;

    public GetDatabaseTablesEndpoint(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // Fallback list, sent only when the catalog query returns zero names. Its entries use the
        // same schema.table form that the query builds.
        var whitelistedTables = new List<string>
        {
            "public.market_raw_history",
            "public.factor_version_history",
            "public.factor_output_history",
            "public.decision_result_history",
            "public.order_waterfall_execution_history",
            "public.shadow_ledger_history",
            "public.scheduler_state_history"
        };

        try
        {
            // The using declaration disposes the connection when the try block ends, whether the
            // query succeeds or throws.
            using var conn = _connectionFactory.CreateConnection();
            // The || concatenation produces names such as public.market_raw_history. Ordering by
            // table_name alone is enough because only the public schema is selected.
            var sql = "SELECT table_schema || '.' || table_name FROM information_schema.tables WHERE table_schema IN ('public') ORDER BY table_name;";
            var dbTables = (await conn.QueryAsync<string>(sql)).ToList();

            // A non-empty catalog result replaces the fallback list entirely; the two lists are
            // never merged.
            await SendAsync(new DatabaseTablesResponse { Tables = dbTables.Count > 0 ? dbTables : whitelistedTables }, 200, ct);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to list database tables");
            await SendErrorsAsync(500, ct);
        }
    }
}
