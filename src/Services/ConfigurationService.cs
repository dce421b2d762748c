/*
 * Stores the app configuration as indented JSON, plus a list of recently used configuration paths.
 * Both live in a per-user folder under application data, which the constructor creates. Load falls
 * back to a new default configuration if the file is missing, unreadable or invalid. Save lets I/O
 * errors propagate, while reading and writing the recent list swallow all errors.
 */
using System.IO;
using System.Text.Json;
using ArtNetMediaBridge.Models;

namespace ArtNetMediaBridge.Services;

public class ConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string DefaultConfigurationPath { get; }

    public string RecentConfigurationPath { get; }

    public ConfigurationService()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CytaRio");

        Directory.CreateDirectory(folder);
        DefaultConfigurationPath = Path.Combine(folder, "config.json");
        RecentConfigurationPath = Path.Combine(folder, "recent.json");
    }

    public AppConfiguration Load(string? path = null)
    {
        // A null, empty or whitespace path selects the default file.
        string target = string.IsNullOrWhiteSpace(path) ? DefaultConfigurationPath : path;

        if (!File.Exists(target))
        {
            return new AppConfiguration();
        }

        try
        {
            string json = File.ReadAllText(target);
            // A file holding JSON null also yields a default configuration.
            return JsonSerializer.Deserialize<AppConfiguration>(json) ?? new AppConfiguration();
        }
        catch
        {
            return new AppConfiguration();
        }
    }

    public void Save(AppConfiguration configuration, string? path = null)
    {
        string target = string.IsNullOrWhiteSpace(path) ? DefaultConfigurationPath : path;
        // A bare file name has an empty directory part, so no folder is created and the file goes
        // under the current directory.
        string? folder = Path.GetDirectoryName(target);

        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        string json = JsonSerializer.Serialize(configuration, JsonOptions);
        File.WriteAllText(target, json);
    }

    public List<string> LoadRecentConfigurationPaths()
    {
        try
        {
            if (!File.Exists(RecentConfigurationPath))
            {
                return [];
            }

            string json = File.ReadAllText(RecentConfigurationPath);
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public void SaveRecentConfigurationPaths(IEnumerable<string> paths)
    {
        try
        {
            // Blank entries are dropped and paths are made absolute. Case-insensitive duplicates
            // keep their first occurrence, and at most 10 are kept in the given order. For
            // example, "a.json", " ", "A.JSON" in the same folder leave one entry. An invalid path
            // makes GetFullPath throw, so nothing is written.
            List<string> cleaned = paths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(10)
                .ToList();

            string json = JsonSerializer.Serialize(cleaned, JsonOptions);
            File.WriteAllText(RecentConfigurationPath, json);
        }
        catch
        {
            // Ignored if path is not available yet.
        }
    }
}
