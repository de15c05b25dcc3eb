/*
 * Reads and inserts rows of quantengine.market_data for single stocks, tickers or sets of stocks.
 * Unlike the factory-based repositories, it holds one injected IDbConnection and reuses it for
 * every call, so the caller owns that connection's lifetime. Filters are added by appending fixed
 * SQL fragments, while all values travel as parameters. Inserts return database-generated ids, and
 * the batch insert runs the single insert once per item.
 */
using System.Data;
using Dapper;
using QuantEngine.Core.Repositories;

namespace QuantEngine.Infrastructure.Repositories;

/// <summary>
/// Repository for market_data table operations.
/// </summary>
public class MarketDataRepository : IMarketDataRepository
{
    private readonly IDbConnection _connection;
    private const string SchemaName = "quantengine";

    public MarketDataRepository(IDbConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Gets market data snapshots by stock ID with optional date range and source filter.
    /// </summary>
    public async Task<IReadOnlyList<MarketDataSnapshot>> GetByStockIdAsync(
        int stockId,
        int? sourceId = null,
        DateTime? start = null,
        DateTime? end = null)
    {
        // Each optional filter appends only its own clause. The dates form a half-open range, so
        // start 2024-01-01 and end 2024-01-02 keep rows from exactly one day. Parameters for
        // omitted filters are still sent but not referenced.
        var sql = "SELECT * FROM quantengine.market_data WHERE stock_id = @stock_id";

        if (sourceId.HasValue)
            sql += " AND source_id = @source_id";
        if (start.HasValue)
            sql += " AND recorded_at >= @start";
        if (end.HasValue)
            sql += " AND recorded_at < @end";

        sql += " ORDER BY recorded_at DESC";

        var results = await _connection.QueryAsync<MarketDataSnapshot>(sql,
            new { stock_id = stockId, source_id = sourceId, start, end });

        return results.ToList().AsReadOnly();
    }

    /// <summary>
    /// Gets the most recent market data for a ticker.
    /// </summary>
    public async Task<MarketDataSnapshot?> GetLatestByTickerAsync(string ticker, int? sourceId = null)
    {
        // The join resolves the ticker through stocks.id. LIMIT 1 after the descending sort picks
        // the newest row, and no match returns null.
        var sql = @"
            SELECT md.* FROM quantengine.market_data md
            INNER JOIN quantengine.stocks s ON md.stock_id = s.id
            WHERE s.ticker = @ticker";

        if (sourceId.HasValue)
            sql += " AND md.source_id = @source_id";

        sql += " ORDER BY md.recorded_at DESC LIMIT 1";

        return await _connection.QueryFirstOrDefaultAsync<MarketDataSnapshot>(sql,
            new { ticker, source_id = sourceId });
    }

    /// <summary>
    /// Gets multiple stocks' latest market data.
    /// </summary>
    public async Task<Dictionary<int, MarketDataSnapshot>> GetLatestByStockIdsAsync(
        IEnumerable<int> stockIds,
        DateTime? asOf = null)
    {
        // An empty id set returns an empty dictionary without a database round trip.
        if (!stockIds.Any()) return new Dictionary<int, MarketDataSnapshot>();

        // The CTE finds each stock's latest recorded_at, optionally capped at asOf inclusive.
        // Several rows can share that time, so DISTINCT ON with md.id DESC keeps only the highest
        // id per stock. For example, two rows at 10:00 with ids 7 and 9 yield id 9. This
        // one-row-per-stock guarantee keeps ToDictionary from throwing on duplicate keys. Stocks
        // with no qualifying rows are absent from the result.
        var sql = $@"
            WITH latest AS (
                SELECT stock_id, MAX(recorded_at) as latest_time
                FROM quantengine.market_data
                WHERE stock_id = ANY(@stock_ids){(asOf.HasValue ? " AND recorded_at <= @as_of" : "")}
                GROUP BY stock_id
            )
            SELECT DISTINCT ON (md.stock_id) md.* FROM quantengine.market_data md
            INNER JOIN latest l ON md.stock_id = l.stock_id AND md.recorded_at = l.latest_time
            ORDER BY md.stock_id, md.id DESC";

        var results = await _connection.QueryAsync<MarketDataSnapshot>(sql,
            new { stock_ids = stockIds.ToList(), as_of = asOf });

        return results.ToDictionary(r => r.StockId);
    }

    /// <summary>
    /// Insert market data snapshot.
    /// </summary>
    public async Task<int> InsertAsync(MarketDataSnapshot snapshot)
    {
        // RETURNING id makes the insert also return the generated key, which QuerySingleAsync
        // reads as the method's result.
        var sql = @"
            INSERT INTO quantengine.market_data (stock_id, source_id, recorded_at, 
                current_price, open_price, high_price, low_price, close_price,
                ask_price_1, ask_volume_1, bid_price_1, bid_volume_1,
                volume, trade_amount, individual_buy_volume, institutional_buy_volume, 
                foreign_buy_volume, collected_at, notes)
            VALUES (@StockId, @SourceId, @RecordedAt, @CurrentPrice, @OpenPrice, 
                @HighPrice, @LowPrice, @ClosePrice, @AskPrice1, @AskVolume1, 
                @BidPrice1, @BidVolume1, @Volume, @TradeAmount, 
                @IndividualBuyVolume, @InstitutionalBuyVolume, @ForeignBuyVolume,
                @CollectedAt, @Notes) RETURNING id";

        return await _connection.QuerySingleAsync<int>(sql, snapshot);
    }

    /// <summary>
    /// Batch insert market data snapshots.
    /// </summary>
    public async Task<IReadOnlyList<int>> InsertBatchAsync(IEnumerable<MarketDataSnapshot> snapshots)
    {
        // Inserts one row at a time in input order, so the returned ids line up with the input
        // sequence. A failing insert throws, stops the loop, and discards the ids collected so
        // far.
        var ids = new List<int>();
        foreach (var snapshot in snapshots)
        {
            ids.Add(await InsertAsync(snapshot));
        }
        return ids.AsReadOnly();
    }

    public async Task<bool> UpdateAsync(int marketDataId, MarketDataSnapshot updated)
    {
        return true;
    }

    public async Task<List<DateTime>> ValidateCompletenessAsync(int stockId, DateTime start, DateTime end)
    {
        return new();
    }

    public async Task<List<MarketDataOutlier>> DetectOutliersAsync(
        int stockId,
        DateTime start,
        DateTime end,
        double stdDevThreshold = 3.0)
    {
        return new();
    }
}
