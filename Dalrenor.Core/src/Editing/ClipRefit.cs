using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Editing;

/// <summary>
/// Re-fits clips after a canvas-size change.
///
/// <para>Text clips counter-scale their box width by
/// <c>(oldW/oldH)/(newW/newH)</c>, clamped to 0.05..0.96, so each text keeps
/// its pixel width on the new canvas. Active scale keyframes are counter-scaled
/// by the same factor, and active position keyframes are shifted by half the
/// change in on-screen width.</para>
///
/// <para>Other clips need their source pixel size; without it they are left
/// untouched. With it, two cases:</para>
/// <list type="number">
/// <item>
/// <b>Not animated and still at fit-in-old-canvas.</b> The clip's visible fit
/// equals what <see cref="LayoutEngine.FitTransform"/> computes for the source
/// on the old canvas, i.e. the user hasn't manually resized it. Recompute the
/// fit for the new canvas.
/// </item>
/// <item>
/// <b>Otherwise</b> (animated scale, manually resized clip). The height and
/// every active scale-track B value are multiplied by
/// <c>(newW/newH)/(oldW/oldH)</c>; the width stays as it is.
/// </item>
/// </list>
/// </summary>
public static class ClipRefit
{
    /// <summary>Width/height-fraction tolerance for "did the user manually resize the clip?".</summary>
    private const double SizeMatchTolerance = 0.0001;

    /// <summary>
    /// Refits a timeline's clips after a canvas-size change. Call
    /// before writing the new canvas dimensions back into the timeline.
    /// </summary>
    /// <returns>Number of clips refitted.</returns>
    public static int ForCanvasChange(Timeline timeline, int newWidth, int newHeight,
                                      Func<Clip, (int w, int h)?> sourceSize)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        ArgumentNullException.ThrowIfNull(sourceSize);

        // These are read from the timeline, which is why the caller must refit before writing the
        // new size back.
        var oldW = timeline.Width;
        var oldH = timeline.Height;

        // No reference canvas — bail.
        if (oldW <= 0 || oldH <= 0 || newWidth <= 0 || newHeight <= 0) return 0;
        // No-op when the canvas hasn't actually changed.
        if (oldW == newWidth && oldH == newHeight) return 0;

