using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TaltaLio.Agent.Service;

/// <summary>
/// The agent's own settings, kept as key/value rows in a small SQLite file.
/// </summary>
public sealed class LocalCache
{
    /// <summary>
    /// These are row keys in the settings table. Renaming one loses the saved value.
    /// </summary>
    private const string CompanyNameKey = "company-name";
    private const string UiSettingsKey = "ui-settings";
    private readonly IConfiguration configuration;
    private readonly string databasePath;

    public LocalCache(IConfiguration configuration)
    {
        this.configuration = configuration;
        this.databasePath = configuration["Agent:LocalCachePath"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Miriro",
            "BackupAgent",
            "agent-cache.sqlite");
    }

    /// <summary>
    /// Must run before any read or write, or SQLite fails with no such table.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<string> GetCompanyNameAsync(CancellationToken cancellationToken = default)
    {
        // A saved name wins, then configuration, then the fixed default.
        return await ReadAsync(CompanyNameKey, cancellationToken)
            ?? configuration["Agent:CompanyName"]
            ?? "Local endpoint";
    }

    public async Task SaveCompanyNameAsync(string companyName, CancellationToken cancellationToken = default)
    {
        // Trimmed before saving. An all-blank name saves as an empty string, which is returned as
        // is, since only a missing row falls back.
        await WriteAsync(CompanyNameKey, companyName.Trim(), cancellationToken);
    }

    public async Task<AgentUiSettings> GetUiSettingsAsync(CancellationToken cancellationToken = default)
    {
        var json = await ReadAsync(UiSettingsKey, cancellationToken);
        // A stored JSON null gives the defaults. Invalid JSON throws.
        return (json is null ? null : JsonSerializer.Deserialize<AgentUiSettings>(json)) ?? new AgentUiSettings("system", "en");
    }

    public async Task SaveUiSettingsAsync(AgentUiSettings settings, CancellationToken cancellationToken = default)
    {
        await WriteAsync(UiSettingsKey, JsonSerializer.Serialize(settings), cancellationToken);
    }

    private async Task<string?> ReadAsync(string key, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // A missing row gives null.
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    private async Task WriteAsync(string key, string value, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Upsert, so each key has at most one row and a second save replaces the value.
        command.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The builder quotes the path, so a path containing ; or = stays one data source.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
