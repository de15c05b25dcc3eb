/*
 * Fills the collection status page with recent runs, requested with a limit of 20, and the
 * price-history summary, both from ICollectionReadModelService. Both calls share one try block. If
 * either throws, the error is logged and Message gets a notice.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Collection;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class IndexModel : PageModel
{
    private readonly ICollectionReadModelService _collectionReadModelService;
    private readonly ILogger<IndexModel> _logger;

    public List<CollectionRunRecord> Runs { get; set; }
    public List<PriceHistorySummaryRecord> HistorySummary { get; set; }
    public string? Message { get; set; }

    public IndexModel(ICollectionReadModelService collectionReadModelService, ILogger<IndexModel> logger)
    {
        _collectionReadModelService = collectionReadModelService;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            // Runs is assigned first, so a failure in the summary call leaves Runs filled and
            // HistorySummary null.
            Runs = await _collectionReadModelService.GetRecentRunsAsync(20);
            // The calls run one after the other; if the first throws, this one is never made.
            HistorySummary = await _collectionReadModelService.GetPriceHistorySummaryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Collection data loading failed");
            Message = "데이터 수집 현황을 불러올 수 없습니다.";
        }
    }
}
