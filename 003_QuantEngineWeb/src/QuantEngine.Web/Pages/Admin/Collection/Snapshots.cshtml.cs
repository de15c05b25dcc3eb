using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Collection;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class SnapshotsModel : PageModel
{
    private readonly ICollectionReadRepository _collectionRepository;
    private readonly ILogger<SnapshotsModel> _logger;

    public string? RunId { get; set; }
    public List<CollectionSnapshotRecord> Snapshots { get; set; }

    public SnapshotsModel(ICollectionReadRepository collectionRepository, ILogger<SnapshotsModel> logger)
    {
        _collectionRepository = collectionRepository;
        _logger = logger;
    }

    /// <summary>
    /// If the load fails, the error is logged and an empty list is used, so the page can still
    /// render the snapshot table.
    /// </summary>
    public async Task OnGetAsync(string? runId)
    {
        RunId = runId;
        try
        {
            Snapshots = await _collectionRepository.GetRunSnapshotsAsync(runId!);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load collection snapshots");
            Snapshots = new List<CollectionSnapshotRecord>();
        }
    }
}
