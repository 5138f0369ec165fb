/*
 * Hosts the agent as a Windows service that serves a small HTTP API to a browser console and runs
 * background workers for backup-tool monitoring, server sync, updates and commands. All services
 * are singletons, so endpoints and workers share the same state, cache, secret store and sync
 * signal. Two middlewares run before CORS: one answers private-network preflights, the other
 * refuses requests from origins outside the console policy. The local cache is initialized before
 * the server starts listening.
 */
using TaltaLio.Agent.Service;
using TaltaLio.Agent.Service.Duplicati;
using TaltaLio.Agent.Service.LocalApi;
using TaltaLio.Agent.Service.Monitoring;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

// The directory is created up front so both the Serilog file sink and the /logs endpoint find it.
var logDirectory = AgentLogReader.LogDirectory;
Directory.CreateDirectory(logDirectory);

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService(options => options.ServiceName = "Miriro Backup Agent");
// Each file is capped at 1024*1024*1024 bytes (1 GiB), and a new file starts each day.
builder.Host.UseSerilog((context, logger) => logger
    .ReadFrom.Configuration(context.Configuration)
    .Enrich.FromLogContext()
    .WriteTo.File(
        Path.Combine(logDirectory, "agent-.log"),
        fileSizeLimitBytes: 1024 * 1024 * 1024,
        rollingInterval: RollingInterval.Day,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));
builder.Services.AddSingleton<AgentState>();
builder.Services.AddSingleton<AgentLinkState>();
builder.Services.AddSingleton<LocalCache>();

// The check runs before the DPAPI secret store is registered and before Build, so on other
// platforms the process stops before any endpoint or worker exists.
if (!OperatingSystem.IsWindows())
{
    throw new PlatformNotSupportedException("The Miriro Backup Agent uses Windows DPAPI and must run on Windows.");
}

builder.Services.AddSingleton<ISecretStore, DpapiSecretStore>();
builder.Services.AddSingleton<AgentWorkerSignal>();
builder.Services.AddSingleton<IDuplicatiClient, DuplicatiClient>();
builder.Services.AddSingleton<ServerConnectionMonitor>();
builder.Services.AddSingleton<ServerAgentSyncClient>();
builder.Services.AddSingleton<AgentUpdateWorker>();
builder.Services.AddHostedService<AgentWorker>();
// Registering through the factory makes the hosted service the same AgentUpdateWorker singleton
// that other services can inject; AddHostedService<AgentUpdateWorker>() would create a second
// instance.
builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<AgentUpdateWorker>());
builder.Services.AddHostedService<AgentCommandClient>();
builder.Services.AddCors(options => options.AddPolicy(
    "local-console",
    policy => policy.WithOrigins(builder.Configuration.GetSection("Agent:AllowedConsoleOrigins").Get<string[]>() ??
        ["http://127.0.0.1:5173", "http://localhost:5173", "http://192.168.1.10:5173", "http://192.168.1.10.nip.io:5173", "https://backup.example"])
        .AllowAnyHeader()
        .AllowAnyMethod()));

var app = builder.Build();
// The cache is awaited before Run, so no endpoint can be reached before it is ready.
await app.Services.GetRequiredService<LocalCache>().InitializeAsync();
app.Use(async (context, next) =>
{
    // A browser asking whether a public page may call this private-network service gets the allow
    // header echoed back; otherwise the preflight would fail before CORS is evaluated.
    if (context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
    {
        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    }

    await next();
});
// CORS only hides the response from a foreign page; its request would still run. A request whose
// Origin the console policy does not allow is therefore refused before it reaches an endpoint.
var corsPolicyProvider = app.Services.GetRequiredService<ICorsPolicyProvider>();
app.Use(async (context, next) =>
{
    var origin = context.Request.Headers.Origin.ToString();
    // Requests with no Origin header, such as those from non-browser tools, pass through. The
    // null-forgiving operator relies on the "local-console" policy registered above.
    if (origin.Length > 0 && !(await corsPolicyProvider.GetPolicyAsync(context, "local-console"))!.IsOriginAllowed(origin))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }

    await next();
});
// Because of the check above, only allowed origins reach this middleware, which adds the CORS
// response headers.
app.UseCors("local-console");

app.MapGet("/status", (AgentState state) => Results.Ok(state.Snapshot));
app.MapGet(
    "/server/status",
    async (ServerConnectionMonitor monitor, CancellationToken cancellationToken) =>
        Results.Ok(await monitor.CheckAsync(cancellationToken)));
