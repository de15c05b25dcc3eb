namespace QuantEngine.Core.Repositories;

/// <summary>
/// 관심 종목
/// </summary>
public record Stock
{
    public int Id { get; init; }

    /// <summary>종목코드 (6자리: 005930)</summary>
    public string Ticker { get; init; } = string.Empty;

    /// <summary>종목명 (한글: 삼성전자)</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>종목명 영문 (Samsung Electronics)</summary>
    public string NameEnglish { get; init; } = string.Empty;

    /// <summary>섹터 (반도체, 자동차 등)</summary>
    public string Sector { get; init; } = string.Empty;

    /// <summary>산업분류</summary>
    public string Industry { get; init; } = string.Empty;

    /// <summary>
    /// New stocks are active unless set otherwise. Nothing here ties this flag to DeactivatedAt, so
    /// the two can disagree.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Defaults to UTC creation time; with-expression copies keep the original value.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public DateTime? DeactivatedAt { get; init; }
}
