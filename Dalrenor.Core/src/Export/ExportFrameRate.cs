using System.Globalization;

namespace Dalrenor.Core.Export;

/// <summary>
/// One set of definitions for the export frame rate, so the preview panel
/// and the render writer cannot drift apart.
/// </summary>
public static class ExportFrameRate
{
    /// <summary>
    /// The lowest export frame rate that is accepted; TryValidate includes it, so 1 fps passes.
    /// </summary>
    public const double MinFps = 1;

    /// <summary>The highest export frame rate that is accepted.</summary>
    public const double MaxFps = 120;

    /// <summary>The orientation label for a timeline's own rate.</summary>
    public static string MatchTimelineLabel(double timelineFps) =>
        "Match Timeline (" + FormatLabel(Math.Max(1, timelineFps)) + ")";

    /// <summary>
    /// Accepts only finite rates from MinFps to MaxFps inclusive; NaN and infinities fail before
    /// the range test, which NaN would otherwise slip past.
    /// </summary>
    public static bool TryValidate(double fps, out string? error)
    {
        if (!double.IsFinite(fps) || fps is < MinFps or > MaxFps)
        {
            // MaxFps is printed with "0" so it reads 120 rather than a decimal form; MinFps uses
            // the default double format.
            error = $"Frame rate must be between {MinFps} and {MaxFps:0} fps.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>Whether a chosen rate is the timeline's own.</summary>
    public static bool MatchesTimeline(double? targetFps, double timelineFps) =>
        targetFps is null || Math.Abs(targetFps.Value - timelineFps) < 0.0005;

    /// <summary>
    /// Resolves the custom field against the timeline. Only a value that
    /// differs is an override; one that matches writes nothing.
    /// </summary>
    public static double? ResolveOverride(double? customFps, double timelineFps)
    {
        // No custom value means the timeline's rate is used, so there is nothing to validate.
        if (customFps is null)
        {
            return null;
        }

        // An out-of-range custom rate throws here rather than being silently replaced by the
        // timeline's rate.
        if (!TryValidate(customFps.Value, out var error))
        {
            throw new InvalidOperationException(error);
        }

        // A custom value within 0.0005 of the timeline rate counts as matching and yields null, so
        // an override is stored only when it really differs.
        return MatchesTimeline(customFps.Value, timelineFps) ? null : customFps.Value;
    }

    /// <summary>
    /// The ffmpeg expression for a rate.
    /// <para>
    /// The NTSC film and television rates that a decimal cannot state
    /// exactly (23.976, 29.97, 59.94) are written as their true fraction,
    /// so ffmpeg is given one exact rate.
    /// </para>
    /// </summary>
    public static string ToFfmpegExpression(double fps)
    {
        if (!TryValidate(fps, out var error))
        {
            throw new ArgumentOutOfRangeException(nameof(fps), error);
        }

        // Presets are matched within 0.005, wide enough that a typed 29.97 (29.97003 exactly) maps
        // to "30000/1001". The 0.005 tolerance cannot make 23.976 and 24 collide, since they are
        // 0.024 apart.
        foreach (var preset in Presets)
        {
            if (Math.Abs(fps - preset.Fps) < 0.005)
            {
                return preset.FfmpegExpression;
            }
        }

        // A non-preset rate within 0.0005 of a whole number is written as an integer, e.g. 33.0002
        // becomes "33".
        var whole = Math.Round(fps);
        if (Math.Abs(fps - whole) < 0.0005)
        {
            return ((int)whole).ToString(CultureInfo.InvariantCulture);
        }

        // Other rates keep up to three decimals with an invariant point, so a comma locale cannot
        // break the ffmpeg argument.
        return fps.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>The combo's own label for a rate.</summary>
    public static string FormatLabel(double fps)
    {
        // Uses the same 0.005 preset match as ToFfmpegExpression, so a rate's label and its ffmpeg
        // expression always come from the same preset.
        foreach (var preset in Presets)
        {
            if (Math.Abs(fps - preset.Fps) < 0.005)
            {
                return preset.Label;
            }
        }

        var whole = Math.Round(fps);
        return Math.Abs(fps - whole) < 0.0005
            ? $"{(int)whole} fps"
            : fps.ToString("0.###", CultureInfo.InvariantCulture) + " fps";
    }

    /// <summary>
    /// Both lookups scan this list in order and stop at the first match within 0.005.
    /// </summary>
    public static IReadOnlyList<Preset> Presets { get; } =
    [
        new(10, "10 fps", "10"),
        new(12, "12 fps", "12"),
        new(15, "15 fps", "15"),
        new(24000.0 / 1001, "23.976 fps", "24000/1001"),
        new(24, "24 fps", "24"),
        new(25, "25 fps", "25"),
        new(30000.0 / 1001, "29.97 fps", "30000/1001"),
        new(30, "30 fps", "30"),
        new(48, "48 fps", "48"),
        new(50, "50 fps", "50"),
        new(60000.0 / 1001, "59.94 fps", "60000/1001"),
        new(60, "60 fps", "60"),
        new(120, "120 fps", "120"),
    ];

    /// <param name="Fps">The rate itself.</param>
    /// <param name="Label">What the combo shows.</param>
    /// <param name="FfmpegExpression">
    /// How ffmpeg is told. The NTSC rates are a ratio, because 23.976 and
    /// 29.97 cannot be written exactly as a decimal.
    /// </param>
    public readonly record struct Preset(double Fps, string Label, string FfmpegExpression);
}
