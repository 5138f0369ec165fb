/*
 * Drives AgentUpdateWorker against a management server that offers a release built from random
 * bytes. The test checks which releases get downloaded and started by reading the log lines and
 * looking for the installer file left in temp. CheckAsync passes the version, the file and an
 * optional SHA-256 to the server as command-line settings. It then runs one check and gathers the
 * outcome before it cleans up. A separate test covers a server that offers no release, and the
 * background loop's handling of a check that throws.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using TaltaLio.Agent.Service;

namespace TaltaLio.Tests;

public sealed class AgentUpdateWorkerTests
{
    [Theory]
    [InlineData(AgentVersionInfo.Current, false)]
    [InlineData("99.0.1", true)]
    public async Task A_release_not_newer_or_with_a_wrong_hash_leaves_no_installer(string version, bool wrongHash)
    {
        // When wrongHash is set, the server advertises a digest that does not match the random
        // bytes, so the download has to be rejected.
        var (error, lines, downloaded, _) = await CheckAsync(version, wrongHash ? _ => new string('0', 64) : null);

        Assert.Null(error);
        Assert.Null(downloaded);
        // The hash warning appears only in the wrong-hash case. A version that is not newer than
        // the current one produces no such line.
        Assert.Equal(wrongHash, lines.Any(line => line.StartsWith("Warning") && line.Contains("not started")));
        Assert.DoesNotContain(lines, line => line.Contains("Starting"));
    }

    [Fact]
    public async Task A_newer_release_is_downloaded_whole_and_started_quietly()
    {
        // The hash is given in lower case, as the comparison ignores case. The file is random bytes,
        // so starting it fails on any OS; the attempt is what is checked.
        var (_, lines, downloaded, release) = await CheckAsync("99.0.2", bytes => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());

        // The file left in temp must be byte for byte the 300,000 bytes that were served, so a
        // partial download fails here.
        Assert.Equal(release, downloaded);
        Assert.Contains(lines, line => line.StartsWith("Information") && line.Contains("SolteZo-99.0.2.exe --quiet"));
    }

    [Fact]
    public async Task No_release_is_quiet_and_a_failed_check_is_logged_by_the_loop()
    {
        var (app, url) = await StubServer.StartAsync(ManagementServerApp.Build);
        await using (app)
        {
            var logger = new CapturingLogger();
            // Without any Release settings the server offers nothing, and a check that finds
            // nothing must log nothing at all.
            await new AgentUpdateWorker(TestConfig.Create(("Server:BaseUrl", url)), logger).CheckForUpdateAsync(CancellationToken.None);
            Assert.Empty(logger.Lines);
        }

        // Nothing listens on port 1, so the check fails at once.
        var failing = new CapturingLogger();
        using var worker = new AgentUpdateWorker(TestConfig.Create(("Server:BaseUrl", "http://127.0.0.1:1")), failing);
        await worker.StartAsync(CancellationToken.None);
        // Polls for up to about ten seconds, 100 tries at 100 ms, until the background loop has
        // logged something.
        for (var wait = 0; wait < 100 && failing.Lines.IsEmpty; wait++)
        {
            await Task.Delay(100);
        }

        await worker.StopAsync(CancellationToken.None);
        // StopAsync runs before the assertion, so exactly one line must exist by then: the loop
        // caught the exception and logged it as an Error rather than crashing.
        Assert.StartsWith("Error: Agent update check failed", Assert.Single(failing.Lines));
    }

    /// <summary>
    /// Runs one check against the stand-in serving random bytes as the release, and returns what
    /// landed in temp as SolteZo-version.exe (then deleted), or null.
    /// </summary>
    private static async Task<(Exception? Error, string[] Lines, byte[]? Downloaded, byte[] Release)> CheckAsync(string version, Func<byte[], string>? sha256)
    {
        var release = RandomNumberGenerator.GetBytes(300_000);
        var releaseFile = Path.GetTempFileName();
        // This is the path where the worker is expected to save the installer. It is read after
        // the check and deleted in finally, so a leftover file cannot affect the next case.
        var installer = Path.Combine(Path.GetTempPath(), $"SolteZo-{version}.exe");
        await File.WriteAllBytesAsync(releaseFile, release);
        // The Sha256 setting is added only when a hash function is given, so in the no-hash case
        // the server advertises no digest.
        string[] hash = sha256 is null ? [] : [$"--Release:Sha256={sha256(release)}"];
        var (app, url) = await StubServer.StartAsync(ManagementServerApp.Build, [$"--Release:Version={version}", $"--Release:File={releaseFile}", .. hash]);
        try
        {
            var logger = new CapturingLogger();
            var worker = new AgentUpdateWorker(TestConfig.Create(("Server:BaseUrl", url)), logger);
            var error = await Record.ExceptionAsync(() => worker.CheckForUpdateAsync(CancellationToken.None));
            // The installer is read here, before the finally block deletes it; null means the
            // worker saved nothing or removed its own download.
            return (error, logger.Lines.ToArray(), File.Exists(installer) ? await File.ReadAllBytesAsync(installer) : null, release);
        }
        finally
        {
            await app.DisposeAsync();
            File.Delete(releaseFile);
            File.Delete(installer);
        }
    }

    /// <summary>
    /// Records every log call as "Level: message", so tests can match both the severity and the
    /// text.
    /// </summary>
    private sealed class CapturingLogger : ILogger<AgentUpdateWorker>
    {
        /// <summary>
        /// The queue is concurrent because the worker's background loop writes lines while the test
        /// thread reads them.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
        }
    }
}
