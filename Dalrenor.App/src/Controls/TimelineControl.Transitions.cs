using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;

namespace Dalrenor.App.Controls;

/// <summary>
/// Transition blocks and tabs: the fade and cut junctions between clips, drawn over the
/// lane, and the drag gestures that create and resize them. A drag produces one value
/// and is committed or cancelled as a whole.
/// </summary>
public sealed partial class TimelineControl
{
    /// <summary>
    /// Where a block sits, for its spoken name: on one clip, or between two.
    /// </summary>
    private string BlockPlace(Dalrenor.Core.Editing.TransitionBlock block)
    {
        var b = block.ClipB;
        return b is null ? $"on {ClipLabel(block.Clip)}" : $"between {ClipLabel(block.Clip)} and {ClipLabel(b)}";
    }

    /// <summary>
    /// Redraws the blocks of every row that currently has any.
    /// </summary>
    private void RestyleTransitionBlocks()
    {
        foreach (int i in _blockElements.Keys.ToList()) DrawTransitionBlocks(i);
    }

    /// <summary>
    /// The tabs a transition can be added at: one triangle per free corner of the
    /// selected clips and the hovered clip, plus the neighbour's facing corner of the
    /// same junction. Nothing is drawn while a drag is in flight.
    /// </summary>
    private void RedrawTransitionTabs()
    {
        foreach (UIElement element in _tabVisuals) OverlayCanvas.Children.Remove(element);
        _tabVisuals.Clear();
        // Tabs are removed first so that an early return still leaves none on screen.
        if (_session is null || _transitionIndex is null || _dragKind != DragKind.None || !TransitionsInteractive) return;
        // The hovered clip shows its tabs as well as the selection; a clip already
        // selected is not drawn twice.
        var clipIds = new HashSet<string>(_selectedClipIds, StringComparer.Ordinal);
        if (_hoverTabClipId is not null) clipIds.Add(_hoverTabClipId);
        if (clipIds.Count == 0) return;
        var drawn = new HashSet<(string, Dalrenor.Core.Editing.FadeEdge)>();
        Dalrenor.Core.Models.Timeline timeline = _session.ActiveTimeline;
        foreach (string clipId in clipIds)
        {
            int ti = TrackIndexOf(clipId);
            if (ti < 0 || timeline.Tracks[ti].Locked) continue;
            foreach (var corner in Dalrenor.Core.Editing.TransitionBlocks.Corners(timeline, ti, _session))
            {
                // Corners lists every corner on the track; only those of this clip are taken, and
                // the neighbour's is added separately.
                if (!string.Equals(corner.Clip.Id, clipId, StringComparison.Ordinal)) continue;
                if (!Dalrenor.Core.Editing.TransitionBlocks.IsFree(_transitionIndex, corner)) continue;
                AddTab(corner, drawn);
                // The neighbour's own facing corner: the same junction from its side.
                if (corner.Neighbour is { } neighbour && Dalrenor.Core.Editing.TransitionBlocks.Corner(timeline, neighbour.Id,
                    corner.Edge == Dalrenor.Core.Editing.FadeEdge.Out ? Dalrenor.Core.Editing.FadeEdge.In : Dalrenor.Core.Editing.FadeEdge.Out, _session) is { } facing)
                    AddTab(facing, drawn);
            }
        }
    }

