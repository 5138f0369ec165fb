// Stand-in for Duplicati 2.1's REST API, as far as the agent's DuplicatiClient calls it: password
// login for a bearer token (the password is the setting Duplicati:Password), system info, server
// and progress state, and starting a backup, whose run is simulated and moves on with the clock.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = DuplicatiServerApp.Build(args);
app.Run();

public static class DuplicatiServerApp
{
    public const string ServerVersion = "2.1.0.5_stable";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Duplicati names its JSON properties in PascalCase.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var password = app.Configuration["Duplicati:Password"];
        var tokens = new ConcurrentDictionary<string, bool>();
        var gate = new Lock();
        var taskCount = 0L;
        BackupRun? latest = null;

        app.MapPost("/api/v1/auth/login", (JsonObject request) =>
        {
            if (password is null || (string?)request["Password"] != password)
            {
                return Results.Unauthorized();
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = true;
            return Results.Ok(new { AccessToken = token });
        });

        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header["Bearer ".Length..])
                ? await next(context)
                : Results.Unauthorized();
        });
        api.MapGet("/systeminfo", () => Results.Ok(new { ServerVersion }));
        api.MapGet("/serverstate", () =>
        {
            var run = latest;
            return Results.Ok(new { ActiveTask = run is { IsFinished: false } ? new { run.TaskID, run.BackupID } : null });
        });
        api.MapGet("/progressstate", () => latest is { } run ? Results.Ok(run.Progress()) : Results.NotFound());
        api.MapPost("/backup/{id}/start", (string id) =>
        {
            lock (gate)
            {
                // Like one Duplicati server, it runs one backup at a time.
                if (latest is { IsFinished: false })
                {
                    return Results.Conflict();
                }

                latest = new BackupRun(++taskCount, id, DateTimeOffset.UtcNow);
                return Results.Ok(new { Status = "OK", ID = latest.TaskID });
            }
        });
        return app;
    }
}

/// <summary>
/// A simulated run sends TotalFileSize bytes at Speed bytes a second in files of FileSize bytes,
/// so its progress is a function of the time since it started.
/// </summary>
public sealed record BackupRun(long TaskID, string BackupID, DateTimeOffset StartedAt)
{
    public const long TotalFileSize = 600_000_000;
    public const long FileSize = 10_000_000;
    public const long Speed = 10_000_000;

    public bool IsFinished => Processed >= TotalFileSize;

    private long Processed => Math.Min(TotalFileSize, (long)((DateTimeOffset.UtcNow - StartedAt).TotalSeconds * Speed));

    public object Progress()
    {
        var processed = Processed;
        var finished = processed >= TotalFileSize;
        return new
        {
            TaskID,
            BackupID,
            Phase = finished ? "Backup_Complete" : "Backup_ProcessingFiles",
            OverallProgress = (double)processed / TotalFileSize,
            CurrentFilename = finished ? string.Empty : $"file{processed / FileSize:D3}.bin",
            ProcessedFileSize = processed,
            TotalFileSize,
            BackendSpeed = finished ? 0 : Speed
        };
    }
}
