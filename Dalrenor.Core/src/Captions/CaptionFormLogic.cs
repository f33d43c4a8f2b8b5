/*
 * Converts caption form inputs to request values and back. Gap times move between milliseconds and
 * seconds through CaptionSpecBuilder.ClampGapSeconds, counts below one become "no limit", and
 * positions move between normalized 0–1 values and pixels.
 */
namespace Dalrenor.Core.Captions;

using Dalrenor.Core.Models;

public static class CaptionFormLogic
{
    public const int DefaultMaxWords = 4;

    public const int MaxWordsLimit = 50;

    public const int MaxCharactersLimit = 200;

    public const double GapMsDefault = 500.0;

    public const double GapMsMaximum = 2000.0;

    public const double DefaultFontSize = 48.0;

    public const double DefaultCenterX = 0.5;

    public const double DefaultCenterY = 0.9;

    public const string DefaultFontName = "Helvetica-Bold";

    public static double GapMsToSeconds(double milliseconds)
    {
        return CaptionSpecBuilder.ClampGapSeconds(milliseconds / 1000.0);
    }

    public static double GapSecondsToMs(double seconds)
    {
        // The seconds are clamped before scaling, so the milliseconds shown always lie in the
        // clamped range. Where the clamp leaves the value unchanged, 0.4996 s becomes 499.6 and
        // rounds to 500 ms.
        return Math.Round(CaptionSpecBuilder.ClampGapSeconds(seconds) * 1000.0, MidpointRounding.AwayFromZero);
    }

    public static int? UnlimitedOrCount(double value)
    {
        // NaN counts as 0. Halves round up, so 2.5 gives 3, while 0.4 gives 0 and returns null.
        int num = (int)Math.Round(double.IsNaN(value) ? 0.0 : value, MidpointRounding.AwayFromZero);
        if (num < 1)
        {
            return null;
        }

        return num;
    }

    public static double PixelFromNormalized(double normalized, double canvas)
    {
        // A canvas below 1 is treated as 1, so the result never goes negative. For example, 0.9 on
        // a 1080 canvas gives 972.
        return Math.Round(Math.Clamp(normalized, 0.0, 1.0) * Math.Max(1.0, canvas), MidpointRounding.AwayFromZero);
    }

    public static double NormalizedFromPixel(double pixels, double canvas)
    {
        // A zero or negative canvas returns 0 instead of dividing by it.
        if (!(canvas <= 0.0))
        {
            return Math.Clamp(pixels / canvas, 0.0, 1.0);
        }

        return 0.0;
    }
}
