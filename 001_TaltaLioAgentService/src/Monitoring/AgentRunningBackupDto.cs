/*
 * Snapshot of a running backup's phase, progress percent, current file, uploaded bytes, speed and
 * remaining seconds.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentRunningBackupDto(
    string Id,
    string BackupId,
    string Name,
    string Phase,
    decimal ProgressPercent,
    string CurrentFile,
    long UploadedBytes,
    decimal TransferSpeedMbps,
    int RemainingSeconds);
