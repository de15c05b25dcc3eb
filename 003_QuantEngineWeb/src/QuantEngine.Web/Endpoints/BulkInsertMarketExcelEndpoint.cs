/*
 * Accepts an admin-only Excel upload and streams its rows into the market_raw_history table
 * through a PostgreSQL binary COPY, without loading the whole workbook into memory. The
 * constructor reads the connection string and registers the code-page encodings. Configure binds
 * the route and the cookie scheme. HandleAsync reads the first uploaded file row by row, derives a
 * disparity ratio for each row and writes the rows it keeps to the import. None of those rows take
 * effect until CompleteAsync runs.
 */
using FastEndpoints;
using Microsoft.Extensions.Configuration;
using Npgsql;
using ExcelDataReader;
using System.Text;

namespace QuantEngine.Web.Endpoints;

public class BulkInsertMarketExcelEndpoint : EndpointWithoutRequest
{
    private readonly string _connectionString;

    public BulkInsertMarketExcelEndpoint(IConfiguration config)
    {
        // A missing DefaultConnection makes the endpoint fail when it is constructed, not on its
        // first request.
        _connectionString = config.GetConnectionString("DefaultConnection") 
            ?? throw new ArgumentNullException("ConnectionStrings__DefaultConnection");

        // [CRITICAL] 엑셀 내부 문서구조(인코딩 코드 ID 932/949) 풀기 위한 필수 선언
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public override void Configure()
    {
        Post("/api/admin/market/upload-excel-stream");
        AllowFileUploads(dontAutoBindFormData: false);
        AuthSchemes("AdminCookie");
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        if (Files.Count == 0)
        {
            await SendAsync(new { Success = false, Message = "업로드된 파일이 없습니다." }, 400, ct);
            return;
        }

        // Only the first uploaded file is imported; any further files in the same request are
        // ignored.
        var uploadedFile = Files[0];
        
        // 1. Memory 버퍼 팽창 억제를 위해 파일 스트림을 열어 리더에 연결 (Pipeline Streaming)
        using var fileStream = uploadedFile.OpenReadStream();
        // The reader walks only the current (first) sheet, since NextResult is never called.
        using var reader = ExcelReaderFactory.CreateReader(fileStream);

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // 2. PostgreSQL 바이너리 레벨 COPY 스트림 개통
        await using var writer = await conn.BeginBinaryImportAsync(
            "COPY quantengine.market_raw_history (ticker, as_of_date, close_price, nav_price, disparate_ratio, raw_payload, provenance) FROM STDIN (FORMAT BINARY)", 
            ct);

        // The first row read is always treated as the title row and dropped, whatever it contains.
        var isHeader = true;
        int processedRows = 0;

        // 3. 스트리밍 엔진: 엑셀 행을 하나씩 소모하면서 TCP Socket로 실시간 쏘아 올림
        while (reader.Read())
        {
            if (isHeader) {
                isHeader = false; // 첫 번째 행(제목 행) 스킵
                continue;
            }

            var ticker = reader.GetValue(0)?.ToString() ?? string.Empty;
            var asOfDate = reader.GetValue(1)?.ToString() ?? string.Empty;
            // An empty cell becomes 0. A value that cannot be converted throws, which leaves the
            // import uncompleted, so nothing from this upload is kept.
            var closePrice = Convert.ToDecimal(reader.GetValue(2) ?? 0);
            var navPrice = Convert.ToDecimal(reader.GetValue(3) ?? 0);
            
            // Premium of close over NAV as a fraction: close 10500 and NAV 10000 give 500 / 10000
            // = 0.05. A NAV of zero or below gives 0 instead of dividing.
            var disparateRatio = navPrice > 0 ? (closePrice - navPrice) / navPrice : 0;

            // Rows whose ticker is blank or shorter than six characters are read but neither
            // written nor counted.
            if (!string.IsNullOrWhiteSpace(ticker) && ticker.Length >= 6) 
            {
                // Values must be written in the same order and number as the column list in the
                // COPY statement.
                await writer.StartRowAsync(ct);
                await writer.WriteAsync(ticker, ct);
                await writer.WriteAsync(asOfDate, ct);
                await writer.WriteAsync(closePrice, ct);
                await writer.WriteAsync(navPrice, ct);
                await writer.WriteAsync(disparateRatio, ct);
                await writer.WriteAsync("{}", ct); // 빈 원천 페이로드 
                await writer.WriteAsync("{\"source\": \"excel_stream_uploader\"}", ct);
                
                processedRows++;
            }
        }

        // Without this call the import is cancelled when the writer is disposed, and every row
        // written above is discarded.
        await writer.CompleteAsync(ct);
        
        await SendAsync(new { Success = true, ProcessedCount = processedRows, Message = "성공적으로 스트리밍 적재 완료되었습니다." }, 200, ct);
    }
}
