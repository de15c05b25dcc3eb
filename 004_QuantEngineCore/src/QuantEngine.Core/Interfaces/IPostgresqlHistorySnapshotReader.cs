/*
 * Declares reading up to limit rows (default 500) of one domain's history as dictionaries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IPostgresqlHistorySnapshotReader
    {
        Task<IReadOnlyList<IDictionary<string, object>>> ReadAsync(string domain, int limit = 500);
    }
}
