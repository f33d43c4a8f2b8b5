/*
 * Drives the preview canvas's transform overlay and the caption overlay drag. A double-tap
 * hit-tests clips at the picture frame under the playhead and arms one clip. A left press on that
 * clip's overlay box then starts a move, resize or rotate drag and copies the start geometry into
 * fields. Each pointer move passes those fields to a PreviewTransformDrag, Resize or Rotate
 * helper, writes the result into the clip's keyframes through the _transformDragLive Mutate call
 * and refreshes the preview. Release, cancel, capture loss, Escape, pause or disarming end the
 * drag through FinishTransformDrag.
 */
using System;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Windows.Foundation;
using Dalrenor.Core.Session;
using Dalrenor.App.ViewModels;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl : UserControl
{
    /// <summary>
    /// The setter saves the guides through PreviewGuideStore and then redraws them. Only assigning
    /// a new state saves it; editing the object returned by the getter skips both steps.
    /// </summary>
    internal PreviewGuideState Guides
    {
        get => _guides;
        private set
        {
            _guides = value;
            PreviewGuideStore.Save(value, null);
            RedrawGuides();
        }
    }

    /// <summary>True while a transform-overlay drag is in progress (preview or mutation pending).</summary>
    public bool IsTransformDragActive => _transformDragging || _transformDragLive.IsActive;

    /// <summary>Clip id with the two-tap transform overlay armed (null when inactive).</summary>
    public string? ArmedTransformClipId => _armedTransformClipId;

    /// <summary>
    /// True only when the caption overlay exists and is visible. Double-tap, press and hover then
    /// leave the transform handles alone, so the two overlays do not act on the same pointer input.
    /// </summary>
    private bool IsCaptionOverlayActive
    {
        get
        {
            var overlay = _captionOverlay;
            return overlay is { Visibility: Visibility.Visible };
        }
    }

    /// <summary>
    /// Handle Escape for transform mode. Returns true when the key was consumed.
    /// </summary>
    public bool TryHandleEscape()
    {
        // An in-flight drag comes first, and Escape ends it with false in the commit slot. Only a
        // later Escape, with no drag running, disarms the overlay. Returning false lets the caller
        // route the key elsewhere.
        if (_transformDragging || _transformDragLive.IsActive)
        {
            FinishTransformDrag(false, null, false, true);
            return true;
        }

        if (!string.IsNullOrEmpty(_armedTransformClipId))
        {
            DisarmTransformOverlay();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pause/resume path: finish an in-flight transform drag without disarming the overlay.
    /// </summary>
    public void EndPendingTransformDrag(bool commit)
    {
        // Does nothing when no drag is in flight. Otherwise the commit flag goes straight through
        // as the first argument of FinishTransformDrag.
        if (!_transformDragging && !_transformDragLive.IsActive)
            return;
        FinishTransformDrag(commit, null, false, false, true);
    }

    /// <summary>
    /// Disarm the transform overlay and end any in-flight transform drag.
    /// Hides the overlay visuals; no effect when not armed.
    /// </summary>
    public void DisarmTransformOverlay()
    {
        // With a drag in flight, FinishTransformDrag runs and the method returns at once. The
        // field resets below run only when no drag was active.
        if (_transformDragging || _transformDragLive.IsActive)
        {
            FinishTransformDrag(false, null, true, true);
            return;
        }

        _armedTransformClipId = null;
        _transformDragKind = PreviewTransformHitKind.None;
        _transformDragHandle = PreviewTransformHandle.None;
        _hoveredTransformKind = PreviewTransformHitKind.None;
        _hoveredTransformHandle = PreviewTransformHandle.None;
        _transformDragStartTextStyle = null;
        _transformSnapGuideX = null;
        _transformSnapGuideY = null;
        _transformRotateSnappedAngle = null;
        _hasLastPreviewHoverPoint = false;
        DetachTransformModifierTracking();
        ResetPreviewCursor();
        HideTransformOverlayVisuals();
    }
    /// <summary>
    /// The overlay box is placed in container coordinates, so it is re-synced after the guides on
    /// every size change.
    /// </summary>
    private void PreviewCanvasGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        GuideOverlay_SizeChanged(sender, e);
        SyncTransformOverlay();
    }

    private void OnTransformMonitorChanged()
    {
        // Overlay is Timeline-only — stop tracking when leaving the tab.
        if (!_tabs.IsTimeline)
        {
            DisarmTransformOverlay();
            return;
        }

        // Still in the Timeline — re-sync the overlay with the new letterbox rect.
        SyncTransformOverlay();
    }

    /// <summary>
    /// Maps the playhead through TimelineGeometry against the timeline's total frame count.
    /// Hit-testing, box lookup and keyframe writes all use this frame, so they stay in agreement.
    /// </summary>
    private int CurrentPictureFrame(Timeline timeline) =>
        TimelineGeometry.MonitorPictureFrame(PlayheadFrame, timeline.TotalFrames);

    /// <summary>
    /// Source-dimension resolver used by the transform hit-test, resize and snap chain.
    /// </summary>
    private static Func<Clip, (int W, int H)?> CreateTransformSourceSizeResolver(ProjectSession session) =>
        PreviewHitTester.CreateSourceSizeResolver(session.Resolver, SessionTimelineLookup.For(session));

    private void PreviewCanvasGrid_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (HandlePreviewDoubleTap(e.GetPosition(PreviewCanvasGrid)))
            e.Handled = true;
    }

    /// <summary>
    /// Arms the clip under the pointer. It returns false, leaving the event unhandled, off the
    /// Timeline tab, while the caption overlay is visible, with no session, or before layout gives
    /// the canvas a non-zero size.
    /// </summary>
    private bool HandlePreviewDoubleTap(Point pos)
    {
        if (!_tabs.IsTimeline) return false;
        if (IsCaptionOverlayActive) return false;
        if (_session is null) return false;
        var containerW = PreviewCanvasGrid.ActualWidth;
        var containerH = PreviewCanvasGrid.ActualHeight;
        if (containerW <= 0 || containerH <= 0) return false;
        var timeline = _session.ActiveTimeline;
        var pictureFrame = CurrentPictureFrame(timeline);
        var sourceSize = CreateTransformSourceSizeResolver(_session);
        var hitId = PreviewHitTester.HitTest(timeline, pictureFrame, pos.X, pos.Y,
            containerW, containerH, sourceSize);
        if (string.IsNullOrEmpty(hitId))
        {
            // Empty canvas → dismiss any armed overlay.
            DisarmTransformOverlay();
            return false;
        }

        // A drag still running on the previously armed clip is finished before the armed id
        // changes, so its mutation stays on the clip where it started.
        if (_transformDragging || _transformDragLive.IsActive)
            FinishTransformDrag(true, null, false, true, true);
        // Clears drag, hover and snap state left from the previous clip, so the new clip's overlay
        // starts with no stale handle highlight or guides.
        _armedTransformClipId = hitId;
        _transformDragKind = PreviewTransformHitKind.None;
        _transformDragHandle = PreviewTransformHandle.None;
        _hoveredTransformKind = PreviewTransformHitKind.None;
        _hoveredTransformHandle = PreviewTransformHandle.None;
        _transformSnapGuideX = null;
        _transformSnapGuideY = null;
        _transformRotateSnappedAngle = null;
        // Modifier tracking starts here and is detached in DisarmTransformOverlay. The hover
        // update at the tapped point highlights any handle under the cursor at once.
        EnsureTransformModifierTracking();
        SyncTransformOverlay();
        UpdateTransformHover(pos);
        ClipTransformActivated?.Invoke(this, hitId);
        return true;
    }

    private void PreviewCanvasGrid_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(PreviewCanvasGrid);
        if (!point.Properties.IsLeftButtonPressed)
            return;
        if (HandleTransformPointerPress(point.Position, e.Pointer))
            e.Handled = true;
    }

    /// <summary>
    /// Starts a drag when the press lands on an interactive part of the armed clip's overlay box.
    /// ctrlOverride lets a caller supply a Ctrl state captured earlier; otherwise the state is read
    /// once here and used by both hit tests so they agree.
    /// </summary>
    private bool HandleTransformPointerPress(Point pos, Pointer? pointer,
        bool? ctrlOverride = null)
    {
        if (!_tabs.IsTimeline) return false;
        if (IsCaptionOverlayActive) return false;
        if (_session is null) return false;
        if (string.IsNullOrEmpty(_armedTransformClipId)) return false;
        var containerW = PreviewCanvasGrid.ActualWidth;
        var containerH = PreviewCanvasGrid.ActualHeight;
        if (containerW <= 0 || containerH <= 0) return false;
        var timeline = _session.ActiveTimeline;
        var pictureFrame = CurrentPictureFrame(timeline);
        var sourceSize = CreateTransformSourceSizeResolver(_session);
        var box = PreviewHitTester.TryGetOverlayBox(timeline, _armedTransformClipId,
            pictureFrame, containerW, containerH, sourceSize);
        // When the armed clip has no overlay box at this picture frame, the overlay is dismissed
        // and the press is left unhandled.
        if (box is null)
        {
            DisarmTransformOverlay();
            return false;
        }
        // A caller may pass the Ctrl state captured before earlier awaited work.
        var ctrl = ctrlOverride ?? IsControlKeyDown();
        var armedHit = PreviewTransformHandles.HitTestInteraction(
            box.Value, pos.X, pos.Y, TransformPivotRingSize, 28, containerW, containerH, 4, ctrl);
        if (armedHit.Kind == PreviewTransformHitKind.None)
        {
            // Clicking the background of a clip doesn't drag — treat as deselect.
            DisarmTransformOverlay();
            return false;
        }
        // Pause playback before the drag mutates the clip.
        if (IsPlaying)
        {
            PauseTransport();
        }
        // Drag-start listeners may change the session or overlay; re-read before using them.
        ClipTransformDragStarting?.Invoke(this, EventArgs.Empty);
        // If a listener cleared the session or disarmed the overlay, the press is dropped before
        // any drag state is touched.
        if (_session is null || string.IsNullOrEmpty(_armedTransformClipId))
            return false;
        timeline = _session.ActiveTimeline;
        pictureFrame = CurrentPictureFrame(timeline);
        sourceSize = CreateTransformSourceSizeResolver(_session);
        var clip = FindTimelineClip(_armedTransformClipId);
        if (clip is null)
        {
            DisarmTransformOverlay();
            return false;
        }
        // The box is rebuilt from the timeline and frame read again above, because drag-start
        // listeners may have changed either.
        box = PreviewHitTester.TryGetOverlayBox(timeline, _armedTransformClipId,
            pictureFrame, containerW, containerH, sourceSize);
        if (box is null)
        {
            DisarmTransformOverlay();
            return false;
        }
        var liveHit = PreviewTransformHandles.HitTestInteraction(
            box.Value, pos.X, pos.Y, TransformPivotRingSize, 28, containerW, containerH, 4, ctrl);
        // The first hit test matched, but the rebuilt box no longer lies under the pointer. The
        // overlay and hover are refreshed instead of starting a drag, and the press stays
        // unhandled.
        if (liveHit.Kind == PreviewTransformHitKind.None)
        {
            SyncTransformOverlay();
            UpdateTransformHover(pos, ctrlOverride);
            return false;
        }
        // Snapshots the start values. Move and resize compute each step from these plus the total
        // pointer delta, not from the previous step.
        var startTransform = clip.TransformAt(pictureFrame);
        _transformDragging = true;
        _transformDragKind = liveHit.Kind;
        _transformDragHandle = liveHit.Handle;
        _hoveredTransformKind = liveHit.Kind;
        _hoveredTransformHandle = liveHit.Handle;
        // A press without a pointer records id 0. Move, release, cancel and capture-loss events
        // are compared against this id.
        _transformDragPointerId = pointer?.PointerId ?? 0;
        _transformDragStartPoint = pos;
        _transformDragStartCenterX = startTransform.CenterX;
        _transformDragStartCenterY = startTransform.CenterY;
        _transformDragStartBaseWidth = box.Value.BaseWidth;
        _transformDragStartBaseHeight = box.Value.BaseHeight;
        _transformDragEffectiveWidth = box.Value.EffectiveWidth;
        _transformDragEffectiveHeight = box.Value.EffectiveHeight;
        _transformDragRotation = box.Value.RotationDegrees;
        _transformDragVisualOffsetX = box.Value.VisualCenterOffsetX;
        _transformDragVisualOffsetY = box.Value.VisualCenterOffsetY;
        _transformDragLetterbox = box.Value.Letterbox;
        _transformDragPictureFrame = pictureFrame;
        _transformSnapGuideX = null;
        _transformSnapGuideY = null;
        _transformRotateSnappedAngle = null;
        _transformDragUsesTextFontScale = false;
        _transformDragStartFontScale = 1.0;
        _transformDragStartTextStyle = null;
        // Default scale-factor limits. A resize press replaces them in ConfigureResizeStartState.
        _transformDragMinScaleFactor = 0.05;
        _transformDragMaxScaleFactor = 4.0;
        // Rotation follows the pointer angle around a pivot fixed at press. The starting angle and
        // a zero unwrapped delta seed PreviewTransformRotate.Step, which carries both forward on
        // each move.
        if (liveHit.Kind == PreviewTransformHitKind.Rotate)
        {
            var (pivotX, pivotY) = PreviewTransformRotate.TransformPivot(box.Value);
            _transformRotatePivotX = pivotX;
            _transformRotatePivotY = pivotY;
            PreviewTransformRotate.TryComputePointerAngle(pivotX, pivotY, pos.X, pos.Y,
                out _transformRotateLastAngleRad);
            _transformRotateUnwrappedDelta = 0;
            _transformRotateCurrentDegrees = startTransform.Rotation;
            _transformRotatePointerPos = pos;
            ApplyRotatePreviewCursor(PreviewTransformHandles.RotateCursorBucketForCorner(
                liveHit.Handle, box.Value.RotationDegrees));
        }
        else if (liveHit.Kind == PreviewTransformHitKind.Resize)
        {
            // Sets the scale limits, and for text clips whether the drag edits font scale, before
            // the first move reads them.
            ConfigureResizeStartState(clip, timeline, startTransform, box.Value, sourceSize);
            ApplyPreviewCursor(PreviewTransformHandles.CursorForHandle(
                liveHit.Handle, box.Value.RotationDegrees));
        }
        else
        {
            ApplyPreviewCursor(PreviewTransformCursor.Move);
        }

        // Capture keeps move and release events coming to the canvas if the pointer leaves it
        // mid-drag. A call without a pointer skips capture.
        if (pointer is not null)
            PreviewCanvasGrid.CapturePointer(pointer);
        RenderTransformOverlayBox(box.Value);
        return true;
    }

    private void PreviewCanvasGrid_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // During a drag, only the pointer that started it moves the clip. The tab, caption and
        // session checks are skipped because the press already passed them.
        if (_transformDragging)
        {
            if (e.Pointer.PointerId != _transformDragPointerId) return;
            ApplyTransformDragMove(e.GetCurrentPoint(PreviewCanvasGrid).Position);
            e.Handled = true;
            return;
        }
        if (!_tabs.IsTimeline) return;
        if (IsCaptionOverlayActive) return;
        if (_session is null) return;
        if (string.IsNullOrEmpty(_armedTransformClipId)) return;
        UpdateTransformHover(e.GetCurrentPoint(PreviewCanvasGrid).Position);
    }

    private void PreviewCanvasGrid_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Forgets the last hover point. During a drag the cursor and highlight stay as they are;
        // otherwise a handle highlight is cleared, and the overlay is redrawn only if one was
        // shown.
        _hasLastPreviewHoverPoint = false;
        if (_transformDragging) return;
        if (_hoveredTransformKind != PreviewTransformHitKind.None
            || _hoveredTransformHandle != PreviewTransformHandle.None)
        {
            _hoveredTransformKind = PreviewTransformHitKind.None;
            _hoveredTransformHandle = PreviewTransformHandle.None;
            SyncTransformOverlay();
        }
        ResetPreviewCursor();
    }

    private void PreviewCanvasGrid_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_transformDragging) return;
        if (e.Pointer.PointerId != _transformDragPointerId) return;
        // The release point is applied as one last move before finishing. A pointer that moved
        // after its last move event still lands where it was let go.
        var current = e.GetCurrentPoint(PreviewCanvasGrid).Position;
        ApplyTransformDragMove(current);
        FinishTransformDrag(true, e.Pointer, false, true, false);
        UpdateTransformHover(current);
        e.Handled = true;
    }

    private void PreviewCanvasGrid_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        if (!_transformDragging) return;
        if (e.Pointer.PointerId != _transformDragPointerId) return;
        // A cancelled pointer ends the drag with false in the slot that EndPendingTransformDrag
        // fills with its commit flag.
        FinishTransformDrag(false, e.Pointer, false, true, true);
        e.Handled = true;
    }

    private void PreviewCanvasGrid_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (!_transformDragging) return;
        if (e.Pointer.PointerId != _transformDragPointerId) return;
        // Capture loss ends the drag like a cancel, but no pointer is passed because capture is
        // already gone.
        FinishTransformDrag(false, null, false, true, true);
    }

    /// <summary>
    /// Sends one pointer position to the active drag kind. The override arguments let a caller
    /// replay a move with modifier states captured earlier instead of reading the keyboard now.
    /// </summary>
    private void ApplyTransformDragMove(
        Point position,
        bool? altBypassOverride = null,
        bool? shiftSnapOverride = null)
    {
        if (!_transformDragging || _session is null)
            return;
        if (string.IsNullOrEmpty(_armedTransformClipId))
            return;
        // If the armed clip can no longer be found, the drag is ended instead of writing to it.
        var clip = FindTimelineClip(_armedTransformClipId);
        if (clip is null)
        {
            FinishTransformDrag(false, null, true, true);
            return;
        }
        if (_transformDragKind == PreviewTransformHitKind.Rotate)
        {
            ApplyTransformRotate(clip, position, shiftSnapOverride, altBypassOverride);
            return;
        }
        // Deltas are measured from the press point, not the last move. Until the live session
        // starts, moves under one pixel on both axes are ignored, so a click without motion opens
        // no mutation. For example, a delta of (0.6, -0.4) does nothing at first, but once live
        // any delta counts.
        var deltaX = position.X - _transformDragStartPoint.X;
        var deltaY = position.Y - _transformDragStartPoint.Y;
        if (!_transformDragLive.IsActive && Math.Abs(deltaX) < 1 && Math.Abs(deltaY) < 1)
            return;
        if (_transformDragKind == PreviewTransformHitKind.Resize)
        {
            ApplyTransformHandleResize(clip, deltaX, deltaY, altBypassOverride);
            return;
        }
        // Move writes only the center. The start center is offset by the delta, with snapping to
        // guides within 8 pixels unless Alt is held or the override bypasses it.
        var result = PreviewTransformDrag.Compute(
            _transformDragStartCenterX,
            _transformDragStartCenterY,
            _transformDragEffectiveWidth,
            _transformDragEffectiveHeight,
            _transformDragRotation,
            deltaX,
            deltaY,
            _transformDragLetterbox,
            bypassSnap: altBypassOverride ?? IsAltKeyDown(),
            snapThresholdPixels: 8,
            visualCenterOffsetX: _transformDragVisualOffsetX,
            visualCenterOffsetY: _transformDragVisualOffsetY);
        var start = clip.TransformAt(_transformDragPictureFrame);
        // Compared with the clip's current value at the drag frame, which already holds earlier
        // writes, so repeated moves to the same spot write nothing. A changed snap guide alone
        // only re-syncs the overlay.
        var hasPositionChange =
            Math.Abs(result.CenterX - start.CenterX) > 1e-9
            || Math.Abs(result.CenterY - start.CenterY) > 1e-9;
        var snapChanged =
            _transformSnapGuideX != result.SnapGuideX
            || _transformSnapGuideY != result.SnapGuideY;
        if (!hasPositionChange && !snapChanged)
            return;
        _transformSnapGuideX = result.SnapGuideX;
        _transformSnapGuideY = result.SnapGuideY;
        if (hasPositionChange)
        {
            // The live session opens on the first real change. Each write goes through Mutate and
            // is followed by a live preview refresh for the clip.
            if (!_transformDragLive.IsActive)
            {
                _transformDragLive.Begin(_session);
            }
            _transformDragLive.Mutate(() =>
                KeyframeCommands.WritePositionCenterInPlace(
                    clip, _transformDragPictureFrame, result.CenterX, result.CenterY));
            TriggerLiveTransformPreview(clip.Id);
            return;
        }

        SyncTransformOverlay();
    }

    private void ApplyTransformHandleResize(
        Clip clip,
        double dx,
        double dy,
        bool? altBypassOverride)
    {
        // Resizes from the grabbed handle using the start geometry and the scale limits captured
        // at press. Compute returns the new size, the new center, the scale factor relative to the
        // start, and any snap guides.
        var result = PreviewTransformResize.Compute(
            _transformDragHandle,
            _transformDragStartCenterX,
            _transformDragStartCenterY,
            _transformDragStartBaseWidth,
            _transformDragStartBaseHeight,
            _transformDragEffectiveWidth,
            _transformDragEffectiveHeight,
            _transformDragRotation,
            dx,
            dy,
            _transformDragLetterbox,
            _transformDragMinScaleFactor,
            _transformDragMaxScaleFactor,
            bypassSnap: altBypassOverride ?? IsAltKeyDown(),
            snapThresholdPixels: 8,
            visualCenterOffsetX: _transformDragVisualOffsetX,
            visualCenterOffsetY: _transformDragVisualOffsetY);
        var start = clip.TransformAt(_transformDragPictureFrame);
        // The target font scale is computed only for resizes that edit the font. It is 0
        // otherwise, and then nothing reads it.
        var targetFontScale = _transformDragUsesTextFontScale
            ? ComputeTargetTextFontScale(result.ScaleFactor)
            : 0.0;
        // Before the live session starts nothing has been written, so change is judged against the
        // start (scale factor 1 and the start center). Once live, the clip already holds earlier
        // writes, so the result is compared with its current width, height, center and font scale.
        var hasChange = _transformDragLive.IsActive
            ? Math.Abs(result.Width - start.Width) > 1e-9
                || Math.Abs(result.Height - start.Height) > 1e-9
                || Math.Abs(result.CenterX - start.CenterX) > 1e-9
                || Math.Abs(result.CenterY - start.CenterY) > 1e-9
                || (_transformDragUsesTextFontScale && Math.Abs(targetFontScale - ReadClipTextStyle(clip).FontScale) > 1e-9)
            : Math.Abs(result.ScaleFactor - 1) > 1e-9
                || Math.Abs(result.CenterX - _transformDragStartCenterX) > 1e-9
                || Math.Abs(result.CenterY - _transformDragStartCenterY) > 1e-9;
        var snapChanged =
            _transformSnapGuideX != result.SnapGuideX
            || _transformSnapGuideY != result.SnapGuideY;
        if (!hasChange && !snapChanged)
            return;

        _transformSnapGuideX = result.SnapGuideX;
        _transformSnapGuideY = result.SnapGuideY;
        if (hasChange)
        {
            if (!_transformDragLive.IsActive)
            {
                _transformDragLive.Begin(_session);
            }
            _transformDragLive.Mutate(() =>
            {
                // FontScale is set on the style captured at press and serialized back into the
                // clip. The base value lives in _transformDragStartFontScale, so changes do not
                // compound: start 1.5 at factor 2 gives 3.0 every time.
                if (_transformDragUsesTextFontScale)
                {
                    var style = _transformDragStartTextStyle ?? new TextStyle();
                    style.FontScale = targetFontScale;
                    clip.TextStyle = JsonSerializer.SerializeToElement(style, JsonOptions.ForProject);
                }
                // Size is written before position, both at the frame captured at press, inside one
                // Mutate call.
                KeyframeCommands.WriteScaleSizeInPlace(
                    clip, _transformDragPictureFrame, result.Width, result.Height);
                KeyframeCommands.WritePositionCenterInPlace(
                    clip, _transformDragPictureFrame, result.CenterX, result.CenterY);
            });
            TriggerLiveTransformPreview(clip.Id);
            return;
        }

        SyncTransformOverlay();
    }

    private void ApplyTransformRotate(
        Clip clip,
        Point position,
        bool? shiftSnapOverride,
        bool? altBypassOverride)
    {
        // Step takes the start rotation, the unwrapped delta and last pointer angle from the
        // previous step, and the Shift snap and Alt bypass states. The tracking values it returns
        // are stored below even when the rotation is unchanged.
        var result = PreviewTransformRotate.Step(
            _transformDragRotation,
            _transformRotateUnwrappedDelta,
            _transformRotateLastAngleRad,
            _transformRotatePivotX,
            _transformRotatePivotY,
            position.X,
            position.Y,
            shiftSnapOverride ?? IsShiftKeyDown(),
            altBypassOverride ?? IsAltKeyDown(),
            -360,
            360,
            3,
            15,
            6);
        _transformRotateUnwrappedDelta = result.UnwrappedDeltaDegrees;
        _transformRotateLastAngleRad = result.LastPointerAngleRadians;
        _transformRotatePointerPos = position;
        // The cursor follows the pointer angle, converted from radians to degrees (π/2 gives 90).
        // This is skipped while Step reports the pointer in its deadzone.
        if (!result.IsInDeadzone)
        {
            ApplyRotatePreviewCursor(
                PreviewTransformHandles.RotateCursorBucketForAngle(
                    result.LastPointerAngleRadians * 180.0 / Math.PI));
        }
        var start = clip.TransformAt(_transformDragPictureFrame);
        // Uses the same before/after rule as resize: compare against the start rotation until the
        // live session exists, and against the clip's current rotation after that.
        var hasChange = _transformDragLive.IsActive
            ? Math.Abs(result.RotationDegrees - start.Rotation) > 1e-9
            : Math.Abs(result.RotationDegrees - _transformDragRotation) > 1e-9;
        _transformRotateCurrentDegrees = result.RotationDegrees;
        _transformRotateSnappedAngle = result.SnappedAngleDegrees;
        if (hasChange)
        {
            if (!_transformDragLive.IsActive)
            {
                _transformDragLive.Begin(_session);
            }
            _transformDragLive.Mutate(() =>
                KeyframeCommands.WriteRotationInPlace(
                    clip, _transformDragPictureFrame, result.RotationDegrees));
            TriggerLiveTransformPreview(clip.Id);
        }
        // Unlike move and resize, rotate re-syncs the overlay after every step, so the angle and
        // snapped-angle state stored above always reach it.
        SyncTransformOverlay();
    }

    private void TriggerLiveTransformPreview(string clipId)
    {
        // Reads _decodeBusy before invalidating the frame. If a decode was already running, the
        // frame is marked dirty and a refresh is scheduled so the latest mutation is still decoded
        // afterward; otherwise the dirty flag is cleared.
        var wasBusy = _decodeBusy;
        // Bust the current preview frame; the decoder reads in-memory transform mutations.
        InvalidateCurrentFrame();
        if (wasBusy)
        {
            _transformDragFrameDirty = true;
            ScheduleTransformDragRefresh();
        }
        else
        {
            _transformDragFrameDirty = false;
        }
        ClipTransformPreviewing?.Invoke(this, clipId);
    }
    private void ConfigureResizeStartState(
        Clip clip,
        Timeline timeline,
        Transform startTransform,
        PreviewOverlayBox dragBox,
        Func<Clip, (int W, int H)?> sourceSize)
    {
        // Chooses the resize mode and limits. Text clips, meaning the text type or any non-audio
        // clip with text content, scale their font unless a scale track is active; other clips
        // derive the start scale from the source's fit size.
        var excludedFromText = clip.MediaType is ClipType.audio;
        if (!excludedFromText
            && (clip.MediaType == ClipType.text || !string.IsNullOrEmpty(clip.TextContent)))
        {
            var style = ReadClipTextStyle(clip);
            // A zero, negative, NaN or infinite stored font scale falls back to 1.0, so the limits
            // and target scale stay finite.
            var startFontScale = style.FontScale > 0 && double.IsFinite(style.FontScale) ? style.FontScale : 1.0;
            var scaleTrack = clip.ScaleTrack;
            // With an active scale track the font is left alone and only the limits change. The
            // start font scale is scaled by this frame's width over the base transform width; for
            // example, font 1.0 with widths 0.5 over 0.25 gives 2.0.
            if (scaleTrack is not null && scaleTrack.IsActive)
            {
                var perPictureStartFontScale = clip.Transform.Width > 1e-6
                    ? startFontScale * (startTransform.Width / clip.Transform.Width)
                    : startFontScale;
                var (perPictureMin, perPictureMax) = PreviewTransformResize.ComputeScaleBounds(
                    perPictureStartFontScale,
                    dragBox.BaseWidth,
                    dragBox.BaseHeight,
                    0.05,
                    4.0);
                _transformDragMinScaleFactor = perPictureMin;
                _transformDragMaxScaleFactor = perPictureMax;
            }
            else
            {
                // Without a scale track the drag edits the font scale. The parsed style and its
                // start value are kept for ComputeTargetTextFontScale and the Mutate call.
                _transformDragUsesTextFontScale = true;
                _transformDragStartFontScale = startFontScale;
                _transformDragStartTextStyle = style;
                var (boundsMin, boundsMax) = PreviewTransformResize.ComputeScaleBounds(
                    startFontScale,
                    dragBox.BaseWidth,
                    dragBox.BaseHeight,
                    0.05,
                    4.0);
                _transformDragMinScaleFactor = boundsMin;
                _transformDragMaxScaleFactor = boundsMax;
            }
        }
        else
        {
            // For non-text clips, the start scale factor is the box's base width over the width
            // LayoutEngine fits the source to on the timeline; for example, 0.5 over 1.0 gives
            // 0.5. An unknown or empty source, or a near-zero fit width, falls back to 1.
            var source = sourceSize(clip);
            var baseTransform = source is { W: > 0, H: > 0 } size
                ? LayoutEngine.FitTransform(size.W, size.H, timeline.Width, timeline.Height)
                : new Transform();
            var startScaleFactor = baseTransform.Width > 1e-6
                ? dragBox.BaseWidth / baseTransform.Width
                : 1;
            var (stockMin, stockMax) = PreviewTransformResize.ComputeScaleBounds(
                startScaleFactor,
                dragBox.BaseWidth,
                dragBox.BaseHeight,
                0.05,
                4.0);
            _transformDragMinScaleFactor = stockMin;
            _transformDragMaxScaleFactor = stockMax;
        }
    }

    private double ComputeTargetTextFontScale(double scaleFactor)
    {
        // Multiplies the start font scale by the resize factor and clamps it to [0.05, 4.0],
        // widened to include the start value so a font already outside that range is not forced
        // into it. For example, start 2.0 × 1.5 gives 3.0, and start 5.0 × 0.9 gives 4.5, which
        // stays because the maximum becomes 5.0.
        var minFontScale = Math.Min(0.05, _transformDragStartFontScale);
        var maxFontScale = Math.Max(4.0, _transformDragStartFontScale);
        var target = _transformDragStartFontScale * scaleFactor;
        return Math.Clamp(target, minFontScale, maxFontScale);
    }

    private static TextStyle ReadClipTextStyle(Clip clip)
    {
        // Returns a default style when the stored element is not a JSON object, when
        // deserialization yields null, or when the JSON is malformed. Callers always get an
        // instance.
        if (clip.TextStyle is not { ValueKind: JsonValueKind.Object } element)
            return new TextStyle();
        try
        {
            return JsonSerializer.Deserialize<TextStyle>(element.GetRawText(), JsonOptions.ForProject)
                ?? new TextStyle();
        }
        catch (JsonException)
        {
            return new TextStyle();
        }
    }
    private void CaptionOverlay_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // On capture loss during a caption drag, one final position event is sent with the current
        // center, or 0.5 and 0.9 when no transform is held. The drag then ends with commit false.
        if (!_captionOverlayDragging)
            return;
        CaptionOverlayPositionChanged?.Invoke(this, new CaptionOverlayPositionEventArgs(
            _captionOverlayTransform?.CenterX ?? 0.5,
            _captionOverlayTransform?.CenterY ?? 0.9,
            isFinal: true));
        EndCaptionOverlayDrag(commit: false);
    }

    /// <summary>
    /// Single source of truth for caption-overlay drag positioning. Both
    /// PointerMoved and PointerReleased call this with their respective
    /// "is this a final commit" flag — moved skips unchanged positions;
    /// released always emits so the canvas gets the final position even
    /// when the cursor halts before release.
    /// </summary>
    private void ApplyCaptionOverlayDrag(Point position, bool isFinal)
    {
        if (_captionOverlay is null || _captionOverlayTransform is null)
            return;
        // Deltas are divided by the content rect size, so an empty rect stops here. The results
        // are clamped to 0–1 before snapping; for example, width 400, origin 0.5 and delta 40 give
        // 0.6 before the snap.
        var (contentW, contentH, _, _) = CaptionOverlayContentRect();
        if (contentW <= 0 || contentH <= 0)
            return;
        var delta = new Point(position.X - _captionDragStart.X, position.Y - _captionDragStart.Y);
        var clampedX = CaptionOverlaySnap.Snap(Math.Clamp(_captionDragOriginX + delta.X / contentW, 0, 1));
        var clampedY = CaptionOverlaySnap.Snap(Math.Clamp(_captionDragOriginY + delta.Y / contentH, 0, 1));
        if (!isFinal && Math.Abs(clampedX - _captionOverlayTransform.CenterX) < 1e-9
            && Math.Abs(clampedY - _captionOverlayTransform.CenterY) < 1e-9)
            return;
        // The transform is updated in place before the refresh and the guides read it. Listeners
        // then receive the same clamped values.
        _captionOverlayTransform.CenterX = clampedX;
        _captionOverlayTransform.CenterY = clampedY;
        _captionOverlay.Refresh();
        ShowCaptionGuides(_captionOverlayTransform);
        CaptionOverlayPositionChanged?.Invoke(this, new CaptionOverlayPositionEventArgs(
            clampedX,
            clampedY,
            isFinal));
    }
}
