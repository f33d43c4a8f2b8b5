// The Color Wheels grade (lift / gamma / gain) shared by both preview engines.

namespace Dalrenor.Core.Editing;

/// <summary>
/// Turns the nine lift, gamma and gain wheel values into per-channel coefficients and applies them
/// to one pixel at a time. FromParams converts each wheel's x/y position into a zero-mean RGB tint
/// through ChromaOffset and HueRgb. It then combines that tint with the wheel's master value. Apply
/// runs ApplyChannel on each channel with the resulting Coefficients, which it only reads, so one
/// set can serve every pixel of a frame. IsNeutral detects the settings under which in-range pixels
/// come out unchanged.
/// </summary>
public static class ColorWheelsMath
{
    /// <summary>
    /// These scale how far a full-radius wheel offset moves a channel: lift adds 0.2 times the
    /// offset, while gain and gamma scale by 1 plus 0.35 times it.
    /// </summary>
    private const double ChromaLift = 0.2;
    private const double ChromaGain = 0.35;
    private const double ChromaGamma = 0.35;

    /// <summary>
    /// The offsets must be exactly zero, and only the two masters, whose neutral value is 1, get a
    /// tolerance.
    /// </summary>
    public static bool IsNeutral(
        double liftX, double liftY, double liftM,
        double gammaX, double gammaY, double gammaM,
        double gainX, double gainY, double gainM)
        => liftX == 0 && liftY == 0 && liftM == 0
        && gammaX == 0 && gammaY == 0 && Math.Abs(gammaM - 1) < 1e-9
        && gainX == 0 && gainY == 0 && Math.Abs(gainM - 1) < 1e-9;

    public readonly record struct Coefficients(
        double LiftR, double LiftG, double LiftB,
        double GainR, double GainG, double GainB,
        double InvGammaR, double InvGammaG, double InvGammaB);

    /// Folds the nine wheel params into three per-channel coefficients.
    public static Coefficients FromParams(
        double liftX, double liftY, double liftM,
        double gammaX, double gammaY, double gammaM,
        double gainX, double gainY, double gainM)
    {
        // Gamma is floored at 0.01 before inverting, so invGamma is at most 100 and never divides
        // by zero or a negative. Example: gamma_m 1 with offset 0.5 gives 1/1.175 ≈ 0.851.
        double Lift(double e) => liftM + e * ChromaLift;
        double Gain(double f) => gainM * (1 + f * ChromaGain);
        double InvGamma(double g) => 1 / Math.Max(0.01, gammaM * (1 + g * ChromaGamma));

        var (lr, lg, lb) = ChromaOffset(liftX, liftY);
        var (gr, gg, gb) = ChromaOffset(gainX, gainY);
        var (gar, gag, gab) = ChromaOffset(gammaX, gammaY);

        return new Coefficients(
            Lift(lr), Lift(lg), Lift(lb),
            Gain(gr), Gain(gg), Gain(gb),
            InvGamma(gar), InvGamma(gag), InvGamma(gab));
    }

    /// <summary>
    /// Applies the wheels to one already-[0,1] pixel. Lift is folded in
    /// linear space before the gamma exponent.
    /// </summary>
    public static void Apply(ref double red, ref double green, ref double blue, in Coefficients c)
    {
        red = ApplyChannel(red, c.LiftR, c.GainR, c.InvGammaR);
        green = ApplyChannel(green, c.LiftG, c.GainG, c.InvGammaG);
        blue = ApplyChannel(blue, c.LiftB, c.GainB, c.InvGammaB);
    }

    private static double ApplyChannel(double input, double lift, double gain, double invGamma)
    {
        // Lift maps input 0 to lift and keeps input 1 at 1. With lift 0.2, input 0 becomes 0.2 and
        // input 0.5 becomes 0.6. A negative lift can push v below zero.
        double v = input * (1 - lift) + lift;
        v = Math.Max(0, v);
        // Bases are floored at 0 so Pow never yields NaN for a fractional exponent, and the result
        // is clamped because gain above 1 can exceed 1.
        return Math.Clamp(Math.Pow(Math.Max(0, v * gain), invGamma), 0, 1);
    }

    /// <summary>
    /// Pure (red, green, blue) of the hue ramp at hue <paramref name="h"/>
    /// (fraction of a full turn).
    /// </summary>
    public static (double R, double G, double B) HueRgb(double h)
    {
        // Wraps h into [0,1) so that negative hues and hues above one both work, then splits the
        // turn into six sectors with t as the position inside one. Example: h = -0.25 wraps to
        // 0.75, giving sector 4.5, t = 0.5 and (0.5, 0, 1).
        double sector = (h - Math.Floor(h)) * 6;
        double t = sector - Math.Floor(sector);
        // The % 6 folds sector 6 back to case 0, which is reachable when rounding makes the
        // wrapped hue equal 1.
        return ((int)sector % 6) switch
        {
            0 => (1, t, 0),
            1 => (1 - t, 1, 0),
            2 => (0, 1, t),
            3 => (0, 1 - t, 1),
            4 => (t, 0, 1),
            _ => (1, 0, 1 - t),
        };
    }

    public static (double R, double G, double B) ChromaOffset(double x, double y)
    {
        // Distance from the centre, capped at 1, sets the tint strength, while Atan2's angle in
        // turns (-0.5..0.5) picks the hue, which HueRgb wraps.
        double c = Math.Min(1, Math.Sqrt(x * x + y * y));
        if (c <= 1e-6) return (0, 0, 0);
        var (r, g, b) = HueRgb(Math.Atan2(y, x) / (Math.PI * 2));
        // Subtracting the mean makes the three offsets sum to zero. Example: (1,0) gives red
        // (1,0,0), mean 1/3, and offsets (0.667, -0.333, -0.333).
        double m = (r + g + b) / 3;
        return ((r - m) * c, (g - m) * c, (b - m) * c);
    }
}
