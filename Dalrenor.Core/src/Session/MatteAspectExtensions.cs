/*
 * Keeps each matte aspect's wire name and width-to-height ratio in one table, which parsing,
 * formatting and sizing all read. The Project row has ratio 0, which means the canvas size is used
 * as is.
 */
namespace Dalrenor.Core.Session;

/// <summary>Wire names and pixel sizes of matte aspects.</summary>
public static class MatteAspectExtensions
{
    private static readonly (MatteAspect Aspect, string Wire, double Ratio)[] Table =
    [
        (MatteAspect.Project, "Project", 0),
        (MatteAspect.SixteenNine, "16:9", 16.0 / 9.0),
        (MatteAspect.NineSixteen, "9:16", 9.0 / 16.0),
        (MatteAspect.OneOne, "1:1", 1.0),
        (MatteAspect.FourThree, "4:3", 4.0 / 3.0),
        (MatteAspect.NineFourteen, "9:14", 9.0 / 14.0),
        (MatteAspect.TwoPointFourOne, "2.4:1", 2.4),
    ];

    public static bool TryParse(string? wire, out MatteAspect aspect)
    {
        foreach (var row in Table)
        {
            // Input is trimmed and matched without regard to case. A null or unknown name returns
            // false with aspect set to Project.
            if (string.Equals(row.Wire, wire?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                aspect = row.Aspect;
                return true;
            }
        }
        aspect = MatteAspect.Project;
        return false;
    }

    public static string ToWire(this MatteAspect aspect) => Table.First(row => row.Aspect == aspect).Wire;

    /// <summary>
    /// The canvas size for Project; otherwise the aspect at the canvas's short side, in even pixels.
    /// </summary>
    public static (int width, int height) PixelSize(this MatteAspect aspect, int canvasWidth, int canvasHeight)
    {
        double ratio = Table.First(row => row.Aspect == aspect).Ratio;
        // For a 1920×1080 canvas and 9:16, the short side is 1080 and the ratio is 0.5625, giving
        // 1080×1920. For 16:9 on 1080×1920, the result is 1920×1080.
        if (ratio <= 0) return (canvasWidth, canvasHeight);
        int shortSide = Math.Min(canvasWidth, canvasHeight);
        return ratio >= 1
            ? (Even(shortSide * ratio), Even(shortSide))
            : (Even(shortSide), Even(shortSide / ratio));
    }

    /// <summary>
    /// The value is rounded to the nearest even count, with a floor of 2. For example, 607.5
    /// becomes 303.75 halves, which rounds to 304 and gives 608.
    /// </summary>
    private static int Even(double pixels) => Math.Max(2, (int)Math.Round(pixels / 2) * 2);
}
