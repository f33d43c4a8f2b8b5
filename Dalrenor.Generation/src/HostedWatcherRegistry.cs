using Dalrenor.Generation;

// The app's account service reaches the registry through Dalrenor.Core.Generation, the namespace of
// the hosted-job types; it lives here because it holds this library's watchers.
namespace Dalrenor.Core.Generation;

/// <summary>One watcher per account and environment for the whole process.</summary>
public sealed class HostedWatcherRegistry
{
    public static HostedWatcherRegistry Shared { get; } = new();

    private readonly Dictionary<(string Account, string Environment), HostedJobWatcher> _watchers = new();

    public HostedJobWatcher Ensure(string account, string environment, Func<HostedJobWatcher> create)
    {
        lock (_watchers)
        {
            if (!_watchers.TryGetValue((account, environment), out var watcher))
                _watchers[(account, environment)] = watcher = create();
            return watcher;
        }
    }

    public void WakeAll()
    {
        lock (_watchers)
            foreach (var watcher in _watchers.Values) watcher.Wake();
    }

    public void StopAll()
    {
        lock (_watchers)
        {
            foreach (var watcher in _watchers.Values) watcher.Stop();
            _watchers.Clear();
        }
    }
}
