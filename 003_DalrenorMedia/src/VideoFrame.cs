namespace Dalrenor.Media;

/// <summary>
/// One decoded picture: tightly packed 8-bit pixels (4 bytes per pixel for "rgba"/"bgra"), row after row.
/// A frame rented from a <see cref="FrameBufferPool"/> hands its buffer back when disposed.
/// </summary>
public sealed class VideoFrame : IDisposable
{
    private FrameBufferPool? _pool;

    public VideoFrame(int width, int height, byte[] data, string pixelFormat)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(pixelFormat);
        Width = width;
        Height = height;
        Data = data;
        PixelFormat = pixelFormat;
    }

    internal VideoFrame(int width, int height, byte[] data, string pixelFormat, FrameBufferPool pool)
        : this(width, height, data, pixelFormat) => _pool = pool;

    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }
    public string PixelFormat { get; }

    /// <summary>The frame's pixels: exactly Width × Height × 4 bytes of <see cref="Data"/>.</summary>
    public ReadOnlyMemory<byte> ReadPixels() => Data.AsMemory(0, Math.Min(Data.Length, Width * Height * 4));

    public void Dispose() => Interlocked.Exchange(ref _pool, null)?.Return(Data);
}
