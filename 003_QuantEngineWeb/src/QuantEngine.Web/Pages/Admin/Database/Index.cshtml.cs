/*
 * Serves an admin page that lists the base tables of two schemas, shows up to 100 rows of a chosen
 * table, and updates or inserts rows from posted form fields. Every handler first rebuilds
 * TableList from information_schema, and a table name from the query string or form is used only
 * if it appears in that list, compared case-insensitively. The POST handlers turn each non-control
 * form key into a quoted column name and its value into a parameter, then store their messages in
 * TempData and redirect to GET, which reads the messages back. Each database step opens its own
 * connection from the factory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Infrastructure.Data;
using System.Data;
using Npgsql;

namespace QuantEngine.Web.Pages.Admin.Database;

/// <summary>
/// 관리자 전용 실시간 데이터베이스 브라우저, 에디터 CRUD 다이렉트 페이지 백엔드
/// </summary>
[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    /// <summary>
    /// Every query casts the connection from this factory to NpgsqlConnection, so the factory must
    /// hand out Npgsql connections or the cast throws.
    /// </summary>
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILogger<IndexModel> _logger;

    /// <summary>
    /// Schema-qualified names such as "quantengine.settings", refilled by LoadTableListAsync on
    /// every request and used as the list of table names the handlers accept.
    /// </summary>
    public List<string> TableList { get; set; } = new();
    public string? SelectedTable { get; set; }
    /// <summary>
    /// Column the page uses to identify rows for editing; stays null when no primary key is found
    /// and no name-based fallback matches.
    /// </summary>
    public string? PrimaryKeyColumn { get; set; }
    public List<string> ColumnNames { get; set; } = new();
    /// <summary>
    /// One dictionary per row, keyed by column name; database NULLs are stored as the text "null",
    /// which OnPostSaveRowAsync turns back into DBNull.
    /// </summary>
    public List<Dictionary<string, object?>> Rows { get; set; } = new();

    // For save/add form
    [BindProperty]
    public string? ActionTableName { get; set; }
    [BindProperty]
    public string? ActionRowKey { get; set; }
    
    /// <summary>
    /// Set directly by GET or by an invalid POST, or carried over a redirect through TempData.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public string? SuccessMessage { get; set; }

    public IndexModel(IDbConnectionFactory connectionFactory, ILogger<IndexModel> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task OnGetAsync(string? tableName)
    {
        // Picks up messages a POST handler left in TempData before redirecting here; reading a
        // TempData entry marks it for removal, so the message appears once.
        ErrorMessage = TempData[nameof(ErrorMessage)] as string;
        SuccessMessage = TempData[nameof(SuccessMessage)] as string;
        // The list must be loaded before the name check below, since that check only compares
        // against TableList.
        await LoadTableListAsync();

        if (!string.IsNullOrEmpty(tableName))
        {
            // 보안: 화이트리스트 목록 내 테이블인지 검증
            if (TableList.Contains(tableName, StringComparer.OrdinalIgnoreCase))
            {
                // The name keeps the caller's casing; it is put into the SQL unquoted, so
                // PostgreSQL folds it to lower case and "QuantEngine.Settings" reaches the same
                // table as "quantengine.settings".
                SelectedTable = tableName;
                await LoadTableDataAsync(tableName);
            }
            else
            {
                ErrorMessage = "허용되지 않은 테이블명입니다.";
            }
        }
    }

    public async Task<IActionResult> OnPostSaveRowAsync()
    {
        // Page model state is not kept between requests, so the list is rebuilt here before the
        // posted table name can be checked.
        await LoadTableListAsync();

        string tableName = Request.Form["tableName"].ToString();
        string pkColumn = Request.Form["pkColumn"].ToString();
        string pkValue = Request.Form["pkValue"].ToString();

        if (string.IsNullOrEmpty(tableName) || !TableList.Contains(tableName, StringComparer.OrdinalIgnoreCase))
        {
            ErrorMessage = "유효하지 않은 테이블입니다.";
            // Renders without a redirect, so the message is shown directly and no table data is
            // loaded.
            return Page();
        }

        try
        {
            using var conn = _connectionFactory.CreateConnection();
            // Opens only when the factory returned a closed connection; disposal at the end of the
            // block releases it.
            if (conn.State != ConnectionState.Open) conn.Open();

            var setClauses = new List<string>();
            var parameters = new List<NpgsqlParameter>();

            foreach (var key in Request.Form.Keys)
            {
                // Only these control fields are skipped; every other posted key is taken as a
                // column name to set.
                if (key == "tableName" || key == "pkColumn" || key == "pkValue" || key == "__RequestVerificationToken")
                    continue;

                string? val = Request.Form[key].ToString();
                
                // Clean escaping of column names to prevent possible injection
                var paramName = $"@p{parameters.Count}";
                // The key is wrapped in double quotes with inner quotes doubled, so it is matched
                // as an exact, case-sensitive identifier; for example the key a"b becomes "a""b".
                setClauses.Add($"\"{key.Replace("\"", "\"\"")}\" = {paramName}");
                // The text "null" becomes SQL NULL, mirroring how LoadTableDataAsync displays
                // NULLs; the Unknown type sends the value as text so PostgreSQL converts it to the
                // column's type. For example price=12.5 yields "price" = @p0 with @p0 = '12.5'.
                parameters.Add(new NpgsqlParameter(paramName, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = val == "null" ? DBNull.Value : val });
            }

            // With no columns or no key column nothing runs and neither message is set, so the
            // redirect shows no message.
            if (setClauses.Count > 0 && !string.IsNullOrEmpty(pkColumn))
            {
                // The table name goes in unquoted because it is already in schema.table form and
                // has matched a TableList entry.
                string updateQuery = $"UPDATE {tableName} SET {string.Join(", ", setClauses)} WHERE \"{pkColumn.Replace("\"", "\"\"")}\" = @pk_val";

                using var cmd = new NpgsqlCommand(updateQuery, (NpgsqlConnection)conn);
                foreach (var p in parameters) cmd.Parameters.Add(p);
                // The key value is sent as text like the other values and converted by PostgreSQL
                // for the comparison.
                cmd.Parameters.Add(new NpgsqlParameter("@pk_val", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = pkValue });

                await cmd.ExecuteNonQueryAsync();
                SuccessMessage = "행 데이터가 성공적으로 수정되었습니다.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update row for {Table}", tableName);
            // The driver's exception text is shown to the admin; the full exception goes to the
            // log.
            ErrorMessage = $"저장 실패: {ex.Message}";
        }

        TempData[nameof(ErrorMessage)] = ErrorMessage;
        TempData[nameof(SuccessMessage)] = SuccessMessage;
        // Redirecting to GET with the same tableName reloads the edited table, with the messages
        // restored from TempData.
        return RedirectToPage(new { tableName });
    }

    public async Task<IActionResult> OnPostAddRowAsync()
    {
        await LoadTableListAsync();

        string tableName = Request.Form["tableName"].ToString();

        if (string.IsNullOrEmpty(tableName) || !TableList.Contains(tableName, StringComparer.OrdinalIgnoreCase))
        {
            ErrorMessage = "유효하지 않은 테이블입니다.";
            return Page();
        }

        try
        {
            using var conn = _connectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            var insertKeys = new List<string>();
            var placeholderKeys = new List<string>();
            var parameters = new List<NpgsqlParameter>();

            foreach (var key in Request.Form.Keys)
            {
                // Unlike the save handler, only tableName and the antiforgery token are skipped,
                // so a field named pkColumn or pkValue would become an inserted column.
                if (key == "tableName" || key == "__RequestVerificationToken")
                    continue;

                string? val = Request.Form[key].ToString();

                var paramName = $"@p{parameters.Count}";
                insertKeys.Add($"\"{key.Replace("\"", "\"\"")}\"");
                placeholderKeys.Add(paramName);
                // The text "null" is not translated here, so it is sent as that literal string
                // rather than SQL NULL.
                parameters.Add(new NpgsqlParameter(paramName, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = val ?? (object)DBNull.Value });
            }

            // With no column fields nothing is inserted and no message is set.
            if (insertKeys.Count > 0)
            {
                // Columns not posted are left out of the column list, so PostgreSQL fills them
                // with their defaults.
                string insertQuery = $"INSERT INTO {tableName} ({string.Join(", ", insertKeys)}) VALUES ({string.Join(", ", placeholderKeys)})";

                using var cmd = new NpgsqlCommand(insertQuery, (NpgsqlConnection)conn);
                foreach (var p in parameters) cmd.Parameters.Add(p);

                await cmd.ExecuteNonQueryAsync();
                SuccessMessage = "새 데이터 행이 성공적으로 추가되었습니다.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to insert row for {Table}", tableName);
            ErrorMessage = $"추가 실패: {ex.Message}";
        }

        TempData[nameof(ErrorMessage)] = ErrorMessage;
        TempData[nameof(SuccessMessage)] = SuccessMessage;
        return RedirectToPage(new { tableName });
    }

    private async Task LoadTableListAsync()
    {
        // Cleared first so repeated calls in one request do not add duplicate entries.
        TableList.Clear();
        try
        {
            using var conn = _connectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // Only base tables (views are excluded) in the two listed schemas are returned, as
            // "schema.table" strings sorted by schema and then name.
            string query = @"
                    SELECT table_schema || '.' || table_name AS full_name
                    FROM information_schema.tables 
                    WHERE table_schema IN ('quantengine', 'engine_history')
                      AND table_type = 'BASE TABLE'
                    ORDER BY table_schema, table_name;";

            using var cmd = new NpgsqlCommand(query, (NpgsqlConnection)conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                TableList.Add(reader.GetString(0));
            }
        }
        catch (Exception ex)
        {
            // On failure the list stays empty, so every table name check afterwards rejects the
            // name.
            _logger.LogError(ex, "Failed to load database table list.");
        }
    }

    private async Task LoadTableDataAsync(string tableName)
    {
        // Resets the display state so an error part-way through leaves no data from an earlier
        // load.
        ColumnNames.Clear();
        Rows.Clear();
        PrimaryKeyColumn = null;

        try
        {
            using var conn = _connectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open) conn.Open();

            // 1. 스키마 및 테이블명 파싱
            var parts = tableName.Split('.');
            // Names come from TableList, which always joins schema and table with a dot, so
            // parts[0] is the schema.
            string schemaName = parts[0];
            string actualTable = parts[1];

            // 2. Primary Key 파악하기
            string pkQuery = @"
                    SELECT a.attname
                    FROM pg_index i
                    JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)
                    WHERE i.indrelid = @table_name::regclass
                      AND i.indisprimary;";

            // The ::regclass cast resolves the qualified name to the table's identifier;
            // ExecuteScalar returns only the first column of the first row, so for a multi-column
            // key only one of its columns is taken.
            using (var pkCmd = new NpgsqlCommand(pkQuery, (NpgsqlConnection)conn))
            {
                // The table name is passed as a parameter here, while the data query below has to
                // put it directly into the SQL text.
                pkCmd.Parameters.AddWithValue("@table_name", tableName);
                try
                {
                    // A null result means the table has no primary key, and the fallback below is
                    // tried.
                    object? pkObj = await pkCmd.ExecuteScalarAsync();
                    if (pkObj != null)
                    {
                        PrimaryKeyColumn = pkObj.ToString();
                    }
                }
                catch { }
            }

            // 아무 PK 정보도 추출할 수 없는 테이블의 경우를 위한 스마트 기본 Key 후보 설정
            if (string.IsNullOrEmpty(PrimaryKeyColumn))
            {
                // Substring tests on the qualified name, checked in order with the first match
                // winning; for example "quantengine.app_settings" gets "key".
                if (tableName.Contains("settings")) PrimaryKeyColumn = "key";
                else if (tableName.Contains("workspace_account")) PrimaryKeyColumn = "username";
                else if (tableName.Contains("collection_runs")) PrimaryKeyColumn = "run_id";
                else if (tableName.Contains("workspace_meta")) PrimaryKeyColumn = "key";
            }

            // 3. 데이터 쿼리
            string dataQuery = $"SELECT * FROM {tableName} LIMIT 100;";
            // Returns at most 100 rows with no ORDER BY, so PostgreSQL decides which rows are
            // included.
            using (var cmd = new NpgsqlCommand(dataQuery, (NpgsqlConnection)conn))
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                // 컬럼명 추출
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Headers come from the reader's field list, so they appear even when the
                    // table has no rows.
                    ColumnNames.Add(reader.GetName(i));
                }

                while (await reader.ReadAsync())
                {
                    var rowDict = new Dictionary<string, object?>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var val = reader.GetValue(i);
                        // A text cell that actually contains "null" looks the same as a database
                        // NULL once stored here.
                        rowDict[reader.GetName(i)] = val == DBNull.Value ? "null" : val;
                    }
                    Rows.Add(rowDict);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load table data for {Table}", tableName);
            // Shown on the page together with any headers or rows already read before the failure.
            ErrorMessage = $"테이블 데이터 조회 실패: {ex.Message}";
        }
    }
}
