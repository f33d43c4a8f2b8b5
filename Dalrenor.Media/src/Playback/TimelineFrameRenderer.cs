/*
 * Renders one output frame of a timeline by gathering picture, transition and text layers and
 * flattening them into a single frame. RenderAsync checks the size and the nesting depth, then
 * BuildMediaLayersAsync resolves the clips active at the frame. It starts plain media decodes on
 * the thread pool, renders nested sequences by calling RenderAsync again with depth plus one, and
 * renders Lottie clips inline. It then flattens each active transition's two sides and blends
 * them. AppendTextLayers adds title and caption rasters drawn from a lock-guarded LRU cache. Every
 * layer frame is owned by the layer list and disposed once rendering ends, except the one frame
 * handed back to the caller.
 */
using System.Text;
using Dalrenor.Core.Lottie;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Editing;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Media.Compositing;
using Dalrenor.Media.Effects;
using Dalrenor.Media.Lottie;
using Dalrenor.Media.Text;

namespace Dalrenor.Media.Playback;

/// <summary>
/// Composites Program timeline video clips at a frame (multi-track). Picture clips decode stills;
/// video clips decode at their per-frame source frame via <see cref="TimelineFrameResolver"/>.
/// Per-clip transform/opacity/crop/blend mode are applied by the compositor.
/// </summary>
public sealed class TimelineFrameRenderer : IDisposable
{
    /// <summary>
    /// Deepest nesting of sequences-in-sequences the renderer will recurse into.
    /// Guards against a <c>Sequence</c> that (directly or transitively) nests itself.
    /// </summary>
    public const int MaxSequenceNestingDepth = 8;

    /// <summary>
    /// The only required collaborator; it decodes one frame from a file path at a time in source
    /// seconds, and every call to it goes through Task.Run.
    /// </summary>
    private readonly IFrameSource _frameSource;
    /// <summary>
    /// May be null: it is passed to TimelineFrameResolver and used to resolve paths for transition
    /// sides, where a null resolver leaves every non-Lottie media side without a path, so that side
    /// is dropped.
    /// </summary>
    private readonly MediaResolver? _mediaResolver;
    private readonly ICompositor _compositor;
    private readonly IFrameEffectsRenderer _effectsRenderer;
    private readonly ITextRasterizer _textRasterizer;
    /// <summary>
    /// Maps a sequence clip's MediaRef to the nested Timeline it shows; when this is null,
    /// ResolveNestedTimeline returns null and every sequence clip is skipped.
    /// </summary>
    private readonly Func<string, Timeline?>? _timelineLookup;
    /// <summary>
    /// Upper bound on cached text rasters; inserting a seventeenth distinct key evicts the least
    /// recently used entry from the tail of _textLru.
    /// </summary>
    private const int MaxCachedTextRasters = 16;

    /// <summary>Raised for each clip layer skipped during a render.</summary>
    public event Action<SkippedLayer>? LayerSkipped;

    /// <summary>
    /// Can run on a thread-pool thread (the Lottie path calls it inside Task.Run), so LayerSkipped
    /// handlers may execute off the caller's thread.
    /// </summary>
    private void ReportSkipped(string clipId, string? mediaRef, string reason)
    {
        LayerSkipped?.Invoke(new SkippedLayer(clipId, mediaRef, reason));
    }

    /// <summary>
    /// Guards both cache collections below; they are only read or changed while holding this lock,
    /// and must always hold the same set of keys.
    /// </summary>
    private readonly object _textCacheGate = new();
    /// <summary>
    /// Maps each raster key to its node in _textLru, so a hit can move the node to the front
    /// without searching the list.
    /// </summary>
    private readonly Dictionary<TextRasterKey, LinkedListNode<(TextRasterKey Key, CachedTextRaster Raster)>> _textCache = new();
    /// <summary>
    /// Recency order of the cached rasters: the first node is the most recently used and the last
    /// is the next to evict.
    /// </summary>
    private readonly LinkedList<(TextRasterKey Key, CachedTextRaster Raster)> _textLru = new();

    /// <summary>
    /// Creates a multi-track timeline compositor. Missing collaborators fall back to the
    /// <see cref="CompositorFactory"/> compositor, the CPU effects renderer and the CPU text
    /// rasterizer.
    /// </summary>
    public TimelineFrameRenderer(IFrameSource frameSource, MediaResolver? mediaResolver = null, ICompositor? compositor = null, IFrameEffectsRenderer? effectsRenderer = null, ITextRasterizer? textRasterizer = null, Func<string, Timeline?>? timelineLookup = null)
    {
        // Only the frame source is mandatory; each other collaborator is either used as given or
        // replaced by the default in the lines below.
        ArgumentNullException.ThrowIfNull(frameSource);
        _frameSource = frameSource;
        _mediaResolver = mediaResolver;
        _compositor = compositor ?? CompositorFactory.Create();
        _effectsRenderer = effectsRenderer ?? new CpuEffectsRenderer();
        _textRasterizer = textRasterizer ?? new CpuTextRasterizer();
        _timelineLookup = timelineLookup;
    }

    /// <summary>
    /// Builds every active media, transition and text layer for <paramref name="frame"/> and
    /// flattens them through the shared <see cref="ICompositor"/>. Callers are responsible for
    /// disposing the returned frame.
    /// Returns null when nothing visible is active at that frame.
    /// </summary>
    public Task<VideoFrame?> RenderAsync(Timeline timeline, int frame, int outputWidth, int outputHeight, CancellationToken cancellationToken = default)
        => RenderAsync(timeline, frame, outputWidth, outputHeight, 0, cancellationToken);