    private void AddTab(Dalrenor.Core.Editing.ClipCorner corner, HashSet<(string, Dalrenor.Core.Editing.FadeEdge)> drawn)
    {
        // A junction reached from both clips is drawn once.
        if (!drawn.Add((corner.Clip.Id, corner.Edge))) return;
        var (x, y, w, _) = _geo.ClipRect(corner.Clip, corner.TrackIndex);
        // Clips this narrow get no tab.
        if (w < 40) return;
        // An in tab sits at the clip's left corner, an out tab at its right, inset by its own
        // width.
        double left = corner.Edge == Dalrenor.Core.Editing.FadeEdge.In ? x : x + w - TabSize;
        // Tabs wholly outside the visible range are skipped.
        if (left + TabSize < _viewLeft || left > _viewLeft + _viewWidth) return;
        bool inFace = corner.Edge == Dalrenor.Core.Editing.FadeEdge.In;
        var tab = new Canvas
        {
            Width = TabSize,
            Height = TabSize,
            // A transparent fill is what gives the whole square a hit area over the lane.
            Background = new SolidColorBrush(Colors.Transparent),
            Tag = new TabTag(corner.Clip.Id, corner.Edge),
            Children =
            {
                new Polygon
                {
                    // The triangle points into the clip from its corner: the left top corner for a
                    // fade in, the right for a fade out.
                    Points = inFace
                        ? new PointCollection { new(0, 0), new(TabSize, 0), new(0, TabSize) }
                        : new PointCollection { new(0, 0), new(TabSize, 0), new(TabSize, TabSize) },
                    Fill = AppTheme.Transition.TabFillBrush,
                    Stroke = AppTheme.Transition.TabStrokeBrush,
                    StrokeThickness = 0.5,
                    IsHitTestVisible = false,
                },
            },
        };
        string within = corner.Pair is { } pair
            ? $"between {ClipLabel(pair.Item1)} and {ClipLabel(pair.Item2)}" : $"to {ClipLabel(corner.Clip)}";
        string kind = corner.CreatesCut
            ? Dalrenor.Core.Editing.TransitionBlocks.DisplayName(Dalrenor.Core.Editing.TransitionBlocks.DefaultTypeFor(corner.Clip.MediaType))
            : inFace ? "fade in" : "fade out";
        AutomationProperties.SetName(tab, $"Add {kind} {within}");
        AutomationProperties.SetAutomationId(tab, $"TransitionTab.{corner.Edge}.{corner.Clip.Id}");
        ToolTipService.SetToolTip(tab, corner.CreatesCut
            ? $"Drag to add a {kind}. Ctrl+D adds one at the playhead."
            : $"Drag inward to add a {kind}. Ctrl+D adds one at the playhead.");
        tab.PointerPressed += Tab_PointerPressed;
        // The resize cursor announces the drag the tab starts; it stays while a drag runs.
        tab.PointerEntered += (_, _) => SetResizeCursor(true);
        // The cursor is kept while a drag runs, since that drag started from the tab.
        tab.PointerExited += (_, _) => { if (_dragKind == DragKind.None) SetResizeCursor(false); };
        Canvas.SetLeft(tab, LocalX(left));
        Canvas.SetTop(tab, y);
        Canvas.SetZIndex(tab, 4);
        OverlayCanvas.Children.Add(tab);
        _tabVisuals.Add(tab);
    }

    /// <summary>
    /// Ends the tab hover: the cursor goes back and the hovered clip's tabs leave.
    /// Idle only — a transition drag keeps its tabs and its cursor.
    /// </summary>
    private void ClearTransitionHover()
    {
        // During a transition drag the hover state is left alone; the tabs are already cleared for
        // it.
        if (_dragKind == DragKind.Transition) return;
        SetResizeCursor(false);
        if (_hoverTabClipId is null) return;
        _hoverTabClipId = null;
        RedrawTransitionTabs();
    }

    /// <summary>
    /// The idle pointer over the lane: the clip under it shows its tabs, and a resizable
    /// block edge shows the resize cursor. Off a clip, or on a locked track, the hover ends.
    /// </summary>
    private void UpdateTransitionHover(Point lanePoint)
    {
        if (!TransitionsInteractive || !TryClipAt(lanePoint, out var clip, out int trackIndex) || clip is null || IsTrackLocked(trackIndex))
        {
            ClearTransitionHover();
            return;
        }
        SetResizeCursor(HitResizeEdge(lanePoint) is not null);
        if (string.Equals(_hoverTabClipId, clip.Id, StringComparison.Ordinal)) return;
        _hoverTabClipId = clip.Id;
        RedrawTransitionTabs();
    }

