using System.Globalization;

namespace Dalrenor.Media;

/// <summary>The ffmpeg filter that sizes decoded video for raw frame output.</summary>
public static class FfmpegVideoFilter
{
    /// <summary>
    /// Scales to <paramref name="width"/>×<paramref name="height"/> and converts to <paramref name="pixelFormat"/>.
    /// A known source size that already matches skips the scaler; zero means unknown.
    /// </summary>
    public static string Convert(int width, int height, int sourceWidth, int sourceHeight, string pixelFormat)
    {
        string format = "format=" + pixelFormat;
        if (sourceWidth == width && sourceHeight == height) return format;
        var c = CultureInfo.InvariantCulture;
        return $"scale={width.ToString(c)}:{height.ToString(c)}:flags=bilinear,{format}";
    }

    /// <summary>The single-frame form of <see cref="Convert"/>, always ending in bgra.</summary>
    public static string BgraConvert(int width, int height, int sourceWidth, int sourceHeight)
        => Convert(width, height, sourceWidth, sourceHeight, "bgra");
}
