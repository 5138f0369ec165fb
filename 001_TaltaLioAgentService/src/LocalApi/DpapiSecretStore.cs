using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaltaLio.Agent.Service.LocalApi;

/// <summary>
/// Keeps the Duplicati password in a JSON file, protected with DPAPI for the local machine so the
/// service account can read it back and other machines cannot.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string path;

    public DpapiSecretStore(IConfiguration configuration)
    {
        this.path = configuration["Agent:SecretStorePath"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Miriro",
            "BackupAgent",
            "secrets.dpapi.json");
    }

    public async Task<string?> GetDuplicatiPasswordAsync(CancellationToken cancellationToken = default)
    {
        var protectedPassword = await ReadProtectedPasswordAsync(cancellationToken);
        if (protectedPassword is null)
        {
            return null;
        }

        // Throws when the data was protected on another machine or altered. The exception is not
        // caught here.
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(bytes);
    }

    public async Task<bool> HasDuplicatiPasswordAsync(CancellationToken cancellationToken = default)
    {
        return await ReadProtectedPasswordAsync(cancellationToken) is not null;
    }

    public async Task SaveDuplicatiPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        // LocalMachine scope ties the data to this machine, not to a user account, so a change of
        // service account can still read it.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Rewrites the whole file, so only one password is ever kept.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new SecretFile(Convert.ToBase64String(bytes))), cancellationToken);
    }

    public Task ClearDuplicatiPasswordAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is not an error for File.Delete, so clearing twice works.
        File.Delete(path);
        return Task.CompletedTask;
    }

    private async Task<string?> ReadProtectedPasswordAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var file = JsonSerializer.Deserialize<SecretFile>(await File.ReadAllTextAsync(path, cancellationToken));
        // An empty or missing value counts as no password, so HasDuplicatiPasswordAsync is false
        // for it.
        return string.IsNullOrEmpty(file?.DuplicatiPassword) ? null : file.DuplicatiPassword;
    }

    private sealed record SecretFile(string? DuplicatiPassword);
}
