/*
 * Precomputes hue-keyed curve tables and applies them per pixel, with two LRU caches keyed by the
 * exact JSON text. PreparedHueCurves sorts control points once; Apply then converts a colour to
 * HSL, adjusts hue, saturation and lightness from linearly interpolated curves, and converts back.
 * HueCurvesCache and GradeCurveLutCache decode or bake outside their lock, re-check under it so
 * the first stored result wins, and evict the least recently used entry beyond 64. Both store null
 * for identity or undecodable input, so those strings are not decoded again.
 */
using Dalrenor.Core.Editing;

namespace Dalrenor.Media.Effects;

/// <summary>
/// Hue space curves with sorted control points, cached per document JSON so export does not
/// decode/sort every frame.
/// </summary>
internal sealed class PreparedHueCurves
{
    public PreparedHueCurves(HueCurves curves)
    {
        HueVsHue = SortPoints(curves.HueVsHue);
        HueVsSat = SortPoints(curves.HueVsSat);
        HueVsLum = SortPoints(curves.HueVsLum);
    }

    public readonly CurvePoint[] HueVsHue;

    public readonly CurvePoint[] HueVsSat;

    public readonly CurvePoint[] HueVsLum;

    /// <summary>
    /// Every curve treats 0.5 as neutral. With a mapped value of 0.75, hue shifts by +0.5 turn,
    /// saturation is multiplied by 1.5 and lightness gains 0.25. The saturation and lightness
    /// curves are sampled at the already shifted hue, so reordering these blocks changes results.
    /// </summary>
    public void Apply(ref double red, ref double green, ref double blue)
    {
        RgbToHsl(red, green, blue, out var hue, out var saturation, out var lightness);

        if (HueVsHue.Length > 0)
        {
            var mapped = SampleSorted(HueVsHue, hue);
            hue += (mapped - 0.5) * 2;
            // Wraps hue back into 0..1, since the shift can reach ±1.
            hue -= Math.Floor(hue);
        }

        if (HueVsSat.Length > 0)
        {
            var mapped = SampleSorted(HueVsSat, hue);
            saturation = Math.Clamp(saturation * (mapped * 2), 0, 1);
        }

        if (HueVsLum.Length > 0)
        {
            var mapped = SampleSorted(HueVsLum, hue);
            lightness = Math.Clamp(lightness + (mapped - 0.5), 0, 1);
        }

        HslToRgb(hue, saturation, lightness, out red, out green, out blue);
    }

    /// <summary>
    /// Copies the list into an array and sorts by X only when it is out of order. Null or empty
    /// input yields an empty array, which Apply treats as no curve.
    /// </summary>
    private static CurvePoint[] SortPoints(System.Collections.Generic.List<CurvePoint> points)
    {
        if (points is null || points.Count == 0)
        {
            return Array.Empty<CurvePoint>();
        }

        var arr = points.ToArray();
        var alreadyOrdered = true;
        for (var i = 1; i < arr.Length; i++)
        {
            if (arr[i].X < arr[i - 1].X)
            {
                alreadyOrdered = false;
                break;
            }
        }

        if (!alreadyOrdered)
        {
            Array.Sort(arr, static (a, b) => a.X.CompareTo(b.X));
        }

        return arr;
    }

    /// <summary>
    /// Piecewise-linear lookup with flat extension past the first and last points, with output
    /// clamped to 0..1. Example: points (0.2, 0.4) and (0.6, 0.8) at x 0.4 give t 0.5 and a result
    /// of 0.6.
    /// </summary>
    private static double SampleSorted(CurvePoint[] sorted, double x)
    {
        x = Math.Clamp(x, 0, 1);
        if (sorted.Length == 0)
        {
            return x;
        }

        if (sorted.Length == 1 || x <= sorted[0].X)
        {
            return Math.Clamp(sorted[0].Y, 0, 1);
        }

        var last = sorted[^1];
        if (x >= last.X)
        {
            return Math.Clamp(last.Y, 0, 1);
        }

        for (var i = 1; i < sorted.Length; i++)
        {
            var right = sorted[i];
            if (x > right.X)
            {
                continue;
            }

            var left = sorted[i - 1];
            var span = right.X - left.X;
            // Coincident X values return the right-hand point's Y instead of dividing by zero.
            if (span < 1e-9)
            {
                return Math.Clamp(right.Y, 0, 1);
            }

            var t = (x - left.X) / span;
            var y = left.Y + t * (right.Y - left.Y);
            return Math.Clamp(y, 0, 1);
        }

        return x;
    }

    /// <summary>
    /// HSL conversion with all outputs in 0..1; grey inputs give hue and saturation 0.
    /// </summary>
    private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        if (Math.Abs(max - min) < 1e-9)
        {
            h = 0;
            s = 0;
            return;
        }

