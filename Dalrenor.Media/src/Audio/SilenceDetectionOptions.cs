/*
 * Holds the silence detection settings, with defaults drawn from constants here and from
 * SilenceDetector's threshold. Validate throws on non-finite values or negative durations, and the
 * detector's entry points call it before any analysis.
 */
using System;

namespace Dalrenor.Media.Audio;

public sealed record SilenceDetectionOptions
{
    public const double DefaultMinimumPauseSeconds = 0.5;
    public const double DefaultSpeechPaddingSeconds = 0.15;

    public double ThresholdDb { get; init; } = SilenceDetector.DefaultThresholdDb;
    public double MinimumPauseSeconds { get; init; } = DefaultMinimumPauseSeconds;
    public double SpeechPaddingSeconds { get; init; } = DefaultSpeechPaddingSeconds;

    public void Validate()
    {
        if (!double.IsFinite(ThresholdDb))
            throw new ArgumentOutOfRangeException(nameof(ThresholdDb), "Threshold must be finite.");
        // Zero is allowed: a zero minimum pause lets every non-empty silent run pass the length
        // filter.
        if (!double.IsFinite(MinimumPauseSeconds) || MinimumPauseSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(MinimumPauseSeconds),
                "Minimum pause must be finite and non-negative.");
        if (!double.IsFinite(SpeechPaddingSeconds) || SpeechPaddingSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(SpeechPaddingSeconds),
                "Speech padding must be finite and non-negative.");
    }
}
