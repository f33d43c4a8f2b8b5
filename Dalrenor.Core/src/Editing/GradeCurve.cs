using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Editing;

/// <summary>
/// A point on a piecewise-linear grading curve: an (input, output) pair in
/// the unit square.
/// </summary>
public sealed class CurvePoint
{
    /// <summary>Gets or sets the curve input position in the unit range.</summary>
    [JsonPropertyName("x")]
    public double X { get; set; }

    /// <summary>Gets or sets the curve output value in the unit range.</summary>
    [JsonPropertyName("y")]
    public double Y { get; set; }

    /// <summary>Initializes an empty curve point.</summary>
    public CurvePoint()
    {
    }

    /// <summary>
    /// Initializes a curve point at an input position with an output value.
    /// </summary>
    /// <param name="x">Curve input position in the unit range.</param>
    /// <param name="y">Curve output value in the unit range.</param>
    public CurvePoint(double x, double y)
    {
        X = x;
        Y = y;
    }
}

/// <summary>
/// 4 channel curves (master + R + G + B). Each curve takes 0..1
/// input through its listed points, clamped to 0..1 output.
/// </summary>
public sealed class GradeCurve
{
    /// <summary>Gets or sets the luminance curve used before optional channel curves.</summary>
    [JsonPropertyName("master")]
    public List<CurvePoint> Master { get; set; } = [];

    /// <summary>Gets or sets the optional red channel curve.</summary>
    [JsonPropertyName("red")]
    public List<CurvePoint> Red { get; set; } = [];

    /// <summary>Gets or sets the optional green channel curve.</summary>
    [JsonPropertyName("green")]
    public List<CurvePoint> Green { get; set; } = [];

    /// <summary>Gets or sets the optional blue channel curve.</summary>
    [JsonPropertyName("blue")]
    public List<CurvePoint> Blue { get; set; } = [];

    /// <summary>
    /// identity curve detection — returns true when all 4
    /// curves are empty or match the default (0,0)–(1,1) anchors.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity =>
        IsPointsIdentity(Master) && IsPointsIdentity(Red)
        && IsPointsIdentity(Green) && IsPointsIdentity(Blue);

    private static readonly List<CurvePoint> IdentityPoints = [new(0, 0), new(1, 1)];

    private static bool IsPointsIdentity(List<CurvePoint> pts)
    {
        if (pts.Count == 0) return true;
        // Only the exact two-point diagonal counts as identity. A three-point straight line
        // returns false, even though it samples the same.
        if (pts.Count != IdentityPoints.Count) return false;
        for (var i = 0; i < pts.Count; i++)
            if (Math.Abs(pts[i].X - IdentityPoints[i].X) > 1e-4
                || Math.Abs(pts[i].Y - IdentityPoints[i].Y) > 1e-4) return false;
        return true;
    }

