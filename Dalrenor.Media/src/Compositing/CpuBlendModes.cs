/*
 * Maps a blend-mode name to a per-channel colour formula. Normalize and Parse accept the same
 * sixteen case-sensitive names after trimming, and anything else, including null, becomes normal.
 * Apply takes the background colour under a pixel and the source colour being laid on top, and
 * returns the blended colour. The separable modes work channel by channel, while Hue, Saturation,
 * Color and Luminosity work through the Lum, Sat, SetLum, SetSat and ClipColor helpers.
 */
namespace Dalrenor.Media.Compositing;

internal static class CpuBlendModes
{
    public const string Normal = "normal";

    /// <summary>
    /// Normal is the first member, so default(Kind) is Normal.
    /// </summary>
    public enum Kind
    {
        Normal,
        Darken,
        Multiply,
        ColorBurn,
        Lighten,
        Screen,
        ColorDodge,
        Overlay,
        SoftLight,
        HardLight,
        Difference,
        Exclusion,
        Hue,
        Saturation,
        Color,
        Luminosity,
        Add,
    }

    public static bool IsNormal(string? mode) => Normalize(mode) == Normal;

    /// <summary>
    /// Returns the trimmed name when it is one of the known modes, otherwise "normal", so " Screen"
    /// or "SCREEN" both normalise to "normal" because matching is case-sensitive.
    /// </summary>
    public static string Normalize(string? mode)
    {
        return mode?.Trim() switch
        {
            "darken" or "screen" or "multiply" or "colorBurn" or "softLight" or "hardLight" or "exclusion" or "lighten" or "overlay" or "colorDodge" or "difference" or "saturation" or "luminosity" or "hue" or "add" or "color" =>
                mode!.Trim(),
            _ => Normal,
        };
    }

    public static Kind Parse(string? mode)
    {
        return mode?.Trim() switch
        {
            "darken" => Kind.Darken,
            "multiply" => Kind.Multiply,
            "colorBurn" => Kind.ColorBurn,
            "lighten" => Kind.Lighten,
            "screen" => Kind.Screen,
            "colorDodge" => Kind.ColorDodge,
            "overlay" => Kind.Overlay,
            "softLight" => Kind.SoftLight,
            "hardLight" => Kind.HardLight,
            "difference" => Kind.Difference,
            "exclusion" => Kind.Exclusion,
            "hue" => Kind.Hue,
            "saturation" => Kind.Saturation,
            "color" => Kind.Color,
            "luminosity" => Kind.Luminosity,
            "add" => Kind.Add,
            _ => Kind.Normal,
        };
    }

    /// <summary>
    /// Re-parses the name on every call; a caller that already holds a Kind can use the other
    /// overload and skip the string match.
    /// </summary>
    public static (double R, double G, double B) Apply(
        string? mode,
        double backgroundR,
        double backgroundG,
        double backgroundB,
        double sourceR,
        double sourceG,
        double sourceB)
    {
        return Apply(Parse(mode), backgroundR, backgroundG, backgroundB, sourceR, sourceG, sourceB);
    }

    public static (double R, double G, double B) Apply(
        Kind mode,
        double backgroundR,
        double backgroundG,
        double backgroundB,
        double sourceR,
        double sourceG,
        double sourceB)
    {
        // Any Kind value outside the enum falls back to the source colour, the same result as
        // Normal.
        return mode switch
        {
            Kind.Normal => (sourceR, sourceG, sourceB),
            Kind.Darken => (Math.Min(backgroundR, sourceR), Math.Min(backgroundG, sourceG), Math.Min(backgroundB, sourceB)),
            Kind.Multiply => (backgroundR * sourceR, backgroundG * sourceG, backgroundB * sourceB),
            Kind.ColorBurn => (ColorBurn(backgroundR, sourceR), ColorBurn(backgroundG, sourceG), ColorBurn(backgroundB, sourceB)),
            Kind.Lighten => (Math.Max(backgroundR, sourceR), Math.Max(backgroundG, sourceG), Math.Max(backgroundB, sourceB)),
            Kind.Screen => (Screen(backgroundR, sourceR), Screen(backgroundG, sourceG), Screen(backgroundB, sourceB)),
            Kind.ColorDodge => (ColorDodge(backgroundR, sourceR), ColorDodge(backgroundG, sourceG), ColorDodge(backgroundB, sourceB)),
            Kind.Overlay => (Overlay(backgroundR, sourceR), Overlay(backgroundG, sourceG), Overlay(backgroundB, sourceB)),
            Kind.SoftLight => (SoftLight(backgroundR, sourceR), SoftLight(backgroundG, sourceG), SoftLight(backgroundB, sourceB)),
            Kind.HardLight => (Overlay(sourceR, backgroundR), Overlay(sourceG, backgroundG), Overlay(sourceB, backgroundB)),
            Kind.Difference => (Math.Abs(backgroundR - sourceR), Math.Abs(backgroundG - sourceG), Math.Abs(backgroundB - sourceB)),
            Kind.Exclusion => (Exclusion(backgroundR, sourceR), Exclusion(backgroundG, sourceG), Exclusion(backgroundB, sourceB)),
            Kind.Hue => SetLum(SetSat((sourceR, sourceG, sourceB), Sat(backgroundR, backgroundG, backgroundB)), Lum(backgroundR, backgroundG, backgroundB)),
            Kind.Saturation => SetLum(SetSat((backgroundR, backgroundG, backgroundB), Sat(sourceR, sourceG, sourceB)), Lum(backgroundR, backgroundG, backgroundB)),
            Kind.Color => SetLum((sourceR, sourceG, sourceB), Lum(backgroundR, backgroundG, backgroundB)),
            Kind.Luminosity => SetLum((backgroundR, backgroundG, backgroundB), Lum(sourceR, sourceG, sourceB)),
            Kind.Add => (Math.Min(1, backgroundR + sourceR), Math.Min(1, backgroundG + sourceG), Math.Min(1, backgroundB + sourceB)),
            _ => (sourceR, sourceG, sourceB),
        };
    }

