/*
 * Shared test helpers. StubServer starts in-process web apps on free ports and polls conditions.
 * TestConfig builds in-memory configuration, and MemorySecretStore keeps the Duplicati password in
 * memory. DuplicatiData writes a temp Duplicati data folder: a server database and one backup
 * database with known rows, which the Duplicati and agent tests assert against. Its constants and
 * the IDs in its rows are the values those tests expect.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using TaltaLio.Agent.Service.LocalApi;

namespace TaltaLio.Tests;

/// <summary>
/// Starts a stand-in in-process on 127.0.0.1 with a free port.
/// </summary>
public static class StubServer
{
    public static async Task<(WebApplication App, string Url)> StartAsync(Func<string[], WebApplication> build, params string[] settings)
    {
        // Port 0 lets the OS pick a free port, and the settings come last, so callers can override
        // any of the defaults before them.
        var app = build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        // Urls shows the bound port only after StartAsync. The trailing slash is normalised so
        // callers can append paths such as "api/devices".
        return (app, app.Urls.First().TrimEnd('/') + "/");
    }

    /// <summary>
    /// What the management server stand-in holds: one object per device.
    /// </summary>
    public static async Task<JsonArray> GetDevicesAsync(string url)
    {
        using var client = new HttpClient();
        // Each call returns a fresh copy of the server's device list, so polling always sees the
        // latest reports.
        return (await client.GetFromJsonAsync<JsonArray>(url + "api/devices"))!;
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is tried once right away and then up to 100 more times at 100 ms
        // intervals, roughly ten seconds, before the test fails.
        var met = await condition();
        for (var attempt = 0; attempt < 100 && !met; attempt++)
        {
            await Task.Delay(100);
            met = await condition();
        }

        Assert.True(met);
    }
}

public static class TestConfig
{
    /// <summary>
    /// Each pair becomes one configuration key, and a null value gives a key with no value.
    /// </summary>
    public static IConfiguration Create(params (string Key, string? Value)[] values)
    {
        return new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(value => new KeyValuePair<string, string?>(value.Key, value.Value)))
            .Build();
    }
}

/// <summary>
/// DPAPI does not run here, so tests keep the password in memory.
/// </summary>
public sealed class MemorySecretStore(string? password = null) : ISecretStore
{
    /// <summary>
    /// The password can be changed after construction through Save and Clear, just like a real
    /// store.
    /// </summary>
    public string? Password { get; private set; } = password;

    public Task<string?> GetDuplicatiPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult(Password);

    /// <summary>
    /// A password counts as saved when it is non-null, so an empty string would still count.
    /// </summary>
    public Task<bool> HasDuplicatiPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult(Password is not null);

    public Task SaveDuplicatiPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        Password = password;
        return Task.CompletedTask;
    }

    public Task ClearDuplicatiPasswordAsync(CancellationToken cancellationToken = default)
    {
        Password = null;
        return Task.CompletedTask;
    }
}

/// <summary>
/// A temp Duplicati data folder: Duplicati-server.sqlite with two backups and two notifications,
/// and one backup database (for "Documents"; the "Photos" database is missing), with only the
/// columns the agent reads.
/// </summary>
public sealed class DuplicatiData : IDisposable
{
    public const long OlderBackupUnix = 1796983200; // 2026-12-11T10:00:00Z
    public const long LastBackupUnix = 1797069600; // 2026-12-12T10:00:00Z
    public const long NextRunUnix = 1797213600; // 2026-12-14T02:00:00Z
    public const string Passphrase = "correct horse";

    /// <summary>
    /// Each instance gets its own GUID-named folder, so parallel tests never share database files.
    /// </summary>
    public DuplicatiData()
    {
        Folder = Path.Combine(Path.GetTempPath(), "taltalio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // The backup database for Documents goes straight into the data folder, and the Backup row
        // for Documents points at it through DBPath.
        BackupDatabasePath = Path.Combine(Folder, "ABCDEFGHIJ.sqlite");
        using (var server = Open(Path.Combine(Folder, "Duplicati-server.sqlite")))
        {
            Execute(server, "CREATE TABLE Backup (ID INTEGER PRIMARY KEY, Name TEXT, TargetURL TEXT, DBPath TEXT)");
            Execute(server, "CREATE TABLE Source (BackupID INTEGER, Path TEXT)");
            Execute(server, "CREATE TABLE Schedule (ID INTEGER PRIMARY KEY, Tags TEXT, Time INTEGER, Repeat TEXT)");
            Execute(server, "CREATE TABLE Option (BackupID INTEGER, Name TEXT, Value TEXT)");
            Execute(server, "CREATE TABLE Notification (ID INTEGER PRIMARY KEY, Type TEXT, Title TEXT, Message TEXT, BackupID TEXT, Action TEXT, Timestamp INTEGER)");
            // The target URL carries a query string, which ListBackupsAsync is expected to drop.
            Execute(server, "INSERT INTO Backup VALUES ($p0, $p1, $p2, $p3)", 1, "Documents", "file:///mnt/backups/docs?auth-password=hidden", BackupDatabasePath);
            Execute(server, "INSERT INTO Backup VALUES ($p0, $p1, $p2, $p3)", 2, "Photos", "ftp://nas/photos", Path.Combine(Folder, "missing.sqlite"));
            Execute(server, "INSERT INTO Source VALUES ($p0, $p1)", 1, "/home/user/Documents/");
            Execute(server, "INSERT INTO Source VALUES ($p0, $p1)", 1, "/home/user/Desktop/");
            Execute(server, "INSERT INTO Source VALUES ($p0, $p1)", 2, "/home/user/Photos/");
            // The schedule is tied to backup 1 through its Tags value "ID=1", so Photos has no
            // schedule.
            Execute(server, "INSERT INTO Schedule (Tags, Time, Repeat) VALUES ($p0, $p1, $p2)", "ID=1", NextRunUnix, "1D");
            Execute(server, "INSERT INTO Option VALUES ($p0, $p1, $p2)", 1, "compression-module", "zip");
            Execute(server, "INSERT INTO Option VALUES ($p0, $p1, $p2)", 1, "encryption-module", "aes");
            Execute(server, "INSERT INTO Option VALUES ($p0, $p1, $p2)", 1, "passphrase", Passphrase);
            // Backup 2 has no passphrase, and this option is what makes it report as not
            // encrypted.
            Execute(server, "INSERT INTO Option VALUES ($p0, $p1, $p2)", 2, "no-encryption", "true");
            Execute(server, "INSERT INTO Notification VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)", 1, "Warning", "Files skipped", "2 files were locked", "1", "backup:show-log", LastBackupUnix);
            // Notification 2 is stamped an hour after notification 1, which decides the
            // newest-first order.
            Execute(server, "INSERT INTO Notification VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)", 2, "Error", "Backup failed", "Target unreachable", "2", "", LastBackupUnix + 3600);
        }

        using var backup = Open(BackupDatabasePath);
        Execute(backup, "CREATE TABLE Fileset (ID INTEGER PRIMARY KEY, Timestamp INTEGER)");
        Execute(backup, "CREATE TABLE FilesetEntry (FilesetID INTEGER, FileID INTEGER)");
        Execute(backup, "CREATE TABLE File (ID INTEGER PRIMARY KEY, Path TEXT, BlocksetID INTEGER)");
        Execute(backup, "CREATE TABLE Blockset (ID INTEGER PRIMARY KEY, Length INTEGER)");
        Execute(backup, "CREATE TABLE RemoteVolume (ID INTEGER PRIMARY KEY, Size INTEGER)");
        Execute(backup, "CREATE TABLE LogData (ID INTEGER PRIMARY KEY, Type TEXT, Message TEXT, Timestamp INTEGER)");
        Execute(backup, "INSERT INTO Fileset VALUES ($p0, $p1)", 1, OlderBackupUnix);
        Execute(backup, "INSERT INTO Fileset VALUES ($p0, $p1)", 2, LastBackupUnix);
        // No Blockset row has ID -100, so this entry has no length and is treated as a directory
        // of size 0.
        Execute(backup, "INSERT INTO File VALUES ($p0, $p1, $p2)", 1, "/home/user/Documents/", -100);
        Execute(backup, "INSERT INTO File VALUES ($p0, $p1, $p2)", 2, "/home/user/Documents/a.txt", 10);
        Execute(backup, "INSERT INTO File VALUES ($p0, $p1, $p2)", 3, "/home/user/Documents/b.txt", 11);
        Execute(backup, "INSERT INTO Blockset VALUES ($p0, $p1)", 10, 1200);
        Execute(backup, "INSERT INTO Blockset VALUES ($p0, $p1)", 11, 3400);
        // Fileset 1, the older one, holds files 1 and 2, and fileset 2 holds all three, which
        // gives the 2 and 3 file counts per version.
        foreach (var (filesetId, fileId) in new[] { (1, 1), (1, 2), (2, 1), (2, 2), (2, 3) })
        {
            Execute(backup, "INSERT INTO FilesetEntry VALUES ($p0, $p1)", filesetId, fileId);
        }

        // The two volume sizes add up to the 12000 destination bytes that the tests expect.
        Execute(backup, "INSERT INTO RemoteVolume (Size) VALUES ($p0)", 5000);
        Execute(backup, "INSERT INTO RemoteVolume (Size) VALUES ($p0)", 7000);
        // The older Result row must lose to the newer one below, so its "Error" never shows up as
        // the last result.
        Execute(backup, "INSERT INTO LogData (Type, Message, Timestamp) VALUES ($p0, $p1, $p2)", "Result", "{\"ParsedResult\":\"Error\"}", OlderBackupUnix);
        Execute(
            backup,
            "INSERT INTO LogData (Type, Message, Timestamp) VALUES ($p0, $p1, $p2)",
            "Result",
            """
            {"BeginTime":"2026-12-12T10:00:00Z","EndTime":"2026-12-12T10:05:00Z","Duration":"00:05:00","ParsedResult":"Warning",
             "Errors":[],"Warnings":["a.txt was locked"],"Messages":["Started","Finished"],
             "BackendStatistics":{"BytesUploaded":4096,"BytesDownloaded":512,"FilesUploaded":3,"FilesDownloaded":1}}
            """,
            LastBackupUnix);
    }

    public string Folder { get; }

    public string BackupDatabasePath { get; }

    public void Dispose()
    {
        // Code under test may have opened these files through pooled connections, and those pools
        // must be cleared before the folder can be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling is turned off, so disposing the connection closes the file at once.
        var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql, params object[] values)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var index = 0; index < values.Length; index++)
        {
            // Values are bound by position to $p0, $p1 and so on, matching the placeholders in
            // each SQL string.
            command.Parameters.AddWithValue($"$p{index}", values[index]);
        }

        command.ExecuteNonQuery();
    }
}
