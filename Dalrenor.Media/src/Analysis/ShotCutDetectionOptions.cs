/*
 * Holds init-only settings for shot-cut detection, checks them in Validate, and turns them into a
 * culture-independent string in ToCanonicalOptionsKey. Validate throws ArgumentOutOfRangeException
 * at the first bad value and never clamps anything. The key is built only from formatted, rounded
 * values, so option sets that differ below the format precision produce the same key.
 */
using System.Globalization;

namespace Dalrenor.Media.Analysis;

/// <summary>Controls durable shot-cut detection and the time window to inspect.</summary>
public sealed record ShotCutDetectionOptions
{
    /// <summary>0 is very sensitive; 1 is conservative. Used only when <see cref="Threshold" /> is unspecified.</summary>
    public double Sensitivity { get; init; } = 0.50d;

    /// <summary>Optional explicit score threshold within [0.05, 0.95].</summary>
    public double? Threshold { get; init; }

    /// <summary>
    /// Enters the key as fades=1 or fades=0, so turning it on or off yields a separate cache entry.
    /// </summary>
    public bool IncludeFades { get; init; } = true;

    /// <summary>Removes weak edges before grouping. Applied after sensitivity/explicit-threshold scaling.</summary>
    public double MinScore { get; init; }

    /// <summary>Keeps the strongest N results after grouping; null means all qualifying results.</summary>
    public int? MaxResults { get; init; }

    /// <summary>Maximum analysis sample rate. The detector may sample less when source FPS is lower.</summary>
    public double SampleFps { get; init; } = 12d;

    /// <summary>Longest analysed frame dimension before scaling each frame down by integer stride.</summary>
    public int AnalysisMaxDimension { get; init; } = 160;

    /// <summary>
    /// Zero is accepted. In the key it is rounded to three decimals, so 0.3504 appears as
    /// minShot=0.35.
    /// </summary>
    public double MinShotDurationSeconds { get; init; } = 0.35d;

    /// <summary>First timeline second to inspect.</summary>
    public double StartSeconds { get; init; }

    /// <summary>Optional inspected duration; null continues through the readable end.</summary>
    public double? DurationSeconds { get; init; }

    /// <summary>Bypasses cache reads while still writing a fresh durable result.</summary>
    public bool ForceRecompute { get; init; }

    public void Validate()
    {
        // The IsFinite check is needed because NaN fails both comparisons in the range pattern and
        // would otherwise pass.
        if (!double.IsFinite(Sensitivity) || Sensitivity is < 0d or > 1d) throw new ArgumentOutOfRangeException(nameof(Sensitivity), "Sensitivity must be within [0, 1].");
        // A null Threshold skips this check entirely, which leaves Sensitivity in charge.
        if (Threshold is { } threshold && (!double.IsFinite(threshold) || threshold is < 0.05d or > 0.95d)) throw new ArgumentOutOfRangeException(nameof(Threshold), "Threshold must be within [0.05, 0.95].");
        if (!double.IsFinite(MinScore) || MinScore is < 0d or > 1d) throw new ArgumentOutOfRangeException(nameof(MinScore), "MinScore must be within [0, 1].");
        // The pattern is false for null, so "all results" passes, while 0 and negative counts
        // throw.
        if (MaxResults is <= 0) throw new ArgumentOutOfRangeException(nameof(MaxResults), "MaxResults must be positive when specified.");
        if (!double.IsFinite(SampleFps) || SampleFps is < 1d or > 120d) throw new ArgumentOutOfRangeException(nameof(SampleFps), "SampleFps must be within [1, 120].");
        // This is an int, so no finiteness check is needed.
        if (AnalysisMaxDimension is < 16 or > 1920) throw new ArgumentOutOfRangeException(nameof(AnalysisMaxDimension), "AnalysisMaxDimension must be within [16, 1920].");
        if (!double.IsFinite(MinShotDurationSeconds) || MinShotDurationSeconds < 0d) throw new ArgumentOutOfRangeException(nameof(MinShotDurationSeconds), "MinShotDurationSeconds cannot be negative.");
        if (!double.IsFinite(StartSeconds) || StartSeconds < 0d) throw new ArgumentOutOfRangeException(nameof(StartSeconds), "StartSeconds cannot be negative.");
        // Unlike StartSeconds, zero is rejected here.
        if (DurationSeconds is { } duration && (!double.IsFinite(duration) || duration <= 0d)) throw new ArgumentOutOfRangeException(nameof(DurationSeconds), "DurationSeconds must be positive when specified.");
    }

    /// <summary>Deterministic key for result caching; excludes ForceRecompute because it is a read policy, not an analysis input.</summary>
    public string ToCanonicalOptionsKey()
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The invariant provider makes interpolated doubles use '.' in any culture, and the
        // nullable parts pass it explicitly. With default options the key is
        // sens=0.5|thr=auto|fades=1|minScore=0|maxRes=all|fps=12|dim=160|minShot=0.35|start=0|dur=end.
        return string.Create(inv, $"sens={Sensitivity:0.####}|thr={Threshold?.ToString("0.####", inv) ?? "auto"}|fades={(IncludeFades ? 1 : 0)}|minScore={MinScore:0.####}|maxRes={MaxResults?.ToString(inv) ?? "all"}|fps={SampleFps:0.###}|dim={AnalysisMaxDimension}|minShot={MinShotDurationSeconds:0.###}|start={StartSeconds:0.####}|dur={DurationSeconds?.ToString("0.####", inv) ?? "end"}");
    }
}
