/*
 * Applies in-place full-frame filters to 8-bit four-channel pixel buffers: green sits at offset 1,
 * alpha at offset 3, and redIndex/blueIndex choose whether red or blue comes first. Each public
 * effect clamps its parameters, returns untouched when its strength is near zero, and writes
 * results back into the same array. The blur-based effects build on BoxBlur, a separable
 * horizontal-then-vertical average. It usually runs on a cloned copy that then serves as the
 * low-pass reference for sharpening, denoising, clarity or glow. Colour math is done on 0–1
 * doubles and converted back through ToByte. ClampRadius, Smoothstep, the HSV helpers and
 * HashNoise supply shared radius limits, soft thresholds, hue tests and repeatable noise.
 */
namespace Dalrenor.Media.Effects;

/// <summary>Spatial + creative full-frame effects that operate on straight-alpha 8-bit BGRA or RGBA buffers.</summary>
public static class CpuSpatialEffects
{
    /// <summary>
    /// Rec. 709 luma weights, which sum to 1, used by Glow, Clarity's dehaze and ChromaKey spill to
    /// form a grey level from the three colour channels.
    /// </summary>
    private const double RedLuma = 0.2126;

    private const double GreenLuma = 0.7152;

    private const double BlueLuma = 0.0722;

    /// <summary>
    /// Three successive box blurs of the same radius approximate a Gaussian. The radius goes
    /// through ClampRadius, so zero or negative leaves the buffer unchanged and large values cap at
    /// 64 pixels or half the longer side.
    /// </summary>
    public static void GaussianBlur(byte[] data, int w, int h, int redIndex, int blueIndex, double radius)
    {
        var r = ClampRadius(radius, w, h);
        if (r <= 0)
        {
            return;
        }

        BoxBlur(data, w, h, redIndex, blueIndex, r);
        BoxBlur(data, w, h, redIndex, blueIndex, r);
        BoxBlur(data, w, h, redIndex, blueIndex, r);
    }

    /// <summary>
    /// Unsharp mask: a radius-1 box blur of a copy is the reference, and each colour channel is
    /// pushed away from it by amount, capped at 2. Example: src 0.6, blur 0.5 and amount 1 give
    /// 0.7, which is stored as 179. Alpha is left as is.
    /// </summary>
    public static void Sharpen(byte[] data, int w, int h, int redIndex, int blueIndex, double amount)
    {
        amount = Math.Clamp(amount, 0, 2);
        if (amount <= 1e-6)
        {
            return;
        }

        var blurred = (byte[])data.Clone();
        BoxBlur(blurred, w, h, redIndex, blueIndex, 1);
        for (var i = 0; i < data.Length; i += 4)
        {
            for (var c = 0; c < 3; c++)
            {
                var idx = i + (c == 0 ? redIndex : c == 1 ? 1 : blueIndex);
                var src = data[idx] / 255.0;
                var blur = blurred[idx] / 255.0;
                data[idx] = ToByte(src + amount * (src - blur));
            }
        }
    }

    /// <summary>
    /// Cross-fades every channel, alpha included, toward a box-blurred copy by amount. The blur
    /// radius grows with amount through Math.Round's default round-half-to-even, so amount 0.1
    /// gives radius 1, 0.25 gives round(1.5) = 2, and 1 gives 3.
    /// </summary>
    public static void NoiseReduction(byte[] data, int w, int h, int redIndex, int blueIndex, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        if (amount <= 1e-6)
        {
            return;
        }

        var blurred = (byte[])data.Clone();
        var r = Math.Max(1, (int)Math.Round(1 + amount * 2));
        BoxBlur(blurred, w, h, redIndex, blueIndex, r);
        for (var i = 0; i < data.Length; i += 4)
        {
            for (var c = 0; c < 4; c++)
            {
                var src = data[i + c] / 255.0;
                var blur = blurred[i + c] / 255.0;
                data[i + c] = ToByte(src * (1 - amount) + blur * amount);
            }
        }
    }

