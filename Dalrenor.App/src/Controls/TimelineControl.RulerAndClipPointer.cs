using System.Diagnostics.CodeAnalysis;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Theme;
using Dalrenor.App.Services;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace Dalrenor.App.Controls;

/// <summary>Multi track timeline with editing interactions.</summary>
public sealed partial class TimelineControl : UserControl
{
    /// <summary>
    /// Frame-aware ruler: draws minor subdivision ticks, major ticks and their
    /// labels for the ticks inside the scroll viewport (+64px bleed), with
    /// <see cref="TimelineGeometry.RulerLabel"/> formatting each label from the
    /// tick's own frame.
    /// </summary>
    private void DrawRuler(int fps)
    {
        // Mark range span drawn first, so the ticks sit on top of it.
        Timeline? tl = _session?.ActiveTimeline;
        double rulerH = 36;
        if (tl != null)
        {
            // The span goes into RulerCanvas before any tick, and later children draw on top, so
            // the ticks stay visible over the band.
            DrawRulerMarkSpan(tl, rulerH);
        }

        // A non-positive interval would give an endless or divide-by-zero loop below, so the ruler
        // stops after the mark span.
        int majorFrames = TimelineGeometry.MajorTickIntervalFrames(_pixelsPerFrame, fps);
        if (majorFrames <= 0)
        {
            return;
        }

        // Subdivision ticks between majors.
        int subdivisions = TimelineGeometry.MinorSubdivisions(majorFrames, _pixelsPerFrame);
        // Integer division, so a remainder is dropped. For example, 25 major frames with 4
        // subdivisions gives a step of 6, and the last minor tick sits 1 frame short of the next
        // major.
        int subStep = subdivisions > 0 ? majorFrames / subdivisions : 0;
        (int first, int last) range = TimelineGeometry.VisibleTickFrames(
            _viewLeft, _viewLeft + _viewWidth, _pixelsPerFrame, majorFrames);
        int firstFrame = range.first, lastFrame = range.last;

        // Minor subdivision ticks first, so major ticks/labels draw on top of them.
        if (subStep > 0)
        {
            // Rounds the first visible frame down to a multiple of subStep so minor ticks stay on
            // the same grid at every scroll position; e.g. firstFrame 47 with subStep 5 starts at
            // 45.
            int sf = firstFrame / subStep * subStep;
            for (int f = sf; f <= lastFrame; f += subStep)
            {
                // Skipping frames that are multiples of majorFrames avoids drawing a minor tick
                // under each major tick.
                if (f % majorFrames == 0)
                    continue; // major tick handles this frame
                double sx = LocalX(f * _pixelsPerFrame);
                if (sx < -64 || sx > _viewWidth + 64)
                    continue;
                // Mid-interval ticks are drawn taller only when the subdivision count is even,
                // since only then does a subdivision land on majorFrames / 2. For example,
                // majorFrames 30 with 6 subdivisions gives a taller tick at frame 15.
                bool half = subdivisions % 2 == 0
                    && majorFrames / 2 > 0
                    && f % (majorFrames / 2) == 0;
                Rectangle stick = new()
                {
                    Width = 1,
                    Height = half ? 6 : 4,
                    Fill = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                };
                Canvas.SetLeft(stick, sx);
                Canvas.SetTop(stick, rulerH - (half ? 6 : 4));
                RulerCanvas.Children.Add(stick);
            }
        }

        // Major ticks + labels.
        int sMajor = firstFrame / majorFrames * majorFrames;
        double intervalPx = majorFrames * _pixelsPerFrame;
        for (int f = sMajor; f <= lastFrame; f += majorFrames)
        {
            double tx = LocalX(f * _pixelsPerFrame);
            if (tx < -64 || tx > _viewWidth + 64)
            {
                continue;
            }

            Rectangle tick = new()
            {
                Width = 1,
                Height = 8,
                Fill = AppTheme.Text.MutedBrush,
            };
            Canvas.SetLeft(tick, tx);
            Canvas.SetTop(tick, rulerH - 8);
            RulerCanvas.Children.Add(tick);

            // Labels only for ticks inside the viewport; the available width is
            // clamped to the viewport so a label near the right edge doesn't
            // claim space it can't show.
            if (tx < -1 || tx > _viewWidth + 1)
            {
                continue;
            }
            // The label may use at most the distance to the next major tick or to the right
            // viewport edge, whichever is smaller, minus 7px for the 3px label offset and a gap.
            // For example, with a 120px interval and the tick at 500 in a 560px view, labelMaxPx
            // is 53.
            double labelMaxPx = Math.Min(intervalPx, _viewWidth - tx) - 7;
            string text = TimelineGeometry.RulerLabel(
                f, fps, labelMaxPx, tl?.UsesDropFrame == true);
            // An empty string from RulerLabel means no label fits the available width, so this
            // tick is drawn without one.
            if (text.Length == 0)
            {
                continue;
            }

            TextBlock label = new()
            {
                Text = text,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                FontFamily = AppTheme.FontFamily.Mono,
            };
            Canvas.SetLeft(label, tx + 3);
            Canvas.SetTop(label, 2);
            RulerCanvas.Children.Add(label);
        }

        // Markers and In/Out handles, drawn last so they sit on top of the
        // ruler ticks.
        if (tl != null)
        {
            // Markers and handles are added last so their hit rectangles sit above the ticks and
            // receive the presses.
            DrawRulerMarkers(tl, fps);
            DrawRulerMarkHandles(tl, fps, rulerH);
        }
    }

