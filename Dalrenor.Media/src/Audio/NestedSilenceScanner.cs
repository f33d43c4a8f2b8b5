/*
 * Finds silent stretches in the audio inside nested sequences and reports them as frame ranges on
 * the top-level parent timeline. Plan walks the parent's tracks and recurses through sequence
 * clips, collecting audible file clips with the chain of carrier hops that places them. For each
 * carrier clip that yields sources, Plan snapshots every reachable nested timeline and resolved
 * path into one CarrierProgram shared by those sources. ScanAsync needs a plan from Plan: it
 * decodes each carrier's program once, runs silence detection on the mixed audio, and converts the
 * results into parent frames clamped to the carrier. The two static Map methods convert source
 * seconds or nested frames into placed timeline frames.
 */
using System.Text.Json;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Finds silence in the audio of sequences nested on a timeline and reports it as frame
/// ranges on the parent track that carries each sequence.
/// </summary>
public sealed class NestedSilenceScanner
{
    /// <summary>
    /// One decoder built in the constructor serves every ScanAsync call on this instance.
    /// </summary>
    private readonly TimelineAudioDecoder decoder;

    public NestedSilenceScanner(IAudioSource? audioSource = null)
    {
        decoder = new TimelineAudioDecoder(audioSource);
    }

    public static IReadOnlyList<NestedAudioSource> Plan(
        Timeline parent,
        Func<string, Timeline?> timelineLookup,
        Func<string, string?> resolveAudioPath)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(timelineLookup);
        ArgumentNullException.ThrowIfNull(resolveAudioPath);
        var sources = new List<NestedAudioSource>();
        // Owners are computed once for the parent and passed to SpeaksForItsLinkGroup to filter
        // which carrier clips are followed.
        var owners = TimelineAudioDecoder.LinkedCarrierOwners(parent);
        double parentFps = parent.Rate.FramesPerSecond;

