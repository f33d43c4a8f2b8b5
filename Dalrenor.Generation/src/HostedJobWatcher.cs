using Dalrenor.Core.Generation;

namespace Dalrenor.Generation;

/// <summary>
/// Moves one account's pending hosted jobs forward in the background: each round asks the transport
/// about every stored job, reports phase changes, hands finished jobs to <see cref="OnSettled"/> and
/// drops them from the store once settled. It sleeps between rounds and while nothing is pending.
/// </summary>
public sealed class HostedJobWatcher(
    HostedPendingStore store, IHostedJobTransport transport, string environment, string accountId)
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0);
    private CancellationTokenSource? _run;
    private DateTimeOffset _notBefore;

    public HostedJobSettled? OnSettled { get; init; }
    public Action<HostedPendingJob, string>? OnPhase { get; init; }
    public Action<string>? OnSuspended { get; init; }

    /// <summary>Starts the watcher if it is not running, and cuts its current wait short.</summary>
    public void Wake()
    {
        lock (_gate)
        {
            if (_run is null)
            {
                _run = new CancellationTokenSource();
                var token = _run.Token;
                _ = Task.Run(() => RunAsync(token));
            }
        }
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    /// <summary>The server asked for no poll before this wait is over.</summary>
    public void HonorRetryAfter(TimeSpan wait)
    {
        lock (_gate)
        {
            var until = DateTimeOffset.UtcNow + wait;
            if (until > _notBefore) _notBefore = until;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan hold;
            lock (_gate) hold = _notBefore - DateTimeOffset.UtcNow;
            if (hold > TimeSpan.Zero)
            {
                await Task.Delay(hold, token).ConfigureAwait(false);
                continue;
            }
            // A job still being submitted in the foreground is left to that submit.
            var jobs = store.Active(environment, accountId).Where(j => !j.SubmitInFlight).ToList();
            foreach (var job in jobs)
            {
                if (token.IsCancellationRequested) return;
                if (!await AdvanceAsync(job, token).ConfigureAwait(false)) return;
            }
            // With nothing pending the watcher sleeps until woken. While job events are pushed
            // (HostedJobPush.Live) only a wake moves it on; otherwise it polls.
            if (jobs.Count == 0) await _wake.WaitAsync(token).ConfigureAwait(false);
            else while (!await _wake.WaitAsync(PollInterval, token).ConfigureAwait(false) && HostedJobPush.Live) { }
        }
    }

    /// <summary>Returns false when the account is suspended and the watcher must stop.</summary>
    private async Task<bool> AdvanceAsync(HostedPendingJob job, CancellationToken token)
    {
        var observation = await transport.AdvanceAsync(job, token).ConfigureAwait(false);
        switch (observation.Kind)
        {
            case HostedWatchKind.Suspended:
                store.Suspend(accountId);
                OnSuspended?.Invoke(accountId);
                Stop();
                return false;
            case HostedWatchKind.Succeeded or HostedWatchKind.Failed:
                if (OnSettled is { } settle && await settle(job, observation, token).ConfigureAwait(false))
                    store.Remove(job.PlaceholderId);
                break;
            default:
                if (observation.RetryAfter is { } wait) HonorRetryAfter(wait);
                if (!string.IsNullOrEmpty(observation.Phase) && observation.Phase != job.Phase)
                {
                    store.Update(job.PlaceholderId, current => current.Phase = observation.Phase);
                    OnPhase?.Invoke(job, observation.Phase);
                }
                break;
        }
        return true;
    }
}