    /// <summary>
    /// The public overload enters with depth 0, and each nested sequence render passes depth plus
    /// one, which bounds recursion through self-nesting sequences.
    /// </summary>
    private async Task<VideoFrame?> RenderAsync(Timeline timeline, int frame, int outputWidth, int outputHeight, int depth, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (outputWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputWidth));
        }

        if (outputHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputHeight));
        }

        // Guard against a pathological self-referencing/cyclic sequence chain: render a checkered
        // placeholder instead of recursing until the stack overflows.
        if (depth > MaxSequenceNestingDepth)
        {
            // With MaxSequenceNestingDepth 8, depths 0 through 8 render normally and a call
            // reaching depth 9 returns this dark checkered frame instead of recursing further.
            return MakePlaceholderFrame(outputWidth, outputHeight, 40, 40, 40, 255);
        }

        // Owns every layer frame built for this render; the finally block disposes whatever is
        // still in the list, whether rendering succeeds or throws.
        List<CompositorLayer> layers = new();
        try
        {
            // Media and transition layers are added first and text layers are appended after them,
            // so text follows all media in the list order.
            await BuildMediaLayersAsync(timeline, frame, outputWidth, outputHeight, layers, depth, cancellationToken).ConfigureAwait(false);

            AppendTextLayers(timeline, frame, outputWidth, outputHeight, layers);

            if (layers.Count == 0)
            {
                // No picture media this frame. When picture clips exist but every active one is
                // keyed fully transparent (e.g. a fade-to-black at its tail), return a cleared
                // frame rather than null so the preview holds black instead of freezing on the
                // last rendered image.
                if (PictureAtFrameIsFullyTransparent(timeline, frame))
                {
                    // Alpha is 255 and colour bytes are zero, so the caller gets a fully opaque
                    // black frame of the output size.
                    return new VideoFrame(outputWidth, outputHeight, OpaqueBlack(outputWidth, outputHeight), "rgba");
                }

                return null;
            }

            // A single full-canvas opaque RGBA layer of the exact output size is returned as is,
            // skipping the compositor.
            if (IsFullFrameOpaquePassthrough(layers, outputWidth, outputHeight))
            {
                VideoFrame picture = layers[0].Frame;
                // Clearing the list takes the returned frame out of the finally block's reach, so
                // the caller receives a frame that has not been disposed.
                layers.Clear();
                return picture;
            }

            // The input layer frames are still disposed by the finally block after Render returns;
            // the frame returned is the compositor's output.
            return _compositor.Render(layers, outputWidth, outputHeight);
        }
        finally
        {
            foreach (CompositorLayer layer in layers)
            {
                layer.Frame.Dispose();
            }
        }
    }

    /// <summary>
    /// True when one already-resolved source frame completely covers the output with
    /// normal opaque pixels. Returning that frame directly preserves its source quality
    /// instead of forcing it through the compositor.
    /// </summary>
    private static bool IsFullFrameOpaquePassthrough(List<CompositorLayer> layers, int outputWidth, int outputHeight)
    {
        // Zero layers or two or more layers always go through the compositor.
        if (layers.Count != 1)
        {
            return false;
        }

        CompositorLayer layer = layers[0];
        // Any opacity below 1, a non-normal blend mode, a flip, a rotation above 0.001, or a
        // centre or size off (0.5, 0.5, 1, 1) by more than 1e-9 rules the shortcut out.
        if (layer.Opacity < 1.0
            || !CpuBlendModes.IsNormal(layer.BlendMode)
            || layer.Transform.FlipHorizontal
            || layer.Transform.FlipVertical
            || Math.Abs(layer.Transform.Rotation) > 0.001
            || Math.Abs(layer.Transform.CenterX - 0.5) > 1e-9
            || Math.Abs(layer.Transform.CenterY - 0.5) > 1e-9
            || Math.Abs(layer.Transform.Width - 1.0) > 1e-9
            || Math.Abs(layer.Transform.Height - 1.0) > 1e-9)
        {
            return false;
        }

        VideoFrame frame = layer.Frame;
        // Frames in any other pixel format, such as the BGRA text frames, never take the shortcut.
        if (frame.Width != outputWidth
            || frame.Height != outputHeight
            || !string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // checked makes a width times height times 4 that overflows int throw OverflowException
        // instead of wrapping to a small or negative count.
        int requiredBytes = checked(frame.Width * frame.Height * 4);
        if (frame.Data.Length < requiredBytes)
        {
            return false;
        }

        // Visits only the alpha byte of each pixel (offsets 3, 7, 11, ...); a 2x2 frame checks
        // four bytes, and any alpha below 255 sends the layer through the compositor.
        for (int index = 3; index < requiredBytes; index += 4)
        {
            if (frame.Data[index] != byte.MaxValue)
            {
                return false;
            }
        }

        return true;
    }

    private async Task BuildMediaLayersAsync(Timeline timeline, int frame, int outputWidth, int outputHeight, List<CompositorLayer> layers, int depth, CancellationToken cancellationToken)
    {
        // Both clips of every active transition are left out of the normal pass and drawn later as
        // a single blended transition layer.
        List<ResolvedTransition> activeTransitions = ActiveTransitions(timeline, frame);
        HashSet<string> transitionClipIds = new(StringComparer.Ordinal);
        foreach (ResolvedTransition activeTransition in activeTransitions)
        {
            transitionClipIds.Add(activeTransition.ClipA.Id);
            transitionClipIds.Add(activeTransition.ClipB.Id);
        }

        // orderedLayers has one slot per resolved clip, so layers keep the resolver's order even
        // though decodes finish in any order; slots stay null for skipped clips.
        IReadOnlyList<ResolvedFrameClip> resolved = TimelineFrameResolver.Resolve(timeline, frame, _mediaResolver);
        CompositorLayer?[] orderedLayers = new CompositorLayer?[resolved.Count];

        // Plain media decodes are started on the thread pool as they are found and collected in
        // track order afterwards; nested sequences and Lottie layers render inline.
        List<(int Index, ResolvedFrameClip Layer, Task<VideoFrame> Decode)> pendingDecodes = new();

        try
        {
            for (int index = 0; index < resolved.Count; index++)
            {
                ResolvedFrameClip layer = resolved[index];
                if (transitionClipIds.Contains(layer.ClipId))
                {
                    continue;
                }

                // Text clips have no media; AppendTextLayers draws them.
                if (layer.MediaType == ClipType.text)
                {
                    continue;
                }

                if (layer.MediaType == ClipType.sequence)
                {
                    // Nested sequences are awaited here one at a time, so a sequence render
                    // finishes before the next resolved clip is looked at.
                    orderedLayers[index] = await RenderSequenceLayerAsync(layer, frame, timeline, depth, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (layer.MediaType == ClipType.lottie)
                {
                    orderedLayers[index] = await RenderLottieLayerAsync(layer, outputWidth, outputHeight, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // A clip with no resolved path is reported through LayerSkipped and leaves its
                // slot null.
                if (layer.MediaPath is null)
                {
                    ReportSkipped(layer.ClipId, layer.MediaRef, "media could not be resolved to a file on disk");
                    continue;
                }

                // Copied into locals so the lambda below captures stable values for this iteration
                // only.
                string path = layer.MediaPath;
                double seconds = layer.SourceSeconds;
                // Passing the token to Task.Run as well means a decode that has not yet started is
                // cancelled without ever calling the frame source.
                pendingDecodes.Add((index, layer, Task.Run(
                    () => _frameSource.GetFrameAsync(path, seconds, cancellationToken), cancellationToken)));
            }

            // Decodes are awaited in the order they were started; a fault other than
            // FileNotFoundException leaves this loop and reaches the catch block below.
            foreach ((int index, ResolvedFrameClip layer, Task<VideoFrame> decode) in pendingDecodes)
            {
                VideoFrame decoded;
                try
                {
                    decoded = await decode.ConfigureAwait(false);
                }
                catch (FileNotFoundException)
                {
                    // Only a missing file becomes a skipped layer; the loop then moves on to the
                    // next pending decode.
                    ReportSkipped(layer.ClipId, layer.MediaRef, "media file is missing (offline)");
                    continue;
                }

                (VideoFrame, Transform, bool)? cropped = CropToVisible(decoded, layer.Crop, layer.Transform, outputWidth, outputHeight);
                // Null means the crop removed the whole picture; CropToVisible has already
                // disposed the decoded frame in that case.
                if (cropped is null)
                {
                    continue;
                }

                (VideoFrame picture, Transform transform, bool wasCropped) = cropped.Value;
                VideoFrame effect = _effectsRenderer.Apply(picture, layer.Effects, layer.ClipRelativeFrame);
                // The effects renderer may return the same frame or a new one; the input is
                // disposed only when a new frame replaced it, so the kept frame is never disposed
                // here.
                if (!ReferenceEquals(effect, picture))
                {
                    picture.Dispose();
                }

                // TrackOrderIndex becomes the layer's order value, and wasCropped tells the
                // compositor the transform was rebuilt around the cropped pixels.
                orderedLayers[index] = new CompositorLayer(
                     effect,
                     layer.TrackOrderIndex,
                     layer.Opacity,
                     transform,
                     layer.BlendMode,
                     wasCropped);
            }
        }
        catch
        {
            // Observe every in-flight decode and release the frames built so far before rethrowing.
            foreach ((_, _, Task<VideoFrame> decode) in pendingDecodes)
            {
                // Awaiting each task observes its fault so it is not left unobserved; frames that
                // did decode are disposed, and any error here is swallowed so the original
                // exception is the one rethrown.
                try
                {
                    (await decode.ConfigureAwait(false)).Dispose();
                }
                catch
                {
                }
            }

            // Frames already wrapped in layers are released before the exception leaves the
            // method.
            foreach (CompositorLayer? layer in orderedLayers)
            {
                layer?.Frame.Dispose();
            }

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }

        // Null slots from skipped, cropped-away or text clips are dropped; the remaining layers
        // keep the resolver's order.
        foreach (CompositorLayer? layer in orderedLayers)
        {
            if (layer is not null)
            {
                layers.Add(layer);
            }
        }

        // Transitions are visited from the highest TrackIndex down; with transitions on tracks 0
        // and 2, the track 2 layer is appended before the track 0 layer.
        foreach (ResolvedTransition activeTransition in activeTransitions
            .OrderBy(t => t.TrackIndex).Reverse())
        {
            // Checked once per transition, because each one can decode and render two clips.
            cancellationToken.ThrowIfCancellationRequested();
            double progress = TransitionProgress(activeTransition, frame);
            // The outgoing side is decoded first; if the incoming decode then throws, the catch
            // below disposes the outgoing frame so it does not leak.
            CompositorLayer? outgoing = await DecodeClipAsLayerAsync(timeline, activeTransition.ClipA, frame, activeTransition.TrackIndex, outputWidth, outputHeight, depth, cancellationToken).ConfigureAwait(false);
            CompositorLayer? incoming;
            try
            {
                incoming = await DecodeClipAsLayerAsync(timeline, activeTransition.ClipB, frame, activeTransition.TrackIndex, outputWidth, outputHeight, depth, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                outgoing?.Frame.Dispose();
                throw;
            }
            // When neither clip yields a picture (disabled, text or audio, zero opacity, or
            // unresolved), the transition adds no layer.
            if (outgoing is null && incoming is null)
            {
                continue;
            }

            // Each side is rendered alone onto a full output-size canvas, so the transition blends
            // two same-size frames; FlattenSide disposes the side layers it is given.
            VideoFrame? outgoingFlat = FlattenSide(outgoing, outputWidth, outputHeight);
            VideoFrame? incomingFlat = FlattenSide(incoming, outputWidth, outputHeight);
            if (outgoingFlat is null && incomingFlat is null)
            {
                continue;
            }

            // A side without a picture is replaced by opaque black, so a transition with only one
            // drawable clip blends to or from black.
            VideoFrame leftFrame = outgoingFlat ?? new VideoFrame(outputWidth, outputHeight, OpaqueBlack(outputWidth, outputHeight), "rgba");
            VideoFrame rightFrame = incomingFlat ?? new VideoFrame(outputWidth, outputHeight, OpaqueBlack(outputWidth, outputHeight), "rgba");
            try
            {
                // Both sides are already full-canvas, so they are passed with full opacity and no
                // transform.
                VideoFrame transition = TransitionRenderer.Render(
                    new CompositorLayer(leftFrame, activeTransition.TrackIndex, 1.0, null),
                    new CompositorLayer(rightFrame, activeTransition.TrackIndex, 1.0, null),
                    activeTransition.Transition.Type,
                    progress);
                // The blended frame covers the whole canvas, centred at (0.5, 0.5) with size 1 by
                // 1, and sits at the transition's track index.
                layers.Add(new CompositorLayer(transition, activeTransition.TrackIndex, 1.0,
                    new Transform { CenterX = 0.5, CenterY = 0.5, Width = 1, Height = 1 }));
            }
            finally
            {
                // Both flattened sides are disposed even if TransitionRenderer throws; only the
                // transition frame stays alive, owned by layers.
                leftFrame.Dispose();
                rightFrame.Dispose();
            }
        }
    }

    /// <summary>
    /// Renders a nested sequence at its own timeline size and frame, then treats the result like
    /// decoded media: crop, effects, then layer.
    /// </summary>
    private async Task<CompositorLayer?> RenderSequenceLayerAsync(ResolvedFrameClip layer, int frame, Timeline timeline, int depth, CancellationToken cancellationToken)
    {
        Timeline? nested = ResolveNestedTimeline(layer.MediaRef);
        if (nested is null)
        {
            ReportSkipped(layer.ClipId, layer.MediaRef, "nested sequence could not be resolved");
            return null;
        }

        // The clip's source time becomes a frame of the nested timeline at the nested rate; the
        // rounded result is clamped so it never goes below frame 0.
        int nestedFrame = NestedTimelineFrame(layer, nested.Rate);
        // A nested timeline with zero or negative size is rendered at least 1x1, because
        // RenderAsync throws for sizes of zero or below.
        int nestedWidth = Math.Max(1, nested.Width);
        int nestedHeight = Math.Max(1, nested.Height);
        // depth plus one is what makes a sequence that contains itself stop at the placeholder
        // instead of recursing without end.
        VideoFrame? nestedFrameData = await RenderAsync(nested, nestedFrame, nestedWidth, nestedHeight, depth + 1, cancellationToken).ConfigureAwait(false);
        if (nestedFrameData is null)
        {
            return null;
        }

        (VideoFrame, Transform, bool)? cropped = CropToVisible(nestedFrameData, layer.Crop, layer.Transform, timeline.Width, timeline.Height);
        if (cropped is null)
        {
            return null;
        }
        (VideoFrame picture, Transform transform, bool wasCropped) = cropped.Value;
        VideoFrame effect = _effectsRenderer.Apply(picture, layer.Effects, layer.ClipRelativeFrame);
        if (!ReferenceEquals(effect, picture))
        {
            picture.Dispose();
        }

        return new CompositorLayer(effect, layer.TrackOrderIndex, layer.Opacity, transform, layer.BlendMode, wasCropped);
    }

    private async Task<CompositorLayer?> RenderLottieLayerAsync(ResolvedFrameClip layer, int outputWidth, int outputHeight, CancellationToken cancellationToken)
    {
        // Returns either the rendered animation or a checkered placeholder when drawing failed;
        // the placeholder is then cropped and given effects like a real picture.
        VideoFrame? rendered = await TryDecodeLottieOrPlaceholderAsync(layer, outputWidth, outputHeight, cancellationToken).ConfigureAwait(false);
        if (rendered is null)
        {
            return null;
        }

        (VideoFrame, Transform, bool)? cropped = CropToVisible(rendered, layer.Crop, layer.Transform, outputWidth, outputHeight);
        if (cropped is null)
        {
            return null;
        }
        (VideoFrame picture, Transform transform, bool wasCropped) = cropped.Value;
        VideoFrame effect = _effectsRenderer.Apply(picture, layer.Effects, layer.ClipRelativeFrame);
        if (!ReferenceEquals(effect, picture))
        {
            picture.Dispose();
        }

        return new CompositorLayer(effect, layer.TrackOrderIndex, layer.Opacity, transform, layer.BlendMode, wasCropped);
    }

    /// <summary>
    /// Title and caption clips draw into the composite as straight-alpha BGRA text frames cached
    /// per visible glyph state. They honor transform, opacity and blend mode like picture layers.
    /// </summary>
    private void AppendTextLayers(Timeline timeline, int frame, int outputWidth, int outputHeight, List<CompositorLayer> layers)
    {
        // Tracks are walked from last to first, and each text layer gets its track index as its
        // order value.
        for (int trackIndex = timeline.Tracks.Count - 1; trackIndex >= 0; trackIndex--)
        {
            Track track = timeline.Tracks[trackIndex];
            if (track.Hidden)
            {
                continue;
            }

            foreach (Clip clip in track.Clips)
            {
                // Disabled clips and clips that do not cover this frame draw no text.
                if (!clip.Enabled || !clip.Contains(frame))
                {
                    continue;
                }

                // Title clips, and any clip carrying text content, are drawn as text layers.
                if (clip.MediaType != ClipType.text && string.IsNullOrEmpty(clip.TextContent))
                {
                    continue;
                }

                string text = clip.TextContent ?? "";
                if (text.Length == 0)
                {
                    continue;
                }

                // Clips fully faded out at this frame are skipped before any animation work.
                double opacity = clip.OpacityAt(frame);
                if (opacity <= 0.0)
                {
                    continue;
                }

                // The animation clock is relative to the clip start and never negative.
                int clipFrame = Math.Max(0, frame - clip.StartFrame);
                TextAnimation animation = TextAnimator.ReadAnimation(clip);
                TextStyle baseStyle = CpuTextRasterizer.StyleFromClip(clip);
                // The animation state supplies an opacity multiplier, the visible text, optional
                // per-word renders, a scale and a vertical offset.
                TextAnimator.ClipState state = TextAnimator.Evaluate(animation, text, clipFrame, clip.DurationFrames, clip.WordTimings, baseStyle.Color);
                opacity *= state.Opacity;
                if (opacity <= 0.0)
                {
                    continue;
                }

                // A null VisibleText means the animation shows the whole text.
                string visible = state.VisibleText ?? text;
                if (visible.Length == 0)
                {
                    continue;
                }

                // Animations can hide every word; skip the draw entirely rather than caching an
                // empty raster.
                if (state.Words is not null && state.Words.Count == 0)
                {
                    continue;
                }

                Transform transform = clip.TransformAt(frame);
                Crop crop = clip.CropAt(frame);
                // A crop whose left plus right or top plus bottom reaches 1 hides the text
                // entirely.
                if (CropHidesPicture(crop))
                {
                    continue;
                }
                // The raster box uses the static transform, clamped to [0.05, 1], so animated
                // scale does not change the cache key; a width of 1.4 becomes 1.0 and 0.02 becomes
                // 0.05.
                double boxNormWidth = Math.Clamp(clip.Transform.Width, 0.05, 1.0);
                double boxNormHeight = Math.Clamp(clip.Transform.Height, 0.05, 1.0);
                IReadOnlyList<TextWordRun>? wordRuns = WordRuns(state);
                CachedTextRaster raster = GetOrRasterizeText(visible, baseStyle, outputWidth, outputHeight, boxNormWidth, boxNormHeight, wordRuns, crop);
                // A null buffer is CachedTextRaster.Empty, produced when cropping or trimming left
                // no ink.
                if (raster.Bgra is null)
                {
                    continue;
                }

                // The animated scale multiplies the transform's box dimensions, and the placed
                // rectangle tracks the raster's trimmed extent so the text grows and shrinks
                // around its anchor.
                double scaleWFactor = clip.ScaleTrack?.IsActive == true && clip.Transform.Width > 1e-6
                    ? transform.Width / clip.Transform.Width
                    : 1.0;
                double scaleHFactor = clip.ScaleTrack?.IsActive == true && clip.Transform.Height > 1e-6
                    ? transform.Height / clip.Transform.Height
                    : 1.0;
                // A non-positive FontScale is treated as 1, and the result never drops below 0.05.
                double animFontScale = Math.Max(0.05, baseStyle.FontScale > 0 ? baseStyle.FontScale : 1.0);
                // Keep the animation factor bounded in font-scale units, so a large title still
                // shows a visible eased scale.
                double minAnim = 0.05 / animFontScale;
                // With FontScale 2, the animation factor is clamped to [0.025, 2.0]; a state scale
                // of 1.2 times a factor of 1.5 gives 1.8, which lies inside that range.
                double maxAnim = 4.0 / animFontScale;
                double animatedScaleW = Math.Clamp(state.Scale * scaleWFactor, minAnim, maxAnim);
                double animatedScaleH = Math.Clamp(state.Scale * scaleHFactor, minAnim, maxAnim);

                var textFrame = new VideoFrame(raster.Width, raster.Height, raster.Bgra, "bgra");
                // The placed width is the animation factor times the trimmed raster's fraction of
                // the canvas; a fraction 0.44 with factor 1.5 gives 0.66. OffsetY shifts the
                // centre vertically.
                var placed = new Transform
                {
                    CenterX = transform.CenterX,
                    CenterY = transform.CenterY + state.OffsetY,
                    Width = animatedScaleW * raster.WidthFraction,
                    Height = animatedScaleH * raster.HeightFraction,
                    Rotation = transform.Rotation,
                    FlipHorizontal = transform.FlipHorizontal,
                    FlipVertical = transform.FlipVertical,
                };
                // Marked as cropped so the compositor uses the placed rectangle as the exact
                // extent of the trimmed pixels.
                layers.Add(new CompositorLayer(textFrame, trackIndex, opacity, placed, clip.BlendMode, true));
            }
        }
    }

    private CachedTextRaster GetOrRasterizeText(string visible, TextStyle style, int outputWidth, int outputHeight, double boxWidthNorm, double boxHeightNorm, IReadOnlyList<TextWordRun>? wordRuns, Crop crop)
    {
        // The key is built outside the lock; it covers the text, style, sizes, crop and word-run
        // styling, so any change in these yields a distinct entry.
        TextRasterKey key = BuildTextRasterKey(visible, style, outputWidth, outputHeight, boxWidthNorm, boxHeightNorm, wordRuns, crop);
        lock (_textCacheGate)
        {
            // On a hit the node moves to the front of the LRU list and the cached raster is
            // returned without rasterizing.
            if (_textCache.TryGetValue(key, out LinkedListNode<(TextRasterKey Key, CachedTextRaster Raster)>? node))
            {
                _textLru.Remove(node);
                _textLru.AddFirst(node);
                return node.Value.Raster;
            }
        }

        // Runs outside the lock, so two threads can rasterize the same key at once; the second
        // locked block settles which result is kept. Only the CPU rasterizer receives the box size
        // and word runs.
        TextRasterization rasterization = _textRasterizer is CpuTextRasterizer cpu
            ? cpu.Rasterize(visible, style, outputWidth, outputHeight, 0.5, 0.5, boxWidthNorm, boxHeightNorm, wordRuns)
            : _textRasterizer.Rasterize(visible, style, outputWidth, outputHeight);
        // Erase cropped-away glyph columns/rows in place BEFORE trimming to the tight bbox. The
        // result is cached keyed on the crop so animated frames reuse the same surviving glyphs,
        // and erasing preserves the un-cropped glyph positions.
        CachedTextRaster raster;
        // ApplyTextCropInPlace changes rasterization.Bgra directly; when it returns false nothing
        // is left to draw and Empty is cached for this key.
        if (!crop.IsIdentity && !ApplyTextCropInPlace(rasterization.Bgra, rasterization.Width, rasterization.Height, crop))
        {
            // Every glyph cropped away — signal an empty raster so the caller skips drawing.
            raster = CachedTextRaster.Empty;
        }
        else
        {
            // Trims the raster to a box centred on the canvas, so scaling around the transform
            // centre keeps the text anchored.
            raster = CropTextCenterSymmetric(rasterization.Bgra, rasterization.Width, rasterization.Height);
        }

        lock (_textCacheGate)
        {
            // The new node goes to the front; eviction then removes nodes from the tail until the
            // count is back at MaxCachedTextRasters.
            if (!_textCache.TryGetValue(key, out LinkedListNode<(TextRasterKey Key, CachedTextRaster Raster)>? existing))
            {
                var lru = new LinkedListNode<(TextRasterKey Key, CachedTextRaster Raster)>((key, raster));
                _textLru.AddFirst(lru);
                _textCache[key] = lru;
                while (_textCache.Count > MaxCachedTextRasters)
                {
                    LinkedListNode<(TextRasterKey Key, CachedTextRaster Raster)>? oldest = _textLru.Last;
                    // The list and dictionary hold the same keys, so a tail node exists whenever
                    // the count is over the limit; the null check only guards the loop.
                    if (oldest is null)
                    {
                        break;
                    }

                    _textLru.RemoveLast();
                    _textCache.Remove(oldest.Value.Key);
                }
            }
            else
            {
                // Another thread already rasterized this key; reuse that cached raster rather than
                // the one we just produced.
                _textLru.Remove(existing);
                _textLru.AddFirst(existing);
                return existing.Value.Raster;
            }
        }

        return raster;
    }

    /// <summary>
    /// Produces a content symmetric raster (bbox + mirror of its midpoint) so animating the
    /// transform scale (width/height changes around its center) keeps the visible text anchored
    /// in place. The returned fractions give the trimmed size relative to the full raster, so
    /// they remain directly comparable to the transform dimensions.
    /// </summary>
    private static CachedTextRaster CropTextCenterSymmetric(byte[] bgra, int width, int height)
    {
        // An empty size or a buffer shorter than width times height times 4 yields Empty; the long
        // cast keeps that product from overflowing.
        if (width <= 0 || height <= 0 || bgra.Length < (long)width * height * 4)
        {
            return CachedTextRaster.Empty;
        }

        // Start values sit outside the canvas so the first inked pixel sets all four bounds.
        int tightLeft = width;
        int tightTop = height;
        int tightRight = -1;
        int tightBottom = -1;
        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * width * 4;
            for (int column = 0; column < width; column++)
            {
                if (bgra[rowOffset + (column * 4) + 3] != 0)
                {
                    if (column < tightLeft)
                    {
                        tightLeft = column;
                    }

                    if (column > tightRight)
                    {
                        tightRight = column;
                    }

                    if (row < tightTop)
                    {
                        tightTop = row;
                    }

                    if (row > tightBottom)
                    {
                        tightBottom = row;
                    }
                }
            }
        }

        // No pixel has non-zero alpha, so there is nothing to place.
        if (tightRight < tightLeft || tightBottom < tightTop)
        {
            return CachedTextRaster.Empty;
        }

        // Half extent is the larger distance from the canvas centre to either ink edge plus 2
        // pixels; width 100 with ink in columns 30..59 gives max(20, 10) + 2 = 22.
        int halfExtentX = (int)Math.Ceiling(Math.Max(
            width / 2.0 - tightLeft,
            (tightRight + 1) - (width / 2.0))) + 2;
        int halfExtentY = (int)Math.Ceiling(Math.Max(
            height / 2.0 - tightTop,
            (tightBottom + 1) - (height / 2.0))) + 2;
        // Adding width & 1 keeps an odd-width canvas's centre pixel centred; width 100 with half
        // extent 22 gives 44 columns, never more than the canvas nor fewer than 2.
        int symmetricWidth = Math.Min(width, Math.Max(2, (halfExtentX * 2) + (width & 1)));
        int symmetricHeight = Math.Min(height, Math.Max(2, (halfExtentY * 2) + (height & 1)));
        // When trimming would not shrink either axis, the original buffer is returned with
        // fractions of 1.
        if (symmetricWidth >= width && symmetricHeight >= height)
        {
            return new CachedTextRaster(width, height, bgra, 1.0, 1.0);
        }

        // Centring the cut keeps its midpoint on the canvas midpoint; (100 - 44) / 2 = 28, so
        // columns 28..71 are kept and still hold the ink at 30..59.
        int originX = (width - symmetricWidth) / 2;
        int originY = (height - symmetricHeight) / 2;

        byte[] cropped = new byte[symmetricWidth * symmetricHeight * 4];
        int rowBytes = symmetricWidth * 4;
        int fullRowBytes = width * 4;
        for (int row = 0; row < symmetricHeight; row++)
        {
            // Copies one trimmed row per iteration from the full-width source buffer.
            Buffer.BlockCopy(
                bgra, fullRowBytes * (originY + row) + (originX * 4),
                cropped, rowBytes * row, rowBytes);
        }

        // The fractions give the trimmed size relative to the full raster, such as 44 / 100 =
        // 0.44, and feed the placed transform's width and height.
        return new CachedTextRaster(
            symmetricWidth,
            symmetricHeight,
            cropped,
            symmetricWidth / (double)width,
            symmetricHeight / (double)height);
    }

    private static TextRasterKey BuildTextRasterKey(
        string visible,
        TextStyle style,
        int outputWidth,
        int outputHeight,
        double boxWidthNorm,
        double boxHeightNorm,
        IReadOnlyList<TextWordRun>? wordRuns,
        Crop crop)
    {
        // Word runs are folded into one string; values are rounded to 4 or 3 decimals, so runs
        // differing only past those digits share a cache entry.
        string? wordRunsSignature = null;
        if (wordRuns is not null && wordRuns.Count > 0)
        {
            StringBuilder sb = new(capacity: wordRuns.Count * 32);
            foreach (TextWordRun run in wordRuns)
            {
                sb.Append(run.Start).Append(':').Append(run.Length)
                  .Append(':').Append(Math.Round(run.Opacity, 4))
                  .Append(':').Append(Math.Round(run.Scale, 4))
                  .Append(':').Append(Math.Round(run.OffsetY, 4))
                  .Append(':').Append(Math.Round(run.Color.R, 3)).Append(',').Append(Math.Round(run.Color.G, 3)).Append(',').Append(Math.Round(run.Color.B, 3)).Append(',').Append(Math.Round(run.Color.A, 3));
                TextStyle.RGBA background = run.Background;
                // A run's background appears in the signature only when present, after a slash, so
                // runs with and without one produce different keys.
                if (background is not null)
                {
                    sb.Append('/').Append(Math.Round(background.R, 3)).Append(',').Append(Math.Round(background.G, 3)).Append(',').Append(Math.Round(background.B, 3)).Append(',').Append(Math.Round(background.A, 3));
                }

                sb.Append(';');
            }

            wordRunsSignature = sb.ToString();
        }

        // Record-struct equality compares every field listed below, so any style, size, box, crop
        // or word-run change misses the cache.
        return new TextRasterKey(
            visible,
            outputWidth,
            outputHeight,
            boxWidthNorm,
            boxHeightNorm,
            style.FontName ?? "",
            style.FontSize,
            style.FontScale,
            style.IsBold,
            style.IsItalic,
            style.Alignment,
            style.Color.R,
            style.Color.G,
            style.Color.B,
            style.Color.A,
            style.Background.Enabled,
            style.Background.Color.R,
            style.Background.Color.G,
            style.Background.Color.B,
            style.Background.Color.A,
            style.Border.Enabled,
            style.Border.Color.R,
            style.Border.Color.G,
            style.Border.Color.B,
            style.Border.Color.A,
            style.Shadow.Enabled,
            style.Shadow.Color.R,
            style.Shadow.Color.G,
            style.Shadow.Color.B,
            style.Shadow.Color.A,
            style.Shadow.OffsetX,
            style.Shadow.OffsetY,
            style.Shadow.Blur,
            crop.Left,
            crop.Top,
            crop.Right,
            crop.Bottom,
            wordRunsSignature);
    }

    /// <summary>Clears cached CPU text rasters when style/animation JSON changes shape.</summary>
    public void ClearTextCache()
    {
        // Empties both structures under the lock so they stay in step; later text draws rasterize
        // again.
        lock (_textCacheGate)
        {
            _textCache.Clear();
            _textLru.Clear();
        }
    }

    /// <summary>
    /// Erases every glyph fraction the crop excludes directly inside the raster's own canvas.
    /// Left/Right and Top/Bottom are measured against the visible glyph ink extent.
    /// Erasing is idempotent for the same crop values, so the cached raster stays valid across
    /// animated frames as long as the crop is unchanged. Returns false when every glyph is gone.
    /// </summary>
    private static bool ApplyTextCropInPlace(byte[] bgra, int width, int height, Crop crop)
    {
        // A crop that hides the whole picture leaves nothing to draw.
        if (CropHidesPicture(crop) || width <= 0 || height <= 0 ||
            bgra.Length < (long)(width) * height * 4)
        {
            return false;
        }

        // Locate the visible glyph bbox (alpha > 0).
        int firstColumn = width;
        int firstRow = height;
        int lastColumn = -1;
        int lastRow = -1;
        for (int row = 0; row < height; row++)
        {
            int rowOffset = row * width * 4;
            for (int column = 0; column < width; column++)
            {
                if (bgra[rowOffset + (column * 4) + 3] != 0)
                {
                    if (column < firstColumn)
                    {
                        firstColumn = column;
                    }

                    if (column > lastColumn)
                    {
                        lastColumn = column;
                    }

                    if (row < firstRow)
                    {
                        firstRow = row;
                    }

                    if (row > lastRow)
                    {
                        lastRow = row;
                    }
                }
            }
        }

        // No inked pixel means nothing survives.
        if (lastColumn < firstColumn || lastRow < firstRow)
        {
            return false;
        }

        int horizontalWidth = (lastColumn - firstColumn) + 1;
        int inkHeight = (lastRow - firstRow) + 1;

        // Example: ink columns 10..109 (width 100) with Left 0.25 keep from column 35; with Right
        // 0.1 the kept range ends before column 100, so columns 35..99 survive.
        int firstCropColumn = firstColumn
            + (int)Math.Round(Math.Clamp(crop.Left, 0.0, 1.0) * horizontalWidth);
        int lastCropColumn = (lastColumn + 1)
            - (int)Math.Round(Math.Clamp(crop.Right, 0.0, 1.0) * horizontalWidth);
        int firstCropRow = firstRow
            + (int)Math.Round(Math.Clamp(crop.Top, 0.0, 1.0) * inkHeight);
        int lastCropRow = (lastRow + 1)
            - (int)Math.Round(Math.Clamp(crop.Bottom, 0.0, 1.0) * inkHeight);
        // When the crops meet or overlap on either axis, no glyph survives and false is returned.
        if (lastCropColumn <= firstCropColumn || lastCropRow <= firstCropRow)
        {
            return false;
        }

        // Only the ink box is touched; rows outside the kept range are cleared across the ink
        // width, and the pixels outside the box already have zero alpha.
        for (int row = firstRow; row <= lastRow; row++)
        {
            int rowOffset = row * width * 4;
            if (row < firstCropRow || row >= lastCropRow)
            {
                Array.Clear(bgra, rowOffset + (firstColumn * 4), horizontalWidth * 4);
                continue;
            }

            // Inside the kept rows, clear only the columns cut away on the left and right.
            if (firstCropColumn > firstColumn)
            {
                Array.Clear(bgra, rowOffset + (firstColumn * 4), (firstCropColumn - firstColumn) * 4);
            }

            // Clears the columns cut away on the right, from the first dropped column through the
            // last inked column.
            if (lastCropColumn <= lastColumn)
            {
                Array.Clear(bgra, rowOffset + (lastCropColumn * 4), ((lastColumn + 1) - lastCropColumn) * 4);
            }
        }

        return true;
    }

    /// <summary>
    /// Value key for the text raster cache; the string fields compare by ordinal equality, and the
    /// doubles compare exactly.
    /// </summary>
    private readonly record struct TextRasterKey(
        string Visible,
        int OutputWidth,
        int OutputHeight,
        double BoxWidthNorm,
        double BoxHeightNorm,
        string FontName,
        double FontSize,
        double FontScale,
        bool IsBold,
        bool IsItalic,
        TextAlignment Alignment,
        double ColorR,
        double ColorG,
        double ColorB,
        double ColorA,
        bool BgEnabled,
        double BgR,
        double BgG,
        double BgB,
        double BgA,
        bool BorderEnabled,
        double BorderR,
        double BorderG,
        double BorderB,
        double BorderA,
        bool ShadowEnabled,
        double ShadowR,
        double ShadowG,
        double ShadowB,
        double ShadowA,
        double ShadowOffsetX,
        double ShadowOffsetY,
        double ShadowBlur,
        double CropLeft,
        double CropTop,
        double CropRight,
        double CropBottom,
        string? WordRunsSignature);

    /// <summary>Draw-time BGRA payload for a rasterized text layer.</summary>
    private sealed record CachedTextRaster(
        int Width,
        int Height,
        byte[]? Bgra,
        double WidthFraction,
        double HeightFraction)
    {
        /// <summary>
        /// Shared marker for nothing to draw: zero size, a null buffer and zero fractions; callers
        /// test Bgra for null.
        /// </summary>
        public static readonly CachedTextRaster Empty = new(0, 0, null, 0, 0);
    }

    /// <summary>Derives per-word styled ranges from the animated text state.</summary>
    private static IReadOnlyList<TextWordRun>? WordRuns(TextAnimator.ClipState state)
    {
        // Null or empty word lists yield null, which leaves the text drawn in its base style and
        // the cache key without a signature.
        IReadOnlyList<TextAnimator.WordRender>? words = state.Words;
        if (words is null || words.Count <= 0)
        {
            return null;
        }

        var runs = new List<TextWordRun>(words.Count);
        foreach (TextAnimator.WordRender word in words)
        {
            // Copies each word's character range and animated styling into a run the rasterizer
            // can take.
            runs.Add(new TextWordRun(word.Start, word.Length, word.Opacity, word.Scale, word.OffsetY, word.Color, word.Background));
        }

        return runs;
    }

    /// <summary>Decodes one media clip at <paramref name="frame"/> and returns it as a layer
    /// positioned by the clip's transform — used to flatten transition sides.</summary>
    private async Task<CompositorLayer?> DecodeClipAsLayerAsync(
        Timeline timeline,
        Clip clip,
        int frame,
        int trackIndex,
        int outputWidth,
        int outputHeight,
        int depth,
        CancellationToken cancellationToken)
    {
        // A disabled clip contributes no side, so the transition blends that side from black.
        if (!clip.Enabled)
        {
            return null;
        }

        // Text and audio clips never produce a picture side here.
        if (clip.MediaType is ClipType.text or ClipType.audio)
        {
            return null;
        }

        // The opacity at the raw frame is checked first, so a zero value returns null before the
        // clamped frame below is worked out.
        double opacity = clip.OpacityAt(frame);
        if (opacity <= 0)
        {
            return null;
        }

        // Evaluate keyframed properties at a frame inside the clip's own range.
        int opacityFrame = Math.Clamp(frame, clip.StartFrame, clip.EndFrame - 1);
        if (clip.Contains(frame))
        {
            opacityFrame = frame;
        }
        opacity = clip.OpacityAt(opacityFrame);

        // A sequence side renders its nested timeline with depth plus one, just as a sequence clip
        // does in the main pass.
        if (clip.MediaType == ClipType.sequence)
        {
            Timeline? nested = ResolveNestedTimeline(clip.MediaRef);
            if (nested is null)
            {
                return null;
            }

            // The clip's source time is computed at the parent rate, then turned into a nested
            // frame at the nested rate.
            int nestedFrame = NestedTimelineFrameForClip(clip, opacityFrame, timeline.Rate, nested.Rate);
            VideoFrame? sequenceFrame = await RenderAsync(nested, nestedFrame, Math.Max(1, nested.Width), Math.Max(1, nested.Height), depth + 1, cancellationToken).ConfigureAwait(false);
            if (sequenceFrame is null)
            {
                return null;
            }

            (VideoFrame, Transform, bool)? croppedSequence = CropToVisible(sequenceFrame, clip.CropAt(opacityFrame), clip.TransformAt(opacityFrame), timeline.Width, timeline.Height);
            if (croppedSequence is null)
            {
                return null;
            }
            (VideoFrame picture, Transform transform, bool wasCropped) = croppedSequence.Value;
            VideoFrame effect = _effectsRenderer.Apply(picture, clip.Effects, Math.Max(0, opacityFrame - clip.StartFrame));
            if (!ReferenceEquals(effect, picture))
            {
                picture.Dispose();
            }

            return new CompositorLayer(effect, trackIndex, opacity, transform, clip.BlendMode, wasCropped);
        }

        // Lottie clips continue even without a path; the Lottie call below turns a load failure
        // into a placeholder frame.
        string? path = _mediaResolver?.ResolvePath(clip.MediaRef);
        if (string.IsNullOrEmpty(path) && clip.MediaType != ClipType.lottie)
        {
            return null;
        }

        // Still images always decode at 0 seconds; other media use the clip's source time at the
        // clamped frame.
        double sourceSeconds = clip.MediaType == ClipType.image
            ? 0.0
            : TimelineFrameResolver.SourceSecondsAt(clip, opacityFrame, timeline.Rate);
        try
        {
            VideoFrame decoded;
            if (clip.MediaType == ClipType.lottie)
            {
                // The clip is packed into a ResolvedFrameClip so the same Lottie path as the main
                // pass can be used.
                VideoFrame? lottie = await TryDecodeLottieOrPlaceholderAsync(
                    new ResolvedFrameClip(
                        clip.Id,
                        clip.MediaRef,
                        clip.MediaType,
                        path!,
                        sourceSeconds,
                        trackIndex,
                        opacity,
                        clip.TransformAt(opacityFrame),
                        clip.BlendMode,
                        clip.Effects,
                        Math.Max(0, opacityFrame - clip.StartFrame),
                        clip.CropAt(opacityFrame)),
                    Math.Max(1, outputWidth),
                    Math.Max(1, outputHeight),
                    cancellationToken).ConfigureAwait(false);
                if (lottie is null)
                {
                    return null;
                }

                decoded = lottie;
            }
            else
            {
                // Runs the frame source on the thread pool, as the main pass does, and honours
                // cancellation before it starts.
                decoded = await Task.Run(
                    () => _frameSource.GetFrameAsync(path!, sourceSeconds, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            (VideoFrame, Transform, bool)? cropped = CropToVisible(decoded, clip.CropAt(opacityFrame), clip.TransformAt(opacityFrame), timeline.Width, timeline.Height);
            if (cropped is null)
            {
                return null;
            }
            (VideoFrame picture, Transform transform, bool wasCropped) = cropped.Value;
            VideoFrame effect = _effectsRenderer.Apply(picture, clip.Effects, Math.Max(0, opacityFrame - clip.StartFrame));
            if (!ReferenceEquals(effect, picture))
            {
                picture.Dispose();
            }

            return new CompositorLayer(effect, trackIndex, opacity, transform, clip.BlendMode, wasCropped);
        }
        catch (FileNotFoundException)
        {
            // A missing file drops this side without raising LayerSkipped, unlike the main media
            // pass.
            return null;
        }
    }

    public void Dispose()
    {
        // Cached rasters are released first; then every collaborator that is IDisposable is
        // disposed, including ones passed into the constructor.
        ClearTextCache();
        (_compositor as IDisposable)?.Dispose();
        (_effectsRenderer as IDisposable)?.Dispose();
        (_textRasterizer as IDisposable)?.Dispose();
    }

    private Timeline? ResolveNestedTimeline(string? mediaRef)
    {
        // A null or empty reference never reaches the lookup delegate.
        if (string.IsNullOrEmpty(mediaRef))
        {
            return null;
        }

        // Returns null when no lookup was supplied or it finds no timeline for the reference.
        return _timelineLookup?.Invoke(mediaRef);
    }

    private static int NestedTimelineFrame(ResolvedFrameClip layer, FrameRate nestedFps)
    {
        // Rounds the nested frame count to the nearest frame and clamps negatives to 0.
        return Math.Max(0, (int)Math.Round(nestedFps.FramesForSeconds(layer.SourceSeconds)));
    }

    private static int NestedTimelineFrameForClip(Clip clip, int parentFrame, FrameRate parentFps, FrameRate nestedFps)
    {
        // Used for transition sides, where the clip must be timed at a chosen parent frame instead
        // of through a resolved layer.
        double sourceSeconds = TimelineFrameResolver.SourceSecondsAt(clip, parentFrame, parentFps);
        return Math.Max(0, (int)Math.Round(nestedFps.FramesForSeconds(sourceSeconds)));
    }

    /// <summary>
    /// Crops a decoded full-frame clip to its visible (uncropped) part: returns the cropped
    /// pixels plus a transform rectangle sized to exactly those pixels, so the clip's normalized
    /// transform still means "position/size of the visible picture" instead of being stretched
    /// back to cover the cropped-away source texels. Returns null when the clip is fully
    /// cropped away. The input frame is disposed when a crop is actually applied.
    /// </summary>
    private static (VideoFrame Picture, Transform Transform, bool Cropped)? CropToVisible(VideoFrame picture, Crop crop, Transform transform, int canvasWidth, int canvasHeight)
    {
        // Returned unchanged and not disposed, so the caller still owns the input frame.
        if (crop is null || crop.IsIdentity)
        {
            return (picture, transform, false);
        }

        // A buffer shorter than width times height times 4 is passed through uncropped; the copy
        // below assumes 4 bytes per pixel.
        if (picture.Data.Length < (long)picture.Width * picture.Height * 4)
        {
            return (picture, transform, false);
        }

        // The transform is fitted to the picture inside the canvas, then the crop yields the kept
        // source rectangle and its placement, or null when nothing remains.
        CropRegion? region = ClipPlacement.VisibleRegion(ClipPlacement.FitInBox(transform, picture.Width, picture.Height, canvasWidth, canvasHeight), picture.Width, picture.Height, crop, canvasWidth, canvasHeight);
        if (region is null)
        {
            // The input is disposed before null is returned, so callers must not dispose it again.
            picture.Dispose();
            return null;
        }

        // Rows are copied one at a time, since the kept rectangle is narrower than the source
        // rows.
        int rowBytes = region.Width * 4;
        int fullRowBytes = picture.Width * 4;
        byte[] cropped = new byte[region.Height * rowBytes];
        for (int row = 0; row < region.Height; row++)
        {
            Buffer.BlockCopy(
                picture.Data, (region.Y + row) * fullRowBytes + region.X * 4,
                cropped, row * rowBytes, rowBytes);
        }

        // The pixel format carries over, so BGRA or RGBA input keeps its byte order.
        var frame = new VideoFrame(region.Width, region.Height, cropped, picture.PixelFormat);
        picture.Dispose();
        // The placement replaces the clip's transform so the rectangle matches exactly the kept
        // pixels.
        return (frame, region.Placement, true);
    }

    private async Task<VideoFrame?> TryDecodeLottieOrPlaceholderAsync(ResolvedFrameClip layer, int width, int height, CancellationToken cancellationToken)
    {
        // Inspection and rendering run on the thread pool through the shared engine instance.
        return await Task.Run(() =>
        {
            // A cancelled token throws here and is not caught below, so cancellation reaches the
            // caller and does not become a placeholder.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The animation's own size and the clip's placement choose the render size,
                // limited by the 4096 argument.
                LottieMetadata metadata = ThorVgLottieEngine.Shared.Inspect(layer.MediaPath);
                (int renderWidth, int renderHeight) = LottieTiming.RenderSizeForPlacement(
                    metadata.Width,
                    metadata.Height,
                    layer.Transform,
                    width,
                    height,
                    4096);

                return ThorVgLottieEngine.Shared.RenderFrame(
                    layer.MediaPath,
                    layer.SourceSeconds,
                    renderWidth,
                    renderHeight);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unresolved path or a file that fails to load draws a checkered placeholder
                // instead of failing the whole frame, and is reported as not drawn.
                ReportSkipped(layer.ClipId, layer.MediaRef, "Lottie could not be drawn: " + ex.Message);
                // The placeholder uses the full output size, and the caller then crops and places
                // it like real media.
                return MakePlaceholderFrame(width, height, 40, 40, 40, 255);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private static VideoFrame MakePlaceholderFrame(int width, int height, byte r, byte g, byte b, byte a)
    {
        // Sizes below 1 become 1, so the buffer is never empty.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        byte[] bytes = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Squares are 8 pixels wide; odd squares use half the given colour, so 40
                // alternates with 20, and every pixel takes alpha a.
                bool evenSquare = ((x / 8) + (y / 8)) % 2 == 0;
                int i = (y * width + x) * 4;
                bytes[i] = evenSquare ? r : (byte)(r / 2);
                bytes[i + 1] = evenSquare ? g : (byte)(g / 2);
                bytes[i + 2] = evenSquare ? b : (byte)(b / 2);
                bytes[i + 3] = a;
            }
        }

        return new VideoFrame(width, height, bytes, "rgba");
    }

    /// <summary>
    /// Composites one already-decoded layer into a flat full-canvas picture and disposes the layer.
    /// </summary>
    private VideoFrame? FlattenSide(CompositorLayer? layer, int width, int height)
    {
        if (layer is null)
        {
            return null;
        }

        // The layer's frame is disposed even if Render throws, so the caller never disposes a
        // flattened side layer.
        try
        {
            return _compositor.Render(new[] { layer }, width, height);
        }
        finally
        {
            layer.Frame.Dispose();
        }
    }

    private static bool PictureAtFrameIsFullyTransparent(Timeline timeline, int frame)
    {
        // True only when at least one active picture clip exists and every active one is faded to
        // 0 or fully cropped; with no picture clips it is false and the caller returns null.
        bool anyPicture = false;
        foreach (Track track in timeline.Tracks)
        {
            if (track.Hidden)
            {
                continue;
            }

            foreach (Clip clip in track.Clips)
            {
                if (!clip.Enabled || !clip.Contains(frame) || !IsPictureClip(clip))
                {
                    continue;
                }

                // Any picture clip still showing means the empty frame has another cause, and the
                // caller returns null.
                if (clip.OpacityAt(frame) > 0 && !CropHidesPicture(clip.CropAt(frame)))
                {
                    return false;
                }

                anyPicture = true;
            }
        }

        return anyPicture;
    }

    /// <summary>Whether the crop fully erases the picture.</summary>
    private static bool CropHidesPicture(Crop crop)
    {
        // Left 0.6 with Right 0.4 sums to 1.0 and hides the picture, as does Top 0.5 with Bottom
        // 0.5.
        return crop.Left + crop.Right >= 1.0 || crop.Top + crop.Bottom >= 1.0;
    }

    private static bool IsPictureClip(Clip clip)
    {
        // Audio never counts as a picture.
        if (clip.MediaType == ClipType.audio)
        {
            return false;
        }

        if (clip.MediaType == ClipType.text)
        {
            // A title clip counts only when it has text to draw.
            return !string.IsNullOrEmpty(clip.TextContent);
        }

        return clip.MediaType
            is ClipType.video
            or ClipType.image
            or ClipType.lottie
            or ClipType.sequence;
    }

    private static byte[] OpaqueBlack(int width, int height)
    {
        // Only the alpha bytes are set to 255; the colour bytes stay zero.
        var data = new byte[width * height * 4];
        for (int index = 3; index < data.Length; index += 4)
        {
            data[index] = 255;
        }

        return data;
    }

    private static List<ResolvedTransition> ActiveTransitions(Timeline timeline, int frame)
    {
        var result = new List<ResolvedTransition>();
        foreach (ResolvedTransition transition in timeline.ResolveTransitions(false))
        {
            // A transition is kept only when both of its clips are enabled and it covers the
            // frame.
            if (transition.ClipA.Enabled && transition.ClipB.Enabled && transition.IsActiveAt(frame))
            {
                result.Add(transition);
            }
        }

        return result;
    }

    private static double TransitionProgress(ResolvedTransition transition, int frame)
    {
        // A transition of 0 or 1 frames shows its incoming side fully.
        if (transition.Frames <= 1)
        {
            return 1.0;
        }

        // Progress is the frame's offset into the transition over its length; start 100 with 20
        // frames gives 0.25 at frame 105, clamped to [0, 1].
        return Math.Clamp((frame - transition.StartFrame) / (double)transition.Frames, 0.0, 1.0);
    }

    /// <summary>One Program clip layer that could not be rendered, with the reason.</summary>
    public sealed record SkippedLayer(string ClipId, string? MediaRef, string Reason);
}
