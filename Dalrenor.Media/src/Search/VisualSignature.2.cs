namespace Dalrenor.Media.Search;

/// <summary>Cheap visual fingerprint of a single frame.</summary>
public sealed class VisualSignature
{
    private const double RedLuma = 0.2126, GreenLuma = 0.7152, BlueLuma = 0.0722;

    public double MeanRed { get; set; }
    public double MeanGreen { get; set; }
    public double MeanBlue { get; set; }
    public double MeanLuminance { get; set; }
    public double LuminanceContrast { get; set; }

    /// <summary>Presence of the 8 coarse color directions, each a weighted coverage fraction: a frame is not one
    /// color but a mix, and the mean color alone loses that mix.</summary>
    public double[] ColorDistribution { get; set; } = new double[8];

    /// <summary>Builds a signature from RGBA or BGRA frame bytes (weighted, alpha-aware).</summary>
    public static VisualSignature FromFrame(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frame), "Visual signatures require positive frame dimensions.");
        }

        // Four bytes per pixel; checked makes an oversized frame throw OverflowException instead
        // of wrapping to a small length that would pass the size check.
        var length = checked(frame.Width * frame.Height * 4);
        if (frame.Data.Length < length)
        {
            throw new ArgumentException("Frame data is smaller than its declared RGBA/BGRA dimensions.", nameof(frame));
        }

        var normalized = frame.PixelFormat.Trim();
        var rgba = string.Equals(normalized, "rgba", StringComparison.OrdinalIgnoreCase);
        var bgra = string.Equals(normalized, "bgra", StringComparison.OrdinalIgnoreCase);
        if (!rgba && !bgra)
        {
            throw new NotSupportedException(
                "Visual signatures require RGBA or BGRA frames, not '" + frame.PixelFormat + "'.");
        }

        // RGBA and BGRA share green at offset 1 and alpha at offset 3, so only red and blue swap
        // places.
        var redOffset = rgba ? 0 : 2;
        var blueOffset = rgba ? 2 : 0;
        var signature = new VisualSignature();
        double weightTotal = 0;

        for (var index = 0; index < length; index += 4)
        {
            // Alpha is the pixel's weight: fully transparent pixels are skipped, and a
            // half-transparent pixel counts half in every mean and bin.
            var alpha = frame.Data[index + 3] / 255d;
            if (alpha <= 0)
            {
                continue;
            }

            var red = frame.Data[index + redOffset] / 255d;
            var green = frame.Data[index + 1] / 255d;
            var blue = frame.Data[index + blueOffset] / 255d;
            var luminance = Luminance(red, green, blue);
            weightTotal += alpha;
            signature.MeanRed += red * alpha;
            signature.MeanGreen += green * alpha;
            signature.MeanBlue += blue * alpha;
            signature.MeanLuminance += luminance * alpha;
            signature.ColorDistribution[VisualColor.ToDistributionBin(red, green, blue)] += alpha;
        }

        // A fully transparent frame keeps all means, bins and contrast at zero rather than
        // dividing by zero.
        if (weightTotal <= 0)
        {
            return signature;
        }

        signature.MeanRed /= weightTotal;
        signature.MeanGreen /= weightTotal;
        signature.MeanBlue /= weightTotal;
        signature.MeanLuminance /= weightTotal;
        // After this division the eight bins sum to 1, which DistributionDistance relies on for
        // its 0-1 range.
        for (var bin = 0; bin < signature.ColorDistribution.Length; bin++)
        {
            signature.ColorDistribution[bin] /= weightTotal;
        }

        // A second pass is needed because the variance is taken around the weighted mean
        // luminance, only known after the first pass.
        double variance = 0;
        for (var index = 0; index < length; index += 4)
        {
            var alpha = frame.Data[index + 3] / 255d;
            if (alpha <= 0)
            {
                continue;
            }

            var red = frame.Data[index + redOffset] / 255d;
            var green = frame.Data[index + 1] / 255d;
            var blue = frame.Data[index + blueOffset] / 255d;
            var delta = Luminance(red, green, blue) - signature.MeanLuminance;
            variance += delta * delta * alpha;
        }
        // Contrast is the alpha-weighted standard deviation of luminance; a flat grey frame gives
        // 0.
        signature.LuminanceContrast = Math.Sqrt(variance / weightTotal);

        return signature;
    }

    public double DistanceTo(VisualSignature other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Dividing by sqrt(3), the distance from black to white, keeps the RGB distance in 0-1.
        var normalizedColor = Math.Sqrt(
            Square(MeanRed - other.MeanRed)
            + Square(MeanGreen - other.MeanGreen)
            + Square(MeanBlue - other.MeanBlue)) / Math.Sqrt(3);
        var luminanceDelta = Math.Abs(MeanLuminance - other.MeanLuminance);
        var contrastDelta = Math.Abs(LuminanceContrast - other.LuminanceContrast);
        var distribution = DistributionDistance(ColorDistribution, other.ColorDistribution);

        // The weights sum to 1 and every term is in 0-1, so the result is also in 0-1; e.g. only a
        // 0.2 colour difference gives 0.09.
        return normalizedColor * 0.45 + luminanceDelta * 0.15 + contrastDelta * 0.15 + distribution * 0.25;
    }

    /// <summary>Normalized 0-1 Euclidean RGB distance to one target color — how close this frame is to being it.</summary>
    public double ColorDistance(VisualColor target)
    {
        return Math.Sqrt(
            Square(MeanRed - target.Red)
            + Square(MeanGreen - target.Green)
            + Square(MeanBlue - target.Blue)) / Math.Sqrt(3);
    }

    /// <summary>The fraction of opaque pixels in the target's distribution bin — how much of the frame is that hue.</summary>
    public double DistributionPresence(VisualColor target)
    {
        var bins = ColorDistribution;
        // A replaced or resized distribution counts as no presence rather than throwing.
        return bins is { Length: 8 } ? bins[target.DistributionBin] : 0;
    }

    public string MeanColorHex
    {
        get
        {
            return $"#{ToByte(MeanRed):X2}{ToByte(MeanGreen):X2}{ToByte(MeanBlue):X2}";
        }
    }

    private static double Luminance(double red, double green, double blue)
    {
        return red * RedLuma + green * GreenLuma + blue * BlueLuma;
    }

    /// <summary>L1 distance between normalized distributions: 0 identical, 1 disjoint. A missing or malformed
    /// distribution is maximally distant from everything.</summary>
    private static double DistributionDistance(double[] left, double[] right)
    {
        if (left is not { Length: 8 } || right is not { Length: 8 })
        {
            return 1;
        }

        var total = 0d;
        for (var bin = 0; bin < left.Length; bin++)
        {
            total += Math.Abs(left[bin] - right[bin]);
        }

        // Two normalized distributions differ by at most 2 in L1, so halving maps disjoint to 1;
        // e.g. all mass in bin 0 versus bin 7 gives 2/2 = 1.
        return Math.Clamp(total / 2d, 0, 1);
    }

    private static double Square(double value)
    {
        return value * value;
    }

    private static byte ToByte(double value)
    {
        // Out-of-range means are clamped before scaling, so the hex string always has two digits
        // per channel.
        return (byte)Math.Clamp(Math.Round(Math.Clamp(value, 0, 1) * 255, MidpointRounding.AwayFromZero), 0, 255);
    }
}

/// <summary>An RGB color in 0-1 that knows which of the eight coarse color directions it leans toward.</summary>
public readonly record struct VisualColor(double Red, double Green, double Blue)
{
    /// <summary>The distribution bin (0-7) whose direction this color leans toward: bit 4 = red, 2 = green, 1 = blue.</summary>
    public int DistributionBin => ToDistributionBin(Red, Green, Blue);

    public static int ToDistributionBin(double red, double green, double blue)
    {
        // Each channel splits at 0.5; e.g. (0.9, 0.6, 0.1) gives 4|2 = 6.
        return (red >= 0.5 ? 4 : 0) | (green >= 0.5 ? 2 : 0) | (blue >= 0.5 ? 1 : 0);
    }
}