    /// <summary>
    /// Averages taps samples along a line through each pixel, read from an unmodified clone so
    /// earlier outputs do not feed later ones. Samples past the frame edge clamp to the border
    /// pixel.
    /// </summary>
    public static void MotionBlur(byte[] data, int w, int h, int redIndex, int blueIndex, double radius, double angleDeg)
    {
        var steps = ClampRadius(radius, w, h);
        if (steps <= 0)
        {
            return;
        }

        var rad = angleDeg * Math.PI / 180;
        var dx = Math.Cos(rad);
        // Negated because the row index grows downward, so a positive angle points up the image;
        // 90 degrees samples vertically with dy -1.
        var dy = -Math.Sin(rad);
        var source = (byte[])data.Clone();
        var taps = Math.Max(3, steps * 2 + 1);
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                double accR = 0, accG = 0, accB = 0, accA = 0;
                for (var t = 0; t < taps; t++)
                {
                    // Spreads taps evenly from -steps to +steps; steps 2 gives 5 taps at offsets
                    // -2, -1, 0, 1 and 2.
                    var offset = (t / (double)(taps - 1) - 0.5) * 2 * steps;
                    var sx = (int)Math.Round(x + dx * offset);
                    var sy = (int)Math.Round(y + dy * offset);
                    sx = Math.Clamp(sx, 0, w - 1);
                    sy = Math.Clamp(sy, 0, h - 1);
                    var si = (sy * w + sx) * 4;
                    accR += source[si + redIndex];
                    accG += source[si + 1];
                    accB += source[si + blueIndex];
                    accA += source[si + 3];
                }

                var oi = (y * w + x) * 4;
                data[oi + redIndex] = (byte)Math.Round(accR / taps);
                data[oi + 1] = (byte)Math.Round(accG / taps);
                data[oi + blueIndex] = (byte)Math.Round(accB / taps);
                data[oi + 3] = (byte)Math.Round(accA / taps);
            }
        }
    }

    /// <summary>
    /// Adds the same signed offset to all three colour channels, so grain changes brightness but
    /// not hue. The noise depends only on the cell coordinates and frame number, so a given frame
    /// always gets the same grain.
    /// </summary>
    public static void Grain(byte[] data, int w, int h, int redIndex, int blueIndex, double amount, double size, int frame)
    {
        amount = Math.Clamp(amount, 0, 1);
        if (amount <= 1e-6)
        {
            return;
        }

        size = Math.Clamp(size, 0.5, 4);
        // Size rounds to a whole cell edge; integer division of x and y by cell makes each
        // cell×cell block share one noise value.
        var cell = Math.Max(1, (int)Math.Round(size));
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var n = HashNoise(x / cell, y / cell, frame) * 2 - 1;
                var i = (y * w + x) * 4;
                var alpha = data[i + 3] / 255.0;
                // Fully transparent pixels keep their colour unchanged.
                if (alpha <= 0)
                {
                    continue;
                }

                // n lies in -1..1, so at amount 1 a channel moves by at most a quarter of full
                // range.
                var delta = n * amount * 0.25;
                data[i + redIndex] = ToByte(data[i + redIndex] / 255.0 + delta);
                data[i + 1] = ToByte(data[i + 1] / 255.0 + delta);
                data[i + blueIndex] = ToByte(data[i + blueIndex] / 255.0 + delta);
            }
        }
    }

    /// <summary>
    /// Scales colour by a factor driven by each pixel's normalised elliptical distance from the
    /// centre: positive amount darkens outward and negative amount brightens. Example: w 4, h 2 and
    /// roundness 0 put the centre at (1.5, 0.5) with radii 1.5 and 0.5. Corner (0,0) then has
    /// distance about 1.41, beyond an outer edge of 1.0 when midpoint and feather are 0.5, so
    /// amount 0.5 halves it.
    /// </summary>
    public static void Vignette(byte[] data, int w, int h, int redIndex, int blueIndex, double amount, double midpoint, double roundness, double feather)
    {
        if (Math.Abs(amount) < 1e-6)
        {
            return;
        }

        midpoint = Math.Clamp(midpoint, 0, 1);
        feather = Math.Clamp(feather, 0, 1);
        roundness = Math.Clamp(roundness, -1, 1);
        var cx = (w - 1) / 2.0;
        var cy = (h - 1) / 2.0;
        var safe = w / (double)Math.Max(1, h);
        // Negative roundness enlarges both radii by up to half, pushing the falloff farther out.
        var rx = cx * (1 + Math.Max(0, -roundness) * 0.5);
        var ry = cy * (1 + Math.Max(0, -roundness) * 0.5);
        // Positive roundness widens the smaller radius using the width-to-height ratio, then
        // shrinks both radii by up to 20 percent. ry is computed from the already updated rx.
        if (roundness > 0)
        {
            rx = Math.Max(rx, ry * safe) * (1 - roundness * 0.2);
            ry = Math.Max(ry, rx / safe) * (1 - roundness * 0.2);
        }

        var inner = midpoint;
        // Feather below 0.05 is raised to 0.05 so the ramp never collapses to a hard edge.
        var outer = Math.Clamp(midpoint + Math.Max(0.05, feather), 0, 1.5);
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var dx = (x - cx) / Math.Max(1e-6, rx);
                var dy = (y - cy) / Math.Max(1e-6, ry);
                var dist = Math.Sqrt(dx * dx + dy * dy);
                var weight = Smoothstep(inner, outer, dist);
                var factor = amount >= 0 ? 1 - amount * weight : 1 + (-amount) * weight;
                var i = (y * w + x) * 4;
                data[i + redIndex] = ToByte(data[i + redIndex] / 255.0 * factor);
                data[i + 1] = ToByte(data[i + 1] / 255.0 * factor);
                data[i + blueIndex] = ToByte(data[i + blueIndex] / 255.0 * factor);
            }
        }
    }

    /// <summary>
    /// Builds a bright-pass layer weighted by luma, tints it, blurs it twice and adds it onto the
    /// colour channels. Alpha of the result is not changed.
    /// </summary>
    public static void Glow(byte[] data, int w, int h, int redIndex, int blueIndex, double intensity, double radius, double threshold, double warmth)
    {
        intensity = Math.Clamp(intensity, 0, 1);
        if (intensity <= 1e-6)
        {
            return;
        }

        threshold = Math.Clamp(threshold, 0, 1);
        warmth = Math.Clamp(warmth, 0, 1);
        var bright = new byte[data.Length];
        for (var i = 0; i < data.Length; i += 4)
        {
            var r = data[i + redIndex] / 255.0;
            var g = data[i + 1] / 255.0;
            var b = data[i + blueIndex] / 255.0;
            var luma = r * RedLuma + g * GreenLuma + b * BlueLuma;
            // Weight ramps from 0 at threshold to full intensity 0.2 above it, with the upper edge
            // capped at 1.
            var weight = Smoothstep(threshold, Math.Min(1, threshold + 0.2), luma) * intensity;
            // Warmth boosts red by up to 30 percent and green by 10 percent, and cuts blue by 20
            // percent, in the glow layer only.
            bright[i + redIndex] = ToByte(r * weight * (1 + warmth * 0.3));
            bright[i + 1] = ToByte(g * weight * (1 + warmth * 0.1));
            bright[i + blueIndex] = ToByte(b * weight * (1 - warmth * 0.2));
            // Alpha is copied so the blur averages it like the other channels, though only colour
            // is added back.
            bright[i + 3] = data[i + 3];
        }

        var steps = ClampRadius(radius, w, h);
        if (steps > 0)
        {
            BoxBlur(bright, w, h, redIndex, blueIndex, steps);
            BoxBlur(bright, w, h, redIndex, blueIndex, steps);
        }

        for (var i = 0; i < data.Length; i += 4)
        {
            // Additive blend; ToByte clamps, so bright areas saturate at 255 rather than wrapping.
            data[i + redIndex] = ToByte(data[i + redIndex] / 255.0 + bright[i + redIndex] / 255.0);
            data[i + 1] = ToByte(data[i + 1] / 255.0 + bright[i + 1] / 255.0);
            data[i + blueIndex] = ToByte(data[i + blueIndex] / 255.0 + bright[i + blueIndex] / 255.0);
        }
    }

    /// <summary>
    /// Runs two independent steps. Clarity is a local-contrast unsharp mask against a double
    /// radius-2 box blur, and negative values soften. Dehaze then applies global contrast about
    /// mid-grey and saturation about luma.
    /// </summary>
    public static void Clarity(byte[] data, int w, int h, int redIndex, int blueIndex, double clarity, double dehaze)
    {
        clarity = Math.Clamp(clarity, -1, 1);
        dehaze = Math.Clamp(dehaze, -1, 1);
        if (Math.Abs(clarity) > 1e-6)
        {
            var blurred = (byte[])data.Clone();
            BoxBlur(blurred, w, h, redIndex, blueIndex, 2);
            BoxBlur(blurred, w, h, redIndex, blueIndex, 2);
            for (var i = 0; i < data.Length; i += 4)
            {
                for (var c = 0; c < 3; c++)
                {
                    var idx = i + (c == 0 ? redIndex : c == 1 ? 1 : blueIndex);
                    var src = data[idx] / 255.0;
                    var blur = blurred[idx] / 255.0;
                    data[idx] = ToByte(src + clarity * (src - blur));
                }
            }
        }

        if (Math.Abs(dehaze) > 1e-6)
        {
            // Dehaze 1 gives contrast 1.35 and saturation 1.2; dehaze -1 gives 0.65 and 0.8.
            var contrast = 1 + dehaze * 0.35;
            var saturation = 1 + dehaze * 0.2;
            for (var i = 0; i < data.Length; i += 4)
            {
                var r = data[i + redIndex] / 255.0;
                var g = data[i + 1] / 255.0;
                var b = data[i + blueIndex] / 255.0;
                r = Clamp01((r - 0.5) * contrast + 0.5);
                g = Clamp01((g - 0.5) * contrast + 0.5);
                b = Clamp01((b - 0.5) * contrast + 0.5);
                // Luma is taken after the contrast step, so saturation scales around the new grey
                // level.
                var luma = r * RedLuma + g * GreenLuma + b * BlueLuma;
                r = Clamp01(luma + (r - luma) * saturation);
                g = Clamp01(luma + (g - luma) * saturation);
                b = Clamp01(luma + (b - luma) * saturation);
                data[i + redIndex] = ToByte(r);
                data[i + 1] = ToByte(g);
                data[i + blueIndex] = ToByte(b);
            }
        }
    }

    /// <summary>
    /// Lowers alpha where a pixel's hue is near keyHue, and optionally pulls its colour toward grey
    /// to remove spill. Hue lies on a 0–1 circle, so keyHue is reduced to its fractional part; 1.33
    /// becomes 0.33.
    /// </summary>
    public static void ChromaKey(byte[] data, int w, int h, int redIndex, int blueIndex, double keyHue, double tolerance, double softness, double spill)
    {
        keyHue = keyHue - Math.Floor(keyHue);
        tolerance = Math.Clamp(tolerance, 0, 1);
        softness = Math.Clamp(softness, 0, 1);
        spill = Math.Clamp(spill, 0, 1);
        // Edges are in hue-distance units, whose maximum is 0.5. Example: tolerance 0.2 and
        // softness 0.2 give edges 0.1 and 0.2, and a hue 0.15 away yields matte 0.5, halving
        // alpha.
        var edgeIn = tolerance * 0.5;
        var edgeOut = tolerance * 0.5 + Math.Max(0.01, softness * 0.5);
        for (var i = 0; i < data.Length; i += 4)
        {
            var r = data[i + redIndex] / 255.0;
            var g = data[i + 1] / 255.0;
            var b = data[i + blueIndex] / 255.0;
            RgbToHsv(r, g, b, out var hue, out var s, out var v);
            // Near-grey or near-black pixels have unreliable hue and are never keyed.
            if (s < 0.08 || v < 0.05)
            {
                continue;
            }

            var diff = HueDistance(hue, keyHue);
            var matte = 1 - Smoothstep(edgeIn, edgeOut, diff);
            if (matte <= 0)
            {
                continue;
            }

            data[i + 3] = ToByte(data[i + 3] / 255.0 * (1 - matte));
            if (spill > 0 && matte > 0)
            {
                var luma = r * RedLuma + g * GreenLuma + b * BlueLuma;
                // Spill removal scales with matte, so the most strongly keyed pixels get the most
                // desaturation.
                var k = spill * matte;
                r = r * (1 - k) + luma * k;
                g = g * (1 - k) + luma * k;
                b = b * (1 - k) + luma * k;
                data[i + redIndex] = ToByte(r);
                data[i + 1] = ToByte(g);
                data[i + blueIndex] = ToByte(b);
            }
        }
    }

    /// <summary>
    /// Separable average over a window of 2·radius+1 pixels: a horizontal pass into tmp, then a
    /// vertical pass from tmp back into data. Near edges the window is cut off instead of padded,
    /// and count covers only the pixels actually summed. Integer division truncates each mean.
    /// Expects data to hold w·h four-byte pixels.
    /// </summary>
    private static void BoxBlur(byte[] data, int w, int h, int redIndex, int blueIndex, int radius)
    {
        if (radius <= 0)
        {
            return;
        }

        var tmp = new byte[data.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                int r = 0, g = 0, b = 0, a = 0, count = 0;
                var x0 = Math.Max(0, x - radius);
                var x1 = Math.Min(w - 1, x + radius);
                for (var sx = x0; sx <= x1; sx++)
                {
                    var si = (y * w + sx) * 4;
                    r += data[si + redIndex];
                    g += data[si + 1];
                    b += data[si + blueIndex];
                    a += data[si + 3];
                    count++;
                }

                var di = (y * w + x) * 4;
                tmp[di + redIndex] = (byte)(r / count);
                tmp[di + 1] = (byte)(g / count);
                tmp[di + blueIndex] = (byte)(b / count);
                tmp[di + 3] = (byte)(a / count);
            }
        }

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                int r = 0, g = 0, b = 0, a = 0, count = 0;
                var y0 = Math.Max(0, y - radius);
                var y1 = Math.Min(h - 1, y + radius);
                for (var sy = y0; sy <= y1; sy++)
                {
                    var si = (sy * w + x) * 4;
                    r += tmp[si + redIndex];
                    g += tmp[si + 1];
                    b += tmp[si + blueIndex];
                    a += tmp[si + 3];
                    count++;
                }

                var di = (y * w + x) * 4;
                data[di + redIndex] = (byte)(r / count);
                data[di + 1] = (byte)(g / count);
                data[di + blueIndex] = (byte)(b / count);
                data[di + 3] = (byte)(a / count);
            }
        }
    }

    /// <summary>
    /// Rounds to whole pixels and caps at 64 or half the longer side, with the cap never below 1.
    /// Example: 10.4 on 1920×1080 gives 10, and 3 on a 1×1 frame gives 1. Math.Round rounds halves
    /// to even, so 2.5 gives 2 and anything under 0.5 gives 0.
    /// </summary>
    private static int ClampRadius(double radius, int w, int h)
    {
        if (radius <= 0)
        {
            return 0;
        }

        var r = (int)Math.Round(radius);
        var max = Math.Max(1, Math.Min(64, Math.Max(w, h) / 2));
        return Math.Clamp(r, 0, max);
    }

    /// <summary>
    /// Integer hash of cell coordinates and frame, computed with wrapping arithmetic. The low 24
    /// bits are scaled to 0..1 inclusive, and the same inputs always give the same value.
    /// </summary>
    private static double HashNoise(int x, int y, int frame)
    {
        unchecked
        {
            var h = (uint)(x * 374761393 + y * 668265263 + frame * 982451653);
            h = (h ^ (h >> 13)) * 1274126177u;
            h = (h ^ (h >> 16)) & 0x00FFFFFFu;
            return h / 16777215.0;
        }
    }

    /// <summary>
    /// Returns hue, saturation and value, each in 0..1; grey inputs get hue 0 and black gets
    /// saturation 0.
    /// </summary>
    private static void RgbToHsv(double r, double g, double b, out double h, out double s, out double v)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        v = max;
        var d = max - min;
        s = max <= 1e-9 ? 0 : d / max;
        if (d <= 1e-9)
        {
            h = 0;
        }
        else if (max == r)
        {
            // In the red-max sector, (g-b)/d can be negative; the remainder keeps that sign, and
            // the wrap below adds 1.
            h = ((g - b) / d) % 6 / 6;
        }
        else if (max == g)
        {
            h = ((b - r) / d + 2) / 6;
        }
        else
        {
            h = ((r - g) / d + 4) / 6;
        }

        if (h < 0)
        {
            h += 1;
        }
    }

    /// <summary>
    /// Shortest distance around the hue circle: 0.95 and 0.05 give 0.1, not 0.9. Expects both
    /// inputs in 0..1.
    /// </summary>
    private static double HueDistance(double a, double b)
    {
        var d = Math.Abs(a - b);
        return Math.Min(d, 1 - d);
    }

    /// <summary>
    /// Hermite ramp from 0 at edge0 to 1 at edge1; edges 0.5 and 1.0 with x 0.75 give t 0.5 and
    /// result 0.5. Equal edges act as a step because of the 1e-9 floor.
    /// </summary>
    private static double Smoothstep(double edge0, double edge1, double x)
    {
        var t = Clamp01((x - edge0) / Math.Max(1e-9, edge1 - edge0));
        return t * t * (3 - 2 * t);
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);

    /// <summary>
    /// Clamps to 0..1 and rounds halves away from zero, so 0.5 maps to 128.
    /// </summary>
    private static byte ToByte(double value) =>
        (byte)Math.Clamp((int)Math.Round(Clamp01(value) * 255, MidpointRounding.AwayFromZero), 0, 255);
}
