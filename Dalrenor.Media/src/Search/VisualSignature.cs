/*
 * Reduces a decoded RGBA or BGRA frame to alpha-weighted means of red, green, blue and Rec. 709
 * luminance, a luminance standard deviation, and an eight-bin color mass. It then compares these
 * signatures with each other or with a VisualColor. FromFrame makes two passes over the bytes: the
 * first accumulates weighted sums and divides them by the total alpha, and the second needs that
 * finished mean luminance to compute contrast. DistanceTo blends four distances, each scaled to
 * zero through one, while ColorDistance and DistributionPresence test a single named color.
 * VisualColor.ToDistributionBin defines the bin index that both types share.
 */
using System.Text.Json.Serialization;

namespace Dalrenor.Media.Search;

/// <summary>Compact color, luminance and contrast summary of a decoded frame.</summary>
public sealed class VisualSignature
{
    /// <summary>Number of color distribution quadrants.</summary>
    private const int ColorBins = 8;

    /// <summary>Rec. 709 red coefficient for visual luminance.</summary>
    private const double RedLuma = 0.2126;

    /// <summary>Rec. 709 green coefficient for visual luminance.</summary>
    private const double GreenLuma = 0.7152;

    /// <summary>Rec. 709 blue coefficient for visual luminance.</summary>
    private const double BlueLuma = 0.0722;

    /// <summary>Gets the alpha-weighted red average from zero through one.</summary>
    public double MeanRed { get; set; }

    /// <summary>Gets the alpha-weighted green average from zero through one.</summary>
    public double MeanGreen { get; set; }

    /// <summary>Gets the alpha-weighted blue average from zero through one.</summary>
    public double MeanBlue { get; set; }

    /// <summary>Gets the alpha-weighted luminance average from zero through one.</summary>
    public double MeanLuminance { get; set; }

    /// <summary>Gets the alpha-weighted luminance standard deviation from zero through one.</summary>
    public double LuminanceContrast { get; set; }

    /// <summary>
    /// Gets eight alpha-weighted quadrants of red at or above one half, green at or above one half, and blue at or above one half.
    /// </summary>
    public double[] ColorDistribution { get; set; } = new double[ColorBins];