    /// <summary>Serializes the curve set for persisted clip grade state.</summary>
    public string? Encoded()
    {
        try
        {
            return JsonSerializer.Serialize(this);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deserializes persisted curve state, returning null when the payload is invalid.
    /// </summary>
    /// <param name="json">Serialized curve state produced by <see cref="Encoded"/>.</param>
    public static GradeCurve? Decode(string? json)
    {
        try
        {
            // A null json throws inside the serializer, and the catch turns that into null. A
            // literal "null" payload also gives null.
            return JsonSerializer.Deserialize<GradeCurve>(json!);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Evaluates a grading curve by linear interpolation between sorted points.</summary>
    /// <param name="points">Curve points in unit-square input/output coordinates.</param>
    /// <param name="x">Input position clamped to the unit range.</param>
    public static double Sample(IReadOnlyList<CurvePoint>? points, double x)
    {
        x = Math.Clamp(x, 0.0, 1.0);
        // An empty or missing curve passes the clamped input through unchanged, which matches
        // IsIdentity's treatment of empty lists.
        if (points == null || points.Count == 0) return x;
        // A single point gives a flat curve: every input maps to that point's clamped Y.
        if (points.Count == 1) return Math.Clamp(points[0].Y, 0.0, 1.0);

        // The sampler must walk a sorted x-axis; editors may insert points in
        // drag order. Materialise a sorted working copy only when an
        // inversion is detected.
        var unsorted = false;
        for (var i = 1; i < points.Count; i++)
        {
            if (points[i].X < points[i - 1].X)
            {
                unsorted = true;
                break;
            }
        }
        // Sorting uses a copy, so the caller's list order, which editors rely on, is never
        // changed.
        IReadOnlyList<CurvePoint> work = unsorted ? points.OrderBy(p => p.X).ToList() : points;

        // Input outside the anchors returns the nearest anchor's value (no extrapolation).
        if (x <= work[0].X) return Math.Clamp(work[0].Y, 0.0, 1.0);
        if (x >= work[^1].X) return Math.Clamp(work[^1].Y, 0.0, 1.0);

        for (var i = 1; i < work.Count; i++)
        {
            var p0 = work[i - 1];
            var p1 = work[i];
            if (x <= p1.X)
            {
                var span = p1.X - p0.X;
                // Points with the same X make a vertical step, and the right-hand point's Y is
                // used so the interpolation never divides by zero.
                if (span < 1e-9) return Math.Clamp(p1.Y, 0.0, 1.0);
                var t = (x - p0.X) / span;
                return Math.Clamp(p0.Y + t * (p1.Y - p0.Y), 0.0, 1.0);
            }
        }
        // This is reachable only with NaN point coordinates, since the anchor checks bracket every
        // other x.
        return x;
    }

    /// <summary>Applies the master curve and an optional channel curve to a channel value.</summary>
    public double MapChannel(double value, IReadOnlyList<CurvePoint>? channel)
    {
        var v = Sample(Master, value);
        // The channel curve sees the master's output, so the order is master first, then channel.
        if (channel != null && channel.Count > 0) v = Sample(channel, v);
        return v;
    }
}

/// <summary>
/// Colour-temperature rendering helpers: a temperature shift on red/blue and
/// a tint shift on green, relative to an identity white point.
/// </summary>
public static class ColorTemperature
{
    /// <summary>The reference Kelvin level — D65 white.</summary>
    public const double D65Kelvin = 6500.0;

    /// <summary>
    /// The white point baked into rendered frames on Windows by
    /// <see cref="ApplyWindowsViewerToBgra"/>.
    /// </summary>
    public const double WindowsViewerKelvin = 6000.0;

    /// <summary>
    /// The white point a pixel stays neutral at on this OS:
    /// <see cref="WindowsViewerKelvin"/> on Windows, <see cref="D65Kelvin"/>
    /// everywhere else.
    /// </summary>
    public static double NeutralKelvin => OperatingSystem.IsWindows() ? WindowsViewerKelvin : D65Kelvin;

    /// <summary>
    /// True on Windows, where <see cref="ApplyWindowsViewerToBgra"/> bakes the
    /// viewer white point into rendered frames.
    /// </summary>
    public static bool AppliesWindowsViewerDefault => OperatingSystem.IsWindows();

    /// <summary>
    /// Apply <paramref name="kelvin"/> + <paramref name="tint"/> as an RGB shift
    /// in-place to the supplied values (0..1 normalised):
    /// R += (k - identity)/4500 * 0.12, B -= same; then with t = tint/100,
    /// G += t * 0.08, R -= t * 0.04 and B -= t * 0.04.
    /// Pass <paramref name="identityKelvin"/> = 6500 for neutral on clips.
    /// </summary>
    public static void ApplyRgb(ref double red, ref double green, ref double blue,
                                double kelvin, double tint = 0,
                                double identityKelvin = D65Kelvin)
    {
        // Temperature: 0.12 per 4500 K away from the identity white point.
        var d = (kelvin - identityKelvin) / 4500.0;
        // Example: 9000 K against 6500 K gives d = 0.556, so red rises and blue falls by about
        // 0.067.
        red   = Clamp01(red   + d * 0.12);
        blue  = Clamp01(blue  - d * 0.12);

        // Tint: identity tint = 0 gives no shift.
        var t = tint / 100.0;
        // A positive tint adds green and takes half that amount from red and blue. At tint 100
        // that is +0.08 G and -0.04 R and B.
        green = Clamp01(green + t * 0.08);
        red   = Clamp01(red   - t * 0.04);
        blue  = Clamp01(blue  - t * 0.04);
    }

    /// <summary>
    /// Applies the <see cref="WindowsViewerKelvin"/> shift to BGRA bytes,
    /// IN PLACE. No-op off Windows.
    /// </summary>
    public static void ApplyWindowsViewerToBgra(byte[] bgra)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (!AppliesWindowsViewerDefault) return;
        // The i + 3 bound skips a trailing partial pixel. Alpha at i + 3 is never touched.
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            var b = bgra[i + 0] / 255.0;
            var g = bgra[i + 1] / 255.0;
            var r = bgra[i + 2] / 255.0;
            // Against D65 the 6000 K shift is -0.0133 per channel, so red drops and blue rises by
            // about 3 byte levels.
            ApplyRgb(ref r, ref g, ref b, WindowsViewerKelvin, 0, D65Kelvin);
            bgra[i + 0] = toByte(b);
            bgra[i + 1] = toByte(g);
            bgra[i + 2] = toByte(r);
        }
    }

    /// <summary>
    /// Rounding away from zero makes exact half-steps round up, so 0.5/255 above a level lands on
    /// the next byte.
    /// </summary>
    private static byte toByte(double v)
        => (byte)Math.Clamp((int)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0,
                                            MidpointRounding.AwayFromZero), 0, 255);

    private static double Clamp01(double v) => Math.Clamp(v, 0.0, 1.0);
}
