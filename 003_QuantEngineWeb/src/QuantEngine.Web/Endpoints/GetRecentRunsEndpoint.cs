/*
 * Answers a GET request with the most recent collection runs. It forwards the request's limit to
 * the read-model service and returns the runs together with their count.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class GetRecentRunsEndpoint : Endpoint<GetRecentRunsRequest, GetRecentRunsResponse>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetRecentRunsEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/collection/runs");
        AllowAnonymous();
        Description(d => d
            .Produces<GetRecentRunsResponse>(200)
            .Produces(500));
    }

    public override async Task HandleAsync(GetRecentRunsRequest req, CancellationToken ct)
    {
        try
        {
            // Limit is passed through unchecked, so any default or bounds come from the request
            // type and the service.
            var runs = await _readModelService.GetRecentRunsAsync(req.Limit);

            await SendOkAsync(new GetRecentRunsResponse
            {
                Runs = runs,
                Count = runs.Count
            }, ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
