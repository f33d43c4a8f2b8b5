/*
 * Edits and redraws a timeline of tracks and clips, and keeps a set of selected clip ids plus one
 * focused id for it. Each command checks for a session and a selection, calls one `EditCommands`
 * operation, and on success calls `NotifyEdited`, which rebuilds and then raises `TimelineEdited`.
 * `ApplySelection` is the single path that rewrites the selection, and `Rebuild` also calls it to
 * drop clips that are gone or locked. `Rebuild` guards against re-entry with `_rebuilding` and
 * queues at most one deferred pass on the dispatcher. The remaining helpers size the viewport-wide
 * lane and ruler canvases and keep the header scroller's vertical offset following the body
 * scroller.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Services;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl
{
    /// <summary>
    /// Replaces the selection with <paramref name="ids"/> (clip ids on
    /// this session's timeline), applying Rebuild + SelectionChanged
    /// only when the selection actually changes. An existing
    /// focused id is preserved when it is still part of the set.
    /// </summary>
    private bool ApplySelection(
        IEnumerable<string> ids, string? focusedClipId, bool notify, bool rebuild = true)
    {
        // A null sequence throws, blank or whitespace ids are dropped, and ids compare ordinally,
        // so ids that differ only in case count as different clips.
        ArgumentNullException.ThrowIfNull(ids);
        var incoming = new HashSet<string>(
            ids.Where(id => !string.IsNullOrWhiteSpace(id)),
            StringComparer.Ordinal);
        // With no session the incoming ids are kept unfiltered; with a session, unknown ids and
        // ids of clips on locked tracks are silently removed.
        if (_session is not null)
        {
            var validIds = _session.ActiveTimeline.Tracks
                .Where(track => !track.Locked)
                .SelectMany(track => track.Clips)
                .Select(clip => clip.Id)
                .ToHashSet(StringComparer.Ordinal);
            incoming.IntersectWith(validIds);
        }
        // Focus priority is the requested id if it survived filtering, then the current focused id
        // if it is still selected, then the ordinally smallest id. For example, incoming {"b","a"}
        // with neither candidate present focuses "a"; an empty set gives null.
        string? newFocused =
            !string.IsNullOrWhiteSpace(focusedClipId) && incoming.Contains(focusedClipId) ? focusedClipId
            : !string.IsNullOrWhiteSpace(_selectedClipId) && incoming.Contains(_selectedClipId) ? _selectedClipId
            : incoming.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        // When both the set and the focus already match, nothing happens: there is no context
        // update, no rebuild and no event, and the caller gets false.
        if (_selectedClipIds.SetEquals(incoming)
            && string.Equals(_selectedClipId, newFocused, StringComparison.Ordinal))
            return false;
        // The existing set object is refilled rather than replaced.
        _selectedClipIds.Clear();
        _selectedClipIds.UnionWith(incoming);
        _selectedClipId = newFocused;
        // Selecting a clip clears any transition selection.
        if (incoming.Count > 0) _selectedTransition = null;
        // The edit context is updated before the redraw and the `SelectionChanged` event, so
        // handlers already see the new selection there.
        EditorEditContext.Current.SetSelectedClips(_selectedClipIds, _selectedClipId);
        // `Rebuild` passes `rebuild: false` because it is already inside a rebuild pass.
        if (rebuild)
            Rebuild();
        if (notify)
            SelectionChanged?.Invoke(this, _selectedClipId);
        return true;
    }

    /// <summary>
    /// Splits the selected clips at the playhead frame, passing the expansion flag through to the
    /// command. It returns false when there is no session, no selection, or the command fails.
    /// </summary>
    public bool TrySplitAtPlayhead()
    {
        if (_session is null || _selectedClipIds.Count == 0) return false;
        var result = EditCommands.SplitClipsAtFrame(
            _session,
            [.. _selectedClipIds],
            _playheadFrame,
            ShouldExpandCurrentSelection());
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }

    public bool TryTrimStartToPlayhead() => TryTrimSelectionToPlayhead(leftEdge: true);
    public bool TryTrimEndToPlayhead() => TryTrimSelectionToPlayhead(leftEdge: false);

    private bool TryTrimSelectionToPlayhead(bool leftEdge)
    {
        if (_session is null || _selectedClipIds.Count == 0) return false;
        // When expansion applies, the widened set is first made the visible selection (with
        // notification), so the trimmed clips match what is shown. This happens even if no trim
        // follows.
        var target = ShouldExpandCurrentSelection()
            ? ExpandLinked(_selectedClipIds)
            : _selectedClipIds;
        if (!target.SetEquals(_selectedClipIds))
            ApplySelection(target, _selectedClipId, true);
        var trims = new List<ClipEdgeTrim>();
        foreach (var track in _session.ActiveTimeline.Tracks)
        {
            if (track.Locked) continue;
            foreach (var clip in track.Clips)
            {
                if (!target.Contains(clip.Id)) continue;
                // The playhead must lie strictly inside the clip. For a clip spanning 100..200,
                // playhead 100 or 200 is skipped, while 150 moves the start edge (leftEdge) or the
                // end edge to 150.
                if (_playheadFrame <= clip.StartFrame || _playheadFrame >= clip.EndFrame) continue;
                trims.Add(new ClipEdgeTrim(clip.Id, leftEdge, _playheadFrame));
            }
        }
        // If no selected clip straddles the playhead, no command is issued, although the selection
        // may already have been expanded above.
        if (trims.Count == 0) return false;
        var result = EditCommands.TrimClipEdges(_session, trims);
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }

    public bool TrySelectForwardFromCurrentSelection(SelectForwardScope scope)
    {
        if (_session is null || _selectedClipIds.Count == 0) return false;
        // The anchor is the earliest selected clip; with no resolvable anchor the method returns
        // false.
        var fromClipId = ResolveForwardAnchorId();
        return fromClipId is not null && SelectForward(fromClipId, scope);
    }

    public bool SelectForward(string fromClipId, SelectForwardScope scope)
    {
        if (_session is null) return false;
        var timeline = _session.ActiveTimeline;
        var trackIndex = -1;
        Clip? from = null;
        for (var i = 0; i < timeline.Tracks.Count; i++)
        {
            // The first track in track order that holds the id supplies both the anchor clip and
            // its track index.
            from = timeline.Tracks[i].Clips.FirstOrDefault(c => c.Id == fromClipId);
            if (from is not null) { trackIndex = i; break; }
        }
        // Selection from an anchor on a locked track is refused.
        if (from is null || timeline.Tracks[trackIndex].Locked) return false;

        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < timeline.Tracks.Count; i++)
        {
            if (timeline.Tracks[i].Locked) continue;
            // Only clips whose start is at or after the anchor's start are kept, and the anchor
            // itself is included. A clip that began earlier but still overlaps is left out. Clips
            // on other tracks count only with `AllTracks`, and locked tracks never count.
            if (scope == SelectForwardScope.AllTracks || i == trackIndex)
            {
                foreach (var clip in timeline.Tracks[i].Clips)
                    if (clip.StartFrame >= from.StartFrame) ids.Add(clip.Id);
            }
        }
        // The collected ids pass through `ExpandLinked` before being set, with the anchor kept as
        // the focused clip.
        ids = ExpandLinked(ids);
        SetSelectedClips(ids, fromClipId);
        return true;
    }

    private string? ResolveForwardAnchorId()
    {
        if (_session is null || _selectedClipIds.Count == 0) return null;
        string? anchorId = null;
        var earliestStart = int.MaxValue;
        var earliestTrack = int.MaxValue;
        for (var i = 0; i < _session.ActiveTimeline.Tracks.Count; i++)
        {
            foreach (var clip in _session.ActiveTimeline.Tracks[i].Clips)
            {
                if (!_selectedClipIds.Contains(clip.Id)) continue;
                // Ties on start frame go to the lower track index. Within one track, the strict
                // comparison keeps the first clip found. For example, starts of 50 on track 2 and
                // 50 on track 0 pick the track-0 clip.
                if (clip.StartFrame < earliestStart
                    || (clip.StartFrame == earliestStart && i < earliestTrack))
                {
                    earliestStart = clip.StartFrame;
                    earliestTrack = i;
                    anchorId = clip.Id;
                }
            }
        }
        return anchorId;
    }

    public bool TryDeleteSelection()
    {
        // A selected transition is removed in preference to clips; when that succeeds, the clip
        // selection is not touched.
        if (TryRemoveSelectedTransition()) return true;
        if (_session is null || _selectedClipIds.Count == 0) return false;
        var expand = ShouldExpandCurrentSelection();
        var target = expand ? ExpandLinked(_selectedClipIds) : _selectedClipIds;
        var ids = target.ToArray();
        // Ripple behaviour comes from the shared edit context, and the expansion flag is passed so
        // the command knows whether linked clips were added.
        var result = EditCommands.RemoveClips(
            _session, ids, EditorEditContext.Current.RippleDelete, expand);
        if (!result.Ok) return false;
        // The selection is cleared before the rebuild so removed ids are not carried into the
        // redraw.
        SetSelectedClip(null);
        NotifyEdited();
        return true;
    }

    public bool TryLinkSelection()
    {
        // Linking requires at least two selected clips.
        if (_session is null || _selectedClipIds.Count < 2) return false;
        var result = EditCommands.LinkClips(_session, [.. _selectedClipIds]);
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }

    public bool TryUnlinkSelection()
    {
        if (_session is null || _selectedClipIds.Count == 0) return false;
        var result = EditCommands.UnlinkClips(_session, [.. _selectedClipIds]);
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }

    public bool TryRestoreLinkedAudioSelection()
    {
        if (_session is null || _selectedClipIds.Count == 0) return false;
        // Success here is judged by how many clips were created rather than by a result flag; the
        // second tuple item is ignored.
        var (created, _) = EditCommands.RestoreLinkedAudio(_session, [.. _selectedClipIds]);
        if (created.Count == 0) return false;
        NotifyEdited();
        return true;
    }

    public bool TryMarkClipSelection()
    {
        if (_session is null) return false;
        // With no selection, the single clip under the playhead is marked instead, if there is
        // one.
        var targetIds = _selectedClipIds.Count > 0
            ? _selectedClipIds.ToArray()
            : FindClipIdUnderPlayhead(_session.ActiveTimeline, _playheadFrame) is { } id
                ? [id]
                : Array.Empty<string>();
        if (targetIds.Length == 0) return false;

        var result = EditCommands.MarkClips(_session, targetIds);
        if (!result.Ok) return false;
        NotifyEdited();
        return true;
    }

    /// <summary>
    /// Tracks that are not audio are searched before audio tracks. Hidden tracks and zero-length
    /// clips are skipped, and within each pass the first matching track in order wins. Locked
    /// tracks are not excluded.
    /// </summary>
    private static string? FindClipIdUnderPlayhead(Timeline timeline, int playheadFrame)
    {
        foreach (var track in timeline.Tracks)
        {
            if (track.Type == ClipType.audio || track.Hidden) continue;
            var clip = track.Clips.FirstOrDefault(c => c.DurationFrames > 0
                && c.Contains(playheadFrame));
            if (clip is not null) return clip.Id;
        }
        foreach (var track in timeline.Tracks)
        {
            if (track.Type != ClipType.audio || track.Hidden) continue;
            var clip = track.Clips.FirstOrDefault(c => c.DurationFrames > 0
                && c.Contains(playheadFrame));
            if (clip is not null) return clip.Id;
        }
        return null;
    }

    public void Rebuild() => Rebuild(null);

    /// <summary>
    /// Full geometry + header rebuild. When <paramref name="restoreScrollX"/> is
    /// set, restores that horizontal offset after layout (avoids a second rebuild).
    /// </summary>
    private void Rebuild(double? restoreScrollX)
    {
        // A call made during a rebuild queues one follow-up full `Rebuild()`, and
        // `_rebuildDeferred` folds later calls into that one. The deferred pass does not carry
        // `restoreScrollX`.
        if (_rebuilding)
        {
            if (!_rebuildDeferred)
            {
                _rebuildDeferred = true;
                DispatcherQueue.TryEnqueue(() =>
                {
                    _rebuildDeferred = false;
                    Rebuild();
                });
            }
            return;
        }
        var timeline = _session?.ActiveTimeline;
        // With no active timeline, the canvases are cleared and the body falls back to a 400×120
        // placeholder surface.
        if (timeline is null)
        {
            _boundTimelineId = null;
            RulerCanvas.Children.Clear();
            LaneCanvas.Children.Clear();
            HeaderCanvas.Children.Clear();
            BodyContent.Width = 400;
            BodyContent.Height = 120;
            SyncViewportSurfaces(120);
            UpdateLabels();
            UpdateEmptyState();
            return;
        }

        // When the active timeline is not the one last bound, `Bind` is called and this pass draws
        // nothing itself.
        if (!string.Equals(_boundTimelineId, timeline.Id, StringComparison.Ordinal))
        {
            Bind(_session);
            return;
        }

        // Drop selection for clips that are no longer on an unlocked track.
        var liveClipIds = timeline.Tracks
            .Where(track => !track.Locked)
            .SelectMany(track => track.Clips)
            .Select(clip => clip.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Pruning uses `rebuild: false` to avoid recursing into `Rebuild`, but still notifies
        // listeners of the shrunk selection.
        if (!_selectedClipIds.IsSubsetOf(liveClipIds))
        {
            ApplySelection(
                _selectedClipIds.Where(liveClipIds.Contains),
                _selectedClipId,
                true,
                rebuild: false);
        }

        DropStaleTransitionSelection(timeline);
        // Geometry is computed in lane space with zero header width and ruler height, because
        // headers and the ruler draw on their own canvases.
        _geo = TimelineGeometry.FromTimeline(timeline, _pixelsPerFrame, headerWidth: 0, rulerHeight: 0);

        var liveViewWidth = LiveViewportWidth();
        var surfaceWidth = TimelineZoom.ContentWidth(
            timeline.TotalFrames, _pixelsPerFrame, liveViewWidth);
        var contentH = Math.Max(120, _geo.ContentHeight);
        // For example, a surface of 3000 px in an 800 px view allows offsets 0..2200, so a
        // requested restore of 2500 becomes 2200 and -10 becomes 0.
        var maxScrollX = Math.Max(0, surfaceWidth - liveViewWidth);
        var clampedRestore = restoreScrollX.HasValue
            ? Math.Clamp(restoreScrollX.Value, 0, maxScrollX)
            : (double?)null;

        // The flag is set only after the early returns and is cleared in `finally`, so an
        // exception mid-draw does not leave later rebuilds deferred forever.
        _rebuilding = true;
        // Stop any pending viewport timer tick while the rebuild runs.
        _viewportTimer?.Stop();
        var traceT0 = Stopwatch.GetTimestamp();
        TimelineTrace.Mark("rb0", LaneCanvas.Children.Count);
        var headerHeightChanged = false;
        try
        {
            BodyContent.Width = surfaceWidth;
            BodyContent.Height = contentH;
            HeaderCanvas.Width = HeaderCol.Width.Value;
            headerHeightChanged = SyncHeaderCanvasHeight(contentH);

            // The target offset is stored and the scroller laid out, so it has measured the new
            // content width before `ChangeView` below applies that offset.
            if (clampedRestore is { } pendingScroll)
            {
                _pendingScrollX = pendingScroll;
                BodyScroll.UpdateLayout();
            }
            // Surfaces are positioned at the restored offset rather than the scroller's current
            // `HorizontalOffset`, which has not moved yet at this point.
            if (SyncViewportSurfaces(contentH, clampedRestore))
                headerHeightChanged = true;
            DrawLanes(timeline);
            var t0 = Stopwatch.GetTimestamp();
            DrawHeaders(timeline);
            TimelineTrace.Mark("rbh", t0 - traceT0, Stopwatch.GetTimestamp() - t0);
            if (clampedRestore is { } restore)
            {
                BodyScroll.ChangeView(restore, 0, null, disableAnimation: true);
            }
            UpdatePlayheadVisual(clampedRestore);
            UpdateLabels();
            SyncModeUi();
            UpdateEmptyState();
        }
        finally
        {
            _rebuilding = false;
            TimelineTrace.Mark("rb1", LaneCanvas.Children.Count, HeaderCanvas.Children.Count);
            // GC pause time and collection counts for the rebuild trace.
            if (TimelineTrace.On)
            {
                TimelineTrace.Mark("gcp",
                    (long)GC.GetTotalPauseDuration().TotalMicroseconds, GC.CollectionCount(2));
                TimelineTrace.Mark("gcn",
                    GC.CollectionCount(0), GC.CollectionCount(1));
            }
        }

        // Re-apply the restored offset once the scroll/layout passes have settled.
        if (clampedRestore is { } rebuildScroll)
            ScheduleScrollCommitVerification(rebuildScroll, 0, true);
        // Header offset sync is queued rather than applied, since `ApplyHeaderVerticalOffset`
        // ignores calls while `_rebuilding` is set.
        if (headerHeightChanged)
            ScheduleHeaderVerticalSync();
        NotifyViewportWidthIfChanged();
    }

    private bool ActiveTimelineHasNoClips()
    {
        var session = _session;
        return session is null
            || !session.ActiveTimeline.Tracks.SelectMany(track => track.Clips).Any();
    }

    private void UpdateEmptyState()
    {
        if (EmptyState is null) return;
        EmptyState.Visibility = ActiveTimelineHasNoClips()
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void EmptyImport_Click(object sender, RoutedEventArgs e)
        => EmptyImportRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A width that is not finite or is 1 px or less counts as not yet measured.
    /// </summary>
    private bool HasMeasuredViewportWidth()
        => (double.IsFinite(BodyScroll.ViewportWidth) && BodyScroll.ViewportWidth > 1)
            || (double.IsFinite(BodyScroll.ActualWidth) && BodyScroll.ActualWidth > 1);

    /// <summary>
    /// Fallback order: the viewport width, then the actual width, then the last `_viewWidth`, then
    /// 400.
    /// </summary>
    private double LiveViewportWidth()
    {
        var viewport = BodyScroll.ViewportWidth;
        if (double.IsFinite(viewport) && viewport > 1) return viewport;
        var actual = BodyScroll.ActualWidth;
        if (double.IsFinite(actual) && actual > 1) return actual;
        return _viewWidth > 1 ? _viewWidth : 400;
    }

    private void NotifyViewportWidthIfChanged()
    {
        if (!HasMeasuredViewportWidth()) return;
        var width = LiveViewportWidth();
        // Changes of half a pixel or less are not reported.
        if (Math.Abs(width - _lastNotifiedViewportWidth) <= 0.5) return;
        _lastNotifiedViewportWidth = width;
        ViewportWidthChanged?.Invoke(this, width);
    }

    /// <summary>
    /// The lane and overlay canvases are only one viewport wide and are shifted by a left margin
    /// equal to `_viewLeft`, so they cover just the visible slice of the wider `BodyContent`. The
    /// ruler is at least viewport wide, and the return value reports whether the header height
    /// changed.
    /// </summary>
    private bool SyncViewportSurfaces(double contentH, double? overrideViewLeft = null)
    {
        _viewLeft = overrideViewLeft ?? BodyScroll.HorizontalOffset;
        RulerTransform.X = 0;
        _viewWidth = Math.Max(1, LiveViewportWidth());
        const double rulerHeight = 36;
        var rulerWidth = Math.Max(_viewWidth, RulerHost.ActualWidth);
        RulerCanvas.Width = rulerWidth;
        RulerCanvas.Height = rulerHeight;
        RulerOverlayCanvas.Width = _viewWidth;
        RulerOverlayCanvas.Height = rulerHeight;
        RulerPlayheadLine.Height = rulerHeight;
        RulerOverlayCanvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, _viewWidth, rulerHeight) };
        RulerHost.Clip = new RectangleGeometry { Rect = new Rect(0, 0, rulerWidth, rulerHeight) };
        LaneCanvas.Width = _viewWidth;
        LaneCanvas.Height = contentH;
        OverlayCanvas.Width = _viewWidth;
        OverlayCanvas.Height = contentH;
        LaneCanvas.Margin = new Thickness(_viewLeft, 0, 0, 0);
        OverlayCanvas.Margin = new Thickness(_viewLeft, 0, 0, 0);
        return SyncHeaderCanvasHeight(contentH);
    }

    private double CurrentBodyContentHeight()
        => Math.Max(120, double.IsNaN(BodyContent.Height) ? 120 : BodyContent.Height);

    private double HeaderScrollHeightAllowance()
        => TimelineGeometry.HeaderScrollHeightAllowance(
            HeaderScroll.ViewportHeight, BodyScroll.ViewportHeight, BodyScroll.ActualHeight);

    private bool SyncHeaderCanvasHeight(double contentH)
    {
        var target = contentH + HeaderScrollHeightAllowance();
        // A NaN height always gets set; otherwise a difference of up to half a pixel is treated as
        // already in sync.
        if (!double.IsNaN(HeaderCanvas.Height) && Math.Abs(HeaderCanvas.Height - target) <= 0.5)
            return false;
        HeaderCanvas.Height = target;
        return true;
    }

    private void SyncHeaderScrollToBody()
    {
        var heightChanged = SyncHeaderCanvasHeight(CurrentBodyContentHeight());
        var bodyY = BodyScroll.VerticalOffset;
        // If the header canvas just grew, its scroll range may not cover `bodyY` until layout
        // runs, so the offset is applied later on the dispatcher.
        if (heightChanged && bodyY > HeaderScroll.ScrollableHeight + 0.5)
        {
            ScheduleHeaderVerticalSync();
            return;
        }
        ApplyHeaderVerticalOffset(bodyY);
        if (heightChanged)
            ScheduleHeaderVerticalSync();
    }

    private void ApplyHeaderVerticalOffset(double targetY)
    {
        // `_syncingScroll` stops the header's own scroll notifications from re-entering during
        // `ChangeView`, and rebuilds suppress the sync entirely.
        if (_rebuilding || _syncingScroll
            || Math.Abs(HeaderScroll.VerticalOffset - targetY) <= 0.5)
            return;
        _expectedHeaderSyncY = targetY;
        _syncingScroll = true;
        HeaderScroll.ChangeView(0, targetY, null, disableAnimation: true);
        _syncingScroll = false;
    }

    private void ScheduleHeaderVerticalSync()
    {
        if (_headerSyncQueued) return;
        _headerSyncQueued = true;
        // If enqueueing fails, the flag is reset so a later call can try again instead of staying
        // blocked.
        if (!DispatcherQueue.TryEnqueue(() =>
            {
                _headerSyncQueued = false;
                SyncHeaderCanvasHeight(CurrentBodyContentHeight());
                ApplyHeaderVerticalOffset(BodyScroll.VerticalOffset);
            }))
        {
            _headerSyncQueued = false;
        }
    }

    private void OnScrollViewportHeightChanged()
    {
        var heightChanged = SyncHeaderCanvasHeight(CurrentBodyContentHeight());
        // During a rebuild only the height is synced; the offset waits for the queued sync.
        if (_rebuilding)
        {
            if (heightChanged)
                ScheduleHeaderVerticalSync();
            return;
        }
        if (_syncingScroll) return;
        var bodyY = BodyScroll.VerticalOffset;
        if (heightChanged && bodyY > HeaderScroll.ScrollableHeight + 0.5)
        {
            ScheduleHeaderVerticalSync();
            return;
        }
        ApplyHeaderVerticalOffset(bodyY);
        if (heightChanged)
            ScheduleHeaderVerticalSync();
    }

    private void OnScrollViewportWidthChanged()
    {
        if (_rebuilding || _session is null) return;
        var viewportWidth = BodyScroll.ViewportWidth;
        // The first measured width triggers one fit-to-window, but only when the timeline has
        // frames; an empty timeline falls through to the checks below.
        if (viewportWidth > 1 && _pendingInitialFit)
        {
            _pendingInitialFit = false;
            if (_session.ActiveTimeline.TotalFrames > 0)
            {
                FitToWindow();
                NotifyViewportWidthIfChanged();
                return;
            }
        }
        // A pending scroll restore first raises the zoom to the minimum for this width, then
        // rebuilds at the stored offset and reports the zoom.
        if (viewportWidth > 1 && _pendingRestoreScrollX is { } restoreX)
        {
            _pendingRestoreScrollX = null;
            var restoreMin = MinPixelsPerFrame;
            if (_pixelsPerFrame < restoreMin && !TimelineZoom.AreEquivalent(_pixelsPerFrame, restoreMin))
                _pixelsPerFrame = restoreMin;
            Rebuild(restoreX);
            ZoomChanged?.Invoke(this, _pixelsPerFrame);
            return;
        }
        var minPixelsPerFrame = MinPixelsPerFrame;
        // `AreEquivalent` keeps near-equal floating-point zoom values from triggering a needless
        // `ApplyZoom`.
        if (viewportWidth > 1 && _pixelsPerFrame < minPixelsPerFrame
            && !TimelineZoom.AreEquivalent(_pixelsPerFrame, minPixelsPerFrame))
        {
            ApplyZoom(minPixelsPerFrame, null, null, false);
            NotifyViewportWidthIfChanged();
            return;
        }
        NotifyViewportWidthIfChanged();
        // Lane canvases are sized to the viewport, so a width change of more than half a pixel
        // needs a redraw.
        if (viewportWidth > 1 && Math.Abs(viewportWidth - _viewWidth) > 0.5)
            RequestViewportRedraw();
    }

    /// <summary>
    /// For example, with `_viewLeft` at 500, lane x 20 maps to content x 520, and `LocalX` maps it
    /// back.
    /// </summary>
    private double ContentX(double laneX) => laneX + _viewLeft;

    private double LocalX(double contentX) => contentX - _viewLeft;

    /// <summary>
    /// The rebuild runs before the event, so `TimelineEdited` handlers see the control already
    /// redrawn for the edit.
    /// </summary>
    private void NotifyEdited()
    {
        Rebuild();
        TimelineEdited?.Invoke(this, EventArgs.Empty);
    }
}