    /// <summary>
    /// The resizable block edge nearest to a lane point, within a few pixels, on an
    /// unlocked track. A point inside a fade's own trim zone resizes nothing.
    /// </summary>
    private (Dalrenor.Core.Editing.TransitionBlock Block, bool In)? HitResizeEdge(Point lanePoint)
    {
        double cx = ContentX(lanePoint.X);
        (Dalrenor.Core.Editing.TransitionBlock, bool)? nearest = null;
        double best = double.MaxValue;
        foreach (var hit in _blockHits)
        {
            if (IsTrackLocked(hit.Block.TrackIndex)) continue;
            if (lanePoint.Y < hit.Y || lanePoint.Y >= hit.Y + hit.H) continue;
            // The edges only when actually resizable, from the model's own edge rule.
            foreach (bool edgeIn in new[] { false, true })
            {
                if (!hit.Block.Resizes(edgeIn)) continue;
                // The in edge of a block is its right side and the out edge its left: the edge
                // that faces into the clip.
                double ex = edgeIn ? hit.X + hit.W : hit.X;
                double dist = Math.Abs(cx - ex);
                // Only edges within 5 pixels count, and a tie keeps the earlier hit, so
                // overlapping blocks resolve to the first nearer one.
                if (dist > 5 || dist >= best) continue;
                // The strip's own trim zone wins.
                if (InOwnTrimZone(hit.Block, cx)) continue;
                nearest = (hit.Block, edgeIn);
                best = dist;
            }
        }
        return nearest;
    }

    /// <summary>
    /// A fade block's own trim zone: the clip's start edge for a fade in, its end edge
    /// for a fade out. Cuts have none.
    /// </summary>
    private bool InOwnTrimZone(Dalrenor.Core.Editing.TransitionBlock block, double contentX)
    {
        if (block.IsCut) return false;
        double blockStart = block.Clip.StartFrame * _pixelsPerFrame;
        double blockEnd = block.Clip.EndFrame * _pixelsPerFrame;
        // The zone is 8 content pixels from the clip edge, inclusive. Example: a clip starting at
        // frame 50 at 2 px per frame puts the fade-in zone at x up to 108.
        return block.Kind == Dalrenor.Core.Editing.TransitionBlockKind.FadeIn
            ? contentX <= blockStart + 8
            : contentX >= blockEnd - 8;
    }

    /// <summary>
    /// The block under a lane point on an unlocked track, first hit first.
    /// </summary>
    private Dalrenor.Core.Editing.TransitionBlock BlockAt(Point lanePoint)
    {
        double cx = ContentX(lanePoint.X);
        foreach (var hit in _blockHits)
        {
            if (IsTrackLocked(hit.Block.TrackIndex)) continue;
            if (cx >= hit.X && cx < hit.X + hit.W && lanePoint.Y >= hit.Y && lanePoint.Y < hit.Y + hit.H)
                return hit.Block;
        }
        return null;
    }

