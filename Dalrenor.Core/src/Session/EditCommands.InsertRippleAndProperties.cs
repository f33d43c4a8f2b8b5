/*
 * Edits clips on the active timeline of a ProjectSession: placing clips in place (optionally
 * overwriting what lies under them), ripple insertion, ripple deletion of frame ranges across
 * tracks, batched property changes, and enabling, disabling or toggling clips. The public commands
 * run their mutation inside ExecuteWithUndo, while AddClipsInPlace and ApplyClipPropertiesInPlace
 * change the timeline directly. Each successful change ends with session.MarkDirty, and tracks
 * whose clip lists changed are re-sorted by StartFrame afterwards. When a placed or inserted
 * clip's source has audio, a linked audio partner is created and put on a resolved audio track.
 * The enable commands resolve and check their targets through ResolveEnableTargets before any undo
 * step is opened.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>
    /// Adds each (track, clip) pair directly, with no undo snapshot. Checks run per clip inside the
    /// loop, so a failing entry returns after earlier entries have already been added; this method
    /// does not undo them.
    /// </summary>
    private static EditResult AddClipsInPlace(ProjectSession session,
        IReadOnlyList<(int TrackIndex, Clip Clip)> clips, bool overwrite)
    {
        var timeline = session.ActiveTimeline;
        foreach (var (trackIndex, clip) in clips)
        {
            if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count)
                return EditResult.Fail($"trackIndex {trackIndex} out of range");
            var track = timeline.Tracks[trackIndex];
            if (track.Locked) return EditResult.Fail(TrackLockedError);
            if (!TrackAccepts(track, clip.MediaType))
                return EditResult.Fail($"clip type {clip.MediaType} does not belong on a {track.Type} track");

            if (overwrite)
            {
                // Current clips are turned into spans so OverwriteEngine can work out which parts
                // the new clip's StartFrame..EndFrame covers; those actions are applied to the
                // track before the new clip is added.
                var spans = track.Clips.Select(c => new OverwriteEngine.ClipSpan(
                    c.Id, c.StartFrame, c.EndFrame, c.TrimStartFrame, c.Speed)).ToList();
                var actions = OverwriteEngine.ComputeOverwrite(spans, clip.StartFrame, clip.EndFrame);
                ApplyOverwriteActions(track, actions);
            }
            track.Clips.Add(clip);
            // Re-sorted after every add so the track stays ordered by StartFrame for the next clip
            // in the list.
            track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            // A clip whose source has audio also places a linked audio partner
            if (SourceHasAudio(session, clip))
            {
                var linked = CreateLinkedAudioPartner(clip);
                // The linked partner's own frame span is passed so the audio track is chosen from
                // where the partner will actually sit.
                int audioIndex = ResolveLinkedAudioTrackIndex(timeline, trackIndex, (linked.StartFrame, linked.EndFrame));
                PlaceClip(timeline.Tracks[audioIndex], linked, false, false);
            }
        }
        session.MarkDirty();
        return EditResult.Success();
    }

    // === Insert (ripple): clips go in at atFrame; everything at/after shifts right ===
    public static EditResult InsertClips(ProjectSession session, int trackIndex, int atFrame, IReadOnlyList<Clip> clipsToInsert)
        => ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            if (trackIndex < 0 || trackIndex >= timeline.Tracks.Count) return EditResult.Fail($"trackIndex {trackIndex} out of range");
            var track = timeline.Tracks[trackIndex];
            if (track.Locked) return EditResult.Fail(TrackLockedError);
            if (clipsToInsert.Any(c => !TrackAccepts(track, c.MediaType)))
                return EditResult.Fail($"clip type does not belong on a {track.Type} track");

            // Total width to open up, e.g. clips of 30 and 20 frames give 50.
            int totalDuration = clipsToInsert.Sum(c => c.DurationFrames);

            // Shift existing clips at atFrame and after
            if (totalDuration > 0) SplitClipAtFrame(track, atFrame);
            // Runs before the new clips are added, so only clips already on the track move; a clip
            // at 120 moves to 170 when 50 frames go in at 100.
            foreach (var clip in track.Clips)
                if (clip.StartFrame >= atFrame) clip.StartFrame += totalDuration;

            // Place new clips sequentially starting at atFrame
            int cursor = atFrame;
            var linkedAudio = new List<Clip>();
            foreach (var clip in clipsToInsert)
            {
                // Clips are laid end to end from atFrame: with 30 and 20 frame clips at 100 they
                // start at 100 and 130, and cursor finishes at 150, which is atFrame plus
                // totalDuration.
                clip.StartFrame = cursor;
                track.Clips.Add(clip);
                cursor += clip.DurationFrames;
                // Partners are gathered here and placed only after the video track is finished, so
                // they all go onto one audio track in a single pass.
                if (SourceHasAudio(session, clip)) linkedAudio.Add(CreateLinkedAudioPartner(clip));
            }

            track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));

            if (linkedAudio.Count > 0)
            {
                // Same shift on the designated audio track, then drop the linked copies in
                var audioTrack = timeline.Tracks[ResolveLinkedAudioTrackIndex(timeline, trackIndex, null, noClipAcross: atFrame)];
                foreach (var clip in audioTrack.Clips)
                    if (clip.StartFrame >= atFrame) clip.StartFrame += totalDuration;
                // Added after the shift so the partners keep the start frames copied from their
                // inserted clips.
                audioTrack.Clips.AddRange(linkedAudio);
                audioTrack.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
            }

            session.MarkDirty();
            return EditResult.Success();
        });

    // === Ripple Delete Range: each range is removed from every listed track and later clips
    // shift left by its width. Clip count may change (splits at boundaries). ===
    public static EditResult RippleDeleteRanges(ProjectSession session, int trackIndex, IReadOnlyList<(int StartFrame, int EndFrame)> ranges)
        => RippleDeleteRanges(session, new[] { trackIndex }, ranges);

    public static EditResult RippleDeleteRanges(ProjectSession session, IReadOnlyList<int> trackIndices,
        IReadOnlyList<(int StartFrame, int EndFrame)> ranges)
        => ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            // An empty list is rejected; duplicate indices are collapsed by Distinct, so a track
            // is never processed twice.
            if (trackIndices.Count == 0)
                return EditResult.Fail("No tracks specified.");
            // Every index and lock is checked before any track changes, so a bad entry leaves all
            // tracks untouched.
            foreach (int ti in trackIndices.Distinct())
            {
                if (ti < 0 || ti >= timeline.Tracks.Count)
                    return EditResult.Fail($"trackIndex {ti} out of range");
                if (timeline.Tracks[ti].Locked) return EditResult.Fail(TrackLockedError);
            }
            // Process ranges from end to start so earlier shifts don't affect later ranges
            var sortedRanges = ranges.OrderByDescending(r => r.StartFrame).ToList();

            foreach (int ti in trackIndices.Distinct().OrderBy(i => i))
            {
                var track = timeline.Tracks[ti];

                foreach (var (rangeStart, rangeEnd) in sortedRanges)
                {
                    int delta = rangeEnd - rangeStart;
                    // Empty or reversed ranges are skipped and cause no splits.
                    if (delta <= 0) continue;

                    SplitClipAtFrame(track, rangeStart);
                    SplitClipAtFrame(track, rangeEnd);

                    var toRemove = new List<Clip>();
                    foreach (var clip in track.Clips)
                    {
                        int cS = clip.StartFrame, cE = clip.EndFrame;
                        // A clip lying wholly inside the range is removed; the two branches below
                        // cover clips that only partly overlap it.
                        if (cS >= rangeStart && cE <= rangeEnd)
                        {
                            toRemove.Add(clip);
                        }
                        else if (cS < rangeStart && cE > rangeStart) // right overhang
                        {
                            // Right overhang, e.g. clip 5-15 against range 10-20: the duration
                            // becomes 5, so it now ends at 10.
                            clip.DurationFrames = rangeStart - cS;
                        }
                        else if (cS < rangeEnd && cE > rangeEnd) // left overhang
                        {
                            // Left overhang, e.g. clip 15-30 against range 10-20: 5 frames are
                            // cut, the clip starts at 10 with duration 10 and TrimStartFrame grows
                            // by 5 so the same source frames stay at the same points.
                            int clippedFromStart = rangeEnd - cS;
                            clip.StartFrame = rangeStart;
                            clip.DurationFrames -= clippedFromStart;
                            clip.TrimStartFrame += clippedFromStart;
                            // The trimmed clip's source content moves closer too, so its
                            // relative keyframes/markers shift back by the same amount.
                            ClipSplitPreservation.ShiftRelativeTimings(clip, -clippedFromStart);
                        }
                    }
                    // Removal is done after the scan because the list cannot change while it is
                    // being enumerated.
                    foreach (var c in toRemove) track.Clips.Remove(c);

                    // Shift clips that start at or after rangeEnd
                    foreach (var clip in track.Clips)
                        if (clip.StartFrame >= rangeEnd) clip.StartFrame -= delta;
                }

                // Trimming and shifting can leave the list out of order, so each track is sorted
                // once after all its ranges are done.
                track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
            }
            session.MarkDirty();
            return EditResult.Success();
        });

    // === Set clip properties (batched) ===
    public static EditResult SetClipProperties(ProjectSession session, IReadOnlyList<string> clipIds,
        int? durationFrames, int? trimStartFrame, int? trimEndFrame,
        double? speed, double? volume, double? opacity, Transform? transform, string? blendMode,
        Crop? crop = null,
        int? fadeInFrames = null, int? fadeOutFrames = null,
        Interpolation? fadeInInterpolation = null, Interpolation? fadeOutInterpolation = null,
        bool? enabled = null)
        => ExecuteWithUndo(session, () => ApplyClipPropertiesInPlace(session, clipIds,
            durationFrames, trimStartFrame, trimEndFrame, speed, volume, opacity,
            transform, blendMode, crop, fadeInFrames, fadeOutFrames,
            fadeInInterpolation, fadeOutInterpolation, enabled));

    // Property changes applied directly with no undo snapshot.
    public static EditResult ApplyClipPropertiesInPlace(ProjectSession session, IReadOnlyList<string> clipIds,
        int? durationFrames, int? trimStartFrame, int? trimEndFrame,
        double? speed, double? volume, double? opacity, Transform? transform, string? blendMode,
        Crop? crop = null,
        int? fadeInFrames = null, int? fadeOutFrames = null,
        Interpolation? fadeInInterpolation = null, Interpolation? fadeOutInterpolation = null,
        bool? enabled = null)
    {
        var timeline = session.ActiveTimeline;
        // Each clip on the timeline is matched against this set, so repeated IDs change a clip
        // only once.
        var idSet = clipIds.ToHashSet();
        bool found = false, onLockedTrack = false;
        TransitionIndex? index = null;

        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
                if (idSet.Contains(clip.Id))
                {
                    // Clips on locked tracks are skipped while matches on other tracks are still
                    // changed.
                    if (track.Locked) { onLockedTrack = true; continue; }
                    found = true;
                    // Incoming values are clamped instead of rejected: duration is at least 1,
                    // trims are at least 0, speed is held between MinAgentSpeed and MaxAgentSpeed, and
                    // opacity between 0 and 1.
                    if (durationFrames.HasValue) clip.DurationFrames = Math.Max(1, durationFrames.Value);
                    if (trimStartFrame.HasValue) clip.TrimStartFrame = Math.Max(0, trimStartFrame.Value);
                    if (trimEndFrame.HasValue) clip.TrimEndFrame = Math.Max(0, trimEndFrame.Value);
                    if (speed.HasValue) clip.Speed = Math.Clamp(speed.Value, MinAgentSpeed, MaxAgentSpeed);
                    if (volume.HasValue) clip.Volume = Math.Max(0, volume.Value);
                    if (opacity.HasValue) clip.Opacity = Math.Clamp(opacity.Value, 0.0, 1.0);
                    if (transform != null) clip.Transform = transform.Clone();
                    // An empty string or "normal" clears BlendMode to null; any other text is
                    // stored as given.
                    if (blendMode != null) clip.BlendMode = blendMode is "" or "normal" ? null : blendMode;
                    if (crop != null) clip.Crop = crop.Clone();
                    // Fades are applied after the new duration is set. When durationFrames is
                    // given, a fresh TransitionIndex is built for each clip so it reflects
                    // durations changed earlier in this loop; otherwise one index is built lazily
                    // on first need and reused.
                    if (fadeInFrames.HasValue || fadeOutFrames.HasValue)
                        ApplyClipFades(durationFrames.HasValue ? new TransitionIndex(timeline) : index ??= new TransitionIndex(timeline),
                            clip, fadeInFrames, fadeOutFrames);
                    if (fadeInInterpolation.HasValue) clip.FadeInInterpolation = fadeInInterpolation.Value;
                    if (fadeOutInterpolation.HasValue) clip.FadeOutInterpolation = fadeOutInterpolation.Value;
                    if (enabled.HasValue) clip.Enabled = enabled.Value;
                }

        // The locked-track error is returned only when no match was changed and at least one match
        // sat on a locked track.
        if (!found) return EditResult.Fail(onLockedTrack ? TrackLockedError : "No clips found with the specified IDs");
        session.MarkDirty();
        return EditResult.Success();
    }

    // Idempotent enable/disable over explicit IDs, undoable. Already-matching state is a
    // no-op success with no undo point.
    public static EditResult SetClipsEnabled(ProjectSession session, IReadOnlyList<string> clipIds, bool enabled,
        bool expandLinks = false)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Targets are resolved and checked before opening an undo step, so a bad ID or a locked
        // track creates no undo point.
        var resolved = ResolveEnableTargets(session.ActiveTimeline, clipIds, expandLinks, out var targets);
        if (!resolved.Ok) return resolved;

        if (targets.All(c => c.Enabled == enabled)) return EditResult.Success(); // no change, no undo point
        // Ordinal comparison, matching how ResolveEnableTargets collects IDs.
        var ids = targets.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        return ExecuteWithUndo(session, () =>
        {
            // The timeline is walked again and clips are matched by ID inside the undo step.
            foreach (var track in session.ActiveTimeline.Tracks)
                foreach (var clip in track.Clips)
                    if (ids.Contains(clip.Id)) clip.Enabled = enabled;
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Flips enablement of the given clips inside ONE undo step: if every target is disabled they
    /// are all enabled, otherwise all are disabled. Linked partners are included when
    /// <paramref name="expandLinks"/> is true (default).
    /// </summary>
    public static EditResult ToggleClipsEnabled(ProjectSession session, IReadOnlyList<string> clipIds,
        out bool resultingEnabled, bool expandLinks = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Set before validation, so a failed call reports true.
        resultingEnabled = true;
        var resolved = ResolveEnableTargets(session.ActiveTimeline, clipIds, expandLinks, out var targets);
        if (!resolved.Ok) return resolved;

        // Enables only if every target is disabled; with one enabled and one disabled target, both
        // end up disabled.
        bool nextEnabled = targets.All(c => !c.Enabled);
        var ids = targets.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var result = ExecuteWithUndo(session, () =>
        {
            foreach (var track in session.ActiveTimeline.Tracks)
                foreach (var clip in track.Clips)
                    if (ids.Contains(clip.Id)) clip.Enabled = nextEnabled;
            session.MarkDirty();
            return EditResult.Success();
        });
        // Only a successful undo step updates the reported state.
        if (result.Ok) resultingEnabled = nextEnabled;
        return result;
    }

    // Overload for call sites that don't read the resulting enabled state
    public static EditResult ToggleClipsEnabled(ProjectSession session, IReadOnlyList<string> clipIds,
        bool expandLinks = true) => ToggleClipsEnabled(session, clipIds, out _, expandLinks);

    /// <summary>
    /// Validates clip IDs and resolves the mutation targets for the enable commands above —
    /// optionally link-expanded, and every target's track unlocked.
    /// </summary>
    private static EditResult ResolveEnableTargets(Timeline timeline, IReadOnlyList<string> clipIds,
        bool expandLinks, out List<Clip> targets)
    {
        targets = new List<Clip>();
        // A null or empty list fails before anything is looked up.
        if (clipIds == null || clipIds.Count == 0)
            return EditResult.Fail("Provide a non-empty 'clipIds' array");

        var requested = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in clipIds)
        {
            // Blank and repeated IDs are ignored; every other ID must exist, or the whole call
            // fails on the first one missing.
            if (string.IsNullOrWhiteSpace(id) || !requested.Add(id)) continue; // skip empties and repeats
            if (TrackOfClip(timeline, id) == null) return EditResult.Fail("Clip not found: " + id);
        }
        // Covers lists made up only of blank entries.
        if (requested.Count == 0) return EditResult.Fail("Provide a non-empty 'clipIds' array");

        // With expandLinks, the requested IDs are widened through LinkGroup.Expand before targets
        // are collected.
        var ids = expandLinks ? LinkGroup.Expand(timeline, requested) : requested;
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
                if (ids.Contains(clip.Id))
                {
                    // A single target on a locked track fails the whole request, so the toggle
                    // never applies to only part of the targets.
                    if (track.Locked) return EditResult.Fail(TrackLockedError);
                    targets.Add(clip);
                }

        return targets.Count > 0 ? EditResult.Success() : EditResult.Fail("No clips found with the specified IDs");
    }
    // Writes clip fades through FadeCommands.ApplyEdge.
    private static void ApplyClipFades(TransitionIndex index, Clip clip, int? fadeInFrames, int? fadeOutFrames)
    {
        // When both edges are given, clear both first so each is applied from a clean state.
        if (fadeInFrames is { } fadeIn && fadeOutFrames is { } fadeOut)
        {
            // Both edges are zeroed before either is applied, so the fade-in is set without the
            // clip's old fade-out in place.
            clip.FadeInFrames = 0;
            clip.FadeOutFrames = 0;
            FadeCommands.ApplyEdge(index, clip, FadeEdge.In, fadeIn);
            FadeCommands.ApplyEdge(index, clip, FadeEdge.Out, fadeOut);
            return;
        }

        // With only one edge given, the other edge's fade is left as it was.
        if (fadeInFrames is { } fadeInValue) FadeCommands.ApplyEdge(index, clip, FadeEdge.In, fadeInValue);
        if (fadeOutFrames is { } fadeOutValue) FadeCommands.ApplyEdge(index, clip, FadeEdge.Out, fadeOutValue);
    }
}
