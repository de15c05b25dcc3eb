/*
 * Serves up to 100 recent collection runs, the limit passed to the read-model service, as a flat
 * list for an admin grid. Each run record is mapped to ApiGridRunDto, with missing snapshot and
 * error counts replaced by zero, and the list is sent together with its count.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using System.Collections.Generic;

namespace QuantEngine.Web.Endpoints;

public record ApiGridRunDto(
    string RunId,
    string StartedAt,
    string FinishedAt,
    string Status,
    int TotalSnapshots,
    int TotalErrors);

public record ApiGridDataResponse(
    bool IsConnected,
    int TotalCount,
    List<ApiGridRunDto> Items);

public class GetGridDataEndpoint : EndpointWithoutRequest<ApiGridDataResponse>
{
    private readonly ICollectionReadModelService _readModelService;

    public GetGridDataEndpoint(ICollectionReadModelService readModelService)
    {
        _readModelService = readModelService;
    }

    public override void Configure()
    {
        Get("/api/admin/grid-data");
        AllowAnonymous();
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        // TotalCount below is the number of runs returned here, capped by this limit, not a count
        // of all stored runs.
        var recentRuns = await _readModelService.GetRecentRunsAsync(100);

        var dtos = new List<ApiGridRunDto>();
        foreach (var record in recentRuns)
        {
            dtos.Add(new ApiGridRunDto(
                RunId: record.RunId,
                StartedAt: record.StartedAt,
                FinishedAt: record.FinishedAt,
                Status: record.Status,
                TotalSnapshots: record.TotalSnapshots ?? 0,
                TotalErrors: record.TotalErrors ?? 0
            ));
        }

        // IsConnected is set to true whenever this point is reached; exceptions from the service
        // are not caught in this handler.
        await SendAsync(new ApiGridDataResponse(
            IsConnected: true,
            TotalCount: dtos.Count,
            Items: dtos
        ), 200, ct);
    }
}
