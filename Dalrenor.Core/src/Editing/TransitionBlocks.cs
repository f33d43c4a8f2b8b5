using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Editing;

// WHY: One set of pure rules for the clip-corner widget: what a corner's edits
// would be (the endpose DisplayMath), what can occupy a corner (the mover), and
// how the magnetic choice orders candidates (the session). Views/ only project
// these into pixels.
public static class TransitionBlocks
{
    /// <summary>Smallest nonzero fade handle.</summary>
    public const int MinFadeFrames = 1;

    public const int MinCutFrames = 2;

    /// <summary>A new video/still cut is a cross-dissolve by default; audio
    /// takes its default from <see cref="DefaultTypeFor"/>.</summary>
    public const TransitionType DefaultType = TransitionType.CrossDissolve;

    public static TransitionType DefaultTypeFor(ClipType mediaType) =>
        mediaType == ClipType.audio ? TransitionType.ConstantPower : TransitionType.CrossDissolve;

    /// <summary>True for the two audio cut types. The ruler and Transition ▸ use
    /// this where video takes a cut type.</summary>
    public static bool IsAudio(TransitionType type) => type is TransitionType.ConstantPower or TransitionType.EqualGain;

    /// <summary>Can a cut of this <paramref name="type"/> sit on this media type?
    /// Audio cuts need audio; video cuts need a cut-eligible visual type.</summary>
    public static bool SupportsType(ClipType mediaType, TransitionType type) =>
        IsAudio(type) ? mediaType == ClipType.audio : SupportsCut(mediaType);

    /// <summary>QuickCut fades exist on media clips only: not on composite
    /// titles or adjustments (empty stored arrays).</summary>
    public static bool SupportsFade(ClipType type) =>
        type <= ClipType.image || type == ClipType.sequence;

    // WHY: QuickCut's CUT_ELIGIBLE_TYPES is video&image.
    /// <summary>Video/still cut eligibility. Audio cuts use <see cref="SupportsType"/>.</summary>
    public static bool SupportsCut(ClipType type) =>
        type == ClipType.video || type == ClipType.image;

    /// <summary>
    /// Pair rule for a cut on a track. On an audio track both clips must be audio. On any other
    /// track the track must be video and both clips video or image, so a non-video visual track
    /// never gets a cut.
    /// </summary>
    internal static bool SupportsCut(ClipType track, ClipType a, ClipType b) =>
        track == ClipType.audio
            ? a == ClipType.audio && b == ClipType.audio
            : track == ClipType.video && SupportsCut(a) && SupportsCut(b);

    /// <summary>
    /// Builds a fresh index per call. Callers drawing many blocks should pass one shared
    /// TransitionIndex instead.
    /// </summary>
    public static IReadOnlyList<TransitionBlock> ForTimeline(Timeline timeline) =>
        ForTimeline(new TransitionIndex(timeline));

    /// <summary>
    /// Every fade arm and cut, for drawing, with no per-block clip scans. Cut
    /// eligibility is derived from the resolved pair, so it always agrees with
    /// the solver.
    /// </summary>
    public static IReadOnlyList<TransitionBlock> ForTimeline(TransitionIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        var blocks = new List<TransitionBlock>();
        // Fades come first, track by track in stored clip order, then all cuts. Drawing relies on
        // the list order, not on frame order.
        for (var t = 0; t < index.Timeline.Tracks.Count; t++)
        {
            foreach (var clip in index.Timeline.Tracks[t].Clips)
            {
                var fadeIn = FadeBlock(clip, t, FadeEdge.In);
                if (fadeIn is not null)
                    blocks.Add(fadeIn);
                var fadeOut = FadeBlock(clip, t, FadeEdge.Out);
                if (fadeOut is not null)
                    blocks.Add(fadeOut);
            }
        }
        foreach (var resolved in index.Resolved)
            blocks.Add(CutBlock(resolved));
        return blocks;
    }

    /// <summary>
    /// The block an action refers to - resolved at point of use, never held as
    /// an object - or null when the clip/cut is gone (delete, ripple, undo
    /// between click-select and the eventual gesture).
    /// </summary>
    public static TransitionBlock? Find(Timeline timeline, TransitionBlockRef blockRef) =>
        Find(new TransitionIndex(timeline), blockRef);

