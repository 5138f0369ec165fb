/*
 * Reports this agent's state to a management server as HTTP JSON posts: heartbeats, configured and
 * running backup jobs, diagnostics, restore browse listings and passphrase checks. Each public
 * method first returns early when the snapshot says the server is not connected. It then registers
 * the device only if needed and caches the returned device id in a field that all the methods
 * share. The three sync methods treat HTTP 404 or 409 as the server no longer accepting the
 * device: they clear the cached id so the next call registers again, mark the shared link state as
 * not linked, and mark it linked after a successful post. The report methods only log such
 * rejections, and any other error status surfaces as an exception from EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using TaltaLio.Agent.Service.Duplicati;

namespace TaltaLio.Agent.Service.Monitoring;

public sealed class ServerAgentSyncClient
{
    private readonly IConfiguration configuration;
    private readonly AgentLinkState agentLinkState;
    private readonly ILogger<ServerAgentSyncClient> logger;
    private readonly HttpClient httpClient;
    /// <summary>
    /// Server-assigned id. It is null until a registration succeeds and is reset to null when a
    /// sync call is rejected with 404 or 409; each public method fills it on demand through
    /// RegisterAsync.
    /// </summary>
    private Guid? deviceId;
    /// <summary>
    /// Empty until the first registration attempt, then holds the machine GUID or hostname chosen
    /// by ResolveHardwareId. It is recomputed on every registration attempt.
    /// </summary>
    private string hardwareId;

    public ServerAgentSyncClient(IConfiguration configuration, AgentLinkState agentLinkState, ILogger<ServerAgentSyncClient> logger)
    {
        this.configuration = configuration;
        this.agentLinkState = agentLinkState;
        this.logger = logger;
        // The 10-second timeout covers every request this client makes, registration included, and
        // a timeout reaches the caller as an exception.
        httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        hardwareId = string.Empty;
    }

    public Guid? DeviceId => deviceId;

    public string HardwareId => hardwareId;

    public async Task SyncAsync(AgentSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Falls back to a fixed default when Server:BaseUrl is absent. Each endpoint below trims
        // trailing slashes first, so a base URL ending in '/' still yields a single separator.
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        // Nothing is sent and the link state is left unchanged while the snapshot reports no
        // server connection.
        if (!snapshot.ServerConnection.IsConnected)
        {
            return;
        }

        // Registers only when no id is cached. A rejected registration returns null, so this call
        // stops here and the next call tries again.
        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        // The total is used only in the debug log below, while the free bytes go into the request.
        var totalDiskBytes = snapshot.Disks.Sum(disk => disk.TotalBytes);
        var freeDiskBytes = snapshot.Disks.Sum(disk => disk.FreeBytes);
        // Any snapshot status other than exactly "online" is reported as "offline". The per-disk
        // list carries the same figures that are summed above.
        var request = new HeartbeatRequest(
            snapshot.CpuPercent,
            snapshot.RamPercent,
            snapshot.DiskPercent,
            0,
            freeDiskBytes,
            snapshot.Disks.Select(disk => new DiskPartitionDto(
                disk.Name,
                disk.VolumeLabel,
                disk.DriveFormat,
                disk.DriveType,
                disk.TotalBytes,
                disk.FreeBytes,
                disk.UsedBytes,
                disk.UsedPercent)).ToArray(),
            ResolveLocalIpAddress(),
            snapshot.CompanyName,
            snapshot.AgentVersion,
            snapshot.DuplicatiVersion,
            snapshot.Status == "online" ? "online" : "offline",
            snapshot.DuplicatiLoginStatus,
            snapshot.DuplicatiLoginMessage,
            snapshot.DuplicatiHasSavedPassword,
            snapshot.LastHeartbeatUtc);

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/devices/{deviceId}/heartbeat", request, cancellationToken);
        // A 404 or 409 means the server no longer accepts this device id. Clearing it forces a
        // fresh registration on the next call, and the response body, shortened by
        // ReadResponseMessageAsync, becomes the not-linked reason.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            deviceId = null;
            agentLinkState.MarkNotLinked(message);
            logger.LogWarning("Device {Hostname} was rejected by the management server: {Message}", snapshot.Hostname, message);
            return;
        }

        // Other error statuses throw here, so the link state is marked linked only after a
        // successful post.
        response.EnsureSuccessStatusCode();
        if (deviceId.HasValue)
        {
            agentLinkState.MarkLinked(deviceId.Value);
        }
        logger.LogDebug("Synced heartbeat for {Hostname} to {ServerUrl}. Total disk bytes: {TotalDiskBytes}.", snapshot.Hostname, serverUrl, totalDiskBytes);
    }

    /// <summary>
    /// Sends the whole list of configured jobs in one post to a fixed endpoint, with the device id
    /// in the body rather than the URL. Connection, registration and rejection handling match
    /// SyncAsync.
    /// </summary>
    public async Task SyncBackupJobsAsync(AgentSnapshot snapshot, IReadOnlyList<DuplicatiBackupSummary> backups, CancellationToken cancellationToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        if (!snapshot.ServerConnection.IsConnected)
        {
            return;
        }

        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        // Timestamps arrive as strings and pass through ParseDateTime, so an empty or unparseable
        // value is sent as null instead of failing the whole sync.
        var request = new AgentBackupJobSyncRequest(
            deviceId.Value,
            backups.Select(backup => new AgentBackupJobDto(
                backup.Id,
                backup.Name,
                backup.Source,
                backup.Target,
                backup.Schedule,
                ParseDateTime(backup.LastSuccessfulBackupUtc),
                ParseDateTime(backup.NextScheduledRunUtc),
                backup.Versions,
                backup.DestinationBytes,
                backup.Compression,
                backup.Encryption,
                backup.LastResult,
                backup.LastErrorMessage,
                ParseDateTime(backup.LastRunStartedUtc),
                ParseDateTime(backup.LastRunCompletedUtc),
                backup.LastUploadedBytes,
                backup.LastDownloadedBytes,
                backup.LastFilesUploaded,
                backup.LastFilesDownloaded,
                backup.LastLogSummary)).ToArray());

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/backup-jobs/agent-sync", request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            deviceId = null;
            agentLinkState.MarkNotLinked(message);
            logger.LogWarning("Backup job sync rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return;
        }

        response.EnsureSuccessStatusCode();
        if (deviceId.HasValue)
        {
            agentLinkState.MarkLinked(deviceId.Value);
        }

        logger.LogDebug("Synced {Count} backup jobs for {Hostname}.", backups.Count, snapshot.Hostname);
    }

    public async Task SyncRunningBackupsAsync(AgentSnapshot snapshot, IReadOnlyList<DuplicatiRunningBackup> runningBackups, CancellationToken cancellationToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        if (!snapshot.ServerConnection.IsConnected)
        {
            return;
        }

        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        // Posted even when the list is empty. As in the backup job sync, the device id travels in
        // the body.
        var request = new AgentRunningBackupSyncRequest(
            deviceId.Value,
            runningBackups.Select(run => new AgentRunningBackupDto(
                run.Id,
                run.BackupId,
                run.Name,
                run.Phase,
                run.ProgressPercent,
                run.CurrentFile,
                run.UploadedBytes,
                run.TransferSpeedMbps,
                run.RemainingSeconds)).ToArray());

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/backup-jobs/agent-running-sync", request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            deviceId = null;
            agentLinkState.MarkNotLinked(message);
            logger.LogWarning("Running backup sync rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return;
        }

        response.EnsureSuccessStatusCode();
        if (deviceId.HasValue)
        {
            agentLinkState.MarkLinked(deviceId.Value);
        }

        logger.LogDebug("Synced {Count} running backups for {Hostname}.", runningBackups.Count, snapshot.Hostname);
    }

    public async Task SendDiagnosticsAsync(
        AgentSnapshot snapshot,
        DuplicatiStatus duplicatiStatus,
        DuplicatiDiagnostics diagnostics,
        IReadOnlyList<DuplicatiBackupSummary> backups,
        IReadOnlyList<string> logs,
        CancellationToken cancellationToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        // Unlike the sync methods, a skipped upload here is logged as a warning.
        if (!snapshot.ServerConnection.IsConnected)
        {
            logger.LogWarning("Skipped diagnostics upload for {Hostname}; management server is not connected.", snapshot.Hostname);
            return;
        }

        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        // The second status value comes from duplicatiStatus.IsRunning rather than the snapshot.
        // Backup timestamps are passed on as raw strings, unlike the parsed values in
        // SyncBackupJobsAsync.
        var request = new AgentDiagnosticsReportRequest(
            snapshot.Hostname,
            snapshot.AgentVersion,
            snapshot.Status,
            duplicatiStatus.IsRunning ? "online" : "offline",
            snapshot.LastBackupUtc,
            snapshot.NextBackupUtc,
            new AgentDuplicatiDiagnostics(
                diagnostics.HostUrl,
                diagnostics.ConfiguredServerDataFolder,
                diagnostics.ConfiguredServerDatabasePath,
                diagnostics.ActiveServerDatabasePath,
                diagnostics.IsUsingDiscoveredServerDatabase,
                diagnostics.ActiveServerDatabaseExists,
                diagnostics.BackupDatabaseCount,
                diagnostics.NewestBackupDatabasePath,
                diagnostics.NewestBackupDatabaseLastWriteUtc,
                diagnostics.HasSavedPassword,
                diagnostics.LoginStatus,
                diagnostics.LoginMessage,
                diagnostics.ServerUtilHealthy,
                diagnostics.ServerUtilHealthDetail),
            backups.Select(backup => new AgentDiagnosticBackup(
                backup.Id,
                backup.Name,
                backup.Source,
                backup.Target,
                backup.Schedule,
                backup.LastSuccessfulBackupUtc,
                backup.NextScheduledRunUtc,
                backup.Versions,
                backup.DestinationBytes,
                backup.LastResult,
                backup.LastErrorMessage)).ToArray(),
            logs);

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/devices/{deviceId}/diagnostics", request, cancellationToken);
        // A 404 or 409 is only logged here; the cached device id and the link state are left as
        // they are.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            logger.LogWarning("Diagnostics upload rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return;
        }

        response.EnsureSuccessStatusCode();
        logger.LogInformation("Uploaded diagnostics report for {Hostname}.", snapshot.Hostname);
    }

    /// <summary>
    /// Reports the versions and files found for the given backupJobId. Connection and registration
    /// handling match the other methods.
    /// </summary>
    public async Task SendRestoreBrowseReportAsync(
        AgentSnapshot snapshot,
        Guid backupJobId,
        DuplicatiRestoreBrowseResult result,
        CancellationToken cancellationToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        if (!snapshot.ServerConnection.IsConnected)
        {
            logger.LogWarning("Skipped restore browse upload for {Hostname}; management server is not connected.", snapshot.Hostname);
            return;
        }

        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        var request = new AgentRestoreBrowseReportRequest(
            backupJobId,
            snapshot.Hostname,
            snapshot.AgentVersion,
            result.JobName,
            result.LocalBackupId,
            result.BackupDatabasePath,
            result.Status,
            result.Message,
            result.Versions.Select(version => new AgentRestoreBrowseVersion(version.VersionId, version.TimestampUtc, version.FileCount)).ToArray(),
            result.Files.Select(file => new AgentRestoreBrowseFile(file.Path, file.SizeBytes, file.IsFolder)).ToArray());

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/devices/{deviceId}/restore-browse", request, cancellationToken);
        // Besides 404 and 409, a 400 also counts as a logged rejection instead of an exception,
        // and the cached device id stays untouched.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.BadRequest)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            logger.LogWarning("Restore browse upload rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return;
        }

        response.EnsureSuccessStatusCode();
        logger.LogInformation("Uploaded restore browse report for {Hostname} job {BackupJobId}.", snapshot.Hostname, backupJobId);
    }

    public async Task SendPassphraseVerifyReportAsync(
        AgentSnapshot snapshot,
        Guid backupJobId,
        DuplicatiPassphraseVerifyResult result,
        CancellationToken cancellationToken)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://management-server.example";
        if (!snapshot.ServerConnection.IsConnected)
        {
            logger.LogWarning("Skipped passphrase verify upload for {Hostname}; management server is not connected.", snapshot.Hostname);
            return;
        }

        deviceId ??= await RegisterAsync(serverUrl, snapshot, cancellationToken);
        if (deviceId is null)
        {
            return;
        }

        // VerifiedAtUtc goes through ParseDateTime, so an unparseable value is sent as null.
        var request = new AgentPassphraseVerifyReportRequest(
            backupJobId,
            snapshot.Hostname,
            snapshot.AgentVersion,
            result.JobName,
            result.Status,
            result.Message,
            ParseDateTime(result.VerifiedAtUtc));

        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/devices/{deviceId}/passphrase-verify", request, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.BadRequest)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            logger.LogWarning("Passphrase verify upload rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return;
        }

        response.EnsureSuccessStatusCode();
        logger.LogInformation("Uploaded passphrase verify report for {Hostname} job {BackupJobId}.", snapshot.Hostname, backupJobId);
    }

    private async Task<Guid?> RegisterAsync(string serverUrl, AgentSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Sets the shared hardwareId field as a side effect, so HardwareId reflects the latest
        // registration attempt even when that attempt is rejected.
        hardwareId = ResolveHardwareId(snapshot.Hostname);
        var localIpAddress = ResolveLocalIpAddress();
        // Both leading ids are sent as Guid.Empty. The device id used afterwards comes only from
        // the server's response.
        var request = new DeviceRegistrationRequest(Guid.Empty, Guid.Empty, snapshot.CompanyName, hardwareId, snapshot.Hostname, snapshot.OperatingSystem, snapshot.AgentVersion, snapshot.DuplicatiVersion, localIpAddress);
        using var response = await httpClient.PostAsJsonAsync($"{serverUrl.TrimEnd('/')}/api/devices/register", request, cancellationToken);
        // A 409 or 404 yields null instead of throwing, so callers skip their upload quietly;
        // other error statuses throw.
        if (response.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.NotFound)
        {
            var message = await ReadResponseMessageAsync(response, cancellationToken);
            logger.LogWarning("Device registration rejected for {Hostname}: {Message}", snapshot.Hostname, message);
            return null;
        }
        response.EnsureSuccessStatusCode();

        // A JSON body of null deserializes to null and is raised as an error, since the callers
        // cannot continue without a device id.
        var registration = await response.Content.ReadFromJsonAsync<DeviceRegistrationResult>(cancellationToken: cancellationToken);
        if (registration is null)
        {
            throw new InvalidOperationException("Management server returned an empty registration response.");
        }

        logger.LogInformation("Agent registered as {DeviceId} for {Hostname}.", registration.DeviceId, snapshot.Hostname);
        return registration.DeviceId;
    }

    private static async Task<string> ReadResponseMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Builds the text for rejection logs and link-state messages. An empty or whitespace body
        // becomes a generic text with the numeric status, for example "Management server returned
        // HTTP 409.".
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            return $"Management server returned HTTP {(int)response.StatusCode}.";
        }

        // Bodies over 240 characters are cut. A 300-character body becomes its first 240
        // characters plus "...", 243 in total.
        return content.Length <= 240 ? content : content[..240] + "...";
    }

    private static string ResolveHardwareId(string hostname)
    {
        // On Windows the MachineGuid value under the local machine Cryptography key is used when
        // present. A missing or blank value, or any exception while reading it, falls back to the
        // hostname, which is also the only source on other platforms.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var cryptography = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = cryptography?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    return machineGuid;
                }
            }
            catch
            {
                // Fall back to the hostname if the machine GUID is unavailable.
            }
        }

        return hostname;
    }

    private static string ResolveLocalIpAddress()
    {
        try
        {
            // Picks the first IPv4 address, in interface enumeration order, on an adapter that is
            // up and whose text does not start with "127.". If there is none, or enumeration
            // throws, an empty string is sent instead.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(address => address.Address.ToString())
                .FirstOrDefault(address => !address.StartsWith("127.", StringComparison.OrdinalIgnoreCase))
                ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static DateTime? ParseDateTime(string? value)
    {
        // Returns null for null, empty or unparseable input. A value with an explicit offset such
        // as +02:00 is shifted back two hours to UTC, and a value without an offset is read in the
        // machine's local time zone before conversion.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToUniversalTime().UtcDateTime : null;
    }
}