        var refitted = 0;
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
            {
                // Text clips: counter-scale the box width so each text keeps
                // its pixel width on the new canvas.
                if (clip.MediaType == ClipType.text)
                {
                    var aspectRatio = (double)oldW / oldH;
                    var targetAspect = (double)newWidth / newHeight;
                    // Example: going from 1920x1080 (1.78) to 1080x1920 (0.5625) gives a factor of
                    // 3.16. The width is then clamped to 0.96 below.
                    var widthScale = aspectRatio / targetAspect;
                    if (Math.Abs(widthScale - 1.0) <= SizeMatchTolerance) continue;

                    var oldBoxW = clip.Transform.Width;
                    // This skips zero-width boxes, which could not be rescaled and would make the
                    // next ratio divide by zero.
                    if (oldBoxW <= 1e-6) continue;

                    var newBoxW = Math.Clamp(oldBoxW * widthScale, 0.05, 0.96);
                    // This is the factor actually applied after clamping, so the keyframe and
                    // position updates match the final width and not the unclamped target.
                    var newWidthScale = newBoxW / oldBoxW;
                    if (Math.Abs(newWidthScale - 1.0) <= SizeMatchTolerance) continue;

                    // Record each position keyframe's on-screen width before
                    // the base changes…
                    List<double>? beforeWidths = null;
                    // Widths are sampled before Transform.Width changes because SizeAt reads the
                    // current base, and the after-minus-before difference needs both states.
                    if (clip.PositionTrack is { IsActive: true } positionBefore)
                    {
                        // The list is indexed in the same order as Keyframes, and the loop below
                        // depends on that order and count staying unchanged in between.
                        beforeWidths = new List<double>(positionBefore.Keyframes.Count);
                        foreach (var k in positionBefore.Keyframes)
                            beforeWidths.Add(clip.SizeAt(clip.StartFrame + k.Frame).Item1);
                    }

                    clip.Transform.Width = newBoxW;

                    // …counter-scale the scale keyframes by the same factor…
                    if (clip.ScaleTrack is { IsActive: true } scale)
                    {
                        foreach (var kf in scale.Keyframes)
                        {
                            // Scale A is clamped to 1e-4..16 so repeated refits cannot collapse it
                            // to zero or grow it without bound. B, the vertical scale, is left
                            // alone.
                            kf.Value = new AnimPair(
                                Math.Clamp(kf.Value.A * newWidthScale, 1e-4, 16.0),
                                kf.Value.B);
                        }
                    }

                    // …then shift each position keyframe by half the change
                    // in its on-screen width.
                    if (clip.PositionTrack is { IsActive: true } position
                        && beforeWidths is not null)
                    {
                        for (var j = 0; j < position.Keyframes.Count; j++)
                        {
                            var k = position.Keyframes[j];
                            // Shifting left by half the width change keeps each keyframe's box
                            // centred, because position A apparently marks the left edge.
                            var shift = (clip.SizeAt(clip.StartFrame + k.Frame).Item1 - beforeWidths[j]) / 2.0;
                            k.Value = new AnimPair(k.Value.A - shift, k.Value.B);
                        }
                    }

                    refitted++;
                    continue;
                }

                // Source pixel dimensions; without them the clip is left as it is.
                (int w, int h)? src = sourceSize(clip);

                // This skips clips with no known size and sizes with a zero or negative side.
                if (src is not { w: > 0, h: > 0 }) continue;

                // (new aspect) / (old aspect)  =  fitInW_old / fitInW_new.
                var srcAspect  = src.Value.w / (double)src.Value.h;
                // Dividing the old by the new gives newAspect/oldAspect. Example: going from 16:9
                // to 4:3 gives 1.333/1.778 = 0.75.
                var fitInWOld  = srcAspect / ((double)oldW / oldH);
                var fitInWNew  = srcAspect / ((double)newWidth / newHeight);

                var isAnimated = clip.ScaleTrack is { IsActive: true };
                var intrinsic  = LayoutEngine.FitTransform(src.Value.w, src.Value.h, oldW, oldH);
                // The current box is re-fitted to the source aspect before comparing, so a box
                // that differs only by letterbox padding still counts as the default.
                var visible    = ClipPlacement.FitInBox(clip.Transform, src.Value.w, src.Value.h, oldW, oldH);

                // An active scale track always takes the proportional path, even when the base
                // size matches the default fit.
                if (!isAnimated && SameSize(visible, intrinsic))
                {
                    // Still at its fit-in-old-canvas default: recompute the
                    // fit for the new canvas.
                    var fitted = LayoutEngine.FitTransform(src.Value.w, src.Value.h, newWidth, newHeight);
                    clip.Transform.Width = fitted.Width;
                    clip.Transform.Height = fitted.Height;
                }
                else
                {
                    // Animated or manually resized: counter-scale the height
                    // and every scale-track B value by the same factor.
                    var resizeFactor = fitInWOld / fitInWNew;
                    // Height and scale B are scaled together so every keyframe's on-screen height
                    // changes by the same factor.
                    clip.Transform.Height *= resizeFactor;
                    if (clip.ScaleTrack is { IsActive: true } scaleTrack)
                        foreach (var k in scaleTrack.Keyframes)
                            k.Value.B *= resizeFactor;
                }
                // Both paths count as refitted, even when the proportional factor changes nothing.
                refitted++;
            }
        return refitted;
    }

    /// <summary>
    /// Once a manifest entry's source size is known, gives every clip that
    /// references it, has no active scale track and still carries the default
    /// (unsized) transform the fit for its timeline's canvas.
    /// </summary>
    /// <param name="timelines">All known timelines.</param>
    /// <param name="entry">Manifest entry whose source size became known.</param>
    /// <returns>Number of clips resized.</returns>
    public static int AfterSourceSizeKnown(IEnumerable<Timeline> timelines, MediaManifestEntry entry)
    {
        ArgumentNullException.ThrowIfNull(timelines);
        ArgumentNullException.ThrowIfNull(entry);
        // Missing or non-positive source sizes are ignored, so no fit is computed from an unknown
        // aspect.
        if (entry.SourceWidth is not > 0 || entry.SourceHeight is not > 0) return 0;

        // A freshly constructed Transform stands for the untouched default. Any clip whose size
        // differs from it has already been sized or changed by hand.
        var unsized = new Transform();
        var resolved = 0;
        foreach (var timeline in timelines)
        {
            // The fit is computed once per timeline because it depends only on that timeline's
            // canvas.
            var fit = LayoutEngine.FitTransform(entry, timeline);
            foreach (var track in timeline.Tracks)
                foreach (var clip in track.Clips)
                {
                    if (clip.MediaRef != entry.Id) continue;
                    if (clip.ScaleTrack is { IsActive: true }) continue;
                    if (!SameSize(clip.Transform, unsized)) continue;

                    clip.Transform.Width = fit.Width;
                    clip.Transform.Height = fit.Height;
                    resolved++;
                }
        }
        return resolved;
    }

    /// <summary>
    /// Source pixel size of a clip: from its manifest entry when known, else,
    /// for a nested sequence, that sequence's canvas size.
    /// </summary>
    /// <param name="manifest">The media manifest.</param>
    /// <param name="timelines">All known timelines.</param>
    /// <param name="clip">The clip to size.</param>
    /// <returns>The source size, or <see langword="null"/> when unknown.</returns>
    public static (int w, int h)? SourceSize(MediaManifest manifest, IEnumerable<Timeline> timelines, Clip clip)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(timelines);
        ArgumentNullException.ThrowIfNull(clip);

        var entry = manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
        // Manifest sizes take priority. A nested sequence falls back to its timeline's canvas only
        // when the manifest has no usable size.
        if (entry?.SourceWidth is > 0 && entry.SourceHeight is > 0)
            return (entry.SourceWidth.Value, entry.SourceHeight.Value);

        if (clip.SourceClipType == ClipType.sequence)
        {
            var nested = timelines.FirstOrDefault(t => t.Id == clip.MediaRef);
            if (nested is not null && nested.Width > 0 && nested.Height > 0)
                return (nested.Width, nested.Height);
        }
        return null;
    }

    /// <summary>
    /// Only width and height are compared. Position, rotation and flips are ignored.
    /// </summary>
    private static bool SameSize(Transform a, Transform b)
        => Math.Abs(a.Width - b.Width) < SizeMatchTolerance
           && Math.Abs(a.Height - b.Height) < SizeMatchTolerance;
}
