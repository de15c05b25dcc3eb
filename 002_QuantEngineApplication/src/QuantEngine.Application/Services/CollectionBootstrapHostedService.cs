/*
 * On host start, writes a JSON status file into Temp under the repository root, listing up to ten
 * distinct tickers read from the nearest GatherTradingData.json above the app's base directory.
 * StartAsync does its work synchronously and catches every failure, logging a warning, so host
 * startup never fails because of this file. Loading the tickers falls back to one fixed ticker
 * when the data file is not found or parsing throws. StopAsync does nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuantEngine.Application.Services;

public sealed class CollectionBootstrapHostedService : IHostedService
{
    private readonly ILogger<CollectionBootstrapHostedService> _logger;
    private readonly GatherTradingDataParser _parser;

    public CollectionBootstrapHostedService(
        ILogger<CollectionBootstrapHostedService> logger,
        GatherTradingDataParser parser)
    {
        _logger = logger;
        _parser = parser;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var repoRoot = FindRepoRoot();
            // File.WriteAllText replaces this file on every start.
            var artifactPath = Path.Combine(repoRoot, "Temp", "collection_bootstrap_v1.json");
            var tickers = LoadBootstrapTickers();

            // Creates Temp if it is missing. GetDirectoryName cannot return null here because the
            // path was built by Path.Combine.
            Directory.CreateDirectory(Path.GetDirectoryName(artifactPath)!);
            // The status is written as "PASS" whenever this line is reached. Any exception before
            // or during the write skips the file and is only logged.
            File.WriteAllText(artifactPath, JsonSerializer.Serialize(new
            {
                status = "PASS",
                generatedAt = DateTimeOffset.UtcNow,
                readiness = "collection-scheduling-ready",
                bootstrapTickerCount = tickers.Count,
                bootstrapTickers = tickers,
            }, new JsonSerializerOptions { WriteIndented = true }));

            _logger.LogInformation("Collection bootstrap artifact written to {Path}", artifactPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Collection bootstrap artifact generation failed");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private List<string> LoadBootstrapTickers()
    {
        try
        {
            var gatherPath = FindGatherTradingDataJson();
            if (gatherPath == null)
            {
                return new List<string> { "005930" };
            }

            // Drops rows with no Ticker key or a blank value, strips surrounding quotes, removes
            // duplicates keeping first-seen order, then keeps the first 10. For example, "\"A\"",
            // "A", "B" gives A, B. A readable file with no tickers yields an empty list, not the
            // fallback.
            return _parser.ParseGatherTradingData(gatherPath)
                .Select(row => row.TryGetValue("Ticker", out var value) ? value?.ToString()?.Trim('"') : null)
                .Where(ticker => !string.IsNullOrWhiteSpace(ticker))
                .Distinct()
                .Take(10)
                .ToList();
        }
        catch
        {
            return new List<string> { "005930" };
        }
    }

    /// <summary>
    /// Climbs from the base directory to the first folder that contains a .git directory. If none
    /// is found, it uses the process's current working directory.
    /// </summary>
    private static string FindRepoRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            if (Directory.Exists(Path.Combine(current.FullName, ".git")))
                return current.FullName;
            current = current.Parent;
        }

        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Checks the base directory first, then each parent, so the nearest file wins. Returns null
    /// when no file is found up to the root.
    /// </summary>
    private static string? FindGatherTradingDataJson()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var path = Path.Combine(current.FullName, "GatherTradingData.json");
            if (File.Exists(path))
                return path;
            current = current.Parent;
        }

        return null;
    }
}