        // An index loop is used because the track's position is recorded in every source and hit.
        for (int trackIndex = 0; trackIndex < parent.Tracks.Count; trackIndex++)
        {
            var track = parent.Tracks[trackIndex];
            if (track.Muted || track.Hidden || track.Type is not (ClipType.video or ClipType.audio))
            {
                continue;
            }

            // Clips are taken in start order, and a clip starting before the end of the last
            // accepted clip is skipped. For example, with clips at 0–100 and 50–150, the second is
            // ignored because 50 < 100.
            int earliest = int.MinValue;
            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                if (!clip.Enabled || clip.DurationFrames <= 0 || clip.StartFrame < earliest)
                {
                    continue;
                }

                earliest = clip.EndFrame;
                if (!IsSequenceClip(clip) || !TimelineAudioDecoder.SpeaksForItsLinkGroup(clip, owners) ||
                    string.IsNullOrWhiteSpace(clip.MediaRef) || !AudibleProjectionSpeed(clip.Speed) ||
                    clip.DurationFrames <= 0)
                {
                    continue;
                }

                var nested = timelineLookup(clip.MediaRef!);
                if (nested is null)
                {
                    continue;
                }

                // The hop records the nested rate, the carrier's placement, trim and speed, and
                // the parent rate. Nested positions are later projected through these values.
                var hop = new CarrierHop(nested.Rate.FramesPerSecond, clip.StartFrame, clip.EndFrame,
                    clip.TrimStartFrame, clip.Speed, parentFps);
                // Remembers how many sources existed before this carrier, so only the ones it adds
                // get its program.
                int start = sources.Count;
                PlanLevel(nested, timelineLookup, resolveAudioPath, [hop], 1, trackIndex, clip.Id, sources);
                // A carrier with no audible file clips beneath it gets no program and no snapshot.
                if (sources.Count == start)
                {
                    continue;
                }

                var timelines = new Dictionary<string, Timeline>(StringComparer.Ordinal);
                var paths = new Dictionary<string, string>(StringComparer.Ordinal);
                // Deep-copies each reachable timeline once, keyed by id, so a repeat or cyclic
                // reference stops at the ContainsKey check. Recursion stops below depth 8. Paths
                // are resolved once per MediaRef, and disabled clips are passed over.
                void capture(Timeline source, int materializationDepth)
                {
                    if (timelines.ContainsKey(source.Id))
                    {
                        return;
                    }
                    var copy = Copy(source);
                    timelines.Add(source.Id, copy);
                    foreach (var captured in copy.Tracks.SelectMany(t => t.Clips))
                    {
                        if (!captured.Enabled)
                        {
                            continue;
                        }

                        if (IsSequenceClip(captured))
                        {
                            if (materializationDepth < 8)
                            {
                                var child = timelineLookup(captured.MediaRef!);
                                if (child is not null)
                                {
                                    capture(child, materializationDepth + 1);
                                }
                            }
                        }
                        // Sequences are resolved through the timeline lookup rather than by a path.
                        else if (!paths.ContainsKey(captured.MediaRef!))
                        {
                            paths[captured.MediaRef!] = resolveAudioPath(captured.MediaRef!)!;
                        }
                    }
                }

                // Starts at depth 1, matching the depth PlanLevel was given for this carrier.
                capture(nested, 1);
                // The placement timeline holds only a copy of the carrier, at the parent rate on a
                // track of the same type, so decoding renders just this carrier at its parent
                // position.
                var placement = new Timeline { Rate = parent.Rate };
                placement.Tracks =
                [
                    new Track { Type = track.Type, Clips = [Copy(clip)] }
                ];
                var program = new CarrierProgram(placement, timelines, paths);
                for (int index = start; index < sources.Count; index++)
                {
                    // Records are immutable, so each source added for this carrier is replaced
                    // with a copy that carries the shared program.
                    sources[index] = sources[index] with { Program = program };
                }
            }
        }

        return sources;
    }

    public async Task<IReadOnlyList<NestedSilenceHit>> ScanAsync(IReadOnlyList<NestedAudioSource> plan,
        SilenceDetectionOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        options ??= new SilenceDetectionOptions();
        // Options are defaulted and validated before any decoding begins.
        options.Validate();
        var hits = new List<NestedSilenceHit>();

        // Decode each carrier clip once.
        foreach (var group in plan.GroupBy(
            s => (s.ParentTrackIndex, s.CarrierClipId)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first source's program is read; sources grouped together come from one
            // carrier and were given the same program by Plan.
            var first = group.First();
            var program = first.Program;
            if (program is null)
            {
                continue;
            }

            var timeline = program.Placement;
            var carrier = timeline.Tracks[0].Clips[0];
            // Decodes at the detector's sample rate in two channels. Both lookups answer only from
            // the snapshot, not from the live project.
            var decoded = await decoder.DecodeAsync(
                timeline,
                id => program.Paths.GetValueOrDefault(id),
                SilenceDetector.SampleRate,
                2,
                cancellationToken,
                id => program.Timelines.GetValueOrDefault(id)).ConfigureAwait(false);

            // Any diagnostic drops the whole carrier rather than scanning partial audio.
            if (decoded.Diagnostics.Count > 0 || decoded.Segments.Count == 0)
            {
                continue;
            }

            var mixed = AudioMixer.Mix(decoded.Segments, carrier.StartFrame, carrier.DurationFrames,
                timeline.Rate, SilenceDetector.SampleRate, 2, true);
            // Each mono sample is the louder channel's magnitude, so a stretch is silent only when
            // both channels are quiet. For example, the pair (0.2, −0.5) becomes 0.5.
            var mono = new float[mixed.Length / 2];
            for (int frame = 0; frame < mono.Length; frame++)
            {
                mono[frame] = Math.Max(Math.Abs(mixed[frame * 2]), Math.Abs(mixed[frame * 2 + 1]));
            }

            // Silence times are offsets from the mix start, which is the carrier's start frame. If
            // an offset converts to 37.5 frames, it rounds away from zero to 38, so a carrier at
            // frame 100 yields 138. The result is clamped to the carrier's span.
            int ToFrames(double seconds) => Math.Clamp(
                carrier.StartFrame + (int)Math.Round(timeline.Rate.FramesForSeconds(seconds),
                    MidpointRounding.AwayFromZero),
                carrier.StartFrame, carrier.EndFrame);

            foreach (var silence in SilenceDetector.AnalyzeSamples(mono, SilenceDetector.SampleRate, options))
            {
                int start = ToFrames(silence.Start);
                int end = ToFrames(silence.End);
                // A sub-frame silence maps to no usable parent range and would otherwise
                // surface as a mark nobody could make.
                if (end > start)
                {
                    // Seconds is measured from the clamped frame span, not from the detector's raw
                    // times.
                    hits.Add(new NestedSilenceHit(first.ParentTrackIndex, first.CarrierClipId,
                        new FrameRange(start, end), timeline.Rate.SecondsForFrames(end - start)));
                }
            }
        }
        return hits;
    }

    /// <summary>
    /// Maps a silence range of a source file (in seconds) onto the timeline frames of the clip
    /// that plays it, given the clip's trim, duration and speed. Returns the placed frame range
    /// and the silence's duration in timeline seconds; <see langword="null"/> when the range lies
    /// wholly outside the clip's visible portion.
    /// </summary>
    public static (int Start, int End, double Seconds)? MapSourceRangeToTimelineFrames(
        SilenceRange range, int trimStartFrame, int durationFrames,
        int startFrame, int endFrame, double speed, double fps)
    {
        ArgumentNullException.ThrowIfNull(range);

        // Speed is floored at a small positive value so the divisions below cannot divide by zero.
        speed = Math.Max(speed, 0.0001);
        double visibleStart = trimStartFrame;
        // Visible source frames run from the trim to trim plus duration times speed.
        double visibleEnd = visibleStart + durationFrames * speed;

        int ToTimeline(double srcFrame) => (int)Math.Round(
            startFrame + (srcFrame - visibleStart) / speed,
            MidpointRounding.AwayFromZero);

        // Intersects the silence, converted from seconds to frames, with the visible window. For
        // example, with fps 25, trim 50, duration 100, speed 2 and start 1000, the window is
        // 50–250. A silence from 4 s to 6 s becomes 100–150, placed at 1025–1050, and lasting 1
        // second.
        double silenceStart = Math.Max(range.Start * fps, visibleStart);
        double silenceEnd = Math.Min(range.End * fps, visibleEnd);
        if (silenceEnd <= silenceStart)
        {
            return null;
        }

        int placedStart = Math.Clamp(ToTimeline(silenceStart), startFrame, endFrame);
        int placedEnd = Math.Clamp(ToTimeline(silenceEnd), startFrame, endFrame);
        // Rounding and clamping can collapse a tiny overlap to nothing, which is also reported as
        // null.
        if (placedEnd <= placedStart)
        {
            return null;
        }

        return (placedStart, placedEnd, (silenceEnd - silenceStart) / fps / speed);
    }

    /// <summary>
    /// Maps a frame range of a nested sequence onto the frames of the carrier clip that places it
    /// in its parent; <see langword="null"/> when nothing of the range remains visible.
    /// </summary>
    public static FrameRange? MapNestedRangeToCarrier(int nestedStartFrame, int nestedEndFrame,
        double nestedFps, CarrierHop hop, double parentFps)
    {
        ArgumentNullException.ThrowIfNull(hop);
        if (nestedEndFrame <= nestedStartFrame)
        {
            return null;
        }

        if (!AudibleProjectionSpeed(hop.Speed))
        {
            return null;
        }

        // Both rates are floored at 1 to keep the divisions and products finite.
        nestedFps = Math.Max(1d, nestedFps);
        parentFps = Math.Max(1d, parentFps);
        // The trim is in parent frames, so it is converted with the parent rate; a negative trim
        // counts as zero.
        double trimSeconds = Math.Max(0, hop.TrimStartFrame) / parentFps;

        // For example, with nested fps 24, parent fps 30, hop start 300, a 60-frame trim and speed
        // 1, nested frame 96 (4 s) maps to 300 + (4 − 2) × 30 = 360.
        double ToParent(int nestedFrame) =>
            hop.StartFrame + (nestedFrame / nestedFps - trimSeconds) / hop.Speed * parentFps;

        int start = Math.Clamp((int)Math.Round(ToParent(nestedStartFrame), MidpointRounding.AwayFromZero),
            hop.StartFrame, hop.EndFrame);
        int end = Math.Clamp((int)Math.Round(ToParent(nestedEndFrame), MidpointRounding.AwayFromZero),
            hop.StartFrame, hop.EndFrame);
        if (end <= start)
        {
            return null;
        }

        return new FrameRange(start, end);
    }

    /// <summary>
    /// Walks one nested level, recursing into nested sequences and collecting the audible file
    /// clips together with the chain of carriers that places them.
    /// </summary>
    private static void PlanLevel(
        Timeline timeline,
        Func<string, Timeline?> timelineLookup,
        Func<string, string?> resolveAudioPath,
        IReadOnlyList<CarrierHop> outerHops,
        int depth,
        int parentTrackIndex,
        string carrierClipId,
        List<NestedAudioSource> results)
    {
        // The cap of 8 levels limits recursion, including through sequences that reference each
        // other.
        if (depth > 8)
        {
            return;
        }

        var owners = TimelineAudioDecoder.LinkedCarrierOwners(timeline);
        double fps = timeline.Rate.FramesPerSecond;
        foreach (var track in timeline.Tracks)
        {
            if (track.Muted || track.Hidden || track.Type is not (ClipType.video or ClipType.audio))
            {
                continue;
            }

            int earliest = int.MinValue;
            foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
            {
                if (!clip.Enabled || clip.DurationFrames <= 0 || clip.StartFrame < earliest)
                {
                    continue;
                }

                earliest = clip.EndFrame;
                // The new hop is put in front, so Hops run from the innermost carrier outward.
                // Sequence clips are followed on both video and audio tracks.
                if (IsSequenceClip(clip))
                {
                    if (TimelineAudioDecoder.SpeaksForItsLinkGroup(clip, owners) &&
                        !string.IsNullOrWhiteSpace(clip.MediaRef) && AudibleProjectionSpeed(clip.Speed))
                    {
                        var nested = timelineLookup(clip.MediaRef!);
                        if (nested is not null)
                        {
                            var hop = new CarrierHop(nested.Rate.FramesPerSecond, clip.StartFrame,
                                clip.EndFrame, clip.TrimStartFrame, clip.Speed, fps);
                            PlanLevel(nested, timelineLookup, resolveAudioPath, [hop, .. outerHops], depth + 1,
                                parentTrackIndex, carrierClipId, results);
                        }
                    }
                }
                else if (track.Type == ClipType.audio && AudibleProjectionSpeed(clip.Speed) &&
                    clip.MediaType is (ClipType.video or ClipType.audio) && !string.IsNullOrEmpty(clip.MediaRef))
                {
                    var path = resolveAudioPath(clip.MediaRef!);
                    if (path is not null)
                    {
                        // The source keeps the clip's own placement and the rate of the timeline
                        // holding it. Hops lists only the carriers above it.
                        results.Add(new NestedAudioSource(path, parentTrackIndex, carrierClipId,
                            clip.TrimStartFrame, clip.DurationFrames, clip.StartFrame, clip.EndFrame,
                            clip.Speed, fps, outerHops));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A clip counts as a sequence if either its source type or its media type says so.
    /// </summary>
    private static bool IsSequenceClip(Clip clip) =>
        clip.SourceClipType == ClipType.sequence || clip.MediaType == ClipType.sequence;

    /// <summary>
    /// Zero, negative, infinite and NaN speeds are treated as silent and are not followed.
    /// </summary>
    private static bool AudibleProjectionSpeed(double speed) => double.IsFinite(speed) && speed > 0;

    // JSON copy so nested clip placements can be relocated without mutating the live project.
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(
        JsonSerializer.Serialize(value, JsonOptions.ForProject), JsonOptions.ForProject)!;

    /// <summary>
    /// Start, end and trim are in frames of the timeline carrying the clip. ChildFps is the nested
    /// timeline's rate.
    /// </summary>
    public sealed record CarrierHop(
        double ChildFps,
        int StartFrame,
        int EndFrame,
        int TrimStartFrame,
        double Speed,
        double ParentFps);

    public sealed record NestedAudioSource(
        string Path,
        int ParentTrackIndex,
        string CarrierClipId,
        int TrimStartFrame,
        int DurationFrames,
        int StartFrame,
        int EndFrame,
        double Speed,
        double NestedFps,
        IReadOnlyList<CarrierHop> Hops)
    {
        /// <summary>
        /// Set only by Plan after the carrier's walk; ScanAsync skips a group whose first source
        /// has none.
        /// </summary>
        internal CarrierProgram? Program { get; init; }
    }

    /// <summary>
    /// Snapshot used to decode one carrier: the single-clip placement, copied timelines by id, and
    /// resolved paths by media reference.
    /// </summary>
    internal sealed record CarrierProgram(
        Timeline Placement,
        IReadOnlyDictionary<string, Timeline> Timelines,
        IReadOnlyDictionary<string, string> Paths);

    /// <summary>
    /// ParentRange is in parent frames, clamped to the carrier clip; Seconds is that range's length
    /// at the parent rate.
    /// </summary>
    public sealed record NestedSilenceHit(
        int ParentTrackIndex,
        string CarrierClipId,
        FrameRange ParentRange,
        double Seconds);
}
