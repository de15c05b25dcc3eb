/*
 * Holds a report's metadata and named sections; string values default to "n/a" instead of null.
 */
using System.Text.Json;

namespace QuantEngine.Core.Infrastructure;

public sealed class OperationalReportData
{
    public string SchemaVersion { get; init; } = "n/a";
    public int SectionCount { get; init; }
    public string SourceJson { get; init; } = "n/a";
    public string GeneratedAt { get; init; } = "n/a";
    /// <summary>
    /// Starts empty, and SectionCount is set on its own rather than counted from this list.
    /// </summary>
    public List<OperationalReportSection> Sections { get; init; } = [];
}

public sealed record OperationalReportSection(
    string Name,
    string Title,
    string Preview);
