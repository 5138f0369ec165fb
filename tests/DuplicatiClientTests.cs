/*
 * Tests DuplicatiClient against an in-process Duplicati web server and the SQLite files that
 * DuplicatiData writes. Job details, statistics, notifications, restore browsing and passphrase
 * checks come from those database files. Login status and running backups come from the web
 * server. The Client helper builds a client whose password, host URL and data folder can each be
 * swapped, so a single fixture covers the saved-password, unreachable and empty-folder cases.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using TaltaLio.Agent.Service.Duplicati;

namespace TaltaLio.Tests;

/// <summary>
/// xUnit makes a new instance for each test and calls InitializeAsync and DisposeAsync around it,
/// so each test gets its own data folder and server.
/// </summary>
public sealed class DuplicatiClientTests : IAsyncLifetime
{
    private const string Password = "engine-pass";
    private readonly DuplicatiData data = new();
    private WebApplication? duplicati;
    private string hostUrl = string.Empty;

    public async Task InitializeAsync()
    {
        (duplicati, hostUrl) = await StubServer.StartAsync(DuplicatiServerApp.Build, "--Duplicati:Password=" + Password);
    }

    public async Task DisposeAsync()
    {
        await duplicati!.DisposeAsync();
        data.Dispose();
    }

    [Fact]
    public async Task ListBackupsReadsTheServerAndBackupDatabases()
    {
        var backups = await Client().ListBackupsAsync();

        Assert.Equal(["Documents", "Photos"], backups.Select(backup => backup.Name));
        var documents = backups[0];
        // The stored target URL carries a query string, and the expected Target has none, so
        // ListBackupsAsync drops it. Source joins the job's two Source rows with "; ".
        Assert.Equal(("1", "/home/user/Documents/; /home/user/Desktop/", "file:///mnt/backups/docs", "1D"), (documents.Id, documents.Source, documents.Target, documents.Schedule));
        // There are 2 versions because the database holds two Fileset rows, and DestinationBytes
        // is 12000 = 5000 + 7000, the sum of the two RemoteVolume sizes. The last success and the
        // next run come from the newest fileset and the Schedule row.
        Assert.Equal(("2026-12-12T10:00:00Z", "2026-12-14T02:00:00Z", 2, 12000L), (documents.LastSuccessfulBackupUtc, documents.NextScheduledRunUtc, documents.Versions, documents.DestinationBytes));
        // These values come from the newer Result row in LogData. The older row says "Error" and
        // is ignored, so LastResult is "Warning".
        Assert.Equal(("zip", "aes", "Warning", "00:05:00", ""), (documents.Compression, documents.Encryption, documents.LastResult, documents.Duration, documents.LastErrorMessage));
        Assert.Equal(("2026-12-12T10:00:00Z", "2026-12-12T10:05:00Z"), (documents.LastRunStartedUtc, documents.LastRunCompletedUtc));
        Assert.Equal((4096L, 512L, 3, 1), (documents.LastUploadedBytes, documents.LastDownloadedBytes, documents.LastFilesUploaded, documents.LastFilesDownloaded));
        // The summary counts the arrays in the newest result: two Messages, one Warnings entry,
        // and an empty Errors.
        Assert.Equal("2 messages, 1 warnings, 0 errors", documents.LastLogSummary);

        // Photos' database is missing, so its statistics are the empty ones.
        var photos = backups[1];
        // Photos has no Schedule row, and its "no-encryption" option makes Encryption read "none".
        Assert.Equal(("ftp://nas/photos", "", "", "none"), (photos.Target, photos.Schedule, photos.NextScheduledRunUtc, photos.Encryption));
        Assert.Equal((0, 0L, "", "-", "Unknown", ""), (photos.Versions, photos.DestinationBytes, photos.LastSuccessfulBackupUtc, photos.Duration, photos.LastResult, photos.LastRunStartedUtc));
    }

    [Fact]
    public async Task NotificationsComeNewestFirst()
    {
        var notifications = await Client().GetNotificationsAsync();

        // Notification 2 is an hour newer than notification 1, so it comes first.
        Assert.Equal(["2", "1"], notifications.Select(notification => notification.Id));
        Assert.Equal(
            new DuplicatiNotification("1", "Warning", "Files skipped", "2 files were locked", "1", "backup:show-log", "2026-12-12T10:00:00Z"),
            notifications[1]);
    }

    [Theory]
    [InlineData(Password, true, "authenticated", DuplicatiServerApp.ServerVersion)]
    [InlineData("wrong", true, "rejected", "unknown")]
    [InlineData(null, true, "no-password", "unknown")]
    [InlineData(Password, false, "unreachable", "unknown")]
    public async Task StatusFollowsTheSavedPassword(string? password, bool reachable, string loginStatus, string version)
    {
        // The unreachable case points at port 9, where the test expects no Duplicati server to
        // answer.
        var status = await Client(password, reachable ? hostUrl : "http://127.0.0.1:9/").GetStatusAsync();

        // CanAuthenticate is true only when the login actually succeeded, HasSavedPassword only
        // reflects whether a password is stored, and the version is known only after a login.
        Assert.Equal((reachable, loginStatus, loginStatus == "authenticated", password is not null, version), (status.IsRunning, status.LoginStatus, status.CanAuthenticate, status.HasSavedPassword, status.Version));
        Assert.False(string.IsNullOrWhiteSpace(status.LoginMessage));
    }

    [Fact]
    public async Task RunningBackupsShowAStartedRun()
    {
        var client = Client();
        Assert.Empty(await client.GetRunningBackupsAsync());

        using var http = new HttpClient { BaseAddress = new Uri(hostUrl) };
        // The test logs in directly with the server's password and uses the bearer token to start
        // backup 1, the same way any other caller would.
        using var login = await http.PostAsJsonAsync("api/v1/auth/login", new Dictionary<string, string> { ["Password"] = Password });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("AccessToken").GetString();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        (await http.PostAsync("api/v1/backup/1/start", null)).EnsureSuccessStatusCode();
        // The short delay lets the started run make some progress before it is read.
        await Task.Delay(300);

        var run = Assert.Single(await client.GetRunningBackupsAsync());
        Assert.Equal(("1", "1", "Documents", "Backup_ProcessingFiles", 80m), (run.Id, run.BackupId, run.Name, run.Phase, run.TransferSpeedMbps));
        // The ranges leave room for timing, since progress and the remaining seconds depend on how
        // long the run has been going.
        Assert.InRange(run.ProgressPercent, 0.1m, 10m);
        Assert.InRange(run.UploadedBytes, 1L, 100_000_000L);
        Assert.InRange(run.RemainingSeconds, 50, 60);
        Assert.StartsWith("file", run.CurrentFile);
        // Without a saved password the client cannot log in, and it returns an empty list instead
        // of throwing.
        Assert.Empty(await Client(password: null).GetRunningBackupsAsync());
    }

    [Fact]
    public async Task DiagnosticsDescribeTheDataFolderLoginAndServerUtil()
    {
        var diagnostics = await Client().GetDiagnosticsAsync();

        var database = Path.Combine(data.Folder, "Duplicati-server.sqlite");
        // The configured folder holds Duplicati-server.sqlite, so the configured and active paths
        // match and no discovered database is used.
        Assert.Equal((data.Folder, database, database, false, true), (diagnostics.ConfiguredServerDataFolder, diagnostics.ConfiguredServerDatabasePath, diagnostics.ActiveServerDatabasePath, diagnostics.IsUsingDiscoveredServerDatabase, diagnostics.ActiveServerDatabaseExists));
        Assert.Equal((1, data.BackupDatabasePath), (diagnostics.BackupDatabaseCount, diagnostics.NewestBackupDatabasePath));
        Assert.NotEmpty(diagnostics.NewestBackupDatabaseLastWriteUtc);
        // The ServerUtil path points at a file that does not exist, so the health check fails with
        // a "not found" detail.
        Assert.Equal((true, "authenticated", false), (diagnostics.HasSavedPassword, diagnostics.LoginStatus, diagnostics.ServerUtilHealthy));
        Assert.Contains("not found", diagnostics.ServerUtilHealthDetail);

        // A configured folder without a database is still the one used, and nothing is in it.
        var empty = await Client(folder: Path.Combine(data.Folder, "empty")).GetDiagnosticsAsync();
        Assert.Equal((false, false, 0, ""), (empty.IsUsingDiscoveredServerDatabase, empty.ActiveServerDatabaseExists, empty.BackupDatabaseCount, empty.NewestBackupDatabasePath));
    }

    [Fact]
    public async Task BrowseRestoreFilesListsVersionsAndTheNewestFiles()
    {
        var client = Client();
        // The results come only from the Documents backup database. Version 0 is the newest
        // fileset, with three entries, and version 1 the older one, with two.
        var result = await client.BrowseRestoreFilesAsync("1", "Documents");

        Assert.Equal(("ok", data.BackupDatabasePath), (result.Status, result.BackupDatabasePath));
        Assert.Equal(
            [new DuplicatiRestoreBrowseVersion(0, "2026-12-12T10:00:00Z", 3), new DuplicatiRestoreBrowseVersion(1, "2026-12-11T10:00:00Z", 2)],
            result.Versions);
        // The folder entry has size 0 and IsDirectory true because its BlocksetID matches no
        // Blockset row.
        Assert.Equal(
            [
                new DuplicatiRestoreBrowseFile("/home/user/Documents/", 0, true),
                new DuplicatiRestoreBrowseFile("/home/user/Documents/a.txt", 1200, false),
                new DuplicatiRestoreBrowseFile("/home/user/Documents/b.txt", 3400, false)
            ],
            result.Files);

        // An empty local ID is resolved by the job name "Documents" to "1", and maxFiles cuts the
        // three files down to two.
        var capped = await client.BrowseRestoreFilesAsync("", "Documents", maxFiles: 2);
        Assert.Equal(("1", 2), (capped.LocalBackupId, capped.Files.Count));
        Assert.Equal("not-found", (await client.BrowseRestoreFilesAsync("99", "Nothing")).Status);
        // Backup 2 exists, but its database file is missing, so the result is still "not-found".
        Assert.Equal("not-found", (await client.BrowseRestoreFilesAsync("2", "Photos")).Status);
    }

    [Fact]
    public async Task VerifyPassphraseComparesWithTheBackupsPassphrase()
    {
        var client = Client();

        var verified = await client.VerifyPassphraseAsync("1", "Documents", DuplicatiData.Passphrase);
        Assert.Equal(("1", "Documents", "verified"), (verified.LocalBackupId, verified.JobName, verified.Status));
        Assert.NotEmpty(verified.VerifiedAtUtc);
        Assert.Equal("mismatch", (await client.VerifyPassphraseAsync("1", "Documents", "wrong horse")).Status);
        // Photos carries the "no-encryption" option, so no passphrase is compared.
        Assert.Equal("not-encrypted", (await client.VerifyPassphraseAsync("2", "Photos", "x")).Status);
        Assert.Equal("not-found", (await client.VerifyPassphraseAsync("99", "Nothing", "x")).Status);
    }

    /// <summary>
    /// Passing null for url or folder keeps the fixture's values, while passing null for password
    /// means no password is saved.
    /// </summary>
    private DuplicatiClient Client(string? password = Password, string? url = null, string? folder = null)
    {
        var configuration = TestConfig.Create(
            ("Duplicati:ServerDataFolder", folder ?? data.Folder),
            ("Duplicati:HostUrl", url ?? hostUrl),
            ("Duplicati:ServerUtilPath", Path.Combine(data.Folder, "missing-serverutil.exe")),
            ("Duplicati:InstallPath", data.Folder));
        return new DuplicatiClient(configuration, new MemorySecretStore(password), NullLogger<DuplicatiClient>.Instance);
    }
}
