/*
 * Wraps a run of live edits on a ProjectSession as one open gesture. Begin takes the snapshot,
 * Mutate runs each change and marks the session dirty within the gesture, and End closes the
 * gesture. End then keeps or discards the record.
 */
namespace Dalrenor.Core.Session;

/// <summary>
/// Live clip-surgery session. Begin opens one grouped snapshot for the
/// ENTIRE session; each gesture step mutates the working copy directly;
/// End(true) closes it as one undo record. A click-without-drag waives the record.
/// </summary>
public sealed class ClipLiveEdit
{
    private ProjectSession? _session;
    private bool _active;
    private bool _mutated;

    public bool IsActive => _active;

    public void Begin(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A nested Begin throws rather than taking a second snapshot.
        if (_active) throw new InvalidOperationException("ClipLiveEdit is already active.");

        // One snapshot for the whole session; every mutation below is grouped
        // under one open gesture so undo takes a single Ctrl+Z.
        session.RecordBeforeEdit();
        session.GestureOpened();
        _session = session;
        _active = true;
        _mutated = false;
    }

    public void Mutate(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!_active || _session is null) throw new InvalidOperationException("ClipLiveEdit.Begin must be called first.");

        action();
        _session.MarkDirtyWithinGesture();
        _mutated = true;
    }

    public void End(bool keep = true)
    {
        // End on an inactive instance returns at once, so repeated calls do nothing.
        if (!_active || _session is null) return;

        _session.GestureClosed();

        // Cancelling and never mutating both roll back, so a click without a change leaves no undo
        // entry.
        if (!keep || !_mutated)
        {
            // Roll back the gesture's working-copy mutations and undo record.
            _session.RollbackLastRecord();
        }
        else
        {
            _session.MarkDirty();
        }

        // The fields are reset so the same instance can Begin again.
        _session = null;
        _active = false;
        _mutated = false;
    }
}
