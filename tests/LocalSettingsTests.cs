/*
 * Checks that LocalCache stores and returns the company name and UI settings, with configuration
 * and built-in defaults as fallbacks. It also checks that AgentLogReader returns the last lines of
 * the newest agent log even while another handle holds it open. Each test instance works in its
 * own temp folder, which Dispose removes.
 */
using TaltaLio.Agent.Service;

namespace TaltaLio.Tests;

public sealed class LocalSettingsTests : IDisposable
{
    /// <summary>
    /// The folder is only a path at this point. The cache or the test creates it, and Dispose
    /// deletes it recursively, so a test has to create it before Dispose runs.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "taltalio-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, and the folder cannot be deleted
        // until the pools are cleared.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task LocalCacheKeepsCompanyNameAndUiSettings()
    {
        // The cache path sits in a "nested" subfolder that does not exist yet, so InitializeAsync
        // has to create the missing directories.
        var cache = new LocalCache(TestConfig.Create(
            ("Agent:LocalCachePath", Path.Combine(folder, "nested", "agent-cache.sqlite")),
            ("Agent:CompanyName", "Configured Co")));
        await cache.InitializeAsync();

        Assert.Equal("Configured Co", await cache.GetCompanyNameAsync());
        // With nothing saved, the UI settings default to theme "system" and language "en".
        Assert.Equal(new AgentUiSettings("system", "en"), await cache.GetUiSettingsAsync());

        // The surrounding spaces are there to show that saving trims the name, and the saved name
        // then overrides the configured one.
        await cache.SaveCompanyNameAsync("  Saved Co  ");
        await cache.SaveUiSettingsAsync(new AgentUiSettings("dark", "es"));
        Assert.Equal("Saved Co", await cache.GetCompanyNameAsync());
        Assert.Equal(new AgentUiSettings("dark", "es"), await cache.GetUiSettingsAsync());
    }

    [Fact]
    public async Task LocalCacheFallsBackToLocalEndpoint()
    {
        var cache = new LocalCache(TestConfig.Create(("Agent:LocalCachePath", Path.Combine(folder, "agent-cache.sqlite"))));
        await cache.InitializeAsync();

        // Without an Agent:CompanyName setting or a saved name, the cache falls back to "Local
        // endpoint".
        Assert.Equal("Local endpoint", await cache.GetCompanyNameAsync());
    }

    [Fact]
    public void LogReaderReturnsTheLastLinesOfTheNewestLog()
    {
        // The folder does not exist yet, and the reader returns an empty list instead of throwing.
        Assert.Empty(AgentLogReader.ReadRecentLogLines(folder, 10));

        Directory.CreateDirectory(folder);
        var older = Path.Combine(folder, "agent-20261212.log");
        File.WriteAllLines(older, ["old 1", "old 2"]);
        // The older log's write time is set back a day, so the newest file is chosen by write
        // time.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));
        // other.log does not follow the agent-*.log naming and must not be read, even though it is
        // the newest file.
        File.WriteAllLines(Path.Combine(folder, "other.log"), ["not an agent log"]);
        var newest = Path.Combine(folder, "agent-20261213.log");
        File.WriteAllLines(newest, Enumerable.Range(1, 30).Select(index => $"line {index}"));

        // Serilog holds the file open for writing while the agent runs.
        using var writer = new FileStream(newest, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        Assert.Equal(["line 28", "line 29", "line 30"], AgentLogReader.ReadRecentLogLines(folder, 3));
    }
}
