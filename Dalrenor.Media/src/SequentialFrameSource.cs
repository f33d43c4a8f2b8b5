using System.Collections.Concurrent;
using Dalrenor.Core.Models;
using Dalrenor.Media.Cache;

namespace Dalrenor.Media;

/// <summary>
/// Frame source for playback: keeps an ffmpeg playback decoder open per file and reads it forward, so consecutive
/// requests cost one frame each instead of a process per frame. A request that no open decoder can reach by reading
/// forward (a seek back, or a jump past <see cref="MaxForwardSeconds"/>) starts a decoder at that time. Frames are
/// BGRA, fitted within <see cref="MaxDimension"/>, at <see cref="OutputFps"/>; the file decoded is the source's
/// proxy when the <see cref="ProxySourceSelector"/> has one ready. A still (no duration) is one frame at any time.
/// </summary>
public sealed class SequentialFrameSource : IFrameSource, IDisposable
{
    /// <summary>How far ahead a request may lie and still be reached by reading the open decoder forward.</summary>
    public const double MaxForwardSeconds = 2.0;

    /// <summary>Open decoders per file: the one playing and one prerolled further on.</summary>
    private const int MaxDecodersPerFile = 2;

    private readonly IMediaProbe _probe;
    private readonly FrameBufferPool? _framePool;
    private readonly ProxySourceSelector? _proxies;
    private readonly bool _preferHardware;
    private readonly ConcurrentDictionary<string, MediaProbeResult> _probes = new(StringComparer.OrdinalIgnoreCase);
    private ConcurrentDictionary<string, Lane> _lanes = new(StringComparer.OrdinalIgnoreCase);
    private int _maxDimension;
    private long _uses;
    private bool _disposed;

    public SequentialFrameSource(IMediaProbe? probe = null, FrameBufferPool? framePool = null, int maxDimension = 1280,
        ProxySourceSelector? proxies = null, bool preferHardware = false)
    {
        _probe = probe ?? new FfmpegMediaProbe();
        _framePool = framePool;
        _proxies = proxies;
        _preferHardware = preferHardware;
        MaxDimension = maxDimension;
    }

    /// <summary>Raised when a request that no open decoder could reach opened another decoder of the same file (a seek).</summary>
    public event Action? DecoderRestarted;

    /// <summary>Raised when a preroll opened a decoder and decoded its first frame.</summary>
    public event Action? DecoderPrerolled;

    public FrameRate OutputFps { get; set; } = new(30);

