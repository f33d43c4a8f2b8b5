using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Audio;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    private static object RemoveSilence(SilenceDetectionOptions options, int? trackIndexFilter = null, bool dryRun = false)
    {
        // Only the session read is serialized; the slow audio analysis below runs outside the lock
        // against this captured snapshot, and the session is reread before mutating.
        var snap = ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            var t = session.ActiveTimeline;
            if (trackIndexFilter is { } fi && (fi < 0 || fi >= t.Tracks.Count))
                throw new InvalidOperationException($"remove_silence: trackIndex {fi} out of range (timeline has {t.Tracks.Count} tracks)");

            double fps = t.Rate.FramesPerSecond;
            // Duplicate manifest ids keep their first entry, so a repeated id cannot throw while
            // building the dictionary.
            var entriesById = session.Manifest.Entries.GroupBy(e => e.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Readable-file audio clips, each annotated with how its visible source connects to its
            // timeline frames, so the sample range can be mapped back through speed, trim and offset.
            var clips = new List<SilenceDetectClip>();
            for (int ti = 0; ti < t.Tracks.Count; ti++)
            {
                foreach (var c in t.Tracks[ti].Clips)
                {
                    if (!c.Enabled || c.MediaType is not (ClipType.video or ClipType.audio)) continue;
                    // HasAudio is compared with false so entries whose audio status is unknown are
                    // still scanned.
                    if (!entriesById.TryGetValue(c.MediaRef, out var ent) || ent.HasAudio == false) continue;
                    string? path = ResolveAssetPath(session, ent);
                    if (path is null || !System.IO.File.Exists(path)) continue;
                    clips.Add(new SilenceDetectClip(ti, c.Id, c.Speed, c.TrimStartFrame,
                        c.DurationFrames, c.StartFrame, c.EndFrame, path));
                }
            }

            // Nested clips: media buried inside compound (nested-sequence) clips that the scan above
            // can never reach.
            string? AudioPathFor(string mediaRef)
            {
                if (!entriesById.TryGetValue(mediaRef, out var ent) || ent.HasAudio == false) return null;
                string? path = ResolveAssetPath(session, ent);
                return path is not null && System.IO.File.Exists(path) ? path : null;
            }
            var nested = NestedSilenceScanner.Plan(t, SessionTimelineLookup.For(session), AudioPathFor);
            return (fps, clips, nested);
        });

        var detector = new SilenceDetector(null);

        var rangesByTrack = new Dictionary<int, List<FrameRange>>();
        var hits = new List<(string ClipId, FrameRange Range)>();
        foreach (var clip in snap.clips)
        {
            IReadOnlyList<SilenceRange> silenceRanges;
            // An unreadable or undecodable file is skipped rather than failing the whole run.
            try { silenceRanges = detector.DetectAsync(clip.Path, options).GetAwaiter().GetResult(); }
            catch (InvalidOperationException) { continue; }

            // Floors the speed so a zero or negative value cannot divide by zero or flip the
            // mapping direction.
            double speed = Math.Max(clip.Speed, 0.0001);
            double visibleStart = clip.TrimStartFrame;
            // Visible source span grows with speed: 50 timeline frames at speed 2 read 100 source
            // frames.
            double visibleEnd = visibleStart + clip.DurationFrames * speed;
            // Maps a source frame to a timeline frame by undoing trim and speed. With StartFrame
            // 100, trim 40 and speed 2, source frame 60 lands on 100 + (60 − 40) / 2 = 110.
            int ToTimeline(double srcFrame) => (int)Math.Round(
                clip.StartFrame + (srcFrame - visibleStart) / speed, MidpointRounding.AwayFromZero);

            foreach (var sr in silenceRanges)
            {
                // Detector ranges are in seconds; multiplying by the timeline rate gives source
                // frames, then clipping to the visible window drops audio trimmed off either end.
                // At 25 fps, a range of 2.0–3.2 s becomes source frames 50–80.
                double sStart = Math.Max(sr.Start * snap.fps, visibleStart);
                double sEnd = Math.Min(sr.End * snap.fps, visibleEnd);
                if (sEnd <= sStart) continue;
                // Rounding can push an edge one frame past the clip, so both ends are clamped to
                // the clip's own timeline span.
                int tStart = Math.Clamp(ToTimeline(sStart), clip.StartFrame, clip.EndFrame);
                int tEnd = Math.Clamp(ToTimeline(sEnd), clip.StartFrame, clip.EndFrame);
                // After clamping, a range shorter than a frame can collapse to nothing and is
                // dropped.
                if (tEnd <= tStart) continue;
                if (!rangesByTrack.TryGetValue(clip.TrackIndex, out var list))
                    rangesByTrack[clip.TrackIndex] = list = new List<FrameRange>();
                list.Add(new FrameRange(tStart, tEnd));
                hits.Add((clip.ClipId, new FrameRange(tStart, tEnd)));
            }
        }

        // Second pass: quiet sections inside nested compound clips, reported against the parent
        // track and carrier clip, so they join the same ranges the first pass found.
        if (snap.nested.Count > 0)
        {
            foreach (var h in new NestedSilenceScanner(null).ScanAsync(snap.nested, options)
                         .GetAwaiter().GetResult())
            {
                if (!rangesByTrack.TryGetValue(h.ParentTrackIndex, out var rl))
                    rangesByTrack[h.ParentTrackIndex] = rl = new List<FrameRange>();
                rl.Add(h.ParentRange);
                hits.Add((h.CarrierClipId, h.ParentRange));
            }
        }

        // With a track filter, finding silence only on other tracks counts as finding none.
        if (rangesByTrack.Count == 0 || (trackIndexFilter is { } fj && !rangesByTrack.ContainsKey(fj)))
        {
            if (dryRun)
                return new Dictionary<string, object?> { ["status"] = "ok", ["dryRun"] = true, ["trackIndex"] = trackIndexFilter, ["sectionsFound"] = 0, ["totalRemovedFrames"] = 0, ["ranges"] = new List<int[]>() };
            throw new InvalidOperationException(trackIndexFilter is { } fk
                ? $"No dead air found on track {fk}."
                : "No dead air on the timeline. The audio has no quiet, speech-free sections, or a transcription/audio backend is unavailable.");
        }

        return ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            var timeline = session.ActiveTimeline;

            var bed = rangesByTrack.ToDictionary(kv => kv.Key,
                kv => RippleEngine.MergeRanges(kv.Value));

            // Without a filter, the track with the most total quiet frames drives the cut.
            int primaryTrack = trackIndexFilter ?? bed.MaxBy(kv => kv.Value.Sum(r => r.Length)).Key;
            // Rechecked because the timeline may have changed between the two serialized blocks.
            if (primaryTrack < 0 || primaryTrack >= timeline.Tracks.Count)
                throw new InvalidOperationException($"remove_silence: trackIndex {primaryTrack} out of range (timeline has {timeline.Tracks.Count} tracks)");

            // Only ranges found on the primary track's clips or the clips linked to them are cut.
            var primaryIds = timeline.Tracks[primaryTrack].Clips.Select(c => c.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Hits on clips linked to the primary track's clips also count, so a separate audio
            // track's silence can cut its linked video.
            var expanded = LinkGroup.Expand(timeline,
                hits.Where(h => primaryIds.Contains(h.ClipId)).Select(h => h.ClipId));
            var merged = RippleEngine.MergeRanges(
                hits.Where(h => expanded.Contains(h.ClipId)).Select(h => h.Range).ToList());
            // Falls back when no hit belongs to the primary track's link group, for instance when
            // the active timeline changed since the scan.
            if (merged.Count == 0) merged = bed[primaryTrack]; // fall back to the primary track's own ranges

            // Keep any part of a range where another clip the cut would reach is still sounding.
            var sounding = snap.clips.Select(c => c.ClipId)
                .Concat(snap.nested.Select(s => s.CarrierClipId))
                .ToHashSet(StringComparer.Ordinal);
            // Each clip's own quiet ranges, merged, so its audible parts are its span minus these.
            var quiet = hits.GroupBy(h => h.ClipId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => RippleEngine.MergeRanges(
                    g.Select(h => h.Range).ToList()), StringComparer.Ordinal);
            // Audible parts of enabled, unmuted, scanned clips on tracks the cut would reach. A
            // clip never scanned is not treated as sounding, since its audio is unknown.
            var sounds = LinkedCutTracks(session, [primaryTrack], merged)
                .Where(ti => !timeline.Tracks[ti].Muted)
                .SelectMany(ti => timeline.Tracks[ti].Clips)
                .Where(c => c.Enabled && sounding.Contains(c.Id) && ClipOverlapsRanges(c, merged))
                .SelectMany(c => SubtractRanges(new[] { new FrameRange(c.StartFrame, c.EndFrame) },
                    quiet.GetValueOrDefault(c.Id) ?? new List<FrameRange>()))
                .ToList();
            // Removing audible spans keeps speech heard on another mic even when this track is
            // silent there.
            merged = SubtractRanges(merged, sounds);

            if (merged.Count == 0)
            {
                if (dryRun)
                    return new Dictionary<string, object?> { ["status"] = "ok", ["dryRun"] = true, ["trackIndex"] = primaryTrack, ["sectionsFound"] = 0, ["totalRemovedFrames"] = 0, ["ranges"] = new List<int[]>() };
                throw new InvalidOperationException(
                    "No dead air to remove: every quiet section is audible in another clip the cut " +
                    "would reach, such as a multicam mic.");
            }

            // Dry run returns the exact ranges a real run would cut, without touching the
            // timeline.
            if (dryRun)
                return new Dictionary<string, object?>
                {
                    ["status"] = "ok",
                    ["dryRun"] = true,
                    ["trackIndex"] = primaryTrack,
                    ["sectionsFound"] = merged.Count,
                    ["totalRemovedFrames"] = merged.Sum(r => r.Length),
                    ["ranges"] = merged.Select(r => new[] { r.Start, r.End }).ToList(),
                };

            var linkedTracks = LinkedCutTracks(session, [primaryTrack], merged);
            // Taken before the cut so the mutation result can diff against the prior state.
            var snapshot = TakeTimelineSnapshot(timeline);
            var result = ApplyRippleCutsOnTracks(session, linkedTracks, merged);
            if (!result.Ok)
                throw new InvalidOperationException(result.Error ?? "Ripple delete refused.");

            var extra = new Dictionary<string, object?>
            {
                ["sectionsRemoved"] = merged.Count,
                ["removedFrames"] = merged.Sum(r => r.Length),
                ["trackIndex"] = primaryTrack,
            };
            var leftAlone = new List<string>();
            // Tracks with silence that the cut did not reach are reported so skipping them is
            // visible.
            var skipped = bed.Keys.Except(linkedTracks.ToArray()).OrderBy(i => i).ToList();
            if (skipped.Count > 0)
                leftAlone.Add($"Removed dead air from track {string.Join(", ", linkedTracks.OrderBy(i => i))}; " +
                              $"skipped unlinked track(s) {string.Join(", ", skipped)}.");
            return GetMutationResult(session, snapshot, null, extra, leftAlone);
        });
    }
    private static object SyncClips(JsonObject args)
    {
        var session = GetSession();
        // A missing reference id fails right away; an empty string is passed on unchanged.
        string referenceClipId = args["referenceClipId"]?.GetValue<string>()
                                 ?? throw new InvalidOperationException("sync_clips: referenceClipId is required");
        var targetIds = new List<string>();
        if (args["targetClipIds"] is JsonArray arr)
            foreach (var node in arr)
            {
                string? id = node?.GetValue<string>();
                if (!string.IsNullOrEmpty(id)) targetIds.Add(id);
            }
        // The single and list forms combine; duplicates are not removed.
        string? single = args["targetClipId"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(single)) targetIds.Add(single);
        if (targetIds.Count == 0)
            throw new InvalidOperationException("sync_clips: provide targetClipId or targetClipIds.");

        // Parsing ignores case, so "Audio" and "AUDIO" both work.
        if (!Enum.TryParse<ClipSyncEngine.SyncMode>(
                args["mode"]?.GetValue<string>() ?? "auto",
                ignoreCase: true, out var mode))
            throw new InvalidOperationException("sync_clips: mode must be auto, audio, or timecode.");

        double windowSeconds = args["searchWindowSeconds"]?.GetValue<double>()
                                ?? ClipSyncEngine.DefaultSearchWindowSeconds;
        if (windowSeconds <= 0) throw new InvalidOperationException("sync_clips: searchWindowSeconds must be > 0.");
        // The confidence floor is not range-checked here.
        double minConfidence = args["minConfidence"]?.GetValue<double>()
                                ?? ClipSyncEngine.DefaultMinConfidence;

        var engine = new ClipSyncEngine(
            mediaRef => session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef) is { } entry
                ? ResolveAssetPath(session, entry) : null);

        // Taken before syncing so the result reflects every clip the engine moved.
        var snapshot = TakeTimelineSnapshot(session.ActiveTimeline);
        var report = engine.SyncAsync(session, referenceClipId, targetIds, mode,
            windowSeconds, minConfidence).GetAwaiter().GetResult();

        // Only a run where nothing aligned is an error; partial success returns failures under
        // "failed".
        if (report.Synced.Count == 0)
        {
            // Only the first failure's reason is reported when every clip fails.
            string reason = report.Failures.FirstOrDefault()?.Reason ?? "no clips aligned";
            throw new InvalidOperationException($"sync_clips: {reason}");
        }

        var extra = new Dictionary<string, object?>
        {
            ["referenceClipId"] = referenceClipId,
            ["synced"] = report.Synced.Select(s => new
            {
                clipId = s.ClipId,
                targetStartFrame = s.OffsetFrames,
                confidence = s.Confidence,
                method = s.Method,
            }).ToList(),
        };
        // Reported only when the engine shifted clips.
        if (report.ShiftedFrames > 0) extra["shiftedFrames"] = report.ShiftedFrames;
        if (report.Failures.Count > 0)
            extra["failed"] = report.Failures.Select(f => new { clipId = f.ClipId, reason = f.Reason }).ToList();

        return GetMutationResult(session, snapshot, report.Synced.Select(s => s.ClipId).ToList(), extra);
    }
}
