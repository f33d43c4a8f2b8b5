namespace Dalrenor.Media;

/// <summary>
/// One decoded picture: tightly packed 8-bit pixels (4 bytes per pixel for "rgba"/"bgra"), row after row.
/// A frame rented from a <see cref="FrameBufferPool"/> hands its buffer back once it and every share of it are disposed.
/// </summary>
public sealed class VideoFrame : IDisposable
{
    private readonly Lease? _lease;
    private int _disposed;

    private sealed class Lease(FrameBufferPool pool)
    {
        public FrameBufferPool Pool { get; } = pool;
        public int Count = 1;
    }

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
        : this(width, height, data, pixelFormat) => _lease = new Lease(pool);

    private VideoFrame(VideoFrame shared, Lease lease)
        : this(shared.Width, shared.Height, shared.Data, shared.PixelFormat) => _lease = lease;

    public int Width { get; }
    public int Height { get; }
    public byte[] Data { get; }
    public string PixelFormat { get; }

    /// <summary>The frame's pixels: exactly Width × Height × 4 bytes of <see cref="Data"/>.</summary>
    public ReadOnlyMemory<byte> ReadPixels() => Data.AsMemory(0, Math.Min(Data.Length, Width * Height * 4));

    /// <summary>Whether the buffer belongs to a pool.</summary>
    public bool IsPooled => _lease is not null;

    /// <summary>
    /// Another handle on the same pixels, disposed on its own; the pooled buffer goes back when the last handle is disposed.
    /// An unpooled frame has nothing to return, so it is its own share.
    /// </summary>
    public VideoFrame Share()
    {
        if (_lease is null) return this;
        Interlocked.Increment(ref _lease.Count);
        return new VideoFrame(this, _lease);
    }

    public void Dispose()
    {
        if (_lease is null || Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (Interlocked.Decrement(ref _lease.Count) == 0) _lease.Pool.Return(Data);
    }
}
