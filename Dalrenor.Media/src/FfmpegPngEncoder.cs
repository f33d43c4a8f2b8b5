/*
 * Turns media into image bytes by running the FFmpeg executable found by FFmpegResolver as a child
 * process and collecting its standard output in memory. ExtractAsync has FFmpeg decode one frame
 * from a file on disk. EncodeStillAsync, which EncodeAsync calls for PNG with alpha, pipes a
 * rendered frame's raw RGBA pixels into FFmpeg's standard input and reads back one PNG or JPEG.
 * Both paths start reading output and errors before waiting for exit, kill the process when the
 * token is cancelled, and throw InvalidOperationException on a non-zero exit code or empty output.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core;
using Dalrenor.Core.Export;

namespace Dalrenor.Media;

/// <summary>
/// Decodes a single frame from any media file to a PNG via FFmpeg.
/// </summary>
public static class FfmpegPngEncoder
{
    /// <summary>
    /// Extract a single decoded frame from a video (or the first frame of an image). Pure I/O — no GPU work.
    /// </summary>
    public static async Task<byte[]> ExtractAsync(
        string mediaPath,
        double sourceSeconds,
        int maxDimension = 640,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(mediaPath))
            throw new ArgumentException("Path is required.", nameof(mediaPath));
        if (!System.IO.File.Exists(mediaPath))
            throw new System.IO.FileNotFoundException("Media file not found.", mediaPath);
        if (maxDimension <= 0) throw new ArgumentOutOfRangeException(nameof(maxDimension));

        var ffmpeg = FFmpegResolver.GetFFmpegPath();
        // When FfmpegPlaybackDecoder declines to emit a seek, no -ss is passed and decoding starts
        // at the first frame.
        var ss = FfmpegPlaybackDecoder.ShouldEmitInputSeek(sourceSeconds, out var seekText)
            ? seekText
            : null;

        // Caps the width at maxDimension without upscaling, and -2 keeps the aspect ratio with an
        // even height: 1920x1080 with 640 becomes 640x360, while a 320-wide source stays 320. The
        // quotes keep the comma inside min from being read as a filter separator.
        var vf = $"scale='min({maxDimension},iw)':'-2'";

        var pi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        pi.ArgumentList.Add("-y");
        if (ss != null)
        {
            // Placed before -i, so FFmpeg seeks the input rather than decoding and discarding
            // frames up to that point.
            pi.ArgumentList.Add("-ss");
            pi.ArgumentList.Add(ss);
        }
        pi.ArgumentList.Add("-i");
        pi.ArgumentList.Add(mediaPath);
        pi.ArgumentList.Add("-frames:v");
        pi.ArgumentList.Add("1");
        pi.ArgumentList.Add("-vf");
        pi.ArgumentList.Add(vf);
        pi.ArgumentList.Add("-f");
        // image2pipe with the png codec writes the encoded image to pipe:1, which is standard
        // output, so no temporary file is needed.
        pi.ArgumentList.Add("image2pipe");
        pi.ArgumentList.Add("-c:v");
        pi.ArgumentList.Add("png");
        pi.ArgumentList.Add("pipe:1");

        using var process = Process.Start(pi) ?? throw new InvalidOperationException(
            "Failed to start FFmpeg for frame extraction.");
        using var cancellation = ProcessCancellation.KillOnCancellation(process, cancellationToken);

        using var pngOut = new System.IO.MemoryStream();
        // Standard output and standard error are drained concurrently before waiting for exit, so
        // FFmpeg cannot stall on a full pipe.
        var copyTask = process.StandardOutput.BaseStream.CopyToAsync(pngOut, cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await copyTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // The message includes at most the first 300 characters of stderr.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"FFmpeg frame extraction failed (exit {process.ExitCode}): {stderr[..Math.Min(stderr.Length, 300)]}");

        var png = pngOut.ToArray();
        if (png.Length == 0)
            throw new InvalidOperationException("FFmpeg produced no frame data.");
        return png;
    }
    /// <summary>
    /// Encode a frame to PNG, keeping its alpha channel.
    /// </summary>
    public static Task<byte[]> EncodeAsync(
        VideoFrame frame,
        CancellationToken cancellationToken = default)
        => EncodeStillAsync(frame, StillImageFormat.Png, cancellationToken: cancellationToken, preserveAlpha: true);

    /// <summary>
    /// Encode a rendered frame to a still image. JPEG is written with full-range values;
    /// PNG preserves an explicit alpha channel when requested.
    /// </summary>
    public static async Task<byte[]> EncodeStillAsync(
        VideoFrame frame,
        StillImageFormat format,
        int codedWidth = 0,
        int codedHeight = 0,
        CancellationToken cancellationToken = default,
        bool preserveAlpha = false)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Zero or negative sizes mean the frame's own size; a larger size pads the frame; a
        // smaller size is rejected below.
        if (codedWidth <= 0) codedWidth = frame.Width;
        if (codedHeight <= 0) codedHeight = frame.Height;
        if (codedWidth < frame.Width || codedHeight < frame.Height)
            throw new ArgumentOutOfRangeException(nameof(codedWidth),
                "Target still size cannot be smaller than the rendered frame.");

        var rgba = ToRgba(frame);

        // Tag the input as full-range sRGB and center it with black padding when the target is larger.
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        // Declares the piped RGB as BT.709 primaries, sRGB transfer and full range, so later
        // conversions do not treat it as limited-range video.
        var vf = "setparams=color_primaries=bt709:color_trc=iec61966-2-1:colorspace=gbr:range=full";
        if (codedWidth != frame.Width || codedHeight != frame.Height)
        {
            // Integer division puts any odd pixel on the right or bottom: a frame 1917 wide coded
            // at 1920 gives left 1, leaving 2 on the right.
            int left = (codedWidth - frame.Width) / 2;
            int top = (codedHeight - frame.Height) / 2;
            vf += $",pad={codedWidth.ToString(ic)}:{codedHeight.ToString(ic)}:{left.ToString(ic)}:{top.ToString(ic)}:color=black";
        }

        string codec;
        if (format == StillImageFormat.Jpeg)
        {
            // Converts to full-range BT.601 YUV 4:4:4, so JPEG chroma is not subsampled; -q:v 2
            // sits at the high-quality end of the mjpeg scale.
            vf += ",scale=in_range=full:out_color_matrix=bt601:out_range=full,format=yuvj444p";
            codec = "-c:v mjpeg -q:v 2 -pix_fmt yuvj444p";
        }
        else if (preserveAlpha)
        {
            vf += ",format=rgba";
            codec = "-c:v png -pix_fmt rgba";
        }
        else
        {
            vf += ",format=rgb24";
            codec = "-c:v png -pix_fmt rgb24";
        }
        var ffmpeg = FFmpegResolver.GetFFmpegPath();
        // The input is read as raw RGBA at the frame's own size, so FFmpeg takes Width×Height×4
        // bytes from standard input as one frame.
        var args =
            $"-hide_banner -nostats -loglevel error -y " +
            $"-f rawvideo -pix_fmt rgba -s {frame.Width.ToString(ic)}x{frame.Height.ToString(ic)} -i pipe:0 " +
            $"-vf \"{vf}\" -frames:v 1 -f image2pipe {codec} pipe:1";

        var pi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = args,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var encoderName = format == StillImageFormat.Jpeg ? "JPEG" : "PNG";
        using var process = Process.Start(pi) ?? throw new InvalidOperationException(
            $"Failed to start FFmpeg for {encoderName} encoding.");
        using var cancellation = ProcessCancellation.KillOnCancellation(process, cancellationToken);

        using var imageOut = new System.IO.MemoryStream();
        var copyTask = process.StandardOutput.BaseStream.CopyToAsync(imageOut, cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        // The output copy task already runs, so FFmpeg's result drains while the pixels are being
        // written.
        await process.StandardInput.BaseStream.WriteAsync(rgba.AsMemory(0, rgba.Length), cancellationToken).ConfigureAwait(false);
        // Closing standard input signals end of input; without it FFmpeg would keep waiting and
        // the exit wait would not complete.
        process.StandardInput.Close();
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await copyTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"FFmpeg {encoderName} encode failed (exit {process.ExitCode}): {stderr[..Math.Min(stderr.Length, 300)]}");

        var png = imageOut.ToArray();
        if (png.Length == 0) throw new InvalidOperationException($"FFmpeg produced no {encoderName} data.");
        return png;
    }

    /// <summary>
    /// Produces tightly packed RGBA bytes. An RGBA frame of exact length is returned as its own
    /// array; otherwise the prefix is copied. BGRA is converted by swapping bytes 0 and 2 of each
    /// pixel. Any other format throws.
    /// </summary>
    private static byte[] ToRgba(VideoFrame frame)
    {
        // Tightly packed RGBA size, clamped to the data actually available.
        int expected = checked(frame.Width * frame.Height * 4);
        // Example: a 2x1 frame needs 8 bytes; with 10 bytes of data only the first 8 are used, and
        // with 6 bytes expected drops to 6.
        if (expected > frame.Data.Length) expected = frame.Data.Length;
        if (string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase))
        {
            if (expected == frame.Data.Length) return frame.Data;
            var copy = new byte[expected];
            Buffer.BlockCopy(frame.Data, 0, copy, 0, expected);
            return copy;
        }
        if (!string.Equals(frame.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(
                $"PNG encoding expects an RGBA or BGRA frame, not '{frame.PixelFormat}'.");
        var out_ = new byte[expected];
        var src = frame.Data;
        // The i + 3 bound skips a partial trailing pixel. With expected 10, pixels start at 0 and
        // 4, and bytes 8 and 9 stay zero.
        for (int i = 0; i + 3 < expected; i += 4)
        {
            out_[i] = src[i + 2];
            out_[i + 1] = src[i + 1];
            out_[i + 2] = src[i];
            out_[i + 3] = src[i + 3];
        }
        return out_;
    }
}
