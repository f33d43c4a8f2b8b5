/*
 * Turns Lottie source time into frame indices and plans pixel sizes for rendering, using only
 * static methods with no shared state. SourceSecondsToFrame maps one time to a fractional frame,
 * while SampleFrameSchedule spreads a bounded number of whole frames across a time slice.
 * RenderSizeForPlacement sizes a render from the clip's on-screen fit, reported by
 * ClipPlacement.FitInBox, and FitWithin shrinks a natural size uniformly under a limit.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Lottie;

/// <summary>Pure timing helpers for source→frame mapping and render-size planning.</summary>
public static class LottieTiming
{
    /// <summary>Upper bound for either side of a rendered frame.</summary>
    public const int MaxRenderDimension = 4096;

    /// <summary>Maps source seconds to a frame, clamped to the last displayable frame index.</summary>
    public static double SourceSecondsToFrame(double sourceSeconds, double lottieFps, double inPoint, double outPoint)
    {
        if (!double.IsFinite(lottieFps) || lottieFps <= 0) return 0;
        var animationLength = outPoint - inPoint;
        // A span of one frame or less has only frame zero to show.
        if (!double.IsFinite(animationLength) || animationLength <= 1) return 0;
        if (!double.IsFinite(sourceSeconds) || sourceSeconds <= 0) return 0;
        // The last index is the rounded span minus one: in 0 and out 60 give 59, so 3 s at 30 fps
        // (frame 90) is clamped to 59.
        var maxFrame = Math.Max(0, Math.Round(animationLength) - 1);
        if (maxFrame <= 0) return 0;
        var frame = sourceSeconds * lottieFps;
        return frame >= maxFrame ? maxFrame : frame;
    }

    /// <summary>Evenly spaced, de-duplicated frames at the animation's own fps.
    /// <paramref name="startSeconds"/>/<paramref name="endSeconds"/> bound the sampled
    /// slice in display seconds.</summary>
    public static IReadOnlyList<(int Frame, double Seconds)> SampleFrameSchedule(double lottieFps, double inPoint, double outPoint, int maxFrames, double? startSeconds = null, double? endSeconds = null)
    {
        var frameRate = double.IsFinite(lottieFps) && lottieFps > 0 ? lottieFps : 30d;
        // The in/out span is the frame count and fixes the slice bounds: in 0 and out 90 at 30 fps
        // give 90 frames and 3 display seconds.
        var totalFrames = Math.Max(1, (int)Math.Round(Math.Max(1, outPoint - inPoint)));
        var displaySeconds = totalFrames / frameRate;
        var start = Math.Clamp(startSeconds ?? 0, 0, displaySeconds);
        var end = Math.Clamp(endSeconds ?? displaySeconds, start, displaySeconds);
        var first = Math.Clamp((int)Math.Floor(start * frameRate), 0, totalFrames - 1);
        // The end is exclusive: an end of 1.0 s at 30 fps gives frame 30 - 1 = 29, while no end
        // takes the final frame.
        var last = endSeconds.HasValue
            ? Math.Clamp((int)Math.Ceiling(end * frameRate) - 1, first, totalFrames - 1)
            : totalFrames - 1;
        var span = Math.Max(1, last - first + 1);
        var count = Math.Clamp(maxFrames, 1, span);
        var schedule = new List<(int Frame, double Seconds)>(count);
        var seen = new HashSet<int>();
        for (var index = 0; index < count; index++)
        {
            // Samples are spread evenly from first to last inclusive: first 0, last 89 and count 4
            // give 0, 30, 59 and 89.
            var fraction = count == 1 ? 0 : index / (double)(count - 1);
            var frame = first + (int)Math.Round((last - first) * fraction, MidpointRounding.AwayFromZero);
            frame = Math.Clamp(frame, 0, totalFrames - 1);
            if (!seen.Add(frame)) continue;
            schedule.Add((frame, frame / frameRate));
        }
        if (schedule.Count == 0) schedule.Add((0, 0));
        return schedule;
    }

    public static (int Width, int Height) RenderSizeForPlacement(int naturalWidth, int naturalHeight, Transform transform, int outputWidth, int outputHeight, int maxDimension = MaxRenderDimension)
    {
        int naturalW = Math.Max(1, naturalWidth), naturalH = Math.Max(1, naturalHeight);
        var outputW = Math.Max(1, outputWidth);
        var outputH = Math.Max(1, outputHeight);
        var budget = Math.Max(1, maxDimension);
        var fit = ClipPlacement.FitInBox(transform, naturalW, naturalH, outputW, outputH);
        // Abs keeps a mirrored, negative fit size positive, and the fit fraction scales the output
        // size: 0.5 of 3840x2160 is 1920x1080.
        double w = Math.Max(1, Math.Abs(fit.Width) * outputW);
        double h = Math.Max(1, Math.Abs(fit.Height) * outputH);
        var longSide = Math.Max(w, h);
        // Both sides shrink by the same factor: 7680x4320 against 4096 scales by 0.533 to
        // 4096x2304, keeping the aspect ratio.
        if (longSide > budget)
        {
            var fitScale = budget / longSide;
            w *= fitScale;
            h *= fitScale;
        }

        var pixelW = Math.Clamp((int)Math.Round(w, MidpointRounding.AwayFromZero), 1, budget);
        var pixelH = Math.Clamp((int)Math.Round(h, MidpointRounding.AwayFromZero), 1, budget);
        return (pixelW, pixelH);
    }

    /// <summary>Uniform fit of the intrinsic size within the budget.</summary>
    public static (int Width, int Height) FitWithin(int naturalWidth, int naturalHeight, int maxDimension)
    {
        int w = Math.Max(1, naturalWidth), h = Math.Max(1, naturalHeight);
        int limit = Math.Max(1, maxDimension);
        int longSide = Math.Max(w, h);
        if (longSide <= limit) return (w, h);
        // For example, 8000x2000 with a limit of 4096 scales by 0.512 to 4096x1024.
        var scale = limit / (double)longSide;
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }
}
