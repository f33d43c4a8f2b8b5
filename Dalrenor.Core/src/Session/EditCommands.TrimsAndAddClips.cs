/*
 * Trims clip edges and adds clips on the session's active timeline. TrimClipEdge and TrimClipEdges
 * first project each requested edge with ProjectTrimSpan and check the projected spans per track
 * with FindProjectedTrimOverlapError. Only then do they change anything, inside ExecuteWithUndo,
 * looking each clip up again by id. SplitAvTrim moves the edges of linked video/audio pairs, and
 * optionally a rolled neighbour, computing new spans and source trims; it runs every check before
 * calling RecordBeforeEdit and applying the results. AddClips and AddClipsOnNewTracks hand the
 * clips to AddClipsInPlace inside one undo step, and the latter inserts the new tracks first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>
    /// Trims one edge of the first clip with this id found in the active timeline's tracks. The
    /// edge is clamped so the clip keeps at least one frame. A missing clip, a locked track or a
    /// projected overlap fails before the undoable edit begins.
    /// </summary>
    public static EditResult TrimClipEdge(ProjectSession session, string clipId, bool leftEdge, int edgeFrame)
    {
        Timeline timeline = session.ActiveTimeline;
        Track? parent = null;
        Clip? clip = null;
        foreach (Track track in timeline.Tracks)
        {
            clip = track.Clips.FirstOrDefault(c => c.Id == clipId);
            if (clip != null) { parent = track; break; }
        }
        if (clip == null || parent == null) return EditResult.Fail($"clip not found: {clipId}");
        if (parent.Locked) return EditResult.Fail(TrackLockedError);
        // The projection uses the same clamping as the mutation below, so the preflight checks
        // exactly the span the edit will produce.
        var projected = ProjectTrimSpan(clip, leftEdge, edgeFrame);
        int nextStart = projected.Start;
        int nextEnd = projected.End;

        // Preflight the projected overlap before the undoable edit starts,
        // so a rejected trim leaves the session untouched.
        var blocker = FindProjectedTrimOverlapError(
            parent,
            new Dictionary<string, (int Start, int End)>(StringComparer.Ordinal)
            {
                // Only the trimmed clip gets a projected span; every other clip on the track is
                // checked at its current position.
                [clip.Id] = (nextStart, nextEnd),
            });
        if (blocker != null) return EditResult.Fail(blocker);

        return ExecuteWithUndo(session, () =>
        {
            // The clip is looked up again inside the closure, and the first track holding the id
            // is the only one edited.
            foreach (Track track in session.ActiveTimeline.Tracks)
            {
                var c = track.Clips.FirstOrDefault(c => c.Id == clipId);
                if (c == null) continue;
                if (track.Locked) return EditResult.Fail(TrackLockedError);

                if (leftEdge)
                {
                    // Dragging the left edge moves StartFrame (so the clip's
                    // on-timeline footprint shortens or grows) and bumps
                    // TrimStartFrame by the same delta (so the clip still
                    // references the same source frames at its new footprint).
                    int maxStart = c.EndFrame - 1;
                    // The left edge is clamped to [0, EndFrame - 1]. For example, a clip at Start
                    // 100 with Duration 50 ends at 150, so edgeFrame 160 clamps to 149, giving
                    // delta 49 and a duration of 1.
                    int clampedEdge = Math.Clamp(edgeFrame, 0, maxStart);
                    int delta = clampedEdge - c.StartFrame;
                    // An unchanged edge returns early, with no fade clamp, no sort and no
                    // MarkDirty.
                    if (delta == 0) return EditResult.Success();
                    c.StartFrame = clampedEdge;
                    c.DurationFrames = Math.Max(1, c.DurationFrames - delta);
                    // The timeline delta is scaled by Speed and rounded into source frames. Delta
                    // 10 at Speed 2.0 adds 20 to TrimStartFrame, and the result never drops below
                    // 0 when the edge is dragged left.
                    c.TrimStartFrame = Math.Max(0, c.TrimStartFrame + (int)Math.Round(delta * c.Speed));
                    // The offset is the opposite of the start move, matching the
                    // old-start-minus-new-start value that SplitAvTrim passes.
                    ClipSplitPreservation.ShiftRelativeTimings(c, -delta);
                }
                else
                {
                    // Right-edge trim: only EndFrame moves; TrimStartFrame
                    // is invariant (the first source frame stays put).
                    int newEnd = Math.Max(c.StartFrame + 1, edgeFrame);
                    // newEnd is at least StartFrame + 1, so with Start 100 an edgeFrame of 90
                    // gives a duration of 1. TrimEndFrame is not touched on this path.
                    c.DurationFrames = Math.Max(1, newEnd - c.StartFrame);
                }
                c.ClampFadesToDuration();
                // A left-edge move can change a clip's position relative to its neighbours, so the
                // track is re-sorted by StartFrame.
                track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
                session.MarkDirty();
                return EditResult.Success();
            }
            return EditResult.Fail($"clip not found: {clipId}");
        });
    }

    /// <summary>
    /// Trims one or more clip edges as one undoable response turn. This is the
    /// rolling-edit primitive: moving a single cut by one frame needs two edge
    /// changes that must commit or fail together.
    /// </summary>
    public static EditResult TrimClipEdges(ProjectSession session, IReadOnlyList<ClipEdgeTrim> trims)
    {
        // The list must be non-empty, every ClipId must be non-blank, and ids must be unique. A
        // left and a right trim of the same clip in one call therefore fails, since each clip
        // holds a single projection.
        if (trims is not { Count: > 0 })
            return EditResult.Fail("at least one clip edge trim is required");
        if (trims.Any(trim => string.IsNullOrWhiteSpace(trim.ClipId)))
            return EditResult.Fail("clipId is required for every trim");
        if (trims.Select(trim => trim.ClipId).Distinct(StringComparer.Ordinal).Count() != trims.Count)
            return EditResult.Fail("each clip can appear only once in a grouped trim");

        Timeline timeline = session.ActiveTimeline;
        // Projections are grouped by track, so each track is checked once against all of its
        // trimmed clips together.
        var projectedByTrack = new Dictionary<Track, Dictionary<string, (int Start, int End)>>();
        foreach (var trim in trims)
        {
            Track? track = timeline.Tracks.FirstOrDefault(candidate =>
                candidate.Clips.Any(clip => clip.Id == trim.ClipId));
            Clip? clip = track?.Clips.FirstOrDefault(candidate => candidate.Id == trim.ClipId);
            if (track == null || clip == null)
                return EditResult.Fail($"clip not found: {trim.ClipId}");
            if (track.Locked)
                return EditResult.Fail(TrackLockedError);

            if (!projectedByTrack.TryGetValue(track, out var projected))
            {
                projected = new Dictionary<string, (int Start, int End)>(StringComparer.Ordinal);
                projectedByTrack[track] = projected;
            }

            projected[clip.Id] = ProjectTrimSpan(clip, trim.LeftEdge, trim.EdgeFrame);
        }

        // Preflight every affected track against its complete projected graph.
        // One intermediate step may violate no-overlap, but final rolled graphs
        // that still overlap are rejected before the response turn starts.
        foreach (var (track, projected) in projectedByTrack)
        {
            // Example of a roll: with A at [0,100) and B at [100,200), moving A's right edge to
            // 110 alone overlaps B. Paired with B's left edge at 110, the projected graph A
            // [0,110), B [110,200) passes.
            var blocker = FindProjectedTrimOverlapError(track, projected);
            if (blocker != null) return EditResult.Fail(blocker);
        }

        return ExecuteWithUndo(session, () =>
        {
            // Trims apply in input order; overlaps between steps don't matter because the final
            // state was already checked. Unlike TrimClipEdge, a zero delta doesn't return early,
            // so every trim still clamps fades, sorts its track and marks the session dirty.
            foreach (ClipEdgeTrim trim in trims)
            {
                Track? track = session.ActiveTimeline.Tracks.FirstOrDefault(candidate =>
                    candidate.Clips.Any(clip => clip.Id == trim.ClipId));
                Clip? clip = track?.Clips.FirstOrDefault(candidate => candidate.Id == trim.ClipId);
                if (track == null || clip == null)
                    return EditResult.Fail($"clip not found: {trim.ClipId}");
                if (track.Locked)
                    return EditResult.Fail(TrackLockedError);

                if (trim.LeftEdge)
                {
                    int maxStart = clip.EndFrame - 1;
                    int clampedEdge = Math.Clamp(trim.EdgeFrame, 0, maxStart);
                    int delta = clampedEdge - clip.StartFrame;
                    if (delta != 0)
                    {
                        clip.StartFrame = clampedEdge;
                        clip.DurationFrames = Math.Max(1, clip.DurationFrames - delta);
                        clip.TrimStartFrame = Math.Max(0,
                            clip.TrimStartFrame + (int)Math.Round(delta * clip.Speed));
                        ClipSplitPreservation.ShiftRelativeTimings(clip, -delta);
                    }
                }
                else
                {
                    int newEnd = Math.Max(clip.StartFrame + 1, trim.EdgeFrame);
                    clip.DurationFrames = Math.Max(1, newEnd - clip.StartFrame);
                }

                clip.ClampFadesToDuration();
                track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
                session.MarkDirty();
            }
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Adjusts the video and audio edges of linked clip pairs independently in
    /// a single undoable turn. A linked counterpart may be left untouched when
    /// only one side was given.
    /// </summary>
    public static EditResult SplitAvTrim(ProjectSession session,
        IReadOnlyList<SplitAvTrimEdit> edits)
    {
        // Every edit must supply at least one of videoEdgeFrame or audioEdgeFrame, checked below.
        if (edits is not { Count: > 0 })
            return EditResult.Fail("at least one split trim is required");

        var timeline = session.ActiveTimeline;
        // Maps each LinkGroupId to every (track, clip) carrying it across all tracks; clips
        // without a link group are left out.
        var tracksByLinkGroup = timeline.Tracks
            .SelectMany(t => t.Clips.Select(c => (Track: t, Clip: c)))
            .Where(x => !string.IsNullOrEmpty(x.Clip.LinkGroupId))
            .ToLookup(x => x.Clip.LinkGroupId!);
        // One entry per clip edge, keyed by track, clip and side, holding the target frame.
        var edges = new Dictionary<(Track Track, Clip Clip, bool Left), int>();

        bool AddEdge(Track track, Clip clip, bool left, int frame)
        {
            var key = (track, clip, left);
            // Returns true for a new edge or a repeat of the same frame, and false when a
            // different frame was already requested for that edge.
            return edges.TryAdd(key, frame) || edges[key] == frame;
        }

        foreach (var edit in edits)
        {
            if (edit.VideoEdgeFrame == null && edit.AudioEdgeFrame == null)
                return EditResult.Fail("a split trim needs videoEdgeFrame or audioEdgeFrame");
            if (!TransitionBlocks.TryFindClip(timeline, edit.ClipId,
                    out Clip owner, out _))
                return EditResult.Fail($"clip not found: {edit.ClipId}");

            var peers = tracksByLinkGroup[owner.LinkGroupId!].ToArray();
            // The link group must hold exactly two clips: one video or sequence, and one audio.
            if (peers.Length != 2 ||
                peers.Count(x => x.Clip.MediaType is ClipType.video or ClipType.sequence) != 1 ||
                peers.Count(x => x.Clip.MediaType == ClipType.audio) != 1)
                return EditResult.Fail(
                    $"clip {owner.Id} must belong to one linked video/audio pair");

            foreach (var peer in peers)
            {
                // The audio peer takes AudioEdgeFrame and the other peer takes VideoEdgeFrame; a
                // null side leaves that peer's edge as it is.
                int? requested = peer.Clip.MediaType == ClipType.audio
                    ? edit.AudioEdgeFrame
                    : edit.VideoEdgeFrame;
                if (requested is not { } requestedEdge) continue;
                if (!AddEdge(peer.Track, peer.Clip, edit.LeftEdge, requestedEdge))
                    return EditResult.Fail($"conflicting frame positions for an edge of {peer.Clip.Id}");

                int originalEdge = edit.LeftEdge ? peer.Clip.StartFrame : peer.Clip.EndFrame;
                // A neighbour is rolled only when asked and when the edge really moves.
                if (!edit.RollNeighbour || originalEdge == requestedEdge) continue;

                // The neighbour is the clip whose opposite edge sits exactly on the current edge.
                // Take(2) is enough to tell none, one or several apart. For example, moving a
                // right edge from 300 to 320 with a roll also moves the left edge of the clip
                // starting at 300 to 320.
                var adjacent = peer.Track.Clips
                    .Where(c => !ReferenceEquals(c, peer.Clip) &&
                        (edit.LeftEdge ? c.EndFrame : c.StartFrame) == originalEdge)
                    .Take(2)
                    .ToArray();
                if (adjacent.Length != 1)
                    return EditResult.Fail(
                        $"rolling {peer.Clip.Id} requires one adjacent clip at frame {originalEdge}");
                if (!AddEdge(peer.Track, adjacent[0], !edit.LeftEdge, requestedEdge))
                    return EditResult.Fail(
                        $"conflicting frame positions for the rolled edge of {adjacent[0].Id}");
            }
        }

        var computed = new List<(Track Track, Clip Clip, int Start, int End,
            int TrimStart, int TrimEnd)>();
        foreach (var clipEdges in edges.GroupBy(e => (e.Key.Track, e.Key.Clip)))
        {
            var (track, clip) = clipEdges.Key;
            int start = clip.StartFrame;
            int end = clip.EndFrame;
            // All requested edges of a clip are folded into one start/end pair.
            foreach (var edge in clipEdges) if (edge.Key.Left) start = edge.Value; else end = edge.Value;
            // Unmoved clips are skipped before the lock and multicam checks, so they never cause a
            // failure.
            if (start == clip.StartFrame && end == clip.EndFrame) continue;
            if (track.Locked) return EditResult.Fail(TrackLockedError);
            if (!string.IsNullOrEmpty(clip.MulticamGroupId))
                return EditResult.Fail(
                    $"a split trim would move multicam clip {clip.Id} out of sync");
            if (start < 0 || start >= end)
                return EditResult.Fail(
                    $"split trim must leave at least one frame on the timeline for {clip.Id}");
            if (!(clip.Speed > 0.0) || !double.IsFinite(clip.Speed))
                return EditResult.Fail($"clip {clip.Id} has an invalid playback speed");

            // The current mapping puts TrimStartFrame at StartFrame and advances at Speed. The
            // long cast keeps the product out of int range. Example: Start 100, TrimStart 50,
            // Speed 2, new span [90,120) gives a source end of 50 + 40 = 90 and a source start of
            // 90 - 60 = 30.
            double exactSourceEnd = clip.TrimStartFrame +
                Math.Round((end - (long)clip.StartFrame) * clip.Speed);
            double exactTrimStart = exactSourceEnd -
                Math.Round((end - start) * clip.Speed);
            // The source length is read before the text/image branch, which does not use it.
            int sourceLength = SourceLengthFrames(session, clip);
            // Text and image clips keep their current trims, and no source-length check is
            // made for them.
            if (clip.MediaType is ClipType.text or ClipType.image)
            {
                // These generated sources are effectively unbounded, while
                // their media rows have no authoritative length.
                computed.Add((track, clip, start, end, clip.TrimStartFrame, clip.TrimEndFrame));
                continue;
            }
            // Fails when the new source range starts before 0 or runs past the source length;
            // otherwise TrimEnd is the source frames left after the clip.
            if (!double.IsFinite(exactTrimStart) || exactTrimStart < 0 ||
                exactSourceEnd > sourceLength)
                return EditResult.Fail(
                    $"insufficient source handles for {clip.Id} at frames [{start}, {end})");
            computed.Add((track, clip, start, end, (int)exactTrimStart,
                sourceLength - (int)exactSourceEnd));
        }
        // If nothing moved, success returns without recording an undo step.
        if (computed.Count == 0) return EditResult.Success();

        // The overlap check runs per track before RecordBeforeEdit, so a rejected split trim
        // leaves no undo entry and no change.
        foreach (var trackGroup in computed.GroupBy(c => c.Track))
        {
            var projected = trackGroup.ToDictionary(c => c.Clip.Id,
                c => (c.Start, c.End), StringComparer.Ordinal);
            var blocker = FindProjectedTrimOverlapError(trackGroup.Key, projected);
            if (blocker != null) return EditResult.Fail(blocker);
        }

        // This command records undo itself rather than using ExecuteWithUndo, and every failure
        // path is above this line.
        session.RecordBeforeEdit();
        foreach (var c in computed)
        {
            // The shift amount is computed from the old StartFrame, so this call must come before
            // StartFrame is overwritten.
            ClipSplitPreservation.ShiftRelativeTimings(c.Clip, c.Clip.StartFrame - c.Start);
            c.Clip.StartFrame = c.Start;
            c.Clip.DurationFrames = c.End - c.Start;
            c.Clip.TrimStartFrame = c.TrimStart;
            c.Clip.TrimEndFrame = c.TrimEnd;
            c.Clip.ClampFadesToDuration();
        }
        foreach (var track in computed.Select(c => c.Track).Distinct())
            track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>
    /// Returns the half-open span a trim would produce, using the same clamps as the mutation
    /// paths. A right edge at edgeFrame 40 on a clip starting at 100 projects to (100, 101).
    /// </summary>
    private static (int Start, int End) ProjectTrimSpan(Clip clip, bool leftEdge, int edgeFrame)
    {
        if (leftEdge)
        {
            // Matches the per-clip path exactly: keep the right edge fixed,
            // keep at least one frame, and adjust by the clamped timeline delta.
            int start = Math.Clamp(edgeFrame, 0, clip.EndFrame - 1);
            int delta = start - clip.StartFrame;
            int duration = Math.Max(1, clip.DurationFrames - delta);
            return (start, start + duration);
        }

        int end = Math.Max(clip.StartFrame + 1, edgeFrame);
        return (clip.StartFrame, clip.StartFrame + Math.Max(1, end - clip.StartFrame));
    }

    /// <summary>
    /// Returns an overlap message or null. Trimmed clips are placed at their projected spans, the
    /// spans are sorted by start then end, and each span is compared with the ones that start
    /// before it ends. Spans are half-open, so clips that only touch do not overlap.
    /// </summary>
    private static string? FindProjectedTrimOverlapError(
        Track track,
        Dictionary<string, (int Start, int End)> projectedByClipId)
    {
        var spans = new List<(string Id, int Start, int End, bool IsTrimmed)>(track.Clips.Count);
        foreach (Clip clip in track.Clips)
        {
            // Projections whose ids are not on this track are never read.
            if (projectedByClipId.TryGetValue(clip.Id, out var projected))
                spans.Add((clip.Id, projected.Start, projected.End, IsTrimmed: true));
            else
                spans.Add((clip.Id, clip.StartFrame, clip.EndFrame, IsTrimmed: false));
        }

        spans.Sort((a, b) => a.Start == b.Start ? a.End.CompareTo(b.End) : a.Start.CompareTo(b.Start));
        for (int i = 0; i < spans.Count; i++)
        {
            var a = spans[i];
            for (int j = i + 1; j < spans.Count; j++)
            {
                var b = spans[j];
                // Because spans are sorted by start, no later span can overlap once one begins at
                // or after a.End.
                if (b.Start >= a.End) break;
                // Overlaps between two untrimmed clips that already exist are tolerated; only
                // pairs involving a trimmed clip block.
                if (a.IsTrimmed || b.IsTrimmed)
                    return $"trim would overlap clips {a.Id} [{a.Start}..{a.End}) and {b.Id} [{b.Start}..{b.End}) on the same track";
            }
        }
        return null;
    }

    /// <summary>
    /// Adds one or more clips to the session's active timeline as one undoable
    /// edit.
    /// </summary>
    public static EditResult AddClips(ProjectSession session,
        IReadOnlyList<(int TrackIndex, Clip Clip)> clips, bool overwrite = false) =>
        ExecuteWithUndo(session, () => AddClipsInPlace(session, clips, overwrite));

    /// <summary>
    /// Inserts a new video track and/or audio track as the incoming clips
    /// require, then adds every clip to them as one undoable edit.
    /// </summary>
    public static EditResult AddClipsOnNewTracks(ProjectSession session,
        IReadOnlyList<Clip> clips,
        out int? videoTrackIndex,
        out int? audioTrackIndex)
    {
        // Captured by the closure so the inserted indices can be reported after ExecuteWithUndo
        // returns.
        int? video = null, audio = null;
        var result = ExecuteWithUndo(session, () =>
        {
            if (clips.Count == 0) return EditResult.Fail("No clips to add");
            var timeline = session.ActiveTimeline;
            // Every non-audio clip, not only video, needs the new video track.
            bool needsVideo = clips.Any(c => c.MediaType is not ClipType.audio);
            bool needsAudio = clips.Any(c => c.MediaType == ClipType.audio);
            if (needsVideo)
            {
                video = PartitionedInsertionIndex(timeline, ClipType.video, 0);
                timeline.Tracks.Insert(video.Value,
                    new Track { Type = ClipType.video });
            }
            if (needsAudio)
            {
                // The audio index is computed after the video track insert, so it reflects the
                // updated track list.
                audio = PartitionedInsertionIndex(timeline, ClipType.audio, 0);
                timeline.Tracks.Insert(audio.Value,
                    new Track { Type = ClipType.audio });
            }
            // Each clip targets the new track for its type, and audio clips are ordered first
            // before being added with overwrite on.
            var resolved = clips
                .Select(clip => (TrackIndex: clip.MediaType == ClipType.audio ? audio!.Value : video!.Value,
                    Clip: clip))
                .OrderBy(item => item.Clip.MediaType == ClipType.audio ? 0 : 1)
                .ToList();
            return AddClipsInPlace(session, resolved, overwrite: true);
        });
        // Indices are reported only on success; on failure both out values are null.
        videoTrackIndex = result.Ok ? video : null;
        audioTrackIndex = result.Ok ? audio : null;
        return result;
    }
}
