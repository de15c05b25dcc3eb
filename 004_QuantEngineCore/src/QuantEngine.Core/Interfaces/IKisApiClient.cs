/*
 * Declares quote queries keyed by stock code, covering current price, ten-level asking price,
 * daily short sales, daily chart prices and investor trend. Each returns a loosely typed
 * dictionary and takes an account that defaults to "mock".
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IKisApiClient
    {
        Task<Dictionary<string, object>> GetCurrentPriceAsync(string code, string account = "mock");
        Task<Dictionary<string, object>> GetAskingPrice10LevelAsync(string code, string account = "mock");
        Task<Dictionary<string, object>> GetDailyShortSaleAsync(string code, string startDate, string endDate, string account = "mock");
        /// <summary>
        /// period defaults to "D", and this method and the short-sale query take start and end
        /// dates as strings.
        /// </summary>
        Task<Dictionary<string, object>> GetDailyItemChartPriceAsync(string code, string startDate, string endDate, string period = "D", string account = "mock");
        Task<Dictionary<string, object>> GetInvestorTrendAsync(string code, string account = "mock");
    }
}
