namespace Dalrenor.Core.Models;

/// <summary>
/// Samples keyframe tracks. Before the first key the first value holds, after the last key the
/// last value holds; between two keys the earlier key's InterpolationOut decides the curve.
/// </summary>
public static class KeyframeMath
{
    public static T Sample<T>(KeyframeTrack<T>? track, int frame, T fallback)
    {
        if (track is not { IsActive: true }) return fallback;
        var keys = track.Keyframes;
        if (frame <= keys[0].Frame) return keys[0].Value;
        if (frame >= keys[^1].Frame) return keys[^1].Value;
        int next = keys.FindIndex(k => k.Frame > frame);
        var a = keys[next - 1];
        var b = keys[next];
        if (a.InterpolationOut == Interpolation.hold) return a.Value;
        double t = (frame - a.Frame) / (double)(b.Frame - a.Frame);
        if (a.InterpolationOut == Interpolation.smooth) t = Smoothstep(t);
        return Lerp(a.Value, b.Value, t);
    }

    public static double Smoothstep(double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        return t * t * (3 - 2 * t);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static T Lerp<T>(T a, T b, double t) => (a, b) switch
    {
        (double x, double y) => (T)(object)Lerp(x, y, t),
        (AnimPair x, AnimPair y) => (T)(object)new AnimPair(Lerp(x.A, y.A, t), Lerp(x.B, y.B, t)),
        (Crop x, Crop y) => (T)(object)new Crop
        {
            Left = Lerp(x.Left, y.Left, t),
            Top = Lerp(x.Top, y.Top, t),
            Right = Lerp(x.Right, y.Right, t),
            Bottom = Lerp(x.Bottom, y.Bottom, t),
        },
        // Values with no blend step from one key to the next.
        _ => t < 1 ? a : b,
    };
}

/// <summary>Conversions between linear gain and decibels.</summary>
public static class VolumeScale
{
    public static double LinearFromDb(double db) => Math.Pow(10, db / 20.0);

    public static double DbFromLinear(double linear) => 20.0 * Math.Log10(linear);

    public static bool IsMuted(double linear) => linear <= 0;
}