    /// <inheritdoc cref="Find(Timeline,TransitionBlockRef)"/>
    public static TransitionBlock? Find(TransitionIndex index, TransitionBlockRef blockRef)
    {
        ArgumentNullException.ThrowIfNull(index);
        // A null or empty id never matches anything, so an empty ref resolves to null instead of
        // hitting the first clip with an empty id.
        if (string.IsNullOrEmpty(blockRef.Id))
            return null;

        if (blockRef.Kind == TransitionBlockKind.Cut)
        {
            foreach (var resolved in index.Resolved)
            {
                if (string.Equals(resolved.Transition.Id, blockRef.Id, StringComparison.Ordinal))
                    return CutBlock(resolved);
            }
            return null;
        }

        // A fade ref is keyed by clip id plus edge. The block is rebuilt from current clip fields,
        // so a fade trimmed to zero since selection also yields null.
        if (!TryFindClip(index.Timeline, blockRef.Id, out var clip, out var track))
            return null;
        return FadeBlock(clip, track, blockRef.Edge);
    }

    /// <summary>
    /// Every candidate corner of one track: both corners of every fade-capable
    /// clip with frames, in timeline order, each carrying its cut-eligible
    /// neighbour when one butts up against that edge.
    /// </summary>
    public static IReadOnlyList<ClipCorner> Corners(Timeline timeline, int trackIndex, ProjectSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        var result = new List<ClipCorner>();
        if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
            return result;
        var track = timeline.Tracks[trackIndex];
        // Zero-length clips are dropped before ordering, so they neither get corners nor break
        // adjacency between their neighbours.
        var ordered = track.Clips.Where(c => c.DurationFrames > 0).OrderBy(c => c.StartFrame).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var clip = ordered[i];
            if (!SupportsFade(clip.MediaType))
                continue;
            // Each clip adds In then Out, so the list stays in timeline order. A clip with a
            // neighbour on both edges appears in two candidate pairs.
            result.Add(new ClipCorner(clip, trackIndex, FadeEdge.In, CutNeighbour(track, ordered, i, before: true, session)));
            result.Add(new ClipCorner(clip, trackIndex, FadeEdge.Out, CutNeighbour(track, ordered, i, before: false, session)));
        }
        return result;
    }

    /// <summary>The candidate for this clip edge, recomputed at point of use. Used
    /// by tools that already name a clip; corner keyboard adjusts use the
    /// focused <see cref="ClipCorner"/> directly.</summary>
    public static ClipCorner? Corner(Timeline timeline, string clipId, FadeEdge edge, ProjectSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (!TryFindClip(timeline, clipId, out var clip, out var track))
            return null;
        foreach (var corner in Corners(timeline, track, session))
        {
            // Matches by reference, not by id, because Corners rebuilds ClipCorner values while
            // the clip objects stay shared with the timeline.
            if (ReferenceEquals(corner.Clip, clip) && corner.Edge == edge)
                return corner;
        }
        return null;
    }

    /// <summary>
    /// What currently sits on this corner, if anything: a cut through it, a
    /// handle arm only when there is no cut, or nothing. Coincidence is cut
    /// territory (QuickCut 0.1.2): a fade never coexists with a union.
    /// </summary>
    public static TransitionBlockRef? Occupant(TransitionIndex index, ClipCorner corner)
    {
        ArgumentNullException.ThrowIfNull(index);
        var clip = corner.Clip;
        if (corner.Edge == FadeEdge.In)
        {
            // A cut wins over a stored fade at the same edge. A leftover FadeInFrames under a cut
            // is ignored here, not reported.
            var cut = index.AtHead(clip);
            if (cut is not null)
                return TransitionBlockRef.Cut(cut.Transition.Id);
            if (clip.FadeInFrames > 0)
                return TransitionBlockRef.Fade(FadeEdge.In, clip.Id);
        }
        else
        {
            var cut = index.AtTail(clip);
            if (cut is not null)
                return TransitionBlockRef.Cut(cut.Transition.Id);
            if (clip.FadeOutFrames > 0)
                return TransitionBlockRef.Fade(FadeEdge.Out, clip.Id);
        }
        return null;
    }

    /// <summary>A corner is free when neither its side nor its partner's side is
    /// occupied, so the mover never pushes against a neighbour's block.</summary>
    public static bool IsFree(TransitionIndex index, ClipCorner corner)
    {
        if (Occupant(index, corner) is not null)
            return false;
        if (corner.Pair is { } pair)
        {
            // The partner corner is built from the pair, so a neighbour's fade-out also blocks
            // this clip's fade-in across a butt joint.
            var other = OtherSide(corner, pair);
            return Occupant(index, other) is null;
        }
        return true;
    }

    /// <summary>
    /// Latent freedom (QuickCut's occupied-corner lift trigger): frames a clip's
    /// block at this edge occupies - the wider of its handle and an existing cut
    /// at that edge. 0 where the edge is free.
    /// </summary>
    public static int HeadUsed(TransitionIndex index, Clip clip)
    {
        ArgumentNullException.ThrowIfNull(index);
        var handle = Math.Max(0, clip.FadeInFrames);
        var cut = index.AtHead(clip);
        // At the head, a cut occupies the incoming clip only from the cut point to the cut's end.
        // For example, a cut spanning 90..110 with its cut at 100 uses 10 frames of the incoming
        // head.
        var cutSpan = cut is null ? 0 : cut.EndFrame - cut.CutFrame;
        return Math.Max(handle, cutSpan);
    }

    public static int TailUsed(TransitionIndex index, Clip clip)
    {
        ArgumentNullException.ThrowIfNull(index);
        var handle = Math.Max(0, clip.FadeOutFrames);
        var cut = index.AtTail(clip);
        // At the tail, the outgoing clip holds the part before the cut point. With 90..110 cut at
        // 100, that is 10 frames.
        var cutSpan = cut is null ? 0 : cut.CutFrame - cut.StartFrame;
        return Math.Max(handle, cutSpan);
    }

    /// <summary>The co-limit for one handle: duration minus the opposite edge's
    /// latent occupancy. The setter clamps to this so latent content is never
    /// hidden by a handle (the handle caps, never pushes).</summary>
    public static int MaxFade(TransitionIndex index, Clip clip, FadeEdge edge)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(clip);
        var opposite = edge == FadeEdge.In ? TailUsed(index, clip) : HeadUsed(index, clip);
        // For example, a 48-frame clip whose tail holds 20 frames caps its fade-in at 28. A
        // negative result floors at 0.
        return Math.Max(0, clip.DurationFrames - opposite);
    }

    /// <summary>
    /// Widest cut the two neighbouring sides allow from their free room, capped
    /// by the shorter clip. Audio further caps at the HELD handle
    /// (<see cref="AudioHandleLimit"/>): extending the cut consumes undeclared
    /// media, so the clamp must enforce it.
    /// </summary>
    /// <param name="outgoingSourceHandle">
    /// The outgoing clip's held handle for the limit - the stored
    /// <see cref="Clip.TrimEndFrame"/> when omitted.
    /// </param>
    public static int MaxCut(
        TransitionIndex index,
        Clip a,
        Clip b,
        int? outgoingSourceHandle = null)
    {
        ArgumentNullException.ThrowIfNull(index);
        // The outgoing clip gives room only after whatever already sits on its head, and the
        // incoming clip only before what sits on its tail.
        var beforeRoom = Math.Max(0, a.DurationFrames - HeadUsed(index, a));
        var afterRoom = Math.Max(0, b.DurationFrames - TailUsed(index, b));
        // Even when both sides have ample room, the cut never exceeds the shorter clip's duration.
        var halves = Math.Min(MaxCutFrames(beforeRoom, afterRoom), Math.Min(a.DurationFrames, b.DurationFrames));
        if (a.MediaType != ClipType.audio)
            return halves;
        return Math.Min(
            halves,
            AudioHandleLimit(a, b, outgoingSourceHandle ?? a.TrimEndFrame));
    }

    /// <summary>
    /// The audio cut clamp: each side must hold enough source handle at its
    /// speed (a speed-2 clip needs twice the source frames). Returns the widest
    /// cut both held handles allow.
    /// </summary>
    internal static int AudioHandleLimit(Clip a, Clip b, int outgoingSourceHandle)
    {
        // WHY: `handle` is count*speed source frames over count clip frames;
        // an infinite/zero/unknown speed holds no frames.
        static int AtSpeed(int sourceFrames, double speed) =>
            !double.IsFinite(speed) || speed <= 0
                ? 0
                : (int)Math.Clamp(Math.Floor(sourceFrames / speed), 0, int.MaxValue);
        // Incoming room is its head trim and outgoing room its tail handle, each converted to clip
        // frames. For example, 10 source frames at speed 2 allow 5.
        return MaxCutFrames(
            AtSpeed(b.TrimStartFrame, b.Speed),
            AtSpeed(outgoingSourceHandle, a.Speed));
    }

    /// <summary>
    /// Widest cut two sides of free room allow: an even cut takes half from
    /// each side; an odd cut takes its extra frame from the after side.
    /// </summary>
    public static int MaxCutFrames(int roomBefore, int roomAfter)
    {
        roomBefore = Math.Max(0, roomBefore);
        roomAfter = Math.Max(0, roomAfter);
        // Computed in long so that doubling rooms near int.MaxValue cannot overflow before the
        // final clamp.
        long halved = 2L * Math.Min(roomBefore, roomAfter);
        // An odd width takes one more frame from the after side. For example, (3,5) gives max(6,
        // 2*3+1) = 7, (3,3) gives 6, and (0,1) gives 1.
        long odd = roomAfter >= 1
            ? 2L * Math.Min(roomBefore, roomAfter - 1) + 1L
            : 0L;
        return (int)Math.Min(int.MaxValue, Math.Max(halved, odd));
    }

    /// <summary>Frames an arm reads off a block GEOMETRICALLY: span from its
    /// pinned corner for a fade, cut span for a cut. Never the stored field.</summary>
    public static int FadeFramesAt(Clip clip, FadeEdge edge, int edgeFrame)
    {
        ArgumentNullException.ThrowIfNull(clip);
        return edge == FadeEdge.In ? edgeFrame - clip.StartFrame : clip.EndFrame - edgeFrame;
    }

    /// <summary>
    /// The arm sits half a cut away from the cut point. An edge at 104 with the cut at 100 means an
    /// 8-frame cut.
    /// </summary>
    public static int CutFramesAt(int cutFrame, int edgeFrame) => 2 * Math.Abs(edgeFrame - cutFrame);

    // WHY: QuickCut's minimum cut is 2 frames (requestSetCutFrames), but Dalrenor
    // must not rewrite ordinary content for an edit the gesture did not make.
    /// <summary>Keep an existing cut value representable when max grows below its min.</summary>
    public static int Clamp(int frames, int min, int max) =>
        max <= 0 ? 0 : Math.Clamp(frames, Math.Min(min, max), max);

    public static int EdgePreviewFrame(TransitionBlock block, bool rightEdge)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The right edge of a cut belongs to the incoming clip. If that clip is missing, the
        // outgoing clip is used instead.
        var clip = block.Kind == TransitionBlockKind.Cut && rightEdge ? block.ClipB ?? block.Clip : block.Clip;
        // The upper bound is the clip's last frame, EndFrame - 1, so a preview never lands past
        // the clip. The Max guards an empty clip whose range would otherwise invert.
        return Math.Clamp(rightEdge ? block.EndFrame : block.StartFrame, clip.StartFrame, Math.Max(clip.StartFrame, clip.EndFrame - 1));
    }

    /// <summary>
    /// The magnetic default: the free corner nearest the playhead; at a distance
    /// tie, a corner that would create a cut beats a handle arm (Q/W), then
    /// timeline order - no corners -> null.
    /// </summary>
    public static ClipCorner? NearestFreeCorner(TransitionIndex index, int trackIndex, int playheadFrame, ProjectSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(index);
        ClipCorner? best = null;
        var bestDistance = int.MaxValue;
        foreach (var corner in Corners(index.Timeline, trackIndex, session))
        {
            if (!IsFree(index, corner))
                continue;
            var distance = Math.Abs(corner.Frame - playheadFrame);
            // At equal distance, a later corner replaces the best only when it creates a cut and
            // the current best does not. Otherwise the earlier corner in timeline order stays.
            if (distance < bestDistance || (distance == bestDistance && corner.CreatesCut && best is { CreatesCut: false }))
            {
                best = corner;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// The shortcut's default track, in order: the focused clip's track when it
    /// is unlocked, else the first unlocked track with a free corner, else
    /// null - the shortcut stays inert (no lock override, no quiet-first-track
    /// fallback).
    /// </summary>
    public static int? TrackForDefault(TransitionIndex index, string? focusedClipId, int playheadFrame, ProjectSession? session = null)
    {
        ArgumentNullException.ThrowIfNull(index);
        var timeline = index.Timeline;
        // The focused clip's track is returned even if it has no free corner. Only locked tracks
        // fall through to the scan.
        if (!string.IsNullOrEmpty(focusedClipId) && TryFindClip(timeline, focusedClipId, out _, out var focusedTrack)
            && !timeline.Tracks[focusedTrack].Locked)
            return focusedTrack;
        for (var t = 0; t < timeline.Tracks.Count; t++)
        {
            if (timeline.Tracks[t].Locked)
                continue;
            if (NearestFreeCorner(index, t, playheadFrame, session) is not null)
                return t;
        }
        return null;
    }

    /// <summary>
    /// Types without a case fall back to the enum member name.
    /// </summary>
    public static string DisplayName(TransitionType type) => type switch
    {
        TransitionType.CrossDissolve => "Cross Dissolve",
        TransitionType.FadeToBlack => "Dip to Black",
        TransitionType.FadeToWhite => "Dip to White",
        TransitionType.SlideLeft => "Slide Left",
        TransitionType.SlideRight => "Slide Right",
        TransitionType.SlideUp => "Slide Up",
        TransitionType.SlideDown => "Slide Down",
        TransitionType.Wipe => "Wipe",
        TransitionType.ConstantPower => "Constant Power",
        TransitionType.EqualGain => "Equal Gain",
        _ => type.ToString(),
    };

    /// <summary>Context-menu/status text for a block.</summary>
    public static string Name(TransitionBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return block.Kind switch
        {
            TransitionBlockKind.FadeIn => "Fade in",
            TransitionBlockKind.FadeOut => "Fade out",
            _ => DisplayName(block.Transition?.Type ?? TransitionType.CrossDissolve),
        };
    }

    public static string FormatSeconds(int frames, double fps) =>
        (frames / (double)Math.Max(1, fps)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s";

    public static string Describe(TransitionBlock block, double fps) =>
        $"{Name(block)} · {FormatSeconds(block.Frames, fps)}";

    internal static bool TryFindClip(Timeline timeline, string clipId, out Clip clip, out int trackIndex)
    {
        for (var t = 0; t < timeline.Tracks.Count; t++)
        {
            foreach (var c in timeline.Tracks[t].Clips)
            {
                if (string.Equals(c.Id, clipId, StringComparison.Ordinal))
                {
                    clip = c;
                    trackIndex = t;
                    return true;
                }
            }
        }
        // On failure, callers must check the return value: the clip is null and the index is -1.
        clip = null!;
        trackIndex = -1;
        return false;
    }

    private static ClipCorner OtherSide(ClipCorner corner, (Clip Outgoing, Clip Incoming) pair) => corner.Edge == FadeEdge.Out
            ? new ClipCorner(pair.Incoming, corner.TrackIndex, FadeEdge.In, pair.Outgoing)
            : new ClipCorner(pair.Outgoing, corner.TrackIndex, FadeEdge.Out, pair.Incoming);

    private static TransitionBlock? FadeBlock(Clip clip, int trackIndex, FadeEdge edge)
    {
        if (!SupportsFade(clip.MediaType) || clip.DurationFrames <= 0)
            return null;
        // A stored value larger than the clip is clamped to the duration, so a fade block never
        // extends outside its clip.
        var frames = Math.Clamp(edge == FadeEdge.In ? clip.FadeInFrames : clip.FadeOutFrames, 0, clip.DurationFrames);
        if (frames <= 0)
            return null;
        var startFrame = edge == FadeEdge.In ? clip.StartFrame : clip.EndFrame - frames;
        return new TransitionBlock(TransitionBlockRef.Fade(edge, clip.Id), trackIndex, startFrame, startFrame + frames, clip, null, null);
    }

    private static TransitionBlock CutBlock(ResolvedTransition rt) =>
        new(TransitionBlockRef.Cut(rt.Transition.Id), rt.TrackIndex, rt.StartFrame, rt.EndFrame, rt.ClipA, rt.ClipB, rt.Transition);

    /// <summary>The outgoing clip's tail handle for <see cref="CutNeighbour"/>'s
    /// audio gate: with a session, the audio source still left past the clip;
    /// otherwise the stored trim.</summary>
    internal static int TailHandle(ProjectSession? session, Clip clip) => session is not null && clip.MediaType == ClipType.audio
            ? (int)Math.Clamp((long)EditCommands.SourceLengthFrames(session, clip) - clip.TrimStartFrame - clip.SourceFramesConsumed, 0L, int.MaxValue)
            : clip.TrimEndFrame;

    private static Clip? CutNeighbour(Track track, List<Clip> ordered, int index, bool before, ProjectSession? session)
    {
        bool Pair(Clip outgoing, Clip incoming) => SupportsCut(track.Type, outgoing.MediaType, incoming.MediaType)
                && (track.Type != ClipType.audio
                    || AudioHandleLimit(outgoing, incoming, TailHandle(session, outgoing)) >= MinCutFrames);

        var clip = ordered[index];
        if (before)
        {
            for (var i = index - 1; i >= 0; i--)
            {
                var n = ordered[i];
                // Only an exact butt joint, where the end equals the start, counts. A gap or
                // overlap means no neighbour.
                if (n.EndFrame == clip.StartFrame && Pair(n, clip))
                    return n;
            }
            return null;
        }
        for (var i = index + 1; i < ordered.Count; i++)
        {
            var n = ordered[i];
            if (n.StartFrame == clip.EndFrame && Pair(clip, n))
                return n;
            // The list is sorted by start, so once a clip starts past this clip's end, no later
            // clip can butt against it.
            if (n.StartFrame > clip.EndFrame)
                break;
        }
        return null;
    }
}
