namespace TaltaLio.Agent.Service.LocalApi;

public interface ISecretStore
{
    Task<string?> GetDuplicatiPasswordAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// This reports whether a password exists without handing the password to the caller.
    /// </summary>
    Task<bool> HasDuplicatiPasswordAsync(CancellationToken cancellationToken = default);
    Task SaveDuplicatiPasswordAsync(string password, CancellationToken cancellationToken = default);
    Task ClearDuplicatiPasswordAsync(CancellationToken cancellationToken = default);
}
