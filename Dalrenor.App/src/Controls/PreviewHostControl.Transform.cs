/*
 * Drives direct on-preview editing of an armed clip's transform. Hover hit-tests the pointer
 * against the clip's box and picks a cursor. The overlay redraws the outline, handles, snap guides
 * and rotation feedback. Finishing a drag ends the live edit and raises a commit or cancel event.
 * Hover and overlay both get the box from PreviewHitTester, so they agree on geometry; while
 * dragging, the overlay uses the picture frame captured at drag start. Cursor objects are cached
 * per system shape and per rotate bucket and pixel size, and are disposed together. A one-shot
 * timer coalesces repaints during drags.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Windows.Foundation;
using Windows.Graphics;

namespace Dalrenor.App.Controls;

/// <summary>
/// Armed direct clip transform editing: hover, selection overlay, drag/resize commits.
/// </summary>
public sealed partial class PreviewHostControl
{
    /// <summary>
    /// Works out which part of the armed clip's box lies under pos, then updates hover state,
    /// handle highlight and cursor. ctrlOverride lets a caller pass the Ctrl state it already knows
    /// instead of reading the keyboard.
    /// </summary>
    private void UpdateTransformHover(
        Point pos,
        bool? ctrlOverride = null)
    {
        // Hover has nothing to act on outside timeline mode, while the caption overlay is up, or
        // with no session or armed clip. In those cases hover memory is dropped and the arrow
        // cursor is restored.
        if (!_tabs.IsTimeline
            || IsCaptionOverlayActive
            || _session == null
            || string.IsNullOrEmpty(_armedTransformClipId)
        ) {
            _hasLastPreviewHoverPoint = false;
            _hoveredTransformKind = PreviewTransformHitKind.None;
            _hoveredTransformHandle = PreviewTransformHandle.None;
            ResetPreviewCursor();

            return;
        }

        var viewW = PreviewCanvasGrid.ActualWidth;
        var viewH = PreviewCanvasGrid.ActualHeight;

        // Pointer outside the canvas, or a zero-size canvas. The overlay is resynced only when a
        // handle or region was hovered before, so the highlight disappears without a rebuild on
        // every move outside.
        if (viewW <= 0
            || viewH <= 0
            || pos.X < 0
            || pos.Y < 0
            || pos.X > viewW
            || pos.Y > viewH
        ) {
            _hasLastPreviewHoverPoint = false;

            if (_hoveredTransformKind != PreviewTransformHitKind.None
                || _hoveredTransformHandle != PreviewTransformHandle.None
            ) {
                _hoveredTransformKind = PreviewTransformHitKind.None;
                _hoveredTransformHandle = PreviewTransformHandle.None;
                SyncTransformOverlay();
            }

            ResetPreviewCursor();

            return;
        }

        // The stored point is valid only while its flag is true. The flag is cleared when
        // transform hover is unavailable or the pointer leaves the canvas.
        _hasLastPreviewHoverPoint = true;
        _lastPreviewHoverPoint = pos;

        var timeline = _session.ActiveTimeline;
        var pictureFrame = CurrentPictureFrame(timeline);
        var sizeResolver = CreateTransformSourceSizeResolver(_session);
        PreviewOverlayBox box;

        // When no box can be resolved for the armed clip at this frame, hover and cursor are
        // cleared without touching the overlay.
        if (PreviewHitTester.TryGetOverlayBox(
            timeline,
            _armedTransformClipId,
            pictureFrame,
            viewW,
            viewH,
            sizeResolver
        ) is { } overlayBox) {
            box = overlayBox;
        }
        else {
            _hoveredTransformKind = PreviewTransformHitKind.None;
            _hoveredTransformHandle = PreviewTransformHandle.None;
            ResetPreviewCursor();

            return;
        }

        // Ctrl changes corner behaviour, matching the overlay help text: holding Ctrl on a corner
        // rotates instead of resizing.
        var hit = PreviewTransformHandles.HitTestInteraction(
            box,
            pos.X,
            pos.Y,
            TransformPivotRingSize,
            28,
            viewW,
            viewH,
            4,
            ctrlOverride ?? IsControlKeyDown()
        );

        // The overlay is rebuilt only when the hovered kind or handle changes, because the rebuild
        // is what moves the active-handle highlight.
        if (hit.Kind != _hoveredTransformKind
            || hit.Handle != _hoveredTransformHandle
        ) {
            _hoveredTransformKind = hit.Kind;
            _hoveredTransformHandle = hit.Handle;
            RenderTransformOverlayBox(box);
        }

        // Resize cursors take the box rotation into account so the arrows follow the rotated
        // edges. Rotation uses a bucketed custom cursor, and Move uses the four-way cursor.
        if (hit.Kind == PreviewTransformHitKind.Resize) {
            ApplyPreviewCursor(PreviewTransformHandles.CursorForHandle(hit.Handle, box.RotationDegrees));
        }
        else if (hit.Kind == PreviewTransformHitKind.Rotate) {
            ApplyRotatePreviewCursor(
                PreviewTransformHandles.RotateCursorBucketForCorner(hit.Handle, box.RotationDegrees)
            );
        }
        else if (hit.Kind == PreviewTransformHitKind.Move) {
            ApplyPreviewCursor(PreviewTransformCursor.Move);
        }
        else {
            ResetPreviewCursor();
        }
    }

    /// <summary>
    /// Maps a transform cursor onto a system cursor shape. Any value not listed, including Arrow,
    /// falls back to the default arrow.
    /// </summary>
    private void ApplyPreviewCursor(PreviewTransformCursor cursor)
    {
        var shape = cursor switch {
            PreviewTransformCursor.Move => InputSystemCursorShape.SizeAll,
            PreviewTransformCursor.ResizeNorthWestSouthEast => InputSystemCursorShape.SizeNorthwestSoutheast,
            PreviewTransformCursor.ResizeNorthEastSouthWest => InputSystemCursorShape.SizeNortheastSouthwest,
            PreviewTransformCursor.ResizeWestEast => InputSystemCursorShape.SizeWestEast,
            PreviewTransformCursor.ResizeNorthSouth => InputSystemCursorShape.SizeNorthSouth,
            _ => InputSystemCursorShape.Arrow
        };

        // Skips the work only when a system shape is showing and it already matches. While a
        // rotate cursor is active, the bucket is 0 or more and the stored shape is Arrow, so a
        // reset to Arrow still replaces the rotate cursor.
        if (_activeRotateCursorBucket < 0 && _previewCursorShape == shape)
            return;

        _activeRotateCursorBucket = -1;
        _activeRotateCursorSizePx = 0;
        _previewCursorShape = shape;
        _previewCursorDebugName = shape.ToString();

        // A null ProtectedCursor shows the default arrow. After resources are disposed, no new
        // cursor objects are created.
        if (shape == InputSystemCursorShape.Arrow || _resourcesDisposed) {
            ProtectedCursor = null;
            return;
        }

        // Each system cursor is created once per shape and reused until DisposePreviewCursors
        // disposes the cache.
        if (!_previewCursors.TryGetValue(shape, out var inputCursor)) {
            inputCursor = InputSystemCursor.Create(shape);
            _previewCursors[shape] = inputCursor;
        }

        ProtectedCursor = inputCursor;
    }

    /// <summary>
    /// Cardinal/diagonal cursors for the rotation ring. Custom bitmap per bucket and pixel size;
    /// falls back to the system hand cursor when no custom cursor can be created.
    /// </summary>
    private void ApplyRotatePreviewCursor(int bucket)
    {
        if (_resourcesDisposed)
            return;

        // Wraps any integer into 0..7, negatives included: -1 becomes ((-1 % 8) + 8) % 8 = 7, and
        // 9 becomes 1.
        var normalizedBucket = ((bucket % 8) + 8) % 8;
        // The bitmap size follows the display scale, with 1.0 used when the control has no
        // XamlRoot yet.
        var pixelSize = CustomCursorFactory.PixelSizeForScale(XamlRoot?.RasterizationScale ?? 1.0);

        // Reapplies the cursor only when the bucket, the pixel size or the active cursor kind has
        // changed, so constant pointer moves within one bucket do nothing.
        if (_activeRotateCursorBucket == normalizedBucket
            && _activeRotateCursorSizePx == pixelSize
            && _previewCursorDebugName == "Rotate")
        {
            return;
        }

        var key = (normalizedBucket, pixelSize);

        // Cached by bucket and pixel size. A fallback hand cursor is cached under the same key, so
        // a failed custom creation is not retried for that key.
        if (!_rotateCursors.TryGetValue(key, out var cursor)) {
            cursor = CustomCursorFactory.CreateRotateCursor(normalizedBucket, pixelSize)
                ?? InputSystemCursor.Create(InputSystemCursorShape.Hand);
            _rotateCursors[key] = cursor;
        }

        _activeRotateCursorBucket = normalizedBucket;
        _activeRotateCursorSizePx = pixelSize;
        // Stored shape Arrow plus a bucket of 0 or more marks "rotate cursor showing".
        // ApplyPreviewCursor relies on this to treat its next request as a change.
        _previewCursorShape = InputSystemCursorShape.Arrow;
        _previewCursorDebugName = "Rotate";
        ProtectedCursor = cursor;
    }

    private void ResetPreviewCursor()
    {
        ApplyPreviewCursor(PreviewTransformCursor.Arrow);
    }

    /// <summary>
    /// Detaches key tracking and resets all cursor bookkeeping. ProtectedCursor is cleared before
    /// the cached cursors are disposed, so the element is not left pointing at a disposed cursor.
    /// </summary>
    private void DisposePreviewCursors()
    {
        DetachTransformModifierTracking();
        _previewCursorShape = InputSystemCursorShape.Arrow;
        _activeRotateCursorBucket = -1;
        _activeRotateCursorSizePx = 0;
        _previewCursorDebugName = "Arrow";
        ProtectedCursor = null;

        foreach (var cursor in _previewCursors.Values) {
            cursor.Dispose();
        }

        _previewCursors.Clear();

        foreach (var cursor in _rotateCursors.Values) {
            cursor.Dispose();
        }
        _rotateCursors.Clear();
    }

    /// <summary>
    /// Coalesces live-drag preview repaints so rapid pointer move events don't pile up
    /// a backlog of frame paints.
    /// </summary>
    private void ScheduleTransformDragRefresh()
    {
        if (_resourcesDisposed)
            return;

        // The timer is created lazily as a 25 ms one-shot and reused for later drags until
        // StopTransformDragRefreshTimer discards it.
        if (_transformDragRefreshTimer == null) {
            _transformDragRefreshTimer = DispatcherQueue.CreateTimer();
            _transformDragRefreshTimer.Interval = TimeSpan.FromMilliseconds(25);
            _transformDragRefreshTimer.IsRepeating = false;
            _transformDragRefreshTimer.Tick += TransformDragRefreshTimer_Tick;
        }

        // If a tick is already pending, that tick covers this request too. Many pointer moves
        // within 25 ms therefore produce at most one repaint.
        if (!_transformDragRefreshTimer.IsRunning)
            _transformDragRefreshTimer.Start();
    }

    /// <summary>
    /// Repaints only while a drag or live edit is in progress and a frame has been marked dirty.
    /// Outside a drag, the dirty flag is dropped.
    /// </summary>
    private void TransformDragRefreshTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        if (_resourcesDisposed
            || (!_transformDragging && !_transformDragLive.IsActive)
        ) {
            _transformDragFrameDirty = false;
            return;
        }

        if (!_transformDragFrameDirty)
            return;

        // While a decode is busy, the timer is restarted to try again 25 ms later instead of
        // dropping the pending repaint.
        if (_decodeBusy) {
            sender.Start();

            return;
        }

        // The dirty flag is cleared before invalidating, so a move during the repaint marks the
        // frame dirty again.
        _transformDragFrameDirty = false;
        InvalidateCurrentFrame();
    }

    private void StopTransformDragRefreshTimer()
    {
        // The dirty flag is cleared even when no timer exists. The handler is unsubscribed and the
        // timer dropped, so the next drag builds a fresh one.
        _transformDragFrameDirty = false;

        if (_transformDragRefreshTimer == null)
            return;

        _transformDragRefreshTimer.Stop();
        _transformDragRefreshTimer.Tick -= TransformDragRefreshTimer_Tick;
        _transformDragRefreshTimer = null;
    }

    /// <summary>
    /// Ends a drag. commit picks both the live-edit outcome and the event. With a null
    /// releasePointer, all captures are released. disarmAfter also un-arms the clip. notify gates
    /// the events. resetHoverAndCursor can keep the hover and cursor when the clip stays armed.
    /// </summary>
    private void FinishTransformDrag(
        bool commit,
        Microsoft.UI.Xaml.Input.Pointer? releasePointer,
        bool disarmAfter,
        bool notify,
        bool resetHoverAndCursor = true
    ) {
        // Both values are read before any reset, because disarming clears the clip id and End
        // changes the live-edit state the event check depends on.
        var clipId = _armedTransformClipId;
        var wasActive = _transformDragLive.IsActive;

        // Drag state is cleared before the overlay resync at the end. The resync then draws the
        // resting state: current picture frame, brand stroke, and no guides or rotate feedback.
        _transformDragging = false;
        _transformDragKind = PreviewTransformHitKind.None;
        _transformDragHandle = PreviewTransformHandle.None;
        _transformDragStartTextStyle = null;
        _transformDragPointerId = 0;
        _transformSnapGuideX = null;
        _transformSnapGuideY = null;
        _transformRotateSnappedAngle = null;
        StopTransformDragRefreshTimer();

        if (releasePointer != null)
            PreviewCanvasGrid.ReleasePointerCapture(releasePointer);
        else
            PreviewCanvasGrid.ReleasePointerCaptures();

        if (wasActive)
            _transformDragLive.End(commit);

        if (disarmAfter) {
            _armedTransformClipId = null;
            _hasLastPreviewHoverPoint = false;
            DetachTransformModifierTracking();
        }

        // Disarming always clears the hover. Otherwise it is cleared only when the caller asks.
        if (disarmAfter || resetHoverAndCursor) {
            _hoveredTransformKind = PreviewTransformHitKind.None;
            _hoveredTransformHandle = PreviewTransformHandle.None;
            ResetPreviewCursor();
        }

        SyncTransformOverlay();

        // Events fire only for a notifying finish of an edit that actually went live on a known
        // clip. A press that never started a live edit raises nothing.
        if (!notify || !wasActive || string.IsNullOrEmpty(clipId))
            return;

        if (commit)
            ClipTransformCommitted?.Invoke(this, clipId);
        else
            ClipTransformCanceled?.Invoke(this, clipId);
    }

    /// <summary>
    /// Rebuilds the overlay from the current session state, or hides it. It may also disarm the
    /// clip when transform editing no longer applies.
    /// </summary>
    private void SyncTransformOverlay()
    {
        if (TransformOverlay == null)
            return;

        if (!_tabs.IsTimeline
            || IsCaptionOverlayActive
            || _session == null
            || string.IsNullOrEmpty(_armedTransformClipId)
        ) {
            // Disarming is skipped while a drag or live edit is running, so a mode change mid-drag
            // hides the visuals but leaves the drag state for FinishTransformDrag to settle.
            if (!_transformDragging && !_transformDragLive.IsActive) {
                _armedTransformClipId = null;
                _hoveredTransformKind = PreviewTransformHitKind.None;
                _hoveredTransformHandle = PreviewTransformHandle.None;
                _hasLastPreviewHoverPoint = false;
                DetachTransformModifierTracking();
                ResetPreviewCursor();
            }

            HideTransformOverlayVisuals();

            return;
        }

        var viewW = PreviewCanvasGrid.ActualWidth;
        var viewH = PreviewCanvasGrid.ActualHeight;

        if (viewW <= 0 || viewH <= 0) {
            HideTransformOverlayVisuals();
            return;
        }

        var timeline = _session.ActiveTimeline;
        // During a drag, the frame captured at drag start keeps the box on the same frame while
        // the playhead's decoded frame may lag.
        var pictureFrame = _transformDragging
            ? _transformDragPictureFrame
            : CurrentPictureFrame(timeline);
        var sizeResolver = CreateTransformSourceSizeResolver(_session);

        if (PreviewHitTester.TryGetOverlayBox(
            timeline,
            _armedTransformClipId,
            pictureFrame,
            viewW,
            viewH,
            sizeResolver
        ) is not { } overlayBox) {
            // Same conditional disarm as above when the clip has no box at this frame. Snap and
            // rotate feedback are cleared in every case, so they cannot reappear on the next
            // render.
            if (!_transformDragging && !_transformDragLive.IsActive) {
                _armedTransformClipId = null;
                _hoveredTransformKind = PreviewTransformHitKind.None;
                _hoveredTransformHandle = PreviewTransformHandle.None;
                _hasLastPreviewHoverPoint = false;
                DetachTransformModifierTracking();
                ResetPreviewCursor();
            }

            _transformSnapGuideX = null;
            _transformSnapGuideY = null;
            _transformRotateSnappedAngle = null;
            HideTransformOverlayVisuals();

            return;
        }

        RenderTransformOverlayBox(overlayBox);
    }

    /// <summary>
    /// Draws the overlay for one box, always starting from an empty child list so no stale handles
    /// or guides remain.
    /// </summary>
    private void RenderTransformOverlayBox(PreviewOverlayBox box)
    {
        if (TransformOverlay == null)
            return;

        var viewW = PreviewCanvasGrid.ActualWidth;
        var viewH = PreviewCanvasGrid.ActualHeight;
        if (viewW <= 0 || viewH <= 0 || box.Letterbox.IsEmpty) {
            HideTransformOverlayVisuals();
            return;
        }
        TransformOverlay.Children.Clear();

        // Clips to the canvas so handles, guides or badges near the edges never draw outside the
        // preview.
        TransformOverlay.Clip = new RectangleGeometry {
            Rect = new Rect(0.0, 0.0, viewW, viewH)
        };

        var letterbox = box.Letterbox;

        // Snap guides exist only while dragging. Their positions are fractions of the letterbox,
        // and each 1 px line is centred on that fraction and clamped inside it.
        if (_transformDragging) {
            var snapGuideThickness = 1.0;

            if (_transformSnapGuideX is { } guideNX) {
                // Example: letterbox X = 100, Width = 800 and guide 0.5 give 100 + 400 − 0.5 =
                // 499.5, which falls inside the clamp range [100, 899].
                var guideX = Math.Clamp(
                    letterbox.X + guideNX * letterbox.Width - snapGuideThickness / 2,
                    letterbox.X,
                    Math.Max(letterbox.X, letterbox.Right - snapGuideThickness)
                );
                var vertical = new Border {
                    Width = snapGuideThickness,
                    Height = letterbox.Height,
                    Background = Theme.AppTheme.Accent.TimecodeBrush,
                    Opacity = 0.8,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(vertical, guideX);
                Canvas.SetTop(vertical, letterbox.Y);
                TransformOverlay.Children.Add(vertical);
            }

            if (_transformSnapGuideY is { } guideNY) {
                var guideY = Math.Clamp(
                    letterbox.Y + guideNY * letterbox.Height - snapGuideThickness / 2,
                    letterbox.Y,
                    Math.Max(letterbox.Y, letterbox.Bottom - snapGuideThickness)
                );
                var horizontal = new Border {
                    Width = letterbox.Width,
                    Height = snapGuideThickness,
                    Background = Theme.AppTheme.Accent.TimecodeBrush,
                    Opacity = 0.8,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(horizontal, letterbox.X);
                Canvas.SetTop(horizontal, guideY);
                TransformOverlay.Children.Add(horizontal);
            }
        }

        // The outline is at least 3 px in each dimension, so a zero-size box still shows. It
        // rotates about its centre, and rotations below 0.000001 degrees get no transform.
        var thickness = 1.5;
        var ovWidth = Math.Max(thickness * 2, box.Width);
        var ovHeight = Math.Max(thickness * 2, box.Height);
        var strokeBrush = _transformDragging
            ? Theme.AppTheme.Accent.ReadableBrush
            : Theme.AppTheme.Accent.BrandBrush;
        var outline = new Border {
            Width = ovWidth,
            Height = ovHeight,
            BorderBrush = strokeBrush,
            BorderThickness = new Thickness(thickness),
            Background = null,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = Math.Abs(box.RotationDegrees) > 0.000001
                ? new RotateTransform { Angle = box.RotationDegrees }
                : null
        };

        Canvas.SetLeft(outline, box.CenterX - ovWidth / 2);
        Canvas.SetTop(outline, box.CenterY - ovHeight / 2);
        TransformOverlay.Children.Add(outline);

        // Only resize handles are highlighted: the dragged handle while dragging, otherwise the
        // hovered one. Move and rotate highlight nothing.
        var activeHandle = _transformDragging
            ? (_transformDragKind == PreviewTransformHitKind.Resize
                ? _transformDragHandle
                : PreviewTransformHandle.None)
            : (_hoveredTransformKind == PreviewTransformHitKind.Resize
                ? _hoveredTransformHandle
                : PreviewTransformHandle.None);

        foreach (var point in PreviewTransformHandles.GetHandlePoints(
            box,
            viewW,
            viewH,
            4
        )) {
            var isActive = point.Handle == activeHandle;
            var marker = new Ellipse {
                Width = 8,
                Height = 8,
                Fill = isActive ? Theme.AppTheme.Accent.BrandBrush : Theme.AppTheme.Text.PrimaryBrush,
                Stroke = isActive ? Theme.AppTheme.Text.PrimaryBrush : strokeBrush,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            };

            // Each 8 px marker is shifted by half its size so it sits centred on the handle point.
            Canvas.SetLeft(marker, point.X - 4);
            Canvas.SetTop(marker, point.Y - 4);
            TransformOverlay.Children.Add(marker);
        }

        // Rotate feedback is added after the handles, so it draws above them.
        if (_transformDragging && _transformDragKind == PreviewTransformHitKind.Rotate) {
            RenderTransformRotateFeedback(viewW, viewH);
        }

        // The help text lists the interactions only while the overlay is visible.
        // HideTransformOverlayVisuals swaps in a shorter text.
        TransformOverlay.Visibility = Visibility.Visible;
        AutomationProperties.SetHelpText(
            TransformOverlay,
            "Direct transform active. Drag to position, drag any of the 8 handles to resize, drag outside any corner (or hold Ctrl on a corner) to rotate, hold Shift to snap rotation to 15 degrees, hold Alt to disable snapping, press Escape to dismiss. Not included in export or capture."
        );
    }

    /// <summary>
    /// Pivot ring + tick marks while rotating, plus a floating angle readout near the pointer.
    /// </summary>
    private void RenderTransformRotateFeedback(double viewW, double viewH)
    {
        if (TransformOverlay == null)
            return;

        var pivotX = _transformRotatePivotX;
        var pivotY = _transformRotatePivotY;
        var snapped = _transformRotateSnappedAngle is not null;
        var feedbackBrush = snapped
            ? Theme.AppTheme.Accent.ReadableBrush
            : Theme.AppTheme.Text.PrimaryBrush;

        // The pivot cross is drawn only when the pivot is finite and within a small margin of the
        // canvas. The angle badge is drawn in every case.
        if (double.IsFinite(pivotX)
            && double.IsFinite(pivotY)
            && pivotX >= -14
            && pivotX <= viewW + TransformPivotTickSpan
            && pivotY >= -14
            && pivotY <= viewH + TransformPivotTickSpan
        ) {
            // Wide base-toned ticks go down first, then thin ticks in the feedback colour on top,
            // giving an outlined cross. A halo and the ring follow in the same layering order.
            var tickThickness = 1.0;
            var tickLength = TransformPivotTickSpan;

            var tickH = new Border {
                Width = tickLength,
                Height = tickThickness * 3,
                Background = Theme.AppTheme.Background.BaseBrush,
                Opacity = 0.7,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(tickH, pivotX - 7);
            Canvas.SetTop(tickH, pivotY - tickThickness * 3 / 2);
            TransformOverlay.Children.Add(tickH);

            var tickV = new Border {
                Width = tickThickness * 3,
                Height = tickLength,
                Background = Theme.AppTheme.Background.BaseBrush,
                Opacity = 0.7,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(tickV, pivotX - tickThickness * 3 / 2);
            Canvas.SetTop(tickV, pivotY - 7);
            TransformOverlay.Children.Add(tickV);

            // Base-toned halo behind the pivot ring for contrast.
            var halo = new Border {
                Width = 12,
                Height = 12,
                CornerRadius = Theme.AppTheme.CornerRadius.Md,
                BorderBrush = Theme.AppTheme.Background.BaseBrush,
                BorderThickness = new Thickness(2),
                Opacity = 0.7,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(halo, pivotX - 6);
            Canvas.SetTop(halo, pivotY - 6);
            TransformOverlay.Children.Add(halo);

            var tickCrossH = new Border {
                Width = tickLength,
                Height = tickThickness,
                Background = feedbackBrush,
                Opacity = 0.8,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(tickCrossH, pivotX - 7);
            Canvas.SetTop(tickCrossH, pivotY - tickThickness / 2);
            TransformOverlay.Children.Add(tickCrossH);

            var tickCrossV = new Border {
                Width = tickThickness,
                Height = tickLength,
                Background = feedbackBrush,
                Opacity = 0.8,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(tickCrossV, pivotX - tickThickness / 2);
            Canvas.SetTop(tickCrossV, pivotY - 7);
            TransformOverlay.Children.Add(tickCrossV);

            var pivotRing = new Border {
                Width = TransformPivotRingSize,
                Height = TransformPivotRingSize,
                CornerRadius = Theme.AppTheme.CornerRadius.Md,
                BorderBrush = feedbackBrush,
                BorderThickness = new Thickness(1.5),
                Opacity = 1.0,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(pivotRing, pivotX - 5);
            Canvas.SetTop(pivotRing, pivotY - 5);
            TransformOverlay.Children.Add(pivotRing);
        }

        // When the angle is snapped, the badge text and border switch to accent colours, so
        // snapping is visible without reading the number.
        var label = PreviewTransformRotate.FormatAngleBadge(_transformRotateCurrentDegrees, snapped);
        var text = new TextBlock {
            Text = label,
            FontFamily = Theme.AppTheme.FontFamily.Mono,
            FontSize = 11,
            Foreground = snapped
                ? Theme.AppTheme.Accent.ReadableBrush
                : Theme.AppTheme.Text.PrimaryBrush,
            IsHitTestVisible = false
        };

        var badge = new Border {
            Background = Theme.AppTheme.Background.OverlayPillBrush,
            BorderBrush = snapped
                ? Theme.AppTheme.Accent.BrandBrush
                : Theme.AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = Theme.AppTheme.CornerRadius.XsSm,
            Padding = Theme.AppTheme.Padding.SmXxs,
            Child = text,
            IsHitTestVisible = false
        };

        // The badge is not yet in layout, so it is measured with unlimited space to learn its
        // natural size before it is placed.
        badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var pillOffsetX = TransformAnglePillOffsetX;
        var pillOffsetY = TransformAnglePillOffsetY;
        var badgeW = Math.Max(pillOffsetY, badge.DesiredSize.Width);
        var badgeH = Math.Max(pillOffsetX, badge.DesiredSize.Height);
        const double edgeMargin = 4;
        // The badge stays 4 px inside the canvas. Math.Max keeps the upper bound from falling
        // below the lower one, which Math.Clamp would reject. For example, viewW = 50 and badgeW =
        // 60 give −14, raised to 4, so the badge pins at x = 4.
        var badgeX = Math.Clamp(_transformRotatePointerPos.X + pillOffsetX, edgeMargin, Math.Max(edgeMargin, viewW - badgeW - edgeMargin));
        var badgeY = Math.Clamp(_transformRotatePointerPos.Y - pillOffsetY, edgeMargin, Math.Max(edgeMargin, viewH - badgeH - edgeMargin));

        Canvas.SetLeft(badge, badgeX);
        Canvas.SetTop(badge, badgeY);
        TransformOverlay.Children.Add(badge);
    }

    /// <summary>
    /// Empties and collapses the overlay and restores the passive help text. This is the shared
    /// exit for every case where no box can be drawn.
    /// </summary>
    private void HideTransformOverlayVisuals()
    {
        if (TransformOverlay == null)
            return;

        TransformOverlay.Children.Clear();
        TransformOverlay.Visibility = Visibility.Collapsed;
        AutomationProperties.SetHelpText(
            TransformOverlay,
            "Direct clip placement overlay. Not included in export or capture."
        );
    }

    /// <summary>
    /// Listens for key changes on the window's root content with handledEventsToo. Modifier presses
    /// are then seen even when another element has already handled them.
    /// </summary>
    private void EnsureTransformModifierTracking()
    {
        var host = XamlRoot?.Content;

        // Does nothing without a root or when already attached to this root. A new root first
        // detaches the old one, so there is never more than one subscription.
        if (host == null || ReferenceEquals(_transformModifierHost, host))
            return;

        DetachTransformModifierTracking();
        // The delegates are created once and reused, so detaching can remove exactly the instances
        // that were added.
        _transformModifierKeyDownHandler ??= OnTransformModifierKeyChanged;
        _transformModifierKeyUpHandler ??= OnTransformModifierKeyChanged;
        host.AddHandler(
            UIElement.KeyDownEvent,
            _transformModifierKeyDownHandler,
            handledEventsToo: true
        );
        host.AddHandler(
            UIElement.KeyUpEvent,
            _transformModifierKeyUpHandler,
            handledEventsToo: true
        );
        _transformModifierHost = host;
    }
}
