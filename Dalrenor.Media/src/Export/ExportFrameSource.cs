using System.Collections.Concurrent;
using Dalrenor.Core.IO;

namespace Dalrenor.Media.Export;

/// <summary>How an export's decoders hand frames back: the named pipe's buffer size.</summary>
public static class ExportPipeTransport
{
    public const int BufferBytes = FfmpegPlaybackDecoder.NamedPipeBufferBytes;
}

/// <summary>
/// The frame source of an export: frames are asked for in timeline order, so each video keeps one running decoder and
/// reads it forward, restarting it only on a jump. Stills and anything a decoder cannot deliver go through
/// <see cref="FfmpegFrameSource"/>. Each decoder's transport is reported to <see cref="ExportTransportDiagnostics"/>.
/// </summary>
public sealed class ExportFrameSource : IFrameSource, IDisposable
{
    public const string TransportVariable = "DALRENOR_EXPORT_TRANSPORT";

    private readonly IMediaProbe _probe;
    private readonly FfmpegFrameSource _stills;
    private readonly ConcurrentDictionary<string, MediaProbeResult> _probes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Reader> _readers = new(StringComparer.Ordinal);
    private bool _disposed;

    public ExportFrameSource(IMediaProbe? probe = null)
    {
        _probe = probe ?? new FfmpegMediaProbe();
        _stills = new FfmpegFrameSource(_probe);
    }

    /// <summary>The sized (named-pipe) transport, on Windows unless <c>DALRENOR_EXPORT_TRANSPORT=stdout</c>.</summary>
    public static bool UseSizedTransport() =>
        OperatingSystem.IsWindows() && !string.Equals(EnvCompat.Get(TransportVariable), "stdout", StringComparison.OrdinalIgnoreCase);

    public async Task<VideoFrame> GetFrameAsync(string path, double sourceSeconds, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        string key = Path.GetFullPath(path);
        if (!_probes.TryGetValue(key, out var probe))
            _probes[key] = probe = await _probe.ProbeAsync(path, cancellationToken).ConfigureAwait(false);
        if (!probe.HasVideo || probe.Fps is not > 0 || probe.DurationSeconds <= 0 || probe.Width is not > 0 || probe.Height is not > 0)
            return await _stills.GetFrameAsync(path, sourceSeconds, cancellationToken).ConfigureAwait(false);

        var reader = _readers.GetOrAdd(key, _ => new Reader(probe));
        try
        {
            return await reader.ReadAsync(path, sourceSeconds, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or InvalidOperationException && !cancellationToken.IsCancellationRequested)
        {
            // Past the decodable end, or a decoder that failed: the single-frame path answers.
            return await _stills.GetFrameAsync(path, sourceSeconds, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var reader in _readers.Values) reader.Dispose();
        _readers.Clear();
    }

    /// <summary>One video's forward-reading decoder.</summary>
    private sealed class Reader(MediaProbeResult probe) : IDisposable
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly double _frameSeconds = 1.0 / probe.Fps!.Value;
        private FfmpegPlaybackDecoder? _decoder;
        private double _nextSeconds;

        public async Task<VideoFrame> ReadAsync(string path, double seconds, CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                double half = _frameSeconds / 2;
                // Forward within a second: skip to the frame; anything else restarts the decoder there.
                if (_decoder is null || seconds < _nextSeconds - half || seconds > _nextSeconds + 1)
                    await RestartAsync(path, seconds, cancellationToken).ConfigureAwait(false);
                while (seconds >= _nextSeconds + half)
                {
                    await _decoder!.DiscardFrameAsync(cancellationToken).ConfigureAwait(false);
                    _nextSeconds += _frameSeconds;
                }
                var frame = await _decoder!.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
                _nextSeconds += _frameSeconds;
                return frame;
            }
            catch
            {
                _decoder?.Dispose();
                _decoder = null;
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task RestartAsync(string path, double seconds, CancellationToken cancellationToken)
        {
            _decoder?.Dispose();
            _decoder = null;
            double fps = probe.Fps!.Value;
            // Whole rates go as they are; NTSC-style rates as a /1001 fraction.
            (int numerator, int denominator) = Math.Abs(fps - Math.Round(fps)) < 0.001
                ? ((int)Math.Round(fps), 1)
                : ((int)Math.Round(fps * 1001), 1001);
            var (decodeWidth, decodeHeight) = probe.DecodedSize ?? (probe.Width!.Value, probe.Height!.Value);
            _decoder = await FfmpegPlaybackDecoder.StartAsync(
                path, seconds, numerator, probe.Width!.Value, probe.Height!.Value, decodeWidth, decodeHeight, cancellationToken,
                pixelFormat: "rgba", sizedTransport: UseSizedTransport(), outputFpsDenominator: denominator).ConfigureAwait(false);
            ExportTransportDiagnostics.RecordDecoder(_decoder.Transport, _decoder.TransportDetail, _decoder.TransportFellBack);
            _nextSeconds = seconds;
        }

        public void Dispose() => _decoder?.Dispose();
    }
}
