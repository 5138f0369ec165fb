namespace TaltaLio.Agent.Service.Monitoring;

public sealed class AgentCommandClient : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => throw new NotImplementedException();
}
