namespace Dalrenor.Core.Ui;

/// <summary>UI policy applied before asking the native renderer for a grid.</summary>
/// <remarks>
/// These parameters keep the decode cost of a strip proportional to the
/// on-screen lane as a deliberate invariant.
/// </remarks>
public static class ThumbnailStripPolicy
{
    public const int MaxSamplesPerClip = 40;

    // Below this a strip cell is too small to show anything useful: every
    // sample would cost a decode, and the pixels exist for identifying a
    // clip rather than reading its content. One sample covers it instead.
    public const double MinStripWidthPixels = 12.0;
    public const double QuantumSeconds = 0.5;

    /// <summary>
    /// A zero or negative frame rate yields 0 instead of dividing by it.
    /// </summary>
    public static double VisibleStartSeconds(int trimStartFrame, double fps)
        => fps > 0 ? Math.Max(0.0, trimStartFrame / fps) : 0.0;

    /// <summary>Visible source duration at timeline speed, excluding handles.</summary>
    public static double VisibleDurationSeconds(int durationFrames, double speed, double fps)
    {
        if (fps <= 0 || durationFrames <= 0) return 0.0;
        // Zero speed counts as 1 and reverse speed uses its magnitude, so duration is never zero
        // or negative for a valid clip.
        double magnitude = speed == 0 ? 1.0 : Math.Abs(speed);
        return durationFrames * magnitude / fps;
    }

    public static double ThumbnailWidth(double laneHeight, int? sourceWidth, int? sourceHeight)
    {
        // Missing or non-positive source size falls back to 16:9; the width is at least 1 pixel.
        double aspect = sourceWidth is > 0 && sourceHeight is > 0
            ? sourceWidth.Value / (double)sourceHeight.Value
            : 16.0 / 9.0;
        return Math.Max(1.0, laneHeight * aspect);
    }

    public static int SampleCount(
        double onScreenWidthPixels,
        double thumbnailWidthPixels,
        int max = MaxSamplesPerClip)
    {
        if (onScreenWidthPixels < MinStripWidthPixels) return 1;
        if (thumbnailWidthPixels <= 0) return 1;
        // One sample per thumbnail width, rounded up; e.g. 500 pixels over 90-pixel thumbnails
        // gives 6, limited to max.
        return Math.Clamp((int)Math.Ceiling(onScreenWidthPixels / thumbnailWidthPixels),
            1, Math.Max(1, max));
    }

    public static IReadOnlyList<double> SampleSeconds(
        double rangeStartSeconds,
        double rangeDurationSeconds,
        int count)
    {
        double start = Math.Max(0.0, rangeStartSeconds);
        if (count <= 1 || rangeDurationSeconds <= 0)
            return [start];

        // Samples start at each interval's beginning, so the range end itself is never sampled.
        double interval = rangeDurationSeconds / count;
        // Subframe timestamps only add alignment misses at a cache-key
        // boundary. They cannot help below one timeline second.
        bool quantize = interval >= 1.0;

        var result = new List<double>(count);
        for (int i = 0; i < count; i++)
        {
            double seconds = start + i * interval;
            // The first sample keeps its exact start; later ones snap to 0.5 seconds when spacing
            // is at least a second, so neighbouring strips share cache keys.
            if (quantize && i > 0)
                seconds = Math.Round(seconds / QuantumSeconds) * QuantumSeconds;
            result.Add(Math.Max(0, seconds));
        }
        return result;
    }
}
