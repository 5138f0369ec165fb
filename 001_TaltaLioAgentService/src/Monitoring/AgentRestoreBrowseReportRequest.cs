/*
 * Holds one backup job's restore-browse result: identity fields, a status and message, and the
 * versions and files found.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentRestoreBrowseReportRequest(
    Guid BackupJobId,
    string Hostname,
    string? AgentVersion,
    string? JobName,
    string? LocalBackupId,
    string? BackupDatabasePath,
    string Status,
    string Message,
    IReadOnlyList<AgentRestoreBrowseVersion> Versions,
    IReadOnlyList<AgentRestoreBrowseFile> Files);

/// <summary>
/// Each version pairs a numeric id with a string timestamp and a file count.
/// </summary>
internal sealed record AgentRestoreBrowseVersion(
    long VersionId,
    string TimestampUtc,
    int FileCount);
