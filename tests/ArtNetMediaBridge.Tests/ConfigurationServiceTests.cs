/*
 * Each test points XDG_CONFIG_HOME at a fresh temporary folder before constructing
 * ConfigurationService. Dispose then restores the previous value and deletes the folder.
 */
using ArtNetMediaBridge.Services;
using Xunit;

namespace ArtNetMediaBridge.Tests;

public class ConfigurationServiceTests : IDisposable
{
    private readonly string _configHome = Directory.CreateTempSubdirectory("artnet-config-").FullName;
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ConfigurationServiceTests()
    {
        // The application-data folder follows XDG_CONFIG_HOME here, so nothing is written into
        // the real profile.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_configHome, recursive: true);
    }

    [Fact]
    public void Recent_paths_are_cleaned_deduplicated_and_capped_at_ten()
    {
        var service = new ConfigurationService();
        Assert.StartsWith(_configHome, service.RecentConfigurationPath);

        var paths = new List<string> { " ", "show.json", "", "SHOW.JSON" };
        paths.AddRange(Enumerable.Range(1, 12).Select(i => Path.Combine(_configHome, $"cue{i}.json")));

        service.SaveRecentConfigurationPaths(paths);
        var loaded = service.LoadRecentConfigurationPaths();

        // Of the sixteen inputs, the two blanks are dropped and SHOW.JSON counts as a duplicate of
        // the earlier show.json, whose relative name becomes absolute. Of the thirteen entries
        // left, the first ten are kept: show.json plus cue1 to cue9.
        var expected = new List<string> { Path.GetFullPath("show.json") };
        expected.AddRange(Enumerable.Range(1, 9).Select(i => Path.Combine(_configHome, $"cue{i}.json")));
        Assert.Equal(expected, loaded);
    }
}
