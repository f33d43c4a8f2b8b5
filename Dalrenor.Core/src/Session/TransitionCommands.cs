using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// The transition workspace, named under the project's one vocabulary — cut, fade,
/// transition, block — and the one place it commits edits.
///
/// Two mechanisms, one commit:
///
/// - A <b>cut</b> is a <see cref="Transition"/> record between two adjacent clips on
///   a track, and the two clips keep their own trim. Its type is
///   <see cref="TransitionType"/>.
/// - A <b>fade</b> is a clip's own <see cref="Clip.FadeInFrames"/> /
///   <see cref="Clip.FadeOutFrames"/> edge — envelope arithmetic inside one clip,
///   not a junction between two.
///
/// Both are blocks, for selection and the inspector and the hit-test. The kind
/// decides what an edit means; this class runs it, so the MCP surface and the UI
/// cannot drift.
/// </summary>
public static class TransitionCommands
{
    /// <summary>
    /// The clips a fade on the given edge of <paramref name="clip"/> reaches —
    /// always that clip first, then (when <paramref name="expandLinks"/>) every
    /// linked clip carrying the same <see cref="Clip.FadeInFrames"/> /
    /// <see cref="Clip.FadeOutFrames"/> value on the same edge.
    /// </summary>
    /// <remarks>
    /// <b>This is the group-fade rule, and its reach is deliberate.</b> A fade on
    /// one clip of a group reaching every member at once is the same propagation
    /// <see cref="LinkGroup.Expand"/> exists for — "transition this" on a linked
    /// pair means both sides — but it extends only to linked clips whose fade on
    /// that edge is <i>already equal</i> to the one being set. That narrower rule
    /// is what keeps a group deliberately faded independently from being
    /// retimed as a side effect of fading any one member.
    ///
    /// A linked clip sitting on a locked track, or one whose media does not
    /// support a fade, is left alone rather than failing the whole entry point;
    /// only the clip the caller named directly is ever required to be editable,
    /// and the caller is trusted to have checked that itself.
    /// </remarks>
    public static IReadOnlyList<Clip> FadeTargets(
        Timeline timeline, Clip clip, FadeEdge edge, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(clip);
        List<Clip> targets = [clip];
        if (!expandLinks || string.IsNullOrEmpty(clip.LinkGroupId))
            return targets;
        // The fade value is read before any target changes; it is the value linked clips must
        // already share to be included.
        var fade = FadeOf(clip, edge);
        // Ordinal sorting gives a stable target order however LinkGroup.Expand orders its result.
        foreach (var id in LinkGroup.Expand(timeline, [clip.Id]).OrderBy(id => id, StringComparer.Ordinal))
        {
            if (string.Equals(id, clip.Id, StringComparison.Ordinal)) continue;
            if (!TransitionBlocks.TryFindClip(timeline, id, out var other, out var trackIdx)) continue;
            if (timeline.Tracks[trackIdx].Locked) continue;
            if (!TransitionBlocks.SupportsFade(other.MediaType)) continue;
            if (FadeOf(other, edge) != fade) continue;
            targets.Add(other);
        }
        return targets;
    }

    // -- Add ---------------------------------------------------------

