/*
 * Immutable record of one backup job's diagnostic values, with timestamps kept as plain strings
 * rather than date types.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentDiagnosticBackup(
    string Id,
    string Name,
    string Source,
    string Target,
    string Schedule,
    string LastSuccessfulBackupUtc,
    string NextScheduledRunUtc,
    int Versions,
    long DestinationBytes,
    string LastResult,
    string LastErrorMessage);
