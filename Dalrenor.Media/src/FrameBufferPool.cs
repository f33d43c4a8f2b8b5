namespace Dalrenor.Media;

/// <summary>
/// Reuses frame buffers of equal size. Rented frames return their buffer on Dispose; the pool keeps
/// returned buffers up to <see cref="MaxRetainedBytes"/> and lets the rest go to the GC.
/// </summary>
public sealed class FrameBufferPool
{
    private readonly object _gate = new();
    private readonly Dictionary<int, Stack<byte[]>> _free = new();
    private long _retainedBytes;

    public FrameBufferPool(long maxRetainedBytes) => MaxRetainedBytes = maxRetainedBytes;

    public long MaxRetainedBytes { get; set; }

    public VideoFrame Rent(int width, int height, string pixelFormat)
    {
        int length = checked(width * height * 4);
        byte[]? buffer = null;
        lock (_gate)
        {
            if (_free.TryGetValue(length, out var stack) && stack.Count > 0)
            {
                buffer = stack.Pop();
                _retainedBytes -= length;
            }
        }
        return new VideoFrame(width, height, buffer ?? new byte[length], pixelFormat, this);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _free.Clear();
            _retainedBytes = 0;
        }
    }

    internal void Return(byte[] buffer)
    {
        lock (_gate)
        {
            if (_retainedBytes + buffer.Length > MaxRetainedBytes) return;
            if (!_free.TryGetValue(buffer.Length, out var stack)) _free[buffer.Length] = stack = new Stack<byte[]>();
            stack.Push(buffer);
            _retainedBytes += buffer.Length;
        }
    }
}
