namespace Dalrenor.App.Services;

/// <summary>The Editor's current edit mode, one shared context that Selection, Ripple Delete, and Snap are each built on.</summary>
public sealed class EditorEditContext
{
    public static EditorEditContext Current { get; } = new();

    private string? _selectedClipId;

    /// <summary>Active editing mode.</summary>
    public EditorToolMode ToolMode { get; set; }

    /// <summary>When on (the NLE default), deleting a clip slides everything after it left by that clip's own length. Off, it leaves a gap instead.</summary>
    public bool RippleDelete { get; set; } = true;

    /// <summary>When on, a clip or a trim edge being dragged clings to other clips' edges, the project start, and the playhead.</summary>
    public bool SnapEnabled { get; set; } = true;

    /// <summary>The Selection tool's default: a dragged clip overwrites whatever its new span overlaps instead of the whole start sliding. Shift-drag toggles this for one drag.</summary>
    public bool OverwriteOnMove { get; set; }

    /// <summary>The focused selected clip for single-clip panels (Speed, fades, keyframes). Assigning one replaces the whole selection consistently.</summary>
    public string? SelectedClipId
    {
        get => _selectedClipId;
        // Routes through SetSelectedClips so the focus and the set never disagree; null clears
        // both, and a value becomes a one-clip selection focused on itself.
        set => SetSelectedClips(value is null ? Array.Empty<string>() : [value], value);
    }

    /// <summary>The complete deterministic selection when several clips are selected.</summary>
    public IReadOnlySet<string> SelectedClipIds => _selectedClipIds;

    private readonly HashSet<string> _selectedClipIds = new(StringComparer.Ordinal);

    public event EventHandler? Changed;

    /// <summary>Replace selection with well-defined focus semantics: missing or invalid focus chooses the lexicographically smallest selected ID.</summary>
    public bool SetSelectedClips(IEnumerable<string> clipIds, string? focusedClipId = null)
    {
        ArgumentNullException.ThrowIfNull(clipIds);
        // Blank and whitespace IDs are dropped and duplicates collapse, so { "a", "a", " " }
        // yields the single selection { "a" }.
        var next = new HashSet<string>(clipIds.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);
        // Focus precedence: the requested focus if it is selected, else the current focus if it
        // survives, else the ordinal-smallest ID; for { "c", "b" } with no usable focus that is
        // "b". An empty set gives a null focus.
        string? nextFocus = !string.IsNullOrWhiteSpace(focusedClipId) && next.Contains(focusedClipId)
            ? focusedClipId
            : !string.IsNullOrWhiteSpace(_selectedClipId) && next.Contains(_selectedClipId)
                ? _selectedClipId
                : next.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        // No change means no Changed event and a false return, so repeated identical assignments
        // do not trigger refreshes.
        if (_selectedClipIds.SetEquals(next) && string.Equals(_selectedClipId, nextFocus, StringComparison.Ordinal)) return false;
        _selectedClipIds.Clear();
        _selectedClipIds.UnionWith(next);
        _selectedClipId = nextFocus;
        Notify();
        return true;
    }

    /// <summary>Add or remove one clip. Removing the focus promotes the next deterministic remaining ID; clearing yields a null focus.</summary>
    public bool ToggleSelectedClip(string clipId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clipId);
        // Works on a copy so the live set is only replaced inside SetSelectedClips, which also
        // raises the single notification.
        var next = new HashSet<string>(_selectedClipIds, StringComparer.Ordinal);
        string? focus = _selectedClipId;
        if (!next.Remove(clipId))
        {
            next.Add(clipId);
            // A newly added clip always takes the focus.
            focus = clipId;
        }
        else if (string.Equals(focus, clipId, StringComparison.Ordinal))
        {
            // Computed here because the removed clip is gone from the set; passing it as the focus
            // would be rejected anyway and fall through to the same ordinal-smallest rule.
            focus = next.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        }
        return SetSelectedClips(next, focus);
    }

    public bool ClearSelection() => SetSelectedClips([]);

    public void Notify() => Changed?.Invoke(this, EventArgs.Empty);
}
