using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>AE-style live resize of a fade / cut handle.</summary>
public sealed class TransitionDrag
{
    /// <summary>
    /// Every _original* field below is captured once at construction, so later cancels and
    /// "changed" checks compare against the state before the first live edit.
    /// </summary>
    private readonly ProjectSession _session;
    private readonly Clip _clip;          // an affected clip of a fade; clip A of a cut
    private readonly Clip? _clipB;        // clip B of a cut; null for a fade
    private readonly FadeEdge _edge;
    private readonly bool _creating;
    private readonly int _max;
    private readonly Transition? _existing;
    private readonly ClipLiveEdit _live = new();
    private readonly int _originalCutFrames;
    private readonly int _originalFadeOutA;
    private readonly int _originalTrimEndA;
    private readonly int _originalFadeInB;
    private readonly List<(Clip Clip, int OriginalFadeFrames, int Max)> _fades = [];
    private Transition? _placed;
    private bool _open;

    /// <summary>A fade, or a cut whose Transition row was created now. An aborted first
    /// pull is undone by reverting the whole drag.</summary>
    private TransitionDrag(ProjectSession session, Clip clip, Clip? clipB, FadeEdge edge,
        bool creating, bool rightEdge, int max, Transition? existing)
    {
        _session = session;
        _clip = clip;
        _clipB = clipB;
        _edge = edge;
        _creating = creating;
        RightEdge = rightEdge;
        _max = max;
        _existing = existing;
        _placed = existing;
        // Zero for a cut created by this drag. Changed() reads this only when _existing is set.
        _originalCutFrames = existing?.DurationFrames ?? 0;
        _originalFadeOutA = clip.FadeOutFrames;
        _originalTrimEndA = clip.TrimEndFrame;
        _originalFadeInB = clipB?.FadeInFrames ?? 0;
    }

    public bool IsCut => _clipB != null;
    public bool IsOpen => _open;

