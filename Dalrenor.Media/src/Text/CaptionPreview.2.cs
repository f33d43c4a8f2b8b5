using System.Text.Json;
using Dalrenor.Core.Models;
using Dalrenor.Media.Playback;

namespace Dalrenor.Media.Text;

/// <summary>
/// Caption preview renderer that reuses the production timeline text rendering path.
/// </summary>
/// <remarks>
/// A single text clip is run through a one-track <see cref="Timeline"/> into the shipped
/// <see cref="TimelineFrameRenderer"/>. Text-only timelines never touch the media frame source.
/// </remarks>
public static class CaptionPreview
{
    /// <summary>Default sample phrase for caption style previews.</summary>
    public const string SampleText = "Captions will look like this";

    /// <summary>Three-segment Aa/Bb/Cc-style sample for animation gallery tiles.</summary>
    public const string GallerySample = "Aa Bb Cc";

    /// <summary>Preview length in frames for animated entrances.</summary>
    public const int EntranceLoopFrames = 28;

    /// <summary>Preview length in frames for per-word reveals.</summary>
    public const int PerWordLoopFrames = 54;

    /// <summary>Deterministic preview duration for <paramref name="preset"/>.</summary>
    public static int LoopFrames(string? preset)
        => TextAnimation.ModeOf(preset) == TextAnimation.RenderMode.PerWord
            ? PerWordLoopFrames
            : EntranceLoopFrames;

    /// <summary>Normalized gallery tile transform: centered band, generous height for large text.</summary>
    public static Transform GalleryTransform()
        => new()
        {
            CenterX = 0.5,
            CenterY = 0.5,
            Width = 0.92,
            Height = 0.55,
        };

    /// <summary>
    /// Build a text <see cref="Clip"/> the way the renderer expects it: serialized text style,
    /// optional animation blob, the given <paramref name="transform"/>, and optional word
    /// timings (cloned so the source list is not shared).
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

        // Clip length follows the preset: 54 frames for per-word reveals, otherwise 28, even with
        // no animation.
        var durationFrames = LoopFrames(animation?.Preset);
        var clip = new Clip
        {
            MediaRef = "",
            MediaType = ClipType.text,
            SourceClipType = ClipType.text,
            StartFrame = 0,
            DurationFrames = durationFrames,
            Opacity = 1,
            TextContent = content ?? "",
            Transform = transform,
            TextStyle = JsonSerializer.SerializeToElement(style, JsonOptions.ForProject),
        };

        // Presets null, empty, "none" and "off" attach no animation, and word timings are then
        // dropped too, since they are only used with an animation.
        if (animation is { Preset: not (null or "" or "none" or "off") })
        {
            clip.TextAnimation = JsonSerializer.SerializeToElement(animation, JsonOptions.ForProject);
            clip.WordTimings = wordTimings?.Select(w => w.Clone()).ToList();
        }

        return clip;
    }

    /// <summary>
    /// Render frame <paramref name="frame"/> of a single text clip through
    /// <see cref="TimelineFrameRenderer"/>.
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

        var timeline = new Timeline
        {
            Fps = Math.Max(1, fps),
            Width = pixelWidth,
            Height = pixelHeight,
            Tracks = [new Track { Type = ClipType.video, Clips = [clip] }],
        };

        return RenderOnceAsync(timeline, frame, pixelWidth, pixelHeight, cancellationToken);
    }

    private static async Task<VideoFrame> RenderOnceAsync(
        Timeline timeline,
        int frame,
        int pixelWidth,
        int pixelHeight,
        CancellationToken cancellationToken)
    {
        // A new renderer per call, disposed after one frame, so previews share no renderer state.
        using var renderer = new TimelineFrameRenderer(TextOnlyFrameSource.Instance);
        return await renderer
            .RenderAsync(timeline, frame, pixelWidth, pixelHeight, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Caption previews are pure text; they must never touch the media decode boundary.</summary>
    private sealed class TextOnlyFrameSource : IFrameSource
    {
        public static readonly TextOnlyFrameSource Instance = new();

        /// <summary>
        /// Throwing here rather than returning a blank frame makes any media request from a
        /// text-only timeline fail loudly.
        /// </summary>
        public Task<VideoFrame> GetFrameAsync(
            string path,
            double sourceSeconds,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException(
                "Caption previews render text only; nothing should ask this source for media frames.");
    }
}
