/*
 * Applies clip edits to the session's active timeline: adding clips, dropping video with a linked
 * audio partner, removing, splitting and moving clips, and measuring a clip's source length. Each
 * public edit except SplitClip, MoveClips and MoveLinkedClips passes a delegate to
 * ExecuteWithUndo. Inside it, the delegate checks track indexes, lock state and media type,
 * returns EditResult.Fail before changing anything, and calls session.MarkDirty only after a
 * change. SplitClip forwards to SplitClipsAtFrame. MoveClips and MoveLinkedClips validate their
 * input first and then reach the same kind of delegate through MoveClips. Clips are tied together
 * by a shared LinkGroupId string, which removal, splitting and linked moves use to act on every
 * partner of a selected clip.
 */
namespace Dalrenor.Core.Session;

using Editing;
using Models;

public static partial class EditCommands
{
    public const double MinAgentSpeed = 0.05;
    public const double MaxAgentSpeed = 8.0;
    /// <summary>
    /// Shared failure message that every edit below returns when a locked track blocks it.
    /// </summary>
    internal const string TrackLockedError = "Track is locked — unlock it before editing.";

    /// <summary>
    /// Insert a clip on a track. Does NOT mark dirty if the edit is rejected.
    /// </summary>
    public static EditResult AddClip(ProjectSession session, int trackIndex, Clip clip, bool overwrite = false, bool ripple = false)
    {
        return ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
                return EditResult.Fail($"trackIndex {trackIndex} out of range");

            var track = timeline.Tracks[trackIndex];
            if (track.Locked) return EditResult.Fail(TrackLockedError);
            if (!TrackAccepts(track, clip.MediaType))
                return EditResult.Fail($"clip type {clip.MediaType} does not belong on a {track.Type} track");

            // The overwrite and ripple flags are forwarded unchanged; this method only checks the
            // index, the lock and the media type.
            PlaceClip(track, clip, overwrite, ripple);
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    public static EditResult AddLinkedMediaDrop(
        ProjectSession session,
        int videoTrackIndex,
        Clip videoClip,
        bool linkAudio,
        out int audioTrackIndex,
        bool overwrite = false,
        bool ripple = false)
    {
        // A lambda cannot assign an out parameter, so the chosen track index is kept in this local
        // and copied out after the delegate. It stays -1 when validation fails or no audio partner
        // is made.
        int resolved = -1;
        var result = ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            if (videoTrackIndex < 0 || videoTrackIndex >= timeline.Tracks.Count)
                return EditResult.Fail($"trackIndex {videoTrackIndex} out of range");

            var track = timeline.Tracks[videoTrackIndex];
            if (track.Locked) return EditResult.Fail(TrackLockedError);
            if (!TrackAccepts(track, videoClip.MediaType))
                return EditResult.Fail($"clip type {videoClip.MediaType} does not belong on a {track.Type} track");

            // When overwriting, an audio track only qualifies if it is empty over the video clip's
            // span, for example (100, 150). A null range lets any unlocked audio track qualify.
            var overwriteRange = overwrite ? (videoClip.StartFrame, videoClip.EndFrame) : ((int, int)?)null;
            // For a ripple overwrite, the audio track must not have a clip crossing the video
            // clip's start frame. The -1 sentinel means no such check and becomes null in the call
            // below.
            int noClipAcross = ripple && overwrite ? videoClip.StartFrame : -1;
            // Resolving can append a new audio track to the timeline, so this runs only after all
            // validation has passed.
            resolved = linkAudio && SourceHasAudio(session, videoClip)
                ? ResolveLinkedAudioTrackIndex(timeline, videoTrackIndex, overwriteRange, noClipAcross: noClipAcross >= 0 ? noClipAcross : null)
                : -1;
            // The video clip and its audio partner always use the same placement path and flags,
            // so both land the same way.
            if (ripple && overwrite)
            {
                InsertSplitPlacement(track, videoClip);
                if (resolved >= 0)
                    InsertSplitPlacement(timeline.Tracks[resolved], CreateLinkedAudioPartner(videoClip));
            }
            else
            {
                PlaceClip(track, videoClip, overwrite, ripple);
                if (resolved >= 0)
                    PlaceClip(timeline.Tracks[resolved], CreateLinkedAudioPartner(videoClip), overwrite, ripple);
            }
            session.MarkDirty();
            return EditResult.Success();
        });
        // Receives -1 if the edit failed, audio linking was off, or the source has no audio.
        audioTrackIndex = resolved;
        return result;
    }

    /// <summary>
    /// Tries the tracks after the video track first, then scans from index 0, and finally appends a
    /// new audio track, so the result is never -1. Example: with tracks [V0, A1 locked, A2] and
    /// video on 0, the result is 2. The second scan revisits later tracks, which is harmless
    /// because they already failed.
    /// </summary>
    private static int ResolveLinkedAudioTrackIndex(
        Timeline timeline,
        int videoTrackIndex,
        (int Start, int End)? freeRange,
        int? noClipAcross = null)
    {
        bool Qualifies(Track track)
        {
            if (track.Type != ClipType.audio || track.Locked) return false;
            // The comparisons are strict, so a clip that only starts or ends at the frame is
            // allowed. At frame 100, a clip spanning 50..100 passes and a clip spanning 90..110
            // rejects the track.
            if (noClipAcross is { } at
                && track.Clips.Any(d => d.StartFrame < at && d.EndFrame > at)) return false;
            if (freeRange is not { } range) return true;
            // A half-open overlap test: a clip spanning 0..100 does not collide with the range
            // (100, 150).
            return !track.Clips.Any(e => e.EndFrame > range.Start && e.StartFrame < range.End);
        }
        for (int i = videoTrackIndex + 1; i < timeline.Tracks.Count; i++)
            if (Qualifies(timeline.Tracks[i])) return i;
        for (int i = 0; i < timeline.Tracks.Count; i++)
            if (Qualifies(timeline.Tracks[i])) return i;
        timeline.Tracks.Add(new Track { Type = ClipType.audio });
        return timeline.Tracks.Count - 1;
    }

    private static Clip CreateLinkedAudioPartner(Clip videoClip)
    {
        // Reuses the video clip's group id or creates a new one, then stores it on the video clip
        // so both clips carry the same id.
        string linkGroupId = string.IsNullOrEmpty(videoClip.LinkGroupId) ? Timeline.NewId() : videoClip.LinkGroupId;
        videoClip.LinkGroupId = linkGroupId;
        // The partner copies timing, trims, speed and enabled state. SourceClipType records
        // whether the source was a sequence, which lets SourceLengthFrames look up the sequence
        // timeline for an audio clip.
        return new Clip
        {
            MediaRef = videoClip.MediaRef,
            MediaType = ClipType.audio,
            SourceClipType = videoClip.MediaType == ClipType.sequence ? ClipType.sequence : ClipType.video,
            StartFrame = videoClip.StartFrame,
            DurationFrames = videoClip.DurationFrames,
            LinkGroupId = linkGroupId,
            TrimStartFrame = videoClip.TrimStartFrame,
            TrimEndFrame = videoClip.TrimEndFrame,
            Speed = videoClip.Speed,
            Enabled = videoClip.Enabled
        };
    }

    /// <summary>
    /// A video source counts when its manifest entry reports HasAudio. A sequence counts when its
    /// timeline holds an audio clip. A missing entry or any other type gives false.
    /// </summary>
    private static bool SourceHasAudio(ProjectSession session, Clip clip)
    {
        return clip.MediaType switch
        {
            ClipType.video => session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef)?.HasAudio == true,
            ClipType.sequence => session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == clip.MediaRef) is { } timeline && TimelineHasAudio(timeline),
            _ => false
        };
    }

    /// <summary>
    /// Tries three sources in order: the referenced sequence timeline's length converted through
    /// seconds to the active timeline's rate, then a positive, finite manifest duration, and
    /// otherwise a rebuild from the clip itself. A non-finite result gives 0, and the result is
    /// clamped to the range 0..int.MaxValue.
    /// </summary>
    internal static int SourceLengthFrames(ProjectSession session, Clip clip)
    {
        var projectRate = session.ActiveTimeline.Rate;
        double framesD;
        if ((clip.MediaType == ClipType.sequence || clip.SourceClipType == ClipType.sequence)
            && session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == clip.MediaRef) is { } sourceTimeline)
        {
            framesD = Math.Round(projectRate.FramesForSeconds(sourceTimeline.Rate.SecondsForFrames(sourceTimeline.TotalFrames)));
        }
        else if (session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef)?.Duration is > 0 and var seconds && double.IsFinite(seconds))
        {
            framesD = Math.Round(projectRate.FramesForSeconds(seconds));
        }
        else
        {
            // Example: TrimStartFrame 10, DurationFrames 50 at Speed 2 (100 source frames) and
            // TrimEndFrame 5 give 115.
            framesD = clip.TrimStartFrame + Math.Round(clip.DurationFrames * clip.Speed) + clip.TrimEndFrame;
        }

        if (!double.IsFinite(framesD)) return 0;
        return (int)Math.Clamp(framesD, 0, int.MaxValue);
    }

    public static bool TimelineHasAudio(Timeline timeline)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        // An audio track with no clips does not count.
        return timeline.Tracks.Any(t => t.Type == ClipType.audio && t.Clips.Count > 0);
    }

    public static EditResult RemoveClips(ProjectSession session, IReadOnlyList<string> clipIds, bool ripple, bool expandLinks = true)
    {
        return ExecuteWithUndo(session, () =>
        {
            // With expandLinks set, partners of the named clips are removed too. Otherwise only
            // the non-blank ids are used.
            var expanded = expandLinks ? LinkGroup.Expand(session.ActiveTimeline, clipIds) : clipIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            var timeline = session.ActiveTimeline;

            // Clips on locked tracks are kept silently. The edit fails only when every matching
            // clip is locked. If no id matches any clip, nothing is removed and the edit still
            // succeeds and marks the session dirty.
            var anyLocked = false;
            var unlockedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var track in timeline.Tracks)
                foreach (var clip in track.Clips)
                    if (expanded.Contains(clip.Id))
                    {
                        if (track.Locked) anyLocked = true;
                        else unlockedIds.Add(clip.Id);
                    }
            if (unlockedIds.Count == 0 && anyLocked) return EditResult.Fail(TrackLockedError);

            foreach (var track in timeline.Tracks)
            {
                if (track.Locked) continue;
                if (ripple)
                {
                    // Shifts are computed from the full clip list, before removal, so the engine
                    // can see the gaps the removed clips leave. A shift aimed at a removed id
                    // finds no clip below and is skipped.
                    var shifts = RippleEngine.ComputeRippleShifts(
                        track.Clips.Select(c => (c.Id, c.StartFrame, c.EndFrame)).ToList(),
                        unlockedIds);

                    track.Clips.RemoveAll(c => unlockedIds.Contains(c.Id));

                    foreach (var shift in shifts)
                    {
                        var clip = track.Clips.FirstOrDefault(c => c.Id == shift.ClipId);
                        if (clip is not null)
                            clip.StartFrame = shift.NewStartFrame;
                    }
                }
                else
                {
                    track.Clips.RemoveAll(c => unlockedIds.Contains(c.Id));
                }
            }

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Splits a single clip by forwarding to SplitClipsAtFrame with link expansion on.
    /// </summary>
    public static EditResult SplitClip(ProjectSession session, string clipId, int atFrame)
        => SplitClipsAtFrame(session, [clipId], atFrame);

    public static EditResult SplitClipsAtFrame(ProjectSession session, IReadOnlyList<string> clipIds, int atFrame, bool expandLinks = true)
    {
        return ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            var requested = clipIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            if (requested.Count == 0) return EditResult.Fail("No clips specified");

            var existingIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var track in timeline.Tracks)
                foreach (var clip in track.Clips) existingIds.Add(clip.Id);
            // Existence is checked only for the ids as given, before link expansion. One existing
            // id is enough to continue.
            if (!requested.Any(existingIds.Contains)) return EditResult.Fail("clip not found: " + requested.First());

            var expanded = expandLinks ? LinkGroup.Expand(timeline, requested) : requested;
            var parts = new Dictionary<string, List<Clip>>(StringComparer.Ordinal);
            var split = false;
            var lockedMatch = false;
            foreach (var track in timeline.Tracks)
            {
                if (track.Locked)
                {
                    // Locked tracks are never split. A match there only decides which error to
                    // return if nothing else splits.
                    if (track.Clips.Any(c => expanded.Contains(c.Id) && atFrame > c.StartFrame && atFrame < c.EndFrame))
                        lockedMatch = true;
                    continue;
                }
                for (int i = 0; i < track.Clips.Count; i++)
                {
                    var clip = track.Clips[i];
                    if (!expanded.Contains(clip.Id) || !(atFrame > clip.StartFrame && atFrame < clip.EndFrame)) continue;

                    // Example: StartFrame 100, EndFrame 160, DurationFrames 60, Speed 2,
                    // TrimStartFrame 10, atFrame 130. Left and right durations are both 30, and
                    // leftSourceUsed is 60. The right part then gets TrimStartFrame 70. The left
                    // clip's TrimEndFrame grows by 120 - 60 = 60, which hides the source frames
                    // now shown by the right part.
                    var leftDuration = atFrame - clip.StartFrame;
                    var rightDuration = clip.EndFrame - atFrame;
                    var leftSourceUsed = (int)Math.Round(leftDuration * clip.Speed);

                    var rightPart = CloneClipShallow(clip);
                    rightPart.Id = Timeline.NewId();
                    rightPart.StartFrame = atFrame;
                    rightPart.DurationFrames = rightDuration;
                    rightPart.TrimStartFrame = clip.TrimStartFrame + leftSourceUsed;
                    // Re-bases clip-relative timings on the right part by the left part's length,
                    // which is -30 in the example above.
                    ClipSplitPreservation.ShiftRelativeTimings(rightPart, -leftDuration);

                    clip.TrimEndFrame += (int)Math.Round(clip.DurationFrames * clip.Speed) - leftSourceUsed;
                    clip.DurationFrames = leftDuration;
                    // The cut point gets no fade on either side. Each part's remaining fade is
                    // then clamped to its shorter duration.
                    clip.FadeOutFrames = 0;
                    rightPart.FadeInFrames = 0;

                    clip.ClampFadesToDuration();
                    rightPart.ClampFadesToDuration();

                    track.Clips.Insert(i + 1, rightPart);
                    // Skips the inserted right part. Its StartFrame equals atFrame, so it would
                    // fail the inside test anyway.
                    ++i;
                    split = true;
                    // Transitions that name this clip as ClipIdA move to the right part, which now
                    // holds the clip's original end.
                    foreach (var transition in timeline.Transitions)
                        if (string.Equals(transition.ClipIdA, clip.Id, StringComparison.Ordinal))
                            transition.ClipIdA = rightPart.Id;
                    // Right parts are collected by their original group. The left parts keep the
                    // old group id.
                    if (!string.IsNullOrEmpty(clip.LinkGroupId))
                    {
                        if (!parts.TryGetValue(clip.LinkGroupId, out var linked)) parts[clip.LinkGroupId] = linked = [];
                        linked.Add(rightPart);
                    }
                }
            }

            if (!split) return EditResult.Fail(lockedMatch ? TrackLockedError : "split frame must be inside clip");
            foreach (var part in parts.Values)
            {
                if (part.Count == 0) continue;
                // When several right parts came from one group, such as video and audio split
                // together, they get a new shared group. A lone right part, for example when its
                // partner was locked, becomes unlinked.
                string? group = part.Count > 1 ? Timeline.NewId() : null;
                foreach (var item in part) item.LinkGroupId = group;
            }
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    public static EditResult MoveClip(ProjectSession session, string clipId, int trackIndex, int newStartFrame, bool overwrite = false)
    {
        return ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            // Find the clip by scanning tracks
            Clip? clip = null;
            Track? fromTrack = null;
            foreach (var t in timeline.Tracks)
            {
                var c = t.Clips.FirstOrDefault(x => x.Id == clipId);
                if (c is not null) { clip = c; fromTrack = t; break; }
            }

            // Every check below runs before the clip is removed, so a failed move leaves the
            // timeline unchanged.
            if (clip is null || fromTrack is null)
                return EditResult.Fail("clip not found: " + clipId);

            if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
                return EditResult.Fail($"trackIndex {trackIndex} out of range");

            var toTrack = timeline.Tracks[trackIndex];
            if (fromTrack.Locked || toTrack.Locked) return EditResult.Fail(TrackLockedError);
            if (!TrackAccepts(toTrack, clip.MediaType))
                return EditResult.Fail($"track {toTrack.Id} ({toTrack.Type}) does not accept media type {clip.MediaType}");

            fromTrack.Clips.Remove(clip);
            // The clip is taken off its source track first, so an overwrite on the same track
            // never trims the clip being moved. Negative starts are floored to 0.
            clip.StartFrame = Math.Max(0, newStartFrame);

            if (overwrite)
            {
                // NLE overwrite semantics: any clip the dropped clip lands on
                // is deleted (fully covered), trimmed (partially overlapped),
                // or split (when the dropped clip sits fully inside a host).
                var spans = toTrack.Clips
                    .Select(c => new OverwriteEngine.ClipSpan(c.Id, c.StartFrame, c.EndFrame, c.TrimStartFrame, c.Speed))
                    .ToList();
                var actions = OverwriteEngine.ComputeOverwrite(spans, clip.StartFrame, clip.EndFrame);
                ApplyOverwriteActions(toTrack, actions);
            }

            toTrack.Clips.Add(clip);
            // The clip is appended after the overwrite and the track is re-sorted by StartFrame.
            toTrack.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    public static EditResult MoveClips(ProjectSession session, IReadOnlyList<ClipMove> moves, bool overwrite = false)
    {
        // These checks run before the undo delegate and return without touching the timeline.
        if (moves is null || moves.Count == 0) return EditResult.Fail("at least one clip move is required");
        if (moves.Any(move => string.IsNullOrWhiteSpace(move.ClipId)))
            return EditResult.Fail("clipId is required for every move");
        if (moves.Select(move => move.ClipId).Distinct(StringComparer.Ordinal).Count() != moves.Count)
            return EditResult.Fail("each clip can appear only once in a grouped move");

        // One undo for a whole selection drag. This ordering is also
        // required for overwrite: splitting or trimming one mover must never
        // delete another mover that landed on the same destination track.
        return ExecuteWithUndo(session, () =>
        {
            var result = ApplyMovesInPlace(session.ActiveTimeline, moves, overwrite);
            if (!result.Ok) return result;
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// Move clips together across tracks without splitting their shared link
    /// group. Every grouped clip must move by the same time offset; unrelated
    /// selected clips keep independent target frames and tracks.
    public static EditResult MoveLinkedClips(ProjectSession session, IReadOnlyList<LinkedClipMove> moves)
    {
        // The first pass checks that each id is distinct and exists. It also records one frame
        // offset per link group from the moves that carry a start frame. Example: a clip at 100
        // asked to start at 130 gives an offset of 30, and a partner at 40 asked to start at 50
        // gives an offset of 10, so the move fails.
        if (moves is null || moves.Count == 0) return EditResult.Fail("at least one clip move is required");
        var timeline = session.ActiveTimeline;
        var byClip = new Dictionary<string, LinkedClipMove>(StringComparer.Ordinal);
        var offsetByGroup = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var move in moves)
        {
            if (string.IsNullOrWhiteSpace(move.ClipId) || !byClip.TryAdd(move.ClipId, move))
                return EditResult.Fail("each move must name a distinct clipId");
            if (!TransitionBlocks.TryFindClip(timeline, move.ClipId, out var clip, out _))
                return EditResult.Fail("clip not found: " + move.ClipId);
            if (move.NewStartFrame is not { } requestedStart) continue;
            // Moves without a start frame, and clips with no group, set no group offset. They can
            // still change track below.
            if (string.IsNullOrEmpty(clip.LinkGroupId)) continue;

            var offset = (long)Math.Max(0, requestedStart) - clip.StartFrame;
            if (offsetByGroup.TryGetValue(clip.LinkGroupId, out var existingOffset) && existingOffset != offset)
                return EditResult.Fail("linked clips must move by the same frame offset");
            offsetByGroup[clip.LinkGroupId] = offset;
        }

        // The second pass walks every clip on every track, so unselected partners of a moved group
        // follow by the group's offset. The group offset takes precedence over a direct start
        // frame.
        var expanded = new List<ClipMove>();
        for (int trackIndex = 0; trackIndex < timeline.Tracks.Count; trackIndex++)
        {
            var track = timeline.Tracks[trackIndex];
            foreach (var clip in track.Clips)
            {
                bool directSelection = byClip.TryGetValue(clip.Id, out var directMove);
                long linkedOffset = 0;
                bool linkedSelection = clip.LinkGroupId is not null
                    && offsetByGroup.TryGetValue(clip.LinkGroupId, out linkedOffset);
                if (!directSelection && !linkedSelection) continue;

                // Only the direct start is floored at 0. A partner at 20 with an offset of -50
                // computes -30 and fails below.
                long start = linkedSelection
                    ? clip.StartFrame + linkedOffset
                    : Math.Max(0, directMove!.NewStartFrame ?? clip.StartFrame);
                if (start < 0 || start + clip.DurationFrames > int.MaxValue)
                    return EditResult.Fail($"moving {clip.Id} would place part of the linked group outside the timeline");

                // A partner that was not named stays on its own track. A named clip goes to its
                // requested track, or stays put if none is given.
                int target = (directSelection ? directMove!.TrackIndex : null) ?? trackIndex;
                if (target < 0 || target >= timeline.Tracks.Count)
                    return EditResult.Fail($"trackIndex {target} out of range");
                if (track.Locked || timeline.Tracks[target].Locked) return EditResult.Fail(TrackLockedError);
                if (!TrackAccepts(timeline.Tracks[target], clip.MediaType))
                    return EditResult.Fail($"track {target} does not accept media type {clip.MediaType}");

                // Clips whose frame and track are unchanged are dropped. If none remain, the call
                // succeeds without an undo step or a dirty mark.
                if (start != clip.StartFrame || target != trackIndex)
                    expanded.Add(new ClipMove(clip.Id, target, (int)start));
            }
        }

        if (expanded.Count == 0) return EditResult.Success();
        return MoveClips(session, expanded);
    }

    private static EditResult ApplyMovesInPlace(
        Timeline timeline,
        IReadOnlyList<ClipMove> moves,
        bool overwrite)
    {
        // Every move is validated before any clip is removed. An id resolves to the first track
        // that contains it.
        var moving = new List<(ClipMove Move, Clip Clip, Track FromTrack)>();
        foreach (var move in moves)
        {
            if (move.TrackIndex < 0 || move.TrackIndex >= timeline.Tracks.Count)
                return EditResult.Fail($"trackIndex {move.TrackIndex} out of range");
            var fromTrack = timeline.Tracks.FirstOrDefault(track => track.Clips.Any(clip => clip.Id == move.ClipId));
            var clip = fromTrack?.Clips.FirstOrDefault(candidate => candidate.Id == move.ClipId);
            if (fromTrack is null || clip is null) return EditResult.Fail("clip not found: " + move.ClipId);
            var toTrack = timeline.Tracks[move.TrackIndex];
            if (fromTrack.Locked || toTrack.Locked) return EditResult.Fail(TrackLockedError);
            if (!TrackAccepts(toTrack, clip.MediaType))
                return EditResult.Fail($"track {toTrack.Id} ({toTrack.Type}) does not accept media type {clip.MediaType}");
            moving.Add((move, clip, fromTrack));
        }

        // All movers leave their source tracks before any overwrite is applied, so one mover never
        // trims or deletes another.
        foreach (var item in moving) item.FromTrack.Clips.Remove(item.Clip);

        if (overwrite)
        {
            foreach (var group in moving.GroupBy(item => item.Move.TrackIndex))
            {
                var destination = timeline.Tracks[group.Key];
                // Land from left to right. This gives a predictable clip even on
                // the rare invalid self-overlap between two concurrently moved clips.
                foreach (var item in group.OrderBy(item => item.Move.NewStartFrame))
                {
                    // StartFrame is set before the spans are computed, so EndFrame reflects the
                    // clip's position on the destination.
                    item.Clip.StartFrame = Math.Max(0, item.Move.NewStartFrame);
                    var spans = destination.Clips.Select(clip => new OverwriteEngine.ClipSpan(
                        clip.Id, clip.StartFrame, clip.EndFrame, clip.TrimStartFrame, clip.Speed)).ToList();
                    ApplyOverwriteActions(destination, OverwriteEngine.ComputeOverwrite(
                        spans, item.Clip.StartFrame, item.Clip.EndFrame));
                }
            }
        }

        foreach (var item in moving)
        {
            // This repeats the assignment from the overwrite path, and it is the only place a
            // start is set when overwrite is off.
            item.Clip.StartFrame = Math.Max(0, item.Move.NewStartFrame);
            timeline.Tracks[item.Move.TrackIndex].Clips.Add(item.Clip);
        }
        // Every track is re-sorted, because movers were appended at the end of their destination
        // tracks and source tracks lost clips.
        foreach (var track in timeline.Tracks) track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
        return EditResult.Success();
    }
}
