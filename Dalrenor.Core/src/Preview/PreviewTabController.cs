using Dalrenor.Core.Models;

namespace Dalrenor.Core.Preview;

/// <summary>
/// Host-neutral preview monitor tab model with Back/Forward history.
/// A single selected tab drives the active monitor: the Timeline tab, which can
/// never be closed, or a source media tab.
/// </summary>
public sealed class PreviewTabController
{
    private readonly List<PreviewMonitorTab> _tabs = new();
    private readonly List<string> _history = new();
    /// <summary>
    /// Points into _history at the current entry; Reset and Close keep it inside 0 through Count-1,
    /// and the history is never empty.
    /// </summary>
    private int _historyIndex;

    public PreviewTabController(string timelineName = "Timeline")
    {
        Reset(timelineName);
    }

    public IReadOnlyList<PreviewMonitorTab> Tabs => _tabs;

    public string ActiveId { get; private set; } = PreviewMonitorTab.TimelineId;

    public PreviewMonitorTab Active =>
        _tabs.FirstOrDefault(t => t.Id == ActiveId) ?? _tabs[0];

    public bool IsTimeline => Active.Kind == PreviewMonitorKind.Timeline;

    /// <summary>True when at least one media source tab is open (keeps tab row visible).</summary>
    public bool HasSourceTabs => _tabs.Any(tab => tab.Kind == PreviewMonitorKind.MediaAsset);

    public bool CanGoBack => _historyIndex > 0;

    public bool CanGoForward => _historyIndex < _history.Count - 1;

    /// <summary>Reset for a fresh session: Timeline only, empty history.</summary>
    public void Reset(string timelineName)
    {
        _tabs.Clear();
        _tabs.Add(PreviewMonitorTab.Timeline(timelineName));
        ActiveId = PreviewMonitorTab.TimelineId;
        _history.Clear();
        _history.Add(PreviewMonitorTab.TimelineId);
        _historyIndex = 0;
    }

    /// <summary>Keep the Timeline tab title aligned with the current timeline name.</summary>
    public void RenameTimeline(string name)
    {
        var idx = _tabs.FindIndex(t => t.Id == PreviewMonitorTab.TimelineId);
        if (idx >= 0)
        {
            _tabs[idx] = PreviewMonitorTab.Timeline(name);
        }
    }

    /// <summary>
    /// Write-through for an imported media rename. Open tabs cache their title,
    /// so without this a renamed source keeps displaying its old name until it
    /// is re-opened. Matched by MediaRef (which never changes), not by title.
    /// </summary>
    public bool RenameMedia(string? mediaRef, string? name)
    {
        // A rename with no ref (or only whitespace) can never refer to a tab —
        // tabs are only ever created with a non-null MediaRef.
        if (string.IsNullOrWhiteSpace(mediaRef))
        {
            return false;
        }

        var index = _tabs.FindIndex(t =>
            t.Kind == PreviewMonitorKind.MediaAsset
            && string.Equals(t.MediaRef, mediaRef, StringComparison.Ordinal));
        if (index < 0)
        {
            return false;
        }

        var existing = _tabs[index];
        // A blank name falls back to the media ref, so a tab never shows an empty title.
        var title = string.IsNullOrWhiteSpace(name) ? mediaRef : name;
        if (string.Equals(existing.Title, title, StringComparison.Ordinal))
        {
            return false;
        }

        // MediaType is kept from the existing tab, and only the title is rewritten.
        _tabs[index] = PreviewMonitorTab.ForMedia(mediaRef, title, existing.MediaType.GetValueOrDefault());
        return true;
    }

    /// <summary>
    /// Bulk write-through: reconcile every open source tab's cached title against
    /// the project's asset table. Returns true if any tab was updated. Cheap no-op
    /// for tabs whose name is already current.
    /// </summary>
    public bool SyncMediaNames(IReadOnlyDictionary<string, string> namesById)
    {
        ArgumentNullException.ThrowIfNull(namesById);

        var changed = false;
        for (var i = 0; i < _tabs.Count; i++)
        {
            var tab = _tabs[i];
            if (tab.Kind != PreviewMonitorKind.MediaAsset || tab.MediaRef is null)
            {
                continue;
            }

            if (!namesById.TryGetValue(tab.MediaRef, out var name))
            {
                continue;
            }

            var title = string.IsNullOrWhiteSpace(name) ? tab.MediaRef : name;
            if (string.Equals(tab.Title, title, StringComparison.Ordinal))
            {
                continue;
            }

            _tabs[i] = PreviewMonitorTab.ForMedia(tab.MediaRef, title, tab.MediaType.GetValueOrDefault());
            changed = true;
        }

        return changed;
    }

