/*
 * Builds text-only clips and rasterizes them once, off-screen, for caption previews. `BuildClip`
 * serializes the style and the optional animation into a clip that lasts one animation loop. The
 * two sizing methods choose a logical canvas and a pixel size from canvas, content and display
 * scale. `RenderAsync` wraps the clip in a single-track timeline and renders it through a new
 * renderer that uses a transparent compositor and a frame source that throws on any media request.
 * `ToPremultipliedBgra` then turns the resulting frame into a premultiplied BGRA buffer.
 */
using System.Text.Json;
using Dalrenor.Core.Models;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Playback;

namespace Dalrenor.Media.Text;

/// <summary>
/// Off-screen rendering of a <see cref="Clip"/> that has no source media, used for
/// caption previews and samples.
/// </summary>
/// <remarks>
/// Renders through <see cref="TimelineFrameRenderer"/> with a transparent
/// compositor, so alpha survives and whatever is drawn underneath shows through.
/// </remarks>
public static class CaptionPreview
{
    /// <summary>One caption phrase used for samples.</summary>
    public const string SampleText = "Captions will look like this";

    /// <summary>Glyph lineup for the style gallery.</summary>
    public const string GallerySample = "Aa Bb Cc";

    /// <summary>
    /// Frames per caption loop.
    /// </summary>
    public const int EntranceLoopFrames = 28;

    /// <summary>
    /// Frames per per-word loop.
    /// </summary>
    public const int PerWordLoopFrames = 54;

    /// <summary>Largest edge the renderer will rasterize to.</summary>
    public const int MaxRenderDimension = 4096;

    /// <summary>
    /// Floor for a caption overlay's effective long edge, in real pixels.
    /// </summary>
    public const int MinOverlayEffectiveLongEdge = 1280;

    /// <summary>
    /// Effective long edge for a caption overlay whose content size is not measured.
    /// </summary>
    public const int FallbackOverlayEffectiveLongEdge = 1920;

    /// <summary>
    /// Loop length for <paramref name="preset"/>: per-word reveals use
    /// <see cref="PerWordLoopFrames"/>, everything else <see cref="EntranceLoopFrames"/>.
    /// </summary>
    public static int LoopFrames(string? preset) =>
        TextAnimation.ModeOf(preset) == TextAnimation.RenderMode.PerWord
            ? PerWordLoopFrames
            : EntranceLoopFrames;

    /// <summary>
    /// A centred overlay box wide enough for a sample phrase.
    /// </summary>
    public static Transform GalleryTransform() => new()
    {
        CenterX = 0.5,
        CenterY = 0.5,
        Width = 0.92,
        Height = 0.55
    };