    /// <summary>The clips every live edit writes to, before the drag opens — lets the app
    /// flag them to the renderer as rebake targets. A fade's linked mates when the drag was
    /// begun with expand-links; a cut's clip B included.</summary>
    public IReadOnlyList<string> ClipIds
    {
        get
        {
            var ids = new List<string> { _clip.Id };
            if (_clipB != null) ids.Add(_clipB.Id);
            ids.AddRange(_fades.Select(f => f.Clip.Id));
            // A clip can be both _clip and one of _fades. Each id is listed once, compared
            // ordinally.
            return ids.Distinct(StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>Which side of the overlap the handle stands on, as last dragged to. Grabbing
    /// a handle keeps its pair's other half: a fade begun on its In edge is anchored to its
    /// End edge even after the pointer crosses its width, and back.</summary>
    public bool RightEdge { get; private set; }

    /// <summary>Frames the block is currently set to span (full width for a cut — overlap is
    /// the derived half of it).</summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Only a block being created may shrink to nothing. An existing cut stays at 2 frames or more
    /// and a fade at 1 or more, so resizing never deletes an existing block.
    /// </summary>
    public int MinFrames => _creating ? 0 : IsCut ? TransitionBlocks.MinCutFrames : TransitionBlocks.MinFadeFrames;
    public int MaxFrames => _max;

    /// <summary>Where a released fade block lands; null when it has nothing to select (a
    /// dismissed zero fade, or a cut dissolved back to its hard cut). Live, so a drag that
    /// recreates or dissolves a cut selects what it did.</summary>
    public TransitionBlockRef? Ref
    {
        get
        {
            if (!IsCut)
                return Frames > 0
                    ? TransitionBlockRef.Fade(_edge, _clip.Id)
                    : null;
            // The row may have been removed from the timeline, and then there is nothing to
            // select.
            return _placed != null && _session.ActiveTimeline.Transitions.Contains(_placed)
                ? TransitionBlockRef.Cut(_placed.Id)
                : null;
        }
    }

    /// <summary>The far border — the clip's start for a fade dragged from its In edge, its
    /// end for any other grab, the cut border for a cut.</summary>
    public int AnchorFrame => IsCut || _edge == FadeEdge.Out ? _clip.EndFrame : _clip.StartFrame;

    /// <summary>The edge the grabbed handle sits on, following the pointer.</summary>
    public int EdgeFrame => !IsCut
        ? _edge == FadeEdge.Out ? _clip.EndFrame - Frames : _clip.StartFrame + Frames
        : _clip.EndFrame - Frames / 2 + (RightEdge ? Frames : 0);

    /// <summary>The frame to scrub to: the grabbed handle clamped into the clip it belongs
    /// to, so grabbing a clip's Out handle shows its source at the cut rather than clip B's
    /// head.</summary>
    public int PreviewFrame
    {
        get
        {
            var clip = IsCut && RightEdge ? _clipB! : _clip;
            // Math.Max keeps the upper bound from dropping below StartFrame on an empty clip,
            // because Math.Clamp throws when max < min.
            return Math.Clamp(EdgeFrame, clip.StartFrame, Math.Max(clip.StartFrame, clip.EndFrame - 1));
        }
    }

    /// <summary>Grab an existing block's handle — a clip's faint triangle, or a cut block's
    /// half spanning the border.</summary>
    public static TransitionDrag? BeginResize(ProjectSession session,
        TransitionBlockRef blockRef, bool rightEdge, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = session.ActiveTimeline;
        var index = new TransitionIndex(timeline);
        var block = TransitionBlocks.Find(index, blockRef);
        if (block == null) return null;
        if (timeline.Tracks[block.TrackIndex].Locked) return null;

        TransitionDrag drag;
        if (block.Transition != null && block.ClipB is { } clipB)
        {
            drag = new TransitionDrag(session, block.Clip, clipB, FadeEdge.Out, false,
                rightEdge, TransitionBlocks.MaxCut(index, block.Clip, clipB, null), block.Transition);
            // Frames is seeded directly, not through Apply, so opening writes nothing and the
            // first Apply compares against the real current size.
            drag.Frames = block.Frames;
        }
        else
        {
            var edge = blockRef.Edge;
            drag = new TransitionDrag(session, block.Clip, null, edge, false,
                edge == FadeEdge.In, TransitionBlocks.MaxFade(index, block.Clip, edge), null);
            // As for a cut, the current fade length is seeded without a live edit.
            drag.Frames = TransitionCommands.FadeOf(block.Clip, edge);
            foreach (var m in TransitionCommands.FadeTargets(timeline, block.Clip, edge, expandLinks))
                drag._fades.Add((m, TransitionCommands.FadeOf(m, edge),
                    TransitionBlocks.MaxFade(index, m, edge)));
        }
        // Until Open runs, DragTo and Apply return Frames unchanged.
        drag.Open();
        return drag;
    }

    /// <summary>Empty timeline clip corner, or a lone clip's In/Out handle with empty track
    /// space across it. A hard cut between two clips is represented by regular edge handles.</summary>
    public static TransitionDrag? BeginCreate(ProjectSession session, ClipCorner corner, bool expandLinks)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timeline = session.ActiveTimeline;
        // An out-of-range track index skips the lock test here and is left for IsFree to judge.
        if (corner.TrackIndex >= 0 && corner.TrackIndex < timeline.Tracks.Count
            && timeline.Tracks[corner.TrackIndex].Locked) return null;
        var index = new TransitionIndex(timeline);
        if (!TransitionBlocks.IsFree(index, corner)) return null;

        TransitionDrag drag;
        // A corner between two clips creates a cut. A lone clip's corner creates a fade on that
        // clip and any link targets.
        if (corner.Pair is var (a, b))
        {
            drag = new TransitionDrag(session, a, b, FadeEdge.Out, true,
                corner.Edge == FadeEdge.In, TransitionCommands.MaxCut(session, index, a, b), null);
        }
        else
        {
            drag = new TransitionDrag(session, corner.Clip, null, corner.Edge, true,
                corner.Edge == FadeEdge.In, TransitionBlocks.MaxFade(index, corner.Clip, corner.Edge), null);
            foreach (var m in TransitionCommands.FadeTargets(timeline, corner.Clip, corner.Edge, expandLinks))
                drag._fades.Add((m, TransitionCommands.FadeOf(m, corner.Edge),
                    TransitionBlocks.MaxFade(index, m, corner.Edge)));
        }
        drag.Open();
        return drag;
    }

    /// <summary>Move the handle to an edge frame; the layout follows live. Returns the new
    /// frame count.</summary>
    public int DragTo(int edgeFrame)
    {
        if (!_open) return Frames;
        if (!IsCut)
            return Apply(TransitionBlocks.FadeFramesAt(_clip, _edge, edgeFrame));
        var border = _clip.EndFrame;
        if (_creating)
        {
            // A pull that began on an edge handle is anchored to that edge: crossing the
            // border reads as the block flipping sides.
            if (edgeFrame != border) RightEdge = edgeFrame > border;
            return Apply(TransitionBlocks.CutFramesAt(border, edgeFrame));
        }
        // Frames is the full width, so the distance from the border is doubled. For example, with
        // a border at 100, a right handle at 106 gives 12. Crossing the border yields a negative
        // value, which clamps to MinFrames.
        return Apply(2 * (RightEdge ? edgeFrame - border : border - edgeFrame));
    }

    /// <summary>Set the frame count directly, clamped to the legal range. Returns it.</summary>
    public int Apply(int frames)
    {
        if (!_open) return Frames;
        var n = TransitionBlocks.Clamp(frames, MinFrames, _max);
        // The clamp allows 1 when creating. One frame is turned into 0 so no block is placed.
        if (IsCut && _creating && n < TransitionBlocks.MinCutFrames) n = 0; // a sub-2-frame cut is no block at all
        // A size that is unchanged does no live mutation at all.
        if (n == Frames) return Frames;
        _live.Mutate(() => { if (IsCut) ApplyCut(n); else ApplyFades(n); });
        // Frames is updated only after the mutation has run, so a throwing mutation leaves it at
        // the old size.
        Frames = n;
        return Frames;
    }

    public bool Commit()
    {
        if (!_open) return false;
        // _open is cleared before End, so a second Commit or Cancel returns without ending the
        // live edit twice.
        _open = false;
        var changed = Changed();
        // A drag that ends where it began is closed as unchanged, the same as Cancel.
        _live.End(changed);
        return changed;
    }

    public void Cancel()
    {
        if (!_open) return;
        _open = false;
        _live.End(false);
    }

    private void Open()
    {
        _live.Begin(_session);
        _open = true;
    }

    private void ApplyFades(int frames)
    {
        foreach (var (clip, _, max) in _fades)
        {
            // Zero clears every fade. Otherwise each clip is clamped to its own room (at least 1),
            // so a mate with less room stops short of the others.
            var n = frames <= 0 ? 0 : TransitionBlocks.Clamp(frames, TransitionBlocks.MinFadeFrames, max);
            TransitionCommands.SetFade(clip, _edge, n);
        }
    }

    /// <summary>Resize the cut's Transition row, recreating it if an earlier pull removed it
    /// or it is no longer on the timeline.</summary>
    private void ApplyCut(int frames)
    {
        var timeline = _session.ActiveTimeline;
        if (frames < TransitionBlocks.MinCutFrames)
        {
            // Evaporated: the creation described nothing yet, so it leaves no trace.
            if (_placed != null && _existing == null)
            {
                timeline.Transitions.Remove(_placed);
                _placed = null;
                _clip.FadeOutFrames = _originalFadeOutA;
                _clip.TrimEndFrame = _originalTrimEndA;
                _clipB!.FadeInFrames = _originalFadeInB;
            }
            return;
        }
        // The row is recreated if an earlier pull dropped it or it is no longer on the timeline.
        if (_placed == null || !timeline.Transitions.Contains(_placed))
            _placed = TransitionCommands.PlaceCut(_session, _clip, _clipB!,
                TransitionBlocks.DefaultTypeFor(_clip.MediaType), frames);
        else
            _placed.DurationFrames = frames;
    }

    private bool Changed()
    {
        if (!IsCut)
            return _fades.Any(f => TransitionCommands.FadeOf(f.Clip, _edge) != f.OriginalFadeFrames);
        // A created cut counts as a change only if its row is still on the timeline at commit.
        if (_existing == null)
            return _placed != null && _session.ActiveTimeline.Transitions.Contains(_placed);
        return _existing.DurationFrames != _originalCutFrames;
    }
}
