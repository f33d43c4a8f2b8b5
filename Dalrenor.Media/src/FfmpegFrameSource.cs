using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenor.Media
{
    /// <summary>
    /// Frame provider retrieving single video frames using an ffmpeg process with rawvideo output
    /// </summary>
    public sealed class FfmpegFrameSource : IFrameSource
    {
        private readonly IMediaProbe _probe;
        private readonly ConcurrentDictionary<string, MediaProbeResult> _probeCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the FfmpegFrameSource class.
        /// </summary>
        /// <param name="probe">Optional custom media probe</param>
        public FfmpegFrameSource(IMediaProbe? probe = null)
        {
            _probe = probe ?? new FfmpegMediaProbe();
        }

        /// <summary>
        /// Clears cached probe results.
        /// </summary>
        public void ClearProbeCache()
        {
            _probeCache.Clear();
        }

        /// <summary>
        /// Retrieves a video frame from the file at the specified time asynchronously by running ffmpeg.
        /// </summary>
        /// <param name="path">The path to the video file.</param>
        /// <param name="sourceSeconds">The source time in seconds.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A task that resolves to a VideoFrame containing the frame pixels in RGBA or BGRA format.</returns>
        public async Task<VideoFrame> GetFrameAsync(string path, double sourceSeconds, CancellationToken cancellationToken = default)
        {
            return await GetFrameAsync(path, sourceSeconds, null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves a preview frame capped to <paramref name="maxDimension"/> on its longest axis, downscaled inside FFmpeg.
        /// </summary>
        public async Task<VideoFrame> GetPreviewFrameAsync(string path, double sourceSeconds, int maxDimension, CancellationToken cancellationToken = default)
        {
            MediaProbeResult probe = await GetProbeAsync(path, cancellationToken).ConfigureAwait(false);
            if (!probe.HasVideo || !probe.Width.HasValue || !probe.Height.HasValue)
            {
                throw new InvalidOperationException("The media file does not contain a valid video stream.");
            }

            (int fitWidth, int fitHeight) = PreviewRaster.Fit(probe.Width.Value, probe.Height.Value, maxDimension);
            // The file-existence and path checks happen inside this call. The probe above runs
            // before them, so a bad path fails in the probe first.
            return await GetFrameAsync(path, sourceSeconds, fitWidth, fitHeight, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves a video frame from the file at the specified time asynchronously by running ffmpeg with a specific output resolution.
        /// </summary>
        /// <param name="path">The path to the video file.</param>
        /// <param name="sourceSeconds">The source time in seconds.</param>
        /// <param name="outputWidth">The desired output frame width in pixels.</param>
        /// <param name="outputHeight">The desired output frame height in pixels.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>A task that resolves to a VideoFrame containing the frame pixels in RGBA or BGRA format.</returns>
        public async Task<VideoFrame> GetFrameAsync(
            string path,
            double sourceSeconds,
            int? outputWidth,
            int? outputHeight,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Media file not found.", path);
            }

            MediaProbeResult probe = await GetProbeAsync(path, cancellationToken).ConfigureAwait(false);
            if (!probe.HasVideo || !probe.Width.HasValue || !probe.Height.HasValue)
            {
                throw new InvalidOperationException("The media file does not contain a valid video stream.");
            }

            // An exact seek past the last frame's start finds nothing: the last picture answers there.
            if (probe.Fps is > 0 && probe.DurationSeconds > 0)
            {
                sourceSeconds = Math.Min(sourceSeconds, probe.DurationSeconds - 1 / probe.Fps.Value);
            }

            int sourceWidth = probe.Width.Value;
            int sourceHeight = probe.Height.Value;

            int width = outputWidth ?? sourceWidth;
            int height = outputHeight ?? sourceHeight;
            if (width <= 0 || height <= 0)
            {
                // The parameter named is the dimension holding the bad value, which may also have
                // come from the probe itself.
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(outputWidth) : nameof(outputHeight));
            }
            // A checked multiply makes an oversized request throw an OverflowException instead of
            // wrapping to a wrong buffer size. Example: 1920 x 1080 x 4 gives 8,294,400 bytes.
            int frameSize = checked(width * height * 4);

            (int decodeWidth, int decodeHeight) = probe.DecodedSize ?? (sourceWidth, sourceHeight);
            // The scale and convert filter runs only when the output size differs from the decoded
            // size. That branch asks for bgra, while the direct path asks for rgba, so the format
            // reported on the frame has to match the chosen branch.
            bool needsGpu = width != decodeWidth || height != decodeHeight;
            string expectedFormat = needsGpu ? "bgra" : "rgba";

            string ffmpegPath = FFmpegResolver.GetFFmpegPath();
            
            // The seek option is left out entirely when ShouldEmitInputSeek declines it, and in
            // that case ffmpeg takes the first frame.
            string ss = FfmpegPlaybackDecoder.ShouldEmitInputSeek(sourceSeconds, out string seekString)
                ? $"-ss {seekString} "
                : "";

            string quotedPath = EscapeArgument(path);
            
            string arguments = needsGpu
                ? $"-hide_banner -loglevel error {ss}-i \"{quotedPath}\" " +
                  $"-frames:v 1 -vf {FfmpegVideoFilter.BgraConvert(width, height, decodeWidth, decodeHeight)} -pix_fmt bgra -f rawvideo -"
                : $"-hide_banner -loglevel error {ss}-i \"{quotedPath}\" " +
                  $"-frames:v 1 -f rawvideo -pix_fmt rgba -";

            using var process = new Process();
            process.StartInfo.FileName = ffmpegPath;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            if (!process.Start())
            {
                throw new InvalidOperationException($"Failed to start ffmpeg process: '{ffmpegPath}'");
            }

            using CancellationTokenRegistration cancellationRegistration = ProcessCancellation.KillOnCancellation(process, cancellationToken);
            using var memoryStream = new MemoryStream(frameSize);

            Task copyTask = process.StandardOutput.BaseStream.CopyToAsync(memoryStream, cancellationToken);
            Task<string> errorTask = process.StandardError.ReadToEndAsync(cancellationToken);

            // Standard output and standard error are already being drained before the wait. If
            // nothing read them, ffmpeg could block on a full pipe and never exit.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await copyTask.ConfigureAwait(false);
            string stderr = await errorTask.ConfigureAwait(false);

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}. Stderr: {stderr}");
            }

            byte[] data = memoryStream.ToArray();
            // Empty output with exit code 0 is treated as a failure, because padding it would
            // return an all-zero frame.
            if (data.Length == 0)
            {
                throw new InvalidOperationException("No frame data was written by ffmpeg.");
            }

            // Short or long output is forced to exactly width * height * 4 bytes, so callers can
            // always index the full frame. Missing bytes stay zero, and extra bytes are dropped.
            if (data.Length < frameSize)
            {
                byte[] padded = new byte[frameSize];
                Buffer.BlockCopy(data, 0, padded, 0, data.Length);
                data = padded;
            }
            else if (data.Length > frameSize)
            {
                byte[] truncated = new byte[frameSize];
                Buffer.BlockCopy(data, 0, truncated, 0, frameSize);
                data = truncated;
            }

            return new VideoFrame(width, height, data, expectedFormat);
        }

        private async Task<MediaProbeResult> GetProbeAsync(string path, CancellationToken cancellationToken)
        {
            // The full path is used as the key, so relative and absolute spellings of the same
            // file share one entry. The comparison is case-insensitive.
            string key = Path.GetFullPath(path);
            if (_probeCache.TryGetValue(key, out MediaProbeResult? cached))
            {
                return cached;
            }

            // Two concurrent misses may both probe the same file. The last result written wins,
            // and that is harmless because both describe the same file.
            MediaProbeResult probe = await _probe.ProbeAsync(path, cancellationToken).ConfigureAwait(false);
            _probeCache[key] = probe;
            return probe;
        }

        private static string EscapeArgument(string value)
        {
            // Before each double quote, doubles any backslashes in front of it and adds one more,
            // so the quote reaches ffmpeg as a literal character under the Windows
            // argument-splitting rules.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Doubles a trailing run of backslashes, because the caller wraps the result in quotes
            // and an odd backslash count there would escape the closing quote. Example: "C:\dir\"
            // becomes "C:\dir\\", so the quoted argument ends in \\" and the path keeps one
            // backslash.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

    }
}