    /// <summary>
    /// A text clip suitable for <see cref="RenderAsync"/>. The animation is optional
    /// (null previews the static style); the clip lasts one loop of it. Word timings
    /// are cloned onto the clip only when an animation is applied.
    /// </summary>
    public static Clip BuildClip(
        string content,
        TextStyle style,
        Transform transform,
        TextAnimation? animation,
        IReadOnlyList<WordTiming>? wordTimings = null)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(transform);
        // The clip lasts exactly one loop, so rendering frames 0 through `loopFrames` minus 1
        // shows the whole animation once.
        var loopFrames = LoopFrames(animation?.Preset);
        var clip = new Clip
        {
            MediaRef = "",
            MediaType = ClipType.text,
            SourceClipType = ClipType.text,
            StartFrame = 0,
            DurationFrames = loopFrames,
            Opacity = 1,
            TextContent = content ?? "",
            Transform = transform,
            TextStyle = JsonSerializer.SerializeToElement(style, JsonOptions.ForProject)
        };
        // The presets "none" and "off", like an empty or null preset, count as no animation, so
        // `TextAnimation` and `WordTimings` keep their defaults.
        if (animation is { Preset: not null and not "" and not "none" and not "off" })
        {
            clip.TextAnimation = JsonSerializer.SerializeToElement(animation, JsonOptions.ForProject);
            clip.WordTimings = wordTimings is null
                ? null
                : [.. wordTimings.Select(w => w.Clone())];
        }
        return clip;
    }

    /// <summary>
    /// Pixel size to rasterize at: the logical canvas times the display scale,
    /// capped so neither edge exceeds <paramref name="maxDimension"/>.
    /// </summary>
    public static (int Width, int Height) ComputeRenderPixels(
        int logicalWidth,
        int logicalHeight,
        double rasterizationScale,
        int maxDimension = MaxRenderDimension)
    {
        var width = Math.Max(1, logicalWidth);
        var height = Math.Max(1, logicalHeight);
        // A scale that is zero, negative or not finite falls back to 1, and sizes below 1 become
        // 1.
        var scale = rasterizationScale is > 0 and var s && double.IsFinite(s) ? s : 1.0;
        var limit = Math.Max(1, maxDimension);

        var w = width * scale;
        var h = height * scale;
        var largest = Math.Max(w, h);
        // Both edges shrink by the same ratio to keep the aspect; for example, 1920x1080 at scale
        // 2.5 is 4800x2700, and the ratio 4096/4800 gives 4096x2304.
        if (largest > limit)
        {
            var ratio = limit / largest;
            w *= ratio;
            h *= ratio;
        }
        // The clamp absorbs rounding, so neither edge leaves the range 1 to `limit`.
        return (
            Math.Clamp((int)Math.Round(w), 1, limit),
            Math.Clamp((int)Math.Round(h), 1, limit));
    }

    /// <summary>
    /// The canvas to rasterize a caption overlay at, scaled as a whole from
    /// <paramref name="canvasWidth"/> x <paramref name="canvasHeight"/>.
    /// </summary>
    /// <remarks>
    /// With a measured content size the effective long edge in real pixels follows
    /// the content, kept at least <see cref="MinOverlayEffectiveLongEdge"/> (or the
    /// canvas's long edge if smaller) and at most the larger of canvas and content,
    /// capped at <paramref name="maxDimension"/>. Content below 16 pixels or not
    /// finite counts as unmeasured and uses
    /// <see cref="FallbackOverlayEffectiveLongEdge"/>, capped by the canvas.
    /// </remarks>
    public static (int Width, int Height) ComputeOverlayLogicalSize(
        int canvasWidth,
        int canvasHeight,
        double contentWidth,
        double contentHeight,
        double rasterizationScale,
        int maxDimension = MaxRenderDimension)
    {
        // Canvas sizes and the limit are raised to at least 16.
        var width = Math.Max(16, canvasWidth);
        var height = Math.Max(16, canvasHeight);
        var scale = rasterizationScale is > 0 and var s && double.IsFinite(s) ? s : 1.0;
        var limit = Math.Max(16, maxDimension);
        var largest = Math.Max(width, height);

        double effectiveLongEdge;                 // real pixels
        if (contentWidth >= 16 && contentHeight >= 16
            && double.IsFinite(contentWidth) && double.IsFinite(contentHeight))
        {
            // The content's long edge is converted to real pixels; for example, 800x200 at scale 2
            // gives 1600.
            var contentLong = Math.Max(contentWidth, contentHeight) * scale;
            var low = Math.Min(limit, Math.Min(largest, MinOverlayEffectiveLongEdge));
            var high = Math.Min(limit, Math.Max(largest, contentLong));
            // Example: canvas 1920x1080 with content 1600 real pixels gives low 1280 and high
            // 1920, so the effective edge is 1600.
            effectiveLongEdge = Math.Clamp(contentLong, low, high);
        }
        else
        {
            // Example: an unmeasured overlay on a 1920x1080 canvas takes 1920 real pixels.
            effectiveLongEdge = Math.Min(limit, Math.Min(largest, FallbackOverlayEffectiveLongEdge));
        }

        // Dividing by `scale` returns to logical units, so multiplying the result by the same
        // scale gives `effectiveLongEdge` back; for example, 1600 / 2 / 1920 maps 1920x1080 to
        // 800x450.
        var factor = effectiveLongEdge / scale / largest;
        return (
            Math.Clamp((int)Math.Round(width * factor), 1, limit),
            Math.Clamp((int)Math.Round(height * factor), 1, limit));
    }

    /// <summary>
    /// Copies <paramref name="frame"/> into <paramref name="destination"/> as
    /// premultiplied BGRA, swapping channels when the frame is not BGRA. Returns
    /// the number of bytes written.
    /// </summary>
    public static int ToPremultipliedBgra(VideoFrame frame, byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(destination);

        // `checked` throws an `OverflowException` instead of wrapping when `Width * Height * 4`
        // exceeds `int`.
        var expected = checked(frame.Width * frame.Height * 4);
        var copy = Math.Min(expected, Math.Min(frame.Data.Length, destination.Length));
        // Only the first `copy` bytes are cleared; the loop then skips alpha-zero pixels, so those
        // pixels stay all zero.
        Array.Clear(destination, 0, copy);

        var isBgra = string.Equals(frame.PixelFormat, "bgra", StringComparison.OrdinalIgnoreCase);
        var source = frame.Data;
        // `i + 3 < copy` processes whole pixels only, so trailing partial bytes stay cleared.
        for (var i = 0; i + 3 < copy; i += 4)
        {
            var alpha = source[i + 3];
            if (alpha == 0)
            {
                continue;
            }
            // BGRA input keeps every byte in place; any other format swaps bytes 0 and 2, while
            // byte 1 and alpha keep their positions.
            var red = isBgra ? source[i] : source[i + 2];
            var green = source[i + 1];
            var blue = isBgra ? source[i + 2] : source[i];
            // Opaque pixels skip the multiply, because scaling by 255/255 would leave them
            // unchanged.
            if (alpha == byte.MaxValue)
            {
                destination[i] = red;
                destination[i + 1] = green;
                destination[i + 2] = blue;
                destination[i + 3] = byte.MaxValue;
            }
            else
            {
                // Adding 127 before dividing by 255 rounds to nearest; for example, 200 at alpha
                // 128 is 25727 / 255, which gives 100.
                destination[i] = (byte)((red * alpha + 127) / 255);
                destination[i + 1] = (byte)((green * alpha + 127) / 255);
                destination[i + 2] = (byte)((blue * alpha + 127) / 255);
                destination[i + 3] = alpha;
            }
        }
        // Returns the bytes covered, which may be fewer than `Width * Height * 4` when either
        // buffer is shorter.
        return copy;
    }

    /// <summary>
    /// Rasterize <paramref name="clip"/> at <paramref name="frame"/>. The clip is
    /// placed in a one-off timeline of <paramref name="pixelWidth"/> ×
    /// <paramref name="pixelHeight"/>, so <paramref name="frame"/> may run past the
    /// clip's own range.
    /// </summary>
    public static Task<VideoFrame> RenderAsync(
        Clip clip,
        int frame,
        int pixelWidth,
        int pixelHeight,
        int fps = 30,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (pixelWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        }
        if (pixelHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        }

        // The track is typed as video but holds only the text clip; `fps` is clamped to at least
        // 1, and `frame` is not checked against the clip's range.
        var timeline = new Timeline
        {
            Fps = Math.Max(1, fps),
            Width = pixelWidth,
            Height = pixelHeight,
            Tracks = [new Track { Type = ClipType.video, Clips = [clip] }]
        };
        return RenderOnceAsync(timeline, frame, pixelWidth, pixelHeight, cancellationToken);
    }

    // The renderer owns the compositor; dispose it deterministically.
    private static async Task<VideoFrame> RenderOnceAsync(
        Timeline timeline,
        int frame,
        int pixelWidth,
        int pixelHeight,
        CancellationToken cancellationToken)
    {
        // The await stays inside this method so that `using` disposes the renderer only after
        // rendering completes; if `RenderAsync` returned the renderer's task directly, disposal
        // would happen before the render finished.
        using var renderer = new TimelineFrameRenderer(
            TextOnlyFrameSource.Instance,
            null,
            new CpuCompositor(transparent: true));
        return await renderer.RenderAsync(timeline, frame, pixelWidth, pixelHeight, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Text clips never reference media, so a request for a media frame is a
    /// programming error.
    /// </summary>
    private sealed class TextOnlyFrameSource : IFrameSource
    {
        /// <summary>
        /// The class is stateless, so one shared instance serves every render.
        /// </summary>
        public static readonly TextOnlyFrameSource Instance = new();

        /// <summary>
        /// This member is not `async`, so it throws directly at the call instead of returning a
        /// faulted task.
        /// </summary>
        public Task<VideoFrame> GetFrameAsync(
            string path,
            double sourceSeconds,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException(
                "Caption previews render text only; nothing should ask this source for media frames.");
    }
}
