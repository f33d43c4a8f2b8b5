/*
 * Holds the tunable settings for loudness-jump detection, each with a default, plus a record that
 * bundles one track's samples. Validate checks every setting against a fixed range and throws on
 * the first one that fails, so run it before the settings are used or turned into a key.
 * ToCanonicalOptionsKey turns the same settings into one culture-independent text, so equal
 * settings give equal keys.
 */
namespace Dalrenor.Media.Audio;

public sealed record AudioMomentDetectionOptions
{
    public double BaselineWindowSeconds { get; init; } = 20;
    public double MinJumpLu { get; init; } = 2.5;
    public double MinScore { get; init; } = 0.25;
    public double MinDurationSeconds { get; init; } = 0.4;
    public double MergeGapSeconds { get; init; } = 1.0;
    public double NoiseFloorLufs { get; init; } = -48;
    public int? MaxResults { get; init; }
    public bool PerTrack { get; init; } = true;
    public int? TrackIndex { get; init; }
    public int SampleRate { get; init; } = 48000;
    public double StartSeconds { get; init; }
    public double? DurationSeconds { get; init; }
    public bool ForceRecompute { get; init; }

    /// <summary>
    /// Checks run in declaration order and stop at the first failure, so one call reports at most
    /// one bad setting. A null MaxResults, TrackIndex or DurationSeconds always passes.
    /// </summary>
    public void Validate()
    {
        // double.IsFinite comes first because NaN fails every relational pattern, so without it a
        // NaN would slip past this range check and the ones below.
        if (!double.IsFinite(BaselineWindowSeconds) || BaselineWindowSeconds is < 2 or > 600)
        {
            throw new ArgumentOutOfRangeException(nameof(BaselineWindowSeconds),
                "BaselineWindowSeconds must be within [2, 600].");
        }

        if (!double.IsFinite(MinJumpLu) || MinJumpLu is < 0.5 or > 40)
        {
            throw new ArgumentOutOfRangeException(nameof(MinJumpLu),
                "MinJumpLu must be within [0.5, 40].");
        }

        if (!double.IsFinite(MinScore) || MinScore is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(MinScore),
                "MinScore must be within [0, 1].");
        }

        if (!double.IsFinite(MinDurationSeconds) || MinDurationSeconds is < 0.1 or > 120)
        {
            throw new ArgumentOutOfRangeException(nameof(MinDurationSeconds),
                "MinDurationSeconds must be within [0.1, 120].");
        }

        if (!double.IsFinite(MergeGapSeconds) || MergeGapSeconds is < 0 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(MergeGapSeconds),
                "MergeGapSeconds must be within [0, 60].");
        }

        if (!double.IsFinite(NoiseFloorLufs) || NoiseFloorLufs is < -70 or > -5)
        {
            throw new ArgumentOutOfRangeException(nameof(NoiseFloorLufs),
                "NoiseFloorLufs must be within [-70, -5].");
        }

        if (MaxResults.HasValue && MaxResults.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxResults),
                "MaxResults must be positive when specified.");
        }

        if (TrackIndex.HasValue && TrackIndex.Value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TrackIndex),
                "TrackIndex cannot be negative.");
        }

        if (SampleRate is < 8_000 or > 192_000)
        {
            throw new ArgumentOutOfRangeException(nameof(SampleRate),
                "SampleRate must be within [8000, 192000].");
        }

        if (!double.IsFinite(StartSeconds) || StartSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(StartSeconds),
                "StartSeconds cannot be negative.");
        }

        if (DurationSeconds.HasValue &&
            (!double.IsFinite(DurationSeconds.Value) || DurationSeconds.Value <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds),
                "DurationSeconds must be positive when specified.");
        }
    }

    /// <summary>
    /// Each format rounds its number, so values that agree to that precision share a key: a
    /// MinJumpLu of 2.12345 becomes jump=2.123. With all defaults the key is
    /// win=20|jump=2.5|minScore=0.25|minDur=0.4|merge=1|floor=-48|maxRes=all|perTrack=1|track=all|sr=48000|start=0|dur=end.
    /// ForceRecompute is left out, so toggling it leaves the key unchanged.
    /// </summary>
    public string ToCanonicalOptionsKey()
    {
        // The invariant culture fixes the decimal point whatever the thread's culture is, so the
        // same settings produce the same key everywhere.
        var invariant = global::System.Globalization.CultureInfo.InvariantCulture;
        return string.Create(
            invariant,
            $"win={BaselineWindowSeconds:0.###}" +
            $"|jump={MinJumpLu:0.###}" +
            $"|minScore={MinScore:0.####}" +
            $"|minDur={MinDurationSeconds:0.###}" +
            $"|merge={MergeGapSeconds:0.###}" +
            $"|floor={NoiseFloorLufs:0.##}" +
            $"|maxRes={MaxResults?.ToString(invariant) ?? "all"}" +
            $"|perTrack={(PerTrack ? 1 : 0)}" +
            $"|track={TrackIndex?.ToString(invariant) ?? "all"}" +
            $"|sr={SampleRate}" +
            $"|start={StartSeconds:0.####}" +
            $"|dur={(DurationSeconds.HasValue ? DurationSeconds.Value.ToString("0.####", invariant) : "end")}");
    }
}

/// <summary>
/// Samples keeps the array reference passed in. Record equality compares that array by reference,
/// not by its contents.
/// </summary>
public sealed record AudioTrackInput(
    int TrackIndex,
    float[] Samples,
    int SampleRate,
    int ChannelCount,
    string? Label = null);
