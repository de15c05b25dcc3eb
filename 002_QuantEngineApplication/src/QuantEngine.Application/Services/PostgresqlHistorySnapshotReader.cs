/*
 * Forwards snapshot reads to the injected history store, passing domain and limit unchanged.
 */
namespace QuantEngine.Application.Services;

using QuantEngine.Core.Interfaces;

public class PostgresqlHistorySnapshotReader : IPostgresqlHistorySnapshotReader
{
    private readonly IPostgresqlHistoryStore _store;

    public PostgresqlHistorySnapshotReader(IPostgresqlHistoryStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Unlike WorkspaceService, no blank check or limit clamping happens here.
    /// </summary>
    public Task<IReadOnlyList<IDictionary<string, object?>>> ReadAsync(string domain, int limit = 500)
    {
        return _store.SnapshotAsync(domain, limit);
    }
}
