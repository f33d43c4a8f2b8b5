/*
 * Works out live previews for moving and trimming dragged clips, commits trims as edits, and draws
 * the filmstrip thumbnails and track headers of the timeline. During a drag, pointer deltas reach
 * UpdateMovePreview directly or reach UpdateTrimPreview through a queue drained once per rendered
 * frame. Both previews write the chosen frame delta and track offset into shared drag fields,
 * which later drawing and CommitTrimDrag read. Snapping in both previews uses targets built from
 * clip edges, the playhead, beat analysis and the timeline in/out frames. Thumbnails come from a
 * cache keyed by media reference and source seconds; misses are requested asynchronously, except
 * while playing, trimming or zooming, and nearby cached cells may stand in for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Audio;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Windows.Foundation;

namespace Dalrenor.App.Controls
{
    public sealed partial class TimelineControl : UserControl
    {
        /// <summary>
        /// Turns the requested frame delta and pointer position into a group move: it clamps,
        /// optionally snaps, chooses a target track or a new-track drop zone, stores the result in
        /// the drag fields and redraws the ghosts. Nothing is edited here.
        /// </summary>
        private void UpdateMovePreview(Windows.Foundation.Point point, Windows.Foundation.Point bodyPoint, int requestedDelta)
        {
            if (_session == null || _dragSnapshots.Count == 0)
            {
                return;
            }

            // The clip under the pointer is the anchor if it is among the snapshots, otherwise the
            // first snapshot is. Snap probes and track offsets are measured relative to it.
            var primary = _dragSnapshots.FirstOrDefault(snapshot => snapshot.ClipId == _dragClipId) ?? _dragSnapshots[0];
            var minStart = _dragSnapshots.Min(snapshot => snapshot.StartFrame);
            // The whole group shifts by one delta, so it is clamped at minus the earliest start to
            // keep every clip at frame 0 or later; with minStart 30 a request of -50 becomes -30.
            var frameDelta = Math.Max(-minStart, requestedDelta);
            var primaryStart = primary.StartFrame + frameDelta;

            if (Dalrenor.App.Services.EditorEditContext.Current.SnapEnabled)
            {
                var excluded = _dragSnapshots.Select(snapshot => snapshot.ClipId).ToHashSet(StringComparer.Ordinal);
                // Each dragged clip adds its start and end as offsets from the anchor's start, so
                // any edge of the group can snap. An anchor at 100 and another clip at 140 lasting
                // 20 give probes 40 and 60.
                var probes = new List<int>();
                foreach (var snapshot in _dragSnapshots)
                {
                    var rel = snapshot.StartFrame - primary.StartFrame;
                    probes.Add(rel);
                    probes.Add(rel + snapshot.DurationFrames);
                }

                var snapTargets = CollectSnapTargets(excluded, includeExcludedClipBeats: false);
                var result = SnapEngine.FindSnap(primaryStart, probes, snapTargets, _snapState, 8, _pixelsPerFrame);
                if (result.HasValue)
                {
                    // The snapped frame minus the probe offset is the anchor's new start. With the
                    // anchor at 100 and probe offset 60 snapped to frame 200, the new start is 140
                    // and the delta is 40. The result is clamped again so snapping cannot push the
                    // group below frame 0.
                    frameDelta = Math.Max(-minStart, result.Value.Frame - result.Value.ProbeOffset - primary.StartFrame);
                    ShowSnapIndicator(result.Value.X);
                }
                else
                {
                    HideSnapIndicator();
                }
            }
            else
            {
                HideSnapIndicator();
            }

            var tracks = _session.ActiveTimeline.Tracks;
            // A non-audio drag whose body point is above the body area targets a new video track
            // at insert index 0, with the track offset reset to 0.
            if (primary.MediaType != ClipType.audio && bodyPoint.Y < 0)
            {
                _dragNewTrackInsertIndex = 0;
                _dragNewTrackType = ClipType.video;
                _dragFrameDelta = frameDelta;
                _dragTrackOffset = 0;
                DrawMoveGhosts();
                return;
            }

            // An audio drag at or below the bottom threshold targets a new audio track appended
            // after the last track.
            if (primary.MediaType == ClipType.audio && point.Y >= BottomNewAudioTrackThreshold())
            {
                _dragNewTrackInsertIndex = tracks.Count;
                _dragNewTrackType = ClipType.audio;
                _dragFrameDelta = frameDelta;
                _dragTrackOffset = 0;
                DrawMoveGhosts();
                return;
            }

            // Clearing the insert index means the drop goes onto existing tracks.
            _dragNewTrackInsertIndex = null;
            var requestedTrack = Math.Clamp(_geo.TrackAtY(point.Y), 0, tracks.Count - 1);
            var minTrackOffset = _dragSnapshots.Min(snapshot => snapshot.TrackIndex);
            var maxTrackOffset = _dragSnapshots.Max(snapshot => snapshot.TrackIndex);
            var trackOffset = requestedTrack - primary.TrackIndex;
            // Limits the offset so every snapshot's track plus the offset stays inside the track
            // list. Snapshots on tracks 1 and 3 in a five-track timeline allow offsets from -1 to
            // 1.
            trackOffset = Math.Clamp(trackOffset, -minTrackOffset, tracks.Count - 1 - maxTrackOffset);

            // Steps the offset back toward zero one track at a time until no target track is
            // locked or refuses a clip's media type. The loop stops at 0, so the clips then stay
            // on their own tracks.
            while (trackOffset != 0 && _dragSnapshots.Any(snapshot => tracks[snapshot.TrackIndex + trackOffset].Locked
                    || !EditCommands.TrackAccepts(tracks[snapshot.TrackIndex + trackOffset], snapshot.MediaType)))
            {
                trackOffset += trackOffset > 0 ? -1 : 1;
            }

            _dragFrameDelta = frameDelta;
            _dragTrackOffset = trackOffset;
            DrawMoveGhosts();
        }

        /// <summary>
        /// Snaps the moving edge of the anchor clip (its start for a left trim, its end otherwise),
        /// stores the resulting delta and reapplies the trim visuals only when something changed.
        /// </summary>
        private void UpdateTrimPreview(int requestedDelta)
        {
            if (_session == null || _dragSnapshots.Count == 0)
            {
                return;
            }

            var adjustedDelta = requestedDelta;
            if (Dalrenor.App.Services.EditorEditContext.Current.SnapEnabled)
            {
                var primary = _dragSnapshots.FirstOrDefault(s => s.ClipId == _dragClipId) ?? _dragSnapshots[0];
                var excluded = _dragSnapshots.Select(s => s.ClipId).ToHashSet(StringComparer.Ordinal);
                // Unlike the move preview, this passes includeExcludedClipBeats as true.
                var snapTargets = CollectSnapTargets(excluded, includeExcludedClipBeats: true);
                if (_dragKind == DragKind.TrimLeft)
                {
                    var result = SnapEngine.FindSnap(primary.StartFrame + requestedDelta, snapTargets, _snapState, 8, _pixelsPerFrame);
                    if (result.HasValue)
                    {
                        // The delta becomes the distance from the original start to the snapped
                        // frame. A start of 100 with a request of -7 probes 93; if that snaps to
                        // 90 the delta is -10.
                        adjustedDelta = result.Value.Frame - primary.StartFrame;
                        ShowSnapIndicator(result.Value.X);
                    }
                    else
                    {
                        HideSnapIndicator();
                    }
                }
                else
                {
                    // The right edge is start plus duration. A clip at 50 lasting 100 has its edge
                    // at 150; a request of +4 probes 154, and a snap to 160 gives a delta of 10.
                    var rightEdge = primary.StartFrame + primary.DurationFrames;
                    var result = SnapEngine.FindSnap(rightEdge + requestedDelta, snapTargets, _snapState, 8, _pixelsPerFrame);
                    if (result.HasValue)
                    {
                        adjustedDelta = result.Value.Frame - rightEdge;
                        ShowSnapIndicator(result.Value.X);
                    }
                    else
                    {
                        HideSnapIndicator();
                    }
                }
            }
            else
            {
                HideSnapIndicator();
            }

            // The _trimVisualApplied check makes the first call apply the preview even when the
            // delta equals the value already stored, such as 0.
            if (adjustedDelta == _dragFrameDelta && _trimVisualApplied)
            {
                return;
            }

            _dragFrameDelta = adjustedDelta;
            _trimVisualApplied = true;
            TimelineTrace.Mark("tp", requestedDelta, adjustedDelta);
            ApplyTrimPreview();
        }

        /// <summary>
        /// Keeps only the latest requested delta and subscribes to CompositionTarget.Rendering
        /// once, so several pointer moves between two frames collapse into one preview update.
        /// </summary>
        private void QueueTrimTarget(int requestedDelta)
        {
            _trimRequestedDelta = requestedDelta;
            _trimTargetPending = true;
            if (_trimRenderHooked)
            {
                return;
            }

            _trimRenderHooked = true;
            CompositionTarget.Rendering += OnTrimRendering;
        }

        /// <summary>
        /// Runs once per rendered frame. _trimApplying stops a nested run, the handler unhooks
        /// itself once the trim is no longer live, and the pending flag is cleared before applying
        /// so a delta queued meanwhile waits for the next frame.
        /// </summary>
        private void OnTrimRendering(object? sender, object e)
        {
            if (_trimApplying)
            {
                return;
            }

            if (!IsLiveTrim)
            {
                StopTrimRendering();
                return;
            }

            if (!_trimTargetPending)
            {
                return;
            }

            var requestedDelta = _trimRequestedDelta;
            _trimTargetPending = false;
            _trimApplying = true;
            try
            {
                UpdateTrimPreview(requestedDelta);
            }
            finally
            {
                _trimApplying = false;
            }
        }

        /// <summary>
        /// Applies a queued delta at once instead of waiting for the next frame, with the same
        /// guards as the frame handler; CommitTrimDrag calls it so the last pointer position is not
        /// lost.
        /// </summary>
        private void FlushTrimTarget()
        {
            if (_trimApplying || !_trimTargetPending || !IsLiveTrim)
            {
                return;
            }

            var requestedDelta = _trimRequestedDelta;
            _trimTargetPending = false;
            _trimApplying = true;
            try
            {
                UpdateTrimPreview(requestedDelta);
            }
            finally
            {
                _trimApplying = false;
            }
        }

        /// <summary>
        /// The pending flag is cleared in both branches. The handler is removed only when it is
        /// hooked, and the hooked flag is reset so QueueTrimTarget can subscribe again.
        /// </summary>
        private void StopTrimRendering()
        {
            if (!_trimRenderHooked)
            {
                _trimTargetPending = false;
                return;
            }

            _trimTargetPending = false;
            CompositionTarget.Rendering -= OnTrimRendering;
            _trimRenderHooked = false;
        }

        /// <summary>
        /// Applies any pending delta, restores the preview, then trims every dragged clip by the
        /// same delta in one TrimClipEdges call when there is a change to commit.
        /// </summary>
        private void CommitTrimDrag()
        {
            FlushTrimTarget();
            var committed = _dragFrameDelta != 0 || _dragTrackOffset != 0;
            var result = EditResult.Success();
            RestoreTrimPreview();
            if (committed && _session != null)
            {
                var leftEdge = _dragKind == DragKind.TrimLeft;
                // Each trim gives the new absolute edge frame. For a right trim of a clip at 50
                // lasting 100 with delta 12 the new end is 162; for a left trim the new start is
                // start plus delta.
                result = EditCommands.TrimClipEdges(_session, _dragSnapshots.Select(snapshot => new ClipEdgeTrim(
                    snapshot.ClipId,
                    leftEdge,
                    leftEdge
                        ? snapshot.StartFrame + _dragFrameDelta
                        : snapshot.StartFrame + snapshot.DurationFrames + _dragFrameDelta)).ToArray());
            }
            // Drag state is reset before redrawing. _preferCachedStrip makes the next filmstrip
            // pass fill missing thumbnails from nearby cached cells.
            ResetDragState();
            _preferCachedStrip = true;
            // Only a committed, successful edit goes through NotifyEdited; a no-op drag or a
            // failed edit gets a plain Rebuild.
            if (committed && result.Ok)
            {
                NotifyEdited();
            }
            else
            {
                Rebuild();
            }
        }

        /// <summary>
        /// Returns an empty list without a session. Otherwise it gathers targets from the tracks
        /// and playhead, skipping the given clip ids, adds beat frames through BeatSnapFrames, and
        /// adds the timeline in and out frames as Marker targets when they are set.
        /// </summary>
        private List<Dalrenor.Core.Editing.SnapEngine.SnapTarget> CollectSnapTargets(IReadOnlySet<string> excludeClipIds, bool includeExcludedClipBeats)
        {
            if (_session == null)
            {
                return new();
            }

            var fps = _session.ActiveTimeline.Rate.FramesPerSecond;
            var targets = Dalrenor.Core.Editing.SnapEngine.CollectTargets(
                _session.ActiveTimeline.Tracks,
                _playheadFrame,
                excludeClipIds,
                includePlayhead: true,
                beatFrames: clip => BeatSnapFrames(clip, fps),
                includeExcludedClipBeats: includeExcludedClipBeats);

            if (_session.ActiveTimeline.InFrame is { } inFrame)
            {
                targets.Add(new Dalrenor.Core.Editing.SnapEngine.SnapTarget(inFrame, Dalrenor.Core.Editing.SnapEngine.Kind.Marker));
            }

            if (_session.ActiveTimeline.OutFrame is { } outFrame)
            {
                targets.Add(new Dalrenor.Core.Editing.SnapEngine.SnapTarget(outFrame, Dalrenor.Core.Editing.SnapEngine.Kind.Marker));
            }

            return targets;
        }

        /// <summary>
        /// Maps the analysed beat and downbeat times of the clip's media to timeline frames. The
        /// set merges a beat and a downbeat that land on the same frame, and times for which the
        /// clip returns no frame are dropped.
        /// </summary>
        private System.Collections.Generic.IEnumerable<int> BeatSnapFrames(Dalrenor.Core.Models.Clip clip, double fps)
        {
            if (_beatStore == null || string.IsNullOrEmpty(clip.MediaRef))
            {
                return Array.Empty<int>();
            }

            var analysis = _beatStore.GetAnalysis(clip.MediaRef);
            // && binds tighter than ||, so this returns empty when there is no analysis or when
            // both the beat and downbeat arrays are empty.
            if (analysis == null || analysis.Beats.Length == 0 && analysis.Downbeats.Length == 0)
            {
                return Array.Empty<int>();
            }

            var frames = new HashSet<int>();
            foreach (var sec in analysis.Beats.Concat(analysis.Downbeats))
            {
                var frame = clip.TimelineFrameFromSourceSeconds(sec, fps);
                if (frame.HasValue)
                {
                    frames.Add(frame.Value);
                }
            }

            return frames;
        }

        /// <summary>
        /// Adds evenly sampled source thumbnails across the lane's visible slice of this clip, drawn in
        /// timeline space - no cost outside the visible window.
        /// Ready cells draw immediately; missing visible cells are requested asynchronously.
        /// Stills are tiled instead. Returns whether at least one image was added this pass.
        /// Audio clips contribute nothing.
        /// </summary>
        private bool AddClipFilmstrip(Dalrenor.Core.Models.Clip clip, double cx, double cw, double cy, double ch, double vx, double vw, double opacity)
        {
            if (_session == null || clip.MediaType is not (ClipType.video or ClipType.image or ClipType.text))
            {
                return false;
            }

            // Lanes shorter than 4 pixels and clips or visible windows with no width draw nothing.
            if (string.IsNullOrEmpty(clip.MediaRef) || cw <= 0 || ch < 4 || vw <= 0)
            {
                return false;
            }

            var entry = _session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
            if (entry == null)
            {
                return false;
            }

            var framesPerSecond = _session.ActiveTimeline.Rate.FramesPerSecond;
            var sourceStart = Dalrenor.Core.Ui.ThumbnailStripPolicy.VisibleStartSeconds(clip.TrimStartFrame, framesPerSecond);
            var sourceDuration = Dalrenor.Core.Ui.ThumbnailStripPolicy.VisibleDurationSeconds(
                clip.DurationFrames,
                clip.Speed,
                framesPerSecond);
            var isStill = clip.MediaType == ClipType.image;

            // The visible window becomes a fraction of the clip and then a source time range. Clip
            // x 100 and width 400, window x 200 and width 100 give fractions 0.25 to 0.5; with an
            // 8 s source span starting at 2 s the visible source runs from 4 s for 2 s.
            var visibleFraction = Math.Clamp((vx - cx) / cw, 0, 1);
            var visibleFractionEnd = Math.Clamp((vx + vw - cx) / cw, 0, 1);
            var visibleSourceStart = sourceStart + visibleFraction * sourceDuration;
            var visibleSourceDuration = Math.Max(0, (visibleFractionEnd - visibleFraction) * sourceDuration);
            var tileWidth = Dalrenor.Core.Ui.ThumbnailStripPolicy.ThumbnailWidth(ch, entry.SourceWidth, entry.SourceHeight);

            if (isStill)
            {
                return AddTiledStill(clip.MediaRef, cx, cy, ch, vx, vw, tileWidth, opacity);
            }

            // The sample count comes from the window width and the thumbnail width, so each cell
            // is about one thumbnail wide and cells cover only the visible window.
            var cellCount = Dalrenor.Core.Ui.ThumbnailStripPolicy.SampleCount(vw, tileWidth, 40);
            var seconds = Dalrenor.Core.Ui.ThumbnailStripPolicy.SampleSeconds(visibleSourceStart, visibleSourceDuration, cellCount);
            var cellWidth = vw / seconds.Count;
            var added = false;

            var passworking = _isPlaying || IsLiveTrim || _isZooming;
            // While playing, trimming or zooming no new cells are requested; cached cells stand in for
            // missing ones then, and also when cached cells are preferred.
            var preferCached = passworking || _preferCachedStrip;
            // When cached cells are preferred, every cached second for this media is collected
            // once up front as candidates for the nearest-cell fallback.
            List<double>? cachedCells = null;
            if (preferCached)
            {
                cachedCells = new List<double>();
                foreach (var key in _stripCache.Keys)
                {
                    if (key.MediaRef == clip.MediaRef)
                    {
                        cachedCells.Add(key.Seconds);
                    }
                }
            }

            for (var index = 0; index < seconds.Count; index++)
            {
                var key = (clip.MediaRef, seconds[index]);
                if (!_stripCache.TryGetValue(key, out var source))
                {
                    if (!passworking)
                    {
                        RequestStripCell(clip.MediaRef, seconds[index]);
                    }

                    // Fallback: substitute the nearest cached cell of the same media so a cache miss
                    // does not leave a gap.
                    ImageSource? fallback = null;
                    if (cachedCells != null)
                    {
                        if (Dalrenor.Core.Ui.StripCellFallback.Nearest(seconds[index], cachedCells) is { } nearest)
                        {
                            fallback = _stripCache[(clip.MediaRef, nearest)];
                        }
                    }

                    if (fallback == null)
                    {
                        if (preferCached)
                        {
                            _stripPassUsedFallback = true;
                        }

                        continue;
                    }

                    _stripPassUsedFallback = true;
                    source = fallback;
                }

                var cellX = vx + index * cellWidth;
                // The width is clamped so the last cell ends at the window's right edge, and
                // slivers of 0.5 pixel or less are skipped.
                var desiredWidth = Math.Min(cellWidth, vx + vw - cellX);
                if (desiredWidth <= 0.5)
                {
                    continue;
                }

                var cell = new Border
                {
                    Width = desiredWidth,
                    Height = ch,
                    Opacity = opacity,
                    IsHitTestVisible = false,
                    Background = new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill },
                };
                Canvas.SetLeft(cell, LocalX(cellX));
                Canvas.SetTop(cell, cy);
                AddLaneChild(cell);
                added = true;
            }

            return added;
        }

        /// <summary>
        /// Tiles the single still across the visible slice as tiles anchored to the clip start (width =
        /// thumbnail's natural width at this lane height), so the tiling moves with panning. Each tile
        /// is clipped to the visible slice and filled with Stretch.UniformToFill.
        /// </summary>
        private bool AddTiledStill(string mediaRef, double cx, double cy, double ch, double vx, double vw, double tileWidth, double opacity)
        {
            // A still uses a single cache key at 0.0 seconds. On a miss it requests that cell and
            // draws nothing this pass.
            var key = (mediaRef, 0.0);
            if (!_stripCache.TryGetValue(key, out var source))
            {
                RequestStripCell(mediaRef, 0.0);
                return false;
            }

            var added = false;
            // Starts at the first tile overlapping the window, counting from the clip start. Clip
            // x 100, tile width 50 and window x 230 give floor(2.6) = 2, a tile at 200; the loop
            // is capped at MaxStillTiles tiles.
            var firstIndex = Math.Max(0, (int)Math.Floor((vx - cx) / tileWidth));
            for (var index = firstIndex; index < firstIndex + MaxStillTiles; index++)
            {
                var tileX = cx + index * tileWidth;
                if (tileX >= vx + vw)
                {
                    break;
                }

                // The draw range is in tile-local coordinates. A tile at 200 of width 50 with a
                // window from 230 to 330 draws from 30 to 50, so only its right 20 pixels are
                // shown.
                var drawStart = Math.Max(tileX, vx) - tileX;
                var drawEnd = Math.Min(tileX + tileWidth, vx + vw) - tileX;
                if (drawEnd - drawStart <= 0.5)
                {
                    continue;
                }

                var tile = new Border
                {
                    Width = tileWidth,
                    Height = ch,
                    Opacity = opacity,
                    IsHitTestVisible = false,
                    Background = new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill },
                    Clip = new RectangleGeometry { Rect = new Rect(drawStart, 0, drawEnd - drawStart, ch) },
                };
                Canvas.SetLeft(tile, LocalX(tileX));
                Canvas.SetTop(tile, cy);
                AddLaneChild(tile);
                added = true;
            }

            return added;
        }

        /// <summary>
        /// Kicks off generation for one cell unless it was already requested; skipped while playing,
        /// trimming or zooming, or when the media file cannot be found.
        /// </summary>
        private void RequestStripCell(string mediaRef, double seconds)
        {
            if (_session == null)
            {
                return;
            }

            if (_isPlaying || IsLiveTrim || _isZooming)
            {
                return;
            }

            var key = (mediaRef, seconds);
            // HashSet.Add returns false for a key already present, so each media and second pair
            // is requested at most once while it stays in the set.
            if (!_stripRequested.Add(key))
            {
                return;
            }

            var entry = _session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            var mediaPath = entry == null ? null : _session.Resolver.ResolvePath(entry);
            if (mediaPath == null || !File.Exists(mediaPath))
            {
                // The key is removed when the file cannot be resolved, so a later pass can request
                // it again.
                _stripRequested.Remove(key);
                return;
            }

            // The trace records the requested time in whole milliseconds.
            TimelineTrace.Mark("sq", (long)Math.Round(seconds * 1000), 0);
            GenerateStripCellAsync(mediaRef, mediaPath, seconds);
        }

        /// <summary>
        /// Clears the header canvas and rebuilds it. Each track gets a header carrying its id with
        /// a right-tap handler and a transparent resize strip, and a divider marks where the audio
        /// tracks begin.
        /// </summary>
        private void DrawHeaders(Dalrenor.Core.Models.Timeline timeline)
        {
            HeaderCanvas.Children.Clear();

            for (var index = 0; index < timeline.Tracks.Count; index++)
            {
                var track = timeline.Tracks[index];
                var headerY = HeaderTrackY(index);
                var height = _geo.TrackHeightAt(index);
                var color = TrackColor(track.Type);
                var header = new Border
                {
                    Width = HeaderCol.Width.Value,
                    Height = height,
                    Background = Dalrenor.App.Theme.AppTheme.Background.RaisedBrush,
                    BorderBrush = Dalrenor.App.Theme.AppTheme.Border.SubtleBrush,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Tag = track.Id,
                    Child = BuildTrackHeader(timeline, index, track, color)
                };
                header.RightTapped += TrackHeader_RightTapped;
                Canvas.SetLeft(header, 0);
                Canvas.SetTop(header, headerY);
                HeaderCanvas.Children.Add(header);

                var resize = new Border
                {
                    Width = HeaderCol.Width.Value,
                    Height = TabSize,
                    Background = new SolidColorBrush(Colors.Transparent),
                    Tag = track.Id
                };
                resize.PointerPressed += TrackResizeHandle_PointerPressed;
                Canvas.SetLeft(resize, 0);
                // The resize strip is TabSize tall and centred on the header's bottom edge, so it
                // straddles the boundary with the next track.
                Canvas.SetTop(resize, headerY + height - TabSize / 2);
                HeaderCanvas.Children.Add(resize);
            }

            var firstAudioTrackIndex = timeline.Tracks.FindIndex(track => track.Type == ClipType.audio);
            // FindIndex returns -1 when there is no audio track. An index of 0 means audio starts
            // at the top, so a divider is drawn only when some other track precedes the first
            // audio track.
            if (firstAudioTrackIndex > 0 && firstAudioTrackIndex < timeline.Tracks.Count)
            {
                var divider = new Border
                {
                    Width = HeaderCol.Width.Value,
                    Height = 2,
                    Background = Dalrenor.App.Theme.AppTheme.Border.PrimaryBrush,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(divider, 0);
                // The 2-pixel divider starts 1 pixel above the first audio track, so it straddles
                // the boundary.
                Canvas.SetTop(divider, HeaderTrackY(firstAudioTrackIndex) - 1);
                HeaderCanvas.Children.Add(divider);
            }
        }

        /// <summary>
        /// Headers use the same geometry as the lanes, so each header lines up with its track row.
        /// </summary>
        private double HeaderTrackY(int index)
        {
            return _geo.TrackYAt(index);
        }
    }
}
