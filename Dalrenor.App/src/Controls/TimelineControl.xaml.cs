/*
 * Gives drag feedback and handles drops for the timeline. Inside the timeline, a move or trim
 * reads its clips from `_dragSnapshots` together with the pending `_dragFrameDelta`,
 * `_dragTrackOffset` and `_dragNewTrackInsertIndex`. Move ghosts are rebuilt on `OverlayCanvas` on
 * every call. A trim preview instead writes new values straight onto the live clips, and
 * `RestoreTrimPreview` puts the snapshot values back. For library drops, `DragOver` asks
 * `DropTarget` for a track or a new-track index and then draws a ghost or an insertion indicator;
 * `Drop` computes the same target and calls one of the two insert methods. Both insert methods run
 * an `EditCommands` edit, select the new clip's link group and raise `TimelineEdited`.
 * `ResetDragState` clears the shared drag fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls
{
    public sealed partial class TimelineControl : UserControl
    {
        #region Drag ghosts

        /// <summary>
        /// Draws translucent copies of every grabbed clip at their pending frame
        /// positions. Each ghost is clipped to the visible horizontal scroll range, so
        /// a clip intersecting the viewport shows even when both of its ends are off
        /// screen. When the drag targets a new track, a line marks the insertion point
        /// and clips that land on the new track are drawn as a thin band there.
        /// </summary>
        private void DrawMoveGhosts()
        {
            // Every call rebuilds all ghosts from scratch, so the previous frame's ghosts and the
            // indicator are removed first and do not pile up.
            ClearDragGhosts();
            // The reference clip is the snapshot matching `_dragClipId`, or the first snapshot if
            // no id matches; it is null only when there are no snapshots, and then the new-track
            // preview is skipped.
            var grabbed = _dragSnapshots.FirstOrDefault(s => s.ClipId == _dragClipId)
                          ?? _dragSnapshots.FirstOrDefault();
            // Stays null unless a new-track insertion is pending; when set, it maps clip ids
            // (ordinal) to where the planner would put each clip.
            Dictionary<string, EditCommands.NewTrackDragAssignment>? newTrackPreview = null;
            double viewLeft = BodyScroll.HorizontalOffset;
            // A viewport width of 1 or less means layout has not measured the scroll viewer yet,
            // so the cached `_viewWidth` is used instead.
            double viewWidth = BodyScroll.ViewportWidth > 1 ? BodyScroll.ViewportWidth : _viewWidth;
            if (_dragNewTrackInsertIndex is int insertIndexForPreview && _session != null && grabbed != null)
            {
                // Each snapshot is passed with its original track and type and its pending start,
                // so the planner sees the whole selection. For example, start 100 with delta -20
                // gives 80.
                var items = _dragSnapshots
                    .Select(s => new EditCommands.NewTrackDragItem(
                        s.ClipId,
                        s.TrackIndex,
                        s.MediaType,
                        s.StartFrame + _dragFrameDelta))
                    .ToArray();
                // `ToDictionary` throws on a duplicate key, so this relies on the planner
                // returning at most one assignment per clip id.
                newTrackPreview = EditCommands.PlanMoveToNewTrack(
                        _session.ActiveTimeline,
                        items,
                        grabbed.TrackIndex,
                        _dragNewTrackType,
                        insertIndexForPreview)
                    .ToDictionary(a => a.ClipId, StringComparer.Ordinal);

                // An index of 0 or less puts the line at the top of the first track, but never
                // above the current vertical scroll, so it stays in view. Any other index puts the
                // 2 px line at the bottom edge of the content, clamped at 0.
                double top = insertIndexForPreview <= 0
                    ? Math.Max(_geo.TrackYAt(0), BodyScroll.VerticalOffset)
                    : Math.Max(0, _geo.ContentHeight - 2);
                // The indicator is created once and reused; `ClearDragGhosts` takes it off the
                // canvas on every redraw, which is why it is re-added below.
                if (_newTrackIndicator == null)
                {
                    _newTrackIndicator = new Border
                    {
                        Height = 2,
                        Background = AppTheme.Accent.BrandBrush,
                        IsHitTestVisible = false,
                    };
                }
                if (!OverlayCanvas.Children.Contains(_newTrackIndicator))
                    OverlayCanvas.Children.Add(_newTrackIndicator);
                // The line spans exactly the visible width, starting at the scroll offset
                // converted by `LocalX` into overlay coordinates.
                _newTrackIndicator.Width = Math.Max(2, viewWidth);
                Canvas.SetLeft(_newTrackIndicator, LocalX(viewLeft));
                Canvas.SetTop(_newTrackIndicator, top);
                _newTrackIndicator.Visibility = Visibility.Visible;
            }

            foreach (var s in _dragSnapshots)
            {
                // Needs an initial value because `TryGetValue` is skipped by the short-circuit
                // when there is no preview.
                EditCommands.NewTrackDragAssignment assignment = default;
                bool hasNewTrackPreview = newTrackPreview != null
                                          && newTrackPreview.TryGetValue(s.ClipId, out assignment);

                // Content-pixel position of the pending start. For example, frame 80 at 2 px per
                // frame gives 160. The width is floored at 2 px so one-frame clips stay visible.
                double clipLeft = (s.StartFrame + _dragFrameDelta) * _pixelsPerFrame;
                double width = Math.Max(2, s.DurationFrames * _pixelsPerFrame);
                // Only the part of the clip inside the viewport is drawn; `Item1` and `Item2` are
                // used below as that segment's left edge and width.
                var seg = TimelineGeometry.IntersectHorizontal(clipLeft, width, viewLeft, viewLeft + viewWidth);
                // Skip when fully outside the horizontal viewport.
                if (seg == null) continue;
                double left = seg.Value.Item1;
                double w = seg.Value.Item2;

                double ghostTop, ghostHeight;
                // Clips the planner sends to the new track become a 14 px band at the insertion
                // point. At the bottom the band is lifted by its own height (`ContentHeight` - 14)
                // so it stays inside the content.
                if (hasNewTrackPreview && assignment.LandsOnNewTrack
                                       && _dragNewTrackInsertIndex is int insertIndexForGhost)
                {
                    ghostHeight = 14;
                    ghostTop = insertIndexForGhost <= 0
                        ? Math.Max(_geo.TrackYAt(0), BodyScroll.VerticalOffset)
                        : Math.Max(0, _geo.ContentHeight - ghostHeight);
                }
                else
                {
                    // With a preview, a clip that stays on an existing track uses the planner's
                    // pre-insert index. Otherwise it uses its own track shifted by the drag
                    // offset; for example, track 2 with offset +1 draws on track 3. The 2 px top
                    // inset and the 4 px height cut leave a 2 px margin on each side, with a
                    // minimum height of 4.
                    int trackForGhost = hasNewTrackPreview
                        ? assignment.PreInsertTrackIndex
                        : s.TrackIndex + _dragTrackOffset;
                    ghostTop = _geo.TrackYAt(trackForGhost) + 2;
                    ghostHeight = Math.Max(4, _geo.TrackHeightAt(trackForGhost) - 4);
                }

                // A fresh translucent `Border` is made for each clip on each call, using the brand
                // colour at alpha 0x40.
                var ghost = new Border
                {
                    Width = Math.Max(2, w),
                    Height = ghostHeight,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x40,
                        AppTheme.Accent.Brand.R, AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B)),
                    BorderBrush = AppTheme.Accent.PrimaryBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    IsHitTestVisible = false,
                };
                // Segment coordinates are content pixels, and `LocalX` maps them onto the overlay
                // canvas.
                Canvas.SetLeft(ghost, LocalX(left));
                Canvas.SetTop(ghost, ghostTop);
                OverlayCanvas.Children.Add(ghost);
                // Tracked so that `ClearDragGhosts` removes only these ghosts and leaves other
                // overlay children alone.
                _dragGhosts.Add(ghost);
            }
        }

        private void ClearDragGhosts()
        {
            // Removes only the ghosts this code added, then empties the list so the next draw
            // starts clean.
            foreach (var g in _dragGhosts) OverlayCanvas.Children.Remove(g);
            _dragGhosts.Clear();
            if (_newTrackIndicator != null)
            {
                OverlayCanvas.Children.Remove(_newTrackIndicator);
                // Collapsed as well as removed, so the reused indicator is hidden when it is next
                // added back.
                _newTrackIndicator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Applies the pending trim to every grabbed clip, starting from its drag
        /// snapshot, and redraws the affected tracks. A left trim moves the source
        /// in-point by the frame delta scaled by the snapshot's speed; taking values
        /// from the snapshot keeps the preview stable while the clips are mutated
        /// every frame.
        /// </summary>
        private void ApplyTrimPreview()
        {
            foreach (var s in _dragSnapshots)
            {
                // Snapshots whose clip can no longer be found are skipped.
                var clip = FindClip(s.ClipId);
                if (clip is null) continue;

                if (_dragKind == DragKind.TrimLeft)
                {
                    // The new start is kept between 0 and the snapshot's last frame, so at least
                    // one frame remains. For example, start 100, duration 50 and delta +70 clamp
                    // to 149: startDelta is 49 and the duration becomes 1.
                    int start = Math.Clamp(s.StartFrame + _dragFrameDelta, 0,
                        s.StartFrame + s.DurationFrames - 1);
                    int startDelta = start - s.StartFrame;
                    clip.StartFrame = start;
                    clip.DurationFrames = Math.Max(1, s.DurationFrames - startDelta);
                    // The source in-point moves by the timeline delta times speed, rounded; at
                    // speed 2, startDelta 10 moves it 20 source frames. It is floored at 0.
                    clip.TrimStartFrame = Math.Max(0, s.TrimStartFrame + (int)Math.Round(startDelta * s.Speed));
                }
                else
                {
                    // The right edge stays at least one frame past the start. For example, start
                    // 100, duration 50 and delta -60 give end max(101, 90) = 101, so the duration
                    // is 1.
                    int end = Math.Max(s.StartFrame + 1, s.StartFrame + s.DurationFrames + _dragFrameDelta);
                    // Start and in-point are rewritten from the snapshot so that the right edge is
                    // the only value a right trim changes.
                    clip.StartFrame = s.StartFrame;
                    clip.DurationFrames = Math.Max(1, end - s.StartFrame);
                    clip.TrimStartFrame = s.TrimStartFrame;
                }
            }

            // Redrawn once, after every grabbed clip has been updated.
            RedrawTrimTracks();
        }

        private void RestoreTrimPreview()
        {
            // Writes each snapshot's start, duration and in-point back onto its clip. Missing
            // clips are skipped, and no redraw is done here.
            foreach (var s in _dragSnapshots)
            {
                var clip = FindClip(s.ClipId);
                if (clip is null) continue;
                clip.StartFrame = s.StartFrame;
                clip.DurationFrames = s.DurationFrames;
                clip.TrimStartFrame = s.TrimStartFrame;
            }
        }

        #endregion

        #region External media drop (library → timeline)

        /// <summary>
        /// Reset the drag state and clear all drag visuals without committing any
        /// mutation.
        /// </summary>
        private void ResetDragState()
        {
            // Clip values written by `ApplyTrimPreview` are not restored here; this only stops
            // trim rendering and clears drag state and visuals.
            StopTrimRendering();

            _trimVisualApplied = false;
            _dragKind = DragKind.None;
            _dragClipId = null;
            // A new collection replaces the old one rather than clearing it in place.
            _dragSnapshots = new();
            _dragFrameDelta = 0;
            _dragTrackOffset = 0;
            _dragNewTrackInsertIndex = null;
            // Clearing the snap target keeps the next drag from starting out snapped to an old
            // position.
            _snapState.CurrentlySnappedTo = null;
            ClearDragGhosts();
            HideSnapIndicator();
        }

        private void LaneCanvas_DragOver(object? sender, DragEventArgs e)
        {
            // Rejects the drag when there is no session or the payload lacks the `MediaRefDragKey`
            // property.
            if (_session is null || !e.DataView.Properties.ContainsKey(MediaRefDragKey))
            {
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
                return;
            }

            // Empty composition: the drop is accepted without a ghost and placed on a
            // default track by the drop handler.
            if (ActiveTimelineHasNoClips())
            {
                // With no ghost drawn, the system drag visual and its caption are left on to give
                // feedback.
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
                HideDropGhost();
                if (e.DragUIOverride is not null)
                {
                    e.DragUIOverride.IsContentVisible = true;
                    e.DragUIOverride.Caption = "Add to timeline";
                    e.DragUIOverride.IsCaptionVisible = true;
                    e.DragUIOverride.IsGlyphVisible = true;
                }
                e.Handled = true;
                return;
            }

            // If the property is not a string, `mediaRef` is null; no entry is found, so the type
            // falls back to video.
            var mediaRef = e.DataView.Properties[MediaRefDragKey] as string;
            var mediaType = MediaTypeForRef(mediaRef);
            var (trackIndex, startFrame, newTrackInsertIndex) = DropTarget(e, mediaType);
            // No track and no insertion index, as on a locked track, means the drop is refused and
            // the ghost hidden.
            if (trackIndex < 0 && newTrackInsertIndex is null)
            {
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
                HideDropGhost();
                return;
            }

            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            // The system drag visual is turned off because the in-app ghost or indicator shows the
            // drop position instead.
            if (e.DragUIOverride is not null)
            {
                e.DragUIOverride.IsContentVisible = false;
                e.DragUIOverride.IsCaptionVisible = false;
                e.DragUIOverride.IsGlyphVisible = false;
            }
            // A pending new-track index draws the insertion indicator; otherwise a ghost is drawn
            // on the target track.
            if (newTrackInsertIndex is int insertIndex)
            {
                ShowDropNewTrackIndicator(insertIndex, startFrame, MediaDurationFrames(mediaRef));
            }
            else
            {
                ShowDropGhost(trackIndex, startFrame, MediaDurationFrames(mediaRef));
            }
            e.Handled = true;
        }

        private void LaneCanvas_DragLeave(object? sender, DragEventArgs e)
        {
            // Only the drop ghost is hidden; nothing else changes when the pointer leaves.
            HideDropGhost();
        }

        private void LaneCanvas_Drop(object? sender, DragEventArgs e)
        {
            // Hidden first so the ghost disappears even when one of the checks below returns
            // early.
            HideDropGhost();

            if (_session is null
                || !e.DataView.Properties.TryGetValue(MediaRefDragKey, out var refObj)
                || refObj is not string mediaRef)
                return;

            // A media ref with no manifest entry is ignored, and `e.Handled` stays false.
            var entry = _session.Manifest.Entries.FirstOrDefault(x => x.Id == mediaRef);
            if (entry is null) return;

            // Every manifest type other than audio or image is treated as video, the same mapping
            // used by `MediaTypeForRef`.
            var mediaType = entry.Type switch
            {
                ClipType.audio => ClipType.audio,
                ClipType.image => ClipType.image,
                _ => ClipType.video
            };

            int trackIndex;
            int startFrame;
            int? newTrackInsertIndex = null;
            // On an empty timeline the cursor is ignored: the clip goes to frame 0 on the default
            // track. If there is no such track, it goes onto a new track at the partition index,
            // with images treated as video.
            if (ActiveTimelineHasNoClips())
            {
                startFrame = 0;
                trackIndex = EditCommands.DefaultTrackForMedia(_session.ActiveTimeline, mediaType);
                if (trackIndex < 0)
                {
                    newTrackInsertIndex = EditCommands.PartitionedInsertionIndex(
                        _session.ActiveTimeline, mediaType == ClipType.audio ? ClipType.audio : ClipType.video);
                }
            }
            else
            {
                var target = DropTarget(e, mediaType);
                trackIndex = target.TrackIndex;
                startFrame = target.StartFrame;
                newTrackInsertIndex = target.NewTrackInsertIndex;
                // An invalid target inserts nothing and leaves the event unhandled.
                if (trackIndex < 0 && newTrackInsertIndex is null) return;
            }

            // External library drops: a video drag of a source that carries an audio
            // track also lays the paired linked audio clip on the audio lane at the
            // same frame. Audio-only and silent sources are unchanged.
            e.Handled = newTrackInsertIndex is int insertIndex
                ? InsertLibraryMediaToNewTrack(mediaRef, insertIndex, startFrame)
                : InsertLibraryMedia(mediaRef, trackIndex, startFrame);
        }

        /// <summary>
        /// Insert a library media item at the current playhead, using the same default
        /// track selection as drag-drop. If no compatible lane exists, a new
        /// compositing-lane track is inserted so the clip still lands somewhere valid.
        /// Fit transform is applied the same way as drag-drop.
        /// </summary>
        public bool InsertLibraryMediaAtPlayhead(string mediaRef)
        {
            // Returns false with no session; otherwise the result is whatever the chosen insert
            // path returns.
            if (_session is null) return false;
            var mediaType = MediaTypeForRef(mediaRef);
            // Uses the same default-track rule as an empty-timeline drop, placed at
            // `_playheadFrame` instead of frame 0.
            int track = EditCommands.DefaultTrackForMedia(_session.ActiveTimeline, mediaType);
            if (track >= 0) return InsertLibraryMedia(mediaRef, track, _playheadFrame);
            // A negative default track means no compatible track exists, so a new track is
            // inserted at the partition index; images count as video.
            int insert = EditCommands.PartitionedInsertionIndex(
                _session.ActiveTimeline, mediaType == ClipType.audio ? ClipType.audio : ClipType.video);
            return InsertLibraryMediaToNewTrack(mediaRef, insert, _playheadFrame);
        }

        /// <summary>
        /// Place a clip from the library straight onto a NEW track of the matching kind
        /// at <paramref name="insertIndex"/> — the shared path for a library drop past
        /// the last lane and for inserting from an empty composition. Mirrors the
        /// external-media branch of <see cref="InsertLibraryMedia"/>.
        /// </summary>
        private bool InsertLibraryMediaToNewTrack(string mediaRef, int insertIndex, int startFrame)
        {
            if (_session is null) return false;
            // Returns false for a media ref missing from the manifest, before anything is changed.
            var entry = _session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            if (entry is null) return false;

            var mediaType = MediaTypeForRef(mediaRef);
            int durationFrames = MediaDurationFrames(mediaRef);
            // `videoLane` holds audio for audio media and video for both video and image media.
            var videoLane = mediaType == ClipType.audio ? ClipType.audio : ClipType.video;

            var clip = new Clip
            {
                MediaRef = mediaRef,
                MediaType = mediaType,
                SourceClipType = mediaType,
                StartFrame = startFrame,
                DurationFrames = durationFrames,
                Transform = LayoutEngine.FitTransform(entry, _session.ActiveTimeline),
            };

            // Taken before the edit, so `MaybeFitLongTimeline` knows whether the composition was
            // empty before this insert.
            bool wasEmptyComposition = ActiveTimelineHasNoClips();

            // Only video media can bring a linked audio clip; images and audio never do.
            bool insertLinkedAudio = mediaType == ClipType.video
                                     && entry.HasAudio != false;

            // The inserted track's index comes back as an out value; the second out value is
            // discarded.
            var result = EditCommands.AddMediaToNewTrack(
                _session, videoLane, insertIndex, clip, insertLinkedAudio,
                out int insertedTrack, out _);
            // On failure nothing is selected and no event is raised.
            if (!result.Ok) return false;

            // The track's id is captured right after the edit. An index outside the track list
            // yields null, and then no scroll happens.
            string? insertedTrackId = insertedTrack >= 0 && insertedTrack < _session.ActiveTimeline.Tracks.Count
                ? _session.ActiveTimeline.Tracks[insertedTrack].Id
                : null;

            // The selection is widened through `LinkGroup`, so a linked audio clip is selected
            // together with the new clip.
            SetSelectedClips(
                LinkGroup.Expand(_session.ActiveTimeline, new[] { clip.Id }),
                clip.Id);
            MaybeFitLongTimeline(durationFrames, wasEmptyComposition);
            TimelineEdited?.Invoke(this, EventArgs.Empty);
            if (insertedTrackId != null)
            {
                // Copied into a non-null local for the closure.
                string id = insertedTrackId;
                // Scrolling is queued at low priority so it runs after already pending UI work. If
                // the queue refuses the item, the track is scrolled into view at once.
                if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                        () => ScrollTrackIntoView(id)))
                    ScrollTrackIntoView(id);
            }
            return true;
        }

        /// <summary>Insert a library media item as a new clip at the given track+frame.</summary>
        private bool InsertLibraryMedia(string mediaRef, int trackIndex, int startFrame)
        {
            if (_session is null) return false;
            // An unknown media ref returns false before a clip is built.
            var entry = _session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            if (entry is null) return false;

            var mediaType = MediaTypeForRef(mediaRef);
            int durationFrames = MediaDurationFrames(mediaRef);

            var clip = new Clip
            {
                MediaRef = mediaRef,
                MediaType = mediaType,
                SourceClipType = mediaType,
                StartFrame = startFrame,
                DurationFrames = durationFrames,
                Transform = LayoutEngine.FitTransform(entry, _session.ActiveTimeline),
            };

            bool wasEmptyComposition = ActiveTimelineHasNoClips();

            // Overwrite applies only when ripple is off, so ripple wins when both settings are on.
            bool overwrite = EditorEditContext.Current.OverwriteOnMove
                             && !EditorEditContext.Current.RippleDelete;
            bool ripple = EditorEditContext.Current.RippleDelete;

            // A video clip dropped from an external library source also lays its paired
            // audio on the audio lane at the same frame when the source carries audio.
            // Images have no audio; an explicit HasAudio == false never got a paired
            // audio item from the library. Genuinely-absent metadata keeps the
            // pre-metadata behavior of always pairing video.
            bool insertLinkedAudio = mediaType == ClipType.video
                                     && entry.HasAudio != false;

            EditResult result;
            // Linked drops go through `AddLinkedMediaDrop`, which can also place the paired audio;
            // other media use a plain `AddClip`.
            if (insertLinkedAudio)
            {
                // Filled by AddLinkedMediaDrop (an out argument). The value after the call is not read
                // here.
                int linkedTrack = 0;
                result = EditCommands.AddLinkedMediaDrop(_session, trackIndex, clip, true, out linkedTrack, overwrite, ripple);
            }
            else
            {
                result = EditCommands.AddClip(_session, trackIndex, clip, overwrite, ripple);
            }
            // A failed edit returns false without changing the selection or raising
            // `TimelineEdited`.
            if (!result.Ok) return false;

            SetSelectedClips(
                LinkGroup.Expand(_session.ActiveTimeline, new[] { clip.Id }),
                clip.Id);
            MaybeFitLongTimeline(durationFrames, wasEmptyComposition);
            TimelineEdited?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Compute the drop target during drag-over: the nearest compatible, unlocked
        /// track under the cursor, or a <c>newTrackInsertIndex</c> when a non-audio
        /// item is above the tracks, an audio item is past the bottom threshold, or no
        /// compatible track exists.
        /// </summary>
        private (int TrackIndex, int StartFrame, int? NewTrackInsertIndex) DropTarget(
            DragEventArgs e, ClipType mediaType)
        {
            // The pointer position is relative to the scroll viewer; adding the vertical offset
            // turns it into content space. For example, Y 40 at offset 300 gives 340.
            var pos = e.GetPosition(BodyScroll);
            double contentY = pos.Y + BodyScroll.VerticalOffset;
            int startFrame = DropFrameAtViewportX(pos.X);

            if (_session is { } sessionForTarget)
            {
                // A non-audio item held above the viewport's top edge (negative Y) asks for a new
                // track at index 0.
                if (mediaType != ClipType.audio && pos.Y < 0)
                {
                    HideSnapIndicator();
                    return (-1, startFrame, 0);
                }

                // An audio item at or below the threshold asks for a new track appended after the
                // last one (index `Tracks.Count`).
                if (mediaType == ClipType.audio && contentY >= BottomNewAudioTrackThreshold())
                {
                    HideSnapIndicator();
                    return (-1, startFrame, sessionForTarget.ActiveTimeline.Tracks.Count);
                }
            }

            // The raw track under the pointer; it can be negative when no track is there.
            int trackIndex = _geo.TrackAtY(contentY);
            // Locked tracks cannot receive a drop, not even by proximity fallback.
            if (_session is { } locked
                && trackIndex >= 0 && trackIndex < locked.ActiveTimeline.Tracks.Count
                && locked.ActiveTimeline.Tracks[trackIndex].Locked)
            {
                // The locked-track check runs before the nearest-compatible search, so proximity
                // can never redirect a drop away from a locked track.
                HideSnapIndicator();
                return (-1, startFrame, null);
            }

            // May move the target to a nearby compatible track; it is also called with a negative
            // index.
            if (_session != null)
                trackIndex = EditCommands.NearestCompatibleTrack(_session.ActiveTimeline, trackIndex, mediaType);
            // With no compatible track, a session yields a new-track index at the media's
            // partition. Without a session the result has neither a track nor an index, and
            // callers treat that as a refusal.
            if (trackIndex < 0)
            {
                if (_session is { } sessionWithoutCompatibleTrack)
                {
                    HideSnapIndicator();
                    int insertIndex = EditCommands.PartitionedInsertionIndex(
                        sessionWithoutCompatibleTrack.ActiveTimeline,
                        mediaType == ClipType.audio ? ClipType.audio : ClipType.video);
                    return (-1, startFrame, insertIndex);
                }
                return (-1, Math.Max(0, startFrame), null);
            }

            // Every return path hides the snap indicator, so library drops never show it.
            HideSnapIndicator();
            return (trackIndex, startFrame, null);
        }

        private double BottomNewAudioTrackThreshold()
        {
            // Before layout, `ViewportHeight` can be 1 or less, so the control's `ActualHeight` is
            // used instead.
            double vh = BodyScroll.ViewportHeight > 1 ? BodyScroll.ViewportHeight : BodyScroll.ActualHeight;
            return TimelineGeometry.BottomNewAudioTrackThreshold(
                _geo.ContentHeight, vh, BodyScroll.ScrollableHeight, 4);
        }

        private ClipType MediaTypeForRef(string? mediaRef)
        {
            // No session, a null ref or an unknown ref all result in video.
            var entry = _session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            return entry?.Type switch
            {
                ClipType.audio => ClipType.audio,
                ClipType.image => ClipType.image,
                _ => ClipType.video
            };
        }

        private int MediaDurationFrames(string? mediaRef)
        {
            // Falls back to 30 fps when there is no session.
            double fps = _session?.ActiveTimeline.Rate.FramesPerSecond ?? 30;
            var entry = _session?.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            // A missing entry or non-positive duration uses five seconds, for example 150 frames
            // at 30 fps.
            if (entry == null || entry.Duration <= 0)
                return (int)Math.Round(5 * fps);
            // Seconds are rounded to frames with a minimum of 1; for example, 2.5 s at 24 fps
            // gives 60 frames.
            return Math.Max(1, (int)Math.Round(entry.Duration * fps));
        }

        private void ShowDropGhost(int trackIndex, int startFrame, int durationFrames)
        {
            // The new-track indicator is hidden so that only one drop visual shows at a time.
            if (_dropNewTrackIndicator != null)
                _dropNewTrackIndicator.Visibility = Visibility.Collapsed;
            // The ghost is created and added to `DropOverlayCanvas` once; later calls only resize
            // and move it.
            if (_dropGhost == null)
            {
                _dropGhost = new Border
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(
                        0x50, AppTheme.Accent.Brand.R, AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B)),
                    BorderBrush = AppTheme.Accent.PrimaryBrush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(4),
                    IsHitTestVisible = false,
                };
                DropOverlayCanvas.Children.Add(_dropGhost);
            }

            // Same 2 px inset and minimum height of 4 as the move ghosts.
            double trackTop = _geo.TrackYAt(trackIndex) + 2;
            double trackHeight = Math.Max(4, _geo.TrackHeightAt(trackIndex) - 4);
            double left = _geo.XForFrame(startFrame);
            double width = Math.Max(2, durationFrames * _pixelsPerFrame);
            double viewLeft = BodyScroll.HorizontalOffset;
            double viewWidth = BodyScroll.ViewportWidth > 1 ? BodyScroll.ViewportWidth : _viewWidth;
            var dragSeg = TimelineGeometry.IntersectHorizontal(left, width, viewLeft, viewLeft + viewWidth);
            // A ghost wholly outside the horizontal viewport is collapsed instead of being
            // positioned.
            if (dragSeg is null)
            {
                _dropGhost.Visibility = Visibility.Collapsed;
                return;
            }

            // The overlay is a separate canvas, so content positions are converted. x is the
            // viewport origin plus (segment left - scroll offset); for example, 120 + (500 - 400)
            // = 220. y is the lane canvas origin plus the track top.
            var originInDrop = LaneCanvas.TransformToVisual(DropOverlayCanvas)
                .TransformPoint(new Point(0, 0));
            var viewOriginInDrop = BodyScroll.TransformToVisual(DropOverlayCanvas)
                .TransformPoint(new Point(0, 0));
            // The clip rectangle is refreshed on each call so it follows the overlay's current
            // size.
            ClipDropOverlay();
            _dropGhost.Width = Math.Max(2, dragSeg.Value.Item2);
            _dropGhost.Height = trackHeight;
            Canvas.SetLeft(_dropGhost, viewOriginInDrop.X + (dragSeg.Value.Item1 - viewLeft));
            Canvas.SetTop(_dropGhost, originInDrop.Y + trackTop);
            _dropGhost.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clip the drag-ghost overlay to its own bounds, so a ghost on a track below
        /// the visible area does not overflow the viewport.
        /// </summary>
        private void ClipDropOverlay()
        {
            // Before layout gives the canvas a real size this does nothing, and any earlier clip
            // rectangle stays in place.
            if (DropOverlayCanvas.ActualWidth > 1 && DropOverlayCanvas.ActualHeight > 1)
            {
                DropOverlayCanvas.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(0, 0,
                        DropOverlayCanvas.ActualWidth, DropOverlayCanvas.ActualHeight),
                };
            }
        }

        #endregion
    }
}
