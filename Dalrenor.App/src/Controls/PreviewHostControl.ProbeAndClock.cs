/*
 * Runs three jobs for the preview host: it tracks modifier keys during transform gestures, runs a
 * file-based probe channel, and drives the playback transport. A repeating dispatcher timer polls
 * for a "<prefix>.cmd" file, reads it and deletes it. It then runs the command, which simulates
 * pointer input or UI actions, and writes a JSON "<prefix>.ack" snapshot of transform, overlay,
 * undo and tab state. The transport half builds or retunes the PlaybackClock and marshals its
 * frame and playing-state events onto the dispatcher. It also prerolls upcoming clips on the
 * thread pool and resets decode and audio state when the source changes. Both halves share
 * _session, _resourcesDisposed and the transform drag fields, and the probe must be started with
 * StartPreviewProbePoll before any command is picked up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.System;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;
using Dalrenor.App.Controls.Shared;
using System.Text.Json;
using System.Threading;
using Dalrenor.Core.Models;
using Dalrenor.Core.Preview;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.App;
using Dalrenor.Media.Playback;
using System.IO;

namespace Dalrenor.App.Controls
{
    public sealed partial class PreviewHostControl : UserControl
    {
        /// <summary>
        /// Removes the key handlers from the element they were attached to and clears the host. A
        /// second call returns at the first check. The handler fields themselves are kept.
        /// </summary>
        private void DetachTransformModifierTracking()
        {
            if (_transformModifierHost is null)
                return;
            if (_transformModifierKeyDownHandler is not null)
            {
                _transformModifierHost.RemoveHandler(
                    UIElement.KeyDownEvent,
                    _transformModifierKeyDownHandler);
            }
            if (_transformModifierKeyUpHandler is not null)
            {
                _transformModifierHost.RemoveHandler(
                    UIElement.KeyUpEvent,
                    _transformModifierKeyUpHandler);
            }
            _transformModifierHost = null;
        }

        /// <summary>
        /// Runs only while a clip is armed for transforming, so that pressing or releasing Ctrl,
        /// Shift or Alt refreshes the transform feedback without waiting for the pointer to move.
        /// </summary>
        private void OnTransformModifierKeyChanged(object sender, KeyRoutedEventArgs e)
        {
            if (_resourcesDisposed || string.IsNullOrEmpty(_armedTransformClipId))
                return;

            VirtualKey key = e.Key;
            // VirtualKey.Menu and its left and right variants are the Alt keys. Any other key
            // leaves the transform state untouched.
            if (key != VirtualKey.Control && key != VirtualKey.LeftControl
                && key != VirtualKey.RightControl
                && key != VirtualKey.Shift && key != VirtualKey.LeftShift
                && key != VirtualKey.RightShift
                && key != VirtualKey.Menu && key != VirtualKey.LeftMenu
                && key != VirtualKey.RightMenu)
            {
                return;
            }

            // While dragging, only a rotate drag is re-applied, using the last rotate pointer
            // position. The null overrides leave the choice of modifiers to
            // ApplyTransformDragMove. Move and scale drags change only on the next pointer move.
            if (_transformDragging)
            {
                if (_transformDragKind == PreviewTransformHitKind.Rotate)
                {
                    ApplyTransformDragMove(
                        _transformRotatePointerPos,
                        altBypassOverride: null,
                        shiftSnapOverride: null);
                }
                return;
            }

            // When no drag is active, hover is recomputed at the last recorded point so that the
            // hover kind and cursor follow the new modifier state. Without a recorded point there
            // is nothing to re-test.
            if (_hasLastPreviewHoverPoint)
                UpdateTransformHover(_lastPreviewHoverPoint);
        }

        /// <summary>
        /// True when either the generic Alt key or either side-specific Alt key reports down. The
        /// Shift and Control helpers below follow the same pattern.
        /// </summary>
        private static bool IsAltKeyDown()
        {
            return IsTransformKeyDown(VirtualKey.Menu)
                || IsTransformKeyDown(VirtualKey.LeftMenu)
                || IsTransformKeyDown(VirtualKey.RightMenu);
        }

        private static bool IsShiftKeyDown()
        {
            return IsTransformKeyDown(VirtualKey.Shift)
                || IsTransformKeyDown(VirtualKey.LeftShift)
                || IsTransformKeyDown(VirtualKey.RightShift);
        }

        private static bool IsControlKeyDown()
        {
            return IsTransformKeyDown(VirtualKey.Control)
                || IsTransformKeyDown(VirtualKey.LeftControl)
                || IsTransformKeyDown(VirtualKey.RightControl);
        }

        /// <summary>
        /// Reads the key state seen by the current thread and tests only the Down flag, so a Locked
        /// toggle state on its own does not count as pressed.
        /// </summary>
        private static bool IsTransformKeyDown(VirtualKey key)
        {
            var state = InputKeyboardSource.GetKeyStateForCurrentThread(key);
            return state.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        }

        /// <summary>
        /// Does nothing without a probe prefix. The timer comes from this control's
        /// DispatcherQueue, so each 80 ms tick runs on the UI thread and can touch controls
        /// directly.
        /// </summary>
        private void StartPreviewProbePoll()
        {
            if (string.IsNullOrWhiteSpace(PreviewProbePrefix))
                return;

            _previewProbeTimer = DispatcherQueue.CreateTimer();
            _previewProbeTimer.Interval = TimeSpan.FromMilliseconds(80);
            _previewProbeTimer.IsRepeating = true;
            _previewProbeTimer.Tick += PreviewProbeTimer_Tick;
            _previewProbeTimer.Start();
        }

        /// <summary>
        /// Stops the timer and unhooks the tick handler before dropping it, so a tick that is
        /// already queued cannot reach a released timer through the handler.
        /// </summary>
        private void StopPreviewProbePoll()
        {
            if (_previewProbeTimer is null)
                return;
            _previewProbeTimer.Stop();
            _previewProbeTimer.Tick -= PreviewProbeTimer_Tick;
            _previewProbeTimer = null;
        }

        /// <summary>
        /// Skips the tick while the previous command is still awaiting, which matters for capture
        /// because it can span several ticks. It also skips when the control is disposed or has no
        /// session or XamlRoot.
        /// </summary>
        private async void PreviewProbeTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            if (_resourcesDisposed || _previewProbeBusy || _session is null || XamlRoot is null)
                return;
            if (string.IsNullOrWhiteSpace(PreviewProbePrefix))
                return;

            var commandPath = PreviewProbePrefix + ".cmd";
            if (!File.Exists(commandPath))
                return;

            string commandLine;
            try
            {
                // The command file is deleted right after reading so each command runs once. An
                // IOException while reading or deleting abandons this tick.
                commandLine = File.ReadAllText(commandPath).Trim();
                File.Delete(commandPath);
            }
            catch (IOException)
            {
                return;
            }

            // Any exception from the command is turned into the ack's error text instead of
            // escaping this async void handler. The busy flag is cleared in finally so a failing
            // command does not block later ones.
            _previewProbeBusy = true;
            string? error = null;
            try
            {
                await ExecutePreviewProbeCommandAsync(commandLine);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                _previewProbeBusy = false;
            }

            // An ack is written after every command, with error null on success. The disposed
            // check runs after the await because disposal can happen while the command is in
            // flight.
            if (!_resourcesDisposed)
                WritePreviewProbeAck(error);
        }

        private async System.Threading.Tasks.Task ExecutePreviewProbeCommandAsync(string commandLine)
        {
            if (_session is null || string.IsNullOrWhiteSpace(commandLine))
                return;

            // A null separator splits on any whitespace, and empty entries are dropped. The
            // command word is lower-cased, so "Hover" and "hover" both match.
            var parts = commandLine.Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return;

            var command = parts[0].ToLowerInvariant();
            switch (command)
            {
                // Does nothing on purpose: its result is the ack that the tick writes afterwards.
                case "state":
                    return;
                case "undo":
                    InvokeProbeToolbarButton("Undo");
                    return;
                case "capture":
                {
                    // The path is cut from the raw line after the command word rather than taken
                    // from parts, so a path containing spaces survives. Surrounding quotes are
                    // stripped. For example, capture "C:\out dir\a.png" yields C:\out dir\a.png.
                    var outputPath = commandLine.Length > command.Length
                        ? commandLine.Substring(command.Length).Trim().Trim('"')
                        : string.Empty;
                    if (string.IsNullOrWhiteSpace(outputPath))
                        throw new ArgumentException("capture requires <outputPath>.");
                    await CaptureWindowAsync(outputPath);
                    return;
                }

                // Plain command names take coordinates from 0 to 1 across the letterboxed picture,
                // and the "-view" forms take pixel coordinates in the preview grid. Flags such as
                // ctrl, shift or alt may follow from the fourth token on, in any order.
                case "doubletap":
                {
                    var point = ProbeNormalizedToViewPoint(parts);
                    HandlePreviewDoubleTap(point);
                    return;
                }
                case "hover":
                {
                    var point = ProbeNormalizedToViewPoint(parts);
                    var ctrl = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    UpdateTransformHover(point, ctrl);
                    return;
                }
                case "hover-view":
                {
                    var point = ProbeViewPoint(parts);
                    var ctrl = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    UpdateTransformHover(point, ctrl);
                    return;
                }

                case "press":
                {
                    var point = ProbeNormalizedToViewPoint(parts);
                    var ctrl = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    HandleTransformPointerPress(point, null, ctrl);
                    return;
                }
                case "press-view":
                {
                    var point = ProbeViewPoint(parts);
                    var ctrl = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    HandleTransformPointerPress(point, null, ctrl);
                    return;
                }
                case "move":
                {
                    var point = ProbeNormalizedToViewPoint(parts);
                    var alt = parts.Length > 3 && ParseProbeAltFlag(parts, 3);
                    var shift = parts.Length > 3 && HasProbeFlag(parts, 3, "shift");
                    ApplyTransformDragMove(point, alt, shift);
                    return;
                }
                case "move-view":
                {
                    var point = ProbeViewPoint(parts);
                    var alt = parts.Length > 3 && ParseProbeAltFlag(parts, 3);
                    var shift = parts.Length > 3 && HasProbeFlag(parts, 3, "shift");
                    ApplyTransformDragMove(point, alt, shift);
                    return;
                }

                // A release outside a drag does nothing. Inside a drag, the final position is
                // applied with the release modifiers before the drag is finished, and hover is
                // then refreshed at the release point.
                case "release":
                {
                    var point = ProbeNormalizedToViewPoint(parts);
                    var altOnRelease = parts.Length > 3 && ParseProbeAltFlag(parts, 3);
                    var shiftOnRelease = parts.Length > 3 && HasProbeFlag(parts, 3, "shift");
                    var ctrlOnRelease = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    if (_transformDragging)
                    {
                        ApplyTransformDragMove(point, altOnRelease, shiftOnRelease);
                        FinishTransformDrag(true, null, false, true, false);
                        UpdateTransformHover(point, ctrlOnRelease);
                    }
                    return;
                }
                case "release-view":
                {
                    var point = ProbeViewPoint(parts);
                    var altOnRelease = parts.Length > 3 && ParseProbeAltFlag(parts, 3);
                    var shiftOnRelease = parts.Length > 3 && HasProbeFlag(parts, 3, "shift");
                    var ctrlOnRelease = parts.Length > 3 && HasProbeFlag(parts, 3, "ctrl");
                    if (_transformDragging)
                    {
                        ApplyTransformDragMove(point, altOnRelease, shiftOnRelease);
                        FinishTransformDrag(true, null, false, true, false);
                        UpdateTransformHover(point, ctrlOnRelease);
                    }
                    return;
                }

                case "escape":
                    TryHandleEscape();
                    return;
                case "captions-show":
                {
                    var tl = _session.ActiveTimeline;
                    // Shows a fixed sample caption in normalized coordinates: centred
                    // horizontally, 85% down, 60% wide and 12% tall. Timeline dimensions are
                    // clamped to at least 1 so a zero-sized timeline is never passed on.
                    ShowCaptionOverlay(
                        "Sample caption",
                        new TextStyle(),
                        new Dalrenor.Core.Models.Transform { CenterX = 0.5, CenterY = 0.85, Width = 0.60, Height = 0.12 },
                        null,
                        Math.Max(1, tl.Width),
                        Math.Max(1, tl.Height));
                    return;
                }
                case "captions-hide":
                    HideCaptionOverlay();
                    return;
                case "source-open":
                {
                    if (parts.Length < 2)
                        throw new ArgumentException("source-open requires <mediaId>.");
                    var idArg = parts[1];
                    // Looks up the argument first as a media id through the resolver, then as an
                    // exact, case-sensitive entry name in the manifest. When neither matches, the
                    // raw argument is used as the id, with type video and duration 0.
                    var entry = _session.Resolver.Entry(idArg)
                        ?? _session.Manifest.Entries.FirstOrDefault(
                            e => string.Equals(e.Name, idArg, StringComparison.Ordinal));
                    var mediaId = entry?.Id ?? idArg;
                    var clipName = string.IsNullOrWhiteSpace(entry?.Name) ? mediaId : entry!.Name;
                    OpenSourceTab(mediaId, clipName, entry?.Type ?? ClipType.video, entry?.Duration ?? 0);
                    return;
                }
                case "timeline-tab":
                    ActivateTimelineTab();
                    return;
                default:
                    // Unknown commands throw, and the tick reports the message in the ack's error
                    // field.
                    throw new ArgumentException("Unknown preview probe command: " + command);
            }
        }

        /// <summary>
        /// Searches the whole window's visual tree for the first Button whose automation name
        /// matches exactly. It then invokes that button through its UI Automation Invoke pattern,
        /// the same route accessibility tools use. Failures throw, so they surface as the ack
        /// error.
        /// </summary>
        private void InvokeProbeToolbarButton(string automationName)
        {
            var root = XamlRoot?.Content;
            if (root is null)
                throw new InvalidOperationException("XamlRoot content unavailable.");

            var button = FindVisualDescendant<Button>(
                root,
                b => string.Equals(
                    Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b),
                    automationName,
                    StringComparison.Ordinal));
            if (button is null)
                throw new InvalidOperationException("Toolbar button '" + automationName + "' not found.");

            var peer = Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer
                .CreatePeerForElement(button);
            if (peer?.GetPattern(
                    Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)
                is Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
            {
                invoke.Invoke();
                return;
            }

            throw new InvalidOperationException(
                "Toolbar button '" + automationName + "' does not expose Invoke.");
        }

        /// <summary>
        /// Returns the rotation text the inspector currently shows, or null when no UnitNumberField
        /// named RotBox is in the tree.
        /// </summary>
        private string? ReadProbeInspectorRotation()
        {
            var root = XamlRoot?.Content;
            if (root is null)
                return null;

            var rotBox = FindVisualDescendant<UnitNumberField>(
                root,
                f => string.Equals(f.Name, "RotBox", StringComparison.Ordinal));
            if (rotBox is null)
                return null;

            // The visible text is the inner TextBox text joined to the first non-blank TextBlock,
            // such as a unit suffix. Only when no TextBox exists does it fall back to the field's
            // Value formatted with no decimals and a degree sign, e.g. 45.4 becomes "45°".
            var edit = FindVisualDescendant<TextBox>(rotBox, _ => true);
            var suffix = FindVisualDescendant<TextBlock>(
                rotBox,
                t => !string.IsNullOrWhiteSpace(t.Text));
            if (edit is not null)
                return (edit.Text?.Trim() + (suffix?.Text ?? string.Empty)).Trim();

            return string.Create(
                CultureInfo.InvariantCulture,
                $"{rotBox.Value:0}°");
        }

        /// <summary>
        /// Depth-first, pre-order search. Each child is tested before its own descendants, and the
        /// first match wins. The root itself is never tested, and recursion depth equals the tree
        /// depth.
        /// </summary>
        private static T? FindVisualDescendant<T>(DependencyObject root, Func<T, bool> predicate)
            where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed && predicate(typed))
                    return typed;

                var nested = FindVisualDescendant(child, predicate);
                if (nested is not null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Treats tokens 1 and 2 as pixel coordinates in the preview grid. Invariant culture makes
        /// "0.5" parse the same under every locale, and a malformed number throws FormatException,
        /// which is reported in the ack.
        /// </summary>
        private Windows.Foundation.Point ProbeViewPoint(string[] parts)
        {
            if (parts.Length < 3)
                throw new ArgumentException(parts[0] + " requires <vx> <vy>.");

            return new Windows.Foundation.Point(
                double.Parse(parts[1], CultureInfo.InvariantCulture),
                double.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Maps normalized picture coordinates into grid pixels through the letterbox rectangle.
        /// For example, with a content rect at (0, 18.75) sized 1000×562.5, nx=0.5 and ny=0.5 give
        /// (500, 300.0). Values outside 0 to 1 land outside the picture. The session is non-null
        /// here because ExecutePreviewProbeCommandAsync checks it first.
        /// </summary>
        private Windows.Foundation.Point ProbeNormalizedToViewPoint(string[] parts)
        {
            if (parts.Length < 3)
                throw new ArgumentException(parts[0] + " requires <nx> <ny>.");

            var nx = double.Parse(parts[1], CultureInfo.InvariantCulture);
            var ny = double.Parse(parts[2], CultureInfo.InvariantCulture);
            var timeline = _session!.ActiveTimeline;
            var content = PreviewHitTester.LetterboxRect(
                PreviewCanvasGrid.ActualWidth,
                PreviewCanvasGrid.ActualHeight,
                timeline.Width,
                timeline.Height);
            return new Windows.Foundation.Point(
                content.X + (nx * content.Width),
                content.Y + (ny * content.Height));
        }

        /// <summary>
        /// Any token from startIndex onward counts as an Alt flag if it is "alt" or "true" (in any
        /// case) or exactly "1". So "move 0.5 0.5 shift alt" sets both alt and shift.
        /// </summary>
        private static bool ParseProbeAltFlag(string[] parts, int startIndex)
        {
            for (var i = startIndex; i < parts.Length; i++)
            {
                if (parts[i].Equals("alt", StringComparison.OrdinalIgnoreCase)
                    || parts[i].Equals("true", StringComparison.OrdinalIgnoreCase)
                    || parts[i].Equals("1", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive scan from startIndex, so a flag is found in any position after the
        /// coordinates.
        /// </summary>
        private static bool HasProbeFlag(string[] parts, int startIndex, string flag)
        {
            for (var i = startIndex; i < parts.Length; i++)
            {
                if (parts[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the JSON snapshot that probe clients read after each command, evaluated at the
        /// current picture frame. All pixel values are in preview-grid coordinates.
        /// </summary>
        private void WritePreviewProbeAck(string? error)
        {
            if (string.IsNullOrWhiteSpace(PreviewProbePrefix) || _session is null)
                return;

            var timeline = _session.ActiveTimeline;
            var playhead = CurrentPictureFrame(timeline);
            var gridWidth = PreviewCanvasGrid.ActualWidth;
            var gridHeight = PreviewCanvasGrid.ActualHeight;
            var content = PreviewHitTester.LetterboxRect(
                gridWidth,
                gridHeight,
                timeline.Width,
                timeline.Height);

            var handles = new List<object>();
            // Handle points are listed only for the armed clip, and only when it has an overlay
            // box at the playhead. Each point is also normalized to the content rect; for example,
            // a handle at x=250 with content X=0 and Width=1000 gives nx=0.25. A zero-sized rect
            // yields 0 instead of dividing by zero.
            if (!string.IsNullOrEmpty(_armedTransformClipId)
                && PreviewHitTester.TryGetOverlayBox(
                    timeline,
                    _armedTransformClipId,
                    playhead,
                    gridWidth,
                    gridHeight,
                    CreateTransformSourceSizeResolver(_session)) is { } armedBox)
            {
                foreach (var hp in PreviewTransformHandles.GetHandlePoints(armedBox, gridWidth, gridHeight))
                {
                    handles.Add(new
                    {
                        handle = hp.Handle.ToString(),
                        x = hp.X,
                        y = hp.Y,
                        rawX = hp.RawX,
                        rawY = hp.RawY,
                        nx = content.Width > 0 ? (hp.X - content.X) / content.Width : 0,
                        ny = content.Height > 0 ? (hp.Y - content.Y) / content.Height : 0
                    });
                }
            }

            // The handle count is the number of Ellipse children in TransformOverlay, while the
            // child count covers every element in it.
            var transformOverlayChildCount = TransformOverlay?.Children.Count ?? 0;
            var transformHandleCount = TransformOverlay?.Children
                .OfType<Ellipse>()
                .Count() ?? 0;

            var overlayBoxes = new List<object>();
            foreach (var track in timeline.Tracks)
            {
                foreach (var clip in track.Clips)
                {
                    // Every clip on every track is reported with its transform as evaluated at the
                    // playhead, so animated values reflect the current frame.
                    var transform = clip.TransformAt(playhead);
                    // Keyframe lists are empty when the track is null or has no keyframes.
                    // Position and scale values are pairs, with A written as x and B as y, while
                    // rotation values are single numbers.
                    var positionKeys = clip.PositionTrack?.Keyframes is { Count: > 0 } positionTrack
                        ? positionTrack
                            .Select(kf => (object)new
                            {
                                frame = kf.Frame,
                                x = kf.Value.A,
                                y = kf.Value.B
                            })
                            .ToList()
                        : [];
                    var scaleKeys = clip.ScaleTrack?.Keyframes is { Count: > 0 } scaleTrack
                        ? scaleTrack
                            .Select(kf => (object)new
                            {
                                frame = kf.Frame,
                                x = kf.Value.A,
                                y = kf.Value.B
                            })
                            .ToList()
                        : [];
                    var rotationKeys = clip.RotationTrack?.Keyframes is { Count: > 0 } rotationTrack
                        ? rotationTrack
                            .Select(kf => (object)new
                            {
                                frame = kf.Frame,
                                value = kf.Value
                            })
                            .ToList()
                        : [];
                    overlayBoxes.Add(new
                    {
                        id = clip.Id,
                        x = transform.CenterX,
                        y = transform.CenterY,
                        w = transform.Width,
                        h = transform.Height,
                        deg = transform.Rotation,
                        cropSize = clip.MediaType == ClipType.image
                                   || !string.IsNullOrEmpty(clip.TextContent)
                            ? ReadClipTextStyle(clip).FontScale
                            : (double?)null,
                        positionAnimated = clip.PositionTrack?.IsActive == true,
                        positionKeys,
                        scaleAnimated = clip.ScaleTrack?.IsActive == true,
                        scaleKeys,
                        rotationAnimated = clip.RotationTrack?.IsActive == true,
                        rotationKeys
                    });
                }
            }

            // The rotate badge fields are filled only during a rotate drag. The badge text comes
            // from the current degrees and is marked as snapped whenever a snapped angle is set.
            var snapMoveActive = _transformDragging
                && _transformDragKind == PreviewTransformHitKind.Rotate;
            var ack = new
            {
                armedClipId = _armedTransformClipId,
                transformDragging = IsTransformDragActive,
                transformDragKind = _transformDragKind.ToString(),
                transformHoverKind = _hoveredTransformKind.ToString(),
                transformDragHandle = _transformDragHandle.ToString(),
                transformHoverHandle = _hoveredTransformHandle.ToString(),
                previewCursor = _previewCursorDebugName,
                activeRotateCursorBucket = _activeRotateCursorBucket,
                rotateSnappedAngle = _transformRotateSnappedAngle,
                transformRotateBadgeText = snapMoveActive
                    ? PreviewTransformRotate.FormatAngleBadge(
                        _transformRotateCurrentDegrees,
                        _transformRotateSnappedAngle.HasValue)
                    : null,
                transformRotateBadgeVisible = snapMoveActive,
                transformOverlayVisible = TransformOverlay?.Visibility == Visibility.Visible,
                transformOverlayChildCount,
                transformHandleCount,
                inspectorRotation = ReadProbeInspectorRotation(),
                overlayHandles = handles,
                transformSnapGuideX = _transformSnapGuideX,
                transformSnapGuideY = _transformSnapGuideY,
                canUndo = _session.CanUndo(),
                canRedo = _session.CanRedo(),
                isTimelineActive = _tabs.IsTimeline,
                captionOverlayActive = IsCaptionOverlayActive,
                gridSize = new { width = gridWidth, height = gridHeight },
                contentRect = new
                {
                    x = content.X,
                    y = content.Y,
                    width = content.Width,
                    height = content.Height
                },
                overlayBoxes,
                error
            };

            // The JSON is written to a .tmp file and then moved over the .ack file, so a reader
            // polling the .ack file does not see a half-written file. An IOException leaves the
            // previous ack in place.
            var ackPath = PreviewProbePrefix + ".ack";
            var tempPath = ackPath + ".tmp";
            try
            {
                var json = JsonSerializer.Serialize(ack, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, ackPath, overwrite: true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// The timeline tab is always playable. A source tab needs a media type that
        /// SourceMonitorPlayback accepts, and for video and audio the resolved file must also exist
        /// on disk.
        /// </summary>
        private bool CanPlayActiveTab()
        {
            if (_tabs.IsTimeline)
                return true;
            var type = _tabs.Active.MediaType;
            if (!SourceMonitorPlayback.CanPlay(type))
                return false;
            return type is not (ClipType.video or ClipType.audio)
                   || ActiveSourceFileExists();
        }

        /// <summary>
        /// False when the tab has no media reference, when there is no session, or when the
        /// resolved path is blank or missing.
        /// </summary>
        private bool ActiveSourceFileExists()
        {
            var mediaRef = _tabs.Active.MediaRef;
            if (mediaRef is null)
                return false;
            var path = _session?.Resolver.ResolvePath(mediaRef);
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        private void CancelPrerolls()
        {
            // A fresh token source is installed before the old one is cancelled, so prerolls
            // started after this call receive an uncancelled token. An ObjectDisposedException
            // from the old source is ignored.
            var oldCts = _prerollCts;
            _prerollCts = new CancellationTokenSource();
            try
            {
                oldCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ResetTransportState()
        {
            PlaybackTrace("lifecycle-reset-frame", PlayheadFrame);
            // Bump the generation first so any decode or audio-preparation task
            // already in flight cannot apply its result after the source changes.
            _decodeGeneration++;
            // Cancels in-flight decode, preroll and audio work, then drops the prepared audio
            // program so the next playback builds it again for the new source.
            _decodeCts?.Cancel();
            CancelPrerolls();
            _audioCts?.Cancel();
            _audioPlayback.Clear();
            _audioProgram = null;

            // Clearing the scrub flags, the busy flag and the pending frame keeps a request queued
            // for the old source from being decoded afterwards.
            _scrubbing = false;
            _resumeAfterScrub = false;
            _decodeBusy = false;
            _pendingFrame = null;
            StopTimer();
            _sourcePlayer.Pause();
            if (_clock?.IsPlaying == true)
                _clock.Pause();
            SetPlayIcon(false);
            SetAudioStatus(null);
            // -1 marks that no frame is currently displayed for the new source.
            _displayFrame = -1;
        }

        /// <summary>
        /// Rate and duration come from the monitor, and the frame provider's output rate is updated
        /// on every call. A new clock with event hooks is created only when there is none or reset
        /// is true. Otherwise the existing clock is retuned in place and keeps its subscribers.
        /// </summary>
        private void EnsureClock(bool reset = false)
        {
            var rate = MonitorRate;
            var frames = MonitorDurationFrames;
            _playbackFrames.OutputFps = rate;

            if (_clock is null || reset)
            {
                _clock = new PlaybackClock(_time, rate, frames);
                _clock.FrameChanged += OnClockFrame;
                _clock.IsPlayingChanged += OnClockPlayingChanged;
                return;
            }

            _clock.Fps = rate;
            _clock.DurationFrames = frames;
        }

        /// <summary>
        /// The work is queued onto the control's dispatcher, so playhead, labels and frame requests
        /// update on the UI thread whatever thread raised the event.
        /// </summary>
        private void OnClockFrame(int frame)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                StorePlayhead(frame);
                UpdateLabels(frame);
                if (TracingPlaybackTicks)
                {
                    PlaybackTrace("tick", frame);
                    TraceGcPause();
                }
                // A frame is decoded and upcoming clips prerolled only while following the
                // playhead and not using native video, since the native player renders its own
                // frames. The playhead event is raised in either case.
                if (_followPlayhead && !UsesNativeVideo)
                {
                    RequestFrame(frame);
                    PrerollUpcomingClips(frame);
                }
                RaisePlayheadChanged(frame);
            });
        }

        /// <summary>
        /// Prerolls only during timeline playback when not scrubbing and not disposed. The plan
        /// lists targets within a lead window derived from the timeline's frame rate.
        /// </summary>
        private void PrerollUpcomingClips(int frame)
        {
            if (!_tabs.IsTimeline || _scrubbing || _clock?.IsPlaying != true
                || _resourcesDisposed || _session is not { } session)
            {
                return;
            }

            var timeline = session.ActiveTimeline;
            var token = _prerollCts.Token;
            foreach (var target in PlaybackPreroll.Plan(
                         timeline,
                         frame,
                         PlaybackPreroll.LeadFrames(timeline.Rate.FramesPerSecond),
                         session.Resolver))
            {
                // Field values and the token are copied into locals so the thread-pool lambda uses
                // this call's values. Every task shares the current preroll token, so
                // CancelPrerolls stops them all.
                var frames = _playbackFrames;
                var path = target.MediaPath;
                var seconds = target.SourceSeconds;
                ObserveDecode(Task.Run(
                    () => frames.PrerollAsync(path, seconds, token),
                    token));
            }
        }

        private void OnClockPlayingChanged(bool isPlaying)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Only the transition to stopped is handled. The clock is checked again on the UI
                // thread because playback may have restarted between the event and this queued
                // callback.
                if (isPlaying || _resourcesDisposed || _clock?.IsPlaying == true)
                    return;

                StopTimer();
                _pendingNativePlay = false;
                if (UsesNativeVideo)
                    _sourcePlayer.Pause();
                // Pausing audio at the clock's current frame keeps its position matched to where
                // the picture stopped.
                if (_audioPlayback.IsReady)
                    _audioPlayback.PauseAtFrame(_clock?.CurrentFrame ?? 0);
                SetPlayIcon(false);
                PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Skips audio when the source video plays natively. The await resumes on the UI context,
        /// and scrub audio starts only if scrubbing is still active, since the scrub may have ended
        /// while audio was being prepared.
        /// </summary>
        private async Task PrepareAudioForScrubAsync()
        {
            if (UsesNativeSourceVideo)
                return;
            if (await EnsurePlaybackAudioAsync().ConfigureAwait(true) && _scrubbing)
                _audioPlayback.PlayScrubAtFrame(PlayheadFrame);
        }
    }
}
