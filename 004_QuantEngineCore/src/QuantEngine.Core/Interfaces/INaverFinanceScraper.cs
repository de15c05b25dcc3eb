/*
 * Declares fetching price history and foreign/institution flow for a stock code as raw strings,
 * with the page counts given.
 */
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface INaverFinanceScraper
    {
        Task<string> FetchPriceHistoryAsync(string code, int pages = 3);
        Task<string> FetchForeignInstitutionFlowAsync(string code, int pages = 2);
    }
}
