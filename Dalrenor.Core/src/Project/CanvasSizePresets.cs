/*
 * Holds the fixed aspect, quality and frame-rate choices for project canvases. It maps a width and
 * height back to an aspect tag or quality tag, and validates custom sizes and frame rates, with
 * the Try methods reporting the first failing rule through their out parameter.
 */
namespace Dalrenor.Core.Project;

using Dalrenor.Core.Models;

/// <summary>Stable canvas choices used by locked Video Project settings.</summary>
public static class CanvasSizePresets
{
    public const int MinCanvasDimension = 16;
    public const int MaxCanvasDimension = 7680;
    public const int MinProjectFps = 1;
    public const int MaxProjectFps = 120;

    /// <summary>
    /// Tag is the value MatchAspectTag returns. Title is the display text.
    /// </summary>
    public static IReadOnlyList<(string Tag, string Title)> Aspects { get; } =
    [
        ("16:9", "16:9 · Landscape"),
        ("9:16", "9:16 · Vertical"),
        ("1:1", "1:1 · Square"),
        ("4:3", "4:3 · Standard"),
        ("2.4:1", "2.4:1 · Cinema")
    ];

    /// <summary>
    /// ShortSide is compared with the smaller of width and height, so 1920x1080 and 1080x1920 both
    /// map to 1080p.
    /// </summary>
    public static IReadOnlyList<(string Tag, int ShortSide)> Qualities { get; } =
    [
        ("720p", 720),
        ("1080p", 1080),
        ("2K", 1440),
        ("4K", 2160)
    ];

    public static IReadOnlyList<FrameRate> ProjectFrameRates => FrameRate.ProjectPresets;

    public static string? MatchAspectTag(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;
        // Ratios match within a tolerance, so 1366x768 (about 1.7786) still counts as 16:9
        // (1.7778). Checks run in order and the first match wins.
        var r = (double)width / height;
        if (Math.Abs(r - 16.0 / 9.0) < 0.02) return "16:9";
        if (Math.Abs(r - 9.0 / 16.0) < 0.02) return "9:16";
        if (Math.Abs(r - 1.0) < 0.02) return "1:1";
        if (Math.Abs(r - 4.0 / 3.0) < 0.02) return "4:3";
        if (Math.Abs(r - 2.4) < 0.05) return "2.4:1";
        return null;
    }

    public static string? MatchQualityTag(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;
        var shortSide = Math.Min(width, height);
        foreach (var (tag, px) in Qualities)
        {
            // This needs an exact pixel match, so a short side of 1079 yields null.
            if (shortSide == px)
                return tag;
        }

        return null;
    }

    public static string MatchProjectFpsTag(FrameRate fps)
    {
        foreach (var preset in ProjectFrameRates)
        {
            if (preset == fps)
                return preset.Label;
        }

        // Any rate equal to no preset falls back to this tag.
        return "custom";
    }

    public static bool TryValidateCustomCanvas(int width, int height, out string? error)
    {
        if (width < MinCanvasDimension || width > MaxCanvasDimension ||
            height < MinCanvasDimension || height > MaxCanvasDimension)
        {
            error = $"Width and height must be between {MinCanvasDimension} and {MaxCanvasDimension} px.";
            return false;
        }

        // The low-bit test rejects odd sizes such as 1921. The range check runs first, so its
        // message wins when both fail.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            error = "Width and height must be even numbers.";
            return false;
        }

        error = null;
        return true;
    }

    public static bool TryValidateProjectFps(int fps, out string? error)
    {
        if (fps < MinProjectFps || fps > MaxProjectFps)
        {
            error = $"Frame rate must be between {MinProjectFps} and {MaxProjectFps} fps.";
            return false;
        }

        error = null;
        return true;
    }
}
