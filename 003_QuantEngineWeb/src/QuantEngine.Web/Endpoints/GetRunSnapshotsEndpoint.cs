/*
 * Answers a GET request with every snapshot recorded for a single collection run, identified by
 * the run id in the route. The response carries the run id, the snapshot list and its size.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class GetRunSnapshotsRequest
{
    /// <summary>
    /// Bound from the {RunId} route segment.
    /// </summary>
    public string RunId { get; set; } = "";
}

public class GetRunSnapshotsResponse
{
    public string RunId { get; set; } = "";
    public List<CollectionSnapshotRecord> Snapshots { get; set; } = new();
    /// <summary>
    /// Set from the list's length, so it always equals Snapshots.Count in a response built by this
    /// endpoint.
    /// </summary>
    public int Count { get; set; }
}

public class GetRunSnapshotsEndpoint : Endpoint<GetRunSnapshotsRequest, GetRunSnapshotsResponse>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetRunSnapshotsEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/collection/runs/{RunId}/snapshots");
        AllowAnonymous();
        Description(d => d
            .Produces<GetRunSnapshotsResponse>(200)
            .Produces(404)
            .Produces(500));
    }

    public override async Task HandleAsync(GetRunSnapshotsRequest req, CancellationToken ct)
    {
        try
        {
            // Unlike the latest-snapshot and error endpoints, no limit is passed, so the size of
            // the response depends entirely on what the service returns for the run.
            var snapshots = await _readModelService.GetRunSnapshotsAsync(req.RunId);

            await SendOkAsync(new GetRunSnapshotsResponse
            {
                RunId = req.RunId,
                Snapshots = snapshots,
                Count = snapshots.Count
            }, ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
