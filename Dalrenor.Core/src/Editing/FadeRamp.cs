using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// One discretised sample along a fade ramp.
/// </summary>
/// <param name="T">Progress 0.0 (start of the fade band) to 1.0 (its end).</param>
/// <param name="TimelineFrame">Absolute timeline frame this sample sits on.</param>
/// <param name="Multiplier">Opacity multiplier there — identical to
/// <see cref="Clip.FadeMultiplier(int)"/> at that frame.</param>
public readonly record struct FadeRampSample(double T, int TimelineFrame, double Multiplier);

/// <summary>
/// Discretises a clip's fade ramp using the edge's <c>fade_*_interpolation</c> value:
/// <see cref="Models.Interpolation.smooth"/> gets several steps; any other interpolation
/// (linear or <c>bezier</c>) is drawn as a single straight-line step.
/// </summary>
public static class FadeRamp
{
    /// <summary>
    /// Sample count used for a <see cref="Interpolation.smooth"/> ramp — a visually smooth curve.
    /// </summary>
    public const int SmoothSteps = 12;

    /// <summary>
    /// The discretised samples of <paramref name="clip"/>'s fade on that edge, ordered by
    /// <see cref="FadeRampSample.T"/> from the outer end at the clip boundary (T=0, multiplier
    /// toward 0) in to the plateau side (T=1, multiplier 1). Empty when that edge's fade is
    /// absent.
    /// </summary>
    public static IReadOnlyList<FadeRampSample> Samples(Clip clip, FadeEdge edge)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // framesN is the fade length in frames on the chosen edge; zero or negative means no fade,
        // and a zero-length clip has no frames to sample either.
        var framesN = edge == FadeEdge.In ? clip.FadeInFrames : clip.FadeOutFrames;
        if (framesN <= 0 || clip.DurationFrames <= 0) return Array.Empty<FadeRampSample>();

        var interpolation = edge == FadeEdge.In ? clip.FadeInInterpolation : clip.FadeOutInterpolation;
        // bezier falls back to the same single straight-line step as linear.
        var steps = interpolation == Interpolation.smooth ? Math.Min(SmoothSteps, framesN) : 1;
        if (steps < 1) steps = 1;

        // steps + 1 samples include both ends of the band, so even a single straight step yields
        // two points.
        var samples = new FadeRampSample[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            // Example: framesN 30, steps 12, i 5 gives t 0.4167 and f 12.5, rounded away from zero
            // to 13.
            var f = (int)Math.Round(t * framesN, MidpointRounding.AwayFromZero);
            // Fade-out samples count back from the clip end, so T=0 lands on the last boundary
            // frame and T=1 sits framesN frames inside it.
            var localFrame = edge == FadeEdge.In ? f : clip.DurationFrames - f;
            // A fade longer than the clip would otherwise produce frames outside it.
            localFrame = Math.Clamp(localFrame, 0, clip.DurationFrames);
            var timelineFrame = clip.StartFrame + localFrame;
            samples[i] = new FadeRampSample(t, timelineFrame, clip.FadeMultiplier(timelineFrame));
        }
        return samples;
    }
}
