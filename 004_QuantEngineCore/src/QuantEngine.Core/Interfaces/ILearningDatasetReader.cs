/*
 * Declares reading up to a limit of training examples (default 1000) as key-value rows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface ILearningDatasetReader
    {
        Task<IReadOnlyList<IDictionary<string, object>>> ReadTrainingExamplesAsync(int limit = 1000);
    }
}
