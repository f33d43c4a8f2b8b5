/*
 * Draws the timeline's track lanes onto LaneCanvas, and the drop feedback for a new track onto
 * DropOverlayCanvas. DrawLanes clears everything and rebuilds the ruler and every lane.
 * RedrawTrimTracks rebuilds only the lanes named in the current drag snapshots. Each lane is drawn
 * by DrawTrackLane, which routes every element through AddLaneChild while _laneBucket is set, then
 * files the list in _laneByTrack. That list lets RemoveTrackLane later take just that lane's
 * elements off the canvas, stopping any generating overlays first. After each pass,
 * SettleStripPreference decides whether _preferCachedStrip still holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.Media;
using Dalrenor.Core.Ui;
using Dalrenor.App.Theme;
using Windows.Foundation;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl
{
    private void ShowDropNewTrackIndicator(int insertIndex, int startFrame, int durationFrames)
    {
        // The ghost is collapsed first so that the early return below, taken when no part of the
        // clip is in the viewport, leaves no ghost from an earlier call on screen.
        if (_dropGhost != null)
        {
            _dropGhost.Visibility = Visibility.Collapsed;
        }

        ClipDropOverlay();

        // The indicator is created once and then reused, and it is not hit-testable so it never
        // catches the pointer during the drag.
        if (_dropNewTrackIndicator == null)
        {
            _dropNewTrackIndicator = new Border
            {
                Height = 2,
                Background = AppTheme.Accent.BrandBrush,
                IsHitTestVisible = false,
            };
            DropOverlayCanvas.Children.Add(_dropNewTrackIndicator);
        }

        // An index at or below zero marks the top of the first track, and an index past the last
        // track marks the content bottom less the 2px line. That bottom is never placed above the
        // ruler. Any other index marks the top of that track; with 3 tracks, index 3 gives
        // ContentHeight - 2.
        var y = insertIndex <= 0
            ? _geo.TrackYAt(0)
            : insertIndex >= _geo.TrackCount
                ? Math.Max(_geo.RulerHeight, _geo.ContentHeight - 2)
                : _geo.TrackYAt(insertIndex);

        var offset = BodyScroll.HorizontalOffset;
        // The LaneCanvas origin sets the line's vertical position in overlay space. The scroll
        // viewer origin sets its left edge, so the line spans the visible width.
        var host = LaneCanvas.TransformToVisual(DropOverlayCanvas).TransformPoint(new Point(0, 0));
        var scroll = BodyScroll.TransformToVisual(DropOverlayCanvas).TransformPoint(new Point(0, 0));
        // Before layout the overlay's ActualHeight can be 0, so the height falls back to one that
        // still fits the line.
        var overlayH = DropOverlayCanvas.ActualHeight > 1 ? DropOverlayCanvas.ActualHeight : Math.Max(y + 2, _geo.ContentHeight);
        var viewWidth = BodyScroll.ViewportWidth > 1 ? BodyScroll.ViewportWidth : _viewWidth;
        // The clamp keeps the whole 2px line inside the overlay even when the target row is
        // scrolled out of view.
        var lineY = Math.Clamp(host.Y + y, 0, Math.Max(0, overlayH - 2));
        _dropNewTrackIndicator.Width = Math.Max(2, viewWidth);
        Canvas.SetLeft(_dropNewTrackIndicator, scroll.X);
        Canvas.SetTop(_dropNewTrackIndicator, lineY);
        _dropNewTrackIndicator.Visibility = Visibility.Visible;

        // The dragged clip's extent in content pixels is intersected with the visible range offset
        // to offset + viewWidth. A width of at least 2 keeps a zero-length clip visible.
        var clipLeft = _geo.XForFrame(startFrame);
        var clipWidth = Math.Max(2, durationFrames * _pixelsPerFrame);
        var visible = TimelineGeometry.IntersectHorizontal(
            clipLeft,
            clipWidth,
            offset,
            offset + viewWidth);
        if (visible is not var (left, width))
        {
            return;
        }

        if (_dropGhost == null)
        {
            _dropGhost = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(80, AppTheme.Accent.Brand.R, AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B)),
                BorderBrush = AppTheme.Accent.PrimaryBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
            };
            DropOverlayCanvas.Children.Add(_dropGhost);
        }

        _dropGhost.Width = Math.Max(2, width);
        _dropGhost.Height = 14;
        // Subtracting the scroll offset turns the content x into a viewport x; a visible left of
        // 1000 with offset 1000 lands at scroll.X.
        Canvas.SetLeft(_dropGhost, scroll.X + (left - offset));
        // The 14px ghost sits just above the line, except at index 0, where it sits on the line so
        // that it is not pushed above the first track.
        var ghostY = insertIndex <= 0 ? lineY : Math.Max(0, lineY - 14);
        Canvas.SetTop(_dropGhost, ghostY);
        _dropGhost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Both drop visuals are only collapsed, not removed, so the next ShowDropNewTrackIndicator
    /// reuses them.
    /// </summary>
    private void HideDropGhost()
    {
        if (_dropGhost != null)
        {
            _dropGhost.Visibility = Visibility.Collapsed;
        }

        if (_dropNewTrackIndicator != null)
        {
            _dropNewTrackIndicator.Visibility = Visibility.Collapsed;
        }

        HideSnapIndicator();
        // The recorded snap target is cleared together with its indicator, so a later drag starts
        // unsnapped.
        _snapState.CurrentlySnappedTo = null;
    }

    /// <summary>Full-height tracks, base names, and drop glyph over the ruler row.</summary>
    private void DrawLanes(Timeline timeline)
    {
        PreviewHostControl.PlaybackTrace("lanes", _playheadFrame);
        // Stopwatch timestamps taken here feed the "dlc" mark, which records the clear time and
        // the total time as timestamp differences.
        var t0 = Stopwatch.GetTimestamp();
        // Stop running generation overlays before their elements are dropped from the host.
        StopGeneratingOverlaysInCollection(LaneCanvas.Children);
        // The canvas and the lane map are cleared together so _laneByTrack never lists elements
        // that are already gone.
        LaneCanvas.Children.Clear();
        _laneByTrack.Clear();
        var tClear = Stopwatch.GetTimestamp();
        BeginTransitionPass(timeline);
        // The fallback flag is reset per pass; SettleStripPreference reads it only after every
        // lane has been drawn.
        _stripPassUsedFallback = false;
        RulerCanvas.Children.Clear();

        DrawRuler(timeline.Fps);
        // Filmstrip and waveform cost is summed over every lane of the pass.
        long lFilm = 0, lWave = 0;
        // Lanes are drawn in track order, so later tracks' elements come after earlier ones in
        // LaneCanvas.Children.
        for (var ti = 0; ti < timeline.Tracks.Count; ti++)
        {
            (var f, var w) = DrawTrackLane(timeline, ti);
            lFilm += f;
            lWave += w;
        }

        // Guides and transition tabs are drawn after all lanes, so at equal z-index they sit above
        // every lane's elements.
        DrawLaneMarkGuides(timeline);
        RedrawTransitionTabs();

        SettleStripPreference();
        TimelineTrace.Mark("dlf", lFilm, lWave);
        TimelineTrace.Mark("dlc", tClear - t0, Stopwatch.GetTimestamp() - t0);
    }

    /// <summary>Redraw only the lanes a trim drag touches.</summary>
    private void RedrawTrimTracks()
    {
        // With no session or no active timeline there is nothing to redraw, and the existing lanes
        // stay as they are.
        var timeline = _session?.ActiveTimeline;
        if (timeline == null)
        {
            return;
        }

        RefreshTransitionIndex(timeline);
        _stripPassUsedFallback = false;

        // A lane's transition tabs are drawn with the lane, so redrawing a dirtied lane must
        // re-resolve that lane's transitions. Trim edits re-resolve the index up front because
        // they do not pass through BeginTransitionPass.
        var t0 = Stopwatch.GetTimestamp();
        long lFilm = 0, lWave = 0;
        foreach (var ti in TrimTrackIndexes())
        {
            // The unsigned cast rejects negative and too-large indexes in one compare; -1 becomes
            // 4294967295 and fails.
            if ((uint)ti < (uint)timeline.Tracks.Count)
            {
                (var f, var w) = DrawTrackLane(timeline, ti);
                lFilm += f;
                lWave += w;
            }
        }

        // A trim can lengthen the timeline, so the scroll content may need to widen. The ruler is
        // not redrawn here.
        GrowContentExtent(timeline);
        SettleStripPreference();
        TimelineTrace.Mark("dlf", lFilm, lWave);
        // No full clear happened, so the clear time is recorded as 0.
        TimelineTrace.Mark("dlc", 0, Stopwatch.GetTimestamp() - t0);
    }

    /// <summary>Distinct track indexes in the drag snapshot, first-seen order.</summary>
    private List<int> TrimTrackIndexes()
    {
        // For snapshots on tracks 2, 0, 2 the result is [2, 0], so a lane touched by several
        // dragged clips is drawn only once.
        var seen = new HashSet<int>();
        var indexes = new List<int>();
        foreach (var snapshot in _dragSnapshots)
        {
            if (seen.Add(snapshot.TrackIndex))
            {
                indexes.Add(snapshot.TrackIndex);
            }
        }
        return indexes;
    }

    private void RefreshTransitionIndex(Timeline timeline)
    {
        // The index is built first because the transition blocks are derived from it.
        _transitionIndex = new TransitionIndex(timeline);
        _transitionBlocks = TransitionBlocks.ForTimeline(_transitionIndex);
    }

    private void GrowContentExtent(Timeline timeline)
    {
        // The content only grows here. The 0.5px tolerance skips resizing for sub-pixel
        // differences, and a shorter timeline leaves the width unchanged.
        var needed = TimelineZoom.ContentWidth(timeline.TotalFrames, _pixelsPerFrame, LiveViewportWidth());
        if (needed > BodyContent.Width + 0.5)
        {
            BodyContent.Width = needed;
        }
    }

    private void RemoveTrackLane(int ti)
    {
        // A track with no entry, such as one not yet drawn, has nothing to remove.
        if (_laneByTrack.TryGetValue(ti, out var elements))
        {
            foreach (var element in elements)
            {
                // Overlays are stopped before they leave the canvas, as DrawLanes does for the
                // full clear.
                if (element is GeneratingOverlayControl overlay)
                {
                    overlay.Stop();
                }
                LaneCanvas.Children.Remove(element);
            }

            _laneByTrack.Remove(ti);
        }
    }

    /// <summary>
    /// The collection is only read here; the caller clears it afterwards.
    /// </summary>
    private static void StopGeneratingOverlaysInCollection(UIElementCollection children)
    {
        foreach (var child in children)
        {
            if (child is GeneratingOverlayControl overlay)
            {
                overlay.Stop();
            }
        }
    }

    /// <summary>Drop name chips for a track being redrawn; other lanes keep theirs.</summary>
    private void ForgetTrackLabels(int ti)
    {
        if (_session is null)
        {
            return;
        }

        // Chips are looked up by clip id on the session's active timeline, and the same unsigned
        // compare skips an index out of range.
        var tracks = _session.ActiveTimeline.Tracks;
        if ((uint)ti >= (uint)tracks.Count)
        {
            return;
        }

        foreach (var clip in tracks[ti].Clips)
        {
            // DrawTrackLane re-adds slots only for clips within the drawn range, so off-screen
            // clips of this track end with no slot.
            _clipLabels.Remove(clip.Id);
        }
    }

    /// <summary>
    /// Every lane element goes through here, so during DrawTrackLane it is also recorded in that
    /// lane's bucket. Outside that call the bucket is null and the element goes only to the canvas.
    /// </summary>
    private void AddLaneChild(UIElement element)
    {
        LaneCanvas.Children.Add(element);
        _laneBucket?.Add(element);
    }

    private void SettleStripPreference()
    {
        // The cached-strip preference ends only when no strip work is in flight and no lane in the
        // pass used a fallback. Otherwise it carries over to the next pass.
        if (_preferCachedStrip && _stripInflight == 0 && !_stripPassUsedFallback)
        {
            _preferCachedStrip = false;
        }
    }

    /// <returns>Filmstrip and waveform render cost, measured separately per pass.</returns>
    private (long FilmMs, long WaveMs) DrawTrackLane(Timeline timeline, int ti)
    {
        // The lane's previous elements are removed first so a redraw never stacks a second copy.
        RemoveTrackLane(ti);
        // Only the redrawn lane's name chips go. Forgetting every track's would leave the
        // chips of lanes not in a trim's set blank until something else redrew them.
        ForgetTrackLabels(ti);
        var elements = new List<UIElement>();
        // From here until the finally block, every AddLaneChild call lands in this lane's list.
        _laneBucket = elements;
        long filmMs = 0, waveMs = 0;
        try
        {
        var track = timeline.Tracks[ti];
        var y = _geo.TrackYAt(ti);
        var h = _geo.TrackHeightAt(ti);
        var baseColor = TrackColor(track.Type);
        // visR is the right edge of the view in content pixels and bounds both the clip cull and
        // the handle checks.
        var visR = _viewLeft + _viewWidth;
        var tool = EditorEditContext.Current.ToolMode;

        // A locked lane is drawn with a fainter fill so it reads as read-only.
        var lane = new Rectangle { Width = _viewWidth, Height = h };
        lane.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(track.Locked ? (byte)14 : (byte)28, baseColor.R, baseColor.G, baseColor.B));
        Canvas.SetLeft(lane, 0);
        Canvas.SetTop(lane, y);
        AddLaneChild(lane);

        var separator = new Rectangle { Width = _viewWidth, Height = 1, Fill = AppTheme.Border.SubtleBrush };
        Canvas.SetLeft(separator, 0);
        // The separator fills the lane's last pixel row.
        Canvas.SetTop(separator, y + h - 1);
        AddLaneChild(separator);

        // Trim handles are collected during the clip loop and added after the transition blocks.
        var handles = new List<(double X, double Y, double H, string ClipId, bool Left)>();

        // Manifest entries that are generating or failed, by id; null when there are none.
        Dictionary<string, MediaManifestEntry>? generatingRows = null;
        if (_session != null)
        {
            // Entries are keyed by their ordinal id, and clips find their entry through MediaRef.
            // A clip with an empty MediaRef never matches.
            foreach (var entry in _session.Manifest.Entries)
            {
                if (MediaGenerationPresentation.Classify(entry) != MediaGenerationState.None)
                {
                    generatingRows ??= new Dictionary<string, MediaManifestEntry>(StringComparer.Ordinal);
                    generatingRows[entry.Id] = entry;
                }
            }
        }

        foreach (var clip in track.Clips)
        {
            (var sx, var cy, var sw, var ch2) = _geo.ClipRect(clip, ti);
            // Partial overlap still draws; a fully off-screen clip is skipped.
            var visible = TimelineGeometry.IntersectHorizontal(sx, sw, _viewLeft - 64, visR + 64);
            if (visible is var (visibleLeft, vw2))
            {
                var clipLeft = sx;
                var clipWidth = sw;
                // A clip on a locked lane never draws as selected, even if its id is in the
                // selection.
                var selected = !track.Locked && _selectedClipIds.Contains(clip.Id);
                var clipDisabled = !clip.Enabled;
                MediaManifestEntry? generatingRow = null;
                var generatingState = MediaGenerationState.None;
                if (generatingRows != null && !string.IsNullOrEmpty(clip.MediaRef)
                    && generatingRows.TryGetValue(clip.MediaRef, out generatingRow))
                {
                    generatingState = MediaGenerationPresentation.Classify(generatingRow);
                }

                // Hidden and locked lanes draw their clips fainter.
                var heightFade = track.Hidden ? 0.4 : track.Locked ? 0.62 : 0.92;
                // A disabled clip is capped at 0.35, so a hidden lane's 0.4 and a locked lane's
                // 0.62 both drop to 0.35.
                var clipOpacity = clipDisabled ? Math.Min(heightFade, 0.35) : heightFade;

                // Filmstrip is added first so the clip border and name chip draw over it.
                var ft0 = Stopwatch.GetTimestamp();
                // The && short-circuits, so no filmstrip is attempted for a clip whose media is
                // generating or failed.
                var hasStrip = generatingState == MediaGenerationState.None
                    && AddClipFilmstrip(clip, clipLeft, clipWidth, cy, ch2, visibleLeft, vw2, clipOpacity);
                filmMs += Stopwatch.GetTimestamp() - ft0;

                var disabledTint = selected ? AppTheme.Accent.Selected : baseColor;
                // Priority: a drawn strip gets a transparent fill so the strip shows; a failed,
                // unselected clip gets the error fill. A disabled clip gets its tint with alpha
                // from clipOpacity (0.35 gives 89); otherwise the selected or track colour is
                // used.
                var background = hasStrip
                    ? (Brush)new SolidColorBrush(Microsoft.UI.Colors.Transparent)
                    : generatingState == MediaGenerationState.Failed && !selected
                        ? AppTheme.Status.ErrorFillBrush
                        : clipDisabled
                            ? new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(clipOpacity * 255), disabledTint.R, disabledTint.G, disabledTint.B))
                            : selected ? AppTheme.Accent.SelectedBrush : new SolidColorBrush(baseColor);

                var label = ClipLabel(clip);
                // Only a generating clip with a manifest row gets a label, and it falls back to
                // "Generating…" when the status has no phase label.
                var generatingLabel = generatingState != MediaGenerationState.Generating || generatingRow is null
                    ? null
                    : MediaGenerationPresentation.PhaseLabel(generatingRow.GenerationStatus) ?? "Generating…";

                Brush borderBrush = selected
                    ? AppTheme.Accent.BrandBrush
                    : generatingState == MediaGenerationState.Failed
                        ? AppTheme.Status.ErrorBrush
                        : AppTheme.Border.SubtleBrush;

                // The border spans only the visible part of the clip, vw2 wide and placed at
                // visibleLeft, not the full clip.
                var border = new Border
                {
                    Width = Math.Max(2, vw2),
                    Height = Math.Max(4, ch2),
                    Background = background,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(selected ? 2 : 1),
                    CornerRadius = new CornerRadius(4),
                    Opacity = clipDisabled ? (selected ? 0.7 : 1.0) : clipOpacity,
                    IsHitTestVisible = !track.Locked,
                    Tag = new ClipTag(clip.Id, ti),
                };
                var accessibleName = generatingState switch
                {
                    MediaGenerationState.Failed => label + ", generation failed",
                    MediaGenerationState.Generating => label + ", " + generatingLabel,
                    _ => label,
                };
                // The accessible name carries the generation state and the disabled flag that are
                // otherwise only shown visually.
                AutomationProperties.SetName(border, clipDisabled
                    ? $"{accessibleName} (disabled)"
                    : accessibleName);
                if (clipDisabled)
                {
                    ToolTipService.SetToolTip(border, $"{label} — disabled (Shift+E to enable)");
                }
                else if (generatingState == MediaGenerationState.Failed && generatingRow is not null)
                {
                    ToolTipService.SetToolTip(border, $"{label} — {MediaGenerationPresentation.FormatFailedLabel(generatingRow.GenerationStatus)}");
                }

                // Clips on locked lanes get no press handler and are not hit-testable, so they
                // cannot be picked.
                if (!track.Locked)
                {
                    border.PointerPressed += Clip_PointerPressed;
                }

                Canvas.SetLeft(border, LocalX(visibleLeft));
                Canvas.SetTop(border, cy);
                AddLaneChild(border);

                if (generatingState == MediaGenerationState.Generating && generatingRow is not null)
                {
                    // The inset matches the border thickness so the overlay sits inside it; a
                    // selected clip 100px wide gets a 96px overlay.
                    var overlayInset = selected ? 2d : 1d;
                    var overlay = new GeneratingOverlayControl
                    {
                        Width = Math.Max(1, vw2 - overlayInset * 2),
                        Height = Math.Max(1, ch2 - overlayInset * 2),
                        Density = GeneratingOverlayDensity.TimelineClip,
                        Label = generatingLabel,
                        StartedAt = GeneratingOverlayControl.ResolveAnchor(
                            generatingRow.Id, MediaGenerationPresentation.AnchorTimestamp(generatingRow)),
                        OverlayCornerRadius = new CornerRadius(AppTheme.Radius.Concentric(4, overlayInset)),
                        Opacity = clipOpacity,
                        IsHitTestVisible = false,
                    };
                    Canvas.SetLeft(overlay, LocalX(visibleLeft) + overlayInset);
                    Canvas.SetTop(overlay, cy + overlayInset);
                    AddLaneChild(overlay);
                }

                if (clip.MediaType == ClipType.audio && generatingState == MediaGenerationState.None)
                {
                    // The element count before the call marks where the waveform's elements start,
                    // so only those are dimmed.
                    var before = elements.Count;
                    var wt0 = Stopwatch.GetTimestamp();
                    AddClipWaveform(clip, timeline.Rate.FramesPerSecond, visibleLeft, cy, vw2, ch2);
                    waveMs += Stopwatch.GetTimestamp() - wt0;

                    // Waveform elements are added after the clip, so dim them to match a disabled clip.
                    if (clipDisabled)
                    {
                        for (var i = before; i < elements.Count; i++)
                        {
                            elements[i].Opacity = clipOpacity;
                        }
                    }
                }

                // Inside chip, not the header strip; semi-transparent over the poster so both read.
                var chip = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(120, 0, 0, 0)),
                    CornerRadius = AppTheme.CornerRadius.Xxs,
                    Padding = AppTheme.Padding.HXs,
                    Height = 14,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    MaxWidth = Math.Max(2, vw2 - 4),
                    Opacity = clipDisabled ? 0.55 : 1.0,
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = label,
                        FontSize = 11,
                        Foreground = clipDisabled ? AppTheme.Text.TertiaryBrush : AppTheme.Text.PrimaryBrush,
                        TextDecorations = clipDisabled ? TextDecorations.Strikethrough : TextDecorations.None,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    }
                };
                // The slot keeps both the visible span and the full clip span, replacing any slot
                // from an earlier draw of the same clip.
                var slot = new ClipLabelSlot(chip, visibleLeft, vw2, clipLeft, sw);
                _clipLabels[clip.Id] = slot;
                PlaceClipLabel(clip, slot);
                Canvas.SetTop(chip, cy + 2);
                AddLaneChild(chip);

                // Handles appear on unlocked lanes when the clip is selected or the trim tool is
                // active, but never with the blade tool.
                if (!track.Locked && (selected || tool == EditorToolMode.Trim) && tool != EditorToolMode.Blade)
                {
                    // An edge gets a handle only when it lies within 8px of the view and has no
                    // cut on it.
                    if (clipLeft >= _viewLeft - 8 && clipLeft <= visR + 8 && !EdgeHasCut(clip, true))
                    {
                        handles.Add((LocalX(clipLeft), cy, ch2, clip.Id, true));
                    }
                    // The right handle starts 4px inside the clip's end; a clip at 200 that is 100
                    // wide puts it at 296.
                    if (clipLeft + clipWidth - 4 >= _viewLeft - 8 && clipLeft + clipWidth - 4 <= visR + 8 && !EdgeHasCut(clip, false))
                    {
                        handles.Add((LocalX(clipLeft + clipWidth - 4), cy, ch2, clip.Id, false));
                    }
                }
            }
        }
        DrawTransitionBlocks(ti);

        // Trim handles are added after the transition blocks so a click on the edge reaches
        // the handle rather than the transition tab behind it.
        foreach (var (hx, hy, hh, hClipId, hLeft) in handles)
        {
            AddEdgeHandle(hx, hy, hh, hClipId, ti, hLeft);
        }

        // Read-only tint on top of the lane's clips.
        if (track.Locked)
        {
            var tint = new Border
            {
                Width = _viewWidth,
                Height = Math.Max(1, h - 1),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(72, AppTheme.Accent.Primary.R, AppTheme.Accent.Primary.G, AppTheme.Accent.Primary.B)),
                BorderThickness = new Thickness(0, 1, 0, 1),
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(tint, 0);
            Canvas.SetTop(tint, y);
            // Z-index 3 puts the tint above the edge handles at 2.
            Canvas.SetZIndex(tint, 3);
            AddLaneChild(tint);
        }
        }
        finally
        {
            // The finally block files the lane's list even if drawing throws, so RemoveTrackLane
            // can still clear whatever was added.
            _laneBucket = null;
            _laneByTrack[ti] = elements;
        }

        return (filmMs, waveMs);
    }

    /// <summary>
    /// Handles are 6px wide and at least 8px tall. Their EdgeTag tells Edge_PointerPressed which
    /// clip, track and side was grabbed, and z-index 2 keeps them above the clips.
    /// </summary>
    private void AddEdgeHandle(double x, double y, double h, string clipId, int trackIndex, bool left)
    {
        var handle = new Border
        {
            Width = 6,
            Height = Math.Max(8, h),
            Background = AppTheme.Accent.TimecodeBrush,
            Opacity = 0.85,
            Tag = new EdgeTag(clipId, trackIndex, left),
        };
        handle.PointerPressed += Edge_PointerPressed;
        Canvas.SetLeft(handle, x);
        Canvas.SetTop(handle, y);
        Canvas.SetZIndex(handle, 2);
        AddLaneChild(handle);
    }

}
