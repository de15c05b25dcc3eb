/*
 * Lists up to 100 error records of one collection run, taking the run id from the request. A
 * repository failure is logged and replaced with an empty list, so the page still renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Collection;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class ErrorsModel : PageModel
{
    private readonly ICollectionReadRepository _collectionRepository;
    private readonly ILogger<ErrorsModel> _logger;

    public string? RunId { get; set; }
    /// <summary>
    /// Errors stays null until OnGetAsync assigns it.
    /// </summary>
    public List<CollectionErrorRecord> Errors { get; set; }

    public ErrorsModel(ICollectionReadRepository collectionRepository, ILogger<ErrorsModel> logger)
    {
        _collectionRepository = collectionRepository;
        _logger = logger;
    }

    public async Task OnGetAsync(string? runId)
    {
        RunId = runId;
        try
        {
            // The null-forgiving operator only silences the compiler, so a missing runId reaches
            // the repository as null. The value 100 is the fixed row cap.
            Errors = await _collectionRepository.GetRunErrorsAsync(runId!, 100);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load collection errors");
            Errors = new List<CollectionErrorRecord>();
        }
    }
}
