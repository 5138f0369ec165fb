/*
 * Probes the configured server's health endpoint with a GET and turns the outcome into a
 * ServerConnectionStatus: success with a timestamp and latency, an HTTP status error with latency,
 * or a transport or timeout error without latency.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TaltaLio.Agent.Service.Monitoring;

public sealed class ServerConnectionMonitor
{
    private readonly IConfiguration configuration;
    private readonly ILogger<ServerConnectionMonitor> logger;
    private readonly HttpClient httpClient;

    public ServerConnectionMonitor(IConfiguration configuration, ILogger<ServerConnectionMonitor> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
        // Each monitor owns one client; requests running past five seconds are cancelled and then
        // caught below as failures.
        httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    public async Task<ServerConnectionStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        var serverUrl = configuration["Server:BaseUrl"] ?? "https://backup.example";
        var healthUrl = serverUrl.TrimEnd('/') + "/health";
        var startedAt = DateTime.UtcNow;

        try
        {
            using var response = await httpClient.GetAsync(healthUrl, cancellationToken);
            // Clamped at zero in case the system clock moves backwards during the request.
            var latencyMs = (int)Math.Max(0, (DateTime.UtcNow - startedAt).TotalMilliseconds);

            return response.IsSuccessStatusCode
                ? new ServerConnectionStatus(true, serverUrl, DateTime.UtcNow, null, latencyMs)
                : new ServerConnectionStatus(false, serverUrl, null, $"HTTP {(int)response.StatusCode}", latencyMs);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            logger.LogDebug(exception, "Server health check failed for {HealthUrl}.", healthUrl);
            return new ServerConnectionStatus(false, serverUrl, null, exception.Message, null);
        }
    }
}

public sealed record ServerConnectionStatus(
    bool IsConnected,
    string ServerUrl,
    DateTime? LastSuccessfulCheckUtc,
    string? LastError,
    int? LatencyMs);
