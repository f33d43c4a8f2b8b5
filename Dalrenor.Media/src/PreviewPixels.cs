namespace Dalrenor.Media;

/// <summary>Pixel conversion for presenting decoded frames, which the preview shows as BGRA.</summary>
public static class PreviewPixels
{
    /// <summary>Writes <paramref name="frame"/>'s pixels as BGRA into <paramref name="bgra"/> (Width × Height × 4 bytes).</summary>
    public static void CopyToBgra(VideoFrame frame, Span<byte> bgra)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var pixels = frame.ReadPixels().Span;
        if (bgra.Length < pixels.Length) throw new ArgumentException("The target is smaller than the frame.", nameof(bgra));
        pixels.CopyTo(bgra);
        if (string.Equals(frame.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase)) return;
        if (!string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Pixel format '{frame.PixelFormat}' can't be shown.");
        for (int i = 0; i < pixels.Length; i += 4)
            (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
    }
}
