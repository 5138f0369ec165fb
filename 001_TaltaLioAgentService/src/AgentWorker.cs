namespace TaltaLio.Agent.Service;

public sealed class AgentWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
