using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;
using Windows.System;

#nullable enable

namespace Dalrenor.App.Controls;

/// <summary>
/// Multi-track timeline with a time ruler, playhead and transition blocks.
/// </summary>
public sealed partial class TimelineControl
{

    // -------------------------------------------------------------------
    // Pointer interactions
    // -------------------------------------------------------------------

    private void RulerCanvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_markDragKind != MarkDragKind.None)
        {
            HandleMarkDragReleased(e);
            return;
        }

        if (!_seeking) return;

        // Cleared before capture is released for the same reason, so the capture-lost handler
        // returns early and PersistPlayhead and ScrubEnded run only once.
        _seeking = false;
        PersistPlayhead();
        ScrubEnded?.Invoke(this, EventArgs.Empty);

        RulerHost.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void RulerCanvas_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_markDragKind != MarkDragKind.None)
        {
            // Losing capture mid-drag abandons the preview without committing it. Rebuild redraws
            // the flags at the stored marks.
            _markDragKind = MarkDragKind.None;
            _markDragPreviewFrame = null;
            _markDragGrabOffsetPx = 0;
            Rebuild();
            return;
        }

        if (!_seeking) return;

        _seeking = false;
        PersistPlayhead();
        ScrubEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The flag handles are the one right-click target that starts a DRAG, so their handler must
    /// bail on a right button -- otherwise the menu would follow a drag.
    /// </summary>
    private void MarkHandle_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A flag drag is refused while any other drag, marquee, playhead drag or seek is in
        // progress, so only one pointer gesture owns the ruler.
        if (_session == null || _dragKind != DragKind.None || _marqueeSelecting || _draggingPlayhead || _seeking)
            return;
        if (sender is not FrameworkElement { Tag: MarkDragKind kind } || kind == MarkDragKind.None)
            return;

        var point = e.GetCurrentPoint(RulerHost);
        // Right button opens the ruler menu instead of starting a drag.
        if (point.Properties.IsRightButtonPressed)
        {
            ShowRulerContextMenu(RulerHost, point.Position);
            e.Handled = true;
            return;
        }
        // Only the left button drags; other buttons pass the event on unhandled.
        if (!point.Properties.IsLeftButtonPressed)
            return;

        ClearBladeIndication();
        _markDragKind = kind;
        var timeline = _session.ActiveTimeline;
        _markDragPreviewFrame = kind == MarkDragKind.In ? timeline.InFrame : timeline.OutFrame;
        // Grab offset is the gap between the press point and the flag's drawn x, so the flag keeps
        // its place under the pointer instead of jumping to it. For example, a flag at frame 100
        // at 2 px per frame with 50 px scrolled is drawn at 150; a press at 154 gives an offset of
        // 4, and every later move subtracts those 4 px.
        _markDragGrabOffsetPx = _markDragPreviewFrame is { } frame
            ? point.Position.X - (frame * _pixelsPerFrame - BodyScroll.HorizontalOffset)
            : 0;

        // Without capture, later moves and the release would not reach the ruler, so the drag is
        // undone at once rather than left half started.
        if (!RulerHost.CapturePointer(e.Pointer))
        {
            _markDragKind = MarkDragKind.None;
            _markDragPreviewFrame = null;
            _markDragGrabOffsetPx = 0;
        }

        e.Handled = true;
    }

    /// <summary>Move a dragged flag. Clamped so the in never reaches the out, nor the other
    /// way round: a collapsed range is not one the affordance allows.</summary>
    private void HandleMarkDragMoved(PointerRoutedEventArgs e)
    {
        if (_session == null) return;

        var x = e.GetCurrentPoint(RulerHost).Position.X;
        var rawFrame = TimelineGeometry.FrameAtViewportX(x - _markDragGrabOffsetPx, BodyScroll.HorizontalOffset, _pixelsPerFrame);
        var frame = ClampDraggedMarkFrame(_session.ActiveTimeline, _markDragKind, rawFrame);
        // The ruler is redrawn only when the clamped frame changes, not on every pointer move.
        if (frame != _markDragPreviewFrame)
        {
            _markDragPreviewFrame = frame;
            RedrawRulerMarksOnly();
        }
        // Keep the grabbed flag under the cursor: a drag that stops at the edge without
        // scrolling would strand the flag until the next pointer move.
        MaybeAutoScrollViewportX(x);
        e.Handled = true;
    }

    private void HandleMarkDragReleased(PointerRoutedEventArgs e)
    {
        var kind = _markDragKind;
        var previewed = _markDragPreviewFrame;

        // Drag state is cleared before capture is released. Releasing capture raises
        // PointerCaptureLost, and that handler must then see no drag in progress; otherwise it
        // would abandon the drag and rebuild a second time.
        _markDragKind = MarkDragKind.None;
        _markDragPreviewFrame = null;
        _markDragGrabOffsetPx = 0;

        RulerHost.ReleasePointerCapture(e.Pointer);

        if (_session != null && previewed is { } frame)
        {
            var outcome = kind == MarkDragKind.In
                ? EditCommands.SetInMark(_session, frame)
                : EditCommands.SetOutMark(_session, frame);
            if (outcome.Ok)
                NotifyEdited();
            else
                Rebuild();
        }
        else
        {
            Rebuild();
        }

        e.Handled = true;
    }

    /// <summary>Keep a dragged flag inside the timeline and ordered against the other one.
    /// The two flags never meet or cross.</summary>
    private static int ClampDraggedMarkFrame(Timeline timeline, MarkDragKind kind, int rawFrame)
    {
        // Floored at 1 so an empty timeline still leaves the out flag a legal frame.
        var last = Math.Max(1, timeline.TotalFrames);
        if (kind == MarkDragKind.In)
        {
            // The in flag stops one frame before the out flag. Math.Max(0, …) keeps the upper
            // bound at 0 or more when out sits at 0, because Math.Clamp throws if min exceeds max.
            // With out at 10, in ranges from 0 to 9.
            var max = timeline.OutFrame is { } outFrame ? Math.Max(0, outFrame - 1) : last;
            return Math.Clamp(rawFrame, 0, max);
        }

        var min = timeline.InFrame is { } inFrame ? inFrame + 1 : 1;
        // The out flag starts one frame after in, or at 1 with no in. Math.Max(min, last) keeps
        // the range valid when in is at or past the end: with in at 100 and 100 frames, out is
        // pinned to 101.
        return Math.Clamp(rawFrame, min, Math.Max(min, last));
    }

    /// <summary>Redraw only the ruler marks, used during a flag drag. Rebuilding the whole
    /// timeline per pointer move re-renders every clip and audio waveform.</summary>
    private void RedrawRulerMarksOnly()
    {
        var timeline = _session?.ActiveTimeline;
        if (timeline == null) return;
        // DrawRuler adds its elements afresh, so the old ones are cleared first to avoid
        // duplicates.
        RulerCanvas.Children.Clear();
        DrawRuler(timeline.Fps);
    }

    /// <summary>
    /// The ruler's right-click menu: the flags, the marks, the jumps. <c>Mark Clip</c> is
    /// enabled over a selected clip or one under the playhead, which is what it marks.
    /// </summary>
    private void ShowRulerContextMenu(FrameworkElement anchor, Point at)
    {
        var timeline = _session?.ActiveTimeline;
        var hasIn = timeline?.InFrame != null;
        var hasOut = timeline?.OutFrame != null;
        var hasMarks = timeline?.HasMarks ?? false;
        // Mark Clip is enabled when a clip is selected or a clip lies under the playhead.
        var canMarkClip = timeline != null &&
            (_selectedClipIds.Count > 0 || FindClipIdUnderPlayhead(timeline, _playheadFrame) != null);

        var flyout = new MenuFlyout();
        void Add(string text, string tag, string? shortcut, bool enabled)
        {
            var item = MenuAction(text, tag, shortcut);
            item.IsEnabled = enabled;
            flyout.Items.Add(item);
        }

        Add("Mark In", "mark-in", "I", timeline != null);
        // Mark Out needs the playhead past frame 0, matching the drag rule that out is at least 1.
        Add("Mark Out", "mark-out", "O", timeline != null && _playheadFrame > 0);
        Add("Mark Clip", "mark-clip", "X", canMarkClip);
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("Clear In", "clear-in", null, hasIn);
        Add("Clear Out", "clear-out", null, hasOut);
        Add("Clear In and Out", "clear-marks", "Shift+X", hasMarks);
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("Go to In", "go-to-in", "Shift+I", hasIn);
        Add("Go to Out", "go-to-out", "Shift+O", hasOut);
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("Export Marked Range…", "export-range", "Ctrl+M", hasMarks);

        // A menu flyout opens at the pointer, not from the button under it.
        WindowPopout.ShowContextMenuAt(flyout, anchor, at);
    }

    private void SeekFromViewportX(double viewX) =>
        PlayheadFrame = TimelineGeometry.FrameAtViewportX(viewX, BodyScroll.HorizontalOffset, _pixelsPerFrame);

    // -------------------------------------------------------------------
    // Geometry
    // -------------------------------------------------------------------

    /// <summary>
    /// Lane-canvas content x (0 at the left of all content) to a frame.
    /// </summary>
    private int FrameAtContentX(double contentX) => TimelineGeometry.FrameAtViewportX(contentX, 0, _pixelsPerFrame);

    private int FrameAt(double laneX) => FrameAtContentX(ContentX(laneX));

    private int DropFrameAtViewportX(double viewX) =>
        TimelineGeometry.DropFrameAtViewportX(viewX, BodyScroll.HorizontalOffset, _pixelsPerFrame);

    // -------------------------------------------------------------------
    // Lookups
    // -------------------------------------------------------------------

    private Clip? FindClip(string id)
    {
        if (_session == null) return null;
        foreach (var track in _session.ActiveTimeline.Tracks)
        {
            var clip = track.Clips.FirstOrDefault(x => x.Id == id);
            if (clip != null) return clip;
        }
        return null;
    }

    /// <summary>The clip under a lane point, if any (topmost track wins; skips empty space).</summary>
    private bool TryClipAt(Point lanePoint, out Clip? clip, out int trackIndex)
    {
        clip = null;
        trackIndex = -1;
        if (_session == null) return false;
        // The lane x is converted to content coordinates, which is what ClipRect returns.
        var viewX = ContentX(lanePoint.X);
        var tracks = _session.ActiveTimeline.Tracks;
        // Walks tracks from last to first so the topmost track wins where clips overlap.
        for (var ti = tracks.Count - 1; ti >= 0; ti--)
        {
            foreach (var c in tracks[ti].Clips)
            {
                var (rx, ry, rw, rh) = _geo.ClipRect(c, ti);
                if (viewX >= rx && viewX < rx + rw && lanePoint.Y >= ry && lanePoint.Y < ry + rh)
                {
                    clip = c;
                    trackIndex = ti;
                    return true;
                }
            }
        }
        return false;
    }

    private int TrackIndexOf(string clipId)
    {
        if (_session == null) return -1;
        var tracks = _session.ActiveTimeline.Tracks;
        for (var i = 0; i < tracks.Count; i++)
            if (tracks[i].Clips.Any(clip => string.Equals(clip.Id, clipId, StringComparison.Ordinal)))
                return i;
        return -1;
    }

    /// <summary>The selected transition, for the shell's transition trimmer. Null when no
    /// transition block is selected.</summary>
    public TransitionBlockRef? SelectedTransition => _selectedTransition;

    /// <summary>Whether the selected transition block's links are expanded.</summary>
    public bool SelectedTransitionExpandLinks => _selectedTransitionExpandLinks;

    public event EventHandler<int>? TransitionPreviewing;
    public event EventHandler? TransitionPreviewEnded;

    // -------------------------------------------------------------------
    // Transition blocks
    // -------------------------------------------------------------------

    /// <summary>Transition blocks follow the Select tool only: in any other mode the timeline
    /// stands back, the blocks render and do not take pointer events (clicking does nothing).</summary>
    private static bool TransitionsInteractive => EditorEditContext.Current.ToolMode == EditorToolMode.Select;

    private void BeginTransitionPass(Timeline timeline)
    {
        // Each pass rebuilds the index and block list and clears the hits, elements and labels
        // taken from the previous timeline.
        _transitionIndex = new TransitionIndex(timeline);
        _transitionBlocks = TransitionBlocks.ForTimeline(_transitionIndex);
        _blockHits.Clear();
        _blockElements.Clear();
        _clipLabels.Clear();
    }

    /// <summary>How far a clip's name must start clear of an edge transition block that
    /// claims its corner. 14px is a fade handle.
    /// </summary>
    private double ClipLabelInset(Clip clip, bool tail = false)
    {
        var swell = TransitionBlocks.SupportsFade(clip.MediaType) ? 14.0 : 0;
        if (_transitionIndex == null) return swell;
        var used = tail
            ? TransitionBlocks.TailUsed(_transitionIndex, clip)
            : TransitionBlocks.HeadUsed(_transitionIndex, clip);
        // The inset is the larger of the fade-handle swell and the transition's used frames in
        // pixels. For example, 20 frames at 0.5 px per frame is 10 px, so the 14 px swell wins.
        return Math.Max(swell, used * _pixelsPerFrame);
    }

    private void PlaceClipLabel(Clip clip, ClipLabelSlot slot)
    {
        // The label spans the visible part of the clip minus both insets, with a 2 px gutter on
        // each side.
        var start = Math.Max(slot.Vx, slot.Cx + ClipLabelInset(clip)) + 2;
        var end = Math.Min(slot.Vx + slot.Vw, slot.Cx + slot.Cw - ClipLabelInset(clip, tail: true)) - 2;
        slot.Label.MaxWidth = Math.Max(2, end - start);
        // Labels with 16 px or less of room are collapsed rather than shown as a bare ellipsis.
        // MaxWidth is floored at 2 so it never goes negative.
        slot.Label.Visibility = end - start > 16 ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(slot.Label, LocalX(start));
    }

    /// <summary>Reflow the given clips' name labels without rebuilding the timeline (labels are
    /// not virtualized). Used where a transition block changes corners mid-frame.</summary>
    private void ReplaceClipLabels(IEnumerable<string> clipIds)
    {
        foreach (var id in clipIds)
        {
            // Clips without a placed label are skipped.
            if (!_clipLabels.TryGetValue(id, out var slot)) continue;
            var clip = FindClip(id);
            // An id whose clip is no longer found is skipped.
            if (clip != null) PlaceClipLabel(clip, slot);
        }
    }

    private bool EdgeHasCut(Clip clip, bool left) =>
        _transitionIndex != null && (left ? _transitionIndex.AtHead(clip) : _transitionIndex.AtTail(clip)) != null;

    private void DrawTransitionBlocks(int trackIndex)
    {
        // Only this track's hits and elements are replaced, so redrawing one track leaves the
        // others' blocks in place.
        _blockHits.RemoveAll(hit => hit.Block.TrackIndex == trackIndex);

        if (_blockElements.TryGetValue(trackIndex, out var previous))
            foreach (var element in previous)
                LaneCanvas.Children.Remove(element);

        var drawn = new List<UIElement>();
        var viewRight = _viewLeft + _viewWidth;
        foreach (var block in _transitionBlocks)
        {
            if (block.TrackIndex != trackIndex) continue;
            var (x, width) = BlockSpan(block);
            var (_, y, _, height) = _geo.ClipRect(block.Clip, trackIndex);
            // The hit is recorded before culling, so every block on the track keeps a hit entry
            // even when it is not drawn.
            _blockHits.Add(new BlockHit(block, x, y, width, height));
            // Blocks more than 64 px outside the view get no element. The margin covers small
            // scrolls before the next redraw.
            if (x + width < _viewLeft - 64 || x > viewRight + 64) continue;

            var element = MakeBlock(block, x, y, width, height);
            LaneCanvas.Children.Add(element);
            drawn.Add(element);
        }

        _blockElements[trackIndex] = drawn;
    }

    /// <summary>The block's drawn span: the exact duration at this zoom, widened to the grip
    /// size while zoomed out so it stays clickable. Edge fades grow inward from the clip's own
    /// edge; everything else widens around its anchor.</summary>
    private (double X, double Width) BlockSpan(TransitionBlock block)
    {
        var exact = block.StartFrame * _pixelsPerFrame;
        var width = block.Frames * _pixelsPerFrame;
        // Below 8 px for a cut or 6 px for a fade, the exact span is replaced by a clickable
        // minimum. For example, 2 frames at 0.5 px per frame is 1 px, which is drawn as 6 px.
        var minimum = block.IsCut ? 8.0 : 6.0;
        if (width >= minimum) return (exact, width);

        // The clip width is floored at 1 px, so a widened fade never extends past a very short
        // clip.
        var clipWidth = Math.Max(1, block.Clip.DurationFrames * _pixelsPerFrame);
        return block.Kind switch
        {
            // Head fade: from the clip's first frame, never wider than the clip.
            TransitionBlockKind.FadeIn
                => (block.Clip.StartFrame * _pixelsPerFrame, Math.Min(minimum, clipWidth)),
            // Tail fade: ending on the clip's last frame, never wider than the clip.
            TransitionBlockKind.FadeOut
                => (block.Clip.EndFrame * _pixelsPerFrame - Math.Min(minimum, clipWidth), Math.Min(minimum, clipWidth)),
            // Everything else: centred on the anchor.
            _ => (block.AnchorFrame * _pixelsPerFrame - minimum / 2, minimum),
        };
    }

    private FrameworkElement MakeBlock(TransitionBlock block, double x, double y, double w, double h)
    {
        // Selection is matched by block reference, so the accent survives a rebuild that creates
        // new block objects.
        var selected = _selectedTransition is { } selectedBlock && selectedBlock == block.Ref;
        var locked = IsTrackLocked(block.TrackIndex);
        var isAudio = block.Clip.MediaType == ClipType.audio;
        var fps = _session?.ActiveTimeline.Rate.FramesPerSecond ?? 30;

        var element = new TransitionBlockElement(() =>
            {
                // Refused on a locked track.
                if (TransitionsInteractive && !IsTrackLocked(block.TrackIndex)) SelectTransition(block.Ref);
            })
        {
            // The size is floored so a block at extreme zoom-out still has a 1 px by 4 px body.
            Width = Math.Max(1, w), Height = Math.Max(4, h), Background = new SolidColorBrush(Colors.Transparent),
            IsHitTestVisible = TransitionsInteractive && !locked,
            Tag = new BlockTag(block.Ref, block.TrackIndex),
        };

        // Audio blocks take their own fill; the selected block takes the accent stroke.
        element.Children.Add(new Border
        {
            Background = isAudio ? AppTheme.Transition.AudioFillBrush : AppTheme.Transition.FillBrush,
            BorderBrush = selected ? AppTheme.Accent.BrandBrush : AppTheme.Transition.StrokeBrush,
            BorderThickness = new Thickness(selected ? 2 : 1), CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
        });

        element.Children.Add(MakeBlockCurve(block, w, h));

        // Resize grips on the edges the block can resize from, when the block is wide enough.
        foreach (var onRight in new[] { false, true })
        {
            // Grips are left off blocks narrower than 8 px, where two 2 px grips with their
            // margins would fill the block.
            if (!block.Resizes(onRight) || w < 8) continue;
            element.Children.Add(new Rectangle
            {
                Width = 2, Height = Math.Max(2, h - 6),
                Fill = selected ? AppTheme.Accent.ReadableBrush : AppTheme.Transition.GripIdleBrush,
                HorizontalAlignment = onRight ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(onRight ? 0 : 2, 0, onRight ? 2 : 0, 0),
                IsHitTestVisible = false,
            });
        }

        // The label: the description, else the name, else the duration alone; dropped when
        // even that does not fit.
        var label = BlockLabel(block, fps, w);
        if (label != null)
            element.Children.Add(new Border
            {
                Background = AppTheme.Transition.LabelChipBrush,
                CornerRadius = new CornerRadius(3), Padding = AppTheme.Padding.HXs,
                Height = 14, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5, 3, 0, 0), MaxWidth = Math.Max(1, w - 6 - 4),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = label, FontSize = 11, FontFamily = AppTheme.FontFamily.Ui, Foreground = AppTheme.Text.PrimaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            });

        var described = TransitionBlocks.Describe(block, fps);
        // The accessible name pairs the description with the block's place, so blocks of the same
        // kind can be told apart.
        AutomationProperties.SetName(element, described + ", " + BlockPlace(block));
        // The automation id combines kind and reference id, which keeps it stable across rebuilds.
        AutomationProperties.SetAutomationId(element, "Transition." + block.Kind + "." + block.Ref.Id);
        ToolTipService.SetToolTip(element, block.IsCut
            ? $"{described}\nDrag either edge to change the length. Right-click for the type or to remove it."
            : $"{described}\nDrag the inner edge to change the length. Right-click for Linear, Smooth or Remove.");
        element.PointerPressed += Block_PointerPressed;

        Canvas.SetLeft(element, LocalX(x));
        Canvas.SetTop(element, y);
        // Z index 1 keeps blocks above the clips they sit on.
        Canvas.SetZIndex(element, 1);
        return element;
    }

    // -------------------------------------------------------------------
    // Transition block shapes and labels
    // -------------------------------------------------------------------

    /// <summary>
    /// The curve drawn inside a block over its drawn span (<paramref name="w"/>×<paramref name="h"/>):
    /// crossing lines or curves for a cut, a dip for a dip, and for an edge fade the ramp
    /// sampled from <see cref="FadeRamp"/>.
    /// </summary>
    private static UIElement MakeBlockCurve(TransitionBlock block, double w, double h)
    {
        static Polyline Line(PointCollection points) =>
            new()
            {
                Points = points,
                Stroke = AppTheme.Transition.CurveBrush,
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            };

        var curve = new Canvas { IsHitTestVisible = false };
        const double top = 4;
        // The curve area runs from 4 px down to 4 px above the bottom, and is kept at least 1 px
        // tall for very short blocks.
        var bottom = Math.Max(top + 1, h - 3 - 1);
        if (block.IsCut)
        {
            var transitionType = block.Transition?.Type;
            var handle = transitionType is TransitionType.FadeToBlack or TransitionType.FadeToWhite;
            if (block.Transition?.Type == TransitionType.ConstantPower)
            {
                // Two eased curves crossing: one side eases out as the other eases in.
                var jump = new PointCollection();
                var rise = new PointCollection();
                for (var i = 0; i <= 16; i++)
                {
                    var t = i / 16.0;
                    // 17 samples from t = 0 to 1. The cos curve falls from bottom to top as the
                    // sin curve rises, so the two cross at the middle.
                    jump.Add(new Point(w * t, bottom - (bottom - top) * Math.Cos(t * Math.PI / 2)));
                    rise.Add(new Point(w * t, bottom - (bottom - top) * Math.Sin(t * Math.PI / 2)));
                }
                curve.Children.Add(Line(jump));
                curve.Children.Add(Line(rise));
            }
            else if (handle)
            {
                curve.Children.Add(Line(
                    [new Point(0, top), new Point(w / 2, bottom), new Point(w, top)]));
            }
            else
            {
                curve.Children.Add(Line([new Point(0, top), new Point(w, bottom)]));
                curve.Children.Add(Line([new Point(0, bottom), new Point(w, top)]));
            }
            return curve;
        }

        var edge = block.Ref.Edge;
        var points = new PointCollection();
        foreach (var sample in FadeRamp.Samples(block.Clip, edge))
        {
            var px = sample.T * w;
            // Tail samples are mirrored so the ramp ends on the block's right edge, the clip's
            // last frame.
            var x = edge == FadeEdge.In ? px : w - px;
            points.Add(new Point(x, bottom - sample.Multiplier * (bottom - top)));
        }
        // A polyline needs at least two points; with fewer, the fade draws no curve.
        if (points.Count >= 2) curve.Children.Add(Line(points));
        return curve;
    }

    private string? BlockLabel(TransitionBlock block, double fps, double w)
    {
        // Matches the chip's MaxWidth (w − 6 − 4) minus its horizontal padding, with 1 px kept
        // spare so measured text is not trimmed by rounding.
        var available = w - 6 - 4 - AppTheme.Padding.HXs.Left - AppTheme.Padding.HXs.Right - 1; // chip's Left-aligned, 5px left inset
        var described = TransitionBlocks.Describe(block, fps);
        if (LabelWidth(described) <= available) return described;
        if (LabelWidth(block.Name) <= available) return block.Name;
        var duration = TransitionBlocks.FormatSeconds(block.Frames, fps);
        // Null drops the chip entirely, leaving the block unlabelled.
        return LabelWidth(duration) <= available ? duration : null;
    }

    /// <summary>Pixel width of a block label at 11px, cached across rebuilds. Falls back to an
    /// estimate (0.6 em per character) when the text block reports nothing.</summary>
    private readonly Dictionary<string, double> _labelWidths = new();

    private double LabelWidth(string text)
    {
        // Cached by text alone, which holds because every probe uses the same 11 px UI font.
        if (_labelWidths.TryGetValue(text, out var cached)) return cached;
        var probe = new TextBlock { Text = text, FontSize = 11, FontFamily = AppTheme.FontFamily.Ui };
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = probe.DesiredSize.Width;
        // The estimate is 0.6 em per character at 11 px. For example, 10 characters come to 66 px.
        if (!double.IsFinite(width) || width <= 0) width = text.Length * 11 * 0.6;
        _labelWidths[text] = width;
        return width;
    }
}