    /// <summary>
    /// Right-click selects the block and opens its menu. Left-click on a fade's trim
    /// zone trims the clip, on a resize edge resizes the transition, and elsewhere
    /// selects the block.
    /// </summary>
    private void Block_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null || sender is not FrameworkElement fe || fe.Tag is not BlockTag tag) return;
        // Handled before the guards so a press on a block never falls through to the lane, even
        // when it is ignored.
        e.Handled = true;
        if (_dragKind != DragKind.None || IsTrackLocked(tag.TrackIndex)) return;
        var props = e.GetCurrentPoint(LaneCanvas).Properties;
        Point laneCanvas = e.GetCurrentPoint(LaneCanvas).Position;
        // With no cached index a fresh one is built from the active timeline, so a press before
        // the first draw still finds its block.
        var block = Dalrenor.Core.Editing.TransitionBlocks.Find(_transitionIndex ?? new Dalrenor.Core.Editing.TransitionIndex(_session.ActiveTimeline), tag.Ref);
        if (block is null) return;
        if (props.IsRightButtonPressed)
        {
            Point p = e.GetCurrentPoint(fe).Position;
            bool expandLinks = ResolveTransitionExpandLinks(tag.Ref);
            SelectTransition(tag.Ref, expandLinks: expandLinks);
            // The menu is anchored on the redrawn block element when one exists, falling back to
            // the pressed element.
            ShowTransitionMenu(BlockElement(tag.Ref, tag.TrackIndex) ?? fe, p, block);
            return;
        }
        if (!props.IsLeftButtonPressed) return;

        // A press on a fade's own trim zone trims the clip beneath it.
        double contentX = ContentX(laneCanvas.X);
        if (InOwnTrimZone(block, contentX))
        {
            // The clip is selected first, with its links unless Alt is held.
            if (AltIgnoresLinks() || !_selectedClipIds.Contains(block.Clip.Id))
                SetSelectedClips(LinkedUnlessAlt(block.Clip.Id), focusedClipId: block.Clip.Id);
            bool inHead = block.Kind == Dalrenor.Core.Editing.TransitionBlockKind.FadeIn;
            BeginDrag(inHead ? DragKind.TrimLeft : DragKind.TrimRight, new ClipTag(block.Clip.Id, tag.TrackIndex), FrameAt(laneCanvas.X));
            // Capture only when BeginDrag actually started a drag; it can decline.
            if (_dragKind != DragKind.None) LaneCanvas.CapturePointer(e.Pointer);
            return;
        }

        // A resize edge inside this block starts a resize, not a selection.
        if (TryBeginTransitionResize(laneCanvas, e)) return;

        // Reached only when no trim or resize began, so a plain click selects.
        SelectTransition(tag.Ref);
    }

    /// <summary>
    /// A press on a tab starts creating a transition at the tab's corner.
    /// </summary>
    private void Tab_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null || sender is not FrameworkElement fe || fe.Tag is not TabTag tag) return;
        e.Handled = true;
        if (_dragKind != DragKind.None || !e.GetCurrentPoint(LaneCanvas).Properties.IsLeftButtonPressed) return;
        if (Dalrenor.Core.Editing.TransitionBlocks.Corner(_session.ActiveTimeline, tag.ClipId, tag.Edge, _session) is not { } corner) return;
        bool expand = ShouldExpandLinksForClip(corner.Clip.Id);
        var drag = Dalrenor.Core.Session.TransitionDrag.BeginCreate(_session, corner, expand);
        if (drag is null) return;
        Point p = e.GetCurrentPoint(LaneCanvas).Position;
        // The offset is measured from the corner's frame, so the first update starts the new
        // transition from the corner rather than from the press point.
        StartTransitionDrag(drag, BlockFrameAt(p.X) - corner.Frame, e, expand);
        // Applied at once so the readout and preview show before the first pointer move.
        UpdateTransitionDrag(p);
    }

    /// <summary>
    /// Begins a resize if the pointer is on a block's resize edge, and reports whether
    /// it did — the caller must not start another gesture then.
    /// </summary>
    private bool TryBeginTransitionResize(Point lanePoint, PointerRoutedEventArgs e)
    {
        if (_session is null || _dragKind != DragKind.None || !TransitionsInteractive) return false;
        if (!e.GetCurrentPoint(LaneCanvas).Properties.IsLeftButtonPressed) return false;
        // A press off any edge returns false, leaving the caller to select instead.
        if (HitResizeEdge(lanePoint) is not var (block, edgeIn)) return false;
        bool expand = ResolveTransitionExpandLinks(block.Ref);
        var drag = Dalrenor.Core.Session.TransitionDrag.BeginResize(_session, block.Ref, edgeIn, expand);
        if (drag is null) return false;
        // Selected before the drag starts so the block being resized is highlighted throughout.
        SelectTransition(block.Ref, true, expandLinks: expand);
        StartTransitionDrag(drag, BlockFrameAt(lanePoint.X) - drag.EdgeFrame, e, expand);
        return true;
    }

    /// <summary>
    /// The one entry both gestures — create and resize — go through, so they behave
    /// alike.
    /// </summary>
    private void StartTransitionDrag(Dalrenor.Core.Session.TransitionDrag drag, int grabOffset, PointerRoutedEventArgs e, bool expandLinks)
    {
        _transitionDrag = drag;
        _transitionDragExpandLinks = expandLinks;
        _transitionGrabOffset = grabOffset;
        _dragKind = DragKind.Transition;
        _transitionSnapState.CurrentlySnappedTo = null;
        // Targets are gathered once; the clips being dragged are left out so the edge does not
        // snap to itself as it moves.
        _transitionSnapTargets = TransitionSnapTargets(drag);
        // The tabs step aside while a transition is dragged.
        ClearTabsForDrag();
        SetResizeCursor(true);
        // Keys are hooked for the length of the drag and unhooked in the shared teardown.
        HookTransitionKeys(true);
        LaneCanvas.CapturePointer(e.Pointer);
    }

    private void UpdateTransitionDrag(Point lanePoint)
    {
        var drag = _transitionDrag;
        if (drag is null || _session is null) return;
        // The grab offset keeps the edge where it was grabbed relative to the pointer, so pressing
        // a few pixels off the edge does not jump it. Example: pressed at frame 103 on an edge at
        // 100 gives offset 3; the pointer at 120 then targets 117.
        int target = BlockFrameAt(lanePoint.X) - _transitionGrabOffset;
        bool snapped = false;
        if (EditorEditContext.Current.SnapEnabled)
        {
            // Snap within 8 pixels, passed with the current zoom; a matched target replaces the
            // raw frame before the drag clamps it.
            if (Dalrenor.Core.Editing.SnapEngine.FindSnap(target, _transitionSnapTargets, _transitionSnapState,
                8, _pixelsPerFrame) is { } hit)
            {
                target = hit.Frame;
                snapped = true;
            }
        }
        drag.DragTo(target);
        // The indicator shows only when the drag accepted the snapped frame; if the model clamped
        // the edge elsewhere, a line at the target would mislead.
        if (snapped && drag.EdgeFrame == target) ShowSnapIndicator(target * _pixelsPerFrame);
        else HideSnapIndicator();
        RefreshDraggedBlocks(drag);
        ShowTransitionReadout(lanePoint, drag);
        TransitionPreviewing?.Invoke(this, drag.PreviewFrame);
    }

    /// <summary>
    /// Re-derives the transition blocks from the session's timeline and redraws only
    /// the rows of the dragged clips.
    /// </summary>
    private void RefreshDraggedBlocks(Dalrenor.Core.Session.TransitionDrag drag)
    {
        if (_session is null) return;
        _transitionIndex = new Dalrenor.Core.Editing.TransitionIndex(_session.ActiveTimeline);
        _transitionBlocks = Dalrenor.Core.Editing.TransitionBlocks.ForTimeline(_transitionIndex);
        // During a create drag the new block's ref appears only once the drag has a length, so the
        // selection follows it.
        if (drag.Ref is { } r) _selectedTransition = r;
        // Only the rows of the dragged clips are redrawn, once each; clips no longer on any track
        // are skipped.
        foreach (int t in drag.ClipIds.Select(TrackIndexOf).Where(t => t >= 0).Distinct())
            DrawTransitionBlocks(t);
        ReplaceClipLabels(drag.ClipIds);
    }

    /// <summary>
    /// Redraws every row's transition blocks and the clip labels. Does nothing while a
    /// transition drag is in flight, which redraws its own rows.
    /// </summary>
    public void RedrawTransitionBlocks()
    {
        // A running drag redraws its own rows, so a full redraw now would fight it.
        if (_session is null || _transitionDrag is not null) return;
        var timeline = _session.ActiveTimeline;
        _transitionIndex = new Dalrenor.Core.Editing.TransitionIndex(timeline);
        _transitionBlocks = Dalrenor.Core.Editing.TransitionBlocks.ForTimeline(_transitionIndex);
        // Rows that had blocks are redrawn too, so a row whose last block went is cleared.
        foreach (int t in _blockElements.Keys.Concat(_transitionBlocks.Select(b => b.TrackIndex)).Distinct().ToList())
            DrawTransitionBlocks(t);
        ReplaceClipLabels(_clipLabels.Keys.ToList());
    }

    /// <summary>
    /// Ends the gesture and commits the drag. A committed transition takes the
    /// selection; otherwise a selection that no longer names a block is cleared.
    /// </summary>
    private void CommitTransitionDrag()
    {
        // Drag and link flag are read before the teardown clears them.
        var drag = _transitionDrag;
        bool expand = _transitionDragExpandLinks;
        EndTransitionGesture();
        if (drag is null) return;

        // The ref is read before Commit, which may change it; a null ref means no block came out
        // of the drag.
        var created = drag.Ref;
        bool committed = drag.Commit();
        TransitionPreviewEnded?.Invoke(this, EventArgs.Empty);

        // Only a committed drag that names a block takes the selection, and it reports the edit
        // and the selection change itself, skipping the rebuild below.
        if (committed && created is not null)
        {
            SelectTransition(created, true, expandLinks: expand);
            _transitionSelectionPending = false;
            NotifyEdited();
            SelectionChanged?.Invoke(this, null);
            return;
        }

        // Retain only a block that still exists.
        if (!committed && drag.Ref is null && _selectedTransition is { } selected
            && _session!.ActiveTimeline is var timeline
            && Dalrenor.Core.Editing.TransitionBlocks.Find(timeline, selected) is null)
            _selectedTransition = null;
        Rebuild();
        // A selection change held back during the drag is raised once, after the rebuild, so
        // listeners see the final state.
        if (_transitionSelectionPending) { _transitionSelectionPending = false; SelectionChanged?.Invoke(this, null); }
    }

    /// <summary>
    /// Ends the gesture, cancels the drag and rebuilds, also when there was no drag.
    /// </summary>
    private void CancelTransitionDrag()
    {
        var drag = _transitionDrag;
        EndTransitionGesture();
        // Cancel follows the teardown, so the drag state is already cleared when the model
        // restores the timeline.
        drag?.Cancel();
        TransitionPreviewEnded?.Invoke(this, EventArgs.Empty);
        // A cancel can remove a block the drag had made, so a selection naming it is dropped.
        if (_selectedTransition is { } selected && _session is not null
            && Dalrenor.Core.Editing.TransitionBlocks.Find(_session.ActiveTimeline, selected) is null)
            _selectedTransition = null;
        Rebuild();
        if (_transitionSelectionPending) { _transitionSelectionPending = false; SelectionChanged?.Invoke(this, null); }
    }

    /// <summary>The common teardown of commit and cancel: the drag state goes, the
    /// readout leaves, the keys unhook, and the pointer is released.</summary>
    private void EndTransitionGesture()
    {
        _transitionDrag = null;
        _dragKind = DragKind.None;
        _transitionSnapState.CurrentlySnappedTo = null;
        HideSnapIndicator();
        HideTransitionReadout();
        SetResizeCursor(false);
        HookTransitionKeys(false);
        LaneCanvas.ReleasePointerCaptures();
    }

    /// <summary>
    /// Removes the tabs while a transition is dragged.
    /// </summary>
    private void ClearTabsForDrag()
    {
        foreach (UIElement element in _tabVisuals) OverlayCanvas.Children.Remove(element);
        _tabVisuals.Clear();
    }

    /// <summary>
    /// Snap targets for a transition drag — clip edges (where cuts and their transitions
    /// sit) and beats without the dragged clips, the playhead and each marker — minus the drag's own
    /// anchor frame. Computed once per gesture.
    /// </summary>
    private List<Dalrenor.Core.Editing.SnapEngine.SnapTarget> TransitionSnapTargets(Dalrenor.Core.Session.TransitionDrag drag)
    {
        if (_session is null) return new List<Dalrenor.Core.Editing.SnapEngine.SnapTarget>();
        var timeline = _session.ActiveTimeline;
        double fps = timeline.Rate.FramesPerSecond;
        var targets = Dalrenor.Core.Editing.SnapEngine.CollectTargets(timeline.Tracks, _playheadFrame,
            excludeClipIds: drag.ClipIds.ToHashSet(StringComparer.Ordinal), includePlayhead: true, beatFrames: clip => BeatSnapFrames(clip, fps));
        foreach (var m in timeline.Markers) targets.Add(new Dalrenor.Core.Editing.SnapEngine.SnapTarget(m.Frame, Dalrenor.Core.Editing.SnapEngine.Kind.Marker));
        // A transition does not snap to its own anchor.
        targets.RemoveAll(target => target.Frame == drag.AnchorFrame);
        return targets;
    }

    /// <summary>
    /// The frame at a lane x, rounded to the nearest frame.
    /// </summary>
    private int BlockFrameAt(double laneX) =>
        (int)Math.Round(ContentX(laneX) / Math.Max(_pixelsPerFrame, 0.0001), MidpointRounding.AwayFromZero);

    /// <summary>
    /// The readout beside the pointer during a drag: the transition's name, its length
    /// in seconds and frames, and whether it is at its longest.
    /// </summary>
    private void ShowTransitionReadout(Point lanePoint, Dalrenor.Core.Session.TransitionDrag drag)
    {
        double fps = _session?.ActiveTimeline.Rate.FramesPerSecond ?? 30;
        string name = drag.Ref is { } r && _transitionIndex is not null && Dalrenor.Core.Editing.TransitionBlocks.Find(_transitionIndex, r) is { } block
            ? block.Name
            : drag.IsCut ? "Transition" : "Fade";
        // Zero frames means no length has been dragged yet, so a hint shows in place of a length.
        string text = drag.Frames > 0
            ? $"{name} · {Dalrenor.Core.Editing.TransitionBlocks.FormatSeconds(drag.Frames, fps)} · {drag.Frames} f{(drag.Frames >= drag.MaxFrames ? " · longest" : "")}"
            : $"{name} · drag to set the length";
        _transitionReadout ??= new Border
        {
            Background = AppTheme.Background.ProminentBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = AppTheme.Padding.SmXxs,
            IsHitTestVisible = false,
            Child = new TextBlock { FontSize = 11, Foreground = AppTheme.Text.PrimaryBrush },
        };
        // Rewritten every motion, with its accessible name.
        if (_transitionReadout.Child is TextBlock word) word.Text = text;
        AutomationProperties.SetName(_transitionReadout, text);
        if (!OverlayCanvas.Children.Contains(_transitionReadout))
        {
            Canvas.SetZIndex(_transitionReadout, 5);
            OverlayCanvas.Children.Add(_transitionReadout);
        }
        Canvas.SetLeft(_transitionReadout, lanePoint.X + 10);
        // The readout is kept below the ruler.
        Canvas.SetTop(_transitionReadout, Math.Max(_geo.RulerHeight, lanePoint.Y - 20));
    }

    private void HideTransitionReadout()
    {
        if (_transitionReadout is not null) OverlayCanvas.Children.Remove(_transitionReadout);
    }

    private void SetResizeCursor(bool on)
    {
        // The blade tool keeps its own cursor.
        if (EditorEditContext.Current.ToolMode == EditorToolMode.Blade) { _resizeCursor = false; return; }
        // The cursor is only recreated on a change.
        if (_resizeCursor == on) return;
        _resizeCursor = on;
        ProtectedCursor = InputSystemCursor.Create(on ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.Arrow);
    }
}
