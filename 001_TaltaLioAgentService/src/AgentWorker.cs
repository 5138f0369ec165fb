using System.Runtime.InteropServices;
using TaltaLio.Agent.Service.Duplicati;
using TaltaLio.Agent.Service.Monitoring;

namespace TaltaLio.Agent.Service;

/// <summary>
/// Each cycle fills the snapshot that /status serves and syncs it to the management server, then
/// waits for the interval or a sync request, whichever comes first.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    private readonly AgentState state;
    private readonly AgentLinkState linkState;
    private readonly LocalCache localCache;
    private readonly IDuplicatiClient duplicatiClient;
    private readonly ServerConnectionMonitor serverConnectionMonitor;
    private readonly ServerAgentSyncClient syncClient;
    private readonly AgentWorkerSignal signal;
    private readonly IConfiguration configuration;
    private readonly ILogger<AgentWorker> logger;

    public AgentWorker(
        AgentState state,
        AgentLinkState linkState,
        LocalCache localCache,
        IDuplicatiClient duplicatiClient,
        ServerConnectionMonitor serverConnectionMonitor,
        ServerAgentSyncClient syncClient,
        AgentWorkerSignal signal,
        IConfiguration configuration,
        ILogger<AgentWorker> logger)
    {
        this.state = state;
        this.linkState = linkState;
        this.localCache = localCache;
        this.duplicatiClient = duplicatiClient;
        this.serverConnectionMonitor = serverConnectionMonitor;
        this.syncClient = syncClient;
        this.signal = signal;
        this.configuration = configuration;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 360 seconds is the value the installer writes.
        var interval = TimeSpan.FromSeconds(configuration.GetValue("Monitoring:SnapshotIntervalSeconds", 360));
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunCycleAsync(stoppingToken);
            await signal.WaitAsync(interval, stoppingToken);
        }
    }

    private async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        // The previous snapshot supplies fallbacks, so a failed step keeps the last known company
        // name and server connection instead of blanking them.
        var previous = state.Snapshot;
        var companyName = await TryAsync("read the company name", () => localCache.GetCompanyNameAsync(cancellationToken), previous.CompanyName, cancellationToken);
        // Null means Duplicati could not be checked: Status becomes offline, and its details keep
        // their previous values.
        var duplicati = await TryAsync<DuplicatiStatus?>("check Duplicati", async () => await duplicatiClient.EnsureStartedAsync(cancellationToken), null, cancellationToken);
        var backups = await TryAsync("list the Duplicati backups", () => duplicatiClient.ListBackupsAsync(cancellationToken), [], cancellationToken);
        var running = await TryAsync("read the running backups", () => duplicatiClient.GetRunningBackupsAsync(cancellationToken), [], cancellationToken);
        var serverConnection = await TryAsync("check the server connection", () => serverConnectionMonitor.CheckAsync(cancellationToken), previous.ServerConnection, cancellationToken);
        // Unlike the steps above, a failure here reports zero use, not the last values.
        var (cpuPercent, ramPercent) = await TryAsync("read CPU and memory use", () => ReadCpuAndMemoryAsync(cancellationToken), (0m, 0m), cancellationToken);
        var disks = await TryAsync("read the disks", () => Task.FromResult(ReadDisks()), [], cancellationToken);
        var totalDiskBytes = disks.Sum(disk => disk.TotalBytes);

        // Built on the snapshot as re-read after the awaits, so fields this cycle does not set are
        // kept. With no dated backup, LastBackupUtc and NextBackupUtc are empty strings.
        // DiskPercent is weighted by size: 100 GB used of 400 GB plus 300 GB of 600 GB gives 40.0,
        // not 37.5.
        state.Update(state.Snapshot with
        {
            Status = duplicati?.IsRunning == true ? "online" : "offline",
            CompanyName = companyName,
            DuplicatiVersion = duplicati?.Version ?? previous.DuplicatiVersion,
            DuplicatiHostUrl = duplicati?.HostUrl ?? previous.DuplicatiHostUrl,
            DuplicatiLoginStatus = duplicati?.LoginStatus ?? previous.DuplicatiLoginStatus,
            DuplicatiLoginMessage = duplicati?.LoginMessage ?? previous.DuplicatiLoginMessage,
            DuplicatiHasSavedPassword = duplicati?.HasSavedPassword ?? previous.DuplicatiHasSavedPassword,
            LastHeartbeatUtc = DateTime.UtcNow,
            // The client writes every time in one ISO-8601 UTC form, so ordinal order is time order.
            LastBackupUtc = backups.Select(backup => backup.LastSuccessfulBackupUtc).Where(value => value.Length > 0).DefaultIfEmpty(string.Empty).Max(StringComparer.Ordinal)!,
            NextBackupUtc = backups.Select(backup => backup.NextScheduledRunUtc).Where(value => value.Length > 0).DefaultIfEmpty(string.Empty).Min(StringComparer.Ordinal)!,
            CpuPercent = cpuPercent,
            RamPercent = ramPercent,
            DiskPercent = totalDiskBytes == 0 ? 0 : Math.Round(100m * disks.Sum(disk => disk.UsedBytes) / totalDiskBytes, 1),
            Disks = disks,
            ServerConnection = serverConnection,
            LinkStatus = linkState.Status
        });

        // Captured once, so all three syncs send the same snapshot.
        var snapshot = state.Snapshot;
        // Each sync is tried on its own, so a failed device sync does not stop the job syncs.
        await TryAsync("sync the device", () => syncClient.SyncAsync(snapshot, cancellationToken), cancellationToken);
        await TryAsync("sync the backup jobs", () => syncClient.SyncBackupJobsAsync(snapshot, backups, cancellationToken), cancellationToken);
        await TryAsync("sync the running backups", () => syncClient.SyncRunningBackupsAsync(snapshot, running, cancellationToken), cancellationToken);
        // Re-read so the snapshot shows the link status as it stands after the syncs.
        state.Update(state.Snapshot with { LinkStatus = linkState.Status });
    }

    /// <summary>
    /// A failed step is logged and the cycle goes on with the fallback, so the loop never dies.
    /// </summary>
    private async Task<T> TryAsync<T>(string step, Func<Task<T>> action, T fallback, CancellationToken cancellationToken)
    {
        try
        {
            return await action();
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Could not {Step}.", step);
            return fallback;
        }
    }

    /// <summary>
    /// The success flag is discarded. Failures are only logged.
    /// </summary>
    private Task TryAsync(string step, Func<Task> action, CancellationToken cancellationToken)
    {
        return TryAsync(step, async () =>
        {
            await action();
            return true;
        }, false, cancellationToken);
    }

    private static async Task<(decimal CpuPercent, decimal RamPercent)> ReadCpuAndMemoryAsync(CancellationToken cancellationToken)
    {
        // Off Windows, or if the first reading fails, both values are zero.
        if (!OperatingSystem.IsWindows() ||
            !GetSystemTimes(out var idleBefore, out var kernelBefore, out var userBefore))
        {
            return (0, 0);
        }

        // CPU use is the busy share of one second; kernel time includes idle time.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        GetSystemTimes(out var idleAfter, out var kernelAfter, out var userAfter);
        // Times are in 100 ns units. Over one second on 4 cores, total is about 40,000,000; with
        // 30,000,000 idle, CPU is 25.0.
        var total = (kernelAfter - kernelBefore) + (userAfter - userBefore);
        var cpuPercent = total <= 0 ? 0 : Math.Round(100m * (total - (idleAfter - idleBefore)) / total, 1);

        // GlobalMemoryStatusEx needs dwLength set to the struct size before the call.
        var memory = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // 16 GiB total with 4 GiB available gives 75.0.
        var ramPercent = GlobalMemoryStatusEx(ref memory) && memory.ullTotalPhys > 0
            ? Math.Round(100m * (memory.ullTotalPhys - memory.ullAvailPhys) / memory.ullTotalPhys, 1)
            : 0;
        return (cpuPercent, ramPercent);
    }

    private static IReadOnlyList<DiskPartitionStatus> ReadDisks()
    {
        // Only fixed drives that are ready. Reading sizes of a drive that is not ready throws.
        return DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(drive =>
            {
                // TotalFreeSpace ignores per-user quotas, so used bytes are for the whole volume.
                var usedBytes = drive.TotalSize - drive.TotalFreeSpace;
                return new DiskPartitionStatus(
                    drive.Name,
                    drive.VolumeLabel,
                    drive.DriveFormat,
                    drive.DriveType.ToString(),
                    drive.TotalSize,
                    drive.TotalFreeSpace,
                    usedBytes,
                    drive.TotalSize == 0 ? 0 : Math.Round(100m * usedBytes / drive.TotalSize, 1));
            })
            .ToArray();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX, since dwLength is taken from
    /// this struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