    /// <summary>
    /// Engages a transition at a clip corner: when the edge has a neighbour, a
    /// cut of <paramref name="frames"/> frames bridges the two clips; on an edge
    /// with no neighbour, a fade eases the clip in or out.
    /// </summary>
    /// <param name="session">The open project; the edit is recorded for undo.</param>
    /// <param name="corner">The edge to engage — from <see cref="TransitionBlocks.NearestFreeCorner"/>
    /// or a hit-test.</param>
    /// <param name="frames">The requested handle, clamped to <c>2..</c>
    /// <see cref="TransitionBlocks.MaxCut"/> for a cut, clamped to
    /// <c>1..</c> <see cref="TransitionBlocks.MaxFade"/> for a fade. The clamp is
    /// silent by design: a drag that passes the room limit caps there.</param>
    /// <param name="expandLinks">True propagates to linked clips whose fade on the
    /// same edge is already equal (<see cref="FadeTargets"/>).</param>
    /// <param name="created">The block just placed.</param>
    /// <returns>Fail when the edge is already engaged, when there is no room for
    /// the transition, or when the track is locked.</returns>
    public static EditResult Add(
        ProjectSession session,
        ClipCorner corner,
        int frames,
        bool expandLinks,
        out TransitionBlockRef? created)
    {
        ArgumentNullException.ThrowIfNull(session);
        created = null;
        var timeline = session.ActiveTimeline;
        // An out-of-range index only ever arrives off a stale or malformed ref;
        // the lock check is simply skipped for it rather than failing.
        if (corner.TrackIndex >= 0 && corner.TrackIndex < timeline.Tracks.Count
            && timeline.Tracks[corner.TrackIndex].Locked)
            return EditResult.Fail("Track is locked — unlock it before editing.");
        var index = new TransitionIndex(timeline);
        // Checked before Commit so an engaged edge fails without taking an undo record.
        if (!TransitionBlocks.IsFree(index, corner))
            return EditResult.Fail("That edge already has a transition.");

        TransitionBlockRef? made = null;
        var result = Commit(session, () =>
        {
            // <c>pair</c> only exists on an edge with a neighbour — a track edge is necessarily a fade.
            if (corner.Pair is var (clipA, clipB))
            {
                // Cuts need at least two frames; when the room is under two the clamp falls short
                // and the lambda reports no change.
                var applied = TransitionBlocks.Clamp(frames, TransitionBlocks.MinCutFrames, MaxCut(session, index, clipA, clipB));
                if (applied < TransitionBlocks.MinCutFrames) return false;
                var cut = PlaceCut(session, clipA, clipB,
                    TransitionBlocks.DefaultTypeFor(clipA.MediaType), applied);
                made = TransitionBlockRef.Cut(cut.Id);
                return true;
            }
            var changed = false;
            foreach (var target in FadeTargets(timeline, corner.Clip, corner.Edge, expandLinks))
            {
                var applied = TransitionBlocks.Clamp(frames, TransitionBlocks.MinFadeFrames,
                    TransitionBlocks.MaxFade(index, target, corner.Edge));
                // A linked clip with no room is skipped while the others still get the fade.
                if (applied <= 0) continue;
                SetFade(target, corner.Edge, applied);
                changed = true;
            }
            // The returned ref names the clip the caller chose even when linked clips changed too.
            if (changed) made = TransitionBlockRef.Fade(corner.Edge, corner.Clip.Id);
            return changed;
        });
        if (!result.Ok) return result;
        // Commit reports success on a no-op, so a missing block is what marks the no-room case.
        if (made is null) return EditResult.Fail("There is no room for a transition at that edge.");
        created = made;
        return result;
    }

    /// <summary>
    /// Engages a transition on an edge the pointer did not name — the keyboard
    /// path and the toolbar Add. Picks a track from the focused clip or the
    /// playhead (<see cref="TransitionBlocks.TrackForDefault"/>), then that
    /// track's nearest free edge (<see cref="TransitionBlocks.NearestFreeCorner"/>),
    /// and asks for one second's worth of frames.
    /// <paramref name="created"/> is the block the command placed.
    /// </summary>
    public static EditResult AddDefault(
        ProjectSession session,
        string? focusedClipId,
        int playheadFrame,
        bool expandLinks,
        out TransitionBlockRef? created)
    {
        ArgumentNullException.ThrowIfNull(session);
        created = null;
        var timeline = session.ActiveTimeline;
        var index = new TransitionIndex(timeline);
        var trackIndex = TransitionBlocks.TrackForDefault(index, focusedClipId, playheadFrame, session);
        var corner = trackIndex is int track
            ? TransitionBlocks.NearestFreeCorner(index, track, playheadFrame, session)
            : null;
        if (corner is not ClipCorner chosen)
            return EditResult.Fail(
                "No free clip edge for a transition. Every edge on this track already has one.");
        // One second of frames. Math.Max keeps a zero or negative Fps from asking for nothing.
        return Add(session, chosen, Math.Max(1, timeline.Fps), expandLinks, out created);
    }

    // -- Resize and type ---------------------------------------------

