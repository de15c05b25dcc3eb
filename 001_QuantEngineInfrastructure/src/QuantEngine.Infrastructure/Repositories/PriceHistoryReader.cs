/*
 * Loads the most recent daily price bars for one ticker on or before an as-of date, newest first
 * and capped at the lookback count, and converts them into PriceHistoryDailyRecord values.
 */
namespace QuantEngine.Infrastructure.Repositories;

using QuantEngine.Core.Interfaces;
using QuantEngine.Infrastructure.Data;
using System.Data;
using Dapper;

public class PriceHistoryReader : IPriceHistoryReader
{
    private readonly IDbConnectionFactory _connectionFactory;

    public PriceHistoryReader(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<List<PriceHistoryDailyRecord>> GetBarsAsOf(string ticker, DateOnly asOfDate, int lookback)
    {
        using var conn = _connectionFactory.CreateConnection();

        // Using trade_date <= @AsOfDate includes the as-of day itself. Example: lookback 3 with
        // bars on every weekday and a Friday as-of date returns Friday, Thursday and Wednesday; a
        // shorter history returns fewer rows.
        var sql = @"
            SELECT ticker, trade_date, open, high, low, close, volume, source, provenance
            FROM quantengine.price_history_daily
            WHERE ticker = @Ticker AND trade_date <= @AsOfDate
            ORDER BY trade_date DESC
            LIMIT @Lookback";

        var rows = await conn.QueryAsync<PriceHistoryDailyRecordRow>(
            sql,
            new { Ticker = ticker, AsOfDate = asOfDate, Lookback = lookback });

        // Converts each row into the public record without changing the newest-first order.
        return rows.Select(r => new PriceHistoryDailyRecord(
            r.Ticker, r.TradeDate, r.Open, r.High, r.Low, r.Close, r.Volume, r.Source, r.Provenance
        )).ToList();
    }

    /// <summary>
    /// Private shape used only to materialize query rows before conversion.
    /// </summary>
    private record PriceHistoryDailyRecordRow(
        string Ticker, DateOnly TradeDate, decimal Open, decimal High, decimal Low, decimal Close,
        long Volume, string Source, string Provenance);
}
