/*
 * Declares fetching historical data for a symbol as a raw string, with range defaulting to "4mo"
 * and interval to "1d".
 */
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IYahooFinanceClient
    {
        Task<string> FetchHistoricalDataAsync(string symbol, string range = "4mo", string interval = "1d");
    }
}
