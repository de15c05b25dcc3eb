/*
 * Abstracts a price provider with a name that returns a PriceSourceResult for a ticker and
 * account.
 */
using QuantEngine.Core.Models;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IPriceSource
    {
        string SourceName { get; }
        Task<PriceSourceResult> GetPriceDataAsync(string ticker, string account);
    }
}
