/*
 * Drives two parts of the preview surface: the guide-overlay menu and a draggable sample caption
 * drawn over the video canvas. The guide flyout mirrors the current `_guides` state into its
 * checkable items when it opens. Item clicks queue a rebuild, and closing the flyout rebuilds
 * directly; either way a `PreviewGuideState` is built and assigned to `Guides` only when it
 * differs. `ShowCaptionOverlay` creates one reusable caption overlay, configures it and shows
 * centre-line guides for its transform. The overlay's pointer handlers turn a left-button drag
 * into position events, and `HideCaptionOverlay` ends any drag and collapses both elements.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Input;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Preview;
using Microsoft.UI;
using Windows.Foundation;
using Dalrenor.App.Theme;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media.Cache;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Playback;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.UI;
using Dalrenor.Core.Ui;
using System.Text.Json;
using System.Threading;
using Microsoft.Windows.ApplicationModel.Resources;
using Transform = Dalrenor.Core.Models.Transform;

namespace Dalrenor.App.Controls;

/// <summary>
/// The main player <b>preview</b> with real playback.
/// </summary>
public sealed partial class PreviewHostControl : UserControl
{
    /// <summary>
    /// Fires when a frame is captured. Carries the path of the saved image.
    /// </summary>
    internal event EventHandler<string>? FrameCaptured;

    private const double TransformHandleVisualSize = 8;
    /// <summary>
    /// Derived from the handle size, so an 8-unit handle has a radius of 4; changing the size keeps
    /// the two in step.
    /// </summary>
    private const double TransformHandleVisualRadius = TransformHandleVisualSize / 2.0;
    private const double TransformPivotRingSize = 10;
    private const double TransformPivotTickSpan = 14;
    private const double TransformAnglePillOffsetX = 16;
    private const double TransformAnglePillOffsetY = 24;
    /// <summary>
    /// Static, so this flag is shared by every instance of the control in the process, not kept per
    /// preview.
    /// </summary>
    private static bool _playbackTraceHeader;
    /// <summary>
    /// 4294967296 is 4 × 1024 × 1024 × 1024, a budget of 4 GiB expressed in bytes.
    /// </summary>
    private const long ProxyCacheBudgetBytes = 4294967296L;

    private readonly ProxySourceSelector? _proxies;
    private readonly SequentialFrameSource _playbackFrames = new();
    private string? _proxyStatus;
    private string? _statusMessage;
    private (int Width, int Height)? _lastPresentedSize;
    private bool _compactPreviewResolutionLabel;
    private ProjectSession? _session;
    private string? _boundPackagePath;
    private string? _boundTimelineId;
    private PlaybackClock? _clock;
    private PreviewFrameProvider? _provider;
    private DispatcherQueueTimer? _timer;
    private CancellationTokenSource? _decodeCts;
    private CancellationTokenSource? _audioCts;
    private Windows.Media.Core.MediaSource? _sourceMedia;
    private string? _nativeSourcePath;
    private Clip? _nativeTimelineClip;
    private int? _pendingNativeSeekFrame;
    private bool _pendingNativePlay;
    private bool _nativeSourceOpened;
    private bool _awaitingNativeClipSettle;
    private int _transportGeneration;
    private TimelineAudioProgram? _audioProgram;
    private Dalrenor.Core.Models.Timeline? _sourceAudioTimeline;
    private WriteableBitmap? _displayBitmap;
    private CaptionPreviewImage? _captionOverlay;
    private Border? _captionGuides;
    private Transform? _captionOverlayTransform;
    private bool _captionOverlayDragging;
    private Point _captionDragStart;
    private string? _armedTransformClipId;
    private bool _transformDragging;
    private PreviewTransformHitKind _transformDragKind;
    private PreviewTransformHandle _transformDragHandle;
    private PreviewTransformHitKind _hoveredTransformKind;
    private PreviewTransformHandle _hoveredTransformHandle;
    private uint _transformDragPointerId;
    private Point _transformDragStartPoint;
    private double _transformDragStartCenterX;
    private double _transformDragStartCenterY;
    private double _transformDragStartBaseWidth;
    private double _transformDragStartBaseHeight;
    private double _transformDragEffectiveWidth;
    private double _transformDragEffectiveHeight;
    private double _transformDragRotation;
    private double _transformDragVisualOffsetX;
    private double _transformDragVisualOffsetY;
    private double _transformRotatePivotX;
    private double _transformRotatePivotY;
    private double _transformRotateLastAngleRad;
    private double _transformRotateUnwrappedDelta;
    private double _transformRotateCurrentDegrees;
    private double? _transformRotateSnappedAngle;
    private Point _transformRotatePointerPos;
    private bool _hasLastPreviewHoverPoint;
    private Point _lastPreviewHoverPoint;
    private UIElement? _transformModifierHost;
    private KeyEventHandler? _transformModifierKeyDownHandler;
    private KeyEventHandler? _transformModifierKeyUpHandler;
    private bool _transformDragUsesTextFontScale;
    private TextStyle? _transformDragStartTextStyle;
    private PreviewRect _transformDragLetterbox;
    private int _transformDragPictureFrame;
    private double? _transformSnapGuideX;
    private double? _transformSnapGuideY;
    private InputSystemCursorShape _previewCursorShape;
    private int _activeRotateCursorSizePx;
    private DispatcherQueueTimer? _transformDragRefreshTimer;
    private bool _transformDragFrameDirty;
    private DispatcherQueueTimer? _previewProbeTimer;
    private bool _previewProbeBusy;
    private bool _preparingAudio;
    private int _playbackStartId;
    private bool _scrubbing;
    private bool _resumeAfterScrub;
    private bool _decodeBusy;
    private int _decodeGeneration;
    private int? _pendingFrame;
    private long _lastScrubRefreshTicks;
    private int _timelinePlayhead;
    private int _sourcePlayhead;
    private int _previewBackdropGeneration;
    private string? _previewGeneratingMediaRef;
    private string? _previewGeneratingStatus;
    private string? _previewGeneratingBackdropPath;
    private bool _resourcesDisposed;

    /// <summary>
    /// Any size change of the guide overlay triggers a full redraw through RedrawGuides.
    /// </summary>
    private void GuideOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawGuides();
    }

    /// <summary>
    /// Pushes `_guides` into the menu's check marks, returning early while `GuideHideItem` is still
    /// null. Grid and format items are set by equality, so at most one item in each of those groups
    /// is checked. Safe-zone items use `HasFlag`, so several can be checked at once.
    /// </summary>
    private void SyncGuideMenu()
    {
        if (GuideHideItem is null) return;

        GuideHideItem.IsChecked = _guides.Hidden;
        GridNoneItem.IsChecked = _guides.Grid == PreviewGridMode.None;
        Grid2Item.IsChecked = _guides.Grid == PreviewGridMode.Grid2;
        Grid3Item.IsChecked = _guides.Grid == PreviewGridMode.Grid3;
        Grid4Item.IsChecked = _guides.Grid == PreviewGridMode.Grid4;
        Grid5Item.IsChecked = _guides.Grid == PreviewGridMode.Grid5;
        SafeActionItem.IsChecked = _guides.SafeZones.HasFlag(PreviewSafeZones.Action);
        SafeTitleItem.IsChecked = _guides.SafeZones.HasFlag(PreviewSafeZones.Title);
        SafeCenterItem.IsChecked = _guides.SafeZones.HasFlag(PreviewSafeZones.Center);
        FormatNoneItem.IsChecked = _guides.Format == PreviewFormatReference.None;
        FormatScopeItem.IsChecked = _guides.Format == PreviewFormatReference.Scope;
        FormatWideItem.IsChecked = _guides.Format == PreviewFormatReference.Wide;
        FormatSquareItem.IsChecked = _guides.Format == PreviewFormatReference.Square;
        FormatPortraitItem.IsChecked = _guides.Format == PreviewFormatReference.Portrait;
    }

    private void GuideFlyout_Opening(object sender, object e)
    {
        SyncGuideMenu();
        // The state is synced before the flyout is positioned above `BtnGuides`, right-aligned, so
        // the menu opens already showing the current guides.
        WindowPopout.ApplyMenuLayout(GuideFlyout, BtnGuides, PopoutSide.Top, PopoutAlignment.Right, null);
    }

    private void GuideFlyout_Closed(object sender, object e)
    {
        // Closing applies directly rather than queued, so whatever the items show at close time
        // becomes the guide state.
        ApplyFromMenu();
    }

    private void GuideHide_Click(object sender, RoutedEventArgs e)
    {
        // Hide only queues a rebuild; the grid, safe-zone and format choices are kept, so unhiding
        // restores them.
        QueueApplyFromMenu();
    }

    private void GuideGrid_Click(object sender, RoutedEventArgs e)
    {
        // Picking any grid option clears Hide, so the chosen guide is actually drawn; the
        // safe-zone and format handlers below follow the same rule.
        GuideHideItem.IsChecked = false;
        QueueApplyFromMenu();
    }

    private void GuideSafe_Click(object sender, RoutedEventArgs e)
    {
        GuideHideItem.IsChecked = false;
        QueueApplyFromMenu();
    }

    private void GuideFormat_Click(object sender, RoutedEventArgs e)
    {
        GuideHideItem.IsChecked = false;
        QueueApplyFromMenu();
    }

    /// <summary>
    /// Runs `ApplyFromMenu` on a later dispatcher pass instead of inside the click handler. The
    /// return value of `TryEnqueue` is ignored, so if queuing fails the change is applied only when
    /// the flyout closes.
    /// </summary>
    private void QueueApplyFromMenu()
    {
        DispatcherQueue.TryEnqueue(ApplyFromMenu);
    }

    private void ApplyFromMenu()
    {
        // Same guard as `SyncGuideMenu`: nothing is read until the named menu items exist.
        if (GuideHideItem is null) return;

        var grid = PreviewGridMode.None;
        // First match wins in the order 2, 3, 4, 5. If Grid3 and Grid5 were both checked, the
        // result is Grid3, and with none checked the grid stays None.
        if (Grid2Item.IsChecked) grid = PreviewGridMode.Grid2;
        else if (Grid3Item.IsChecked) grid = PreviewGridMode.Grid3;
        else if (Grid4Item.IsChecked) grid = PreviewGridMode.Grid4;
        else if (Grid5Item.IsChecked) grid = PreviewGridMode.Grid5;

        var safeZones = PreviewSafeZones.None;
        // Safe zones accumulate with OR, so Action and Center checked together give Action|Center.
        if (SafeActionItem.IsChecked) safeZones |= PreviewSafeZones.Action;
        if (SafeTitleItem.IsChecked) safeZones |= PreviewSafeZones.Title;
        if (SafeCenterItem.IsChecked) safeZones |= PreviewSafeZones.Center;

        var format = PreviewFormatReference.None;
        // Same first-match rule as the grid: Scope, then Wide, Square and Portrait, defaulting to
        // None.
        if (FormatScopeItem.IsChecked) format = PreviewFormatReference.Scope;
        else if (FormatWideItem.IsChecked) format = PreviewFormatReference.Wide;
        else if (FormatSquareItem.IsChecked) format = PreviewFormatReference.Square;
        else if (FormatPortraitItem.IsChecked) format = PreviewFormatReference.Portrait;

        var state = new PreviewGuideState(grid, safeZones, format, GuideHideItem.IsChecked);
        // Record-style equality against `_guides` means closing the flyout without any change
        // leaves `Guides` and its setter untouched.
        if (state == _guides) return;
        Guides = state;
    }

    /// <summary>
    /// Renders a <see cref="CaptionPreviewImage"/> overlay above the video canvas.
    /// Pass <c>null</c> for <paramref name="animation"/> for a static caption.
    /// <paramref name="canvasWidth"/>/<paramref name="canvasHeight"/> set the overlay's
    /// render size, clamped to 16–4096 pixels.
    /// </summary>
    public void ShowCaptionOverlay(
        string content,
        TextStyle style,
        Transform transform,
        TextAnimation? animation,
        int canvasWidth,
        int canvasHeight)
    {
        // Any armed transform overlay is disarmed before the caption sample is shown.
        DisarmTransformOverlay();

        CaptionPreviewImage? overlay = _captionOverlay;
        // The overlay is built and added to `PreviewCanvasGrid` only once, then reused. Pointer
        // handlers are attached only here, so repeated calls never subscribe twice. It starts
        // non-hit-testable and is enabled below, after configuration.
        if (overlay is null)
        {
            overlay = new CaptionPreviewImage
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            overlay.PointerPressed += CaptionOverlay_PointerPressed;
            overlay.PointerMoved += CaptionOverlay_PointerMoved;
            overlay.PointerReleased += CaptionOverlay_PointerReleased;
            overlay.PointerCanceled += CaptionOverlay_PointerCanceled;
            overlay.PointerCaptureLost += CaptionOverlay_PointerCaptureLost;
            overlay.Loaded += (_, _) => UpdateCaptionOverlayAutomation();
            ToolTipService.SetToolTip(overlay, "Drag to position the sample caption");
            AutomationProperties.SetName(overlay, "Caption sample overlay");
            // Z-index 1 puts the caption above lower canvas children and below the centre guides,
            // which use 2.
            Canvas.SetZIndex(overlay, 1);
            _captionOverlay = overlay;
            PreviewCanvasGrid.Children.Add(overlay);
        }

        _captionOverlayTransform = transform;
        // The stored canvas size only has a floor of 1, while the render size is clamped to
        // 16–4096. A width of 0 stores 1 and renders at 16; a width of 8000 stores 8000 and
        // renders at 4096.
        _captionCanvasWidth = Math.Max(1, canvasWidth);
        _captionCanvasHeight = Math.Max(1, canvasHeight);
        overlay.RenderPixelWidth = Math.Clamp(canvasWidth, 16, 4096);
        overlay.RenderPixelHeight = Math.Clamp(canvasHeight, 16, 4096);
        overlay.Configure(content, style, transform, animation);
        // Animation runs only when a preset is present and is not empty, "none" or "off". A null
        // animation, or the preset "off", gives a static caption, while any other preset string
        // animates.
        overlay.Animate = animation is { Preset: var preset } && preset is not null and not "" and not "none" and not "off";
        overlay.Visibility = Visibility.Visible;
        overlay.IsHitTestVisible = true;
        UpdateCaptionOverlayAutomation();
        ShowCaptionGuides(transform);
    }

    public void HideCaptionOverlay()
    {
        // Any drag in progress is ended first, then the overlay is stopped, made non-hit-testable
        // and collapsed. It is kept in the tree for the next `ShowCaptionOverlay`.
        EndCaptionOverlayDrag(false);
        if (_captionOverlay is { } overlay)
        {
            overlay.Animate = false;
            overlay.IsHitTestVisible = false;
            overlay.Visibility = Visibility.Collapsed;
        }

        // The guides are collapsed too, so no crosshair is left behind without a caption.
        if (_captionGuides is not null)
        {
            _captionGuides.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowCaptionGuides(Transform transform)
    {
        // Thin center crosshair when the caption sits on a center line.
        const double centerTol = 0.0005;
        // Centres are compared with 0.5 within 0.0005. A `CenterX` of 0.5003 counts as centred and
        // draws the vertical line; 0.501 does not.
        bool vCenter = Math.Abs(transform.CenterX - 0.5) < centerTol;
        bool hCenter = Math.Abs(transform.CenterY - 0.5) < centerTol;
        // The guide border is created lazily, only the first time some centre line is needed; a
        // call with neither line needed before then creates nothing.
        if (_captionGuides is null)
        {
            if (!vCenter && !hCenter) return;
            _captionGuides = new Border { IsHitTestVisible = false };
            Canvas.SetZIndex(_captionGuides, 2);
            PreviewCanvasGrid.Children.Add(_captionGuides);
        }

        if (!vCenter && !hCenter)
        {
            _captionGuides.Visibility = Visibility.Collapsed;
            return;
        }

        // A fresh grid replaces the border's child on every call, so lines from an earlier
        // transform never linger.
        var grid = new Grid();
        if (vCenter)
        {
            // A centred X puts the caption on the vertical centre line, drawn as a half-unit-wide
            // strip stretched top to bottom.
            grid.Children.Add(new Border
            {
                Width = 0.5,
                Background = AppTheme.Accent.TimecodeBrush,
                Opacity = 0.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch
            });
        }
        if (hCenter)
        {
            // A centred Y gives the horizontal line, a half-unit-high strip stretched across the
            // canvas.
            grid.Children.Add(new Border
            {
                Height = 0.5,
                Background = AppTheme.Accent.TimecodeBrush,
                Opacity = 0.8,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        _captionGuides.Child = grid;
        _captionGuides.Visibility = Visibility.Visible;
    }

    private void CaptionOverlay_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Presses are ignored unless the overlay exists, is visible and is hit-testable, and
        // unless the left button is down.
        if (_captionOverlay is not { } overlay || !overlay.IsHitTestVisible || overlay.Visibility != Visibility.Visible)
            return;
        var point = e.GetCurrentPoint(overlay);
        if (!point.Properties.IsLeftButtonPressed) return;

        _captionOverlayDragging = true;
        _captionDragStart = point.Position;
        // The drag origin is the caption's current centre; without a transform it falls back to
        // 0.5 horizontally and 0.9 vertically.
        _captionDragOriginX = _captionOverlayTransform?.CenterX ?? 0.5;
        _captionDragOriginY = _captionOverlayTransform?.CenterY ?? 0.9;
        // Capturing the pointer keeps move and release events coming while the pointer leaves the
        // overlay. Marking the event handled stops it reaching the canvas beneath.
        overlay.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void CaptionOverlay_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_captionOverlayDragging || _captionOverlay is null) return;
        // Each move sends a non-final update from the position in overlay coordinates.
        ApplyCaptionOverlayDrag(e.GetCurrentPoint(_captionOverlay).Position, isFinal: false);
        e.Handled = true;
    }

    private void CaptionOverlay_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_captionOverlayDragging || _captionOverlay is null) return;
        // The release point is applied as the final position before the drag state is cleared.
        ApplyCaptionOverlayDrag(e.GetCurrentPoint(_captionOverlay).Position, isFinal: true);
        EndCaptionOverlayDrag(false);
        e.Handled = true;
    }

    private void CaptionOverlay_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        // Only a drag in progress reacts, and the pointer's position at cancel is never used.
        if (!_captionOverlayDragging) return;
        // On cancel the listener gets the overlay's centre as a final position, as on lost
        // capture, so every drag ends with a closing event.
        CaptionOverlayPositionChanged?.Invoke(this, new CaptionOverlayPositionEventArgs(
            _captionOverlayTransform?.CenterX ?? 0.5,
            _captionOverlayTransform?.CenterY ?? 0.9,
            isFinal: true));
        EndCaptionOverlayDrag(false);
        e.Handled = true;
    }
}
