/*
 * Declares one asynchronous step that prepares collection storage.
 */
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface ICollectionSchemaInitializer
    {
        Task InitializeAsync();
    }
}
