/*
 * Serves the collection dashboard state as JSON at GET /api/collection/state without
 * authentication, reading it from ICollectionReadModelService. Any exception is mapped to a bare
 * 500. The recent-runs request and response shapes carry a limit and a list with its count.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace QuantEngine.Web.Endpoints;

public class GetCollectionStateEndpoint : EndpointWithoutRequest<CollectionDashboardStateRecord>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetCollectionStateEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/collection/state");
        AllowAnonymous();
        Description(b => b.Produces<CollectionDashboardStateRecord>(200).Produces(500));
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        try
        {
            var state = await _readModelService.GetDashboardStateAsync();
            await SendOkAsync(state, ct);
        }
        catch
        {
            // The bare catch drops the exception, so the client gets only the 500 status and
            // nothing is logged at this point.
            await SendErrorsAsync(500, ct);
        }
    }
}

public class GetRecentRunsRequest
{
    /// <summary>
    /// A caller that omits Limit gets 20.
    /// </summary>
    public int Limit { get; set; } = 20;
}

public class GetRecentRunsResponse
{
    public List<CollectionRunRecord> Runs { get; set; } = new();
    public int Count { get; set; }
}
