using System.Threading.Channels;

namespace TaltaLio.Agent.Service;

/// <summary>
/// Wakes AgentWorker before its interval ends. One pending request is kept, so a request made
/// while a cycle runs is not lost and many requests count as one.
/// </summary>
public sealed class AgentWorkerSignal
{
    private readonly Channel<bool> requests = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    public async Task RequestSyncAsync(CancellationToken cancellationToken = default)
    {
        await requests.Writer.WriteAsync(true, cancellationToken);
    }

    public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await requests.Reader.ReadAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The interval ended without a request.
        }
    }
}
