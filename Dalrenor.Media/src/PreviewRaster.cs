namespace Dalrenor.Media;

/// <summary>Preview raster sizing.</summary>
public static class PreviewRaster
{
    /// <summary>
    /// Scales <paramref name="width"/>×<paramref name="height"/> down, keeping its aspect, so the longer side is at most
    /// <paramref name="maxDimension"/>; a size already within it is returned as it is.
    /// </summary>
    public static (int Width, int Height) Fit(int width, int height, int maxDimension)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDimension, 1);
        int longest = Math.Max(width, height);
        if (longest <= maxDimension) return (width, height);
        double scale = maxDimension / (double)longest;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
