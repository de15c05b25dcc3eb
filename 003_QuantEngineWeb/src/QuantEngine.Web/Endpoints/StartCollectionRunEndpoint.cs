/*
 * Starts a data collection run by placing a background job on the Hangfire queue, then replies 202
 * with the new run id before any collection work begins. The run id, account mode and ticker list
 * are all fixed at the moment the request is handled. No AllowAnonymous call is made, so the
 * application's default authorization rules apply to this POST.
 */
using Hangfire;
using FastEndpoints;
using QuantEngine.Application.Interfaces;

namespace QuantEngine.Web.Endpoints;

public class StartCollectionRunResponse
{
    public string RunId { get; set; } = "";
}

public class StartCollectionRunEndpoint : EndpointWithoutRequest<StartCollectionRunResponse>
{
    private readonly IBackgroundJobClient _jobClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<StartCollectionRunEndpoint> _logger;

    public StartCollectionRunEndpoint(IBackgroundJobClient jobClient, IConfiguration configuration, ILogger<StartCollectionRunEndpoint> logger)
    {
        _jobClient = jobClient;
        _configuration = configuration;
        _logger = logger;
    }

    public override void Configure()
    {
        Post("/api/collection/run");
        Description(d => d.Produces<StartCollectionRunResponse>(202).Produces(500));
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        try
        {
            // The id is built from local server time with millisecond precision. For example, a
            // request at 14:05:09.123 gets an id ending in -140509-123 after the api- prefix and
            // the date.
            string runId = $"api-{DateTime.Now:yyyyMMdd-HHmmss-fff}";
            // Falls back to "mock" when the Kis:AccountMode setting is absent.
            string accountMode = _configuration["Kis:AccountMode"] ?? "mock";

            // The six tickers are fixed in code; the request body cannot change which tickers are
            // collected.
            List<string> tickers = new List<string> { "005930", "000660", "051910", "005380", "010140", "005490" };

            // Hangfire records the method call and its argument values when the job is enqueued. A
            // worker later resolves ICollectionOrchestrator and runs the call, so failures during
            // collection cannot reach this response.
            _jobClient.Enqueue<ICollectionOrchestrator>(o => o.RunCollectionAsync(runId, accountMode, tickers));
            _logger.LogInformation("Collection run {RunId} enqueued", runId);
            await SendAsync(new StartCollectionRunResponse { RunId = runId }, 202, ct);
        }
        catch
        {
            await SendErrorsAsync(500, ct);
        }
    }
}
