namespace TaltaLio.Agent.Service.Duplicati;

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
