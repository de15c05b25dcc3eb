/*
 * Acts as a facade over a workspace repository and a history store, adding argument checks before
 * delegating. Keys and domains must be non-blank and are trimmed, settings must be non-null, and
 * snapshot limits are clamped. All other calls pass through unchanged.
 */
namespace QuantEngine.Application.Services;

using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;

public class WorkspaceService
{
    private readonly IWorkspaceRepository _repository;
    private readonly IPostgresqlHistoryStore _historyStore;

    public WorkspaceService(IWorkspaceRepository repository, IPostgresqlHistoryStore historyStore)
    {
        _repository = repository;
        _historyStore = historyStore;
    }

    public Task<IEnumerable<Setting>> GetSettingsAsync()
        => _repository.GetSettingsAsync();

    public Task<Setting?> GetSettingByKeyAsync(string key)
        => _repository.GetSettingByKeyAsync(RequireValue(key, nameof(key)));

    public Task<bool> UpsertSettingAsync(Setting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);
        return _repository.UpsertSettingAsync(setting);
    }

    public Task<bool> DeleteSettingAsync(string key)
        => _repository.DeleteSettingAsync(RequireValue(key, nameof(key)));

    public Task<IEnumerable<AccountSnapshot>> GetAccountSnapshotsAsync()
        => _repository.GetAccountSnapshotsAsync();

    /// <summary>
    /// The snapshots sequence is handed over without any null or empty check here.
    /// </summary>
    public Task<bool> InsertAccountSnapshotsAsync(IEnumerable<AccountSnapshot> snapshots)
        => _repository.InsertAccountSnapshotsAsync(snapshots);

    public Task<bool> ClearAccountSnapshotsAsync()
        => _repository.ClearAccountSnapshotsAsync();

    public Task<int> AppendHistoryAsync(string domain, IDictionary<string, object?> payload)
        => _historyStore.AppendAsync(RequireValue(domain, nameof(domain)), payload);

    /// <summary>
    /// The limit is clamped to the range 1 to 2000, so 0 becomes 1 and 5000 becomes 2000.
    /// </summary>
    public Task<IReadOnlyList<IDictionary<string, object?>>> ReadHistorySnapshotAsync(string domain, int limit = 500)
        => _historyStore.SnapshotAsync(RequireValue(domain, nameof(domain)), Math.Clamp(limit, 1, 2_000));

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace-only input. Otherwise it returns the
    /// trimmed value, so "  cash " is passed on as "cash".
    /// </summary>
    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }
}
