using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Dalrenor.Media;

public sealed class FfmpegPlaybackDecoder : IDisposable
{
    /// <summary>
    /// Inbound buffer size of the named pipe that carries the raw frames back
    /// from ffmpeg when the sized transport is requested.
    /// </summary>
    internal const int NamedPipeBufferBytes = 1024 * 1024;

    private static readonly TimeSpan NamedPipeConnectTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan NamedPipeFirstFrameTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PostConnectExitGrace = TimeSpan.FromSeconds(2);

    private readonly Process _process;
    private readonly Stream _stdout;
    private readonly IDisposable? _transportOwner;
    private byte[]? _discard;
    private VideoFrame? _prefetchedFrame;
    private bool _disposed;

    private FfmpegPlaybackDecoder(
        Process process,
        Stream stdout,
        int width,
        int height,
        string pixelFormat,
        FrameTransport transport = FrameTransport.AnonymousPipe,
        string? transportDetail = null,
        IDisposable? transportOwner = null,
        bool transportFellBack = false)
    {
        _process = process;
        _stdout = stdout;
        _transportOwner = transportOwner;
        Width = width;
        Height = height;
        PixelFormat = pixelFormat;
        Transport = transport;
        TransportDetail = transportDetail;
        TransportFellBack = transportFellBack;
    }

    public string PixelFormat { get; }

    /// <summary>What carries the raw frames back — only a decoder that asked for
    /// the named pipe and got it reports that; otherwise the default pipe.</summary>
    public FrameTransport Transport { get; }

    /// <summary>The named pipe's announcement (buffer sizing), or how it switched off.</summary>
    public string? TransportDetail { get; }

