/*
 * Answers a parameterless GET request with a per-ticker summary of price history taken from the
 * read-model service. When the service call fails, the exception is logged as a warning and the
 * caller receives status 500.
 */
using FastEndpoints;
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class GetPriceHistorySummaryResponse
{
    public List<PriceHistorySummaryRecord> Tickers { get; set; } = new();
}

public class GetPriceHistorySummaryEndpoint : EndpointWithoutRequest<GetPriceHistorySummaryResponse>
{
    private readonly ICollectionReadModelService _readModelService;
    /// <summary>
    /// Injected separately so that a failure can be logged with the exception attached. The catch
    /// block is its only use.
    /// </summary>
    private readonly ILogger<GetPriceHistorySummaryEndpoint> _logger;

    public GetPriceHistorySummaryEndpoint(ICollectionReadModelService readModelService, ILogger<GetPriceHistorySummaryEndpoint> logger)
    {
        _readModelService = readModelService;
        _logger = logger;
    }

    public override void Configure()
    {
        Get("/api/collection/history-summary");
        AllowAnonymous();
        Description(d => d
            .Produces<GetPriceHistorySummaryResponse>(200)
            .Produces(500));
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        try
        {
            // The service result is passed into the response as it is, with no filtering or
            // sorting here.
            var summary = await _readModelService.GetPriceHistorySummaryAsync();
            await SendOkAsync(new GetPriceHistorySummaryResponse
            {
                Tickers = summary
            }, ct);
        }
        catch (Exception ex)
        {
            // Logged at warning level, not error. The response carries no detail about the cause.
            _logger.LogWarning(ex, "Failed to fetch price history summary");
            await SendErrorsAsync(500, ct);
        }
    }
}
