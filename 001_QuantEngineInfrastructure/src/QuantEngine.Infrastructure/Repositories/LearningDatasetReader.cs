/*
 * Returns the newest rows of engine_history.training_example_v1, ordered by decided_at descending,
 * as column-name-to-value dictionaries so callers need no fixed row type. The limit must be
 * between 1 and 10000: a limit of 0 or 10001 throws ArgumentOutOfRangeException before any
 * connection is opened. Each dynamic Dapper row is cast to a dictionary keyed by column name.
 */
using Dapper;
using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;

namespace QuantEngine.Infrastructure.Repositories;

/// <summary>
/// Reads normalized examples from learning and history datasets.
/// </summary>
public sealed class LearningDatasetReader : ILearningDatasetReader
{
    private readonly IDbConnectionFactory _connectionFactory;

    public LearningDatasetReader(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<IDictionary<string, object?>>> ReadTrainingExamplesAsync(int limit = 1000)
    {
        if (limit is < 1 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        using var connection = _connectionFactory.CreateConnection();
        var rows = await connection.QueryAsync("SELECT * FROM engine_history.training_example_v1 ORDER BY decided_at DESC LIMIT @Limit", new { limit });
        return rows.Select(row => (IDictionary<string, object?>)row).ToList();
    }
}
