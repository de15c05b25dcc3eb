/*
 * Declares fetching daily bars for a ticker bounded by a DateOnly as-of date and a lookback count.
 */
using QuantEngine.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuantEngine.Core.Interfaces
{
    public interface IPriceHistoryReader
    {
        Task<List<PriceHistoryDailyRecord>> GetBarsAsOf(string ticker, DateOnly asOfDate, int lookback);
    }
}
