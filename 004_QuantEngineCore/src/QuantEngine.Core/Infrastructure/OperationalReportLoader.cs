/*
 * Reads a JSON report file into an OperationalReportData and returns an empty instance when the
 * file does not exist. Top-level metadata strings default to "n/a". Sections come from a
 * "sections" array, with missing fields left empty and each section's markdown reduced to a
 * one-line preview.
 */
using System.Text.Json;
using QuantEngine.Core.Domain;

namespace QuantEngine.Core.Infrastructure;

public static class OperationalReportLoader
{
    public static OperationalReportData Load(string path)
    {
        if (!File.Exists(path))
        {
            return new OperationalReportData();
        }

        using var stream = File.OpenRead(path);
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;

        var sections = new List<OperationalReportSection>();
        if (root.TryGetProperty("sections", out var sectionsElement) && sectionsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in sectionsElement.EnumerateArray())
            {
                // JsonElement.GetString throws if the property holds anything other than a string
                // or null, so a wrongly typed field aborts the whole load.
                var name = item.TryGetProperty("name", out var nameElement) ? (nameElement.GetString() ?? string.Empty) : string.Empty;
                var title = item.TryGetProperty("title", out var titleElement) ? (titleElement.GetString() ?? string.Empty) : string.Empty;
                var markdown = item.TryGetProperty("markdown", out var markdownElement) ? (markdownElement.GetString() ?? string.Empty) : string.Empty;
                sections.Add(new OperationalReportSection(name, title, Preview(markdown)));
            }
        }

        return new OperationalReportData
        {
            SchemaVersion = root.TryGetProperty("schema_version", out var schema) ? (schema.GetString() ?? "n/a") : "n/a",
            SourceJson = root.TryGetProperty("source_json", out var source) ? (source.GetString() ?? "n/a") : "n/a",
            GeneratedAt = root.TryGetProperty("generated_at", out var generated) ? (generated.GetString() ?? "n/a") : "n/a",
            SectionCount = root.TryGetProperty("section_count", out var count) ? count.GetInt32() : sections.Count,
            Sections = sections
        };
    }

    private static string Preview(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "n/a";
        }

        // Line breaks become spaces before trimming, then text longer than 80 characters is cut
        // and given an ellipsis, so a 100-character section previews as 83 characters.
        var single = markdown.Replace("\r", " ").Replace("\n", " ").Trim();
        return single.Length <= 80 ? single : single[..80] + "...";
    }
}