    public int MaxDimension
    {
        get => Volatile.Read(ref _maxDimension);
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            Volatile.Write(ref _maxDimension, value);
        }
    }

    public async Task<VideoFrame> GetFrameAsync(string path, double sourceSeconds, CancellationToken cancellationToken = default)
        => (await UseAsync(path, sourceSeconds, preroll: false, cancellationToken).ConfigureAwait(false))!;

    /// <summary>
    /// Opens a decoder at <paramref name="sourceSeconds"/> ahead of need and decodes its first frame, unless an open
    /// decoder reaches that time by reading forward (it is left where it is, for the frames before).
    /// </summary>
    public async Task PrerollAsync(string path, double sourceSeconds, CancellationToken cancellationToken = default)
    {
        using var frame = await UseAsync(path, sourceSeconds, preroll: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Closes every decoder and forgets the probed files (media may have been relinked or replaced).</summary>
    public void Reset()
    {
        var lanes = Interlocked.Exchange(ref _lanes, new ConcurrentDictionary<string, Lane>(StringComparer.OrdinalIgnoreCase));
        _probes.Clear();
        // A decode in progress keeps its lane's gate; the lane's decoders close once it lets go.
        foreach (var lane in lanes.Values)
            _ = Task.Run(async () =>
            {
                await lane.Gate.WaitAsync().ConfigureAwait(false);
                try { lane.Close(); }
                finally { lane.Gate.Release(); }
            });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Reset();
    }

    private async Task<VideoFrame?> UseAsync(string path, double seconds, bool preroll, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path cannot be null or empty.", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("Media file not found.", path);

        var lane = _lanes.GetOrAdd(path, _ => new Lane());
        await lane.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var decodePath = _proxies is null ? path : await _proxies.SelectAsync(path, cancellationToken).ConfigureAwait(false);
            var probe = await ProbeAsync(decodePath, cancellationToken).ConfigureAwait(false);
            if (!probe.HasVideo || probe.Width is not int width || probe.Height is not int height)
                throw new InvalidOperationException("The media file does not contain a valid video stream.");
            if (probe.DurationSeconds <= 0) seconds = 0;
            var (outWidth, outHeight) = PreviewRaster.Fit(width, height, MaxDimension);
            var rate = OutputFps;

            var cursor = lane.Cursors.FirstOrDefault(c => c.DecodePath == decodePath && c.Rate == rate
                && c.Width == outWidth && c.Height == outHeight && c.Reaches(seconds));
            if (preroll && cursor is not null) return null;
            if (cursor is null)
            {
                bool restarted = lane.Cursors.Count > 0;
                if (lane.Cursors.Count >= MaxDecodersPerFile)
                {
                    var oldest = lane.Cursors.MinBy(c => c.LastUse)!;
                    lane.Cursors.Remove(oldest);
                    oldest.Dispose();
                }
                var (decodedWidth, decodedHeight) = probe.DecodedSize ?? (width, height);
                var decoder = await FfmpegPlaybackDecoder.StartAsync(decodePath, seconds, rate.Numerator, outWidth, outHeight,
                    decodedWidth, decodedHeight, cancellationToken, "bgra", _preferHardware, framePool: _framePool,
                    outputFpsDenominator: rate.Denominator).ConfigureAwait(false);
                cursor = new Cursor(decoder, decodePath, seconds, rate);
                lane.Cursors.Add(cursor);
                if (preroll) DecoderPrerolled?.Invoke();
                else if (restarted) DecoderRestarted?.Invoke();
            }
            cursor.LastUse = Interlocked.Increment(ref _uses);
            try
            {
                return await cursor.ReadAtAsync(seconds, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not EndOfStreamException)
            {
                // A read cut off mid-frame leaves the pipe misaligned: the decoder can't be read on.
                lane.Cursors.Remove(cursor);
                cursor.Dispose();
                throw;
            }
        }
        finally
        {
            lane.Gate.Release();
        }
    }

    private async Task<MediaProbeResult> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        if (_probes.TryGetValue(path, out var cached)) return cached;
        var probe = await _probe.ProbeAsync(path, cancellationToken).ConfigureAwait(false);
        _probes[path] = probe;
        return probe;
    }

    private sealed class Lane
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public List<Cursor> Cursors { get; } = new();

        public void Close()
        {
            foreach (var cursor in Cursors) cursor.Dispose();
            Cursors.Clear();
        }
    }

    /// <summary>One open decoder: frame n of its output lies at StartSeconds + n / Rate.</summary>
    private sealed class Cursor(FfmpegPlaybackDecoder decoder, string decodePath, double startSeconds, FrameRate rate) : IDisposable
    {
        private long _nextIndex;
        private VideoFrame? _last;

        public string DecodePath { get; } = decodePath;
        public FrameRate Rate { get; } = rate;
        public int Width => decoder.Width;
        public int Height => decoder.Height;
        public long LastUse { get; set; }

        private long IndexOf(double seconds) =>
            (long)Math.Round((seconds - startSeconds) * Rate.Numerator / Rate.Denominator, MidpointRounding.AwayFromZero);

        /// <summary>The frame at this time was just read, or lies ahead within reach.</summary>
        public bool Reaches(double seconds)
        {
            var index = IndexOf(seconds);
            return (index == _nextIndex - 1 && _last is not null)
                || (index >= _nextIndex && index - _nextIndex <= MaxForwardSeconds * Rate.FramesPerSecond);
        }

        public async Task<VideoFrame> ReadAtAsync(double seconds, CancellationToken cancellationToken)
        {
            var index = IndexOf(seconds);
            if (index < _nextIndex && _last is not null) return _last.Share();
            try
            {
                for (; _nextIndex < index; _nextIndex++)
                    await decoder.DiscardFrameAsync(cancellationToken).ConfigureAwait(false);
                var frame = await decoder.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
                _nextIndex++;
                _last?.Dispose();
                _last = frame;
                return frame.Share();
            }
            catch (EndOfStreamException) when (_last is not null)
            {
                // Past the file's last frame the picture holds on it.
                return _last.Share();
            }
        }

        public void Dispose()
        {
            decoder.Dispose();
            _last?.Dispose();
        }
    }
}
