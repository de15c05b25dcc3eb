/*
 * Appends payloads as single JSON lines to per-category, per-key files. The root Temp folder is
 * located once, at construction, by walking up from the application base directory to the first
 * folder containing .git. If none is found, it falls back to the working directory.
 */
namespace QuantEngine.Application.Services;

using QuantEngine.Application.Interfaces;
using System.Text.Json;

public sealed class RuntimeAuditTrailService : IRuntimeAuditTrailService
{
    private readonly string _auditRoot;

    public RuntimeAuditTrailService()
    {
        _auditRoot = FindRepoTempRoot();
    }

    /// <summary>
    /// Each call creates the category folder if it is missing and appends one compact line to
    /// key.jsonl. Category and key become path parts exactly as given.
    /// </summary>
    public void Append<T>(string category, string key, T payload)
    {
        var dir = Path.Combine(_auditRoot, category);
        Directory.CreateDirectory(dir);

        File.AppendAllText(
            Path.Combine(dir, $"{key}.jsonl"),
            JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false }) + Environment.NewLine);
    }

    private static string FindRepoTempRoot()
    {
        for (var current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
        {
            if (Directory.Exists(Path.Combine(current.FullName, ".git")))
            {
                return Path.Combine(current.FullName, "Temp");
            }
        }

        return Path.Combine(Directory.GetCurrentDirectory(), "Temp");
    }
}