    /// <summary>
    /// Retimes a transition to <paramref name="frames"/> frames. A cut is
    /// clamped into <c>2..</c> <see cref="TransitionBlocks.MaxCut"/>; a fade is
    /// clamped into <c>1..</c> the corner's <see cref="TransitionBlocks.MaxFade"/>.
    /// </summary>
    public static EditResult SetFrames(
        ProjectSession session, TransitionBlockRef blockRef, int frames, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = session.ActiveTimeline;
        var index = new TransitionIndex(timeline);
        var block = TransitionBlocks.Find(index, blockRef);
        if (block is null)
            return EditResult.Fail("That transition is no longer on the timeline.");
        if (timeline.Tracks[block.TrackIndex].Locked)
            return EditResult.Fail("Track is locked — unlock it before editing.");
        return Commit(session, () =>
        {
            if (block.Transition is { } transition && block.ClipB is { } clipB)
            {
                var applied = TransitionBlocks.Clamp(frames, TransitionBlocks.MinCutFrames,
                    TransitionBlocks.MaxCut(index, block.Clip, clipB));
                // No change when the clamp leaves the duration as it was, so Commit withdraws the
                // record.
                if (applied < TransitionBlocks.MinCutFrames || applied == transition.DurationFrames) return false;
                transition.DurationFrames = applied;
                return true;
            }
            var edge = blockRef.Edge;
            var changed = false;
            foreach (var target in FadeTargets(timeline, block.Clip, edge, expandLinks))
            {
                var maxFrames = TransitionBlocks.MaxFade(index, target, edge);
                var applied = TransitionBlocks.Clamp(frames, TransitionBlocks.MinFadeFrames, maxFrames);
                if (applied <= 0 || applied == FadeOf(target, edge)) continue;
                SetFade(target, edge, applied);
                changed = true;
            }
            return changed;
        });
    }

