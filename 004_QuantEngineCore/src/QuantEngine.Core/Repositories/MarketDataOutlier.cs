namespace QuantEngine.Core.Repositories;

/// <summary>
/// 시장 데이터 이상치 (IQR 기반 검출)
/// </summary>
public record MarketDataOutlier
{
    /// <summary>
    /// Value, RecordedAt and ZScore all describe the single data point this identifier refers to.
    /// </summary>
    public int MarketDataId { get; init; }
    public DateTime RecordedAt { get; init; }
    /// <summary>검출된 이상치 값</summary>
    public decimal Value { get; init; }
    /// <summary>Z-Score 또는 IQR 기반 점수</summary>
    public double ZScore { get; init; }
    /// <summary>이상치 판정 사유</summary>
    public string Reason { get; init; } = string.Empty;
}