    /// <summary>Open or focus a source monitor tab by stable media id.</summary>
    public PreviewMonitorTab OpenMedia(string mediaRef, string name, ClipType type)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaRef);

        var tab = PreviewMonitorTab.ForMedia(mediaRef, name, type);
        // Reopening a media item replaces the tab where it sits, refreshing its title and type
        // without moving it in the tab row.
        if (_tabs.All(t => t.Id != tab.Id))
        {
            _tabs.Add(tab);
        }
        else
        {
            var idx = _tabs.FindIndex(t => t.Id == tab.Id);
            _tabs[idx] = tab;
        }

        ActiveId = tab.Id;
        // Reopening the tab that is already active pushes nothing new, because PushHistory skips a
        // repeat of the last entry.
        PushHistory(tab.Id);
        return tab;
    }

    /// <summary>Activate by id. Returns false if unknown or already active.</summary>
    public bool Select(string id)
    {
        // Selecting the active tab returns false and leaves history alone, so repeated clicks do
        // not stack duplicate entries.
        if (_tabs.All(t => t.Id != id) || ActiveId == id)
        {
            return false;
        }

        ActiveId = id;
        PushHistory(id);
        return true;
    }

    /// <summary>Close a media tab. Timeline cannot be closed. Returns true if the closed tab was active.</summary>
    public bool Close(string id)
    {
        if (id == PreviewMonitorTab.TimelineId)
        {
            return false;
        }

        var wasActive = ActiveId == id;
        _tabs.RemoveAll(t => t.Id == id);
        // Every history entry for the closed tab is removed, so Back and Forward never land on a
        // tab that no longer exists.
        var removedBefore = _history.Take(_historyIndex).Count(h => h == id);
        _history.RemoveAll(h => h == id);
        _historyIndex -= removedBefore;

        // History must never be empty, because _historyIndex and ActiveId are read from it;
        // Timeline is put back as the only entry.
        if (_history.Count == 0)
        {
            _history.Add(PreviewMonitorTab.TimelineId);
            _historyIndex = 0;
        }
        else
        {
            _historyIndex = Math.Min(_historyIndex, _history.Count - 1);
        }

        if (wasActive)
        {
            // A closed active tab hands focus to the history entry at the clamped index, not to a
            // neighbouring tab in the row.
            ActiveId = _history[_historyIndex];
        }

        return wasActive;
    }

    /// <summary>Drop every source tab, keeping Timeline.</summary>
    public void CloseAllMedia()
    {
        // Reset rebuilds Timeline from a name, so the current title is read first to keep a
        // renamed timeline's title.
        var timelineName = _tabs.FirstOrDefault(t => t.Id == PreviewMonitorTab.TimelineId)?.Title
            ?? "Timeline";
        Reset(timelineName);
    }

    public bool Back() => StepHistory(-1);

    public bool Forward() => StepHistory(1);

    public bool ContainsMedia(string mediaRef) =>
        _tabs.Any(t => t.Kind == PreviewMonitorKind.MediaAsset && t.MediaRef == mediaRef);

    /// <summary>
    /// Drops source tabs whose media is no longer imported. Keeps Timeline.
    /// Returns true if an active tab was removed.
    /// </summary>
    public bool PruneMissing(IReadOnlySet<string> liveMediaIds)
    {
        ArgumentNullException.ThrowIfNull(liveMediaIds);

        var stale = _tabs
            .Where(t => t.Kind == PreviewMonitorKind.MediaAsset
                && (t.MediaRef is null || !liveMediaIds.Contains(t.MediaRef)))
            .Select(t => t.Id)
            .ToList();

        var changed = false;
        foreach (var id in stale)
        {
            // Close tells whether the closed tab was active, so the result is true only when focus
            // moved.
            changed |= Close(id);
        }

        return changed;
    }

    private bool StepHistory(int delta)
    {
        var target = _historyIndex + delta;
        if (target < 0 || target >= _history.Count)
        {
            return false;
        }

        // The index moves even when the target matches the active tab, and false is returned then
        // because focus did not change.
        _historyIndex = target;
        var id = _history[target];
        if (ActiveId == id)
        {
            return false;
        }

        ActiveId = id;
        return true;
    }

    private void PushHistory(string id)
    {
        // Drop forward branch when navigating to a new destination.
        var forwardStart = _historyIndex + 1;
        if (forwardStart < _history.Count)
        {
            _history.RemoveRange(forwardStart, _history.Count - forwardStart);
        }

        // After the forward branch is cut, a destination equal to the last entry adds no entry and
        // leaves the index where it is.
        if (_history.Count > 0 && _history[^1] == id)
        {
            return;
        }

        _history.Add(id);
        _historyIndex = _history.Count - 1;
    }
}
