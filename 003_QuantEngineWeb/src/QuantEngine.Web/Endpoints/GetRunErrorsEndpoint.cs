/*
 * Answers a GET request with the errors recorded for one collection run. The run id is taken from
 * the route, and the result is capped at a limit that defaults to 50. The response echoes the run
 * id along with the errors and their count.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class GetRunErrorsRequest
{
    /// <summary>
    /// Bound from the {RunId} route segment.
    /// </summary>
    public string RunId { get; set; } = "";
    /// <summary>
    /// Used when the request supplies no limit, so a bare call asks for at most 50 errors.
    /// </summary>
    public int Limit { get; set; } = 50;
}

public class GetRunErrorsResponse
{
    public string RunId { get; set; } = "";
    public List<CollectionErrorRecord> Errors { get; set; } = new();
    public int Count { get; set; }
}

public class GetRunErrorsEndpoint : Endpoint<GetRunErrorsRequest, GetRunErrorsResponse>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetRunErrorsEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/collection/runs/{RunId}/errors");
        AllowAnonymous();
        Description(d => d
            .Produces<GetRunErrorsResponse>(200)
            .Produces(404)
            .Produces(500));
    }

    public override async Task HandleAsync(GetRunErrorsRequest req, CancellationToken ct)
    {
        try
        {
            // A run with no recorded errors returns an empty list, which this handler sends as 200
            // with Count 0.
            var errors = await _readModelService.GetRunErrorsAsync(req.RunId, req.Limit);

            await SendOkAsync(new GetRunErrorsResponse
            {
                RunId = req.RunId,
                Errors = errors,
                Count = errors.Count
            }, ct);
        }
        catch
        {
            // Every exception, whatever its cause, is turned into a 500 without logging.
            await SendErrorsAsync(500, ct);
        }
    }
}
