/*
 * Answers a GET request with the most recent collection snapshots for a single ticker. It passes
 * the ticker and a row limit to the read-model service and echoes the ticker back with the list
 * and its size.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class GetLatestSnapshotsRequest
{
    /// <summary>
    /// Bound from the {Ticker} segment of the route.
    /// </summary>
    public string Ticker { get; set; } = "";
    /// <summary>
    /// Stays 10 when the request does not supply a limit.
    /// </summary>
    public int Limit { get; set; } = 10;
}

public class GetLatestSnapshotsResponse
{
    public string Ticker { get; set; } = "";
    public List<CollectionSnapshotRecord> Snapshots { get; set; } = new();
    public int Count { get; set; }
}

public class GetLatestSnapshotsEndpoint : Endpoint<GetLatestSnapshotsRequest, GetLatestSnapshotsResponse>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetLatestSnapshotsEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/collection/latest/{Ticker}");
        AllowAnonymous();
        Description(d => d
            .Produces<GetLatestSnapshotsResponse>(200)
            .Produces(500));
    }

    public override async Task HandleAsync(GetLatestSnapshotsRequest req, CancellationToken ct)
    {
        try
        {
            // The limit is forwarded unchanged, so any bounds on it come from the service. An
            // unknown ticker that returns an empty list is still answered with 200 and Count 0.
            var snapshots = await _readModelService.GetLatestSnapshotsForTickerAsync(req.Ticker, req.Limit);

            await SendOkAsync(new GetLatestSnapshotsResponse
            {
                Ticker = req.Ticker,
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