    /// <summary>
    /// Sets a cut's semantic type (<see cref="TransitionType"/>) — "transition
    /// type" in the vocabulary's sense, styling a <i>cut</i> and nothing else.
    ///
    /// A fade has no type and is refused. The edit also fails when
    /// <paramref name="type"/> does not fit the cut's media family, or when
    /// either clip sits on a locked track.
    /// </summary>
    public static EditResult SetType(ProjectSession session, TransitionBlockRef blockRef, TransitionType type)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (blockRef.Kind != TransitionBlockKind.Cut)
            return EditResult.Fail("A fade has no transition type.");
        var transition = session.ActiveTimeline.Transitions
            .FirstOrDefault(t => string.Equals(t.Id, blockRef.Id, StringComparison.Ordinal));
        if (transition is null)
            return EditResult.Fail("That transition is no longer on the timeline.");
        if (session.ActiveTimeline.AdjacentClipPair(transition.ClipIdA, transition.ClipIdB) is not var (_, clipA, _)
            || !TransitionBlocks.SupportsType(clipA.MediaType, type))
            return EditResult.Fail("That transition type does not match this cut.");
        if (EditCommands.IsClipOnLockedTrack(session.ActiveTimeline, transition.ClipIdA)
            || EditCommands.IsClipOnLockedTrack(session.ActiveTimeline, transition.ClipIdB))
            return EditResult.Fail("Track is locked — unlock it before editing.");
        return Commit(session, () =>
        {
            // An unchanged type is a no-op and takes no undo record.
            if (transition.Type == type) return false;
            transition.Type = type;
            return true;
        });
    }

    /// <summary>Sets the fade curve on a fade — a cut has no curve.</summary>
    public static EditResult SetCurve(
        ProjectSession session, TransitionBlockRef blockRef, Interpolation curve, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!blockRef.IsFade)
            return EditResult.Fail("A cut transition has no fade curve.");
        var timeline = session.ActiveTimeline;
        var block = TransitionBlocks.Find(timeline, blockRef);
        if (block is null)
            return EditResult.Fail("That fade is no longer on the timeline.");
        if (timeline.Tracks[block.TrackIndex].Locked)
            return EditResult.Fail("Track is locked — unlock it before editing.");
        var edge = blockRef.Edge;
        return Commit(session, () =>
        {
            var changed = false;
            foreach (var target in FadeTargets(timeline, block.Clip, edge, expandLinks))
            {
                if (edge == FadeEdge.In && target.FadeInInterpolation != curve)
                {
                    target.FadeInInterpolation = curve;
                    changed = true;
                }
                else if (edge == FadeEdge.Out && target.FadeOutInterpolation != curve)
                {
                    target.FadeOutInterpolation = curve;
                    changed = true;
                }
            }
            return changed;
        });
    }

    // -- Remove ------------------------------------------------------

    /// <summary>
    /// Removes a cut — the clips go back to abutting. A fade has no self-standing
    /// existence: it is envelope arithmetic, and removing it is setting that
    /// edge's fade back to zero.
    /// </summary>
    public static EditResult Remove(
        ProjectSession session, TransitionBlockRef blockRef, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = session.ActiveTimeline;
        if (blockRef.Kind == TransitionBlockKind.Cut)
        {
            var index = timeline.Transitions.FindIndex(
                t => string.Equals(t.Id, blockRef.Id, StringComparison.Ordinal));
            if (index < 0)
                return EditResult.Fail("That transition is no longer on the timeline.");
            // A cut touches two clips, so lock is checked on both ends.
            var transition = timeline.Transitions[index];
            if (EditCommands.IsClipOnLockedTrack(timeline, transition.ClipIdA)
                || EditCommands.IsClipOnLockedTrack(timeline, transition.ClipIdB))
                return EditResult.Fail("Track is locked — unlock it before editing.");
            return Commit(session, () =>
            {
                // The index was found before Commit and the list is not touched between, so it
                // still names the same transition.
                timeline.Transitions.RemoveAt(index);
                return true;
            });
        }
        var block = TransitionBlocks.Find(timeline, blockRef);
        if (block is null)
            return EditResult.Fail("That fade is no longer on the timeline.");
        if (timeline.Tracks[block.TrackIndex].Locked)
            return EditResult.Fail("Track is locked — unlock it before editing.");
        var edge = blockRef.Edge;
        return Commit(session, () =>
        {
            foreach (var target in FadeTargets(timeline, block.Clip, edge, expandLinks))
                SetFade(target, edge, 0);
            // Always reports a change, even when every fade was already zero, so this takes an
            // undo record each time.
            return true;
        });
    }

    // -- Mechanisms, shared with the MCP surface ---------------------

    internal static int FadeOf(Clip clip, FadeEdge edge)
        => edge == FadeEdge.In ? clip.FadeInFrames : clip.FadeOutFrames;

    internal static void SetFade(Clip clip, FadeEdge edge, int frames)
    {
        if (edge == FadeEdge.In) clip.FadeInFrames = frames;
        else clip.FadeOutFrames = frames;
    }

    /// <summary>
    /// Places the cut between <paramref name="a"/> and <paramref name="b"/>
    /// directly — the single path both <see cref="Add"/> and the MCP
    /// <c>AddTransition</c> use, so the two surfaces cannot drift.
    /// </summary>
    internal static Transition PlaceCut(
        ProjectSession session, Clip a, Clip b, TransitionType type, int frames)
    {
        var timeline = session.ActiveTimeline;
        // An audio cut pulls A's tail onto A's own playout boundary — a move of
        // an existing handle, never a creation of one.
        if (TransitionBlocks.IsAudio(type))
            a.TrimEndFrame = TransitionBlocks.TailHandle(session, a);
        // One cut per adjacency, and the new one says what it says. A record
        // surviving on this (A, B) would carry its own type and duration while
        // the producer plays whichever records it meets first.
        timeline.Transitions.RemoveAll(t =>
            string.Equals(t.ClipIdA, a.Id, StringComparison.Ordinal)
            && string.Equals(t.ClipIdB, b.Id, StringComparison.Ordinal));
        var transition = new Transition
        {
            Id = Timeline.NewId(),
            ClipIdA = a.Id,
            ClipIdB = b.Id,
            Type = type,
            DurationFrames = frames,
        };
        timeline.Transitions.Add(transition);
        // The cut replaces the fades on the two edges it joins.
        a.FadeOutFrames = 0;
        b.FadeInFrames = 0;
        return transition;
    }

    /// <summary>
    /// The most frames the A-tail / B-head window of a <see cref="PlaceCut"/>
    /// between <paramref name="a"/> and <paramref name="b"/> may span — see
    /// <see cref="TransitionBlocks.MaxCut"/>.
    /// </summary>
    internal static int MaxCut(ProjectSession session, TransitionIndex index, Clip a, Clip b)
        => TransitionBlocks.MaxCut(index, a, b, TransitionBlocks.TailHandle(session, a));

    private static EditResult Commit(ProjectSession session, Func<bool> mutate)
    {
        // Recorded before the mutation, because the snapshot must hold the state the undo returns
        // to.
        session.RecordBeforeEdit();
        bool changed;
        // A failing mutation withdraws the record and rethrows, so no partial edit is left on the
        // undo stack.
        try { changed = mutate(); }
        catch { session.RollbackLastRecord(); throw; }
        if (!changed)
        {
            // A recorded no-op's undo would restore the state the caller is
            // standing on and report success for doing nothing. So the record
            // is withdrawn.
            session.RollbackLastRecord();
            return EditResult.Success();
        }
        session.MarkDirty();
        return EditResult.Success();
    }
}
