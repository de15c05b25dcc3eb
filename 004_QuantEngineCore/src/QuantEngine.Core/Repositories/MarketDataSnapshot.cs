namespace QuantEngine.Core.Repositories;

/// <summary>
/// 시장 데이터 스냅샷 (30초 주기 수집)
/// </summary>
public record MarketDataSnapshot
{
    /// <summary>
    /// Stays 0 until a value is assigned.
    /// </summary>
    public int Id { get; init; }
    public int StockId { get; init; }
    public int SourceId { get; init; }
    /// <summary>
    /// Has no default, so an unset value is DateTime.MinValue. CollectedAt, by contrast, defaults
    /// to the UTC time the object was created. Copies made with a with-expression keep the original
    /// CollectedAt rather than taking a new time.
    /// </summary>
    public DateTime RecordedAt { get; init; }

    /// <summary>현재가</summary>
    public decimal CurrentPrice { get; init; }

    /// <summary>시가</summary>
    public decimal OpenPrice { get; init; }

    /// <summary>고가</summary>
    public decimal HighPrice { get; init; }

    /// <summary>저가</summary>
    public decimal LowPrice { get; init; }

    /// <summary>종가</summary>
    public decimal ClosePrice { get; init; }

    /// <summary>매도호가 1단계</summary>
    public decimal AskPrice1 { get; init; }

    /// <summary>매도호가 1단계 수량</summary>
    public long AskVolume1 { get; init; }

    /// <summary>매수호가 1단계</summary>
    public decimal BidPrice1 { get; init; }

    /// <summary>매수호가 1단계 수량</summary>
    public long BidVolume1 { get; init; }

    /// <summary>거래량</summary>
    public long Volume { get; init; }

    /// <summary>거래대금</summary>
    public decimal TradeAmount { get; init; }

    /// <summary>투자자별 매수량 - 개인</summary>
    public long IndividualBuyVolume { get; init; }

    /// <summary>투자자별 매수량 - 기관</summary>
    public long InstitutionalBuyVolume { get; init; }

    /// <summary>투자자별 매수량 - 외인</summary>
    public long ForeignBuyVolume { get; init; }

    /// <summary>수집 시각</summary>
    public DateTime CollectedAt { get; init; } = DateTime.UtcNow;

    /// <summary>비고</summary>
    public string Notes { get; init; } = string.Empty;
}
