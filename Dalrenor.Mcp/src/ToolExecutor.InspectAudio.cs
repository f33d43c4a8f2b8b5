/*
 * Measures the loudness of either one source file or a stretch of the active timeline's audio. For
 * a mediaRef, only the asset's file path and the timeline rate are read under
 * ProjectHub.RunSerialized. The file is then probed and analyzed directly over a frame range.
 * Otherwise one serialized snapshot captures the timeline, the selected clip, the clip-id sets of
 * the chosen lanes, and the path resolver and timeline lookup. Decoding, splitting segments into a
 * mix and an optional bed, and measuring all run on that snapshot after the serialized block
 * returns.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Dalrenor.Media.Audio;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// inspect_audio: loudness of one source asset (mediaRef), or of the timeline mix narrowed to one clip or one
    /// audio lane, optionally against a music bed lane. The session is read under the serialized context; decoding
    /// and measuring run off it (inspect_audio is an off-dispatcher tool).
    /// </summary>
    private static JsonObject InspectAudio(JsonObject args)
    {
        string? clipId = args["clipId"]?.GetValue<string>();
        string? mediaRef = args["mediaRef"]?.GetValue<string>();
        int? trackIndex = args["trackIndex"]?.GetValue<int>();
        int? compareTrackIndex = args["compareTrackIndex"]?.GetValue<int>();
        int? startFrame = args["startFrame"]?.GetValue<int>();
        int? endFrame = args["endFrame"]?.GetValue<int>();

        // When mediaRef is present it wins: clipId, trackIndex and compareTrackIndex are not read
        // in this branch.
        if (mediaRef is not null)
        {
            var (path, rate) = ProjectHub.RunSerialized(() =>
            {
                var session = GetSession();
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
                    ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);
                return (TransferPath(session, entry, mediaRef), session.ActiveTimeline.Rate);
            });
            var probe = new FfmpegMediaProbe().ProbeAsync(path).GetAwaiter().GetResult();
            // With no explicit bounds the range runs from frame 0 to the probed duration expressed
            // in timeline frames. It is held to at least 1 so a zero-length probe still gives a
            // non-empty span.
            var (sourceStart, sourceEnd) = AudioRange(startFrame, endFrame, 0,
                Math.Max(1, CaptionImporter.FrameFromSeconds(probe.DurationSeconds, rate.FramesPerSecond)));
            var source = AudioAnalyzer.AnalyzeSourceAsync(path, probe, rate, sourceStart, sourceEnd).GetAwaiter().GetResult();
            return AudioReport("media " + mediaRef, sourceStart, sourceEnd, source, []);
        }

        var snap = ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            var timeline = session.ActiveTimeline;
            RequireAudioTrack(timeline, trackIndex);
            RequireAudioTrack(timeline, compareTrackIndex);
            // A bed lane is measured against a dialogue lane, so compareTrackIndex without
            // trackIndex, or equal to it, is rejected before any decoding.
            if (compareTrackIndex is not null && (trackIndex is null || trackIndex == compareTrackIndex))
                throw new InvalidOperationException("compareTrackIndex needs a distinct dialogue trackIndex.");
            Clip? selected = clipId is null ? null : InspectableAudioClip(timeline, clipId);
            // Ordinal clip-id set of one lane, or null when that lane index was not given.
            HashSet<string>? LaneClips(int? index) =>
                index is int i ? timeline.Tracks[i].Clips.Select(c => c.Id).ToHashSet(StringComparer.Ordinal) : null;
            return (session, timeline, selected, trackClips: LaneClips(trackIndex), bedClips: LaneClips(compareTrackIndex),
                resolve: AssetPathResolver(session), lookup: SessionTimelineLookup.For(session));
        });

        var timeline = snap.timeline;
        // Default bounds are the selected clip's span, or else the whole timeline held to at least
        // 1 frame.
        var (start, end) = AudioRange(startFrame, endFrame,
            snap.selected?.StartFrame ?? 0, snap.selected?.EndFrame ?? Math.Max(1, timeline.TotalFrames));
        var decoded = new TimelineAudioDecoder().DecodeAsync(timeline, snap.resolve, timelineLookup: snap.lookup,
                rangeStartFrame: start, rangeEndFrame: end,
                includeClip: c => IsMeasuredClip(c, snap.selected, snap.trackClips, snap.bedClips))
            .GetAwaiter().GetResult();
        // Segments whose clip sits on the compare lane form the bed. The mix keeps every other
        // segment, so bed audio is never counted in the measured mix. With no compare lane, the
        // mix is all decoded segments.
        var bed = snap.bedClips is null ? null : decoded.Segments.Where(s => snap.bedClips.Contains(s.Clip.Id)).ToList();
        var mix = bed is null ? decoded.Segments : decoded.Segments.Where(s => !snap.bedClips!.Contains(s.Clip.Id)).ToList();
        var measured = AudioAnalyzer.AnalyzeAsync(timeline.Rate, start, end,
                (frame, count) => MixSegments(mix, frame, count, timeline.Rate, decoded),
                bed is null ? null : (frame, count) => MixSegments(bed, frame, count, timeline.Rate, decoded))
            .GetAwaiter().GetResult();
        // Subject precedence is a selected clip, then a lane, then the whole timeline.
        string subject = snap.selected is not null ? "clip " + snap.selected.Id
            : trackIndex is int lane ? "track " + lane
            : "timeline";
        return AudioReport(subject, start, end, measured, decoded.Diagnostics);
    }
}
