using Microsoft.Extensions.Hosting;

namespace Melrinix.X.Common.RESTAPI.Services;

/// <summary>
/// Minimal hosted-service base: start kicks off ExecuteAsync without awaiting it, and stop cancels
/// its token, then waits for it to finish or for the stop token to fire.
/// </summary>
public abstract class BackgroundService : IHostedService
{
    private Task? _executingTask;
    private CancellationTokenSource? _stoppingCts;

    public virtual Task StartAsync(CancellationToken cancellationToken)
    {
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _executingTask = ExecuteAsync(_stoppingCts.Token);

        // A task already completed (finished or faulted during start) is returned so the host sees
        // its result or exception.
        if (_executingTask.IsCompleted)
            return _executingTask;

        return Task.CompletedTask;
    }

    public virtual async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_executingTask == null)
            return;

        _stoppingCts!.Cancel();

        // Delay of -1 is infinite, so this waits until the work ends or cancellation is requested,
        // never throwing on cancel.
        await Task.WhenAny(_executingTask, Task.Delay(-1, cancellationToken));
    }

    protected abstract Task ExecuteAsync(CancellationToken stoppingToken);
}
