using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Per-hue curve stack (hue vs hue, hue vs saturation, hue vs luminance).
/// Anchor X is the hue position 0..1. Anchor Y curves are 0.5-anchored:
/// <c>y = 0.5</c> = neutral.
/// </summary>
public sealed class HueCurves
{
    /// <summary>
    /// HueVsHue: per-hue hue shift. Y=0.5 neutral. Default empty = neutral.
    /// </summary>
    [JsonPropertyName("hueVsHue")]
    public List<CurvePoint> HueVsHue { get; set; } = [];

    /// <summary>Same-shape per-hue sat multiplier list (0.5-anchored).</summary>
    [JsonPropertyName("hueVsSat")]
    public List<CurvePoint> HueVsSat { get; set; } = [];

    /// <summary>Same-shape per-hue lum offset list (0.5-anchored).</summary>
    [JsonPropertyName("hueVsLum")]
    public List<CurvePoint> HueVsLum { get; set; } = [];

    /// <summary>0.5 = neutral for every curve.</summary>
    public const double NeutralY = 0.5;

    /// <summary>True when every curve is empty or neutral.</summary>
    [JsonIgnore]
    public bool IsIdentity =>
        IsNeutral(HueVsHue) && IsNeutral(HueVsSat) && IsNeutral(HueVsLum);

    /// <summary>
    /// Any number of points all at Y = 0.5 counts as neutral, since the X positions have no effect
    /// at a flat 0.5.
    /// </summary>
    private static bool IsNeutral(List<CurvePoint> pts)
        => pts.Count == 0 || pts.All(p => Math.Abs(p.Y - NeutralY) < 1e-4);

    /// <summary>Serializes host per-hue state for persistence.</summary>
    public string? Encoded()
    {
        // A serializer failure gives null instead of an exception, so callers must handle a
        // missing payload.
        try { return JsonSerializer.Serialize(this); }
        catch { return null; }
    }

    /// <summary>Restores host per-hue state, returning null for invalid persisted JSON.</summary>
    /// <param name="json">Serialized value produced by <see cref="Encoded"/>.</param>
    public static HueCurves? Decode(string? json)
    {
        // Null or malformed JSON gives null through the catch.
        try { return JsonSerializer.Deserialize<HueCurves>(json!); }
        catch { return null; }
    }

    /// <summary>
    /// Applies the per-hue curves to a single pixel; mutates the RGB triple
    /// by reference.
    /// </summary>
    public void Apply(ref double red, ref double green, ref double blue)
    {
        RgbToHsl(red, green, blue, out var h, out var s, out var l);

        if (HueVsHue is { Count: > 0 })
        {
            // Curve Y 0..1 maps to a hue shift of -1..+1 turns. Y = 0.75 adds half a turn.
            var hueShift = GradeCurve.Sample(HueVsHue, h); // 0..1, 0.5 identity
            h += (hueShift - NeutralY) * 2.0;
            // Wrapping keeps h in 0..1. The saturation and luminance curves below are sampled at
            // this shifted hue.
            h -= Math.Floor(h);
        }
        if (HueVsSat is { Count: > 0 })
        {
            var satMul = GradeCurve.Sample(HueVsSat, h); // 0..1, 0.5 identity
            // Y = 0.5 means ×1 and Y = 1 doubles saturation. The result is clamped to 0..1.
            s = Math.Clamp(s * (satMul * 2.0), 0.0, 1.0);
        }
        if (HueVsLum is { Count: > 0 })
        {
            var lumShift = GradeCurve.Sample(HueVsLum, h); // 0..1, 0.5 identity
            // Luminance is shifted by up to ±0.5 and clamped.
            l = Math.Clamp(l + (lumShift - NeutralY), 0.0, 1.0);
        }

        HslToRgb(h, s, l, out red, out green, out blue);
    }

    private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2.0;
        // Grey pixels have no hue, so h = 0 (red) is used. This means hue curves always read the
        // red end for them.
        if (Math.Abs(max - min) < 1e-9) { h = 0; s = 0; return; }
        var d = max - min;
        s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
        // Adding 6 keeps the red-sector hue non-negative before dividing by 6.
        if (max == r) h = ((g - b) / d + (g < b ? 6 : 0)) / 6.0;
        else if (max == g) h = ((b - r) / d + 2.0) / 6.0;
        else h = ((r - g) / d + 4.0) / 6.0;
    }

    private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        static double Hue2Rgb(double p, double q, double t)
        {
            // A single wrap is enough because h is in 0..1 and the offsets are ±1/3.
            if (t < 0) t += 1.0;
            if (t > 1) t -= 1.0;
            if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
            return p;
        }

        // Zero saturation is grey, and the early return avoids the hue math.
        if (s <= 1e-9) { r = g = b = l; return; }
        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2.0 * l - q;
        r = Hue2Rgb(p, q, h + 1.0 / 3.0);
        g = Hue2Rgb(p, q, h);
        b = Hue2Rgb(p, q, h - 1.0 / 3.0);
        r = Math.Clamp(r, 0, 1);
        g = Math.Clamp(g, 0, 1);
        b = Math.Clamp(b, 0, 1);
    }
}
