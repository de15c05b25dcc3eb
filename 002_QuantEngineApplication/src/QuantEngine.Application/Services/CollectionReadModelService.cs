/*
 * A read-only facade over the collection repository that checks identifiers and bounds page sizes
 * before forwarding each query. Run ids and tickers are rejected when blank and trimmed. A limit
 * outside range is clamped rather than rejected, and each query has its own maximum.
 */
using QuantEngine.Application.Interfaces;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

public sealed class CollectionReadModelService : ICollectionReadModelService
{
    private readonly ICollectionReadRepository _repository;

    public CollectionReadModelService(ICollectionReadRepository repository)
        => _repository = repository;

    public Task<CollectionDashboardStateRecord> GetDashboardStateAsync()
        => _repository.GetDashboardStateAsync();

    /// <summary>
    /// Clamped to 1..200, so 0 becomes 1 and 500 becomes 200.
    /// </summary>
    public Task<List<CollectionRunRecord>> GetRecentRunsAsync(int limit = 20)
        => _repository.GetRecentRunsAsync(NormalizeLimit(limit, min: 1, max: 200));

    public Task<List<CollectionSnapshotRecord>> GetRunSnapshotsAsync(string runId)
        => _repository.GetRunSnapshotsAsync(RequireValue(runId, nameof(runId)));

    public Task<List<CollectionErrorRecord>> GetRunErrorsAsync(string runId, int limit = 50)
        => _repository.GetRunErrorsAsync(RequireValue(runId, nameof(runId)), NormalizeLimit(limit, min: 1, max: 200));

    /// <summary>
    /// The ticker limit has a lower cap of 100, so a request for 150 returns at most 100.
    /// </summary>
    public Task<List<CollectionSnapshotRecord>> GetLatestSnapshotsForTickerAsync(string ticker, int limit = 10)
        => _repository.GetLatestSnapshotsForTickerAsync(RequireValue(ticker, nameof(ticker)), NormalizeLimit(limit, min: 1, max: 100));

    public Task<List<PriceHistorySummaryRecord>> GetPriceHistorySummaryAsync()
        => _repository.GetPriceHistorySummaryAsync();

    /// <summary>
    /// Throws for null or whitespace input, naming the parameter; otherwise returns the value
    /// trimmed.
    /// </summary>
    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }

    private static int NormalizeLimit(int limit, int min, int max)
        => Math.Clamp(limit, min, max);
}
