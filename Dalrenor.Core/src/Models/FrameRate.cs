using System.Globalization;

namespace Dalrenor.Core.Models;

/// <summary>
/// An exact, immutable frame rate such as 24000/1001, never a rounded float.
/// Canonical construction gives every mathematical rate exactly one spelling
/// (30 and 30/1 are the same value), so fingerprints and cache inputs do not
/// drift on a serialization round trip.
/// </summary>
public readonly record struct FrameRate
{
    /// <summary>
    /// The ordinary video cadences a project offers. An arbitrary rate on the
    /// wire is refused by <see cref="TryProjectRate"/> rather than silently
    /// accepted and failing only at export time.
    /// </summary>
    public static IReadOnlyList<FrameRate> ProjectPresets { get; } =
    [
        new(24000, 1001), new(24, 1), new(25, 1), new(30000, 1001),
        new(30, 1), new(50, 1), new(60000, 1001), new(60, 1),
    ];

    public int Numerator { get; }
    public int Denominator { get; }

    public FrameRate(int numerator, int denominator = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(denominator);
        // Euclid's algorithm; 60000/2002 reduces to 30000/1001, so each rate has one spelling.
        var gcd = numerator;
        var rest = denominator;
        while (rest != 0)
            (gcd, rest) = (rest, gcd % rest);
        Numerator = numerator / gcd;
        Denominator = denominator / gcd;
    }

    /// <summary>
    /// Reducing an integer gives 1/1, so <c>FrameRate f = 30;</c> is 30 fps
    /// exactly. Only integer rates convert implicitly; 29.97 must stay explicit.
    /// </summary>
    public static implicit operator FrameRate(int wholeRate) => new(wholeRate);

    public double FramesPerSecond => (double)Numerator / Denominator;

    /// <summary>Whole frames per second, rounded; 23.976 and 24.00 are both 24.</summary>
    public int Nominal => (int)Math.Round(FramesPerSecond, MidpointRounding.AwayFromZero);

    /// <summary>NTSC drop-frame adjusts only the 29.97/59.94 (/1001) cadences.</summary>
    public bool SupportsDropFrame =>
        Denominator == 1001 && (Numerator == 30000 || Numerator == 60000);

    public string Expression => Denominator == 1
        ? Numerator.ToString(CultureInfo.InvariantCulture)
        : FormattableString.Invariant($"{Numerator}/{Denominator}");

    public string Label => FramesPerSecond.ToString("0.###", CultureInfo.InvariantCulture);

    public double SecondsForFrames(double frames) => frames * Denominator / Numerator;

    /// <summary>Source seconds onto the timeline's frame grid.</summary>
    public double FramesForSeconds(double seconds) => seconds * Numerator / Denominator;

    /// <summary>
    /// The label frame SMPTE assigns to <paramref name="frame"/>. Drop-frame
    /// timecode skips the first two labels at the start of each minute except
    /// every tenth minute, keeping the label true to real elapsed time.
    /// </summary>
    internal static long TimecodeLabelFrame(int frame, int nominal, bool dropFrame)
    {
        long elapsed = Math.Max(0, frame);
        // Non-drop or a nominal rate that is not a multiple of 30 counts labels one to one.
        if (!dropFrame || nominal <= 0 || nominal % 30 != 0)
            return elapsed;
        // At 30 fps drop is 2 and at 60 fps it is 4, which keeps two labels per field.
        var drop = nominal / 15;                 // two labels, per field
        var perMinute = nominal * 60 - drop;     // a dropped minute
        // At 30 fps: perMinute is 1798 and perTenMinutes is 17982, because only nine of ten
        // minutes drop.
        var perTenMinutes = nominal * 600 - 9 * drop;
        var withinTen = elapsed % perTenMinutes;
        // Example at 30 fps: frame 1800 gives withinTen minus 2 equals 1798, one perMinute, so the
        // label is 1802, which reads as 00:01:00;02.
        return elapsed + 9L * drop * (elapsed / perTenMinutes)
                       + drop * (Math.Max(0L, withinTen - drop) / perMinute);
    }

    /// <summary>Floor-convert a frame count to the cadence it would land on.</summary>
    public int ConvertFramesFloor(int frames, FrameRate target) =>
        checked((int)FloorDiv((long)frames * Denominator * target.Numerator,
            (long)Numerator * target.Denominator));

    private static long FloorDiv(long dividend, long divisor)
    {
        var quotient = dividend / divisor;
        return dividend % divisor != 0 && (dividend < 0) != (divisor < 0) ? quotient - 1 : quotient;
    }

    /// <summary>
    /// The source sample at which a frame starts, rounded half-up. The rounding
    /// happens once per frame instead of accumulating a half sample every ten
    /// frames at 44.1 kHz; the next frame's start is exact, so no audio is
    /// skipped or doubled across a boundary.
    /// </summary>
    public long SampleOffset(int frame, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Numerator);
        // Int128 keeps frame times rate times denominator from overflowing; at 48 kHz and /1001
        // that is about 4.8e7 per frame.
        var scaled = (Int128)frame * sampleRate * Denominator;
        // Rounding on the absolute value keeps halves rounding away from zero for negative frames
        // too; example: frame 1 at 44100 over 30 gives 1470.
        var half = (Int128.Abs(scaled) + Numerator / 2) / Numerator;
        return (long)(scaled < 0 ? -half : half);
    }

    /// <summary>
    /// The preset whose frames-per-second matches a project number. Preset
    /// rates match exactly or as rounded to three decimals, such as 23.976.
    /// </summary>
    public static bool TryFromProjectFps(double fps, out FrameRate rate)
    {
        rate = default;
        if (!double.IsFinite(fps) || fps is < 1 or > 120)
            return false;
        // Whole numbers go only to integer rates, so 24.0 never maps to 24000/1001.
        if (fps == Math.Truncate(fps))
            return TryProjectRate((int)fps, 1, out rate);
        foreach (var preset in ProjectPresets)
        {
            if (preset.Denominator != 1
                && (fps == preset.FramesPerSecond || fps == Math.Round(preset.FramesPerSecond, 3)))
            {
                rate = preset;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Restores a stored rate, falling back to its integer frame count when the
    /// exact ratio is absent or was damaged: a corrupt file must never invent an
    /// unchosen 29.97 timeline over one recorded at 30.
    /// </summary>
    public static FrameRate FromStored(int nominal, int? numerator, int? denominator) =>
        numerator is { } n && denominator is { } d
        && TryProjectRate(n, d, out var rate) && rate.Nominal == nominal
            ? rate
            : new(Math.Max(1, nominal), 1);

    /// <summary>
    /// Admits only cadences a project may actually hold: integer rates from
    /// 1 to 120 fps and the /1001 NTSC family. Everything else is refused, so
    /// the exact-rate wire command cannot mint an arbitrary timeline.
    /// </summary>
    public static bool TryProjectRate(int numerator, int denominator, out FrameRate rate)
    {
        rate = default;
        if (numerator <= 0 || denominator <= 0)
            return false;
        var candidate = new FrameRate(numerator, denominator);
        // Numerator and denominator are reduced here, so 60/2 is admitted as 30/1.
        var integerRate = candidate.Denominator == 1 && candidate.Numerator is >= 1 and <= 120;
        var ntsc = candidate.Denominator == 1001
            && candidate.Numerator is 24000 or 30000 or 60000;
        if (!integerRate && !ntsc)
            return false;
        rate = candidate;
        return true;
    }
}
