/*
 * Immutable records that group backup job details and running-backup entries under one device
 * identifier; being records, they compare by value rather than by reference.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentBackupJobSyncRequest(
    Guid DeviceId,
    IReadOnlyList<AgentBackupJobDto> Jobs);

/// <summary>
/// The nullable timestamps, error message and log summary can be null, while the other text fields
/// and counts are non-nullable.
/// </summary>
internal sealed record AgentBackupJobDto(
    string Id,
    string Name,
    string Source,
    string Target,
    string Schedule,
    DateTime? LastSuccessfulBackupUtc,
    DateTime? NextScheduledRunUtc,
    int Versions,
    long DestinationBytes,
    string Compression,
    string Encryption,
    string LastResult,
    string? LastErrorMessage,
    DateTime? LastRunStartedAtUtc,
    DateTime? LastRunCompletedAtUtc,
    long LastUploadedBytes,
    long LastDownloadedBytes,
    int LastFilesUploaded,
    int LastFilesDownloaded,
    string? LastLogSummary);

/// <summary>
/// Same shape as the job request, a device identifier plus a read-only list.
/// </summary>
internal sealed record AgentRunningBackupSyncRequest(
    Guid DeviceId,
    IReadOnlyList<AgentRunningBackupDto> Running);