    /// <summary>Builds a signature from a decoded RGBA or BGRA frame.</summary>
    /// <param name="frame">Decoded frame; fully transparent pixels are ignored.</param>
    public static VisualSignature FromFrame(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "Visual signatures require positive frame dimensions.");
        }
        // Despite its name this counts bytes, four per pixel, so a 2×2 frame gives 16. The checked
        // context makes an oversized product throw OverflowException instead of wrapping to a
        // small or negative bound.
        var pixelCount = checked(frame.Width * frame.Height * 4);
        // Longer buffers are accepted; only the first width×height×4 bytes are read and any
        // trailing bytes are ignored.
        if (frame.Data.Length < pixelCount)
        {
            throw new ArgumentException("Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(frame));
        }

        // Trimming and the ordinal case-insensitive match accept values such as " BGRA ", while
        // the exception message quotes the untrimmed value.
        var pixelFormat = frame.PixelFormat.Trim();
        var rgba = string.Equals(pixelFormat, "rgba", StringComparison.OrdinalIgnoreCase);
        var bgra = string.Equals(pixelFormat, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!rgba && !bgra)
        {
            throw new NotSupportedException($"Visual signatures require RGBA or BGRA frames, not '{frame.PixelFormat}'.");
        }
        // Both layouts keep green at byte 1 and alpha at byte 3, so only the red and blue offsets
        // swap.
        var redOffset = rgba ? 0 : 2;
        var blueOffset = rgba ? 2 : 0;

        var signature = new VisualSignature();
        var weightSum = 0.0;
        // First pass computes the alpha-weighted average color.
        for (var index = 0; index < pixelCount; index += 4)
        {
            // Alpha becomes a weight from zero through one. A pixel with alpha 0 is skipped and
            // adds nothing, while alpha 128 counts about half as much as an opaque pixel.
            var alpha = frame.Data[index + 3] / 255.0;
            if (alpha <= 0)
            {
                continue;
            }
            var red = frame.Data[index + redOffset] / 255.0;
            var green = frame.Data[index + 1] / 255.0;
            var blue = frame.Data[index + blueOffset] / 255.0;
            var pixelLuminance = Luminance(red, green, blue);
            weightSum += alpha;
            signature.MeanRed += red * alpha;
            signature.MeanGreen += green * alpha;
            signature.MeanBlue += blue * alpha;
            signature.MeanLuminance += pixelLuminance * alpha;
            // Each visible pixel adds its alpha to exactly one bin; red 0.8, green 0.2 and blue
            // 0.6 give 4 | 0 | 1 = bin 5.
            signature.ColorDistribution[VisualColor.ToDistributionBin(red, green, blue)] += alpha;
        }
        // With no visible pixel every field stays zero, including all eight bins, and returning
        // here avoids dividing by zero.
        if (weightSum <= 0)
        {
            return signature;
        }
        // Dividing by total alpha turns the sums into weighted means and makes the eight bins sum
        // to one.
        signature.MeanRed /= weightSum;
        signature.MeanGreen /= weightSum;
        signature.MeanBlue /= weightSum;
        signature.MeanLuminance /= weightSum;
        for (var bin = 0; bin < signature.ColorDistribution.Length; bin++)
        {
            signature.ColorDistribution[bin] /= weightSum;
        }

        // The variance needs the finished mean luminance, so it cannot be gathered in the first
        // loop.
        var variance = 0.0;
        // A second pass keeps contrast in the same transparency-weighted domain.
        for (var index = 0; index < pixelCount; index += 4)
        {
            var alpha = frame.Data[index + 3] / 255.0;
            if (alpha <= 0)
            {
                continue;
            }
            var red = frame.Data[index + redOffset] / 255.0;
            var green = frame.Data[index + 1] / 255.0;
            var blue = frame.Data[index + blueOffset] / 255.0;
            var delta = Luminance(red, green, blue) - signature.MeanLuminance;
            variance += delta * delta * alpha;
        }
        // Dividing by total alpha gives the weighted population standard deviation. A frame split
        // evenly between opaque black and opaque white has deltas of 0.5, variance 0.25 and
        // contrast 0.5.
        signature.LuminanceContrast = Math.Sqrt(variance / weightSum);
        return signature;
    }

    /// <summary>Measures signature separation from zero through one; identical signatures return zero.</summary>
    /// <param name="other">Signature compared with this signature.</param>
    public double DistanceTo(VisualSignature other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // RGB distance is normalized by its largest possible value (sqrt(3)) and stays zero through one.
        var colorDistance = Math.Sqrt(Square(MeanRed - other.MeanRed) + Square(MeanGreen - other.MeanGreen) + Square(MeanBlue - other.MeanBlue))
            / Math.Sqrt(3);
        // Mean luminance stays within zero through one because the three luma coefficients sum to
        // one.
        var luminanceDistance = Math.Abs(MeanLuminance - other.MeanLuminance);
        var contrastDistance = Math.Abs(LuminanceContrast - other.LuminanceContrast);
        var colorMassDistance = DistributionDistance(ColorDistribution, other.ColorDistribution);
        // The weights 0.45, 0.15, 0.15 and 0.25 sum to one, so the result stays in zero through
        // one when each term does. For example, a color distance of 0.2 with all other terms zero
        // yields 0.09.
        return colorDistance * 0.45 + luminanceDistance * 0.15 + contrastDistance * 0.15 + colorMassDistance * 0.25;
    }

    /// <summary>Measures differences from zero through one between mean RGB and a named color target.</summary>
    /// <param name="target">Named color being compared with this signature.</param>
    public double ColorDistance(VisualColor target)
    {
        // Only the mean channels are compared, scaled by sqrt(3) as in DistanceTo, so pure black
        // against a white target gives 1. VisualColor is a struct, so there is no null check.
        return Math.Sqrt(
            Square(MeanRed - target.Red)
            + Square(MeanGreen - target.Green)
            + Square(MeanBlue - target.Blue)) / Math.Sqrt(3);
    }

    /// <summary>
    /// Gets the fraction of visible frame pixels in one of the eight quadrant colors.
    /// </summary>
    /// <param name="target">Named color quadrant being measured.</param>
    public double DistributionPresence(VisualColor target)
    {
        var distribution = ColorDistribution;
        // The pattern returns 0 instead of indexing when the settable array has been replaced by
        // null or by an array of another length.
        return distribution is { Length: ColorBins } ? distribution[target.DistributionBin] : 0;
    }

    /// <summary>Returns the mean RGB color as "#RRGGBB".</summary>
    public string MeanColorHex => $"#{ToByte(MeanRed):X2}{ToByte(MeanGreen):X2}{ToByte(MeanBlue):X2}";

    /// <summary>Computes Rec. 709 luminance from normalized RGB channels.</summary>
    /// <param name="red">Red value from zero through one.</param>
    /// <param name="green">Green value from zero through one.</param>
    /// <param name="blue">Blue value from zero through one.</param>
    private static double Luminance(double red, double green, double blue) => red * RedLuma + green * GreenLuma + blue * BlueLuma;
    /// <summary>
    /// Returns half the L1 distance between the bin arrays; all mass in bin 0 against all mass in
    /// bin 7 gives (1 + 1) / 2 = 1. Null or wrongly sized arrays count as fully different.
    /// </summary>
    private static double DistributionDistance(double[] left, double[] right)
    {
        if (left is not { Length: ColorBins } || right is not { Length: ColorBins })
        {
            return 1;
        }
        var absoluteDifference = 0.0;
        for (var index = 0; index < left.Length; index++)
        {
            absoluteDifference += Math.Abs(left[index] - right[index]);
        }
        // Any two normalized 8-bin distributions have a maximum L1 distance of 2.
        return Math.Clamp(absoluteDifference / 2, 0, 1);
    }
    private static double Square(double value) => value * value;
    /// <summary>
    /// Clamps the value to zero through one, scales it by 255 and rounds midpoints away from zero,
    /// so 0.5 becomes 127.5, then 128, and is written as 80 in MeanColorHex.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp((int)Math.Round(Math.Clamp(value, 0, 1) * 255, MidpointRounding.AwayFromZero), 0, 255);
}

/// <summary>A named visual color and its eight-bin quadrant.</summary>
/// <param name="Red">Red channel from zero through one.</param>
/// <param name="Green">Green channel from zero through one.</param>
/// <param name="Blue">Blue channel from zero through one.</param>
public readonly record struct VisualColor(
    [property: JsonPropertyName("red")] double Red,
    [property: JsonPropertyName("green")] double Green,
    [property: JsonPropertyName("blue")] double Blue)
{
    /// <summary>Gets this color's quadrant from zero through seven.</summary>
    public int DistributionBin => ToDistributionBin(Red, Green, Blue);

    /// <summary>Converts normalized RGB components to the eight-bin quadrant index.</summary>
    /// <param name="red">Red channel from zero through one.</param>
    /// <param name="green">Green channel from zero through one.</param>
    /// <param name="blue">Blue channel from zero through one.</param>
    public static int ToDistributionBin(double red, double green, double blue) =>
        (red >= 0.5 ? 4 : 0) | (green >= 0.5 ? 2 : 0) | (blue >= 0.5 ? 1 : 0);
}