    public bool TransportFellBack { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Four bytes per pixel whatever PixelFormat is, so a 1920x1080 frame is 8,294,400 bytes;
    /// checked turns an oversized product into an OverflowException instead of a wrapped length.
    /// </summary>
    public int FrameSize => checked(Width * Height * 4);

    /// <summary>
    /// Optional pool that frames are rented from; without one every frame
    /// gets its own buffer.
    /// </summary>
    public FrameBufferPool? FramePool { get; set; }

    /// <summary>
    /// Starts a decoder. <paramref name="sourceWidth"/>/<paramref name="sourceHeight"/> are the
    /// true stored dimensions when the caller knows them; they let the scaling path choose
    /// between shrinking straight from the source and shrinking from a fast-decoded
    /// half-width stream. They do not change the emitted frame size, and zero means unknown,
    /// in which case the filter falls back to the requested size and stays full-resolution.
    /// </summary>
    public static async Task<FfmpegPlaybackDecoder> StartAsync(
        string path,
        double startSeconds,
        int outputFps,
        int width,
        int height,
        int sourceWidth = 0,
        int sourceHeight = 0,
        CancellationToken cancellationToken = default,
        string pixelFormat = "bgra",
        bool preferHardware = false,
        bool sizedTransport = false,
        FrameBufferPool? framePool = null,
        int outputFpsDenominator = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Media file not found.", path);
        }
        if (outputFps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputFps));
        }
        if (outputFpsDenominator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputFpsDenominator));
        }
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A fractional rate is passed to ffmpeg as numerator/denominator so it stays exact.
        string outputRate = FormatOutputRate(outputFps, outputFpsDenominator);
        if (preferHardware && OperatingSystem.IsWindows())
        {
            FfmpegPlaybackDecoder? hardware = null;
            try
            {
                hardware = await StartWithTransportAsync(
                    path, startSeconds, outputRate, width, height,
                    sourceWidth, sourceHeight, pixelFormat, useHardware: true,
                    sizedTransport, framePool, cancellationToken)
                    .ConfigureAwait(false);
                // Opening the pipe proves only that the child ran. This bounded read admits
                // frame-0 decode failures without consuming the frame.
                using var firstFrame = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                firstFrame.CancelAfter(TimeSpan.FromSeconds(5));
                hardware._prefetchedFrame = await hardware.ReadFrameAsync(firstFrame.Token).ConfigureAwait(false);
                return hardware;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                hardware?.Dispose();
            }
            catch (OperationCanceledException)
            {
                hardware?.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException)
            {
                hardware?.Dispose();
            }
        }

        // Software remains the compatibility fallback when hardware decode is
        // unavailable, opens but cannot deliver a frame, or lacks the filter.
        cancellationToken.ThrowIfCancellationRequested();
        return await StartWithTransportAsync(path, startSeconds, outputRate, width, height, sourceWidth, sourceHeight, pixelFormat, useHardware: false, sizedTransport, framePool, cancellationToken).ConfigureAwait(false);
    }

    static async Task<FfmpegPlaybackDecoder> StartWithTransportAsync(
        string path, double startSeconds, string outputRate, int width, int height,
        int sourceWidth, int sourceHeight, string pixelFormat, bool useHardware,
        bool sizedTransport, FrameBufferPool? framePool, CancellationToken cancellationToken)
    {
        // The named pipe carries the same raw frames as the anonymous pipe —
        // this is transport, not format — only with a larger buffer.
        string? fellBackBecause = null;
        bool fellBack = false;
        if (sizedTransport && OperatingSystem.IsWindows())
        {
            NamedPipeServerStream? server = null;
            Process? process = null;
            try
            {
                string pipeName = "dalrenor-frames-" + Guid.NewGuid().ToString("N");
                // A single, current-user-only instance with a 1 MiB inbound buffer.
                server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance,
                    inBufferSize: NamedPipeBufferBytes,
                    outBufferSize: 0);

                process = StartProcess(
                    path, startSeconds, outputRate, width, height,
                    sourceWidth, sourceHeight, pixelFormat, useHardware, NamedPipeUrl(pipeName));

                // A process that exits before connecting (bad flag, unreadable
                // input) must not be waited on for the whole timeout. Both tasks
                // are observed: the loser of a WhenAny is otherwise an
                // unobserved exception.
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    connect.CancelAfter(NamedPipeConnectTimeout);
                    var connected = Observe(server.WaitForConnectionAsync(connect.Token));
                    var exited = Observe(process.WaitForExitAsync(connect.Token));
                    // The exit task can win the race even when the client connected in the same
                    // instant, so the connected task is rechecked before the early exit is treated
                    // as a failure.
                    if (await Task.WhenAny(connected, exited).ConfigureAwait(false) == exited
                        && exited.IsCompletedSuccessfully
                        && !connected.IsCompletedSuccessfully)
                    {
                        // A zero exit before connecting means ffmpeg ran cleanly but wrote
                        // nothing, which is the same end-of-stream case a seek past the end
                        // produces.
                        throw process.ExitCode != 0
                            ? new InvalidOperationException($"ffmpeg exited with code {process.ExitCode} before opening the pipe")
                            : new EndOfStreamException("ffmpeg produced no frames at this position.");
                    }
                    await connected.ConfigureAwait(false);
                }

                var decoder = new FfmpegPlaybackDecoder(
                    process, server, width, height, pixelFormat,
                    FrameTransport.NamedPipe,
                    $"{NamedPipeBufferBytes / 1024} KiB buffer", server) { FramePool = framePool };

                // Opening the pipe proves only that the child ran. This bounded
                // read of frame 0 surfaces decode failures here, and the frame is
                // kept for the first ReadFrameAsync.
                try
                {
                    using var firstFrame = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    firstFrame.CancelAfter(NamedPipeFirstFrameTimeout);
                    decoder._prefetchedFrame = await decoder.ReadFrameAsync(firstFrame.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Classification waits on the process before Dispose kills it, so the exit
                    // code still tells a bad decode from an empty position.
                    var classified = await ClassifyPostConnectFailureAsync(
                        process, ex, cancellationToken).ConfigureAwait(false);
                    decoder.Dispose();
                    // Both locals are cleared because the decoder now owns them and has disposed
                    // them; the outer catches would otherwise kill and dispose them a second time.
                    process = null;
                    server = null;
                    throw classified;
                }

                return decoder;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                KillQuietly(process);
                server?.Dispose();
                throw;
            }
            catch (EndOfStreamException)
            {
                // A seek past the end yields no frames; this is the ordinary
                // stream-end cause, not a transport failure.
                KillQuietly(process);
                server?.Dispose();
                // fellBack stays false here: the anonymous-pipe retry is still made, but the
                // transport is not reported as having fallen back.
                fellBackBecause = "no frames at this position; the stream is exhausted";
            }
            catch (Exception ex)
            {
                KillQuietly(process);
                server?.Dispose();
                fellBack = true;
                // Reaching this catch with OperationCanceledException means the connect timeout
                // fired, because a caller cancellation is caught above.
                fellBackBecause = ex is OperationCanceledException
                    ? $"ffmpeg did not open the pipe within {NamedPipeConnectTimeout.TotalSeconds:F0}s"
                    : $"{ex.GetType().Name}: {ex.Message}";
            }
        }
        else if (sizedTransport)
        {
            // No capable backend here; the default pipe carries the frames.
            fellBack = true;
            fellBackBecause = "named-pipe transport is Windows-only";
        }

        // Every failed named-pipe attempt, and non-Windows requests, reach this point and start a
        // fresh ffmpeg writing to stdout.
        cancellationToken.ThrowIfCancellationRequested();
        var stdoutProcess = StartProcess(
            path, startSeconds, outputRate, width, height,
            sourceWidth, sourceHeight, pixelFormat, useHardware, "-");
        return new FfmpegPlaybackDecoder(
            stdoutProcess, stdoutProcess.StandardOutput.BaseStream, width, height, pixelFormat,
            FrameTransport.AnonymousPipe, fellBackBecause, transportFellBack: fellBack)
        { FramePool = framePool };
    }

    internal static async Task<Exception> ClassifyPostConnectFailureAsync(
        Process process,
        Exception original,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return original;
        }

        // A timed-out read is an OperationCanceledException; any other exception means the pipe
        // ended or failed before a full frame arrived.
        bool timedOut = original is OperationCanceledException;
        try
        {
            using var grace = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            grace.CancelAfter(PostConnectExitGrace);
            await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return timedOut
                ? new TimeoutException($"ffmpeg opened the pipe but delivered no frame within {NamedPipeFirstFrameTimeout.TotalSeconds:F0}s")
                : new InvalidOperationException("ffmpeg closed the pipe without writing a frame and did not exit");
        }

        int exitCode;
        try
        {
            exitCode = process.ExitCode;
        }
        catch (Exception)
        {
            return original;
        }

        if (exitCode != 0)
        {
            return new InvalidOperationException($"ffmpeg exited with code {exitCode} after opening the pipe without writing a frame");
        }

        // A clean exit after a timed-out read means the position had no frames.
        return timedOut ? new EndOfStreamException("ffmpeg produced no frames at this position.") : original;
    }

    /// <summary>The pipe path \\.\pipe\&lt;name&gt;, built with the platform separator.</summary>
    private static string NamedPipeUrl(string name) =>
        "" + Path.DirectorySeparatorChar + Path.DirectorySeparatorChar + "."
        + Path.DirectorySeparatorChar + "pipe" + Path.DirectorySeparatorChar + name;

    /// <summary>
    /// Attaches a faulted-only continuation that reads Exception, marking the fault as observed so
    /// the losing task of WhenAny does not raise an unobserved-task exception.
    /// </summary>
    static Task Observe(Task task)
    {
        _ = task.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Kills the whole tree, then disposes; every failure is swallowed because this runs only on
    /// paths that are already failing.
    /// </summary>
    static void KillQuietly(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch { }

        try
        {
            process.Dispose();
        }
        catch { }
    }

    /// <summary>ffmpeg's notation for a rational output rate: the numerator alone
    /// when the denominator is 1, otherwise numerator/denominator.</summary>
    internal static string FormatOutputRate(int numerator, int denominator) =>
        denominator == 1
            ? numerator.ToString(CultureInfo.InvariantCulture)
            : numerator.ToString(CultureInfo.InvariantCulture) + "/"
                + denominator.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Emits -ss only for a finite positive time that still shows a nonzero value at millisecond
    /// precision. For example, 0.0004 formats as "0.000" and is dropped, while 12.5 becomes
    /// "12.500".
    /// </summary>
    internal static bool ShouldEmitInputSeek(double seconds, out string formatted)
    {
        if (seconds > 0 && double.IsFinite(seconds))
        {
            // The invariant culture keeps the decimal point a '.', because a comma would be read
            // as something other than a time by ffmpeg.
            string invariant = seconds.ToString("0.000###", CultureInfo.InvariantCulture);
            if (invariant is not "0.000")
            {
                formatted = invariant;
                return true;
            }
        }

        formatted = string.Empty;
        return false;
    }

    private static Process StartProcess(
        string path, double startSeconds, string outputRate, int width, int height,
        int sourceWidth, int sourceHeight, string pixelFormat, bool useHardware, string outputUrl)
    {
        string ffmpegPath = FFmpegResolver.GetFFmpegPath();

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardOutput = outputUrl is "-",
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add("-loglevel");
        psi.ArgumentList.Add("error");
        psi.ArgumentList.Add("-y");
        // -ss goes before -i, so it is an input seek and the filters count time from the point
        // reached.
        if (ShouldEmitInputSeek(startSeconds, out string invariantSeconds))
        {
            psi.ArgumentList.Add("-ss");
            psi.ArgumentList.Add(invariantSeconds);
        }
        if (useHardware)
        {
            // Decode-only hardware acceleration; the filter chain is the same.
            psi.ArgumentList.Add("-hwaccel");
            psi.ArgumentList.Add("d3d11va");
        }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(path);
        psi.ArgumentList.Add("-an");
        psi.ArgumentList.Add("-vf");
        // setpts resets every decoded stream to zero before fps. Source PTS
        // may begin at another origin; the caller's absolute start is the
        // only source-time coordinate that survives the fresh pipe.
        psi.ArgumentList.Add($"setpts=PTS-STARTPTS,fps={outputRate}:start_time=0:round=near,"
            + FfmpegVideoFilter.Convert(width, height, sourceWidth, sourceHeight, pixelFormat));
        psi.ArgumentList.Add("-pix_fmt");
        psi.ArgumentList.Add(pixelFormat);
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("rawvideo");
        psi.ArgumentList.Add(outputUrl);

        var process = new Process { StartInfo = psi };
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("Failed to start ffmpeg process: '" + ffmpegPath + "'");
        }

        // stderr is drained in the background so that a full error pipe cannot block ffmpeg; the
        // text is never read back.
        _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
        return process;
    }

    public async Task<VideoFrame> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // Interlocked.Exchange hands the prefetched frame to exactly one reader, and disposal goes
        // through the same exchange, so the frame is never both returned and disposed.
        if (Interlocked.Exchange(ref _prefetchedFrame, null) is { } prefetched)
        {
            return prefetched;
        }
        var pool = FramePool;
        if (pool is null)
        {
            // Without a pool each frame gets its own buffer.
            var data = new byte[FrameSize];
            await ReadExactAsync(data, FrameSize, cancellationToken).ConfigureAwait(false);
            return new VideoFrame(Width, Height, data, PixelFormat);
        }
        var frame = pool.Rent(Width, Height, PixelFormat);
        // The rented frame's Data must hold at least FrameSize bytes; only the first FrameSize
        // bytes are filled.
        try
        {
            await ReadExactAsync(frame.Data, FrameSize, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            frame.Dispose();
            throw;
        }
        return frame;
    }

    public Task DiscardFrameAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        if (Interlocked.Exchange(ref _prefetchedFrame, null) is { } prefetched)
        {
            // The prefetched frame is the next frame; discarding it releases its buffer.
            prefetched.Dispose();
            return Task.CompletedTask;
        }
        // The scratch buffer is allocated on first use and reused, so skipping frames does not
        // allocate per frame.
        return ReadExactAsync(_discard ??= new byte[FrameSize], FrameSize, cancellationToken);
    }

    /// <summary>
    /// A pipe read may return fewer bytes than asked for, so reads repeat until count bytes arrive.
    /// Zero bytes before that point means the writer closed mid-frame or at the end.
    /// </summary>
    private async Task ReadExactAsync(byte[] buffer, int count, CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < count)
        {
            int read = await _stdout.ReadAsync(buffer.AsMemory(offset, count - offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("ffmpeg playback pipe closed.");
            }
            offset += read;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The prefetched frame is taken with the same exchange that readers use, so it is disposed
        // only if no reader has claimed it.
        Interlocked.Exchange(ref _prefetchedFrame, null)?.Dispose();
        // The process is killed first so it stops writing before its pipes are disposed; each step
        // is guarded so one failure does not skip the rest.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        try { _stdout.Dispose(); } catch { }
        try { _transportOwner?.Dispose(); } catch { }
        try { _process.Dispose(); } catch { }
    }
}
