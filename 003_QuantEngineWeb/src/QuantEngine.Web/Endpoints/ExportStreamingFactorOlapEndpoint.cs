/*
 * Streams every row of factor_output_history to the admin as a downloadable CSV, newest dates
 * first. Each row is written to the response as it is read, so the result set is never buffered in
 * full.
 */
using FastEndpoints;
using Microsoft.Extensions.Configuration;
using Npgsql;
using System.Text;

namespace QuantEngine.Web.Endpoints;

public class ExportStreamingFactorOlapEndpoint : EndpointWithoutRequest
{
    private readonly string _connectionString;

    public ExportStreamingFactorOlapEndpoint(IConfiguration config)
    {
        _connectionString = config.GetConnectionString("DefaultConnection") 
            ?? throw new ArgumentNullException("ConnectionStrings__DefaultConnection");
    }

    public override void Configure()
    {
        Get("/api/admin/reports/export-factor-olap-stream");
        AuthSchemes("AdminCookie");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // Headers must be set before anything is written to the body, because they go out with the
        // first bytes.
        HttpContext.Response.ContentType = "text/csv";
        // The file name carries the server's local date in yyyyMMdd form.
        HttpContext.Response.Headers.Append("Content-Disposition", $"attachment; filename=Streaming_Factor_Report_{DateTime.Now:yyyyMMdd}.csv");

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        using var cmd = new NpgsqlCommand(@"
            SELECT ticker, as_of_date, factor_id, score, calculation_state 
            FROM quantengine.factor_output_history 
            ORDER BY as_of_date DESC;", conn);

        // SequentialAccess requires columns to be read in ascending ordinal order, which the loop
        // below keeps (0 through 4).
        using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, ct);

        await using var writer = new StreamWriter(HttpContext.Response.Body, Encoding.UTF8);
        
        // CSV 헤더 기입
        await writer.WriteLineAsync("Ticker,AsOfDate,FactorId,Score,State");

        while (await reader.ReadAsync(ct))
        {
            string ticker = reader.GetString(0);
            string date = reader.GetString(1);
            string factorId = reader.GetString(2);
            decimal score = reader.GetDecimal(3);
            string state = reader.GetString(4);

            // Fields are joined with commas exactly as read, and the score is formatted with the
            // current culture.
            await writer.WriteLineAsync($"{ticker},{date},{factorId},{score},{state}");
        }

        // 버퍼에 고여있던 마지막 청크까지 전부 네트워크 소켓으로 밀어내며 종료
        await writer.FlushAsync();
    }
}
