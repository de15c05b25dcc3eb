/*
 * Turns a gathered trading data JSON document into one flat record per ticker. Records come from
 * the data.data_feed array. A data.core_satellite array, when present, only fills in fields that a
 * data_feed record lacks. Every value is kept as raw JSON text, so string values keep their
 * surrounding quotes; for example, "Ticker": "ABC" is stored as the five-character text "ABC" with
 * quotes.
 */
using System.Text.Json;

namespace QuantEngine.Application.Services;

public class GatherTradingDataParser
{
    public List<Dictionary<string, object>> ParseGatherTradingData(string jsonFilePath)
    {
        // A missing file yields an empty list instead of an exception. Unreadable files or
        // malformed JSON still throw.
        if (!File.Exists(jsonFilePath))
        {
            return new List<Dictionary<string, object>>();
        }
            
        string jsonText = File.ReadAllText(jsonFilePath);
        using var document = JsonDocument.Parse(jsonText);
        return ParseGatherTradingData(document);
    }

    public List<Dictionary<string, object>> ParseGatherTradingData(JsonDocument json)
    {
        var results = new List<Dictionary<string, object>>();

        JsonElement root = json.RootElement;
        // Without both data and data.data_feed the result is empty, and core_satellite alone
        // produces nothing.
        if (root.TryGetProperty("data", out JsonElement dataElement) &&
            dataElement.TryGetProperty("data_feed", out JsonElement dataFeedElement))
        {
            var dataFeedMap = new Dictionary<string, Dictionary<string, object>>();

            // Populate from data_feed
            foreach (JsonElement item in dataFeedElement.EnumerateArray())
            {
                if (item.TryGetProperty("Ticker", out JsonElement tickerElement))
                {
                    string? ticker = tickerElement.GetString();
                    if (!string.IsNullOrEmpty(ticker))
                    {
                        var record = new Dictionary<string, object>();
                        foreach (JsonProperty prop in item.EnumerateObject())
                        {
                            record[prop.Name] = prop.Value.GetRawText();
                        }
                        // Records are keyed by ticker text, so a later data_feed entry with the
                        // same ticker replaces the earlier one. Entries with no Ticker, or a null
                        // or empty one, are dropped.
                        dataFeedMap[ticker] = record;
                    }
                }
            }

            // Add fields missing from data_feed using core_satellite if present
            if (dataElement.TryGetProperty("core_satellite", out JsonElement coreSatelliteElement))
            {
                foreach (JsonElement item in coreSatelliteElement.EnumerateArray())
                {
                    if (item.TryGetProperty("Ticker", out JsonElement tickerElement))
                    {
                        string? ticker = tickerElement.GetString();
                        // Only tickers already in data_feed are enriched. Existing keys win, so
                        // core_satellite never overwrites a data_feed value.
                        if (!string.IsNullOrEmpty(ticker) && dataFeedMap.TryGetValue(ticker, out Dictionary<string, object>? record))
                        {
                            foreach (JsonProperty prop in item.EnumerateObject())
                            {
                                if (!record.ContainsKey(prop.Name))
                                {
                                    record[prop.Name] = prop.Value.GetRawText();
                                }
                            }
                        }
                    }
                }
            }

            results.AddRange(dataFeedMap.Values);
        }

        return results;
    }
}
