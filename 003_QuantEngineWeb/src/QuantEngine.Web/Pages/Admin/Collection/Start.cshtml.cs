/*
 * A GET on this page enqueues a Hangfire job that runs ICollectionOrchestrator.RunCollectionAsync
 * for six fixed ticker codes, and exposes the generated run id to the view. Enqueueing only
 * records the job; the collection itself runs later on a Hangfire worker. A failure to enqueue is
 * logged and turned into ErrorMessage.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuantEngine.Application.Interfaces;

namespace QuantEngine.Web.Pages.Admin.Collection;

[Authorize(AuthenticationSchemes = "AdminCookie")]
public class StartModel : PageModel
{
    private readonly IBackgroundJobClient _jobClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<StartModel> _logger;

    public string RunId { get; private set; }
    public string? ErrorMessage { get; private set; }

    public StartModel(IBackgroundJobClient jobClient, IConfiguration configuration, ILogger<StartModel> logger)
    {
        _jobClient = jobClient;
        _configuration = configuration;
        _logger = logger;
    }

    public void OnGet()
    {
        try
        {
            // The id comes from local server time down to milliseconds; for example 14:05:09.042
            // gives "admin-YYYYMMDD-140509-042". Two requests in the same millisecond produce the
            // same id.
            RunId = $"admin-{DateTime.Now:yyyyMMdd-HHmmss-fff}";
            // The mode falls back to "mock" when the configuration key is absent.
            var accountMode = _configuration["Kis:AccountMode"] ?? "mock";
            var tickers = new List<string> { "005930", "000660", "051910", "005380", "010140", "005490" };

            // Hangfire serializes the call's arguments when the job is enqueued, so the run id,
            // mode and ticker list are fixed at this moment.
            _jobClient.Enqueue<ICollectionOrchestrator>(orchestrator =>
                orchestrator.RunCollectionAsync(RunId, accountMode, tickers));

            _logger.LogInformation("Collection run {RunId} enqueued from admin page", RunId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue collection run from admin page");
            ErrorMessage = "수집 작업을 등록하지 못했습니다. Hangfire 상태와 서버 로그를 확인하세요.";
        }
    }
}
