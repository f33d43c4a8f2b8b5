/*
 * Debounces post-edit refresh requests and drives a repeating autosave on the page's
 * DispatcherQueue, calling back into delegates the host supplies. ScheduleRefresh restarts a
 * one-shot 250 ms timer on each request but forces a run once requests have been pending for a
 * second. Before running, TryExecuteRefresh defers again while a gesture is active or a live
 * preview was marked within the last 400 ms. StopRefresh disables scheduling until ActivateRefresh
 * is called.
 */
using Microsoft.UI.Dispatching;

namespace Dalrenor.App.Controls.Editor;

/// <summary>
/// Session-coupled tick timers (postEditRefreshQueue + 60s autosave). Host (<see cref="EditorPage"/>)
/// keeps every ViewModel/service reference and visibility gate — callbacks invoke the page's
/// own refresh/autosave path and return without touching detached state.
/// </summary>
public sealed class EditorSessionTimers
{
    private const int SessionRefreshDebounceMs = 250;
    private const int SessionRefreshMaxWaitMs = 1000;
    private const int LiveEditQuietMs = 400;

    /// <summary>
    /// When this environment variable names a file, TraceRefresh appends one UTC timestamp line per
    /// call and ignores write errors.
    /// </summary>
    private static readonly string? RefreshTracePath = Core.IO.EnvCompat.Get("DALRENOR_REFRESH_TRACE");

    private readonly DispatcherQueue _dispatcher;
    private readonly Func<bool> _isGestureActive;
    private readonly Action _runRefresh;
    private readonly Action _runAutosave;
    private DispatcherQueueTimer? _refreshTimer;
    private DispatcherQueueTimer? _autosaveTimer;
    /// <summary>
    /// Tick count of the first request in the current debounce window; 0 means nothing is pending.
    /// </summary>
    private long _refreshPendingSince;
    /// <summary>
    /// Tick count of the latest live-preview mark; 0 means none, which ClearLivePreview restores.
    /// </summary>
    private long _lastLivePreview;
    private bool _refreshActive = true;

    public EditorSessionTimers(DispatcherQueue dispatcher, Func<bool> isGestureActive, Action runRefresh, Action runAutosave)
    {
        _dispatcher = dispatcher;
        _isGestureActive = isGestureActive;
        _runRefresh = runRefresh;
        _runAutosave = runAutosave;
    }

    public void MarkLivePreview() => _lastLivePreview = Environment.TickCount64;

    public void ClearLivePreview() => _lastLivePreview = 0;

    public void ResetPendingSince() => _refreshPendingSince = 0;

    /// <summary>Re-arms debounce after <see cref="StopRefresh"/> (page reload in-session).</summary>
    public void ActivateRefresh() => _refreshActive = true;

    public void ScheduleRefresh()
    {
        if (!_refreshActive)
        {
            return;
        }

        long now = Environment.TickCount64;
        // Example: requests at 0, 300, 600 and 900 ms each restart the timer; one at 1000 ms sees
        // 1000 − 0 ≥ 1000 and runs at once instead of waiting another 250.
        if (_refreshPendingSince == 0)
        {
            _refreshPendingSince = now;
        }
        else if (now - _refreshPendingSince >= SessionRefreshMaxWaitMs)
        {
            _refreshTimer?.Stop();
            TryExecuteRefresh();
            return;
        }

        _refreshTimer ??= _dispatcher.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(SessionRefreshDebounceMs);
        _refreshTimer.IsRepeating = false;
        // Detaching before attaching keeps exactly one handler when the same timer is reused.
        _refreshTimer.Tick -= RefreshTimer_Tick;
        _refreshTimer.Tick += RefreshTimer_Tick;
        _refreshTimer.Start();
    }

    public void StopRefresh()
    {
        // The timer is dropped, so the first ScheduleRefresh after ActivateRefresh creates a new
        // one.
        _refreshActive = false;
        if (_refreshTimer is null)
        {
            return;
        }

        _refreshTimer.Stop();
        _refreshTimer.Tick -= RefreshTimer_Tick;
        _refreshTimer = null;
    }

    public void StartAutosave()
    {
        _autosaveTimer ??= _dispatcher.CreateTimer();
        // Repeated starts reuse one timer, which fires every 60 seconds until StopAutosave.
        _autosaveTimer.Interval = TimeSpan.FromSeconds(60);
        _autosaveTimer.IsRepeating = true;
        _autosaveTimer.Tick -= AutosaveTimer_Tick;
        _autosaveTimer.Tick += AutosaveTimer_Tick;
        _autosaveTimer.Start();
    }

    public void StopAutosave()
    {
        if (_autosaveTimer is null)
        {
            return;
        }

        _autosaveTimer.Stop();
        _autosaveTimer.Tick -= AutosaveTimer_Tick;
    }

    public static void TraceRefresh()
    {
        if (string.IsNullOrEmpty(RefreshTracePath))
        {
            return;
        }

        try
        {
            File.AppendAllText(RefreshTracePath, $"{DateTime.UtcNow:HH:mm:ss.fff} RefreshAfterEdit{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private void RefreshTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        // Exceptions from the refresh path are swallowed inside the tick handler.
        try
        {
            TryExecuteRefresh();
        }
        catch
        {
        }
    }

    private void TryExecuteRefresh()
    {
        // Deferring restarts the full 250 ms interval and leaves the pending timestamp set, so the
        // refresh is retried on a later tick.
        if (_isGestureActive() || (_lastLivePreview != 0 && Environment.TickCount64 - _lastLivePreview < LiveEditQuietMs))
        {
            _refreshTimer?.Stop();
            _refreshTimer?.Start();
            return;
        }

        // Cleared before the callback, so requests arriving during or after it open a new window.
        _refreshPendingSince = 0;
        _runRefresh();
    }

    private void AutosaveTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        // Forwards each 60-second tick to the host's autosave delegate.
        _runAutosave();
    }
}
