namespace QuantEngine.Core.QuantEngine;

/// <summary>팩터 점수</summary>
public record FactorScore
{
    public double Momentum { get; init; }
    public double Volatility { get; init; }
    public double RSI { get; init; }
    public double Volume { get; init; }
    public double VolatilityPenalty { get; init; }
    public double CompositeScore { get; init; }
    public string Signal { get; init; } = string.Empty;
}

/// <summary>
/// 팩터 계산 엔진 (모멘텀, RSI, 변동성, 거래량)
/// 최종 점수: 0~100, 75 이상 강력 매수, 40 미만 매도
/// </summary>
public class FactorEngine
{
    /// <summary>
    /// 모멘텀 (기간별 가격 변화율)
    /// 양수: 상승 추세, 음수: 하락 추세
    /// 계산식: (최신가격 - N일전 가격) / N일전 가격
    /// </summary>
    public double CalculateMomentum(List<decimal> prices, int period = 20)
    {
        // Needs period + 1 prices, ordered oldest to newest. With period 20, prices[Count - 21] is
        // compared with the last price. Shorter lists score 0.
        if (prices.Count < period + 1)
            return 0;

        var oldestPrice = prices[prices.Count - 1 - period];
        var currentPrice = prices.Last();

        return (double)(currentPrice - oldestPrice) / (double)oldestPrice;
    }

    /// <summary>
    /// 변동성 (표준편차)
    /// 높을수록 불안정, 낮을수록 안정
    /// </summary>
    public double CalculateVolatility(List<decimal> prices)
    {
        if (prices.Count < 2)
            return 0;

        // This is the population standard deviation of raw prices, so it is in price units, not
        // returns.
        var mean = (double)prices.Average();
        var variance = prices.Select(p => Math.Pow((double)p - mean, 2)).Average();
        return Math.Sqrt(variance);
    }

    /// <summary>
    /// RSI (상대강도지수)
    /// 0~100 범위: 30 이하 과매도(매수 기회), 70 이상 과매수(매도 기회)
    /// 계산식: 100 - (100 / (1 + RS)), RS = 상승 합계 / 하락 합계
    /// </summary>
    public double CalculateRSI(List<decimal> prices, int period = 14)
    {
        if (prices.Count < period + 1)
            return 50;

        // Consecutive price differences, keeping only the last period of them.
        var changes = prices.Zip(prices.Skip(1), (a, b) => b - a).TakeLast(period).ToList();
        var gains = changes.Where(c => c > 0).Sum();
        var losses = Math.Abs(changes.Where(c => c < 0).Sum());

        // Checked before gains, so a flat series with no moves at all returns 100.
        if (losses == 0)
            return 100;

        if (gains == 0)
            return 0;

        var rs = (double)gains / (double)losses;
        return 100 - (100 / (1 + rs));
    }

    /// <summary>
    /// 거래량 강도
    /// 평균 대비 현재 거래량의 비율
    /// 높을수록 거래량 급증 (신호 강함)
    /// </summary>
    public double CalculateVolumeStrength(List<decimal> prices, List<long> volumes)
    {
        if (prices.Count < 20 || volumes.Count < 20)
            return 0.5;

        var recent20Volumes = volumes.TakeLast(20).ToList();
        var avgVolume = recent20Volumes.Average();

        // Latest volume divided by the 20-bar mean, which includes that latest bar. For example,
        // 100 against a mean of 50 gives 2.0. Prices are used only for the length check.
        return recent20Volumes.Last() / avgVolume;
    }

    /// <summary>
    /// 종합 점수 (0~100)
    /// 모멘텀 + RSI(최대 25점) + 거래량(최대 100점) - 변동성 페널티 (최대 25점 감산)
    /// 75 이상: 강력 매수, 40 미만: 매도
    /// </summary>
    public FactorScore CalculateCompositeScore(
        double momentum,
        double volatility,
        double rsi,
        double volumeStrength)
    {
        // Not clamped. Momentum -0.5 gives 0, 0 gives 12.5, 0.5 gives 25, and values outside that
        // range go beyond 0..25.
        var normalizedMomentum = Normalize(momentum, -0.5, 0.5) * 25;  // -0.5~0.5 구간을 0~25점으로 환산
        var normalizedRSI = Math.Max(0, Math.Min(100, rsi)) * 0.25;     // 최대 25점
        var normalizedVolumeStrength = Math.Max(0, Math.Min(2, volumeStrength)) * 50;  // 최대 100점
        // Because volatility is in price units, a standard deviation of 0.5 or more already takes
        // the full 25 points.
        var volatilityPenalty = Math.Min(25, volatility * 50);  // 최대 25점 감산

        // Can reach 150 before clamping. For example, 25 + 25 + 100 - 0 = 150, which is reported
        // as 100.
        var totalScore = normalizedMomentum + normalizedRSI + normalizedVolumeStrength - volatilityPenalty;

        return new FactorScore
        {
            Momentum = normalizedMomentum,
            RSI = normalizedRSI,
            Volume = normalizedVolumeStrength,
            VolatilityPenalty = volatilityPenalty,
            CompositeScore = Math.Max(0, Math.Min(100, totalScore)),
            Signal = GenerateSignal(totalScore),
        };
    }

    /// <summary>신호 생성</summary>
    private string GenerateSignal(double score)
    {
        return score switch
        {
            >= 75 => "Strong Buy",
            >= 60 => "Buy",
            >= 40 => "Hold",
            >= 25 => "Sell",
            _ => "Strong Sell",
        };
    }

    /// <summary>값 정규화</summary>
    private double Normalize(double value, double min, double max)
    {
        var range = max - min;
        if (range == 0)
            return 0.5;
        return (value - min) / range;
    }
}
