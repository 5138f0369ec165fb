/*
 * Immutable records carry a running backup's progress, a notification, and a diagnostic snapshot
 * of the server database, login and health state; as records, they compare by value.
 */
namespace TaltaLio.Agent.Service.Duplicati;

/// <summary>
/// BackupId is the only nullable field here; percentages and speed use decimal, and byte counts use
/// long.
/// </summary>
public sealed record DuplicatiRunningBackup(
    string Id,
    string? BackupId,
    string Name,
    string Phase,
    decimal ProgressPercent,
    string CurrentFile,
    long UploadedBytes,
    decimal TransferSpeedMbps,
    int RemainingSeconds);

public sealed record DuplicatiNotification(
    string Id,
    string Type,
    string Title,
    string Message,
    string BackupId,
    string Action,
    string TimestampUtc);

/// <summary>
/// Like TimestampUtc in the notification, the last-write time is held as a string rather than a
/// DateTime.
/// </summary>
public sealed record DuplicatiDiagnostics(
    string HostUrl,
    string ConfiguredServerDataFolder,
    string ConfiguredServerDatabasePath,
    string ActiveServerDatabasePath,
    bool IsUsingDiscoveredServerDatabase,
    bool ActiveServerDatabaseExists,
    int BackupDatabaseCount,
    string NewestBackupDatabasePath,
    string NewestBackupDatabaseLastWriteUtc,
    bool HasSavedPassword,
    string LoginStatus,
    string LoginMessage,
    bool ServerUtilHealthy,
    string ServerUtilHealthDetail);
