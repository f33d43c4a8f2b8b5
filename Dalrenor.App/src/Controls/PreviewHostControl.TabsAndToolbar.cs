/*
 * Runs the preview monitor's tab strip, toolbar menus, preview-resolution pipeline, canvas-size
 * changes, scrub bar and transport buttons. The constructor wires up the proxy selector, the
 * sequential frame source, the native MediaPlayer and the audio playback callbacks. Every tab
 * change follows the same order: pause if playing, RememberPlayhead for the tab being left, change
 * the active tab in _tabs, then ApplyActiveMonitor. Resolution and canvas changes drop presented
 * state and buffers and then call SyncPreviewResolutionPipeline. Scrubbing sets PlayheadFrame,
 * which limits frame requests to one per 50 ms while a scrub is active.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Dalrenor.App.Audio;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.IO;
using Dalrenor.Core.Session;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Ui;
using Dalrenor.Media;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Cache;
using Dalrenor.Media.Export;
using Dalrenor.Media.Playback;
using Windows.Media.Playback;
using Dalrenor.Core.Preview;

namespace Dalrenor.App.Controls;

public sealed partial class PreviewHostControl : UserControl
{
    public event EventHandler<int>? PlayheadChanged;
    public event EventHandler? PlaybackStateChanged;
    public event EventHandler? MonitorChanged;
    public event EventHandler<CaptionOverlayPositionEventArgs>? CaptionOverlayPositionChanged;
    public event EventHandler? ProjectSettingsChanged;
    public event EventHandler<string>? ClipTransformActivated;
    public event EventHandler? ClipTransformDragStarting;
    public event EventHandler<string>? ClipTransformPreviewing;
    public event EventHandler<string>? ClipTransformCommitted;
    public event EventHandler<string>? ClipTransformCanceled;

    /// <summary>
    /// Guide settings are read from the store once, when the control is constructed.
    /// </summary>
    private PreviewGuideState _guides = PreviewGuideStore.Load();

    private readonly PreviewTabController _tabs = new("Timeline");

    /// <summary>
    /// The starting preview resolution comes from saved user preferences, and
    /// ApplyPreviewResolution writes the chosen tag back.
    /// </summary>
    private Core.Preview.PreviewResolution _previewResolution = UserPreferences.Load(null).ResolvePreviewResolution();
    private bool _showStatusLabel = true;
    private readonly StopwatchTimeSource _time = new();
    private CancellationTokenSource _prerollCts = new();
    private readonly TimelineAudioDecoder _audioDecoder = new TimelineAudioDecoder(null);
    private readonly TimelineAudioPlayback _audioPlayback = new();
    private readonly MediaPlayer _sourcePlayer = new();
    private double _nativePlaybackRate = 1.0;
    /// <summary>
    /// A value of -1 means no frame has been shown yet. In native-video mode the PlayheadFrame
    /// setter assigns the seeked frame here directly.
    /// </summary>
    private int _displayFrame = -1;
    /// <summary>
    /// Retains up to 64 MiB of frame buffers at first. SyncPreviewResolutionPipeline raises this to
    /// 96 MiB when the effective decode dimension is above 1920.
    /// </summary>
    private readonly FrameBufferPool _displayPool = new(64L * 1024 * 1024);
    /// <summary>
    /// The caption canvas defaults to 1920×1080 until another size is assigned.
    /// </summary>
    private int _captionCanvasWidth = 1920;
    private int _captionCanvasHeight = 1080;
    private double _captionDragOriginX = 0.5;
    private double _captionDragOriginY = 0.9;
    private readonly ClipLiveEdit _transformDragLive = new();
    /// <summary>
    /// Default lower and upper scale-factor limits used during a transform drag.
    /// </summary>
    private double _transformDragMinScaleFactor = 0.05;
    private double _transformDragMaxScaleFactor = 4.0;
    private double _transformDragStartFontScale = 1.0;
    private readonly Dictionary<InputSystemCursorShape, InputSystemCursor> _previewCursors = new();
    /// <summary>
    /// Rotate cursors are cached by their size and colour, so each pair is built only once.
    /// </summary>
    private readonly Dictionary<(int Size, int Argb), InputCursor> _rotateCursors = new();
    private int _activeRotateCursorBucket = -1;
    private string _previewCursorDebugName = "Arrow";
    private bool _followPlayhead = true;
    private int _sourceDurationFrames = 1;

    public PreviewHostControl()
    {
        // A resolution with no MaxDimension falls back to 1280 when sizing the first proxy
        // selector and frame source.
        var initialMaxDimension = _previewResolution.MaxDimension ?? 1280;
        // When ProxiesDisabled is set, _proxies stays null. Later code null-checks it, and the
        // frame source receives null.
        _proxies = ProxiesDisabled
            ? null
            : new ProxySourceSelector(
                new ProxyCache(MediaCachePaths.Default, null, ProxyCacheBudgetBytes, null),
                initialMaxDimension,
                null);
        _playbackFrames = new SequentialFrameSource(null, null, initialMaxDimension, _proxies, true);

        // InitializeComponent has to run before the named buttons and overlays below are used.
        InitializeComponent();
        UpdatePreviewResolutionLabel();

        if (_proxies is not null)
        {
            // Proxy state changes are queued onto the control's DispatcherQueue, so
            // OnProxyStateChanged runs on the UI thread.
            _proxies.StateChanged += status =>
                DispatcherQueue.TryEnqueue(() => OnProxyStateChanged(status));
        }

        // Decoder restart and preroll events are only traced when TracingPlayback is on. They log
        // -1 if there is no clock yet.
        _playbackFrames.DecoderRestarted += () =>
        {
            if (TracingPlayback)
            {
                PlaybackTrace("restart", _clock?.CurrentFrame ?? -1);
            }
        };
        _playbackFrames.DecoderPrerolled += () =>
        {
            if (TracingPlayback)
            {
                PlaybackTrace("preroll", _clock?.CurrentFrame ?? -1);
            }
        };

        SyncGuideMenu();

        // One handler instance is shared by every toolbar button so that key presses on the chrome
        // go to Chrome_PreviewKeyDown.
        var chromeKeyDown = new KeyEventHandler(Chrome_PreviewKeyDown);
        foreach (var button in new[]
                 {
                     BtnTabBack, BtnTabForward, BtnCloseAllTabs, BtnCanvasSize, BtnToStart, BtnStepBack,
                     BtnPlay, BtnStepFwd, BtnToEnd, BtnPreviewResolution, BtnCaptureFrame, BtnGuides,
                 })
        {
            // Passing false means the handler is skipped for key events that are already marked
            // handled.
            button.AddHandler(UIElement.PreviewKeyDownEvent, chromeKeyDown, false);
        }

        AutomationProperties.SetHelpText(GuideOverlay, "Composition guides. Not included in export or capture.");
        AutomationProperties.SetHelpText(TransformOverlay, "Direct clip placement overlay. Not included in export or capture.");

        // The control listens to its own MonitorChanged event so the transform overlay follows
        // monitor switches.
        MonitorChanged += (_, _) => OnTransformMonitorChanged();
        StartPreviewProbePoll();
        RedrawGuides();

        // The native player never starts on open and never loops. Its CommandManager is disabled,
        // so system media controls do not drive it.
        _sourcePlayer.AutoPlay = false;
        _sourcePlayer.CommandManager.IsEnabled = false;
        _sourcePlayer.MediaOpened += SourcePlayer_MediaOpened;
        _sourcePlayer.MediaEnded += SourcePlayer_MediaEnded;
        _sourcePlayer.MediaFailed += SourcePlayer_MediaFailed;
        _sourcePlayer.IsLoopingEnabled = false;

        // Audio device errors are marshalled to the UI thread and shortened before they are shown
        // in the status area.
        _audioPlayback.DeviceError += message =>
            DispatcherQueue.TryEnqueue(() => SetAudioStatus("Audio device error: " + ShortStatus(message)));

        Unloaded += (_, _) => PlaybackTrace("lifecycle-unloaded-playing", IsPlaying ? 1 : 0);
        // Loaded can fire again after Unloaded. The tab strip and current frame are rebuilt each
        // time, unless resources were already disposed.
        Loaded += (_, _) =>
        {
            PlaybackTrace("lifecycle-loaded-playing", IsPlaying ? 1 : 0);
            if (_resourcesDisposed)
            {
                return;
            }

            RebuildTabStrip();
            InvalidateCurrentFrame();
        };
    }

    public bool IsTimelineMonitor => _tabs.IsTimeline;

    public bool IsPlaying => _clock?.IsPlaying ?? false;

    /// <summary>
    /// Returns silence (0, 0) unless the timeline monitor is active, audio playback is ready and an
    /// audio program exists.
    /// </summary>
    public (float, float) GetTimelineAudioLevels(int frame)
    {
        if (!IsTimelineMonitor || !_audioPlayback.IsReady || _audioProgram is not { } program)
        {
            return (0f, 0f);
        }

        return TimelineAudioLevelSampler.PeakAtFrame(program, frame);
    }

    /// <summary>
    /// The getter returns 0 when no clock exists. The setter seeks the clock, stores the playhead,
    /// updates native video and audio, then requests a decoded frame, with throttling while
    /// scrubbing.
    /// </summary>
    public int PlayheadFrame
    {
        get => _clock?.CurrentFrame ?? 0;
        set
        {
            // EnsureClock guarantees _clock is non-null, which the null-forgiving access on the
            // next line relies on.
            EnsureClock(false);
            _clock!.SeekToFrame(value);
            StorePlayhead(value);
            if (_tabs.IsTimeline)
            {
                ConfigureTimelineNative(value);
            }

            // In native-video mode the player itself seeks and shows the frame, so _displayFrame
            // is set directly and any pending decoded frame is dropped.
            if (UsesNativeVideo)
            {
                SeekNativeToMonitorFrame(value);
                ShowNativeSource();
                _displayFrame = value;
                _pendingFrame = null;
            }

            // Timeline audio follows the playhead unless this is a source tab playing native
            // video. A scrub plays a short scrub snippet; otherwise a seek keeps the current play
            // state.
            if (_tabs.IsTimeline || !UsesNativeVideo)
            {
                if (_scrubbing)
                {
                    _audioPlayback.PlayScrubAtFrame(value, null);
                }
                else if (_audioPlayback.IsReady)
                {
                    _audioPlayback.SeekToFrame(value, _clock.IsPlaying);
                }
            }

            // While scrubbing, a seek within 50 ms of the last refresh only records _pendingFrame
            // and updates labels and listeners. For example, with the last refresh at 1000, a move
            // at 1020 is deferred. A move at 1060 requests a frame and moves the mark to 1060.
            if (_scrubbing)
            {
                var now = Environment.TickCount64;
                if (now - _lastScrubRefreshTicks < 50)
                {
                    _pendingFrame = value;
                    UpdateLabels(value);
                    RaisePlayheadChanged(value);
                    return;
                }

                _lastScrubRefreshTicks = now;
            }

            if (!UsesNativeVideo)
            {
                RequestFrame(value, false);
            }

            UpdateLabels(value);
            RaisePlayheadChanged(value);
        }
    }

    // ---- preview tabs ------------------------------------------------------

    private void PreviewTab_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a tab id are handled.
        if (sender is not Button { Tag: string id })
        {
            return;
        }

        // Clicking the tab that is already active does nothing, so playback is not paused
        // needlessly.
        if (_tabs.ActiveId == id)
        {
            return;
        }

        if (IsPlaying)
        {
            PauseTransport();
        }

        // The playhead is remembered before Select, so it is stored against the tab being left.
        RememberPlayhead();
        // ApplyActiveMonitor runs only when Select reports that the active tab actually changed.
        if (_tabs.Select(id))
        {
            ApplyActiveMonitor();
        }
    }

    private void PreviewTabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id })
        {
            return;
        }

        // Pausing and remembering the playhead only matter when the tab being closed is the active
        // one.
        var wasActive = _tabs.ActiveId == id;
        if (wasActive && IsPlaying)
        {
            PauseTransport();
        }

        if (wasActive)
        {
            RememberPlayhead();
        }

        // If Close reports an active-tab change, the monitor is reapplied. Otherwise only the
        // strip is rebuilt, to drop the closed tab.
        if (_tabs.Close(id))
        {
            ApplyActiveMonitor();
        }
        else
        {
            RebuildTabStrip();
        }
    }

    private void TabBack_Click(object sender, RoutedEventArgs e)
    {
        // Back navigation follows the same pause, remember, change and apply order as a tab click.
        if (!_tabs.CanGoBack)
        {
            return;
        }

        if (IsPlaying)
        {
            PauseTransport();
        }

        RememberPlayhead();
        if (_tabs.Back())
        {
            ApplyActiveMonitor();
        }
    }

    private void TabForward_Click(object sender, RoutedEventArgs e)
    {
        // Forward navigation mirrors TabBack_Click.
        if (!_tabs.CanGoForward)
        {
            return;
        }

        if (IsPlaying)
        {
            PauseTransport();
        }

        RememberPlayhead();
        if (_tabs.Forward())
        {
            ApplyActiveMonitor();
        }
    }

    private void CloseAllSourceTabs()
    {
        // With one tab or none there is nothing to close, so playback and the playhead are left
        // alone.
        if (_tabs.Tabs.Count <= 1)
        {
            return;
        }

        if (IsPlaying)
        {
            PauseTransport();
        }

        RememberPlayhead();
        _tabs.CloseAllMedia();
        ApplyActiveMonitor();
    }

    // ---- preview more (⋯) menu ---------------------------------------------

    private void PreviewMore_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so its enabled states reflect the current session
        // and tabs.
        var flyout = new MenuFlyout();

        var canvasItem = new MenuFlyoutItem
        {
            Text = "Canvas Size…",
            IsEnabled = _session is not null,
        };
        // The dialog task is started and discarded; the click handler does not await it.
        canvasItem.Click += (_, _) => _ = OpenCanvasSizeDialogAsync();
        flyout.Items.Add(canvasItem);

        var previewResolution = new MenuFlyoutSubItem { Text = "Frame Preview" };
        PopulatePreviewResolutionMenuItems(previewResolution.Items);
        flyout.Items.Add(previewResolution);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var closeAll = new MenuFlyoutItem
        {
            Text = "Close All Source Tabs",
            IsEnabled = _tabs.HasSourceTabs,
        };
        closeAll.Click += (_, _) => CloseAllSourceTabs();
        flyout.Items.Add(closeAll);
        // The menu is anchored below the close-all button, aligned to the right.
        Controls.Shared.WindowPopout.ShowMenuAt(flyout, BtnCloseAllTabs, PopoutSide.Bottom, PopoutAlignment.Right);
    }

    // ---- preview resolution ------------------------------------------------

    private void PreviewResolution_Click(object sender, RoutedEventArgs e)
    {
        var flyout = new MenuFlyout();
        PopulatePreviewResolutionMenuItems(flyout.Items);
        Controls.Shared.WindowPopout.ShowMenuAt(flyout, BtnPreviewResolution, PopoutSide.Top, PopoutAlignment.Right);
    }

    /// <summary>
    /// Shared by the standalone resolution menu and the Frame Preview submenu. Labels are built
    /// from the active monitor's native size.
    /// </summary>
    private void PopulatePreviewResolutionMenuItems(IList<MenuFlyoutItemBase> items)
    {
        var (nativeWidth, nativeHeight) = ActiveMonitorNativeSize();

        foreach (var preset in Core.Preview.PreviewResolution.Presets)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = preset.MenuLabel(nativeWidth, nativeHeight),
                IsChecked = !_previewResolution.IsCustom && _previewResolution == preset,
            };
            var chosen = preset;
            item.Click += (_, _) => ApplyPreviewResolution(chosen);
            items.Add(item);
        }

        items.Add(new MenuFlyoutSeparator());
        var custom = new ToggleMenuFlyoutItem
        {
            Text = _previewResolution.CustomMenuLabel(nativeWidth, nativeHeight),
            IsChecked = _previewResolution.IsCustom,
        };
        custom.Click += (_, _) => _ = OpenPreviewResolutionDialogAsync();
        items.Add(custom);
    }

    /// <summary>
    /// Returns the timeline size for the timeline tab, or the source size of the active tab's media
    /// entry. If the size is unknown or either side is zero or less, it returns (null, null).
    /// </summary>
    private (int? Width, int? Height) ActiveMonitorNativeSize()
    {
        if (_tabs.IsTimeline)
        {
            var timeline = _session?.ActiveTimeline;
            return timeline is null || timeline.Width <= 0 || timeline.Height <= 0 ? (null, null) : (timeline.Width, timeline.Height);
        }

        var tabId = _tabs.Active.MediaRef;
        if (tabId is not null && _session?.Resolver.Entry(tabId) is { SourceWidth: > 0, SourceHeight: > 0 } entry)
        {
            return (entry.SourceWidth, entry.SourceHeight);
        }

        return (null, null);
    }

    /// <summary>
    /// The timeline tab passes its own dimensions to ResolveDecodeMaxDimension. Source tabs pass
    /// nulls.
    /// </summary>
    private int EffectiveDecodeMaxDimension()
    {
        if (_tabs.IsTimeline)
        {
            var timeline = _session?.ActiveTimeline;
            return _previewResolution.ResolveDecodeMaxDimension(timeline?.Width, timeline?.Height);
        }

        return _previewResolution.ResolveDecodeMaxDimension(null, null);
    }

    /// <summary>
    /// Pushes one effective decode dimension to the proxy selector and the frame source. The
    /// provider gets the resolution's own MaxDimension instead. The display pool's retention budget
    /// is adjusted to match.
    /// </summary>
    private void SyncPreviewResolutionPipeline()
    {
        var effective = EffectiveDecodeMaxDimension();

        // The change check is taken before the assignment below. A changed proxy dimension clears
        // the cached proxy status and refreshes the label.
        var proxyDimensionChanged = _proxies is not null && _proxies.PreviewMaxDimension != effective;
        if (_proxies is not null)
        {
            _proxies.PreviewMaxDimension = effective;
        }

        if (proxyDimensionChanged)
        {
            _proxyStatus = null;
            RefreshStatusLabel();
        }

        _playbackFrames.MaxDimension = effective;
        if (_provider is not null)
        {
            _provider.MaxDimension = _previewResolution.MaxDimension;
        }

        // For example, an effective dimension of 2160 keeps 96 MiB of buffers, while 1920 or less
        // keeps 64 MiB.
        var retainedBytes = effective > 1920 ? 96L * 1024 * 1024 : 64L * 1024 * 1024;
        if (_displayPool.MaxRetainedBytes != retainedBytes)
        {
            _displayPool.MaxRetainedBytes = retainedBytes;
        }
    }

    private void UpdatePreviewResolutionLabel()
    {
        // Returns early when the named label element is not available.
        if (PreviewResolutionLabel is null)
        {
            return;
        }

        var (nativeWidth, nativeHeight) = ActiveMonitorNativeSize();
        int? presentedWidth = null;
        int? presentedHeight = null;
        // The presented size is cleared by resolution and canvas changes. Until a new frame is
        // presented, the label gets nulls for it.
        if (_lastPresentedSize is { } presented)
        {
            presentedWidth = presented.Item1;
            presentedHeight = presented.Item2;
        }

        PreviewResolutionLabel.Text = _previewResolution.ButtonLabel(
            presentedWidth, presentedHeight, nativeWidth, nativeHeight, _compactPreviewResolutionLabel);
    }

    private void ApplyPreviewResolution(Core.Preview.PreviewResolution next)
    {
        // Choosing the resolution that is already active changes nothing, not even the saved
        // preference.
        if (next == _previewResolution)
        {
            return;
        }

        _previewResolution = next;
        try
        {
            var prefs = UserPreferences.Load(null);
            prefs.Preview.Resolution = next.Tag;
            UserPreferences.Save(prefs, null);
        }
        catch
        {
            // Saving the preference is best-effort; the new resolution still applies.
        }

        // Bumps the decode generation, clears the busy flag and cancels the current decode and any
        // prerolls before the pipeline is resized. The retained display buffers are dropped as
        // well.
        _decodeGeneration++;
        _decodeBusy = false;
        _decodeCts?.Cancel();
        CancelPrerolls();
        _lastPresentedSize = null;
        _displayPool.Clear();
        SyncPreviewResolutionPipeline();
        UpdatePreviewResolutionLabel();
        // A new frame is requested only when a session exists to render from.
        if (_session is not null)
        {
            InvalidateCurrentFrame();
        }
    }

    // ---- preview toolbar: canvas size (aspect + file quality) -------------

    private void CanvasSize_Click(object sender, RoutedEventArgs e)
    {
        // The canvas menu needs a session, since it reads and edits the active timeline's size.
        if (_session is null)
        {
            return;
        }

        var timeline = _session.ActiveTimeline;
        // Both tags come from the timeline's current width and height. Either tag is null when no
        // preset matches.
        var currentAspect = CanvasSizePresets.MatchAspectTag(timeline.Width, timeline.Height);
        var currentQuality = CanvasSizePresets.MatchQualityTag(timeline.Width, timeline.Height);
        var flyout = new MenuFlyout();

        foreach (var (tag, label) in CanvasSizePresets.Aspects)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = string.Equals(currentAspect, tag, StringComparison.Ordinal),
            };
            var aspectTag = tag;
            // Picking an aspect keeps the current quality tag. Picking a quality passes null for
            // the aspect.
            item.Click += (_, _) => ApplyCanvasSettings(aspectTag, currentQuality);
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());

        foreach (var (tag, _) in CanvasSizePresets.Qualities)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = tag,
                IsChecked = string.Equals(currentQuality, tag, StringComparison.Ordinal),
            };
            var qualityTag = tag;
            item.Click += (_, _) => ApplyCanvasSettings(null, qualityTag);
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());

        // The custom item is checked, and shows the actual size, when either the aspect or the
        // quality has no matching preset.
        var isCustom = currentAspect is null || currentQuality is null;
        var custom = new ToggleMenuFlyoutItem
        {
            Text = isCustom ? $"Custom ({timeline.Width}×{timeline.Height})…" : "Custom size…",
            IsChecked = isCustom,
        };
        custom.Click += (_, _) => _ = OpenCanvasSizeDialogAsync();
        flyout.Items.Add(custom);
        Controls.Shared.WindowPopout.ShowMenuAt(flyout, BtnCanvasSize, PopoutSide.Bottom, PopoutAlignment.Right);
    }

    /// <summary>
    /// Applies the edit through EditCommands.SetProjectSettings. If the result is not Ok, nothing
    /// in the preview changes and ProjectSettingsChanged is not raised.
    /// </summary>
    private void ApplyCanvasSettings(string? aspectRatio, string? quality, int? width = null, int? height = null)
    {
        if (_session is null)
        {
            return;
        }

        var result = EditCommands.SetProjectSettings(_session, null, width, height, aspectRatio, quality, null, null);
        if (!result.Ok)
        {
            return;
        }

        var timeline = _session.ActiveTimeline;
        // The label uses the timeline dimensions read back after the edit, rather than the
        // requested values.
        ResolutionLabel.Text = $"{timeline.Width}×{timeline.Height}";
        _lastPresentedSize = null;
        _displayPool.Clear();
        SyncPreviewResolutionPipeline();
        UpdatePreviewResolutionLabel();
        RedrawGuides();
        SyncTransformOverlay();
        ProjectSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- scrub bar -----------------------------------------------------------

    private void ScrubBar_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Capturing the pointer keeps move and release events coming when the pointer leaves the
        // bar. BeginScrub runs before the first seek so the PlayheadFrame setter sees _scrubbing.
        ScrubBar.CapturePointer(e.Pointer);
        BeginScrub();
        SeekFromScrub(e.GetCurrentPoint(ScrubBar).Position);
        e.Handled = true;
    }

    private void ScrubBar_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves are ignored unless a press on the bar started a scrub.
        if (!_scrubbing)
        {
            return;
        }

        SeekFromScrub(e.GetCurrentPoint(ScrubBar).Position);
        e.Handled = true;
    }

    private void ScrubBar_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_scrubbing)
        {
            return;
        }

        // The release point is applied as a final seek before the scrub ends.
        SeekFromScrub(e.GetCurrentPoint(ScrubBar).Position);
        ScrubBar.ReleasePointerCapture(e.Pointer);
        EndScrub();
        e.Handled = true;
    }

    private void ScrubBar_PointerCanceled(object sender, PointerRoutedEventArgs e)
        => EndPointerScrub();

    private void ScrubBar_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        => EndPointerScrub();

    /// <summary>
    /// A cancelled press or lost capture ends the scrub without a final seek, leaving the playhead
    /// at the last moved position.
    /// </summary>
    private void EndPointerScrub()
    {
        if (_scrubbing)
        {
            EndScrub();
        }
    }

    /// <summary>
    /// Maps the pointer X inside the bar's padding to a frame. For example, with 8 px padding on
    /// each side and a width of 216, the usable width is 200. X = 108 gives 0.5, and with 101
    /// frames the last frame is 100, so the result is frame 50. A zero-length monitor always gives
    /// frame 0, and the minimum usable width of 1 avoids dividing by zero.
    /// </summary>
    private void SeekFromScrub(Point position)
    {
        var left = ScrubBar.Padding.Left;
        var usableWidth = Math.Max(1.0, ScrubBar.ActualWidth - ScrubBar.Padding.Left - ScrubBar.Padding.Right);
        var fraction = Math.Clamp((position.X - left) / usableWidth, 0.0, 1.0);
        var lastFrame = Math.Max(0, MonitorDurationFrames - 1);
        PlayheadFrame = Math.Min(lastFrame, (int)Math.Round(fraction * lastFrame));
    }

    // ---- transport -----------------------------------------------------------

    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();

    private void ToStart_Click(object sender, RoutedEventArgs e) => GoToStart();

    private void ToEnd_Click(object sender, RoutedEventArgs e) => GoToEnd();

    private void StepBack_Click(object sender, RoutedEventArgs e) => Step(-1);

    private void StepFwd_Click(object sender, RoutedEventArgs e) => Step(1);
}
