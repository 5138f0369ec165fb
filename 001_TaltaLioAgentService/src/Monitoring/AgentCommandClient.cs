using Microsoft.AspNetCore.SignalR.Client;
using TaltaLio.Agent.Service.Duplicati;

namespace TaltaLio.Agent.Service.Monitoring;

/// <summary>
/// Joins the management server's agent hub once the device is registered and answers its
/// commands through ServerAgentSyncClient's reports.
/// </summary>
public sealed class AgentCommandClient : BackgroundService
{
    /// <summary>
    /// Also how often the loop looks for a new device id or a dropped connection.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly IConfiguration configuration;
    private readonly ServerAgentSyncClient syncClient;
    private readonly IDuplicatiClient duplicatiClient;
    private readonly AgentState state;
    private readonly ILogger<AgentCommandClient> logger;

    public AgentCommandClient(
        IConfiguration configuration,
        ServerAgentSyncClient syncClient,
        IDuplicatiClient duplicatiClient,
        AgentState state,
        ILogger<AgentCommandClient> logger)
    {
        this.configuration = configuration;
        this.syncClient = syncClient;
        this.duplicatiClient = duplicatiClient;
        this.state = state;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // At most one connection exists. The old one is disposed before a new one is built.
        HubConnection? connection = null;
        Guid? connectedDeviceId = null;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // AgentWorker registers the device; a new id, or a connection that automatic
                // reconnect gave up on, joins again.
                var deviceId = syncClient.DeviceId;
                // A connection that is still reconnecting is left alone. Only Disconnected is
                // replaced.
                if (deviceId is not null && (deviceId != connectedDeviceId || connection?.State == HubConnectionState.Disconnected))
                {
                    if (connection is not null)
                    {
                        await connection.DisposeAsync();
                    }

                    // Recorded before StartAsync. A failed start leaves the connection
                    // Disconnected, so the next pass builds a new one.
                    connectedDeviceId = deviceId;
                    connection = BuildConnection(deviceId.Value, stoppingToken);
                    try
                    {
                        await connection.StartAsync(stoppingToken);
                        logger.LogInformation("Joined the management server's agent hub as {DeviceId}.", deviceId);
                    }
                    catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                    {
                        logger.LogWarning(exception, "Could not join the management server's agent hub; trying again in {Delay}.", RetryDelay);
                    }
                }

                // On stop this throws, leaving the loop, and finally disposes the connection.
                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    private HubConnection BuildConnection(Guid deviceId, CancellationToken stoppingToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        // The hardware id is escaped for the query string. A Guid needs no escaping.
        var hubUrl = $"{serverUrl.TrimEnd('/')}/hubs/agents?deviceId={deviceId}&hardwareId={Uri.EscapeDataString(syncClient.HardwareId)}";
        // Automatic reconnect gives up after its default retries, leaving the state Disconnected
        // for the loop to rebuild.
        var connection = new HubConnectionBuilder().WithUrl(hubUrl).WithAutomaticReconnect().Build();

        // Handlers use the service's stopping token, so a command in flight ends on shutdown
        // rather than per call.
        connection.On("CollectDiagnostics", () => RunCommandAsync("CollectDiagnostics", async () =>
        {
            var status = await duplicatiClient.GetStatusAsync(stoppingToken);
            var diagnostics = await duplicatiClient.GetDiagnosticsAsync(stoppingToken);
            var backups = await duplicatiClient.ListBackupsAsync(stoppingToken);
            // The 200 most recent lines of the newest log file.
            var logs = AgentLogReader.ReadRecentLogLines(AgentLogReader.LogDirectory, 200);
            await syncClient.SendDiagnosticsAsync(state.Snapshot, status, diagnostics, backups, logs, stoppingToken);
        }));
        // Argument types and order must match what the server sends under this command name.
        connection.On<Guid, string, string>("BrowseRestore", (backupJobId, localBackupId, jobName) => RunCommandAsync("BrowseRestore", async () =>
        {
            var result = await duplicatiClient.BrowseRestoreFilesAsync(localBackupId, jobName, cancellationToken: stoppingToken);
            await syncClient.SendRestoreBrowseReportAsync(state.Snapshot, backupJobId, result, stoppingToken);
        }));
        connection.On<Guid, string, string, string>("VerifyPassphrase", (backupJobId, localBackupId, jobName, passphrase) => RunCommandAsync("VerifyPassphrase", async () =>
        {
            var result = await duplicatiClient.VerifyPassphraseAsync(localBackupId, jobName, passphrase, stoppingToken);
            await syncClient.SendPassphraseVerifyReportAsync(state.Snapshot, backupJobId, result, stoppingToken);
        }));
        return connection;
    }

    /// <summary>
    /// A failed command is logged; the connection stays.
    /// </summary>
    private async Task RunCommandAsync(string command, Func<Task> action)
    {
        try
        {
            logger.LogInformation("Running management server command {Command}.", command);
            await action();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Management server command {Command} failed.", command);
        }
    }
}
