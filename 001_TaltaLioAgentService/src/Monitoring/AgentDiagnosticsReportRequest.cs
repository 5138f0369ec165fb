/*
 * Bundles one host's agent and Duplicati status, optional backup times held as strings, backup
 * diagnostics and log lines.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentDiagnosticsReportRequest(
    string Hostname,
    string AgentVersion,
    string AgentStatus,
    string DuplicatiStatus,
    string? LastBackupUtc,
    string? NextBackupUtc,
    AgentDuplicatiDiagnostics Duplicati,
    IReadOnlyList<AgentDiagnosticBackup> Backups,
    IReadOnlyList<string> Logs);
