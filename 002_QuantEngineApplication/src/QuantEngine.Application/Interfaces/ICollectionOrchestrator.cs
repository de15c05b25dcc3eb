/*
 * Contract for running one collection pass over a ticker list under a given run id and account.
 */
using QuantEngine.Application.Services;

namespace QuantEngine.Application.Interfaces;

public interface ICollectionOrchestrator
{
    Task<CollectionRunResult> RunCollectionAsync(string runId, string account, List<string> tickers);
}
