/*
 * Runs three checks on a proposed sell limit price and records a message for each failure. The
 * checks are, in order, a price below the stop, a price above 130% of the previous close, and a
 * price off the tick grid. The status keeps the first failing check, while the issues list records
 * all of them.
 */
using System.Collections.Generic;

namespace QuantEngine.Core.Domain;

public class SellPriceSanityResult
{
    public string Ticker { get; set; } = string.Empty;
    public string SellPriceSanityStatus { get; set; } = "PASS";
    public List<string> SellPriceSanityIssues { get; set; } = new List<string>();
    public bool HtsAllowed { get; set; } = true;
    public bool ShadowLedger { get; set; }
}

public static class SellPriceSanityChecker
{
    public static SellPriceSanityResult CheckSellPriceSanity(double sellLimitPrice, double? stopLossPrice, double prevClose, string ticker = "")
    {
        List<string> issues = new List<string>();
        string status = "PASS";

        // 1. 손절가 역전
        if (stopLossPrice.HasValue && sellLimitPrice < stopLossPrice.Value)
        {
            // Skipped when no stop-loss price is given.
            issues.Add($"INVALID_PRICE_INVERSION: sell={sellLimitPrice:N0} < stop={stopLossPrice.Value:N0}");
            status = "INVALID_PRICE_INVERSION";
        }

        // 2. 비현실적 상단가격 (전일종가 130% 상한)
        double limitUp = prevClose * 1.30;
        // e.g. a previous close of 10,000 allows a sell price up to 13,000.
        if (sellLimitPrice > limitUp)
        {
            issues.Add($"INVALID_UNREALISTIC_PRICE: sell={sellLimitPrice:N0} > prev_close*1.30={limitUp:N0}");
            if (status == "PASS") status = "INVALID_UNREALISTIC_PRICE";
        }

        // 3. KRX 호가단위 검증
        int tickUnit = KrxTickNormalizer.GetTickUnit(sellLimitPrice);
        // Remainder taken on a double price; a price already on the tick grid leaves 0 and passes.
        if (sellLimitPrice % tickUnit != 0)
        {
            double snapped = KrxTickNormalizer.NormalizeTick(sellLimitPrice);
            issues.Add($"INVALID_TICK: sell={sellLimitPrice:N0} 호가단위={tickUnit}원 → 정규화={snapped:N0}");
            if (status == "PASS") status = "INVALID_TICK";
        }

        // HtsAllowed and ShadowLedger are always opposite: any failed check clears the first and
        // sets the second.
        return new SellPriceSanityResult
        {
            SellPriceSanityStatus = status,
            SellPriceSanityIssues = issues,
            HtsAllowed = (status == "PASS"),
            ShadowLedger = status != "PASS",
            Ticker = ticker
        };
    }
}
