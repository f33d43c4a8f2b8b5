/*
 * Maps timeline clips to rectangles in the letterboxed preview view, and finds which clip lies
 * under a pointer. HitTest and TryGetOverlayBox first compute the contain-fit letterbox. They then
 * filter tracks and clips with the visibility predicates and hand each candidate to
 * TryComputeClipBox. That method takes the clip's transform in normalized canvas units and
 * optionally fits it to the native source size from a resolver built by CreateSourceSizeResolver.
 * It then applies the crop and scales the result into view coordinates. Text clips are always
 * tested before media clips, and no state is kept between calls.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Preview;

/// <summary>
/// Pure hit-testing and overlay-geometry helpers for the editable preview.
/// No Avalonia / rendering dependencies.
/// </summary>
public static class PreviewHitTester
{
    /// <summary>Minimum opacity required for a clip to be hit-testable/handled.</summary>
    public const double MinimumVisibleOpacity = 0.01;

    /// <summary>
    /// True Contain-Fit letterbox rect (aspect preserved) for the live preview
    /// surface inside a host view of the given logical size.
    /// </summary>
    public static PreviewRect LetterboxRect(
        double viewWidth,
        double viewHeight,
        double canvasAspect)
    {
        // NaN passes the non-positive comparisons because every comparison with NaN is false, so
        // the finite checks are what reject NaN and infinite sizes.
        if (viewWidth <= 0 || viewHeight <= 0 || canvasAspect <= 0 ||
            !double.IsFinite(viewWidth) || !double.IsFinite(viewHeight) ||
            !double.IsFinite(canvasAspect))
        {
            return PreviewRect.Empty;
        }

        // The view is wider than the canvas, so the bars are left and right. For example, a
        // 1000x500 view with aspect 16/9 gives w≈888.9 and x≈55.6, so the rect is (55.6, 0, 888.9,
        // 500).
        if (viewWidth / viewHeight > canvasAspect)
        {
            var w = viewHeight * canvasAspect;
            return new PreviewRect((viewWidth - w) / 2d, 0d, w, viewHeight);
        }
        else
        {
            // The view is taller than or equal to the canvas aspect, so the bars are top and
            // bottom. For example, an 800x800 view with aspect 16/9 gives h=450 and y=175.
            var h = viewWidth / canvasAspect;
            return new PreviewRect(0d, (viewHeight - h) / 2d, viewWidth, h);
        }
    }

    /// <summary>
    /// True Contain-Fit letterbox rect for a canvas of explicit pixel size.
    /// </summary>
    public static PreviewRect LetterboxRect(
        double viewWidth,
        double viewHeight,
        int canvasWidth,
        int canvasHeight)
    {
        // Rejecting a zero height here prevents division by zero in the aspect computation below.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return PreviewRect.Empty;
        }

        return LetterboxRect(
            viewWidth,
            viewHeight,
            canvasWidth / (double)canvasHeight);
    }

    /// <summary>
    /// Builds a native source-size resolver from project media records.
    /// </summary>
    public static Func<Clip, (int Width, int Height)?> CreateSourceSizeResolver(
        MediaManifest? manifest,
        Func<string, Timeline?>? timelineLookup = null)
    {
        // The manifest is captured, and each call does a linear search for the first entry whose
        // Id matches ordinally. With a null manifest, only nested-sequence timelines can supply a
        // size.
        return clip => ResolveSourceSize(
            clip,
            manifest is null
                ? null
                : id => manifest.Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal)),
            timelineLookup);
    }

    /// <summary>
    /// Builds a native source-size resolver backed by a media resolver.
    /// </summary>
    public static Func<Clip, (int Width, int Height)?> CreateSourceSizeResolver(
        MediaResolver? resolver,
        Func<string, Timeline?>? timelineLookup = null) =>
        clip => ResolveSourceSize(
            clip,
            resolver is null ? null : resolver.Entry,
            timelineLookup);

    /// <summary>
    /// Returns the clip ID of the single topmost visible, unlocked clip whose
    /// overlay box contains the point, or null for background / no hit.
    /// </summary>
    public static string? HitTest(
        Timeline timeline,
        int frame,
        double viewX,
        double viewY,
        double viewWidth,
        double viewHeight,
        Func<Clip, (int Width, int Height)?>? sourceSize = null)
    {
        // This throws ArgumentNullException for a null timeline.
        ArgumentNullException.ThrowIfNull(timeline);
        var letterbox = LetterboxRect(
            viewWidth,
            viewHeight,
            timeline.Width,
            timeline.Height);
        // A point in the letterbox bars never hits anything, even if a clip's box extends past the
        // canvas edge there.
        if (letterbox.IsEmpty || !letterbox.Contains(viewX, viewY))
        {
            return null;
        }

        PreviewOverlayBox? box;

        // This is the text pass. Tracks are walked in list order, and clips within a track from
        // last to first, so a later clip in the list wins over an earlier one. Text boxes ignore
        // the source-size resolver. Because this whole pass runs first, any text clip beats every
        // media clip, whichever track it sits on.
        for (var ti = 0; ti < timeline.Tracks.Count; ti++)
        {
            var track = timeline.Tracks[ti];
            if (!IsInteractiveVisualTrack(track)) continue;

            for (var ci = track.Clips.Count - 1; ci >= 0; ci--)
            {
                var clip = track.Clips[ci];
                if (!IsVisibleTextClip(clip, frame)) continue;
                box = TryComputeClipBox(clip, true, timeline, frame, letterbox, null);
                if (box is not null && box.Value.ContainsViewPoint(viewX, viewY))
                {
                    return clip.Id;
                }
            }
        }

        // This is the media pass. Each track contributes at most the single clip that
        // VisibleClipAt selects, and its box uses source-size fitting.
        for (var ti = 0; ti < timeline.Tracks.Count; ti++)
        {
            var track = timeline.Tracks[ti];
            if (!IsInteractiveVisualTrack(track)) continue;

            var clip = VisibleClipAt(track, frame);
            if (clip is null) continue;
            if (!IsVisibleMediaClip(clip, frame)) continue;
            box = TryComputeClipBox(clip, false, timeline, frame, letterbox, sourceSize);
            if (box is not null && box.Value.ContainsViewPoint(viewX, viewY))
            {
                return clip.Id;
            }
        }

        // Returning null means the point hit the background or no eligible clip.
        return null;
    }

    /// <summary>
    /// Overlay geometry for an editable visible clip, or null when the clip
    /// is ineligible (hidden, locked, text, missing, invalid, empty viewport).
    /// Coordinates are logical view-space.
    /// </summary>
    public static PreviewOverlayBox? TryGetOverlayBox(
        Timeline timeline,
        string? clipId,
        int frame,
        double viewWidth,
        double viewHeight,
        Func<Clip, (int Width, int Height)?>? sourceSize = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        // A null or empty id is rejected before any geometry is computed.
        if (string.IsNullOrEmpty(clipId))
        {
            return null;
        }

        var letterbox = LetterboxRect(
            viewWidth,
            viewHeight,
            timeline.Width,
            timeline.Height);
        // The letterbox is empty for a degenerate view size or a non-positive canvas size.
        if (letterbox.IsEmpty)
        {
            return null;
        }

        // The first track holding the id decides the outcome, because every branch below returns.
        // Later tracks are never consulted, even if one of them would qualify.
        foreach (var track in timeline.Tracks)
        {
            var clip = track.Clips.FirstOrDefault(
                c => string.Equals(c.Id, clipId, StringComparison.Ordinal));
            if (clip is null) continue;

            // A clip on a hidden, locked, audio or subtitle track gets no overlay.
            if (!IsInteractiveVisualTrack(track)) return null;
            if (IsTextClipCandidate(clip))
            {
                return IsVisibleTextClip(clip, frame)
                    ? TryComputeClipBox(clip, true, timeline, frame, letterbox, null)
                    : null;
            }
            else
            {
                if (!IsVisibleMediaClip(clip, frame)) return null;
                // This mirrors HitTest's media pass, so an overlay is only produced for a clip
                // that pass could return.
                if (VisibleClipAt(track, frame) != clip) return null;
                return TryComputeClipBox(
                    clip,
                    false,
                    timeline,
                    frame,
                    letterbox,
                    sourceSize);
            }
        }

        return null;
    }

    static (int Width, int Height)? ResolveSourceSize(
        Clip clip,
        Func<string, MediaManifestEntry?>? entryLookup,
        Func<string, Timeline?>? timelineLookup)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // These types carry no picture, so they have no native size.
        if (clip.MediaType is ClipType.audio or ClipType.text or ClipType.subtitle)
            return null;
        // A nested sequence takes the nested timeline's canvas size when that size is positive.
        // Otherwise it falls through to the manifest lookup below.
        if (clip.MediaType == ClipType.sequence || clip.SourceClipType == ClipType.sequence)
        {
            if (!string.IsNullOrEmpty(clip.MediaRef))
            {
                var nested = timelineLookup?.Invoke(clip.MediaRef);
                if (nested is not null && nested.Width > 0 && nested.Height > 0)
                    return (nested.Width, nested.Height);
            }
        }
        if (!string.IsNullOrEmpty(clip.MediaRef))
        {
            var entry = entryLookup?.Invoke(clip.MediaRef);
            // Both dimensions must be present and positive, or the clip is treated as having an
            // unknown size.
            if (entry?.SourceWidth is { } width and > 0
                && entry.SourceHeight is { } height and > 0)
            {
                return (width, height);
            }
        }

        return null;
    }

    static bool IsInteractiveVisualTrack(Track track) =>
        track.Type is not ClipType.audio and not ClipType.subtitle &&
        !track.Hidden && !track.Locked;

    /// <summary>
    /// A clip counts as text when it has the explicit text type, or when it is any non-audio,
    /// non-subtitle clip that carries text content.
    /// </summary>
    static bool IsTextClipCandidate(Clip clip) =>
        clip.MediaType is not ClipType.audio and not ClipType.subtitle &&
        (clip.MediaType == ClipType.text || !string.IsNullOrEmpty(clip.TextContent));

    static bool IsVisibleTextClip(Clip clip, int frame)
    {
        if (!clip.Enabled) return false;
        if (!IsTextClipCandidate(clip)) return false;
        // A text clip with empty content has nothing to draw, so it cannot be picked.
        if (string.IsNullOrEmpty(clip.TextContent)) return false;
        if (!clip.Contains(frame)) return false;
        return IsVisibleOpacity(clip.OpacityAt(frame));
    }

    static bool IsVisibleMediaClip(Clip clip, int frame)
    {
        if (!clip.Enabled) return false;
        // Only these types are handled as visual media. Every other type is rejected.
        if (clip.MediaType is not (
                ClipType.video or ClipType.image or ClipType.lottie or ClipType.sequence))
        {
            return false;
        }

        if (!clip.Contains(frame)) return false;

        return IsVisibleOpacity(clip.OpacityAt(frame));
    }

    /// <summary>
    /// The threshold is strict, so an opacity of exactly 0.01 counts as invisible. NaN or infinite
    /// opacity is also invisible.
    /// </summary>
    static bool IsVisibleOpacity(double opacity) =>
        double.IsFinite(opacity) && opacity > MinimumVisibleOpacity;

    static Clip? VisibleClipAt(Track track, int frame)
    {
        // This uses a stable sort by StartFrame, so clips with equal starts keep their list order
        // and the first enabled one claims the span. For example, with A at 0–100 and B at 50–150,
        // at frame 120 A sets coveredUntil to 100, B is skipped because 50 < 100, and the result
        // is null.
        var coveredUntil = int.MinValue;
        foreach (var clip in track.Clips.OrderBy(c => c.StartFrame))
        {
            if (!clip.Enabled) continue;

            // A clip starting before the end of an earlier enabled clip is
            // skipped, so the earlier clip that contains the playhead wins.
            if (clip.StartFrame < coveredUntil) continue;
            coveredUntil = clip.EndFrame;

            if (clip.Contains(frame)) return clip;
            // Later clips start even later in the sorted order, so none of them can contain the
            // frame.
            if (clip.StartFrame > frame) break;
        }
        return null;
    }

    static PreviewOverlayBox? TryComputeClipBox(
        Clip clip,
        bool isTextPass,
        Timeline timeline,
        int frame,
        PreviewRect letterbox,
        Func<Clip, (int Width, int Height)?>? sourceSize)
    {
        // The transform is in normalized canvas units, as shown by the view mapping further down.
        var logical = clip.TransformAt(frame);
        if (!IsValidBox(logical))
        {
            return null;
        }

        var crop = clip.CropAt(frame);
        // Crops that sum to the full width or height, or that are not finite, leave no picture.
        if (CropHidesPicture(crop))
        {
            return null;
        }

        var canvasWidth = timeline.Width;
        var canvasHeight = timeline.Height;
        if (canvasWidth <= 0 || canvasHeight <= 0) return null;

        (int Width, int Height)? source = null;
        var placed = logical;
        // Only media clips with a known positive source size are passed through FitInBox.
        // Otherwise the logical box is used as-is.
        if (!isTextPass && sourceSize is not null)
        {
            var size = sourceSize(clip);
            if (size is { Width: > 0, Height: > 0 })
            {
                source = size;
                placed = ClipPlacement.FitInBox(
                    logical,
                    size.Value.Width,
                    size.Value.Height,
                    canvasWidth,
                    canvasHeight);
            }
        }

        Transform displayed;
        // An identity crop leaves the placed box unchanged.
        if (crop.IsIdentity)
        {
            displayed = placed;
        }
        else if (source is { Width: > 0, Height: > 0 } size)
        {
            // With a known source size, ClipPlacement computes the visible region, and a null
            // result means no box.
            var visible = ClipPlacement.VisibleRegion(
                placed,
                size.Width,
                size.Height,
                crop,
                canvasWidth,
                canvasHeight);
            if (visible is null)
            {
                return null;
            }

            displayed = visible.Placement;
        }
        else
        {
            // Without a source size, the crop is applied as plain fractions of the placed box.
            var fallback = ApplyContinuousCrop(
                placed,
                crop,
                canvasWidth,
                canvasHeight);
            if (fallback is null)
            {
                return null;
            }

            displayed = fallback;
        }

        if (!IsValidBox(displayed))
        {
            return null;
        }

        // Normalized values are scaled by the letterbox. For example, CenterX 0.5 in a letterbox
        // at x=55.6 with width 888.9 maps to 500.
        var viewCenterX = letterbox.X + displayed.CenterX * letterbox.Width;
        var viewCenterY = letterbox.Y + displayed.CenterY * letterbox.Height;
        var viewWidth = displayed.Width * letterbox.Width;
        var viewHeight = displayed.Height * letterbox.Height;

        // Along with the view geometry, the box also carries the normalized displayed size, the
        // center shift caused by cropping relative to the logical box, and the pre-crop placed
        // size.
        return new PreviewOverlayBox(
            clip.Id,
            viewCenterX,
            viewCenterY,
            viewWidth,
            viewHeight,
            displayed.Rotation,
            letterbox,
            displayed.Width,
            displayed.Height,
            displayed.CenterX - logical.CenterX,
            displayed.CenterY - logical.CenterY,
            placed.Width,
            placed.Height);
    }

    static Transform? ApplyContinuousCrop(
        Transform placed,
        Crop crop,
        int canvasWidth,
        int canvasHeight)
    {
        // The right and bottom edges are measured from the far side, so they are converted to
        // positions (1 − crop) before clamping.
        var left = Math.Clamp(crop.Left, 0d, 1d);
        var right = Math.Clamp(1d - crop.Right, 0d, 1d);
        var top = Math.Clamp(crop.Top, 0d, 1d);
        var bottom = Math.Clamp(1d - crop.Bottom, 0d, 1d);
        // A window with zero or inverted width or height shows nothing.
        if (right <= left || bottom <= top) return null;

        // This is the crop-window center's offset from the box center, in canvas pixels, mirrored
        // when the box is flipped.
        var localX = ((left + right) / 2d - .5d)
            * placed.Width * canvasWidth
            * (placed.FlipHorizontal ? -1d : 1d);
        var localY = ((top + bottom) / 2d - .5d)
            * placed.Height * canvasHeight
            * (placed.FlipVertical ? -1d : 1d);
        // The offset is rotated by the box's rotation in degrees so the window moves with a
        // rotated clip, then converted back to normalized units. For example, Left=0.2, Right=0,
        // width 0.5, canvas 1000 and no rotation give localX=50, CenterX shifted by 0.05, and
        // Width 0.4.
        var radians = placed.Rotation * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sine = Math.Sin(radians);
        var deltaX = localX * cos - localY * sine;
        var deltaY = localX * sine + localY * cos;
        var result = placed.Clone();
        result.CenterX = placed.CenterX + deltaX / canvasWidth;
        result.CenterY = placed.CenterY + deltaY / canvasHeight;
        result.Width = placed.Width * (right - left);
        result.Height = placed.Height * (bottom - top);
        return result;
    }

    /// <summary>
    /// Any non-finite edge, or a pair of opposite edges summing to 1 or more, hides the picture.
    /// </summary>
    static bool CropHidesPicture(Crop crop) =>
        !double.IsFinite(crop.Left) ||
        !double.IsFinite(crop.Right) ||
        !double.IsFinite(crop.Top) ||
        !double.IsFinite(crop.Bottom) ||
        crop.Left + crop.Right >= 1d ||
        crop.Top + crop.Bottom >= 1d;

    /// <summary>
    /// NaN sizes fail the positive checks, and infinite centers, sizes or rotation fail the finite
    /// checks.
    /// </summary>
    static bool IsValidBox(Transform t)
    {
        return t.Width > 0 &&
               t.Height > 0 &&
               double.IsFinite(t.CenterX) &&
               double.IsFinite(t.CenterY) &&
               double.IsFinite(t.Width) &&
               double.IsFinite(t.Height) &&
               double.IsFinite(t.Rotation);
    }
}