        var d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);

        if (max == r)
        {
            // Adding 6 when g < b keeps the red sector's hue non-negative.
            h = ((g - b) / d + (g < b ? 6 : 0)) / 6;
        }
        else if (max == g)
        {
            h = ((b - r) / d + 2) / 6;
        }
        else
        {
            h = ((r - g) / d + 4) / 6;
        }
    }

    /// <summary>
    /// Inverse of RgbToHsl: red, green and blue sample the hue ramp at offsets of +1/3, 0 and -1/3.
    /// </summary>
    private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        if (s <= 1e-9)
        {
            r = g = b = l;
            return;
        }

        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        r = Math.Clamp(Hue2Rgb(p, q, h + 1.0 / 3.0), 0, 1);
        g = Math.Clamp(Hue2Rgb(p, q, h), 0, 1);
        b = Math.Clamp(Hue2Rgb(p, q, h - 1.0 / 3.0), 0, 1);

        // Wraps tt into 0..1, then evaluates the piecewise-linear hue ramp between p and q.
        double Hue2Rgb(double pp, double qq, double tt)
        {
            if (tt < 0)
            {
                tt += 1;
            }

            if (tt > 1)
            {
                tt -= 1;
            }

            if (tt < 1.0 / 6.0)
            {
                return pp + (qq - pp) * 6 * tt;
            }

            if (tt < 0.5)
            {
                return qq;
            }

            if (tt < 2.0 / 3.0)
            {
                return pp + (qq - pp) * (2.0 / 3.0 - tt) * 6;
            }

            return pp;
        }
    }
}

/// <summary>
/// Per-document cache: curve JSON string → sorted point arrays.
/// </summary>
internal static class HueCurvesCache
{
    private const int MaxEntries = 64;
    private static readonly object Gate = new();
    /// <summary>
    /// Map finds a key's node in Lru directly; the front of Lru is the most recently used entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.LinkedListNode<(string Key, PreparedHueCurves? Value)>> Map =
        new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.LinkedList<(string Key, PreparedHueCurves? Value)> Lru = new();

    /// <summary>
    /// Matches the JSON string exactly with ordinal comparison, so any textual difference makes a
    /// separate entry.
    /// </summary>
    public static PreparedHueCurves? Get(string json)
    {
        lock (Gate)
        {
            if (Map.TryGetValue(json, out var node))
            {
                Lru.Remove(node);
                Lru.AddFirst(node);
                return node.Value.Value;
            }
        }

        var decoded = HueCurves.Decode(json);
        PreparedHueCurves? prepared = decoded is null || decoded.IsIdentity ? null : new PreparedHueCurves(decoded);

        lock (Gate)
        {
            // Another thread may have inserted the same key while decoding ran; its entry is
            // reused and this result is dropped.
            if (Map.TryGetValue(json, out var existing))
            {
                Lru.Remove(existing);
                Lru.AddFirst(existing);
                return existing.Value.Value;
            }

            var newNode = new System.Collections.Generic.LinkedListNode<(string Key, PreparedHueCurves? Value)>((json, prepared));
            Lru.AddFirst(newNode);
            Map[json] = newNode;
            // Evicts from the tail, the least recently used end, until the count is back at 64.
            while (Map.Count > MaxEntries)
            {
                var tail = Lru.Last;
                if (tail is null)
                {
                    break;
                }

                Lru.RemoveLast();
                Map.Remove(tail.Value.Key);
            }
        }

        return prepared;
    }
}

/// <summary>
/// Caches a baked master-curve LUT per document so export does not rebake the same 256-entry
/// table per frame. Identity curves yield <c>null</c>.
/// </summary>
internal static class GradeCurveLutCache
{
    private const int MaxEntries = 64;
    private static readonly object Gate = new();
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.LinkedListNode<(string Key, float[]? Value)>> Map =
        new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.LinkedList<(string Key, float[]? Value)> Lru = new();

    /// <summary>
    /// Callers share the cached array instance, so writing into it would alter every later hit.
    /// </summary>
    public static float[]? Get(string json)
    {
        lock (Gate)
        {
            if (Map.TryGetValue(json, out var node))
            {
                Lru.Remove(node);
                Lru.AddFirst(node);
                return node.Value.Value;
            }
        }

        var decoded = Dalrenor.Core.Editing.GradeCurve.Decode(json);
        // Baking happens outside the lock; identity or undecodable curves cache null.
        float[]? lut = decoded is null || decoded.IsIdentity ? null : CpuEffectsRenderer.BakeMasterCurveLut(decoded);

        lock (Gate)
        {
            if (Map.TryGetValue(json, out var existing))
            {
                Lru.Remove(existing);
                Lru.AddFirst(existing);
                return existing.Value.Value;
            }

            var newNode = new System.Collections.Generic.LinkedListNode<(string Key, float[]? Value)>((json, lut));
            Lru.AddFirst(newNode);
            Map[json] = newNode;
            while (Map.Count > MaxEntries)
            {
                var tail = Lru.Last;
                if (tail is null)
                {
                    break;
                }

                Lru.RemoveLast();
                Map.Remove(tail.Value.Key);
            }
        }

        return lut;
    }
}
