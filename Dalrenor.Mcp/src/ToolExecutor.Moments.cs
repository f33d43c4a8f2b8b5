/*
 * Runs the three moment-detection tools: shot cuts, audio moments and visual similarity. Each tool
 * snapshots its inputs under ProjectHub.RunSerialized, calls the shared backend outside that
 * context, and hands the output to MomentResult. MomentResult can write markers in a second
 * serialized call and then builds the response. Moments are given either in timeline seconds
 * (MediaRef null) or in source seconds of a media asset. ClipsHolding and ClipFrame map source
 * seconds onto timeline frames through each clip that places the media.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Search;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // MARK: - Moment detection (detect_shot_cuts, detect_audio_moments, find_similar_frames)

    private static readonly IMomentDetectionBackend MomentBackend = new MediaMomentDetectionBackend();

    /// <summary>
    /// Defaults are sensitivity 0.5, fades included and minScore 0; threshold and maxResults stay
    /// null when absent.
    /// </summary>
    static object DetectShotCuts(JsonObject args)
    {
        // The snapshot yields either a checked file path for a mediaRef or the active timeline,
        // never both.
        var target = ProjectHub.RunSerialized(() => SnapshotMomentTarget(args, "detect_shot_cuts"));
        var output = MomentBackend.DetectShotCutsAsync(new ShotCutMcpRequest(
            target.Path, target.MediaRef, target.Timeline, target.ResolvePath,
            Num(args["sensitivity"]) ?? 0.5, Num(args["threshold"]), args["includeFades"]?.GetValue<bool>() ?? true,
            Num(args["minScore"]) ?? 0, args["maxResults"]?.GetValue<int>())).GetAwaiter().GetResult();
        return MomentResult(args, "shot_cut", target.MediaRef, output);
    }

    /// <summary>
    /// Defaults are per-track detection, minScore 0.25, a 0.4 s minimum duration and a 1.0 s merge
    /// gap; trackIndex stays null when absent.
    /// </summary>
    static object DetectAudioMoments(JsonObject args)
    {
        var target = ProjectHub.RunSerialized(() => SnapshotMomentTarget(args, "detect_audio_moments"));
        var output = MomentBackend.DetectAudioMomentsAsync(new AudioMomentMcpRequest(
            target.Path, target.MediaRef, target.Timeline, target.ResolvePath, target.Lookup,
            args["trackIndex"]?.GetValue<int>(), args["perTrack"]?.GetValue<bool>() ?? true,
            Num(args["minScore"]) ?? 0.25, Num(args["minDurationSeconds"]) ?? 0.4, Num(args["mergeGapSeconds"]) ?? 1.0,
            args["maxResults"]?.GetValue<int>())).GetAwaiter().GetResult();
        return MomentResult(args, "audio_moment", target.MediaRef, output);
    }

    static object FindSimilarFrames(JsonObject args)
    {
        string? mediaRef = args["mediaRef"]?.GetValue<string>();
        bool onTimeline = args["timeline"]?.GetValue<bool>() ?? false;
        string? exampleRef = args["exampleMediaRef"]?.GetValue<string>();
        string? exampleImage = args["exampleImagePath"]?.GetValue<string>();
        // The two null checks are equal when both examples are absent or both are given, so this
        // test demands exactly one.
        if ((exampleRef is null) == (exampleImage is null))
            throw new InvalidOperationException("Supply exactly one of exampleMediaRef or exampleImagePath.");
        if (mediaRef is not null && onTimeline)
            throw new InvalidOperationException("mediaRef and timeline: true are mutually exclusive.");

        var (assets, scope, examplePath) = ProjectHub.RunSerialized(() =>
        {
            var session = GetSession();
            // Media refs placed on any track of the active timeline, used only to narrow the
            // search when timeline is true.
            var onTimelineRefs = session.ActiveTimeline.Tracks.SelectMany(t => t.Clips).Select(c => c.MediaRef).ToHashSet();
            var (all, cacheScope, _, _, _) = SnapshotSearchInputs(mediaRef, _ => false, _ => false);
            // Keeps visual assets only, narrowed to mediaRef when given and to placed media when
            // onTimeline is set.
            var chosen = all.Where(a => a.IsVisual && (mediaRef is null || a.MediaRef == mediaRef) && (!onTimeline || onTimelineRefs.Contains(a.MediaRef))).ToList();
            // Only a named mediaRef with no visual match fails; an empty unnamed search goes to
            // the backend as an empty list.
            if (mediaRef is not null && chosen.Count == 0)
                throw new InvalidOperationException("Visual media asset not found: " + mediaRef);
            string? path = null;
            if (exampleRef is not null)
            {
                var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == exampleRef)
                    ?? throw new InvalidOperationException("Media asset not found: " + exampleRef);
                // A manifest example is resolved to a path here while the session is held;
                // exampleImagePath is passed on as given.
                path = TransferPath(session, entry, exampleRef);
            }
            return (chosen, cacheScope, path);
        });

        var output = MomentBackend.FindSimilarFramesAsync(new VisualSimilarityMcpRequest(
            assets, exampleImage, examplePath, Num(args["exampleTimeSeconds"]) ?? 0, Num(args["minScore"]),
            Num(args["sampleFps"]) ?? VisualSimilarityOptions.DefaultSampleFps, args["maxResults"]?.GetValue<int>(), scope))
            .GetAwaiter().GetResult();
        // On the timeline, each match is answered at the timeline seconds of every clip that places it.
        if (onTimeline)
            output = output with { Moments = ProjectHub.RunSerialized(() =>
            {
                var timeline = GetSession().ActiveTimeline;
                // Converts a source second through one clip to a rounded timeline frame, then back
                // to seconds at the timeline rate, so results land on whole frames.
                double At(double seconds, Clip clip) => timeline.Rate.SecondsForFrames(ClipFrame(seconds, timeline, clip));
                // Each match fans out to one moment per clip holding its peak, and a match with no
                // such clip is dropped. Clearing MediaRef marks the copies as timeline-time, so
                // MomentResult places them directly.
                return output.Moments.SelectMany(m => ClipsHolding(timeline, m.MediaRef!, m.PeakSeconds).Select(c => m with
                {
                    StartSeconds = At(m.StartSeconds, c), EndSeconds = At(m.EndSeconds, c), PeakSeconds = At(m.PeakSeconds, c), MediaRef = null,
                })).ToList();
            }) };
        return MomentResult(args, "visual_match", mediaRef, output);
    }

    /// <summary>
    /// Reads the session, so it is only called inside ProjectHub.RunSerialized. Paths that fail to
    /// resolve come back from the resolve function as an empty string.
    /// </summary>
    private static (string? Path, string? MediaRef, Timeline? Timeline, Func<string, string> ResolvePath, Func<string, Timeline?> Lookup)
        SnapshotMomentTarget(JsonObject args, string tool)
    {
        var session = GetSession();
        string? mediaRef = args["mediaRef"]?.GetValue<string>();
        if (mediaRef is not null && (args["timeline"]?.GetValue<bool>() ?? false))
            throw new InvalidOperationException("mediaRef and timeline: true are mutually exclusive.");
        Func<string, string> resolve = r => session.Resolver.ResolvePath(r) ?? "";
        if (mediaRef is null)
            return (null, null, session.ActiveTimeline, resolve, SessionTimelineLookup.For(session));

        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef)
            ?? throw new InvalidOperationException("Media asset not found: " + mediaRef);
        var path = TransferPath(session, entry, mediaRef);
        // An asset whose transfer path is missing or has no file on disk fails here, before any
        // backend work.
        if (path is null || !File.Exists(path))
            throw new InvalidOperationException("Media " + mediaRef + " is offline; " + tool + " cannot analyze it.");
        return (path, mediaRef, null, resolve, SessionTimelineLookup.For(session));
    }

    /// <summary>
    /// The answer of a moment tool; with writeMarkers=true its moments also become markers of
    /// <paramref name="kind"/> on the active timeline (timeline results at their timeline
    /// seconds, media results on each clip of that media that covers them).
    /// </summary>
    private static object MomentResult(JsonObject args, string kind, string? mediaRef, MomentDetectionOutput output)
    {
        // Stays null unless writeMarkers is set, so the response tells "not asked" apart from zero
        // markers written.
        int? markersWritten = null;
        if (args["writeMarkers"]?.GetValue<bool>() ?? false)
        {
            // Existing markers of this kind are replaced unless replaceExistingKind is false.
            bool replace = args["replaceExistingKind"]?.GetValue<bool>() ?? true;
            markersWritten = ProjectHub.RunSerialized(() =>
            {
                var session = GetSession();
                var timeline = session.ActiveTimeline;
                var inputs = new List<MomentMarkerInput>();
                foreach (var moment in output.Moments)
                {
                    // Shot cuts and visual matches mark their peak; audio moments mark their range.
                    double at = kind == "audio_moment" ? moment.StartSeconds : moment.PeakSeconds;
                    // A timeline-time moment gives exactly one placement. A media moment gives one
                    // per clip holding it, possibly none, so its markers may be fewer or more than
                    // the moments.
                    var placements = moment.MediaRef is null
                        ? [(Frame: (int)Math.Round(timeline.Rate.FramesForSeconds(at)), End: (int)Math.Round(timeline.Rate.FramesForSeconds(moment.EndSeconds)))]
                        : ClipsHolding(timeline, moment.MediaRef, at)
                            .Select(c => (Frame: ClipFrame(at, timeline, c), End: ClipFrame(moment.EndSeconds, timeline, c))).ToList();
                    // Scores are clamped to 0..1 and rounded to 3 places. Only audio moments carry
                    // an end, and only when it lies after the start: for example start 120, end
                    // 150 gives a range marker, while end 120 gives a point.
                    foreach (var (frame, end) in placements)
                        inputs.Add(new MomentMarkerInput(frame, moment.Label ?? moment.SubKind, null, null, Math.Round(Math.Clamp(moment.Score, 0, 1), 3),
                            kind == "audio_moment" && end > frame ? end : null));
                }
                // Inputs are sorted by frame before being written, since placements from several
                // clips arrive out of order.
                var result = EditCommands.ReplaceMomentMarkers(session, kind, inputs.OrderBy(i => i.Frame).ToList(), replace);
                if (!result.Ok)
                    throw new InvalidOperationException(result.Error ?? "Failed to write markers");
                // Reports the number of inputs sent; a failed write has already thrown above.
                return inputs.Count;
            });
        }

        // Target is "timeline" whenever there is no mediaRef, except for visual matches. A search
        // without timeline: true covers all visual media, so those results report "media".
        return new
        {
            status = "success",
            mediaRef,
            target = mediaRef is null && (kind != "visual_match" || (args["timeline"]?.GetValue<bool>() ?? false)) ? "timeline" : "media",
            count = output.Moments.Count,
            moments = output.Moments.Select(m => new
            {
                kind = m.Kind,
                subKind = m.SubKind,
                startSeconds = Math.Round(m.StartSeconds, 3),
                endSeconds = Math.Round(m.EndSeconds, 3),
                peakSeconds = Math.Round(m.PeakSeconds, 3),
                score = Math.Round(m.Score, 3),
                trackIndex = m.TrackIndex,
                mediaRef = m.MediaRef,
            }).ToList(),
            markersWritten,
            fromCache = output.FromCache,
            detectorVersion = output.DetectorVersion,
            backend = output.Backend ?? "on_device",
            notes = output.Notes,
        };
    }

    /// <summary>The clips of <paramref name="mediaRef"/> whose timeline span holds its source second <paramref name="at"/>.</summary>
    private static IEnumerable<Clip> ClipsHolding(Timeline timeline, string mediaRef, double at) =>
        timeline.Tracks.SelectMany(t => t.Clips).Where(c => c.MediaRef == mediaRef
            && ClipFrame(at, timeline, c) is var frame && frame >= c.StartFrame && frame < c.StartFrame + c.DurationFrames);

    /// <summary>
    /// Rounds the fractional frame from ToTimelineFrame to the nearest frame. ClipsHolding tests
    /// the result against the half-open span [StartFrame, StartFrame + DurationFrames). For
    /// example, a clip starting at 100 with 50 frames holds frames 100 to 149.
    /// </summary>
    private static int ClipFrame(double seconds, Timeline timeline, Clip clip) =>
        (int)Math.Round(ToTimelineFrame(seconds, "seconds", timeline, clip));
}
