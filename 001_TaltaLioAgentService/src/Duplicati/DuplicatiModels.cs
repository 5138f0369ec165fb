/*
 * Builds the settings this agent uses to reach a local Duplicati server, and declares the records
 * that carry per-backup statistics and status out to callers. FromConfigurationAsync reads each
 * configuration key, falls back to a default when one is missing, and gets the password
 * asynchronously from the secret store. The server data folder is picked by probing a fixed,
 * ordered list of candidate folders for Duplicati-server.sqlite. The first folder that holds that
 * file wins. The remaining records are plain data holders with no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TaltaLio.Agent.Service.LocalApi;

namespace TaltaLio.Agent.Service.Duplicati;

internal sealed record DuplicatiOptions(
    string HostUrl,
    string InstallPath,
    string ServerUtilPath,
    string ServerDataFolder,
    string Password)
{
    /// <summary>
    /// Returns a copy made with a record `with` expression, changing only HostUrl and leaving this
    /// instance untouched.
    /// </summary>
    public DuplicatiOptions WithHostUrl(string hostUrl)
    {
        return this with { HostUrl = hostUrl };
    }

    public static async Task<DuplicatiOptions> FromConfigurationAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ISecretStore secretStore,
        CancellationToken cancellationToken)
    {
        var installPath = configuration["Duplicati:InstallPath"] ?? "C:\\Program Files\\Duplicati 2";
        var serverDataFolder = ResolveServerDataFolder(configuration["Duplicati:ServerDataFolder"]);
        var hostUrl = configuration["Duplicati:HostUrl"] ?? "http://127.0.0.1:8200/";
        // The default utility path is built from installPath, so setting only InstallPath also
        // moves where the utility is looked for.
        var serverUtilPath = configuration["Duplicati:ServerUtilPath"] ?? Path.Combine(installPath, "Duplicati.CommandLine.ServerUtil.exe");
        // Only the password comes from the secret store, and it is the single asynchronous step;
        // cancellation is passed straight through to it.
        var password = await secretStore.GetDuplicatiPasswordAsync(cancellationToken);

        return new DuplicatiOptions(hostUrl, installPath, serverUtilPath, serverDataFolder, password);
    }

    /// <summary>
    /// Picks the first candidate that holds a server database. If none does, it falls back to the
    /// configured path when it is non-blank, else to the local app data default. Example:
    /// configured "D:\dup" has no database but %LOCALAPPDATA%\Duplicati does, so the latter is
    /// returned.
    /// </summary>
    private static string ResolveServerDataFolder(string? configuredPath)
    {
        var defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Duplicati");

        // Candidates are yielded lazily and FirstOrDefault stops at the first match, so the
        // per-user folder scan only runs when the earlier candidates all fail.
        return BuildServerDataFolderCandidates(configuredPath, defaultPath)
            .FirstOrDefault(HasServerDatabase) ?? (string.IsNullOrWhiteSpace(configuredPath) ? defaultPath : configuredPath);
    }

    /// <summary>
    /// Order is the configured path, then local, roaming and common app data, then every sibling
    /// user profile's local and roaming folders.
    /// </summary>
    private static IEnumerable<string> BuildServerDataFolderCandidates(string? configuredPath, string defaultPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            yield return configuredPath;
        }

        yield return defaultPath;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Duplicati");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Duplicati");

        // The users root is the parent of the current profile, so C:\Users\svc gives C:\Users. An
        // empty profile or a profile with no parent falls back to C:\Users.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var usersRoot = string.IsNullOrWhiteSpace(userProfile)
            ? "C:\\Users"
            : Directory.GetParent(userProfile)?.FullName ?? "C:\\Users";

        foreach (var folder in EnumerateUserDuplicatiFolders(usersRoot))
        {
            yield return folder;
        }
    }

    /// <summary>
    /// Yields nothing when the root is missing or cannot be listed because of IO or access errors.
    /// </summary>
    private static IEnumerable<string> EnumerateUserDuplicatiFolders(string usersRoot)
    {
        if (!Directory.Exists(usersRoot))
        {
            yield break;
        }

        IEnumerable<string> userFolders;
        try
        {
            // ToArray forces the listing inside the try, because C# forbids yield return inside a
            // try block that has a catch clause.
            userFolders = Directory.EnumerateDirectories(usersRoot).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var userFolder in userFolders)
        {
            // These paths are not checked here; HasServerDatabase decides whether each one counts.
            yield return Path.Combine(userFolder, "AppData", "Local", "Duplicati");
            yield return Path.Combine(userFolder, "AppData", "Roaming", "Duplicati");
        }
    }

    private static bool HasServerDatabase(string folder)
    {
        // File.Exists returns false instead of throwing on inaccessible paths, so an unreadable
        // candidate is simply skipped.
        return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "Duplicati-server.sqlite"));
    }
}

internal sealed record BackupDatabaseStats(
    int Versions,
    long LastBackupUnix,
    long DestinationBytes,
    string Duration,
    string LastResult,
    string LastErrorMessage,
    long LastRunStartedUnix,
    long LastRunCompletedUnix,
    long LastUploadedBytes,
    long LastDownloadedBytes,
    int LastFilesUploaded,
    int LastFilesDownloaded,
    string LastLogSummary)
{
    /// <summary>
    /// One shared placeholder with zero counts, sizes and timestamps, "-" as duration and "Unknown"
    /// as result.
    /// </summary>
    public static BackupDatabaseStats Empty { get; } = new(0, 0, 0, "-", "Unknown", string.Empty, 0, 0, 0, 0, 0, 0, string.Empty);
}

/// <summary>
/// Estado global de instalación y disponibilidad de Duplicati.
/// </summary>
public sealed record DuplicatiStatus(
    string Version,
    bool IsRunning,
    string HostUrl,
    string InstallPath,
    string Detail,
    bool HasSavedPassword,
    bool CanAuthenticate,
    string LoginStatus,
    string LoginMessage);

/// <summary>
/// Resumen por backup definido en Duplicati.
/// </summary>
public sealed record DuplicatiBackupSummary(
    string Id,
    string Name,
    string Source,
    string Target,
    string Schedule,
    string LastSuccessfulBackupUtc,
    string NextScheduledRunUtc,
    string Duration,
    int Versions,
    long DestinationBytes,
    string Compression,
    string Encryption,
    string LastResult,
    string LastErrorMessage,
    string LastRunStartedUtc,
    string LastRunCompletedUtc,
    long LastUploadedBytes,
    long LastDownloadedBytes,
    int LastFilesUploaded,
    int LastFilesDownloaded,
    string LastLogSummary);

/// <summary>
/// Estado opaco del secreto almacenado por el agente.
/// </summary>
public sealed record DuplicatiSecretStatus(
    bool HasPassword);
