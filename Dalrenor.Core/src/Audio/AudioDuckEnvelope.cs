/*
 * Builds a ducking plan from the clips on a voice track and then bakes that plan into the volume
 * keyframes of individual background clips. CreatePlan validates its arguments, converts attack
 * and release times to whole frames, and merges the voice clips into sorted, non-touching
 * intervals. ApplyToClip takes that plan and collects clip-local breakpoints from the existing
 * volume keyframes and from each interval's ramp edges. At each breakpoint it adds the plan's dB
 * offset to the sampled base volume. The result replaces the clip's VolumeTrack, so a plan can be
 * created once and applied to many clips.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Audio;

/// <summary>
/// Renders caption-style voice intervals into an ordinary, keyframed
/// volume curve on background clips. This deliberately uses the stock
/// Volume effect and keyframes: Dalrenor has no custom audio extension, so
/// animated export remains valid in both Dalrenor and Kdenlive.
/// </summary>
public static class AudioDuckEnvelope
{
    /// <summary>
    /// Default ramp lengths in seconds; at 25 fps they become 3 and 8 frames once SecondsToFrames
    /// rounds them.
    /// </summary>
    public const double DefaultAttackSeconds = 0.120;
    public const double DefaultReleaseSeconds = 0.300;

    public static AudioDuckPlan CreatePlan(
        Timeline timeline,
        int voiceTrackIndex,
        int backgroundTrackIndex,
        double reductionDb,
        double attackSeconds = DefaultAttackSeconds,
        double releaseSeconds = DefaultReleaseSeconds)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (timeline.Fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(timeline), "Timeline fps must be positive.");
        if (voiceTrackIndex < 0 || voiceTrackIndex >= timeline.Tracks.Count)
            throw new ArgumentOutOfRangeException(nameof(voiceTrackIndex));
        if (backgroundTrackIndex < 0 || backgroundTrackIndex >= timeline.Tracks.Count)
            throw new ArgumentOutOfRangeException(nameof(backgroundTrackIndex));
        if (voiceTrackIndex == backgroundTrackIndex)
            throw new ArgumentException("Voice and background tracks must differ.", nameof(backgroundTrackIndex));
        // A reduction of exactly 0 passes validation; ApplyToClip then returns false for every
        // clip, so such a plan changes nothing.
        if (!double.IsFinite(reductionDb) || reductionDb < 0 || reductionDb > 60)
            throw new ArgumentOutOfRangeException(nameof(reductionDb), "Reduction must be between 0 and 60 dB.");
        if (!double.IsFinite(attackSeconds) || attackSeconds < 0 || attackSeconds > 60)
            throw new ArgumentOutOfRangeException(nameof(attackSeconds), "Attack must be between 0 and 60 seconds.");
        if (!double.IsFinite(releaseSeconds) || releaseSeconds < 0 || releaseSeconds > 60)
            throw new ArgumentOutOfRangeException(nameof(releaseSeconds), "Release must be between 0 and 60 seconds.");

        var voice = timeline.Tracks[voiceTrackIndex];
        var background = timeline.Tracks[backgroundTrackIndex];
        if (voice.Type != ClipType.audio)
            throw new ArgumentException("Voice track must be an audio track.", nameof(voiceTrackIndex));
        if (background.Type != ClipType.audio)
            throw new ArgumentException("Background track must be an audio track.", nameof(backgroundTrackIndex));
        // A muted or hidden voice track is rejected here rather than yielding a plan, because its
        // clips would still produce intervals.
        if (voice.Hidden || voice.Muted)
            throw new InvalidOperationException("Voice track is muted or hidden, so it has no audible coverage.");

        // Midpoint values round away from zero: 0.3 s at 25 fps is 7.5 and becomes 8 frames.
        int attackFrames = SecondsToFrames(attackSeconds, timeline.Rate.FramesPerSecond);
        int releaseFrames = SecondsToFrames(releaseSeconds, timeline.Rate.FramesPerSecond);
        // Zero-length voice clips are dropped before merging, so they never create a duck.
        var intervals = MergeCoverage(
            voice.Clips.Where(clip => clip.DurationFrames > 0)
                .Select(clip => new AudioDuckInterval(clip.StartFrame, clip.EndFrame)),
            attackFrames,
            releaseFrames);
        // An empty interval list can only mean there were no positive-duration voice clips, since
        // MergeCoverage keeps every positive interval.
        if (intervals.Count == 0)
            throw new InvalidOperationException("Voice track has no positive-duration clips to drive ducking.");

        return new AudioDuckPlan(
            timeline.Rate.FramesPerSecond,
            reductionDb,
            attackFrames,
            releaseFrames,
            intervals);
    }

    /// <summary>
    /// Adds the ducking offset to a keyframed or static background volume.
    /// Existing keyframes are preserved, including those in the attack and
    /// release windows around every voice interval.
    /// </summary>
    public static bool ApplyToClip(Clip backgroundClip, AudioDuckPlan plan)
    {
        ArgumentNullException.ThrowIfNull(backgroundClip);
        ArgumentNullException.ThrowIfNull(plan);
        // Returning false tells the caller the clip was left untouched, either because it is
        // empty, the plan has no reduction, or no ramp reaches it.
        if (backgroundClip.DurationFrames <= 0 || plan.ReductionDb <= 0)
            return false;

        int clipStart = backgroundClip.StartFrame;
        int clipEnd = backgroundClip.EndFrame;
        // Each interval is widened by the attack before it and the release after it. A clip that
        // only meets a ramp still counts, and one that ends exactly where an attack begins does
        // not.
        bool overlaps = plan.Intervals.Any(interval =>
            interval.EndFrame + plan.ReleaseFrames > clipStart
            && interval.StartFrame - plan.AttackFrames < clipEnd);
        if (!overlaps) return false;

        var baseTrack = backgroundClip.VolumeTrack;
        // Breakpoints are clip-local frames, and the SortedSet both deduplicates them and yields
        // them in ascending order. The clip's first and last frames are always included.
        var points = new SortedSet<int> { 0, backgroundClip.DurationFrames };
        // Keyframes of an inactive base track are ignored, and keyframes outside the clip's span
        // are dropped.
        if (baseTrack is { IsActive: true })
        {
            foreach (var keyframe in baseTrack.Keyframes)
                if (keyframe.Frame >= 0 && keyframe.Frame <= backgroundClip.DurationFrames)
                    points.Add(keyframe.Frame);
        }
        // Every interval adds its four ramp corners, even when they fall outside the clip.
        // AddLocalPoint clamps those to 0 or the duration instead of skipping them.
        foreach (var interval in plan.Intervals)
        {
            AddLocalPoint(points, interval.StartFrame - plan.AttackFrames, backgroundClip);
            AddLocalPoint(points, interval.StartFrame, backgroundClip);
            AddLocalPoint(points, interval.EndFrame, backgroundClip);
            AddLocalPoint(points, interval.EndFrame + plan.ReleaseFrames, backgroundClip);
        }

        var envelope = new KeyframeTrack<double>();
        foreach (int local in points)
        {
            // The base volume is sampled at each breakpoint with 0.0 as the fallback, so the duck
            // offset is added on top of whatever curve existed.
            double current = KeyframeMath.Sample(baseTrack, local, 0.0);
            double duck = plan.DuckDbAt(clipStart + local);
            // For the last breakpoint there is no later point, so next falls back to local itself
            // and the segment counts as steady.
            int next = points.FirstOrDefault(p => p > local, local);
            // A segment whose duck offset is equal at both ends lies wholly inside or outside a
            // duck. Only such a segment keeps the base curve's interpolation, taken from the last
            // base keyframe at or before this point; ramps use linear interpolation.
            bool steadyDuck = duck == plan.DuckDbAt(clipStart + next);
            Interpolation? baseInterpolation = baseTrack is { IsActive: true }
                ? baseTrack.Keyframes.Where(k => k.Frame <= local).OrderBy(k => k.Frame)
                    .Select(k => (Interpolation?)k.InterpolationOut).LastOrDefault()
                : null;
            // The summed value is floored at -60 dB, matching the largest allowed reduction.
            envelope.Upsert(new Keyframe<double>
            {
                Frame = local,
                Value = Math.Max(-60.0, current + duck),
                InterpolationOut = steadyDuck && baseInterpolation is { } kept ? kept : Interpolation.linear,
            });
        }
        // Replaces the clip's volume track with a new one; ramps are linear, other segments keep
        // the original interpolation.
        backgroundClip.VolumeTrack = envelope;
        // The plan is not modified, so the same plan can be applied to further background clips.
        return true;
    }

    /// <summary>
    /// Converts a timeline frame to clip-local and clamps it. For a clip starting at 200 with
    /// duration 100, a frame of 177 maps to -23 and is clamped to 0.
    /// </summary>
    private static void AddLocalPoint(SortedSet<int> points, int timelineFrame, Clip clip)
        => points.Add(Math.Clamp(timelineFrame - clip.StartFrame, 0, clip.DurationFrames));

    /// <summary>
    /// The Max guard keeps the result non-negative; CreatePlan already rejects negative seconds.
    /// </summary>
    private static int SecondsToFrames(double seconds, double fps)
        => Math.Max(0, (int)Math.Round(seconds * fps, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Sorts positive-length intervals by start and folds each into its predecessor when the two
    /// ramps would meet. The returned list is ordered, and its intervals are separated by more than
    /// attack plus release frames.
    /// </summary>
    private static IReadOnlyList<AudioDuckInterval> MergeCoverage(
        IEnumerable<AudioDuckInterval> source,
        int attackFrames,
        int releaseFrames)
    {
        var sorted = source.Where(interval => interval.EndFrame > interval.StartFrame)
            .OrderBy(interval => interval.StartFrame).ToList();
        if (sorted.Count == 0) return [];
        var merged = new List<AudioDuckInterval> { sorted[0] };
        foreach (var interval in sorted.Skip(1))
        {
            var previous = merged[^1];
            // With attack 3 and release 8, a previous interval ending at 100 gives joinFrame 111.
            // A clip starting at 111 is merged, one starting at 112 stays separate, so the volume
            // never rebounds for a gap too short for a full release and attack.
            int joinFrame = previous.EndFrame + attackFrames + releaseFrames;
            if (interval.StartFrame <= joinFrame)
            {
                // Max keeps the later end when an interval lies wholly inside the previous one.
                merged[^1] = previous with { EndFrame = Math.Max(previous.EndFrame, interval.EndFrame) };
            }
            else
            {
                merged.Add(interval);
            }
        }
        return merged;
    }
}
