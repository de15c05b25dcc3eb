/*
 * Builds a normalized copy of one collection row and returns it together with the source audit
 * from SourcePriorityResolver, always resolved with live KIS enabled. Fields are layered in a
 * fixed order. A KIS result with status OK overwrites keys. After that, the row's own keys, then
 * Naver values, then the row's alternate-case or close keys only fill keys that are still absent.
 * A collection timestamp is stamped last.
 */
using System.Globalization;
using QuantEngine.Core.Models;

namespace QuantEngine.Application.Services;

public class PriceDataNormalizer
{
    private readonly SourcePriorityResolver _priorityResolver;

    public PriceDataNormalizer(SourcePriorityResolver priorityResolver)
    {
        _priorityResolver = priorityResolver;
    }

    public (Dictionary<string, object?> Normalized, Dictionary<string, object?> Audit) NormalizeCollectionRow(
        Dictionary<string, object?> row, 
        PriceSourceResult? kis, 
        PriceSourceResult? naver = null, 
        bool includeNaver = false)
    {
        // The capitalized key is tried first. A non-string value, such as an integer ticker, falls
        // through to the next key and can end up as an empty string.
        var ticker = row.GetValueOrDefault("Ticker") as string ?? row.GetValueOrDefault("ticker") as string ?? "";
        var name = row.GetValueOrDefault("Name") as string ?? row.GetValueOrDefault("name") as string ?? "";
        var sector = row.GetValueOrDefault("Sector") as string ?? row.GetValueOrDefault("sector") as string ?? "";

        // Copying leaves the caller's row untouched, and every key already in the row starts out
        // present.
        var normalized = new Dictionary<string, object?>(row);

        // The resolver's priority list is discarded, and only its audit dictionary is returned.
        var (_, sourceAudit) = _priorityResolver.ResolveSourcePriority(ticker, kis, naver, includeNaver, true);

        // KIS values replace existing row values, but only when the KIS property is non-null and
        // not an empty string.
        if (kis?.Status == "OK")
        {
            MergeSourceFields(normalized, kis, new[] { "current_price", "open", "high", "low", "volume", "price_status", "error" });
            MergeSourceFields(normalized, kis, new[] { "relative_return_20d", "volume_ratio_5d", "microstructure_pressure", "short_turnover_share" });
        }

        // The status check also guarantees that naver is non-null inside this block, and Naver
        // never overrides a key already set by the row or by KIS.
        if (includeNaver && (naver?.Status == "OK" || naver?.Status == "DATA_MISSING"))
        {
            NormalizedSetDefault(normalized, "naver_price_status", naver.Status);
            NormalizedSetDefault(normalized, "current_price", naver.CurrentPrice);
            NormalizedSetDefault(normalized, "open", naver.Open);
            NormalizedSetDefault(normalized, "high", naver.High);
            NormalizedSetDefault(normalized, "low", naver.Low);
            NormalizedSetDefault(normalized, "volume", naver.Volume);
        }

        // Because the row's keys were copied in already, a row containing "current_price", even
        // with a null value, blocks this fallback and any Naver value. Only "Current_Price" or
        // "close" fill a missing key.
        NormalizedSetDefault(normalized, "current_price", DataNormalizationHelper.CoerceFloat(row.GetValueOrDefault("current_price") ?? row.GetValueOrDefault("Current_Price") ?? row.GetValueOrDefault("close")));
        NormalizedSetDefault(normalized, "open", DataNormalizationHelper.CoerceFloat(row.GetValueOrDefault("open") ?? row.GetValueOrDefault("Open")));
        NormalizedSetDefault(normalized, "high", DataNormalizationHelper.CoerceFloat(row.GetValueOrDefault("high") ?? row.GetValueOrDefault("High")));
        NormalizedSetDefault(normalized, "low", DataNormalizationHelper.CoerceFloat(row.GetValueOrDefault("low") ?? row.GetValueOrDefault("Low")));
        NormalizedSetDefault(normalized, "volume", DataNormalizationHelper.CoerceFloat(row.GetValueOrDefault("volume") ?? row.GetValueOrDefault("Volume")));
        
        // Overwrites any collection_as_of value carried in from the row.
        normalized["collection_as_of"] = DataNormalizationHelper.KstNowIso();

        return (normalized, sourceAudit);
    }

    /// <summary>
    /// Maps each snake_case key to a property by reflection, for example "price_status" to
    /// PriceStatus. A key with no matching property yields null and is skipped.
    /// </summary>
    private void MergeSourceFields(Dictionary<string, object?> target, PriceSourceResult source, string[] keys)
    {
        foreach (var key in keys)
        {
            var val = source.GetType().GetProperty(ToPascalCase(key))?.GetValue(source);
            if (val is not null && !string.IsNullOrEmpty(val.ToString()))
            {
                target[key] = val;
            }
        }
    }

    private void NormalizedSetDefault(Dictionary<string, object?> normalized, string key, object? value)
    {
        // Fills the key only when it is absent and the value has non-empty text. A key that is
        // present but holds null is never replaced.
        if (!normalized.ContainsKey(key) && value is not null && !string.IsNullOrEmpty(value.ToString()))
        {
            normalized[key] = value;
        }
    }

    /// <summary>
    /// Uses the current culture's title-casing, then removes spaces, so "current_price" becomes
    /// "CurrentPrice".
    /// </summary>
    private string ToPascalCase(string snake)
    {
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(snake.Replace("_", " ")).Replace(" ", "");
    }
}
