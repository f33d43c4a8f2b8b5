using System;
using System.Collections.Generic;

namespace Dalrenor.Core.Ui;

/// <summary>
/// The preview-frame offsets tried for a video's Media-list poster: the midpoint first,
/// then the three-quarter and quarter marks. Clamped to just before the end of the clip.
/// </summary>
public static class MediaPosterTimes
{
    /// <summary>
    /// A zero, negative or NaN duration yields offset 0.
    /// </summary>
    public static double Primary(double duration) => duration > 0 ? duration / 2 : 0;

    /// <summary>The fallback offsets after <paramref name="used"/>, deduplicated against it (a duration
    /// too short to spread the three points apart simply yields fewer attempts).</summary>
    public static IEnumerable<double> Fallbacks(double duration, double used)
    {
        // The clamp ceiling sits 0.04 before the end so a seek never lands exactly on the final
        // timestamp; a clip shorter than that clamps everything to 0.
        double last = Math.Max(0, duration - 0.04);
        foreach (double t in new[] { duration * 0.75, duration * 0.25 })
        {
            double clamped = Math.Clamp(t, 0, last);
            // Offsets within 0.05 of the frame already tried are skipped, e.g. duration 0.06 gives
            // 0.02 for every point, so no fallbacks come out.
            if (Math.Abs(clamped - used) > 0.05) yield return clamped;
        }
    }
}
