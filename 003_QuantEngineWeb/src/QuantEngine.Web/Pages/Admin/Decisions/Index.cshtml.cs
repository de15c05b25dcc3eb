/*
 * Loads rows of decision_result_history through the history store for a list page, falling back to
 * an empty list and a generic message when the load throws.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Decisions;

/// <summary>의사결정 이력 조회</summary>
[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly IPostgresqlHistoryStore _historyStore;
    private readonly ILogger<IndexModel> _logger;

    public IReadOnlyList<IDictionary<string, object?>> Decisions { get; private set; }
        = Array.Empty<IDictionary<string, object?>>();

    public string? ErrorMessage { get; private set; }

    public IndexModel(IPostgresqlHistoryStore historyStore, ILogger<IndexModel> logger)
    {
        _historyStore = historyStore;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            // The store receives the table name and a limit of 100; the row order is whatever the
            // store returns.
            Decisions = await _historyStore.SnapshotAsync("decision_result_history", 100);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load decision history");
            // Details stay in the server log; the page shows only this fixed message.
            ErrorMessage = "의사결정 이력을 불러오지 못했습니다. 서버 로그를 확인하세요.";
            // Reset so the view gets an empty list rather than whatever was assigned before the
            // failure.
            Decisions = Array.Empty<IDictionary<string, object?>>();
        }
    }
}
