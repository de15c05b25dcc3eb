using System.Text.Json;
using QuantEngine.Core.Interfaces;

namespace QuantEngine.Application.Services;

/// <summary>
/// Exports learning datasets from collected market data.
/// </summary>
public sealed class LearningDatasetService
{
    private readonly ILearningDatasetReader _reader;

    public LearningDatasetService(ILearningDatasetReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Exports training examples to JSON file.
    /// </summary>
    /// <param name="outputPath">Path where JSON will be written.</param>
    /// <param name="limit">Maximum number of examples to export (1-10000).</param>
    /// <returns>The full path where the JSON was written.</returns>
    public async Task<string> ExportJsonAsync(string outputPath, int limit = 1000)
    {
        var normalizedOutputPath = RequireValue(outputPath, nameof(outputPath));
        // Out-of-range limits are clamped rather than rejected: 0 or negative becomes 1, and 50000
        // becomes 10000.
        var safeLimit = Math.Clamp(limit, 1, 10000);

        var examples = await _reader.ReadTrainingExamplesAsync(safeLimit);

        var report = new
        {
            contract = "ENGINE_HISTORY_TRAINING_DATASET_V1",
            status = examples.Count > 0 ? "PASS" : "DATA_MISSING",
            generated_at = DateTimeOffset.UtcNow,
            example_count = examples.Count,
            model_hint = "engine_history.training_example_v1",
            examples = examples
        };

        // A relative path resolves against the current working directory, and missing directories
        // are created.
        var finalPath = Path.GetFullPath(normalizedOutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        // An existing file is overwritten. With zero examples the file is still written, with
        // status DATA_MISSING.
        await File.WriteAllTextAsync(finalPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));

        return finalPath;
    }

    private static string RequireValue(string value, string parameterName)
    {
        // Null or blank input throws ArgumentException; otherwise the value is trimmed.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Value is required.", parameterName);

        return value.Trim();
    }
}
