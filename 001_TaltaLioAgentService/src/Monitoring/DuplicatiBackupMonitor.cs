/*
 * Declares three immutable positional records that carry data only: restore-browse entries,
 * passphrase-verification reports and a Duplicati diagnostics snapshot, each with value equality.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using System.Security.Authentication;

namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record AgentRestoreBrowseFile(string Path, long SizeBytes, bool IsFolder);
/// <summary>
/// Message and VerifiedAtUtc are nullable, so a report can omit both.
/// </summary>
internal sealed record AgentPassphraseVerifyReportRequest(Guid BackupJobId, string Hostname, string AgentVersion, string JobName, string Status, string? Message, DateTime? VerifiedAtUtc);
/// <summary>
/// Paths, the host URL and newest-database details are nullable, while the login and health text
/// fields are non-nullable.
/// </summary>
internal sealed record AgentDuplicatiDiagnostics(
    string? HostUrl,
    string? ConfiguredServerDataFolder,
    string? ConfiguredServerDatabasePath,
    string? ActiveServerDatabasePath,
    bool IsUsingDiscoveredServerDatabase,
    bool ActiveServerDatabaseExists,
    int BackupDatabaseCount,
    string? NewestBackupDatabasePath,
    string? NewestBackupDatabaseLastWriteUtc,
    bool HasSavedPassword,
    string LoginStatus,
    string LoginMessage,
    bool ServerUtilHealthy,
    string ServerUtilHealthDetail);
