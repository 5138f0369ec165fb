/*
 * Covers ServerConnectionMonitor's three outcomes and the device registration lifecycle of
 * ServerAgentSyncClient, against an in-process management server. AgentLinkState is shared with
 * the sync client, so its status shows when the device gets linked and when it is unlinked. After
 * the server deletes the device, the next running-backups sync clears the link, and a later full
 * sync registers the device under a new ID.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TaltaLio.Agent.Service;
using TaltaLio.Agent.Service.Duplicati;
using TaltaLio.Agent.Service.Monitoring;

namespace TaltaLio.Tests;

public sealed class ServerSyncTests
{
    [Fact]
    public async Task MonitorReportsConnectedHttpErrorAndUnreachable()
    {
        var (app, url) = await StubServer.StartAsync(ManagementServerApp.Build);
        await using var _ = app;

        var connected = await CheckAsync(url);
        Assert.True(connected.IsConnected);
        Assert.NotNull(connected.LastSuccessfulCheckUtc);

        // Adding "missing" to the base URL makes the health request come back as 404, which is
        // reported as "HTTP 404".
        var httpError = await CheckAsync(url + "missing");
        Assert.False(httpError.IsConnected);
        Assert.Equal("HTTP 404", httpError.LastError);

        var unreachable = await CheckAsync("http://127.0.0.1:1");
        Assert.False(unreachable.IsConnected);
        Assert.NotNull(unreachable.LastError);
        // No response arrived, so no latency is recorded.
        Assert.Null(unreachable.LatencyMs);
    }

    [Fact]
    public async Task SyncRegistersOnlyWhenConnectedAndAgainAfterTheDeviceIsForgotten()
    {
        var (app, url) = await StubServer.StartAsync(ManagementServerApp.Build);
        await using var _ = app;
        var linkState = new AgentLinkState();
        var client = new ServerAgentSyncClient(TestConfig.Create(("Server:BaseUrl", url)), linkState, NullLogger<ServerAgentSyncClient>.Instance);
        // A new AgentState's snapshot is not connected, and it serves as the offline case.
        var offline = new AgentState().Snapshot;

        // An offline snapshot gets no registration: DeviceId stays null and the server holds no
        // devices.
        await client.SyncAsync(offline, CancellationToken.None);
        Assert.Null(client.DeviceId);
        Assert.Empty(await StubServer.GetDevicesAsync(url));

        var online = offline with { ServerConnection = new ServerConnectionStatus(true, url, DateTime.UtcNow, null, 1) };
        await client.SyncAsync(online, CancellationToken.None);
        var firstId = client.DeviceId!.Value;
        Assert.Equal("linked", linkState.Status.Status);
        var device = Assert.Single(await StubServer.GetDevicesAsync(url))!;
        Assert.Equal(online.Hostname, (string?)device["registration"]!["hostname"]);
        Assert.Equal(online.OperatingSystem, (string?)device["registration"]!["operatingSystem"]);

        using (var http = new HttpClient())
        {
            // The device is deleted on the server behind the client's back, and the client is not
            // told.
            await http.DeleteAsync($"{url}api/devices/{firstId}");
        }

        // The running-backups sync is what notices the deletion. It resets the link status to
        // "not-linked" and clears DeviceId.
        await client.SyncRunningBackupsAsync(online, Array.Empty<DuplicatiRunningBackup>(), CancellationToken.None);
        Assert.Equal("not-linked", linkState.Status.Status);
        Assert.Null(client.DeviceId);

        await client.SyncAsync(online, CancellationToken.None);
        // The next full sync registers again and gets a new ID, and the server still lists just
        // one device, which has a heartbeat.
        Assert.NotEqual(firstId, client.DeviceId);
        Assert.True(linkState.Status.IsLinked);
        Assert.NotNull(Assert.Single(await StubServer.GetDevicesAsync(url))!["reports"]!["heartbeat"]);
    }

    /// <summary>
    /// A new monitor is built for each URL, so earlier results cannot carry over into a check.
    /// </summary>
    private static Task<ServerConnectionStatus> CheckAsync(string serverUrl)
    {
        return new ServerConnectionMonitor(TestConfig.Create(("Server:BaseUrl", serverUrl)), NullLogger<ServerConnectionMonitor>.Instance).CheckAsync();
    }
}
