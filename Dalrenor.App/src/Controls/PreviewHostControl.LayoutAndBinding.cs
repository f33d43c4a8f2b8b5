/*
 * Builds the preview control's whole visual tree in code: a tab header, a layered preview canvas,
 * a scrub bar, a transport bar and a guide menu, with each event wired to handlers elsewhere in
 * the class. It also releases the control's playback and decode resources and re-renders the
 * current frame on demand. Bind compares the incoming session with the bound one by instance,
 * package path and active timeline id. The result decides whether the frame provider is rebuilt,
 * whether cached frames and tabs are discarded, and where the playhead lands. Two nested helpers
 * hold the 1 ms system timer resolution and snap caption positions to center.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.IO;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Playback;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl : global::Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Static, so one value is shared by every instance of the control; the initial value is -1.
    /// </summary>
    private static int _tracedGcPauseMs = -1;
    private static int _tracedGen2 = -1;
    private static readonly object _traceLock = new object();
    /// <summary>
    /// Environment settings are read once, when the type is first initialized, so changing them
    /// later in the process has no effect.
    /// </summary>
    private static readonly string? PlaybackTracePath = EnvCompat.Get("DALRENOR_PLAYBACK_TRACE");
    /// <summary>
    /// True whenever the variable holds any non-empty value, including "0" or "false".
    /// </summary>
    private static readonly bool ProxiesDisabled = !string.IsNullOrEmpty(EnvCompat.Get("DALRENOR_DISABLE_PROXIES"));
    private static readonly string? PreviewProbePrefix = EnvCompat.Get("DALRENOR_PREVIEW_PROBE");

    // === Layout ===
    private Border ScrubBar = new();
    private Grid TransportBar = new();
    /// <summary>
    /// InitializeComponent gives this row zero height, so the transport bar's second row takes no
    /// space until code sets a different height.
    /// </summary>
    private RowDefinition CompactTransportRow = new();
    private StackPanel TransportButtons = new();
    private ProgressRing AudioPrepareRing = new();
    private TextBlock AudioStatusLabel = new();
    private TextBlock StatusLabel = new();
    private Button BtnPreviewResolution = new();
    private Button BtnCaptureFrame = new();
    private Button BtnGuides = new();
    private MenuFlyout GuideFlyout = new();
    private ToggleMenuFlyoutItem GuideHideItem = new();
    private RadioMenuFlyoutItem GridNoneItem = new();
    private RadioMenuFlyoutItem Grid2Item = new();
    private RadioMenuFlyoutItem Grid3Item = new();
    private RadioMenuFlyoutItem Grid4Item = new();
    private RadioMenuFlyoutItem Grid5Item = new();
    private ToggleMenuFlyoutItem SafeActionItem = new();
    private ToggleMenuFlyoutItem SafeTitleItem = new();
    private ToggleMenuFlyoutItem SafeCenterItem = new();
    private RadioMenuFlyoutItem FormatNoneItem = new();
    private RadioMenuFlyoutItem FormatScopeItem = new();
    private RadioMenuFlyoutItem FormatWideItem = new();
    private RadioMenuFlyoutItem FormatSquareItem = new();
    private RadioMenuFlyoutItem FormatPortraitItem = new();
    private TextBlock PreviewResolutionLabel = new();
    private Button BtnToStart = new();
    private Button BtnStepBack = new();
    private Button BtnPlay = new();
    private Button BtnStepFwd = new();
    private Button BtnToEnd = new();
    private FluentIcon PlayIcon = new();
    private TextBlock PlayheadText = new();
    private TextBlock DurationText = new();
    private Border ScrubFill = new();
    private Grid PreviewCanvasGrid = new();
    private MediaPlayerElement SourceVideoPlayer = new();
    private Image PreviewImage = new();
    private Canvas GuideOverlay = new();
    private Canvas TransformOverlay = new();
    private GeneratingOverlayControl PreviewGeneratingOverlay = new();
    private StackPanel Placeholder = new();
    private TextBlock PlaceholderText = new();
    private Button BtnCloseAllTabs = new();
    private Button BtnCanvasSize = new();
    private TextBlock ResolutionLabel = new();
    private StackPanel PreviewTabStrip = new();
    private Button BtnTabBack = new();
    private Button BtnTabForward = new();

    /// <summary>Build the tab header, preview canvas, scrub bar, and transport bar.</summary>
    public void InitializeComponent()
    {
        // Tab header
        PreviewTabStrip.Orientation = Orientation.Horizontal;
        BtnTabBack.Click += TabBack_Click;
        BtnTabForward.Click += TabForward_Click;
        BtnCloseAllTabs.Click += PreviewMore_Click;
        BtnCanvasSize.Content = ResolutionLabel;
        BtnCanvasSize.Click += CanvasSize_Click;
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(PreviewTabStrip, 1);
        Grid.SetColumn(BtnTabForward, 2);
        Grid.SetColumn(BtnCloseAllTabs, 3);
        Grid.SetColumn(BtnCanvasSize, 4);
        header.Children.Add(BtnTabBack);
        header.Children.Add(PreviewTabStrip);
        header.Children.Add(BtnTabForward);
        header.Children.Add(BtnCloseAllTabs);
        header.Children.Add(BtnCanvasSize);

        // Preview canvas
        Placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        Placeholder.VerticalAlignment = VerticalAlignment.Center;
        Placeholder.Children.Add(PlaceholderText);
        PreviewCanvasGrid.Children.Add(SourceVideoPlayer);
        PreviewCanvasGrid.Children.Add(PreviewImage);
        PreviewCanvasGrid.Children.Add(GuideOverlay);
        PreviewCanvasGrid.Children.Add(TransformOverlay);
        PreviewCanvasGrid.Children.Add(PreviewGeneratingOverlay);
        PreviewCanvasGrid.Children.Add(Placeholder);
        PreviewCanvasGrid.DoubleTapped += PreviewCanvasGrid_DoubleTapped;
        PreviewCanvasGrid.PointerCanceled += PreviewCanvasGrid_PointerCanceled;
        PreviewCanvasGrid.PointerCaptureLost += PreviewCanvasGrid_PointerCaptureLost;
        PreviewCanvasGrid.PointerExited += PreviewCanvasGrid_PointerExited;
        PreviewCanvasGrid.PointerMoved += PreviewCanvasGrid_PointerMoved;
        PreviewCanvasGrid.PointerPressed += PreviewCanvasGrid_PointerPressed;
        PreviewCanvasGrid.PointerReleased += PreviewCanvasGrid_PointerReleased;
        PreviewCanvasGrid.SizeChanged += PreviewCanvasGrid_SizeChanged;

        // Scrub bar
        ScrubFill.HorizontalAlignment = HorizontalAlignment.Left;
        ScrubBar.Child = ScrubFill;
        ScrubBar.PointerCanceled += ScrubBar_PointerCanceled;
        ScrubBar.PointerCaptureLost += ScrubBar_PointerCaptureLost;
        ScrubBar.PointerMoved += ScrubBar_PointerMoved;
        ScrubBar.PointerPressed += ScrubBar_PointerPressed;
        ScrubBar.PointerReleased += ScrubBar_PointerReleased;

        // Transport buttons
        BtnPlay.Content = PlayIcon;
        BtnToStart.Click += ToStart_Click;
        BtnStepBack.Click += StepBack_Click;
        BtnPlay.Click += Play_Click;
        BtnStepFwd.Click += StepFwd_Click;
        BtnToEnd.Click += ToEnd_Click;
        TransportButtons.Orientation = Orientation.Horizontal;
        TransportButtons.Children.Add(BtnToStart);
        TransportButtons.Children.Add(BtnStepBack);
        TransportButtons.Children.Add(BtnPlay);
        TransportButtons.Children.Add(BtnStepFwd);
        TransportButtons.Children.Add(BtnToEnd);

        // Guide menu
        GridNoneItem.GroupName = Grid2Item.GroupName = Grid3Item.GroupName = Grid4Item.GroupName = Grid5Item.GroupName = "Grid";
        FormatNoneItem.GroupName = FormatScopeItem.GroupName = FormatWideItem.GroupName = FormatSquareItem.GroupName = FormatPortraitItem.GroupName = "Format";
        GuideHideItem.Click += GuideHide_Click;
        GridNoneItem.Click += GuideGrid_Click;
        Grid2Item.Click += GuideGrid_Click;
        Grid3Item.Click += GuideGrid_Click;
        Grid4Item.Click += GuideGrid_Click;
        Grid5Item.Click += GuideGrid_Click;
        SafeActionItem.Click += GuideSafe_Click;
        SafeTitleItem.Click += GuideSafe_Click;
        SafeCenterItem.Click += GuideSafe_Click;
        FormatNoneItem.Click += GuideFormat_Click;
        FormatScopeItem.Click += GuideFormat_Click;
        FormatWideItem.Click += GuideFormat_Click;
        FormatSquareItem.Click += GuideFormat_Click;
        FormatPortraitItem.Click += GuideFormat_Click;
        GuideFlyout.Items.Add(GuideHideItem);
        GuideFlyout.Items.Add(new MenuFlyoutSeparator());
        GuideFlyout.Items.Add(GridNoneItem);
        GuideFlyout.Items.Add(Grid2Item);
        GuideFlyout.Items.Add(Grid3Item);
        GuideFlyout.Items.Add(Grid4Item);
        GuideFlyout.Items.Add(Grid5Item);
        GuideFlyout.Items.Add(new MenuFlyoutSeparator());
        GuideFlyout.Items.Add(SafeActionItem);
        GuideFlyout.Items.Add(SafeTitleItem);
        GuideFlyout.Items.Add(SafeCenterItem);
        GuideFlyout.Items.Add(new MenuFlyoutSeparator());
        GuideFlyout.Items.Add(FormatNoneItem);
        GuideFlyout.Items.Add(FormatScopeItem);
        GuideFlyout.Items.Add(FormatWideItem);
        GuideFlyout.Items.Add(FormatSquareItem);
        GuideFlyout.Items.Add(FormatPortraitItem);
        GuideFlyout.Opening += GuideFlyout_Opening;
        GuideFlyout.Closed += GuideFlyout_Closed;
        BtnGuides.Flyout = GuideFlyout;

        // Transport bar
        BtnPreviewResolution.Content = PreviewResolutionLabel;
        BtnPreviewResolution.Click += PreviewResolution_Click;
        BtnCaptureFrame.Click += CaptureFrame_Click;
        var timePanel = new StackPanel { Orientation = Orientation.Horizontal };
        timePanel.Children.Add(PlayheadText);
        timePanel.Children.Add(DurationText);
        var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
        statusPanel.Children.Add(AudioPrepareRing);
        statusPanel.Children.Add(AudioStatusLabel);
        statusPanel.Children.Add(StatusLabel);
        var toolPanel = new StackPanel { Orientation = Orientation.Horizontal };
        toolPanel.Children.Add(BtnPreviewResolution);
        toolPanel.Children.Add(BtnCaptureFrame);
        toolPanel.Children.Add(BtnGuides);
        CompactTransportRow.Height = new GridLength(0d);
        TransportBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TransportBar.RowDefinitions.Add(CompactTransportRow);
        TransportBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TransportBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TransportBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        TransportBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(timePanel, 1);
        Grid.SetColumn(statusPanel, 2);
        Grid.SetColumn(toolPanel, 3);
        TransportBar.Children.Add(TransportButtons);
        TransportBar.Children.Add(timePanel);
        TransportBar.Children.Add(statusPanel);
        TransportBar.Children.Add(toolPanel);
        TransportBar.SizeChanged += TransportBar_SizeChanged;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(PreviewCanvasGrid, 1);
        Grid.SetRow(ScrubBar, 2);
        Grid.SetRow(TransportBar, 3);
        root.Children.Add(header);
        root.Children.Add(PreviewCanvasGrid);
        root.Children.Add(ScrubBar);
        root.Children.Add(TransportBar);
        Content = root;
    }

    /// <summary>Lay out a fixed-width caption label beside its editor control.</summary>
    internal static Grid LabeledRow(string label, FrameworkElement control)
    {
        // The gap between the label and the editor reuses the TransformPivotRingSize constant.
        var row = new Grid { ColumnSpacing = TransformPivotRingSize };
        // A fixed 72-pixel label column keeps editors left-aligned when several rows are stacked.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72d) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 11d, Foreground = AppTheme.Text.TertiaryBrush });
        // The editor goes in the star column, so it takes whatever width remains after the label.
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    // === Teardown ===
    /// <summary>Release playback and preview resources.</summary>
    public void DisposeResources()
    {
        // Makes teardown idempotent; a second call returns at once instead of disposing shared
        // objects twice.
        if (_resourcesDisposed) return;
        _resourcesDisposed = true;
        // Drags, overlay, cursors and timers are stopped first, so no pending interaction or tick
        // runs against the objects disposed below.
        EndPendingTransformDrag(false);
        DisarmTransformOverlay();
        DisposePreviewCursors();
        StopTransformDragRefreshTimer();
        StopPreviewProbePoll();
        StopTimer();
        if (_clock is not null)
        {
            // Unsubscribing before the pause keeps clock events from calling into a control whose
            // resources are going away.
            _clock.FrameChanged -= OnClockFrame;
            _clock.IsPlayingChanged -= OnClockPlayingChanged;
            _clock.Pause();
        }
        // Decode, preroll and audio work are cancelled before the provider and frame stores they
        // use are disposed.
        _decodeCts?.Cancel();
        CancelPrerolls();
        _audioCts?.Cancel();
        // Nulling the provider makes later null-conditional calls on it do nothing.
        _provider?.Dispose(); _provider = null;
        _audioPlayback.Dispose();
        _playbackFrames.Dispose();
        _displayPool.Clear();
        _proxies?.Dispose();
        ClearNativeSource();
        _sourcePlayer.Dispose();
        HideGeneratingPreview();
        PreviewImage.Source = null;
        _displayBitmap = null;
    }

    /// <summary>Show a timeline frame without moving the playhead.</summary>
    public void ShowFrameWithoutSeeking(int frame)
    {
        // Only applies to the timeline tab when frames come from decoding; native video playback
        // is left alone.
        if (!_tabs.IsTimeline || UsesNativeVideo) return;
        // Setting the displayed frame to -1 forces RequestFrame to render even if that frame index
        // is already on screen; a negative request such as -5 is clamped to frame 0.
        _displayFrame = -1; RequestFrame(Math.Max(0, frame), true);
    }
    /// <summary>
    /// Forget cached frames and render the current playhead frame again
    /// without changing the selected monitor tab.
    /// </summary>
    public void InvalidateCurrentFrame()
    {
        // Dropping the provider's cache first makes the render below decode fresh frames instead
        // of reusing stale ones.
        _provider?.Invalidate();
        _displayFrame = -1;
        // The timeline's native source is reconfigured before the branch below, which seeks it.
        if (_tabs.IsTimeline) ConfigureTimelineNative(PlayheadFrame);
        if (UsesNativeVideo) SeekNativeToMonitorFrame(PlayheadFrame);
        else RequestFrame(PlayheadFrame, true);
        // The transform overlay is synced after the frame request so its handles match the newly
        // requested frame.
        SyncTransformOverlay();
    }

    // === Session binding ===
    /// <summary>Bind session state so the preview control can publish UI changes.</summary>
    public void Bind(ProjectSession? session, bool resetMonitor = true)
    {
        // Records whether playback was running when binding began, as 1 or 0.
        PlaybackTrace("lifecycle-bind-playing", IsPlaying ? 1 : 0);
        _transportGeneration++;   // invalidate queued previous-timeline transport
        var packagePath = session?.PackagePath;
        // Counts as the same session only if the same instance is bound and a provider already
        // exists; the first bind of a session builds one.
        var sameSession = session is not null && ReferenceEquals(_session, session) && _provider is not null;
        // Same workspace means the same session instance, or a non-empty package path equal to the
        // bound one ignoring case, so a reloaded session for the same package keeps its tabs. A
        // null session is never the same workspace.
        var sameWorkspace = session is not null && _session is not null && (ReferenceEquals(_session, session) || (!string.IsNullOrEmpty(packagePath) && string.Equals(_boundPackagePath, packagePath, StringComparison.OrdinalIgnoreCase)));
        var previousTimelineId = _boundTimelineId;
        // A timeline switch is only recognised within the same workspace and after a timeline id
        // was recorded; the id comparison is case-sensitive.
        var timelineSwitched = sameWorkspace && previousTimelineId is not null && !string.Equals(previousTimelineId, session?.ActiveTimeline.Id, StringComparison.Ordinal);
        _session = session;
        _boundPackagePath = packagePath;
        _boundTimelineId = session?.ActiveTimeline.Id;
        _decodeGeneration++;   // invalidate in-flight monitor decode publication
        // Clearing the busy flag lets the next frame request start at once rather than wait on
        // decode work that was just cancelled.
        _decodeBusy = false;
        _decodeCts?.Cancel();
        // A different session gets a fresh frame provider bound to its
        // resolver and timelines; the same session only drops cached frames.
        if (!sameSession)
        {
            var oldProvider = _provider;
            // The resolution pipeline is synced before the provider is built so the new provider
            // gets the current maximum preview dimension.
            SyncPreviewResolutionPipeline();
            _provider = session is null ? null : new PreviewFrameProvider(_playbackFrames, session.Resolver, SessionTimelineLookup.For(session), global::Dalrenor.Media.Hardware.HardwareAccelerationMode.PreferHardware, _previewResolution.MaxDimension);
            // The old provider is disposed only after its replacement is assigned.
            oldProvider?.Dispose();
        }
        else
        {
            // Safe to dereference here because sameSession already required a non-null provider.
            _provider.Invalidate();
            SyncPreviewResolutionPipeline();
        }
        // Any reset, new workspace or timeline change ends an in-progress transform drag without
        // applying it.
        if ((timelineSwitched || !sameWorkspace || session is null) || resetMonitor)
        {
            EndPendingTransformDrag(false);
            DisarmTransformOverlay();
            StopTransformDragRefreshTimer();
        }
        // A new workspace or timeline discards retained prerolls and shared
        // display frames so another project cannot flash stale frames.
        if (timelineSwitched || !sameWorkspace || session is null)
        {
            CancelPrerolls();
            _playbackFrames.Reset();
            _proxies?.CancelPendingTranscodes();
            if (_proxyStatus is not null) { _proxyStatus = null; RefreshStatusLabel(); }
        }
        var timeline = session?.ActiveTimeline;
        // Shows an em dash when no timeline is bound; the canvas-size button is disabled in that
        // case.
        ResolutionLabel.Text = timeline is null ? "—" : $"{timeline.Width}×{timeline.Height}";
        BtnCanvasSize.IsEnabled = timeline is not null;
        RedrawGuides();
        // Without a session the monitor falls back to a single timeline tab at frame 0 and stops
        // here.
        if (session is null)
        {
            _lastPresentedSize = null;
            ResetTransportState();
            ClearNativeSource();
            _tabs.Reset("Timeline");
            _sourceAudioTimeline = null;
            _playbackFrames.Reset();
            EnsureClock(true);
            PlayheadFrame = 0;
            RebuildTabStrip();
            UpdatePreviewResolutionLabel(); return;
        }
        var timelineName = string.IsNullOrWhiteSpace(timeline?.Name) ? "Timeline" : timeline.Name;
        _tabs.RenameTimeline(timelineName);
        // A full reset restores the playhead saved in the session's view state for both the
        // timeline and the monitor.
        if (resetMonitor || !sameWorkspace)
        {
            _lastPresentedSize = null;
            ResetTransportState();
            ClearNativeSource();
            _tabs.Reset(timelineName);
            _sourceAudioTimeline = null;
            _playbackFrames.Reset();
            SyncPreviewResolutionPipeline();
            EnsureClock(true);
            var viewStatePlayhead = ViewStatePlayhead(session);
            _timelinePlayhead = viewStatePlayhead; PlayheadFrame = viewStatePlayhead;
            RebuildTabStrip(); UpdatePreviewResolutionLabel(); return;
        }
        // PruneMissing closes tabs whose asset ids are no longer in the manifest and reports
        // whether any tab was removed.
        var liveAssetIds = session.Manifest.Entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        var removedTabs = _tabs.PruneMissing(liveAssetIds);
        // On a timeline switch, the new timeline's saved playhead is loaded and the timeline tab
        // is selected.
        if (timelineSwitched)
        {
            _timelinePlayhead = ViewStatePlayhead(session);
            if (!_tabs.IsTimeline) _tabs.Select("__timeline__");
        }
        if (!resetMonitor && sameWorkspace && !timelineSwitched && !_tabs.IsTimeline && !removedTabs)
        {
            // The same workspace with a source tab still open: sync the source
            // in place and keep the clock, refreshing the frame only when the
            // source's generation state changed.
            DisarmTransformOverlay();
            SyncSourceFromActiveTab();
            SyncPreviewResolutionPipeline();
            EnsureClock(false);
            var selectedSource = _tabs.Active.MediaRef is null ? null : session.Resolver.Entry(_tabs.Active.MediaRef);
            var generationChanged = MediaGenerationPresentation.Classify(selectedSource) != MediaGenerationState.None
                || PreviewGeneratingOverlay.Visibility == Visibility.Visible
                || Placeholder.Visibility == Visibility.Visible
                || !string.Equals(_previewGeneratingMediaRef, selectedSource?.Id, StringComparison.Ordinal)
                || !string.Equals(_previewGeneratingStatus, selectedSource?.GenerationStatus, StringComparison.Ordinal);
            // Clamps a playhead past the end onto the last frame: with 120 frames, 150 becomes
            // 119; with zero frames it becomes 0.
            if (PlayheadFrame >= MonitorDurationFrames) PlayheadFrame = Math.Max(0, MonitorDurationFrames - 1);
            else if (generationChanged) { _displayFrame = -1; RequestFrame(PlayheadFrame, true); }
            RebuildTabStrip(); UpdateLabels(PlayheadFrame);
            UpdatePreviewResolutionLabel(); return;
        }
        // Fallback for the timeline tab, a timeline switch, or pruned tabs: transport state is
        // reset and the playhead is restored for whichever tab is now active.
        _lastPresentedSize = null;
        ResetTransportState();
        SyncPreviewResolutionPipeline();
        EnsureClock(false);
        _displayFrame = -1;
        PlayheadFrame = _tabs.IsTimeline ? _timelinePlayhead : _sourcePlayhead;
        RebuildTabStrip();
        UpdatePreviewResolutionLabel();
    }

    /// <summary>Holds the 1 ms system timer resolution while playback runs.</summary>
    private static class PlaybackTimerResolution
    {
        /// <summary>
        /// Set to 1 while the 1 ms resolution is held and 0 otherwise.
        /// </summary>
        private static int _held;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint period);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern uint timeEndPeriod(uint period);

        public static void Acquire()
        {
            // Interlocked.Exchange lets only the first Acquire call timeBeginPeriod, so repeated
            // Acquire calls never stack requests that one Release could not undo.
            if (Interlocked.Exchange(ref _held, 1) == 0) timeBeginPeriod(1u);
        }

        public static void Release()
        {
            // Only ends the period if it was held, so extra Release calls do nothing.
            if (Interlocked.Exchange(ref _held, 0) == 1) timeEndPeriod(1u);
        }
    }

    /// <summary>Snaps caption overlay positions to the frame center.</summary>
    private static class CaptionOverlaySnap
    {
        public const double Center = 0.5;
        public const double Threshold = 0.02;

        /// <summary>
        /// Values within 0.02 of center snap to it: 0.51 and 0.485 become 0.5, while 0.53 and 0.47
        /// stay unchanged.
        /// </summary>
        public static double Snap(double value) => Math.Abs(value - Center) < Threshold ? Center : value;
    }
}
