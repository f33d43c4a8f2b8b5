namespace Dalrenor.Core.Session;

/// <summary>
/// Wraps a live, mutate-per-tick drag on a single timeline element as
/// exactly one undo step plus one save pass on release.
/// </summary>
/// <remarks>
/// Usage:
/// <code>
/// var edit = new ClipLiveEdit();
/// edit.Begin(_session);             // snapshot-before, opens gesture scope
/// edit.Mutate(() => clip.X = Y);    // as many times as needed, per tick
/// edit.End(true);                   // keep → closes gesture, marks dirty
/// // or:
/// edit.End(false);                  // cancel → rolls the before-snapshot back
/// </code>
/// <c>Begin</c> snapshots the before-state and opens a gesture scope;
/// <c>End(true)</c> closes the scope and issues one MarkDirty that captures
/// the final state. A gesture that never mutates (a click without drag) is
/// rolled back on <c>End</c>.
/// </remarks>
public sealed class ClipLiveEdit
{
    private ProjectSession? _session;
    private bool _active;
    private bool _mutated;

    /// <summary>Whether a gesture is currently open. Only one gesture may be
    /// open at a time — nesting is not supported.</summary>
    public bool IsActive => _active;

    /// <summary>
    /// Snapshots the before-state and opens the gesture scope.
    /// </summary>
    /// <exception cref="InvalidOperationException">If a gesture is already
    /// open.</exception>
    public void Begin(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Throwing before touching the session keeps a second Begin from taking a second
        // before-snapshot.
        if (_active)
            throw new InvalidOperationException("ClipLiveEdit is already active.");

        // The snapshot is taken first; it is the record End rolls back on cancel or when nothing
        // was mutated.
        session.RecordBeforeEdit();
        session.GestureOpened();

        _session = session;
        _active = true;
        _mutated = false;
    }

    /// <summary>
    /// Applies one mutation step within the open gesture. Safe to call many
    /// times per tick — each call marks the session dirty within the gesture
    /// scope opened in <see cref="Begin"/>.
    /// </summary>
    public void Mutate(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!_active || _session is null)
            throw new InvalidOperationException("ClipLiveEdit.Begin must be called first.");

        action();
        _session.MarkDirtyWithinGesture();
        // Set only after the action returns, so a throwing mutation leaves both this flag and the
        // dirty mark untouched.
        _mutated = true;
    }

    /// <summary>
    /// Closes the gesture. <paramref name="keep"/> = true marks the session
    /// dirty, capturing the end state. <paramref name="keep"/> = false (the
    /// caller's cancel path), or a gesture without any mutation, rolls back
    /// the record taken in <see cref="Begin"/>.
    /// </summary>
    public void End(bool keep = true)
    {
        // End without an open gesture is a no-op, so release and cancel paths may both call it.
        if (!_active || _session is null) return;

        // The scope closes on both paths, before the rollback or the final MarkDirty.
        _session.GestureClosed();

        if (!keep || !_mutated)
        {
            // Either explicitly cancelled or a no-op gesture (Begin with zero
            // mutations — a bare click).
            _session.RollbackLastRecord();
        }
        else
        {
            _session.MarkDirty();
        }

        // Clearing state lets the same instance run the next gesture.
        _session = null;
        _active = false;
        _mutated = false;
    }
}
