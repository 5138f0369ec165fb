// Stand-in for the management server, for running and testing the agent off its real server. It
// keeps registered devices and what they send in memory, relays commands to a device's SignalR
// connection and serves one agent release given in its settings (Release:Version, Release:File;
// Release:Sha256, when set, stands in for a wrong hash).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var app = ManagementServerApp.Build(args);
app.Run();

public static class ManagementServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<DeviceStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<DeviceStore>();

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.MapPost("/api/devices/register", (JsonObject request) =>
        {
            var hardwareId = (string?)request["hardwareId"] ?? string.Empty;
            var device = store.Devices.Values.FirstOrDefault(existing => existing.HardwareId == hardwareId)
                ?? store.Devices.GetOrAdd(Guid.NewGuid(), id => new Device(id, hardwareId));
            device.Registration = request;
            return Results.Ok(new { deviceId = device.Id, agentToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) });
        });
        app.MapGet("/api/devices", () => Results.Ok(store.Devices.Values));
        app.MapDelete("/api/devices/{id:guid}", (Guid id) => store.Devices.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        foreach (var kind in new[] { "heartbeat", "diagnostics", "restore-browse", "passphrase-verify" })
        {
            app.MapPost($"/api/devices/{{id:guid}}/{kind}", (Guid id, JsonObject report) => store.Keep(id, kind, report));
        }

        foreach (var kind in new[] { "agent-sync", "agent-running-sync" })
        {
            app.MapPost($"/api/backup-jobs/{kind}", (JsonObject report) =>
                Guid.TryParse((string?)report["deviceId"], out var id) ? store.Keep(id, kind, report) : Results.NotFound());
        }

        app.MapHub<AgentHub>("/hubs/agents");
        app.MapPost("/api/devices/{id:guid}/commands/{name}", async (Guid id, string name, JsonArray arguments, IHubContext<AgentHub> hub) =>
        {
            if (!store.Connections.TryGetValue(id, out var connectionId))
            {
                return Results.NotFound($"Device {id} is not connected.");
            }

            await hub.Clients.Client(connectionId).SendCoreAsync(name, arguments.ToArray<object?>());
            return Results.Accepted();
        });

        var releaseVersion = app.Configuration["Release:Version"];
        var releaseFile = app.Configuration["Release:File"];
        // Release:Sha256, when set, is served instead of the true hash, to stand in for a corrupted
        // or tampered release.
        var releaseSha256 = app.Configuration["Release:Sha256"];
        app.MapGet("/api/agent/releases/latest", (HttpRequest request) => releaseVersion is null || releaseFile is null
            ? Results.NotFound()
            : Results.Ok(new
            {
                version = releaseVersion,
                downloadUrl = $"{request.Scheme}://{request.Host}/api/agent/releases/download",
                sha256 = releaseSha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(releaseFile)))
            }));
        app.MapGet("/api/agent/releases/download", () => releaseFile is null ? Results.NotFound() : Results.File(releaseFile, "application/octet-stream"));
        return app;
    }
}

public sealed class Device(Guid id, string hardwareId)
{
    public Guid Id { get; } = id;

    public string HardwareId { get; } = hardwareId;

    public JsonObject? Registration { get; set; }

    public ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> Reports { get; } = new();
}

public sealed class DeviceStore
{
    public ConcurrentDictionary<Guid, Device> Devices { get; } = new();

    public ConcurrentDictionary<Guid, string> Connections { get; } = new();

    public IResult Keep(Guid deviceId, string kind, JsonObject report)
    {
        if (!Devices.TryGetValue(deviceId, out var device))
        {
            return Results.NotFound($"Device {deviceId} is not registered.");
        }

        device.Reports.GetOrAdd(kind, _ => new ConcurrentQueue<JsonObject>()).Enqueue(report);
        return Results.Ok();
    }
}

/// <summary>
/// Keeps each device's connection, so a command posted for the device reaches it.
/// </summary>
public sealed class AgentHub(DeviceStore store) : Hub
{
    public override Task OnConnectedAsync()
    {
        if (Guid.TryParse(Context.GetHttpContext()?.Request.Query["deviceId"], out var deviceId))
        {
            store.Connections[deviceId] = Context.ConnectionId;
        }

        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var pair in store.Connections.Where(pair => pair.Value == Context.ConnectionId))
        {
            store.Connections.TryRemove(pair);
        }

        return base.OnDisconnectedAsync(exception);
    }
}