    /// <summary>
    /// Inverted multiply: for example, 0.5 and 0.5 give 1 - 0.25 = 0.75, never darker than either
    /// input.
    /// </summary>
    private static double Screen(double background, double source) => 1 - (1 - background) * (1 - source);

    private static double ColorDodge(double background, double source)
    {
        // The source >= 1 branch avoids dividing by zero; otherwise, for example, background 0.3
        // and source 0.5 give 0.3 / 0.5 = 0.6, capped at 1.
        return source >= 1 ? 1 : Math.Min(1, background / (1 - source));
    }

    private static double ColorBurn(double background, double source)
    {
        // The source <= 0 branch avoids dividing by zero; for example, background 0.8 and source
        // 0.5 give 1 - 0.2 / 0.5 = 0.6.
        return source <= 0 ? 0 : 1 - Math.Min(1, (1 - background) / source);
    }

    /// <summary>
    /// The background picks the branch, so HardLight reuses this with the arguments swapped:
    /// Overlay(0.25, 0.6) = 0.3, while Overlay(0.75, 0.6) = 1 - 2 * 0.25 * 0.4 = 0.8.
    /// </summary>
    private static double Overlay(double background, double source)
    {
        return background <= 0.5
            ? 2 * background * source
            : 1 - 2 * (1 - background) * (1 - source);
    }

    private static double Exclusion(double background, double source) => background + source - 2 * background * source;

    private static double SoftLight(double background, double source)
    {
        // A dark source darkens: background 0.5 with source 0.25 gives 0.5 - 0.5 * 0.5 * 0.5 =
        // 0.375.
        if (source <= 0.5)
            return background - (1 - 2 * source) * background * (1 - background);

        // For a light source, d is a cubic for backgrounds up to 0.25 and the square root above
        // that, and the result moves from the background toward d.
        var d = background <= 0.25
            ? ((16 * background - 12) * background + 4) * background
            : Math.Sqrt(background);
        return background + (2 * source - 1) * (d - background);
    }

    /// <summary>
    /// The weights sum to 1, so a grey with all three channels equal has that same value as its
    /// luminance.
    /// </summary>
    private static double Lum(double r, double g, double b) => 0.30 * r + 0.59 * g + 0.11 * b;

    private static double Sat(double r, double g, double b)
        => Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));

    /// <summary>
    /// Shifts every channel by the same amount so the luminance hits the target, then ClipColor
    /// brings any channel that left 0..1 back in range.
    /// </summary>
    private static (double R, double G, double B) SetLum((double R, double G, double B) color, double lum)
    {
        var d = lum - Lum(color.R, color.G, color.B);
        return ClipColor((color.R + d, color.G + d, color.B + d));
    }

    /// <summary>
    /// Pulls the channels toward the luminance while keeping it unchanged: (1.2, 0.5, 0.3) has lum
    /// 0.688, so it is scaled by 0.312 / 0.512, and R lands at exactly 1.
    /// </summary>
    private static (double R, double G, double B) ClipColor((double R, double G, double B) color)
    {
        var lum = Lum(color.R, color.G, color.B);
        var min = Math.Min(color.R, Math.Min(color.G, color.B));
        var max = Math.Max(color.R, Math.Max(color.G, color.B));
        if (min < 0)
        {
            color = (
                lum + (color.R - lum) * lum / (lum - min),
                lum + (color.G - lum) * lum / (lum - min),
                lum + (color.B - lum) * lum / (lum - min));
        }

        if (max > 1)
        {
            color = (
                lum + (color.R - lum) * (1 - lum) / (max - lum),
                lum + (color.G - lum) * (1 - lum) / (max - lum),
                lum + (color.B - lum) * (1 - lum) / (max - lum));
        }

        return color;
    }

    /// <summary>
    /// Keeps the channels in their existing order, setting the largest to the target saturation and
    /// the smallest to 0 and scaling the middle one in proportion: (0.2, 0.6, 0.4) with saturation
    /// 0.5 becomes (0, 0.5, 0.25).
    /// </summary>
    private static (double R, double G, double B) SetSat((double R, double G, double B) color, double saturation)
    {
        var channels = new[] { color.R, color.G, color.B };
        var minIndex = 0;
        var maxIndex = 0;
        for (var index = 1; index < channels.Length; index++)
        {
            if (channels[index] < channels[minIndex]) minIndex = index;
            if (channels[index] > channels[maxIndex]) maxIndex = index;
        }

        // Indices only move on strict comparisons, so equal indices mean all three channels are
        // equal: a grey has no hue, and the result is black before SetLum restores luminance.
        if (minIndex == maxIndex) return (0, 0, 0);
        // The indices 0, 1 and 2 sum to 3, so subtracting the min and max indices leaves the
        // middle one.
        var middleIndex = 3 - minIndex - maxIndex;
        var min = channels[minIndex];
        var max = channels[maxIndex];
        if (max > min)
        {
            channels[middleIndex] = (channels[middleIndex] - min) * saturation / (max - min);
            channels[maxIndex] = saturation;
        }
        else
        {
            channels[middleIndex] = 0;
            channels[maxIndex] = 0;
        }

        channels[minIndex] = 0;
        return (channels[0], channels[1], channels[2]);
    }
}