// isInstalled is constant, so a reply alone tells the console that the service is running.
app.MapGet("/health", (AgentState state) => Results.Ok(new { isInstalled = true, lastHeartbeatUtc = state.Snapshot.LastHeartbeatUtc }));
app.MapGet(
    "/settings/company-name",
    async (LocalCache localCache, CancellationToken cancellationToken) =>
        Results.Ok(new CompanyNameResponse(await localCache.GetCompanyNameAsync(cancellationToken))));
app.MapPut(
    "/settings/company-name",
    async (CompanyNameRequest request, LocalCache localCache, AgentState state, CancellationToken cancellationToken) =>
    {
        await localCache.SaveCompanyNameAsync(request.CompanyName, cancellationToken);
        // The in-memory snapshot takes the trimmed name, so /status reflects the change without
        // waiting for a reload.
        state.Update(state.Snapshot with { CompanyName = request.CompanyName.Trim() });
        return Results.NoContent();
    });
app.MapGet(
    "/settings/ui",
    async (LocalCache localCache, CancellationToken cancellationToken) =>
        Results.Ok(await localCache.GetUiSettingsAsync(cancellationToken)));
app.MapPut(
    "/settings/ui",
    async (AgentUiSettings request, LocalCache localCache, CancellationToken cancellationToken) =>
    {
        await localCache.SaveUiSettingsAsync(request, cancellationToken);
        return Results.NoContent();
    });
app.MapGet(
    "/duplicati/status",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
        Results.Ok(await duplicatiClient.GetStatusAsync(cancellationToken)));
app.MapGet(
    "/duplicati/backups",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
        Results.Ok(await duplicatiClient.ListBackupsAsync(cancellationToken)));
app.MapGet(
    "/duplicati/running",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
        Results.Ok(await duplicatiClient.GetRunningBackupsAsync(cancellationToken)));
app.MapGet(
    "/duplicati/notifications",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
        Results.Ok(await duplicatiClient.GetNotificationsAsync(cancellationToken)));
app.MapGet(
    "/duplicati/diagnostics",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
        Results.Ok(await duplicatiClient.GetDiagnosticsAsync(cancellationToken)));
app.MapGet(
    "/duplicati/password",
    async (ISecretStore secretStore, CancellationToken cancellationToken) =>
        Results.Ok(new DuplicatiSecretStatus(await secretStore.HasDuplicatiPasswordAsync(cancellationToken))));
app.MapPost(
    "/duplicati/password",
    async (DuplicatiPasswordRequest request, IDuplicatiClient duplicatiClient, AgentWorkerSignal signal, CancellationToken cancellationToken) =>
    {
        await duplicatiClient.SavePasswordAsync(request.Password, cancellationToken);
        // Status is read after saving so the response reports whether the new password
        // authenticates; the sync request then lets the worker act on it.
        var status = await duplicatiClient.GetStatusAsync(cancellationToken);
        await signal.RequestSyncAsync(cancellationToken);
        return Results.Ok(new DuplicatiPasswordSaveResponse(
            status.HasSavedPassword,
            status.CanAuthenticate,
            status.LoginStatus,
            status.LoginMessage,
            status.HostUrl));
    });
app.MapDelete(
    "/duplicati/password",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
    {
        await duplicatiClient.ClearPasswordAsync(cancellationToken);
        return Results.NoContent();
    });
// The limit defaults to 160 and is clamped to 20..500, so limit=5 gives 20 and limit=1000 gives
// 500.
app.MapGet("/logs", (int? limit) => Results.Ok(AgentLogReader.ReadRecentLogLines(logDirectory, Math.Clamp(limit ?? 160, 20, 500))));
app.MapPost("/restart-agent", () => Results.Accepted());
app.MapPost(
    "/restart-duplicati",
    async (IDuplicatiClient duplicatiClient, CancellationToken cancellationToken) =>
    {
        await duplicatiClient.RestartAsync(cancellationToken);
        return Results.Accepted();
    });
app.MapPost(
    "/sync",
    async (AgentWorkerSignal signal, CancellationToken cancellationToken) =>
    {
        // The endpoint only signals the worker and returns 202 without waiting for the sync to
        // finish.
        await signal.RequestSyncAsync(cancellationToken);
        return Results.Accepted();
    });
// Run blocks until shutdown; without Agent:LocalApiUrl the API binds only to loopback on port
// 5390.
app.Run(app.Configuration["Agent:LocalApiUrl"] ?? "http://127.0.0.1:5390");

/// <summary>
/// Body of POST /duplicati/password.
/// </summary>
public sealed record DuplicatiPasswordRequest(string Password);