    /// <summary>In/Out with the drag preview value substituted for whichever handle is
    /// being moved, so DrawRulerMarkSpan and DrawRulerMarkHandles show the drag in
    /// real time without writing the timeline.</summary>
    private (int? In, int? Out) EffectiveMarks(Timeline timeline)
    {
        // During a mark drag the preview frame replaces only the mark being dragged; the other
        // mark keeps the timeline's stored value.
        int? mIn = _markDragKind == MarkDragKind.In ? _markDragPreviewFrame : timeline.InFrame;
        int? mOut = _markDragKind == MarkDragKind.Out ? _markDragPreviewFrame : timeline.OutFrame;
        return (mIn, mOut);
    }

    /// <summary>
    /// Highlights [In, Out] on the ruler with an accent-tinted band plus an
    /// opaque accent cap along the top. When Out is unset the range extends to
    /// the end of the timeline content.
    /// </summary>
    private void DrawRulerMarkSpan(Timeline timeline, double rulerH)
    {
        (int? mIn, int? mOut) = EffectiveMarks(timeline);
        if (mIn == null && mOut == null)
        {
            return;
        }

        // A missing In starts the range at frame 0, and a negative In is clamped to 0.
        int start = Math.Max(0, mIn ?? 0);
        // A missing Out extends the range to the timeline's total frames, but never below start.
        // The check below then drops an empty range.
        int end = mOut ?? Math.Max(timeline.TotalFrames, start);
        // Covers an Out at or before In, for example while a drag preview crosses the other mark;
        // nothing is drawn then.
        if (end <= start)
        {
            return;
        }

        double x0 = start * _pixelsPerFrame;
        double width = (end - start) * _pixelsPerFrame;
        (double viewX, double viewW)? spanSpan = TimelineGeometry.IntersectHorizontal(
            x0, width, _viewLeft - 64, _viewLeft + _viewWidth + 64);
        if (spanSpan is not { } span)
        {
            return;
        }

        double sx = LocalX(span.viewX);
        Rectangle bandRect = new()
        {
            Width = Math.Max(1, span.viewW),
            Height = rulerH,
            Fill = new SolidColorBrush(Color.FromArgb(48,
                AppTheme.Accent.Brand.R, AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(bandRect, sx);
        Canvas.SetTop(bandRect, 0);
        RulerCanvas.Children.Add(bandRect);
        Rectangle capRect = new()
        {
            Width = Math.Max(1, span.viewW),
            Height = 2,
            Fill = AppTheme.Accent.ReadableBrush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(capRect, sx);
        Canvas.SetTop(capRect, 0);
        RulerCanvas.Children.Add(capRect);
    }

    /// <summary>
    /// Draws the In/Out handles at the mark frames in the readable accent color.
    /// </summary>
    private void DrawRulerMarkHandles(Timeline timeline, int fps, double rulerH)
    {
        (int? mIn, int? mOut) = EffectiveMarks(timeline);
        if (mIn is { } inFrame)
        {
            AddMarkHandle(inFrame, isIn: true, fps, timeline.UsesDropFrame, rulerH);
        }
        if (mOut is { } outFrame)
        {
            AddMarkHandle(outFrame, isIn: false, fps, timeline.UsesDropFrame, rulerH);
        }
    }

    /// <summary>
    /// One In or Out handle: a full-height 2px line with a bracket notch at its
    /// top and bottom, opening into the marked range, plus a transparent
    /// hit target of <see cref="TabSize"/> width centered on the mark that
    /// starts a mark drag.
    /// </summary>
    private void AddMarkHandle(int frame, bool isIn, int fps, bool dropFrame, double rulerH)
    {
        double hx = LocalX(frame * _pixelsPerFrame);
        // Handles use a 16px bleed, which is enough for the notch and the hit target that reach
        // past the mark line.
        if (hx < -16 || hx > _viewWidth + 16)
        {
            return;
        }
        SolidColorBrush brush = AppTheme.Accent.ReadableBrush;
        // The In line and notch extend right of the mark and the Out ones extend left, so both
        // brackets open into the range.
        double lineLeft = isIn ? hx : hx - 2;
        double notchLeft = isIn ? hx : hx - 7;

        Rectangle line = new()
        {
            Width = 2,
            Height = rulerH,
            Fill = brush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(line, lineLeft);
        Canvas.SetTop(line, 0);
        RulerCanvas.Children.Add(line);

        Rectangle topNotch = new()
        {
            Width = 7,
            Height = 4,
            Fill = brush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(topNotch, notchLeft);
        Canvas.SetTop(topNotch, 0);
        RulerCanvas.Children.Add(topNotch);

        Rectangle bottomNotch = new()
        {
            Width = 7,
            Height = 2,
            Fill = brush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(bottomNotch, notchLeft);
        // Places the bottom notch 1px above the ruler's bottom edge; Math.Max keeps it at 0 or
        // below if the ruler is very short.
        Canvas.SetTop(bottomNotch, Math.Max(0, rulerH - 2 - 1));
        RulerCanvas.Children.Add(bottomNotch);

        string markName = isIn ? "In" : "Out";
        string timecode = TimelineGeometry.FormatTimecodeFull(frame, fps, dropFrame);
        Rectangle hit = new()
        {
            Width = TabSize,
            Height = rulerH,
            Fill = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Tag = isIn ? MarkDragKind.In : MarkDragKind.Out,
        };
        // Offsets the hit target 6px left of the mark so that it sits across the mark line.
        Canvas.SetLeft(hit, hx - 6);
        Canvas.SetTop(hit, 0);
        AutomationProperties.SetName(hit, $"{markName} mark at {timecode}");
        ToolTipService.SetToolTip(hit, $"{markName} · {timecode} (drag to adjust, right-click for mark options)");
        hit.PointerPressed += MarkHandle_PointerPressed;
        RulerCanvas.Children.Add(hit);
    }

    /// <summary>
    /// Draws a faint full-height guide line through the lanes at the In and Out
    /// frames.
    /// </summary>
    private void DrawLaneMarkGuides(Timeline timeline)
    {
        (int? mIn, int? mOut) = EffectiveMarks(timeline);
        if (mIn == null && mOut == null)
        {
            return;
        }
        // Span the taller of the track stack and the body content so the guide
        // crosses every track.
        double bodyHeight = Math.Max(_geo.ContentHeight, BodyContent.Height);
        if (bodyHeight <= 0)
        {
            return;
        }
        SolidColorBrush guideBrush = new(Color.FromArgb(84,
            AppTheme.Accent.Readable.R, AppTheme.Accent.Readable.G, AppTheme.Accent.Readable.B));
        void AddGuide(int frame)
        {
            double gx = LocalX(frame * _pixelsPerFrame);
            if (gx < -2 || gx > _viewWidth + 2)
            {
                return;
            }
            Rectangle line = new() { Width = 1, Height = bodyHeight, Fill = guideBrush, IsHitTestVisible = false };
            Canvas.SetLeft(line, gx);
            Canvas.SetTop(line, 0);
            // A Z-index of 4 sets the guide's stacking order among the other LaneCanvas children.
            Canvas.SetZIndex(line, 4);
            LaneCanvas.Children.Add(line);
        }
        if (mIn is { } inFrame) AddGuide(inFrame);
        if (mOut is { } outFrame) AddGuide(outFrame);
    }

    [SuppressMessage("Reliability", "CA2000", Justification = "Canvas.Children and ToolTip own these.")]
    private void DrawRulerMarkers(Timeline timeline, int fps)
    {
        if (timeline.Markers.Count == 0)
        {
            return;
        }
        double rulerH = 36;
        // Flag bottom sits just above the major ticks at the bottom of the ruler.
        double flagBottom = rulerH - 8 - 1;
        double flagTop = flagBottom - 11;
        // Markers are drawn in frame order, so where hit targets overlap, the later marker on the
        // timeline gets the press.
        foreach (Marker m in timeline.Markers.OrderBy(m => m.Frame))
        {
            double sx = LocalX(m.Frame * _pixelsPerFrame);
            if (sx < -8 || sx > _viewWidth + 8)
            {
                continue;
            }
            Microsoft.UI.Xaml.Media.SolidColorBrush fill =
                MarkerPalette.BrushFor(m.Color);
            Polygon flag = new();
            flag.Points = new PointCollection
            {
                new Point(sx, flagTop),
                new Point(sx + MarkerPalette.HeadHalfPx, flagTop + MarkerPalette.HeadHalfPx),
                new Point(sx, flagBottom),
                new Point(sx - MarkerPalette.HeadHalfPx, flagTop + MarkerPalette.HeadHalfPx),
            };
            flag.Fill = fill;
            flag.IsHitTestVisible = false;
            double stemTop = flagBottom;
            double stemHeight = Math.Max(0, rulerH - stemTop - 1);
            Rectangle stem = new()
            {
                Width = MarkerPalette.StemPx,
                Height = stemHeight,
                Fill = fill,
                Opacity = 0.85,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(stem, sx - 1);
            Canvas.SetTop(stem, stemTop);

            string markerName = string.IsNullOrWhiteSpace(m.Name) ? "Marker" : m.Name;
            string timecode = TimelineGeometry.FormatTimecode(m.Frame, fps, timeline.UsesDropFrame);
            Rectangle hit = new()
            {
                Width = MarkerPalette.HitPx,
                Height = rulerH,
                Fill = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Tag = m.Id,
            };
            hit.PointerPressed += RulerMarker_PointerPressed;
            hit.DoubleTapped += RulerMarker_DoubleTapped;
            Canvas.SetLeft(hit, sx - 8);
            Canvas.SetTop(hit, 0);
            string tip = string.IsNullOrWhiteSpace(m.Note)
                ? $"{markerName} · {timecode}"
                : $"{markerName} · {timecode}\n{m.Note}";
            ToolTipService.SetToolTip(hit, tip);
            AutomationProperties.SetName(hit, $"{markerName} at {timecode}");

            // Hit is added last so it sits on top of the stem and flag; those two are also
            // excluded from hit testing.
            RulerCanvas.Children.Add(stem);
            RulerCanvas.Children.Add(flag);
            RulerCanvas.Children.Add(hit);
        }
    }

    /// <summary>
    /// Moves the playhead to the pressed marker's frame.
    /// </summary>
    private void RulerMarker_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }
        // The marker is looked up by Id at press time, so a marker deleted since the last draw is
        // simply ignored.
        Marker? marker = _session?.ActiveTimeline.Markers.FirstOrDefault(m => m.Id == id);
        if (marker == null)
        {
            return;
        }
        PlayheadFrame = marker.Frame;
        e.Handled = true;
    }

    /// <summary>
    /// Double-clicking a marker opens its edit dialog.
    /// </summary>
    private void RulerMarker_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id })
        {
            return;
        }
        Timeline? timeline = _session?.ActiveTimeline;
        Marker? marker = timeline?.Markers.FirstOrDefault(m => m.Id == id);
        if (marker == null || timeline == null)
        {
            return;
        }
        // Fire-and-forget: the dialog is awaited inside EditRulerMarkerAsync, so this handler
        // returns right away.
        _ = EditRulerMarkerAsync(
            marker.Id,
            marker.Name,
            marker.Color,
            marker.Note,
            marker.Frame,
            timeline.Fps,
            timeline.UsesDropFrame);
        e.Handled = true;
    }

    /// <summary>Opens the marker edit dialog and applies the edited name, color
    /// and note to the marker.</summary>
    private async Task EditRulerMarkerAsync(
        string id,
        string name,
        string color,
        string? note,
        int frame,
        int fps,
        bool dropFrame)
    {
        if (_session == null)
        {
            return;
        }

        MarkerEdit? result = await MarkerPalette.ShowEditDialogAsync(
            XamlRoot,
            name,
            color,
            note,
            frame,
            fps,
            dropFrame).ConfigureAwait(true);
        // A null result means the dialog was cancelled, and nothing is changed.
        if (result == null)
        {
            return;
        }

        // Passing frame as null leaves the marker's position unchanged; only name, color and note
        // are edited.
        EditResult r = EditCommands.UpdateMarker(
            _session,
            id,
            frame: null,
            name: result.Name,
            color: result.ColorHex,
            comment: result.Note);
        // If the edit fails, no redraw is triggered.
        if (!r.Ok)
        {
            return;
        }
        NotifyEdited();
    }

    /// <summary>
    /// True when the track at <paramref name="trackIndex"/> exists and is locked.
    /// </summary>
    private bool IsTrackLocked(int trackIndex)
    {
        // An index out of range counts as unlocked, not as an error.
        return _session != null
            && trackIndex >= 0
            && trackIndex < _session.ActiveTimeline.Tracks.Count
            && _session.ActiveTimeline.Tracks[trackIndex].Locked;
    }

    /// <summary>
    /// Clip press: a press within 8px of the clip's left/right edge (or in
    /// either half with the Trim tool) starts a trim drag on that side; anywhere
    /// else the Select tool starts a move drag.
    /// </summary>
    private void Clip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session == null
            || sender is not FrameworkElement { Tag: ClipTag tag })
        {
            return;
        }
        // A locked track ignores every gesture, whatever tool is active.
        if (IsTrackLocked(tag.TrackIndex))
        {
            e.Handled = true;
            return;
        }
        if (RouteNonPrimaryButton(sender, e, tag.ClipId))
        {
            return;
        }
        Point lanePoint = e.GetCurrentPoint(LaneCanvas).Position;
        // The frame is worked out from the scroll offset plus the pointer position in BodyScroll,
        // which gives the same content coordinate that BeginDrag expects.
        int laneFrame = FrameAtContentX(BodyScroll.HorizontalOffset + e.GetCurrentPoint(BodyScroll).Position.X);
        bool shift = e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift);
        EditorToolMode tool = EditorEditContext.Current.ToolMode;
        if (tool == EditorToolMode.Blade)
        {
            // Blade tool splits this clip at the press point.
            TryBladeSplit(tag.ClipId, lanePoint);
            e.Handled = true;
            return;
        }
        // Shift-click only toggles selection and starts no drag.
        if (shift)
        {
            ToggleSelection(LinkedUnlessAlt(tag.ClipId), tag.ClipId);
            e.Handled = true;
            return;
        }
        // Select tool only: a press on a transition at one of this clip's
        // boundaries resizes the transition instead of selecting/moving the clip.
        if (tool == EditorToolMode.Select && TryBeginTransitionResize(lanePoint, e))
        {
            e.Handled = true;
            return;
        }
        bool grabbingMovingClip = tool is EditorToolMode.Select;
        // Pressing an unselected clip (or holding Alt) replaces the selection; an
        // already selected clip keeps the whole selection for the drag.
        if (AltIgnoresLinks() || !_selectedClipIds.Contains(tag.ClipId))
        {
            SetSelectedClips(LinkedUnlessAlt(tag.ClipId), tag.ClipId);
        }
        // The clip may have been removed since the last draw; the selection change above is kept
        // in that case.
        Clip? pressed = FindClip(tag.ClipId);
        if (pressed == null)
        {
            return;
        }
        double contentX = ContentX(lanePoint.X);
        (double cx, _, double cw, _) = _geo.ClipRect(pressed, tag.TrackIndex);
        // The left-edge check runs first, so on a clip narrower than 16px both edge zones overlap
        // and a left trim wins.
        if (contentX <= cx + 8
            || (tool == EditorToolMode.Trim && contentX < cx + (cw * 0.5)))
        {
            BeginDrag(DragKind.TrimLeft, tag, laneFrame);
        }
        else if (contentX >= cx + cw - 8
            || (tool == EditorToolMode.Trim && contentX >= cx + (cw * 0.5)))
        {
            BeginDrag(DragKind.TrimRight, tag, laneFrame);
        }
        else if (grabbingMovingClip)
        {
            BeginDrag(DragKind.Move, tag, laneFrame);
        }
        // BeginDrag can decline, so the pointer is captured only when a drag has actually started.
        if (_dragKind != DragKind.None)
        {
            LaneCanvas.CapturePointer(e.Pointer);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Edge handle press: starts a trim drag on that side of the clip.
    /// </summary>
    private void Edge_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session == null
            || sender is not FrameworkElement { Tag: EdgeTag edge })
        {
            return;
        }
        if (IsTrackLocked(edge.TrackIndex))
        {
            e.Handled = true;
            return;
        }
        if (RouteNonPrimaryButton(sender, e, edge.ClipId))
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
        {
            ToggleSelection(LinkedUnlessAlt(edge.ClipId), edge.ClipId);
            e.Handled = true;
            return;
        }
        if (AltIgnoresLinks() || !_selectedClipIds.Contains(edge.ClipId))
        {
            SetSelectedClips(LinkedUnlessAlt(edge.ClipId), edge.ClipId);
        }
        int laneFrame = FrameAtContentX(BodyScroll.HorizontalOffset + e.GetCurrentPoint(BodyScroll).Position.X);
        // Builds a ClipTag from the edge so the trim uses the same BeginDrag path as a press near
        // a clip edge.
        BeginDrag(edge.Left ? DragKind.TrimLeft : DragKind.TrimRight, new ClipTag(edge.ClipId, edge.TrackIndex), laneFrame);
        if (_dragKind != DragKind.None)
        {
            LaneCanvas.CapturePointer(e.Pointer);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Routing for non-left presses on clips and edges: a right press selects the
    /// clip if needed and opens its context menu at the pointer. Returns false
    /// only for a left press.
    /// </summary>
    private bool RouteNonPrimaryButton(object sender, PointerRoutedEventArgs e, string clipId)
    {
        PointerPointProperties properties = e.GetCurrentPoint(LaneCanvas).Properties;
        if (properties.IsLeftButtonPressed)
        {
            return false;
        }
        // A right press only changes the selection when the clip isn't already part of it, so a
        // group stays selected for the menu.
        if (properties.IsRightButtonPressed && sender is FrameworkElement)
        {
            Point lanePoint = e.GetCurrentPoint(LaneCanvas).Position;
            if (AltIgnoresLinks() || !_selectedClipIds.Contains(clipId))
            {
                SetSelectedClips(LinkedUnlessAlt(clipId), clipId);
            }
            ShowClipContextMenu(LaneCanvas, lanePoint, clipId);
        }
        // Any other non-left press is consumed so it never starts a drag.
        e.Handled = true;
        return true;
    }
}
