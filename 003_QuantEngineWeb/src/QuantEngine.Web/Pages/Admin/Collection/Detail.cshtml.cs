/*
 * Loads one collection run by id for the detail view. The id is taken from the query string, then
 * a routeRunId parameter, then a raw runId route value. A missing id or a repository failure is
 * logged and leaves Run null, and the page renders anyway.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Collection;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class DetailModel : PageModel
{
    private readonly ICollectionReadRepository _collectionRepository;
    private readonly ILogger<DetailModel> _logger;

    public CollectionRunRecord? Run { get; set; }

    public DetailModel(ICollectionReadRepository collectionRepository, ILogger<DetailModel> logger)
    {
        _collectionRepository = collectionRepository;
        _logger = logger;
    }

    public async Task OnGetAsync([FromQuery] string? runId, [FromRoute] string? routeRunId)
    {
        var targetRunId = runId ?? routeRunId;
        
        // The query value wins first. When binding yields nothing, the raw "runId" route value is
        // read, which covers routes that name the segment runId.
        if (string.IsNullOrEmpty(targetRunId) && RouteData.Values.TryGetValue("runId", out var val))
        {
            targetRunId = val?.ToString();
        }

        if (string.IsNullOrEmpty(targetRunId))
        {
            _logger.LogWarning("Detail page loaded without a runId");
            return;
        }

        try
        {
            // Run stays null if the repository throws, because the exception is logged below and
            // not rethrown.
            Run = await _collectionRepository.GetRunAsync(targetRunId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load collection run detail for runId: {RunId}", targetRunId);
        }
    }
}
