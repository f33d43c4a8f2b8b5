/*
 * Handles pointer and menu interaction on the timeline's lane canvas: the clip context menu,
 * toggling clips enabled, starting and committing clip move and trim drags, Shift-toggle and
 * marquee selection, and auto-scrolling. PointerPressed either starts a transition resize or
 * begins a marquee. PointerMoved then sends each move to the transition drag, the marquee band,
 * hover tracking, or a move or trim preview. PointerReleased commits the gesture, while
 * PointerCaptureLost drops it without editing. BeginDrag fills the drag fields (_dragKind,
 * _dragSnapshots, _dragClipId, the deltas) that the move and release handlers read. ResetDragState
 * runs after every commit or cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.App.Controls.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Services;
using Windows.System;
using Windows.UI.Core;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl
{
    // Right-click context menu on a clip body.
    private void ShowClipContextMenu(FrameworkElement anchor, Windows.Foundation.Point at, string clipId)
    {
        // More than one selected clip switches the link entry to "Unlink Selection"
        // (Ctrl+Shift+L); one or no selected clip gives "Link Selection" (Ctrl+L).
        var showSelectionActions = _selectedClipIds.Count > 1;
        // Selection-wide on any selection: the toggle label follows the selected
        // clips (any enabled one offers "Disable"); without resolvable selected clips it
        // follows the clicked clip, and a missing clip counts as enabled.
        var selectedClips = _selectedClipIds.Select(FindClip).OfType<Clip>().ToList();
        // OfType<Clip>() drops ids that FindClip can no longer resolve. For example, a selection
        // resolving to one disabled and one enabled clip gives Any true, so the entry reads
        // "Disable Clip".
        var enabled = selectedClips.Count > 0 ? selectedClips.Any(c => c.Enabled) : (FindClip(clipId)?.Enabled ?? true);
        var flyout = new MenuFlyout();
        // Each entry runs its command by id through RunCommand when picked. The accelerator text
        // is passed through as given, with null for entries that have no shortcut, and no call
        // here passes enabledItem false.
        void Add(string label, string commandId, string? accelerator, bool enabledItem = true)
        {
            flyout.Items.Add(MenuItem(label, () => RunCommand(commandId), enabledItem, accelerator));
        }
        Add("Split at Playhead", "split", "B");
        Add("Trim Start to Playhead", "trim-start", "Q");
        Add("Trim End to Playhead", "trim-end", "W");
        Add("Mark Clip", "mark-clip", "X");
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("Delete", "delete", "Delete");
        Add("Ripple Delete", "ripple-delete", null);
        flyout.Items.Add(new MenuFlyoutSeparator());
        // Only the label follows the enabled state; both labels run the same "toggle-enabled"
        // command.
        Add(enabled ? "Disable Clip" : "Enable Clip", "toggle-enabled", "Shift+E");
        flyout.Items.Add(new MenuFlyoutSeparator());
        // Transition entries for the clicked clip.
        AddTransitionItems(flyout, clipId);
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add(showSelectionActions ? "Unlink Selection" : "Link Selection",
            showSelectionActions ? "unlink" : "link",
            showSelectionActions ? "Ctrl+Shift+L" : "Ctrl+L");
        Add("Restore Linked Audio", "restore-audio", null);
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("Reveal Source in Explorer", "reveal-source", null);
        Add("Properties", "properties", null);

        // The flyout opens at the pointer position relative to the anchor element, not at the
        // anchor's edge.
        WindowPopout.ShowContextMenuAt(flyout, anchor, at);
    }

    // ---------------- enable-toggle menu entry ----------------

    /// <summary>
    /// Toggles the enabled state of the current selection, expanded to its link groups
    /// when the selection rules ask for it. Returns whether the edit applied;
    /// <paramref name="enabled"/> receives the resulting state.
    /// </summary>
    public bool TryToggleSelectionEnabled(ref bool enabled)
    {
        // The out value is reset to true first, so a caller sees true whenever the method returns
        // false.
        enabled = true;
        if (_session == null || _selectedClipIds.Count == 0) return false;
        // The selection expands to its link groups only when the selection rules allow it.
        var ids = ShouldExpandCurrentSelection() ? ExpandLinked(_selectedClipIds) : _selectedClipIds;
        // Expansion can return an empty set, because ExpandLinked removes clips on locked tracks;
        // the method then reports failure without attempting an edit.
        if (ids.Count == 0) return false;
        var result = EditCommands.ToggleClipsEnabled(_session, ids.ToArray(), out enabled, false);
        if (!result.Ok) return false;
        // Listeners are notified only after the toggle succeeded.
        NotifyEdited();
        return true;
    }

    // ---------------- drag/edit ----------------

    private void BeginDrag(TimelineControl.DragKind kind, TimelineControl.ClipTag tag, int pointerFrame)
    {
        // Alt held down: the drag takes the pressed clip alone. Otherwise it takes the
        // selection when that holds the clip, else the clip's link group.
        var clipIds = AltIgnoresLinks()
            ? new HashSet<string>(new[] { tag.ClipId }, StringComparer.Ordinal)
            : _selectedClipIds.Contains(tag.ClipId) ? new HashSet<string>(_selectedClipIds, StringComparer.Ordinal) : LinkedUnlessAlt(tag.ClipId);
        // Keep selection matching the drag target set.
        ApplySelection(clipIds, tag.ClipId, true, false);
        // Snapshots record each clip's starting track, start, duration, trim, speed and media
        // type, so move and trim previews are computed from original positions rather than
        // already-moved clips. When every target sits on a locked track, none are taken and the
        // drag fields stay untouched, although the selection above has already changed.
        _dragSnapshots = CreateDragSnapshots(clipIds);
        if (_dragSnapshots.Count == 0) return;
        // These fields are what PointerMoved and PointerReleased read; both deltas start at zero
        // so a click without movement commits nothing.
        _dragKind = kind;
        _dragClipId = tag.ClipId;
        _dragPointerStartFrame = pointerFrame;
        _dragFrameDelta = 0;
        _dragTrackOffset = 0;
        // Drag-start has no new-track drop target yet.
        _dragNewTrackInsertIndex = null;
        // A new drag starts with no trim visual applied.
        _trimVisualApplied = false;
        // Every drag starts without a held snap target.
        _snapState.CurrentlySnappedTo = null;
        if (kind is DragKind.TrimLeft or DragKind.TrimRight)
        {
            // Trims prefer already cached strips while dragging.
            _preferCachedStrip = true;
        }
    }

    /// <summary>
    /// Alt held down limits the set to the single clip; otherwise it widens to the clip's link
    /// group, minus clips on locked tracks.
    /// </summary>
    private HashSet<string> LinkedUnlessAlt(string clipId)
    {
        return AltIgnoresLinks()
            ? new HashSet<string>(new[] { clipId }, StringComparer.Ordinal)
            : ExpandLinked(clipId);
    }

    private HashSet<string> LinkedUnlessAlt(IEnumerable<string> clipIds)
        => AltIgnoresLinks() ? clipIds.ToHashSet(StringComparer.Ordinal) : ExpandLinked(clipIds);

    private HashSet<string> ExpandLinked(string clipId)
        => ExpandLinked(new HashSet<string>(new[] { clipId }, StringComparer.Ordinal));

    private HashSet<string> ExpandLinked(IEnumerable<string> clipIds)
    {
        // Without a session there is no timeline to read link groups from, so the ids come back
        // unchanged.
        if (_session == null) return clipIds.ToHashSet(StringComparer.Ordinal);
        var timeline = _session.ActiveTimeline;
        // Link groups never drag clips off a locked track — drop those
        // ids from the expansion.
        var linked = LinkGroup.Expand(timeline, clipIds);
        linked.RemoveWhere(id => EditCommands.IsClipOnLockedTrack(timeline, id));
        return linked;
    }

    /// <summary>
    /// Reads the key state for the current thread at call time, so each caller sees the modifier as
    /// it is at that moment, including mid-drag.
    /// </summary>
    private static bool AltIgnoresLinks() =>
        InputKeyboardSource.GetKeyStateForCurrentThread((VirtualKey)VkMenu).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Without a session, links expand only when Alt is up; with one, the decision is left to
    /// LinkGroup.
    /// </summary>
    private bool ShouldExpandLinksForClip(string clipId) =>
        _session != null
            ? LinkGroup.ShouldExpandLinks(_session.ActiveTimeline, _selectedClipIds, clipId, AltIgnoresLinks())
            : !AltIgnoresLinks();

    private bool ShouldExpandCurrentSelection() =>
        _session != null
            ? LinkGroup.ShouldExpandSelection(_session.ActiveTimeline, _selectedClipIds, AltIgnoresLinks())
            : !AltIgnoresLinks();

    /// <summary>
    /// Shift-click group toggle: when the clicked members are all
    /// selected, subtract them; otherwise add them wholesale. The primary clip
    /// re-anchors onto a surviving clip when it leaves the selection.
    /// </summary>
    private void ToggleSelection(IEnumerable<string> clipIds, string clickedClipId)
    {
        var selection = new HashSet<string>(_selectedClipIds, StringComparer.Ordinal);
        var primary = _selectedClipId;
        var group = clipIds.ToHashSet(StringComparer.Ordinal);
        // All on an empty group is true, so an empty group takes the removal branch and removes
        // nothing. Example: selection {a,b,c}, group {b,c}, primary b: the result is {a}, and the
        // primary moves to a.
        var allSelected = group.All(selection.Contains);
        if (allSelected)
        {
            selection.ExceptWith(group);
            // Re-anchor on a surviving clip when the old
            // primary left the set.
            if (primary != null && !selection.Contains(primary))
                primary = selection.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        }
        else
        {
            // Example: selection {a}, group {b,c}, clicked b gives {a,b,c} with primary b. Had the
            // click been on a clip outside the group, the primary would be b as the smallest
            // ordinal id.
            selection.UnionWith(group);
            // Prefer the clicked clip when the group covers it, else the first
            // member in deterministic order.
            primary = !group.Contains(clickedClipId)
                ? (group.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault() ?? primary)
                : clickedClipId;
        }
        ApplySelection(selection, primary, true, true);
    }

    /// <summary>
    /// Snapshots come out in track order and then clip order within each track, not in the order of
    /// the incoming ids. Ids not found on any unlocked track are silently skipped.
    /// </summary>
    private List<DragClipSnapshot> CreateDragSnapshots(IEnumerable<string> clipIds)
    {
        if (_session == null) return new List<DragClipSnapshot>();
        var ids = clipIds.ToHashSet(StringComparer.Ordinal);
        var snapshots = new List<DragClipSnapshot>();
        var tracks = _session.ActiveTimeline.Tracks;
        for (var trackIndex = 0; trackIndex < tracks.Count; trackIndex++)
        {
            // Clips on locked tracks never join a drag.
            if (tracks[trackIndex].Locked) continue;
            foreach (var clip in tracks[trackIndex].Clips)
            {
                if (ids.Contains(clip.Id))
                {
                    snapshots.Add(new DragClipSnapshot(clip.Id, trackIndex, clip.StartFrame, clip.DurationFrames,
                        clip.TrimStartFrame, clip.Speed, clip.MediaType));
                }
            }
        }
        return snapshots;
    }

    private void LaneCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A press is ignored while any other gesture is still running, so a second button or touch
        // cannot start a competing drag.
        if (_dragKind != DragKind.None || _marqueeSelecting || _draggingPlayhead || _seeking) return;
        var point = e.GetCurrentPoint(LaneCanvas).Position;
        if (EditorEditContext.Current.ToolMode == EditorToolMode.Blade)
        {
            e.Handled = true;
            return;
        }
        if (EditorEditContext.Current.ToolMode == EditorToolMode.Select && TryBeginTransitionResize(point, e))
        {
            e.Handled = true;
            return;
        }
        // Clears any selected transition before the marquee starts. Shift keeps the current clip
        // selection as the marquee's base.
        SelectTransition(null, false, null);
        BeginMarquee(point, e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift));
        // Capturing the pointer keeps move and release events arriving here even when the pointer
        // leaves the canvas.
        LaneCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void LaneCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(LaneCanvas).Position;
        // Transition drags are checked before the blade indicator updates, so the indicator is not
        // refreshed during one.
        if (_dragKind == DragKind.Transition)
        {
            UpdateTransitionDrag(point);
            MaybeAutoScrollToward(point.X);
            e.Handled = true;
            return;
        }
        UpdateBladeIndication(point);
        if (_marqueeSelecting)
        {
            UpdateMarquee(point);
            MaybeAutoScrollToward(point.X);
            e.Handled = true;
            return;
        }
        if (_dragKind == DragKind.None)
        {
            UpdateTransitionHover(point);
            return;
        }
        if (_session == null || _dragClipId == null) return;

        var viewPoint = e.GetCurrentPoint(BodyScroll).Position;
        // The frame is read from the scroll viewer's viewport position plus its horizontal offset,
        // so auto-scrolling during a drag still maps to the right frame. Example: offset 200 and
        // viewport x 100 give content x 300, whose frame minus the press frame is the delta.
        var frameDelta = FrameAtContentX(BodyScroll.HorizontalOffset + viewPoint.X) - _dragPointerStartFrame;
        if (_dragKind == DragKind.Move)
        {
            // The move target pairs the lane's X with the body's scrolled Y, since track rows are
            // laid out in body content coordinates.
            var movePoint = new Windows.Foundation.Point(point.X, viewPoint.Y + BodyScroll.VerticalOffset);
            UpdateMovePreview(movePoint, viewPoint, frameDelta);
        }
        else
        {
            // Any drag other than Move is a trim here; its target is queued rather than applied to
            // the timeline directly.
            QueueTrimTarget(frameDelta);
        }
        MaybeAutoScrollViewportX(viewPoint.X);
        e.Handled = true;
    }

    private void MaybeAutoScrollToward(double laneX)
    {
        // Converts lane x to viewport x. Example: lane x 50, _viewLeft 1000 and offset 980 give
        // viewport x 70.
        MaybeAutoScrollViewportX(laneX + _viewLeft - BodyScroll.HorizontalOffset);
    }

    private void MaybeAutoScrollViewportX(double viewX)
    {
        // A viewport width of 1 or less means the scroll viewer is not laid out yet, so the
        // control's own view width stands in.
        var viewport = BodyScroll.ViewportWidth > 1 ? BodyScroll.ViewportWidth : _viewWidth;
        var contentWidth = double.IsNaN(BodyContent.Width) ? 0 : BodyContent.Width;
        var offset = TimelineGeometry.AutoScrollHorizontalOffset(viewX, BodyScroll.HorizontalOffset, viewport,
            contentWidth, BodyScroll.ScrollableWidth, 36);
        // A null result from the geometry helper means the point is not near an edge and no scroll
        // happens.
        if (offset is double target)
            BodyScroll.ChangeView(target, BodyScroll.VerticalOffset, null, true);
    }

    /// <summary>
    /// Scrolls so the playhead sits 40% into the viewport when it nears either edge
    /// (15% margin) or when <paramref name="forceCenter"/> is set.
    /// </summary>
    public void EnsurePlayheadVisible(bool forceCenter = false)
    {
        // Example: offset 0, width 1000 gives a 150 px margin. A playhead at x 900 is past 850, so
        // the target becomes 900 − 400 = 500, which puts the playhead at 40% of the viewport;
        // Math.Max keeps the target from going negative.
        var playheadX = _playheadFrame * _pixelsPerFrame;
        var left = BodyScroll.HorizontalOffset;
        var width = Math.Max(1, BodyScroll.ViewportWidth);
        var right = left + width;
        var margin = width * 0.15;
        if (forceCenter || playheadX < left + margin || playheadX > right - margin)
        {
            var target = Math.Max(0, playheadX - width * 0.4);
            BodyScroll.ChangeView(target, BodyScroll.VerticalOffset, null, true);
        }
    }

    private void LaneCanvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Marquee and transition drags end before clip drags are considered, matching the order in
        // PointerMoved.
        if (_marqueeSelecting)
        {
            EndMarquee();
            LaneCanvas.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
            return;
        }
        if (_dragKind == DragKind.Transition)
        {
            CommitTransitionDrag();
            e.Handled = true;
            return;
        }
        if (_dragKind == DragKind.None || _session == null || _dragClipId == null) return;

        // Any remaining non-Move kind commits as a trim.
        if (_dragKind != DragKind.Move)
        {
            CommitTrimDrag();
            LaneCanvas.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
            return;
        }

        var insertIndex = _dragNewTrackInsertIndex;
        // A drop onto a new track counts as moved even with zero frame and track deltas.
        var moved = _dragFrameDelta != 0 || _dragTrackOffset != 0 || insertIndex.HasValue;
        var result = EditResult.Success();
        string? revealTrackId = null;
        if (insertIndex is int newTrackIndex)
        {
            // Drop onto a new track: plan which clips land on it and which stay on existing tracks.
            var anchor = _dragSnapshots.FirstOrDefault(s => s.ClipId == _dragClipId) ?? _dragSnapshots[0];
            var items = _dragSnapshots
                .Select(s => new EditCommands.NewTrackDragItem(s.ClipId, s.TrackIndex, s.MediaType, s.StartFrame + _dragFrameDelta))
                .ToArray();
            var plan = EditCommands.PlanMoveToNewTrack(_session.ActiveTimeline, items, anchor.TrackIndex,
                _dragNewTrackType, newTrackIndex);
            var newTrackClips = new List<(string ClipId, int StartFrame)>();
            var existingMoves = new List<ClipMove>();
            // The plan splits clips between the new track and existing tracks. Existing-track
            // moves use the track index from before the new track is inserted.
            foreach (var assignment in plan)
            {
                if (assignment.LandsOnNewTrack)
                    newTrackClips.Add((assignment.ClipId, assignment.NewStartFrame));
                else
                    existingMoves.Add(new ClipMove(assignment.ClipId, assignment.PreInsertTrackIndex, assignment.NewStartFrame));
            }
            result = EditCommands.MoveClipsToNewTrack(_session, existingMoves, newTrackClips, _dragNewTrackType,
                newTrackIndex, EditorEditContext.Current.OverwriteOnMove);
            if (result.Ok && newTrackClips.Count > 0)
            {
                // After the edit, the track holding the first clip placed on the new track is
                // looked up by clip id so it can be scrolled into view.
                var movedId = newTrackClips[0].ClipId;
                revealTrackId = _session.ActiveTimeline.Tracks
                    .FirstOrDefault(t => t.Clips.Any(c => string.Equals(c.Id, movedId, StringComparison.Ordinal)))?.Id;
            }
        }
        else if (moved)
        {
            var moves = _dragSnapshots
                .Select(snapshot => new ClipMove(snapshot.ClipId, snapshot.TrackIndex + _dragTrackOffset,
                    snapshot.StartFrame + _dragFrameDelta))
                .ToArray();
            result = EditCommands.MoveClips(_session, moves, EditorEditContext.Current.OverwriteOnMove);
        }

        // Ghosts and drag fields are cleared before notifying or rebuilding, so neither sees a
        // half-finished drag.
        ClearDragGhosts();
        ResetDragState();
        LaneCanvas.ReleasePointerCapture(e.Pointer);
        if (moved && result.Ok)
        {
            NotifyEdited();
            if (revealTrackId != null)
            {
                var trackId = revealTrackId;
                // The reveal is queued at low priority on the dispatcher; if queueing fails, it
                // scrolls immediately instead.
                if (!DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => ScrollTrackIntoView(trackId)))
                    ScrollTrackIntoView(trackId);
            }
        }
        else
        {
            // A drag that moved nothing or whose edit failed redraws from the unchanged model,
            // discarding the preview.
            Rebuild();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture cancels the gesture without committing: trims restore their preview first,
    /// and the rebuild redraws from the model.
    /// </summary>
    private void LaneCanvas_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_marqueeSelecting) EndMarquee();
        if (_dragKind == DragKind.Transition)
        {
            CancelTransitionDrag();
            return;
        }
        if (_dragKind == DragKind.None) return;
        if (_dragKind is DragKind.TrimLeft or DragKind.TrimRight)
            RestoreTrimPreview();
        ResetDragState();
        Rebuild();
    }

    private void ToggleSelection(string clipId)
    {
        var selection = new HashSet<string>(_selectedClipIds, StringComparer.Ordinal);
        var primary = _selectedClipId;
        // Remove returning false means the clip was not selected, so it is added and becomes
        // primary. Example: selection {a,b} with primary b, clicking b leaves {a} and primary a;
        // clicking c gives {a,b,c} with primary c.
        if (!selection.Remove(clipId))
        {
            selection.Add(clipId);
            primary = clipId;
        }
        else if (string.Equals(primary, clipId, StringComparison.Ordinal))
        {
            primary = selection.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        }
        ApplySelection(selection, primary, true, true);
    }

    // ---------------- marquee selection ----------------

    private void BeginMarquee(Windows.Foundation.Point start, bool append)
    {
        _marqueeSelecting = true;
        _marqueeStart = start;
        // The base set is copied so later band updates can union their hits onto it without
        // accumulating hits from earlier moves.
        _marqueeBaseSelection = append
            ? new HashSet<string>(_selectedClipIds, StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

        // A press without Shift clears the selection immediately, so a click on empty lane
        // deselects everything.
        if (!append)
            ApplySelection(Array.Empty<string>(), null, true, true);

        // The band border is created once and reused across marquees.
        _marquee ??= new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(48, AppTheme.Accent.Brand.R,
                AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B)),
            BorderBrush = AppTheme.Accent.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false
        };
        // The border is re-added if it is no longer among the overlay's children.
        if (!OverlayCanvas.Children.Contains(_marquee))
            OverlayCanvas.Children.Add(_marquee);
        // The band starts at zero size at the press point until the first move.
        _marquee.Width = 0;
        _marquee.Height = 0;
        Canvas.SetLeft(_marquee, start.X);
        Canvas.SetTop(_marquee, start.Y);
        _marquee.Visibility = Visibility.Visible;
    }

    private void UpdateMarquee(Windows.Foundation.Point point)
    {
        if (_marquee == null) return;
        // The rectangle is normalized from the press and current points, so dragging left or
        // upward still gives a positive width and height.
        var x = Math.Min(_marqueeStart.X, point.X);
        var y = Math.Min(_marqueeStart.Y, point.Y);
        var rect = new Windows.Foundation.Rect(x, y,
            Math.Abs(point.X - _marqueeStart.X), Math.Abs(point.Y - _marqueeStart.Y));
        _marquee.Width = rect.Width;
        _marquee.Height = rect.Height;
        Canvas.SetLeft(_marquee, rect.X);
        Canvas.SetTop(_marquee, rect.Y);

        var ids = ClipIdsIntersecting(rect).ToHashSet(StringComparer.Ordinal);
        // Alt is checked on every move, so pressing or releasing it mid-band changes whether link
        // groups are included.
        if (!AltIgnoresLinks()) ids = ExpandLinked(ids);
        // The base selection (Shift-append) stays; the band's hits join it.
        var selection = new HashSet<string>(_marqueeBaseSelection, StringComparer.Ordinal);
        selection.UnionWith(ids);
        // The existing primary is kept while it stays selected; otherwise the smallest hit id by
        // ordinal order becomes primary, or null when there are no hits.
        var primary = selection.Contains(_selectedClipId ?? string.Empty)
            ? _selectedClipId
            : ids.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        ApplySelection(selection, primary, true, true);
    }

    private IEnumerable<string> ClipIdsIntersecting(Windows.Foundation.Rect selection)
    {
        // A band with zero width or height, such as a click without movement, hits nothing.
        if (_session == null || selection.Width <= 0 || selection.Height <= 0)
            return Array.Empty<string>();

        var hits = new List<string>();
        var tracks = _session.ActiveTimeline.Tracks;
        for (var trackIndex = 0; trackIndex < tracks.Count; trackIndex++)
        {
            if (tracks[trackIndex].Locked) continue;
            foreach (var clip in tracks[trackIndex].Clips)
            {
                var (clipX, clipY, clipWidth, clipHeight) = _geo.ClipRect(clip, trackIndex);
                // Shift the band's horizontal edges by the lane's left edge to match clip rects.
                var bandLeft = selection.X + _viewLeft;
                var bandRight = selection.Right + _viewLeft;
                if (clipX < bandRight && clipX + clipWidth > bandLeft &&
                    clipY < selection.Bottom && clipY + clipHeight > selection.Top)
                {
                    hits.Add(clip.Id);
                }
            }
        }

        return hits;
    }

    private void EndMarquee()
    {
        // The selection made by the band is kept; only the base copy is cleared and the border
        // hidden for reuse.
        _marqueeSelecting = false;
        _marqueeBaseSelection.Clear();
        if (_marquee != null) _marquee.Visibility = Visibility.Collapsed;
    }
}
