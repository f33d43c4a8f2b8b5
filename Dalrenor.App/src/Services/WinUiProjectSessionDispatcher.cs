using Microsoft.UI.Dispatching;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Services;

/// <summary>
/// Routes project mutations used by background runs to the live window's dispatcher.
/// When already on the window thread the operation runs immediately, making Run's
/// main-thread worker path synchronous there.
/// </summary>
public sealed class WinUiProjectSessionDispatcher : IProjectSessionDispatcher
{
    private readonly DispatcherQueue _queue;

    public WinUiProjectSessionDispatcher(DispatcherQueue queue) =>
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));

    public bool HasThreadAccess => _queue.HasThreadAccess;

    public T Invoke<T>(Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Blocking on our own dispatcher would deadlock, so the operation runs inline on the
        // window thread.
        if (HasThreadAccess)
        {
            return operation();
        }

        // Continuations run asynchronously so that completing the task on the UI thread never runs
        // the waiting caller's code inline there.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A false return would otherwise leave the caller blocked forever on the
        // synchronous wait below.
        if (!_queue.TryEnqueue(() =>
        {
            try
            {
                completion.TrySetResult(operation());
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }))
        {
            throw new InvalidOperationException("Dalrenor's project-session dispatcher is unavailable.");
        }

        // Blocks the calling background thread until the UI thread finishes; an exception from the
        // operation is rethrown here unwrapped.
        return completion.Task.GetAwaiter().GetResult();
    }
}
