/*
 * Runs the agent's command client against an in-process management server and checks that commands
 * posted to the server reach the agent and come back as device reports. The device is registered
 * first through ServerAgentSyncClient, whose DeviceId is both the URL the commands are posted to
 * and the device the reports land on. The Duplicati host points at a closed port, so restore
 * browsing and passphrase checks depend only on the database files that DuplicatiData creates. A
 * log line written into the agent's log directory must come back in the diagnostics report.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TaltaLio.Agent.Service;
using TaltaLio.Agent.Service.Duplicati;
using TaltaLio.Agent.Service.Monitoring;

namespace TaltaLio.Tests;

public sealed class AgentCommandClientTests
{
    [Fact]
    public async Task CommandsFromTheServerComeBackAsReports()
    {
        using var data = new DuplicatiData();
        var (server, serverUrl) = await StubServer.StartAsync(ManagementServerApp.Build);
        await using var serverScope = server;
        var configuration = TestConfig.Create(
            ("Server:BaseUrl", serverUrl),
            ("Duplicati:HostUrl", "http://127.0.0.1:1/"),
            ("Duplicati:ServerDataFolder", data.Folder),
            ("Duplicati:ServerUtilPath", Path.Combine(data.Folder, "missing-serverutil")));
        var state = new AgentState();
        // The server is marked as connected because SyncAsync registers nothing while the snapshot
        // is offline, and without registration DeviceId stays null.
        state.Update(state.Snapshot with { ServerConnection = new ServerConnectionStatus(true, serverUrl, DateTime.UtcNow, null, 1) });
        var syncClient = new ServerAgentSyncClient(configuration, new AgentLinkState(), NullLogger<ServerAgentSyncClient>.Instance);
        // AgentWorker registers the device before the command client joins the hub.
        await syncClient.SyncAsync(state.Snapshot, CancellationToken.None);
        var client = new AgentCommandClient(
            configuration,
            syncClient,
            new DuplicatiClient(configuration, new MemorySecretStore(), NullLogger<DuplicatiClient>.Instance),
            state,
            NullLogger<AgentCommandClient>.Instance);
        // The log directory may not exist yet on a fresh machine, and the file below has to be
        // written into it.
        Directory.CreateDirectory(AgentLogReader.LogDirectory);
        // The GUID in the name keeps parallel runs apart, and the finally block deletes the file
        // again.
        var logPath = Path.Combine(AgentLogReader.LogDirectory, $"agent-test-{Guid.NewGuid():N}.log");
        File.WriteAllLines(logPath, ["agent log line"]);

        await client.StartAsync(CancellationToken.None);
        try
        {
            using var http = new HttpClient();
            var commands = $"{serverUrl}api/devices/{syncClient.DeviceId}/commands/";
            // The job ID goes out with the commands and must be echoed as backupJobId in the
            // browse report.
            var jobId = Guid.NewGuid();
            // The stand-in answers 404 until the agent has joined the hub.
            await StubServer.WaitUntilAsync(async () =>
                (await http.PostAsJsonAsync(commands + "BrowseRestore", new object[] { jobId, "1", "Documents" })).IsSuccessStatusCode);
            (await http.PostAsJsonAsync(commands + "VerifyPassphrase", new object[] { jobId, "1", "Documents", "wrong" })).EnsureSuccessStatusCode();
            (await http.PostAsJsonAsync(commands + "CollectDiagnostics", Array.Empty<object>())).EnsureSuccessStatusCode();

            // Polls until the device holds four report groups, so that all three command replies
            // are in before any are read.
            await StubServer.WaitUntilAsync(async () => (await StubServer.GetDevicesAsync(serverUrl))[0]!["reports"]!.AsObject().Count == 4);
            var reports = (await StubServer.GetDevicesAsync(serverUrl))[0]!["reports"]!;
            var browse = reports["restore-browse"]![0]!;
            Assert.Equal(("ok", jobId.ToString()), ((string?)browse["status"], (string?)browse["backupJobId"]));
            // DuplicatiData holds two filesets for Documents, and the newest one lists three
            // files: the folder, a.txt and b.txt.
            Assert.Equal(2, browse["versions"]!.AsArray().Count);
            Assert.Equal(3, browse["files"]!.AsArray().Count);
            // "wrong" differs from DuplicatiData.Passphrase, so the agent reports a mismatch and
            // not a failure.
            Assert.Equal("mismatch", (string?)reports["passphrase-verify"]![0]!["status"]);
            var diagnostics = reports["diagnostics"]![0]!;
            // Both Duplicati-server.sqlite backups, Documents and Photos, are listed even though
            // the Photos database file is missing.
            Assert.Equal(2, diagnostics["backups"]!.AsArray().Count);
            Assert.Contains("agent log line", diagnostics["logs"]!.AsArray().Select(line => (string?)line));
        }
        finally
        {
            await client.StopAsync(CancellationToken.None);
            File.Delete(logPath);
        }
    }
}
