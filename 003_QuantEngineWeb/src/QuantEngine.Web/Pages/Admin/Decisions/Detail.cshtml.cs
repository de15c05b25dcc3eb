/*
 * Loads one decision history row by id with Dapper, redirects to the decision list when no row
 * matches, and parses its provenance column into a JsonElement for the view.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Infrastructure.Data;
using System.Text.Json;

namespace QuantEngine.Web.Pages.Admin.Decisions;

/// <summary>의사결정 이력 상세</summary>
[Authorize(AuthenticationSchemes = "AdminCookie")]
public class DetailModel : PageModel
{
    private readonly IDbConnectionFactory _connectionFactory;

    /// <summary>
    /// Dapper's untyped row cast to a dictionary, keyed by the column names in the SELECT.
    /// </summary>
    public IDictionary<string, object?>? Decision { get; private set; }
    public JsonElement ProvenanceJson { get; private set; }

    public DetailModel(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IActionResult> OnGetAsync(long id)
    {
        using var conn = _connectionFactory.CreateConnection();
        conn.Open();

        // The non-generic QueryFirstOrDefaultAsync returns a Dapper row object, which implements
        // the dictionary interface this cast needs, or null when no row matches.
        var decision = (IDictionary<string, object?>?)await conn.QueryFirstOrDefaultAsync(@"
            SELECT id, decision_id, decided_at, instrument_id, action, gate, score, source_version, provenance, created_at
            FROM engine_history.decision_result_history
            WHERE id = @Id", new { Id = id });

        if (decision == null)
            return RedirectToPage("/Admin/Decisions/Index");

        Decision = decision;

        // Parse provenance JSON
        var provenanceRaw = decision["provenance"];
        // A NULL provenance column becomes "{}" so parsing always has input.
        var provenanceStr = provenanceRaw?.ToString() ?? "{}";
        try
        {
            ProvenanceJson = JsonDocument.Parse(provenanceStr).RootElement;
        }
        catch
        {
            // Text that is not valid JSON is replaced with an empty object, so the view always
            // receives a parsed element.
            ProvenanceJson = JsonDocument.Parse("{}").RootElement;
        }

        return Page();
    }
}
