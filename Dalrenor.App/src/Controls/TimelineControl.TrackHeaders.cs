/*
 * Builds one header row per timeline track, with a drag grip, a label over a colour swatch, a mute
 * or hide toggle and a lock toggle, and handles the header-canvas gestures that reorder tracks or
 * resize their height. A pointer press records a reorder or resize state, disables header
 * scrolling and captures the pointer on HeaderCanvas. Moves give draft feedback, and release or
 * capture loss commits through EditCommands and then calls NotifyEdited or Rebuild. Header
 * toggles, adding and removing tracks, scrolling a track into view and right-tap menus also work
 * on the session's active timeline through EditCommands.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    /// <summary>
    /// Lays out three columns: an 18-wide grip, a star-width label stack and auto-width toggle
    /// buttons. Audio tracks get a mute toggle, every other type gets a hide toggle, and every
    /// track gets a lock toggle.
    /// </summary>
    private Grid BuildTrackHeader(Timeline timeline, int trackIndex, Track track,
        Windows.UI.Color color)
    {
        var row = new Grid
        {
            Margin = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The Tag carries the track id, which TrackReorderGrip_PointerPressed reads back by
        // pattern match. The transparent brush keeps the whole 18x18 square hit-testable, not just
        // the glyph's strokes.
        var grip = new Border
        {
            Width = 18,
            Height = 18,
            Background = new SolidColorBrush(Colors.Transparent),
            Tag = track.Id,
            Child = FluentPath.At(Icons.ReOrderDotsVertical, 14, AppTheme.Text.TertiaryBrush),
        };
        ToolTipService.SetToolTip(grip, "Drag to reorder this track");
        // The accessible name includes the same label the row displays, so a screen reader can
        // tell the grips apart.
        AutomationProperties.SetName(grip,
            $"Drag {TrackDisplayLabel(timeline, trackIndex)} to reorder");
        grip.PointerPressed += TrackReorderGrip_PointerPressed;
        row.Children.Add(grip);

        var stack = new StackPanel { Margin = new Thickness(3, 0, 2, 0), Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = TrackDisplayLabel(timeline, trackIndex),
            FontSize = 11,
            Foreground = AppTheme.Text.SecondaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // A 22x3 swatch in the colour passed in by the caller, drawn under the label.
        stack.Children.Add(new Border
        {
            Width = 22,
            Height = 3,
            CornerRadius = new CornerRadius(1),
            Background = new SolidColorBrush(color),
        });
        Grid.SetColumn(stack, 1);
        row.Children.Add(stack);

        // Mute / Hide / Lock — two glyphs per button so the state reads at a
        // glance.
        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Audio and non-audio lanes get different toggles: mute only matters for sound, and hide
        // covers preview and export.
        if (track.Type == ClipType.audio)
        {
            // The active state takes the accent brush and the inactive state the tertiary text
            // brush. The glyph itself also changes with the flag.
            var muteTint = track.Muted ? AppTheme.Accent.PrimaryBrush : AppTheme.Text.TertiaryBrush;
            trailing.Children.Add(CreateTrackHeaderButton(
                track.Id, TrackHeaderAction.ToggleMuted,
                track.Muted ? TrackGlyph.MutedSpeaker(muteTint) : TrackGlyph.Speaker(muteTint),
                track.Muted,
                track.Muted ? "Unmute track" : "Mute track",
                track.Muted ? "Unmute track" : "Mute track"));
        }
        else
        {
            var hideTint = track.Hidden ? AppTheme.Accent.PrimaryBrush : AppTheme.Text.TertiaryBrush;
            trailing.Children.Add(CreateTrackHeaderButton(
                track.Id, TrackHeaderAction.ToggleHidden,
                track.Hidden ? TrackGlyph.HiddenEye(hideTint) : TrackGlyph.Eye(hideTint),
                track.Hidden,
                track.Hidden ? "Show track in preview and export" : "Hide track from preview and export",
                track.Hidden ? "Show track" : "Hide track"));
        }
        // The lock tooltips and names embed the track label, unlike the mute and hide ones.
        var trackName = TrackDisplayLabel(timeline, trackIndex);
        var lockTint = track.Locked ? AppTheme.Accent.PrimaryBrush : AppTheme.Text.TertiaryBrush;
        trailing.Children.Add(CreateTrackHeaderButton(
            track.Id, TrackHeaderAction.ToggleLocked,
            track.Locked ? TrackGlyph.LockClosed(lockTint) : TrackGlyph.LockOpen(lockTint),
            track.Locked,
            track.Locked ? $"Unlock {trackName} to allow edits" : $"Lock {trackName} to prevent edits",
            track.Locked ? $"Unlock {trackName}" : $"Lock {trackName}"));
        Grid.SetColumn(trailing, 2);
        row.Children.Add(trailing);

        return row;
    }

    /// Trailing track header toggle. `active` takes the filled accent tint so
    /// on/off state is legible without reading tooltips; inactive sits dim.
    Button CreateTrackHeaderButton(
        string trackId, TrackHeaderAction action, FrameworkElement glyph,
        bool active, string tooltip, string automationName, bool enabled = true)
    {
        // Tag pairs the track id with the action, so one Click handler serves every toggle on
        // every row. Inactive buttons sit at 0.58 opacity.
        var b = new Button
        {
            MinWidth = 20,
            MinHeight = 20,
            Padding = new Thickness(0),
            Content = glyph,
            Opacity = active ? 1.0 : 0.58,
            IsEnabled = enabled,
            Tag = new TrackHeaderActionTag(trackId, action),
        };
        ToolTipService.SetToolTip(b, tooltip);
        AutomationProperties.SetName(b, automationName);
        b.Click += TrackHeaderAction_Click;
        return b;
    }

    /// <summary>
    /// Passes the whole list of track types with the index rather than the single track, so the
    /// label can depend on the other tracks' types as well as this track's position.
    /// </summary>
    private static string TrackDisplayLabel(Timeline timeline, int trackIndex)
    {
        var types = new ClipType[timeline.Tracks.Count];
        for (int i = 0; i < types.Length; i++) types[i] = timeline.Tracks[i].Type;
        return TrackLabels.LabelFor(types, trackIndex);
    }

    private void TrackHeaderAction_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks with no session and clicks from elements whose Tag is not a
        // TrackHeaderActionTag.
        if (_session is null || sender is not FrameworkElement { Tag: TrackHeaderActionTag tag })
            return;

        // The track is looked up again at click time, so the toggle flips the current flag rather
        // than the one captured when the header was built. A track removed since then is ignored.
        var track = _session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == tag.TrackId);
        if (track is null)
            return;

        // Each action flips exactly one flag and leaves the others unchanged. An unknown action
        // yields a failed result, so nothing is notified.
        var result = tag.Action switch
        {
            TrackHeaderAction.ToggleMuted => EditCommands.SetTrackFlags(
                _session, tag.TrackId, muted: !track.Muted),
            TrackHeaderAction.ToggleHidden => EditCommands.SetTrackFlags(
                _session, tag.TrackId, hidden: !track.Hidden),
            TrackHeaderAction.ToggleLocked => EditCommands.SetTrackFlags(
                _session, tag.TrackId, locked: !track.Locked),
            _ => EditResult.Fail("unknown track header action"),
        };
        if (result.Ok)
            NotifyEdited();
    }

    /// Toggles a track's locked flag — the keyboard face of the header
    /// lock button.
    public bool TryToggleTrackLocked(string trackId)
    {
        // Blank ids, a missing session and an unknown track all return false without touching the
        // model.
        if (_session is null || string.IsNullOrWhiteSpace(trackId)) return false;
        var track = _session.ActiveTimeline.Tracks
            .FirstOrDefault(candidate => candidate.Id == trackId);
        if (track is null) return false;
        // This goes through the same SetTrackFlags path as the header button, so keyboard and
        // pointer toggles are recorded the same way.
        var toggled = EditCommands.SetTrackFlags(_session, trackId, locked: !track.Locked);
        if (!toggled.Ok) return false;
        NotifyEdited();
        return true;
    }

    /// Starts a header drag. Capturing the pointer on the header canvas routes
    /// the whole gesture there even when the pointer leaves the grip's row.
    private void TrackReorderGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null ||
            sender is not FrameworkElement { Tag: string trackId })
        { return; }
        // A grip whose track no longer exists in the active timeline starts no gesture.
        var sourceIndex = _session.ActiveTimeline.Tracks.FindIndex(track => track.Id == trackId);
        if (sourceIndex < 0) return;
        // The state holds the dragged track's id and starting index. HeaderCanvas_PointerMoved
        // replaces it with copies that carry the current target.
        _trackReorder = new TrackReorderState(trackId, sourceIndex);
        // Hold header scrolling for the gesture; release restores it.
        HoldHeaderScroll();
        // The indicator first appears at the source index, where TrackReorderIndicatorY places it
        // on the track's own top edge.
        ShowTrackReorderIndicator(sourceIndex);
        // Capture must be taken after the state is set, because the move and release handlers on
        // HeaderCanvas act only when a state is present.
        HeaderCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void TrackResizeHandle_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null ||
            sender is not FrameworkElement { Tag: string trackId })
        { return; }
        var track = _session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == trackId);
        if (track is null) return;
        // The height at press time is kept so CommitTrackResizeIfActive can restore it before
        // recording a single change.
        _trackResize = new TrackResizeState(trackId, track.DisplayHeight);
        HoldHeaderScroll();
        HeaderCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void HoldHeaderScroll()
    {
        // Disabled on press and re-enabled by RestoreHeaderScroll on release or capture loss.
        // Otherwise the header could scroll under a drag.
        HeaderScroll.VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled;
    }

    private void RestoreHeaderScroll()
    {
        HeaderScroll.VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled;
    }

    private void HeaderCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null) return;
        var point = e.GetCurrentPoint(HeaderCanvas).Position;
        // Resize is checked first. Only one of the two gesture states is set at a time, because
        // each starts from its own handle.
        if (_trackResize is { } resize)
        {
            var resizedIndex = _session.ActiveTimeline.Tracks.FindIndex(track => track.Id == resize.TrackId);
            if (resizedIndex >= 0)
            {
                // Model value, no notification : a pointer move must not build
                // undo snapshots, so draft feedback is a view-only relayout.
                var height = TimelineGeometry.ClampTrackHeight(
                    point.Y - HeaderTrackY(resizedIndex));
                var resizedTrack = _session.ActiveTimeline.Tracks[resizedIndex];
                // Moves that change the height by less than 0.001 skip the relayout.
                if (Math.Abs(resizedTrack.DisplayHeight - height) >= 0.001)
                {
                    resizedTrack.DisplayHeight = height;
                    Rebuild();
                }
            }
            e.Handled = true;
            return;
        }
        if (_trackReorder is { } reorder)
        {
            var trackCount = _session.ActiveTimeline.Tracks.Count;
            // Clamps to the valid track range. With zero tracks, Math.Max keeps the range at [0,
            // 0] instead of an inverted one.
            var targetIndex = Math.Clamp(_geo.TrackAtY(point.Y), 0, Math.Max(0, trackCount - 1));
            // Further narrows the target so a video track cannot drop below an audio track, or the
            // reverse.
            targetIndex = ResolveTrackReorderTarget(reorder.TrackId, targetIndex);
            // The indicator is redrawn when the target changes, and also when it exists but is no
            // longer a child of HeaderCanvas.
            if (targetIndex != reorder.TargetIndex ||
                (_trackReorderIndicator is not null &&
                 !HeaderCanvas.Children.Contains(_trackReorderIndicator)))
            {
                _trackReorder = reorder with { TargetIndex = targetIndex };
                ShowTrackReorderIndicator(targetIndex);
            }
            e.Handled = true;
        }
    }

    private void HeaderCanvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null) return;
        var committedModelChange = false;
        EditResult editResult = EditResult.Success();
        // A pending resize commits. Otherwise a pending reorder commits. With neither, the release
        // is left alone.
        if (_trackResize is not null)
        {
            (committedModelChange, editResult) = CommitTrackResizeIfActive();
        }
        else if (_trackReorder is { } reorder)
        {
            // State and indicator are cleared before the edit, so TrackReorderIndicatorY and later
            // events no longer see a drag in progress.
            _trackReorder = null;
            HideTrackReorderIndicator();
            // Snapshots the id order so a successful edit that moves nothing, such as dropping a
            // track at its own index, counts as no change and gets a Rebuild instead of
            // NotifyEdited.
            var ordered = _session.ActiveTimeline.Tracks.Select(track => track.Id).ToArray();
            editResult = EditCommands.ReorderTrack(_session, reorder.TrackId, reorder.TargetIndex);
            committedModelChange = editResult.Ok &&
                                   !ordered.SequenceEqual(
                                       _session.ActiveTimeline.Tracks.Select(track => track.Id));
        }
        else
        {
            // A release with no gesture returns without releasing capture or marking the event
            // handled.
            return;
        }
        HeaderCanvas.ReleasePointerCapture(e.Pointer);
        RestoreHeaderScroll();
        if (committedModelChange && editResult.Ok)
            NotifyEdited();
        else
            Rebuild();
        e.Handled = true;
    }

    /// <summary>
    /// A resize that loses capture still commits its last draft height. A reorder is abandoned
    /// without any edit.
    /// </summary>
    private void HeaderCanvas_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_trackResize is not null)
        {
            var (changed, result) = CommitTrackResizeIfActive();
            RestoreHeaderScroll();
            if (changed && result.Ok)
                NotifyEdited();
            else
                Rebuild();
            return;
        }
        _trackReorder = null;
        HideTrackReorderIndicator();
        RestoreHeaderScroll();
        Rebuild();
    }

    /// <summary>
    /// Returns whether the height actually changed, together with the edit result. The result is a
    /// success when nothing was committed.
    /// </summary>
    private (bool, EditResult) CommitTrackResizeIfActive()
    {
        if (_session is null || _trackResize is not { } resize)
            return (false, EditResult.Success());

        // Commit exactly once through the edit spine: the original height goes
        // back on the model first, so SetTrackHeight records a single resize
        // from it.
        var track = _session.ActiveTimeline.Tracks.FirstOrDefault(candidate => candidate.Id == resize.TrackId);
        // If the track vanished mid-drag, the committed height falls back to the original, which
        // the check below treats as no change.
        var committedHeight = track?.DisplayHeight ?? resize.OriginalHeight;
        if (track is not null) track.DisplayHeight = resize.OriginalHeight;
        // Clearing the state here means a capture-lost event that may follow ReleasePointerCapture
        // finds no resize to commit a second time.
        _trackResize = null;
        // Differences under 0.001 count as no resize, matching the threshold used during the drag.
        if (Math.Abs(committedHeight - resize.OriginalHeight) < 0.001)
            return (false, EditResult.Success());

        return (true, EditCommands.SetTrackHeight(
            _session, resize.TrackId, committedHeight));
    }

    private void ShowTrackReorderIndicator(int targetIndex)
    {
        // Created once and reused. It is not hit-test visible, so it never intercepts the captured
        // pointer events.
        _trackReorderIndicator ??= new Border
        {
            Height = 2,
            Background = AppTheme.Accent.PrimaryBrush,
            IsHitTestVisible = false,
        };
        if (!HeaderCanvas.Children.Contains(_trackReorderIndicator))
            HeaderCanvas.Children.Add(_trackReorderIndicator);
        // Full header width.
        _trackReorderIndicator.Width = HeaderCol.Width.Value;
        Canvas.SetLeft(_trackReorderIndicator, 0);
        Canvas.SetTop(_trackReorderIndicator, TrackReorderIndicatorY(targetIndex));
        _trackReorderIndicator.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Example with tracks [V1, V2, A1, A2]: moving V1 leaves [V2, A1, A2], whose first audio index
    /// is 1, so a request of 3 becomes 1. Moving A2 leaves [V1, V2, A1], whose first audio index is
    /// 2, so a request of 0 becomes 2.
    /// </summary>
    private int ResolveTrackReorderTarget(string trackId, int requestedIndex)
    {
        if (_session is null) return requestedIndex;
        var tracks = _session.ActiveTimeline.Tracks;
        var sourceIndex = tracks.FindIndex(track => track.Id == trackId);
        if (sourceIndex < 0) return requestedIndex;
        var moving = tracks[sourceIndex];
        var remaining = tracks.Where((_, index) => index != sourceIndex).ToList();
        var firstAudioIndex = remaining.FindIndex(track => track.Type == ClipType.audio);
        // With no audio track left, the boundary is the end of the list, so video tracks may go
        // anywhere.
        if (firstAudioIndex < 0) firstAudioIndex = remaining.Count;
        // Video tracks stay above the first audio track, audio tracks below it.
        if (moving.Type != ClipType.audio)
            return Math.Clamp(requestedIndex, 0, firstAudioIndex);
        return Math.Clamp(requestedIndex, firstAudioIndex, remaining.Count);
    }

    /// <summary>
    /// Gives the indicator's y in header coordinates for a drop at destinationIndex, relative to
    /// where the dragged track currently sits.
    /// </summary>
    private double TrackReorderIndicatorY(int destinationIndex)
    {
        if (_session is null || _trackReorder is not { } reorder)
            return HeaderTrackY(destinationIndex);
        var sourceIndex = _session.ActiveTimeline.Tracks.FindIndex(track => track.Id == reorder.TrackId);
        if (sourceIndex < 0 || sourceIndex == destinationIndex)
            return HeaderTrackY(destinationIndex);

        // Moving up marks the destination's top edge; moving down marks its
        // bottom edge, which past the last track is the end of the content.
        var boundaryIndex = destinationIndex < sourceIndex
            ? destinationIndex
            : destinationIndex + 1;
        // Example: with four tracks, dragging index 1 to index 3 gives boundary 4, so the line
        // sits at the content height less the ruler height, floored at 0.
        if (boundaryIndex >= _geo.TrackCount)
            return Math.Max(0, _geo.ContentHeight - _geo.RulerHeight);
        return HeaderTrackY(boundaryIndex);
    }

    private void HideTrackReorderIndicator()
    {
        if (_trackReorderIndicator is null) return;
        // Removing the indicator from the canvas matters because the move handler re-adds it when
        // it is missing.
        HeaderCanvas.Children.Remove(_trackReorderIndicator);
        _trackReorderIndicator.Visibility = Visibility.Collapsed;
    }

    /// Adds an empty lane of the given type and scrolls it into view.
    /// Returns false when the edit is refused.
    public bool TryAddTrack(ClipType type, int? insertIndex = null)
    {
        if (_session is null) return false;
        // trackId comes back through the out parameter and can be null even when the edit
        // succeeds. In that case nothing is scrolled.
        var result = EditCommands.AddTrack(_session, type, insertIndex, out var trackId);
        if (!result.Ok) return false;
        NotifyEdited();
        if (trackId is not null)
        {
            // Reveal waits one dispatcher slot so the scroll panes have
            // measured the new track.
            var id = trackId;
            // If the queue refuses the work item, the scroll runs at once and may use stale
            // measurements.
            if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                    () => ScrollTrackIntoView(id)))
                ScrollTrackIntoView(id);
        }
        return true;
    }

    /// Removes one lane. Selected clips that no longer exist drop out of the
    /// selection.
    public bool TryRemoveTrack(string trackId)
    {
        if (_session is null || string.IsNullOrWhiteSpace(trackId)) return false;
        if (!EditCommands.RemoveTrack(_session, trackId).Ok) return false;
        // Collects, with ordinal comparison, the ids of every clip that still sits on any track
        // after the removal.
        var liveIds = _session.ActiveTimeline.Tracks
            .SelectMany(track => track.Clips).Select(clip => clip.Id)
            .ToHashSet(StringComparer.Ordinal);
        // The selection is rebuilt only when some selected clip went away with the removed track.
        if (_selectedClipIds.Any(id => !liveIds.Contains(id)))
        {
            var survivors = _selectedClipIds.Where(liveIds.Contains).ToArray();
            // The previous primary clip stays the anchor when it survived. Otherwise the first
            // survivor takes over, or null if none did.
            var anchor = _selectedClipId is not null && liveIds.Contains(_selectedClipId)
                ? _selectedClipId
                : survivors.FirstOrDefault();
            ApplySelection(survivors, anchor, true, false);
        }
        NotifyEdited();
        return true;
    }

    private void ScrollTrackIntoView(string trackId)
    {
        if (_session is null) return;
        var index = _session.ActiveTimeline.Tracks.FindIndex(t => t.Id == trackId);
        if (index < 0) return;
        var trackTop = HeaderTrackY(index);
        var trackBottom = trackTop + _geo.TrackHeightAt(index);
        var viewTop = BodyScroll.VerticalOffset;
        // The viewport height falls back from the body viewport to the body's actual height, then
        // to the header's, and is floored at 1 so unmeasured panes still give a usable value.
        var viewHeight = BodyScroll.ViewportHeight > 1
            ? BodyScroll.ViewportHeight
            : BodyScroll.ActualHeight;
        if (viewHeight <= 1)
            viewHeight = HeaderScroll.ViewportHeight > 1
                ? HeaderScroll.ViewportHeight
                : HeaderScroll.ActualHeight;
        viewHeight = Math.Max(1, viewHeight);

        // A track above the view is aligned to the view's top edge in both panes.
        if (trackTop < viewTop)
        {
            BodyScroll.ChangeView(null, trackTop, null, disableAnimation: true);
            ApplyHeaderVerticalOffset(trackTop);
            return;
        }

        // A track below the view is scrolled so its bottom meets the view's bottom. Example:
        // bottom 500 and view height 300 give offset 200.
        if (trackBottom > viewTop + viewHeight)
        {
            var offset = Math.Max(0, trackBottom - viewHeight);
            // Grow the header canvas first so the header can take the same
            // offset; if it still cannot, sync it once layout has caught up.
            var headerNeedsLegalOffset = SyncHeaderCanvasHeight(CurrentBodyContentHeight());
            BodyScroll.ChangeView(null, offset, null, disableAnimation: true);
            // The header cannot scroll past its ScrollableHeight, with a 0.5 tolerance, so the
            // sync waits for layout rather than clamping to a mismatched offset.
            if (headerNeedsLegalOffset && offset > HeaderScroll.ScrollableHeight + 0.5)
            {
                ScheduleHeaderVerticalSync();
            }
            else
            {
                ApplyHeaderVerticalOffset(offset);
            }
        }
    }

    private void AddVideoTrack_Click(object sender, RoutedEventArgs e)
    {
        TryAddTrack(ClipType.video);
    }

    private void AddAudioTrack_Click(object sender, RoutedEventArgs e)
    {
        TryAddTrack(ClipType.audio);
    }

    /// <summary>
    /// A right tap on a row passes that row's track id to the menu, positioned relative to
    /// HeaderCanvas.
    /// </summary>
    private void TrackHeader_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_session is null ||
            sender is not FrameworkElement { Tag: string trackId })
        { return; }

        // Marking it handled keeps HeaderCanvas_RightTapped from showing a
        // second menu.
        e.Handled = true;
        ShowTrackHeaderContextMenu(HeaderCanvas, e.GetPosition(HeaderCanvas), trackId);
    }

    private void HeaderCanvas_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_session is null || e.Handled)
            return;
        e.Handled = true;
        var anchor = sender as FrameworkElement ?? HeaderScroll;
        // A right tap on empty header space opens the menu with no track. If the sender is not a
        // FrameworkElement, HeaderScroll serves as the anchor.
        ShowTrackHeaderContextMenu(anchor, e.GetPosition(anchor), trackId: null);
    }
}
