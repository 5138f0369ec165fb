/*
 * Runs a full AgentWorker cycle against in-process management and Duplicati servers, with a real
 * LocalCache and sync client sharing one AgentLinkState. After the first cycle links the device,
 * the test checks the reports the server received and the snapshot values taken from the Duplicati
 * data. It then shows that AgentWorkerSignal starts the next cycle long before the timer would.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TaltaLio.Agent.Service;
using TaltaLio.Agent.Service.Duplicati;
using TaltaLio.Agent.Service.Monitoring;

namespace TaltaLio.Tests;

public sealed class AgentWorkerTests
{
    [Fact]
    public async Task CycleFillsTheSnapshotAndSyncsItAndTheSignalStartsTheNext()
    {
        using var data = new DuplicatiData();
        var (server, serverUrl) = await StubServer.StartAsync(ManagementServerApp.Build);
        // The Duplicati server accepts "secret", and the MemorySecretStore below holds the same
        // password, so the snapshot's login status becomes "authenticated".
        var (duplicati, duplicatiUrl) = await StubServer.StartAsync(DuplicatiServerApp.Build, "--Duplicati:Password=secret");
        await using var serverScope = server;
        await using var duplicatiScope = duplicati;
        var configuration = TestConfig.Create(
            ("Server:BaseUrl", serverUrl),
            ("Duplicati:HostUrl", duplicatiUrl),
            ("Duplicati:ServerDataFolder", data.Folder),
            ("Agent:LocalCachePath", Path.Combine(data.Folder, "agent-cache.sqlite")),
            ("Agent:CompanyName", "Acme"));
        var state = new AgentState();
        var linkState = new AgentLinkState();
        var signal = new AgentWorkerSignal();
        var cache = new LocalCache(configuration);
        // The cache's SQLite file has to exist before the worker reads the company name from it.
        await cache.InitializeAsync();
        var worker = new AgentWorker(
            state,
            linkState,
            cache,
            new DuplicatiClient(configuration, new MemorySecretStore("secret"), NullLogger<DuplicatiClient>.Instance),
            new ServerConnectionMonitor(configuration, NullLogger<ServerConnectionMonitor>.Instance),
            new ServerAgentSyncClient(configuration, linkState, NullLogger<ServerAgentSyncClient>.Instance),
            signal,
            configuration,
            NullLogger<AgentWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        // Linking happens during the first cycle, so once it is done the server already holds that
        // cycle's reports.
        await StubServer.WaitUntilAsync(() => Task.FromResult(state.Snapshot.LinkStatus.IsLinked));
        var device = Assert.Single(await StubServer.GetDevicesAsync(serverUrl))!;
        // One heartbeat proves that exactly one cycle ran before the assertions.
        Assert.Single(device["reports"]!["heartbeat"]!.AsArray());
        var jobs = Assert.Single(device["reports"]!["agent-sync"]!.AsArray())!["jobs"]!.AsArray();
        // The jobs are sorted before the comparison because the agent may send them in any order.
        Assert.Equal(["Documents", "Photos"], jobs.Select(job => (string?)job!["name"]).Order());
        Assert.NotNull(device["reports"]!["agent-running-sync"]);

        var snapshot = state.Snapshot;
        Assert.Equal(("online", "Acme", "authenticated"), (snapshot.Status, snapshot.CompanyName, snapshot.DuplicatiLoginStatus));
        // The snapshot keeps times as strings, so they are parsed and compared as instants with
        // the Unix times stored in DuplicatiData.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(DuplicatiData.LastBackupUnix), DateTimeOffset.Parse(snapshot.LastBackupUtc));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(DuplicatiData.NextRunUnix), DateTimeOffset.Parse(snapshot.NextBackupUtc));

        // The interval is 360 seconds, so only the signal can start the second cycle this soon.
        await signal.RequestSyncAsync();
        // A second heartbeat can only come from the cycle started by the signal.
        await StubServer.WaitUntilAsync(async () =>
            (await StubServer.GetDevicesAsync(serverUrl))[0]!["reports"]!["heartbeat"]!.AsArray().Count == 2);
        await worker.StopAsync(CancellationToken.None);
    }
}
