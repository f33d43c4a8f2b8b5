/*
 * Renders one frame of a Lottie file through the ThorVG engine and saves it as a JPEG thumbnail.
 * GenerateAsync validates its arguments and then calls RenderCompositedFrame. That method inspects
 * the animation size, derives an even target size within fixed bounds, renders the frame and
 * flattens it onto a fixed solid color. On Windows the frame is encoded with GDI+ on a worker
 * thread. On other systems the frame goes to the FFmpeg-backed still encoder and the returned
 * bytes are written to disk.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Versioning;
using Dalrenor.Core.Export;

namespace Dalrenor.Media.Lottie;

public sealed class LottieThumbnailGenerator
{
    private const int MaxThumbnailDimension = 4096;

    /// <summary>
    /// Falls back to the shared engine instance when the constructor receives none.
    /// </summary>
    private readonly ThorVgLottieEngine _engine;

    public LottieThumbnailGenerator(ThorVgLottieEngine? engine = null)
    {
        _engine = engine ?? ThorVgLottieEngine.Shared;
    }

    public async Task GenerateAsync(
        string mediaPath,
        double sourceSeconds,
        int height,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(mediaPath))
        {
            throw new ArgumentException("Media path is required.", nameof(mediaPath));
        }
        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Height must be positive.");
        }
        if (string.IsNullOrEmpty(outputPath))
        {
            throw new ArgumentException("Output path is required.", nameof(outputPath));
        }
        if (!File.Exists(mediaPath))
        {
            throw new FileNotFoundException("Lottie file not found.", mediaPath);
        }

        // Cancellation is polled only at fixed points: here, at the start of the worker delegate
        // and after the engine render.
        cancellationToken.ThrowIfCancellationRequested();

        if (OperatingSystem.IsWindows())
        {
            await Task.Run(
                    () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The composited frame is disposed when the delegate ends, after the JPEG
                        // has been saved.
                        using var composited = RenderCompositedFrame(mediaPath, sourceSeconds, height, cancellationToken);
                        EnsureParentDirectory(outputPath);
                        SaveRgbaAsJpegWindows(composited, outputPath);
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Non-Windows fallback: still valid JPEG bytes, just routed through FFmpeg.
        using var fallbackComposited = RenderCompositedFrame(mediaPath, sourceSeconds, height, cancellationToken);
        EnsureParentDirectory(outputPath);
        var bytes = await FfmpegPngEncoder.EncodeStillAsync(
                fallbackComposited,
                StillImageFormat.Jpeg,
                fallbackComposited.Width,
                fallbackComposited.Height,
                cancellationToken,
                false)
            .ConfigureAwait(false);
        await File.WriteAllBytesAsync(outputPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    private VideoFrame RenderCompositedFrame(
        string mediaPath,
        double sourceSeconds,
        int height,
        CancellationToken cancellationToken)
    {
        var metadata = _engine.Inspect(mediaPath);
        // A zero metadata height is treated as 1, which avoids dividing by zero.
        var aspect = (double)metadata.Width / Math.Max(1, metadata.Height);
        var targetHeight = Math.Clamp(height, 2, MaxThumbnailDimension);
        var targetWidth = Math.Clamp((int)Math.Round(targetHeight * aspect), 2, MaxThumbnailDimension);
        // Both dimensions are rounded up to even numbers, and the 4096 cap is itself even. For a
        // 1920x1080 animation at height 181, the width is round(181 x 1.778) = 322 and the height
        // then becomes 182. The width is therefore derived from the height before it is made even.
        if ((targetWidth & 1) == 1)
        {
            targetWidth = Math.Min(MaxThumbnailDimension, targetWidth + 1);
        }
        if ((targetHeight & 1) == 1)
        {
            targetHeight = Math.Min(MaxThumbnailDimension, targetHeight + 1);
        }

        // Negative seek times are clamped to zero before rendering.
        using var frame = _engine.RenderFrame(
            mediaPath,
            Math.Max(0.0, sourceSeconds),
            targetWidth,
            targetHeight);
        cancellationToken.ThrowIfCancellationRequested();
        // The render is flattened onto a fixed opaque color, so the JPEG step can drop alpha
        // without losing visible content.
        return ThorVgLottieEngine.CompositeOverSolid(frame, 24, 25, 30);
    }

    private static void EnsureParentDirectory(string outputPath)
    {
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void SaveRgbaAsJpegWindows(VideoFrame rgba, string outputPath)
    {
        var width = rgba.Width;
        var height = rgba.Height;
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, width, height);
        var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var src = rgba.Data;
            // One reusable row buffer is filled per scanline and copied to Scan0 plus y times
            // Stride, because GDI+ rows may be padded beyond width times 4 bytes.
            var row = new byte[width * 4];
            for (var y = 0; y < height; y++)
            {
                var srcRow = y * width * 4;
                for (var x = 0; x < width; x++)
                {
                    var s = srcRow + x * 4;
                    var d = x * 4;
                    // Source bytes are read as R, G, B, A and written in the B, G, R, A memory
                    // order of Format32bppArgb, with alpha forced to opaque.
                    row[d]     = src[s + 2];
                    row[d + 1] = src[s + 1];
                    row[d + 2] = src[s];
                    row[d + 3] = 0xFF;
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        // When no JPEG codec is registered, the bitmap is saved with default JPEG settings instead
        // of quality 90.
        var jpegEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
        if (jpegEncoder is null)
        {
            bitmap.Save(outputPath, ImageFormat.Jpeg);
            return;
        }

        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
        bitmap.Save(outputPath, jpegEncoder, parameters);
    }
}
