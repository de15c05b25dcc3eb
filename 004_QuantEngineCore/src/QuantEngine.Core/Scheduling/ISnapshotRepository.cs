/*
 * Declares validation of a loosely typed data dictionary, plus saving such snapshots and querying
 * them by ticker between a start and an end time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Scheduling
{
    public interface IDataValidator
    {
        ValidationResult Validate(Dictionary<string, object> data);
    }

    public interface ISnapshotRepository
    {
        Task SaveAsync(Dictionary<string, object> snapshot);
        Task<List<Dictionary<string, object>>> GetByTickerAsync(string ticker, DateTime start, DateTime end);
    }
}
