/*
 * Hosts the editor shell: it binds the current project session from AppSession to the child panels
 * and the view model, routes menu, toolbar, context-menu and keyboard commands into edits, and
 * keeps the shared playhead, selection and keyboard focus consistent across panels. Session
 * Changed events enqueue a refresh through EditorSessionTimers, whose callback RunSessionRefresh
 * rebuilds the panels only when the session revision differs from the one last rendered. Most
 * commands end in ExecuteEditorCommand, which usually flushes pending panel edits first and calls
 * RefreshAfterEdit only when the edit reports success. Two flags are shared across handlers: one
 * stops playhead updates from echoing between the timeline and the preview, and one keeps focus in
 * place while selection is changed by code. The constructor builds helpers, OnLoaded and
 * OnNavigatedTo attach handlers and bind the session, and OnUnloaded and OnNavigatedFrom undo that
 * work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Dalrenor.App.Controls;
using Dalrenor.App.Controls.Dialogs;
using Dalrenor.App.Controls.Editor;
using Dalrenor.App.Controls.Export;
using Dalrenor.App.Controls.TimelineChrome;
using Dalrenor.App.Services;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Core.Project;
using Dalrenor.Core.IO;
using Dalrenor.Core.Updates;
using Windows.System;

namespace Dalrenor.App.Views.Editor;

/// <summary>Editor shell: wires panels, session sync, and shell chrome.</summary>
public sealed partial class EditorPage
{
    /// <summary>
    /// Derived shell state (title label, status text, project name and path, media items, timeline
    /// tabs, panel visibility flags); it is re-read from the session by RefreshFromSession before
    /// chrome is updated.
    /// </summary>
    private readonly EditorShellViewModel _vm = new();
    /// <summary>
    /// Export dialog and queue owner; its status and queue events are wired in the constructor, and
    /// it is attached to the dispatcher in OnLoaded and detached in OnUnloaded.
    /// </summary>
    private readonly ExportCoordinator _exports = new();
    private readonly EditorShellLayoutController _layout;
    /// <summary>
    /// Drives two callbacks, RunSessionRefresh and RunAutosave, and is given a predicate that
    /// reports whether any live gesture is in progress.
    /// </summary>
    private readonly EditorSessionTimers _timers;
    private readonly TimelineAudioLevelSampler _audioSampler;
    /// <summary>
    /// Panels that share IEditorPanelSurface; they are bound, refreshed, flushed and given the
    /// playhead together, in this array's order.
    /// </summary>
    private readonly IEditorPanelSurface[] _surfaces;
    /// <summary>
    /// The four routed-event handlers are created once and kept, so the exact delegate passed to
    /// AddHandler in WireRightHandEvents is the one later passed to RemoveHandler.
    /// </summary>
    private readonly KeyEventHandler _rootKeyDownHandler;
    private readonly KeyEventHandler _rootPreviewKeyDownHandler;
    private readonly PointerEventHandler _panelPointerPressedHandler;
    private readonly PointerEventHandler _transportPointerReleasedHandler;
    /// <summary>
    /// Session revision last pushed to the panels; starts at -1 before any binding, and
    /// RunSessionRefresh skips work while the session revision equals it.
    /// </summary>
    private int _renderedRevision = -1;
    /// <summary>
    /// Session last fully bound; ApplyHubSession compares it by reference to decide whether a hub
    /// change needs a full rebind.
    /// </summary>
    private ProjectSession? _boundSession;
    /// <summary>
    /// Session whose Changed event is currently subscribed; kept separate so AttachSessionSignal
    /// can unsubscribe exactly the session it subscribed to.
    /// </summary>
    private ProjectSession? _signalSession;
    /// <summary>
    /// Stopwatch timestamp of the last Space press accepted as transport; repeated key-downs within
    /// a third of a second of it are swallowed.
    /// </summary>
    private long _transportSpaceStamp;
    /// <summary>
    /// Re-entrancy guard: while true, the timeline and preview playhead handlers return at once, so
    /// setting one playhead from the other cannot bounce back.
    /// </summary>
    private bool _syncingPlayhead;
    /// <summary>
    /// While true, Timeline_SelectionChanged leaves panel focus alone; set around selection changes
    /// made by code on behalf of the preview or media rail.
    /// </summary>
    private bool _suppressTimelineFocusOnSelectionChange;

    /// <summary>
    /// The handler fields are assigned before InitializeComponent so they are never null when
    /// WireRightHandEvents runs.
    /// </summary>
    public EditorPage()
    {
        _rootKeyDownHandler = RootGrid_KeyDown;
        _rootPreviewKeyDownHandler = RootGrid_PreviewKeyDown;
        _panelPointerPressedHandler = Panel_PointerPressed;
        _transportPointerReleasedHandler = TransportPanel_PointerReleased;
        // A failure while building the XAML tree is logged to the crash log and then rethrown, so
        // it still reaches the caller that created the page.
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            CrashLog.Write("EditorPage.InitializeComponent", ex);
            throw;
        }
        // Built after InitializeComponent because these named elements exist only once the XAML
        // tree has been created.
        _surfaces =
        [
            TitleBar,
            MediaRail,
            TimelineHeaderBar,
            AudioMeter,
        ];
        // The layout controller is handed many named grid columns, rows, panels and splitters, so
        // it too must be created after InitializeComponent.
        _layout = CreateLayoutController();
        // The predicate passed to the timers is true while an inspector live edit, a preview
        // transform drag, or any surface gesture is active.
        _timers = new EditorSessionTimers(
            DispatcherQueue,
            () => Inspector.IsLiveEditActive
                  || Preview.IsTransformDragActive
                  || _surfaces.Any(s => s.IsLiveGestureActive),
            RunSessionRefresh,
            RunAutosave);
        // The sampler is available only while a session is open and reads per-frame audio levels
        // from the preview.
        _audioSampler = new TimelineAudioLevelSampler(
            () => AppSession.Current.Session is not null,
            frame => Preview.GetTimelineAudioLevels(frame));
        // The media rail is given the dialog functions it calls to choose external media and to
        // confirm redirected media.
        MediaRail.ConfigureExternalMediaReview(
            EditorDialogs.ChooseExternalMediaAsync,
            EditorDialogs.ConfirmRedirectedExternalMediaAsync);
        _exports.StatusReported += Child_StatusReported;
        _exports.QueueStateChanged += (_, _) => TitleBar.RefreshExportQueueChrome();
        // F10 opens the title bar menus for keyboard use; marking the invocation handled stops the
        // key from going on to other handlers.
        var gotoMenuKey = new KeyboardAccelerator { Key = VirtualKey.F10 };
        gotoMenuKey.Invoked += (_, args) =>
        {
            TitleBar.OpenMenusForKeyboard();
            args.Handled = true;
        };
        RootGrid.KeyboardAccelerators.Add(gotoMenuKey);
        // Loaded and Unloaded can both run more than once, so each attach step in OnLoaded has a
        // matching detach step in OnUnloaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Attaches timers, splitters, panel events, window changes and the export dispatcher, then
    /// restores the saved layout. Root focus is set so shortcuts reach the RootGrid key handlers.
    /// The zoom slider range is configured from the timeline's current and minimum pixels per frame
    /// before the slider is synced to it.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _timers.ActivateRefresh();
        _layout.AttachSplitters();
        WireRightHandEvents(true);
        if (App.MainAppWindow?.AppWindow is { } appWindow)
            appWindow.Changed += AppWindow_Changed;
        _exports.Attach(DispatcherQueue);
        _layout.EnsureLoadedOnFirstLoad();
        RootGrid.Focus(FocusState.Programmatic);
        TimelineHeaderBar.ConfigureZoomSliderRange(Timeline.PixelsPerFrame, Timeline.MinPixelsPerFrame);
        SyncZoomSliderFromTimeline();
        SyncTimelineToolbar();
        _timers.StartAutosave();
        _layout.ScheduleLayoutPersist();
        // The stale-update check is started and not awaited, so loading never waits on it.
        _ = AppUpdateService.Current.CheckIfStaleAsync();
    }

    /// <summary>
    /// Reverses OnLoaded: detaches exports, splitters, panel events and the window handler, writes
    /// the layout at once before its timers are disposed, stops refresh and autosave, and zeroes
    /// the audio meter so no stale levels stay shown.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _exports.Detach();
        _layout.DetachSplitters();
        WireRightHandEvents(false);
        if (App.MainAppWindow?.AppWindow is { } appWindow)
            appWindow.Changed -= AppWindow_Changed;
        _layout.PersistLayoutNow();
        _layout.DisposeTimers();
        _timers.StopRefresh();
        _timers.StopAutosave();
        AudioMeter.UpdateLevels(0, 0);
    }

    /// <summary>
    /// Single place that subscribes (attach true) or unsubscribes (attach false) the same set of
    /// events, so the two lists must be kept identical when handlers are added.
    /// </summary>
    private void WireRightHandEvents(bool attach)
    {
        Border[] panelChromes = [AgentPanel, MediaPanel, PreviewPanel, InspectorPanel, TimelinePanel];
        if (attach)
        {
            Timeline.TransitionPreviewing += Timeline_TransitionPreviewing;
            Timeline.TransitionPreviewEnded += Timeline_TransitionPreviewEnded;
            Timeline.ViewportWidthChanged += Timeline_ViewportWidthChanged;
            Preview.PlaybackStateChanged += Preview_PlaybackStateChanged;
            Preview.CaptionOverlayPositionChanged += Preview_CaptionOverlayPositionChanged;
            Preview.FrameCaptured += Preview_FrameCaptured;
            Preview.ClipTransformActivated += Preview_ClipTransformActivated;
            Preview.ClipTransformDragStarting += Preview_ClipTransformDragStarting;
            Preview.ClipTransformPreviewing += Preview_ClipTransformPreviewing;
            Preview.ClipTransformCommitted += Preview_ClipTransformCommitted;
            Preview.ClipTransformCanceled += Preview_ClipTransformCanceled;
            Inspector.RelinkRequested += Inspector_RelinkRequested;
            Inspector.ShowOfflineInMediaRequested += Inspector_ShowOfflineInMediaRequested;
            Inspector.RevealClipInTimelineRequested += Panel_RevealClipInTimelineRequested;
            // Key and pointer handlers are added with handledEventsToo set to true, so the root
            // and panel chrome still see events a child control has already marked handled.
            RootGrid.AddHandler(UIElement.PreviewKeyDownEvent, _rootPreviewKeyDownHandler, true);
            RootGrid.AddHandler(UIElement.KeyDownEvent, _rootKeyDownHandler, true);
            RootGrid.CharacterReceived += RootGrid_CharacterReceived;
            foreach (var chrome in panelChromes)
                chrome.AddHandler(UIElement.PointerPressedEvent, _panelPointerPressedHandler, true);
            // Pointer-release handling is only attached to the timeline and preview panels, the
            // two panels that own transport keys.
            TimelinePanel.AddHandler(UIElement.PointerReleasedEvent, _transportPointerReleasedHandler, true);
            PreviewPanel.AddHandler(UIElement.PointerReleasedEvent, _transportPointerReleasedHandler, true);
        }
        else
        {
            Timeline.TransitionPreviewing -= Timeline_TransitionPreviewing;
            Timeline.TransitionPreviewEnded -= Timeline_TransitionPreviewEnded;
            Timeline.ViewportWidthChanged -= Timeline_ViewportWidthChanged;
            Preview.PlaybackStateChanged -= Preview_PlaybackStateChanged;
            Preview.CaptionOverlayPositionChanged -= Preview_CaptionOverlayPositionChanged;
            Preview.FrameCaptured -= Preview_FrameCaptured;
            Preview.ClipTransformActivated -= Preview_ClipTransformActivated;
            Preview.ClipTransformDragStarting -= Preview_ClipTransformDragStarting;
            Preview.ClipTransformPreviewing -= Preview_ClipTransformPreviewing;
            Preview.ClipTransformCommitted -= Preview_ClipTransformCommitted;
            Preview.ClipTransformCanceled -= Preview_ClipTransformCanceled;
            Inspector.RelinkRequested -= Inspector_RelinkRequested;
            Inspector.ShowOfflineInMediaRequested -= Inspector_ShowOfflineInMediaRequested;
            Inspector.RevealClipInTimelineRequested -= Panel_RevealClipInTimelineRequested;
            RootGrid.RemoveHandler(UIElement.PreviewKeyDownEvent, _rootPreviewKeyDownHandler);
            RootGrid.RemoveHandler(UIElement.KeyDownEvent, _rootKeyDownHandler);
            RootGrid.CharacterReceived -= RootGrid_CharacterReceived;
            foreach (var chrome in panelChromes)
                chrome.RemoveHandler(UIElement.PointerPressedEvent, _panelPointerPressedHandler);
            TimelinePanel.RemoveHandler(UIElement.PointerReleasedEvent, _transportPointerReleasedHandler);
            PreviewPanel.RemoveHandler(UIElement.PointerReleasedEvent, _transportPointerReleasedHandler);
        }
    }

    /// <summary>
    /// With no open session the page navigates home and skips all binding. Otherwise it sizes the
    /// window for editing, listens for hub session changes, binds the session and installs the
    /// editor title bar.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (AppSession.Current.Session is null)
        {
            Frame?.Navigate(typeof(HomePage));
            return;
        }
        (App.MainAppWindow as MainWindow)?.ApplyWindowSizing(true, initial: true);
        AppSession.Current.SessionChanged += OnAppSessionChanged;
        BindSession();
        InstallEditorTitleBar();
    }

    /// <summary>
    /// Releases preview resources, stops listening to the hub and to the session, stops the refresh
    /// timer, resets the timers' pending state and puts the home title bar back.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        Preview.DisposeResources();
        AppSession.Current.SessionChanged -= OnAppSessionChanged;
        AttachSessionSignal(null);
        _timers.StopRefresh();
        _timers.ResetPendingSince();
        if (App.MainAppWindow is MainWindow main)
            main.UseHomeTitleBar();
    }

    /// <summary>
    /// The hub event is passed through DispatcherQueue so ApplyHubSession runs on this page's
    /// dispatcher thread.
    /// </summary>
    private void OnAppSessionChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(ApplyHubSession);

    /// <summary>
    /// Called when the hub's session changes. The media rail is synced first, even with null. A
    /// null session clears the bound and signalled sessions and navigates home. A different session
    /// object causes a full rebind with the preview reset; the same object causes nothing further.
    /// </summary>
    private void ApplyHubSession()
    {
        var session = AppSession.Current.Session;
        MediaRail.SyncGenerationProject(session);
        if (session is null)
        {
            _boundSession = null;
            AttachSessionSignal(null);
            Frame?.Navigate(typeof(HomePage));
            return;
        }

        if (!ReferenceEquals(_boundSession, session))
            BindSession(resetPreview: true);
    }

    /// <summary>
    /// Does nothing unless the main window is a MainWindow; a blank project title is replaced by a
    /// fixed app name.
    /// </summary>
    private void InstallEditorTitleBar()
    {
        if (App.MainAppWindow is not MainWindow main) return;
        main.UseEditorTitleBar(
            TitleBar.DragRegion,
            string.IsNullOrWhiteSpace(TitleBar.ProjectTitle) ? "Dalrenor" : TitleBar.ProjectTitle);
    }

    /// <summary>
    /// Re-reads the view model and pushes title, status text, path text and media items to the
    /// chrome. With installTitleBar true the custom title bar is reinstalled; otherwise only the
    /// window's title text is updated.
    /// </summary>
    private void SyncShellChromeMetadata(bool installTitleBar)
    {
        _vm.RefreshFromSession();
        TitleBar.UpdateProjectTitle(_vm.TitleBarLabel);
        StatusText.Text = _vm.StatusText;
        RefreshStatusPath();
        if (installTitleBar)
            InstallEditorTitleBar();
        else if (App.MainAppWindow is not null)
            App.MainAppWindow.Title = _vm.TitleBarLabel;
        MediaRail.UpdateMediaItems(_vm.MediaItems);
    }

    /// <summary>
    /// Full bind of the current session to every panel. With no session, each surface is unbound,
    /// the session signal is dropped and the page goes home. Otherwise _renderedRevision is set to
    /// the current revision first, so a refresh already queued for that revision does nothing.
    /// </summary>
    private void BindSession(bool resetPreview = false)
    {
        var session = AppSession.Current.Session;
        if (session is null)
        {
            foreach (var surface in _surfaces)
                surface.BindSession(null);
            _boundSession = null;
            AttachSessionSignal(null);
            Frame?.Navigate(typeof(HomePage));
            return;
        }

        _boundSession = session;
        // Subscribing before the panels bind means edits made during binding still schedule a
        // refresh.
        AttachSessionSignal(session);
        _renderedRevision = session.Revision;
        SyncShellChromeMetadata(installTitleBar: true);
        foreach (var surface in _surfaces)
            surface.BindSession(session);
        TimelineHeaderBar.SyncTimelineTabs(_vm.TimelineTabs, session.ProjectFile.Timelines.Count);
        // The guard is held while the timeline and preview bind, so playhead events raised during
        // binding are ignored; finally clears it even if a bind throws.
        _syncingPlayhead = true;
        try
        {
            Timeline.Bind(session);
            _layout.OnTimelineBoundFitHeight();
            Preview.Bind(session, resetPreview);
            // Copied after Preview.Bind because the bind may reset playback.
            Timeline.IsPlaying = Preview.IsPlaying;
            Inspector.Bind(session);
            BroadcastPlayhead(Timeline.PlayheadFrame);
        }
        finally
        {
            _syncingPlayhead = false;
        }
        // A full bind also applies panel visibility, scrolls the active timeline tab into view and
        // focuses the timeline panel.
        FinishSessionSync(applyVisibility: true, scrollActiveTab: true, focusTimeline: true);
    }

    /// <summary>
    /// Lighter refresh after an edit: the timeline is rebuilt rather than rebound and the preview
    /// is rebound without resetting its monitor. With no session the rendered revision becomes -1
    /// and the tab count falls back to the view model's tab count.
    /// </summary>
    private void RefreshAfterEdit()
    {
        var session = AppSession.Current.Session;
        _renderedRevision = session?.Revision ?? -1;
        EditorSessionTimers.TraceRefresh();
        SyncShellChromeMetadata(installTitleBar: false);
        foreach (var surface in _surfaces)
            surface.RefreshFromSession();
        // SyncTimelineTabs returns whether the tabs changed; that result decides below whether the
        // active tab is scrolled into view.
        var tabsChanged = TimelineHeaderBar.SyncTimelineTabs(
            _vm.TimelineTabs,
            session?.ProjectFile.Timelines.Count ?? _vm.TimelineTabs.Count);
        // Guard held while panels are rebuilt so their playhead events are not echoed; the
        // playhead is then re-broadcast from the timeline's frame.
        _syncingPlayhead = true;
        try
        {
            Timeline.Rebuild();
            Preview.Bind(session, resetMonitor: false);
            Preview.SyncMediaSourceTabs();
            Inspector.Bind(session);
            BroadcastPlayhead(Timeline.PlayheadFrame);
        }
        finally
        {
            _syncingPlayhead = false;
        }
        // Unlike BindSession, panel visibility and timeline focus are left unchanged here.
        FinishSessionSync(applyVisibility: false, tabsChanged, focusTimeline: false);
    }

    /// <summary>
    /// Shared tail of BindSession and RefreshAfterEdit. The inspector is first set from the
    /// timeline selection and then from the media selection, which steps aside whenever a timeline
    /// selection exists.
    /// </summary>
    private void FinishSessionSync(bool applyVisibility, bool scrollActiveTab, bool focusTimeline)
    {
        ShowInspectorForTimelineSelection();
        SyncInspectorForMediaSelection();
        if (applyVisibility)
            _layout.ApplyPanelVisibility();
        SyncZoomSliderFromTimeline();
        SyncTimelineToolbar();
        TimelineHeaderBar.UpdateToolbarLayout();
        if (scrollActiveTab)
            TimelineHeaderBar.ScrollActiveTimelineTabIntoView();
        if (focusTimeline)
            _layout.SetFocusedPanel(EditorShellPanel.Timeline);
        RefreshAudioMeter(force: false);
    }

    /// <summary>
    /// Keeps at most one Changed subscription: the same session returns early, the old session is
    /// unsubscribed before the new one is subscribed, and attaching also reactivates the refresh
    /// timer. Passing null only unsubscribes.
    /// </summary>
    private void AttachSessionSignal(ProjectSession? next)
    {
        if (ReferenceEquals(_signalSession, next))
            return;
        if (_signalSession is not null)
            _signalSession.Changed -= Session_Changed;
        _signalSession = next;
        if (_signalSession is not null)
        {
            _timers.ActivateRefresh();
            _signalSession.Changed += Session_Changed;
        }
    }

    /// <summary>
    /// Enqueues a refresh on the page's dispatcher. With no DispatcherQueue nothing is enqueued,
    /// and any exception thrown while enqueueing is swallowed, so no refresh is scheduled.
    /// </summary>
    private void RequestSessionRefresh()
    {
        try
        {
            DispatcherQueue?.TryEnqueue(_timers.ScheduleRefresh);
        }
        catch
        {
        }
    }

    private void Session_Changed(object? sender, EventArgs e) =>
        RequestSessionRefresh();

    /// <summary>
    /// Timer callback. Returns with no session or when the revision equals the last rendered one;
    /// for example, after BindSession rendered revision 7, a tick while the session is still at 7
    /// does nothing, while 8 triggers RefreshAfterEdit.
    /// </summary>
    private void RunSessionRefresh()
    {
        var session = AppSession.Current.Session;
        if (session is null || session.Revision == _renderedRevision)
            return;
        RefreshAfterEdit();
    }

    // ── Shell commands ───────────────

    private void TitleBar_CommandRequested(object? sender, EditorCommand command)
    {
        ExecuteEditorCommand(command);
    }

    private void TimelineHeaderBar_CommandRequested(object? sender, EditorCommand command) =>
        ExecuteEditorCommand(command);

    private void TimelineHeaderBar_EditModesChanged(object? sender, EventArgs e) =>
        Timeline.SyncEditModeUi();

    /// <summary>
    /// Commits any in-progress inspector edit, ends a preview transform drag (passing true), then
    /// flushes each surface. Commands call this first so half-done edits land before saving,
    /// exporting or another edit.
    /// </summary>
    private void FlushAllPendingEdits()
    {
        Inspector.EndPendingEdit();
        Preview.EndPendingTransformDrag(true);
        foreach (var surface in _surfaces)
            surface.FlushPendingEdits();
    }

    /// <summary>
    /// Central command switch. Asynchronous commands are started and their tasks discarded.
    /// Commands that change the project usually flush pending edits first and call RefreshAfterEdit
    /// only when the timeline method reports success. Commands with no case are ignored.
    /// </summary>
    private void ExecuteEditorCommand(EditorCommand command)
    {
        switch (command)
        {
            // Home and CloseProject run the same close flow, including the unsaved-changes prompt.
            case EditorCommand.Home:
            case EditorCommand.CloseProject:
                _ = CloseProjectAsync();
                break;
            case EditorCommand.NewProject:
                _ = NewProjectAsync();
                break;
            case EditorCommand.NewFolder:
                FlushAllPendingEdits();
                MediaRail.CreateNewFolder();
                break;
            case EditorCommand.OpenProject:
                _ = OpenProjectAsync();
                break;
            case EditorCommand.Save:
                FlushAllPendingEdits();
                SaveProject();
                break;
            case EditorCommand.SaveAs:
                FlushAllPendingEdits();
                _ = SaveAsAsync();
                break;
            case EditorCommand.ImportMedia:
                FlushAllPendingEdits();
                _ = MediaRail.ImportMediaAsync();
                break;
            case EditorCommand.Export:
                FlushAllPendingEdits();
                _ = ShowExportDialogAsync();
                break;
            case EditorCommand.ExportFrame:
                FlushAllPendingEdits();
                _ = ShowExportDialogAsync(initialStillFrame: true);
                break;
            case EditorCommand.Share:
                _ = EditorDialogs.ShowShareUnavailableAsync(XamlRoot);
                break;
            case EditorCommand.RevealProject:
                // Reveal does nothing when the session has no package path, for example a project
                // that was never saved.
                var package = AppSession.Current.Session?.PackagePath;
                if (!string.IsNullOrEmpty(package))
                    AppSession.RevealInExplorer(package);
                break;
            case EditorCommand.Settings:
                _ = OpenSettingsAsync();
                break;
            case EditorCommand.Quit:
                App.MainAppWindow?.Close();
                break;
            case EditorCommand.Account:
                _ = AccountDialog.ShowAsync(XamlRoot);
                break;
            case EditorCommand.InstallUpdate:
                _ = AppUpdateService.Current.PromptInstallAsync(XamlRoot);
                break;
            case EditorCommand.Undo:
                RunHistoryCommand(undo: true);
                break;
            case EditorCommand.Redo:
                RunHistoryCommand(undo: false);
                break;
            // Select-forward changes only the timeline selection, so there is no flush or refresh;
            // the status text reports success or asks for a clip first.
            case EditorCommand.SelectForwardTrack:
                StatusText.Text = Timeline.TrySelectForwardFromCurrentSelection(TimelineControl.SelectForwardScope.Track)
                    ? "Select forward · track"
                    : "Select a clip first";
                break;
            case EditorCommand.SelectForwardAll:
                StatusText.Text = Timeline.TrySelectForwardFromCurrentSelection(TimelineControl.SelectForwardScope.AllTracks)
                    ? "Select forward · all tracks"
                    : "Select a clip first";
                break;
            case EditorCommand.SplitAtPlayhead:
                FlushAllPendingEdits();
                if (Timeline.TrySplitAtPlayhead())
                    RefreshAfterEdit();
                break;
            case EditorCommand.AddMarker:
                FlushAllPendingEdits();
                AddMarkerAtPlayhead();
                break;
            // The four detection commands share one helper that receives callbacks for flushing,
            // progress, status, refresh and dialogs, so it can report back to this page.
            case EditorCommand.DetectShotCuts:
            case EditorCommand.DetectAudioMoments:
            case EditorCommand.FindSimilarFrames:
            case EditorCommand.ClearDetectedMarkers:
                _ = Controls.MediaPanel.MomentDetectionUi.TryExecuteTimelineCommandAsync(
                    command, XamlRoot, DispatcherQueue, AppSession.Current.Session, Timeline.PlayheadFrame,
                    FlushAllPendingEdits, TitleBar.SetMomentDetectionProgress, status => StatusText.Text = status,
                    RefreshAfterEdit, (title, body) => EditorDialogs.ShowSimpleAsync(XamlRoot, title, body));
                break;
            case EditorCommand.MarkIn:
                FlushAllPendingEdits();
                ApplyMark(markInPoint: true);
                break;
            case EditorCommand.MarkOut:
                FlushAllPendingEdits();
                ApplyMark(markInPoint: false);
                break;
            case EditorCommand.MarkClip:
                FlushAllPendingEdits();
                MarkClipSelection();
                break;
            case EditorCommand.ClearInMark:
                FlushAllPendingEdits();
                ClearTimelineMarks(clearIn: true, clearOut: false);
                break;
            case EditorCommand.ClearOutMark:
                FlushAllPendingEdits();
                ClearTimelineMarks(clearIn: false, clearOut: true);
                break;
            case EditorCommand.ClearMarks:
                FlushAllPendingEdits();
                ClearTimelineMarks(clearIn: true, clearOut: true);
                break;
            case EditorCommand.GoToInMark:
                GoToTimelineMark(isIn: true);
                break;
            case EditorCommand.GoToOutMark:
                GoToTimelineMark(isIn: false);
                break;
            case EditorCommand.TrimStartToPlayhead:
                FlushAllPendingEdits();
                if (Timeline.TryTrimStartToPlayhead())
                    RefreshAfterEdit();
                else
                    StatusText.Text = "Trim Start: select a clip and place the playhead inside it";
                break;
            case EditorCommand.TrimEndToPlayhead:
                FlushAllPendingEdits();
                if (Timeline.TryTrimEndToPlayhead())
                    RefreshAfterEdit();
                else
                    StatusText.Text = "Trim End: select a clip and place the playhead inside it";
                break;
            case EditorCommand.DeleteSelection:
                FlushAllPendingEdits();
                if (Timeline.TryDeleteSelection())
                    RefreshAfterEdit();
                break;
            case EditorCommand.RippleDeleteSelection:
                FlushAllPendingEdits();
                RunRippleDeleteSelection();
                break;
            case EditorCommand.ToggleClipEnabled:
                FlushAllPendingEdits();
                // Passed by ref to TryToggleSelectionEnabled, which can change it; it is read only
                // when the call succeeds, to choose between the enabled and disabled message.
                var nowEnabled = true;
                StatusText.Text = Timeline.TryToggleSelectionEnabled(ref nowEnabled)
                    ? nowEnabled ? "Clip enabled" : "Clip disabled"
                    : "Enable / Disable Clip: select a clip first";
                break;
            case EditorCommand.LinkSelection:
                FlushAllPendingEdits();
                if (Timeline.TryLinkSelection())
                    RefreshAfterEdit();
                break;
            case EditorCommand.UnlinkSelection:
                FlushAllPendingEdits();
                if (Timeline.TryUnlinkSelection())
                    RefreshAfterEdit();
                break;
            case EditorCommand.RestoreLinkedAudio:
                FlushAllPendingEdits();
                if (Timeline.TryRestoreLinkedAudioSelection())
                    RefreshAfterEdit();
                break;
            // The return value of TryAddTrack is not used, and no refresh is called from here.
            case EditorCommand.AddVideoTrack:
                FlushAllPendingEdits();
                Timeline.TryAddTrack(ClipType.video);
                break;
            case EditorCommand.AddAudioTrack:
                FlushAllPendingEdits();
                Timeline.TryAddTrack(ClipType.audio);
                break;
            case EditorCommand.AddTextAtPlayhead:
                FlushAllPendingEdits();
                AddTextAtPlayhead();
                break;
            // The transition status is shown whether or not the add succeeded, so the user also
            // sees why it failed.
            case EditorCommand.AddDefaultTransition:
                FlushAllPendingEdits();
                Timeline.TryAddDefaultTransition(out var transitionStatus);
                StatusText.Text = transitionStatus;
                break;
            case EditorCommand.ToolSelect:
                SetToolMode(EditorToolMode.Select);
                break;
            case EditorCommand.ToolTrim:
                SetToolMode(EditorToolMode.Trim);
                break;
            case EditorCommand.ToolBlade:
                SetToolMode(EditorToolMode.Blade);
                break;
            case EditorCommand.ToggleMediaPanel:
                ToggleShellPanel(EditorShellPanel.Media);
                break;
            case EditorCommand.ToggleInspectorPanel:
                ToggleShellPanel(EditorShellPanel.Inspector);
                break;
            case EditorCommand.ToggleAgentPanel:
                ToggleShellPanel(EditorShellPanel.Agent);
                break;
            // Leaves maximized layout first, then shows all three side panels with forceVisible
            // set to true.
            case EditorCommand.ShowHiddenPanels:
                if (_layout.IsMaximized)
                    _layout.RestoreLayoutFromMaximize();
                _layout.ShowPanel(EditorShellPanel.Media, forceVisible: true);
                _layout.ShowPanel(EditorShellPanel.Inspector, forceVisible: true);
                _layout.ShowPanel(EditorShellPanel.Agent, forceVisible: true);
                StatusText.Text = "Media, Inspector, and Tools shown";
                break;
            case EditorCommand.MaximizeFocusedPanel:
                _layout.ToggleMaximizeFocused();
                break;
            case EditorCommand.RestoreLayout:
                _layout.RestoreDefaultLayout();
                break;
            case EditorCommand.LayoutDefault:
                _layout.ApplyLayoutPreset(EditorLayoutPreset.Default);
                break;
            case EditorCommand.LayoutMedia:
                _layout.ApplyLayoutPreset(EditorLayoutPreset.Media);
                break;
            case EditorCommand.LayoutVertical:
                _layout.ApplyLayoutPreset(EditorLayoutPreset.Vertical);
                break;
            case EditorCommand.LayoutPreview:
                _layout.ApplyLayoutPreset(EditorLayoutPreset.Preview);
                break;
            case EditorCommand.ZoomIn:
                Timeline.ZoomIn();
                break;
            case EditorCommand.ZoomOut:
                Timeline.ZoomOut();
                break;
            // Fitting changes pixels per frame, so the zoom slider is resynced right after.
            case EditorCommand.FitTimeline:
                Timeline.FitToWindow();
                SyncZoomSliderFromTimeline();
                break;
            case EditorCommand.ToggleFullScreen:
                ToggleFullScreen();
                break;
            case EditorCommand.Tutorial:
                _ = EditorDialogs.ShowTutorialAsync(XamlRoot);
                break;
            case EditorCommand.Shortcuts:
                _ = EditorDialogs.ShowShortcutsAsync(XamlRoot);
                break;
            case EditorCommand.McpInstructions:
                _ = EditorDialogs.ShowMcpInstructionsAsync(XamlRoot);
                break;
            case EditorCommand.CheckUpdates:
                _ = CheckForUpdatesAsync();
                break;
            case EditorCommand.About:
                _ = EditorDialogs.ShowAboutAsync(XamlRoot);
                break;
            case EditorCommand.Feedback:
                _ = EditorDialogs.ShowFeedbackAsync(XamlRoot);
                break;
        }
    }

    /// <summary>
    /// Leaves a maximized layout first, so the panel change applies to the normal layout;
    /// forceVisible is false here, unlike ShowHiddenPanels.
    /// </summary>
    private void ToggleShellPanel(EditorShellPanel panel)
    {
        if (_layout.IsMaximized)
            _layout.RestoreLayoutFromMaximize();
        _layout.ShowPanel(panel, forceVisible: false);
    }

    /// <summary>
    /// Flushes pending edits before undo or redo so an in-progress edit is part of the history,
    /// then refreshes every panel. Does nothing with no session.
    /// </summary>
    private void RunHistoryCommand(bool undo)
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        FlushAllPendingEdits();
        if (undo)
            session.Undo();
        else
            session.Redo();
        RefreshAfterEdit();
    }

    /// <summary>
    /// Reuses plain delete with the shared RippleDelete flag turned on; finally restores the
    /// previous value even if deletion throws, so a false flag is true only during this call.
    /// </summary>
    private void RunRippleDeleteSelection()
    {
        var restoreRipple = EditorEditContext.Current.RippleDelete;
        EditorEditContext.Current.RippleDelete = true;
        try
        {
            if (Timeline.TryDeleteSelection())
            {
                RefreshAfterEdit();
                StatusText.Text = "Ripple delete";
            }
            else
                StatusText.Text = "Nothing selected to ripple-delete";
        }
        finally
        {
            EditorEditContext.Current.RippleDelete = restoreRipple;
        }
    }

    /// <summary>
    /// Adds a marker at the timeline playhead; refreshes only on success but always shows the
    /// returned status.
    /// </summary>
    private void AddMarkerAtPlayhead()
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        var (success, status) = EditorTimelineOperations.AddMarkerAtPlayhead(session, Timeline.PlayheadFrame);
        if (success)
            RefreshAfterEdit();
        StatusText.Text = status;
    }

    /// <summary>
    /// Sets the in point (markInPoint true) or out point at the playhead, with the same
    /// refresh-on-success and status pattern.
    /// </summary>
    private void ApplyMark(bool markInPoint)
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        var (success, status) = EditorTimelineOperations.SetMarkAtPlayhead(session, Timeline.PlayheadFrame, markInPoint);
        if (success)
            RefreshAfterEdit();
        StatusText.Text = status;
    }

    /// <summary>
    /// On failure an explanatory status is shown. On success the panels refresh first, so the range
    /// status is built from the updated timeline; if that status is null the status text is left
    /// unchanged.
    /// </summary>
    private void MarkClipSelection()
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        if (!Timeline.TryMarkClipSelection())
        {
            StatusText.Text = "Mark Clip: select a clip or place the playhead over one";
            return;
        }

        RefreshAfterEdit();
        var rangeStatus = EditorTimelineOperations.FormatMarkedRangeStatus(session.ActiveTimeline);
        if (rangeStatus is not null)
            StatusText.Text = rangeStatus;
    }

    /// <summary>
    /// Clears the in mark, the out mark or both according to the two flags, using the same
    /// refresh-on-success pattern.
    /// </summary>
    private void ClearTimelineMarks(bool clearIn, bool clearOut)
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        var (success, status) = EditorTimelineOperations.ClearTimelineMarks(session, clearIn, clearOut);
        if (success)
            RefreshAfterEdit();
        StatusText.Text = status;
    }

    /// <summary>
    /// Seeks only when the helper resolves a frame, then scrolls the playhead into view; the status
    /// is shown either way, including when no mark is set.
    /// </summary>
    private void GoToTimelineMark(bool isIn)
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        var (frame, status) = EditorTimelineOperations.ResolveGoToMark(session.ActiveTimeline, isIn);
        if (frame is { } target)
        {
            SeekPlayhead(target);
            Timeline.EnsurePlayheadVisible();
        }
        StatusText.Text = status;
    }

    /// <summary>
    /// After a successful add the panels are refreshed first, so the new clip exists in the rebuilt
    /// timeline before it is selected and shown in the inspector.
    /// </summary>
    private void AddTextAtPlayhead()
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;
        var (success, clipId, status) = EditorTimelineOperations.AddTextAtPlayhead(session, Timeline.PlayheadFrame);
        if (success)
        {
            RefreshAfterEdit();
            if (clipId is not null)
            {
                Timeline.SetSelectedClip(clipId);
                Inspector.ShowSelection(Timeline.SelectedClipIds, clipId);
            }
        }
        StatusText.Text = status;
    }

    /// <summary>
    /// Stores the mode in the shared edit context, rebuilds the timeline so it reflects the mode,
    /// then resyncs the toolbars and menu.
    /// </summary>
    private void SetToolMode(EditorToolMode mode)
    {
        EditorEditContext.Current.ToolMode = mode;
        Timeline.Rebuild();
        SyncTimelineToolbar();
    }

    private void SyncTimelineToolbar()
    {
        TimelineHeaderBar.SyncToolAndModeState();
        // Editor chrome moved tools to the title bar; keep Edit menu in sync.
        TitleBar.SetToolMode(EditorEditContext.Current.ToolMode);
        Timeline.SyncEditModeUi();
    }

    /// <summary>
    /// Whether full screen is being entered is read from the current presenter, so the same command
    /// toggles both ways; a timeline layout refresh is scheduled because the window size changes.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (App.MainAppWindow?.AppWindow is not { } appWindow) return;
        var entering = appWindow.Presenter is not FullScreenPresenter;
        appWindow.SetPresenter(entering
            ? AppWindowPresenterKind.FullScreen
            : AppWindowPresenterKind.Overlapped);
        StatusText.Text = entering
            ? "Full screen (Esc to exit)"
            : "Window restored";
        _layout.ScheduleTimelineLayoutRefresh();
    }

    /// <summary>
    /// Only a saved dialog refreshes the agent's chat capability and starts a forced update check,
    /// whose task is discarded.
    /// </summary>
    private async Task OpenSettingsAsync(string? tab = null)
    {
        var saved = await SettingsDialog.ShowAsync(XamlRoot, tab);
        if (!saved) return;
        Agent.RefreshChatCapability();
        _ = AppUpdateService.Current.CheckAsync(true);
    }

    /// <summary>
    /// Stops if the user cancels the unsaved-changes prompt; otherwise the project thumbnail is
    /// made sure of before the session closes and the page goes home.
    /// </summary>
    private async Task CloseProjectAsync()
    {
        if (!await ConfirmLeaveProjectAsync()) return;
        await Preview.EnsureProjectThumbnailAsync();
        AppSession.Current.Close();
        Frame?.Navigate(typeof(HomePage));
    }

    /// <summary>
    /// The new-project dialog comes before the unsaved-changes prompt, so cancelling the dialog
    /// never asks about the current project.
    /// </summary>
    private async Task NewProjectAsync()
    {
        var request = await NewProjectDialog.ShowAsync(XamlRoot, "Untitled Project");
        if (request is null) return;

        if (!await ConfirmLeaveProjectAsync()) return;
        ReplaceProject(
            () => AppSession.Current.CreateNew(
                request.Name,
                request.Fps,
                request.Width,
                request.Height),
            $"Created {request.Name}",
            "Could not create project");
    }

    /// <summary>
    /// Picker or prompt exceptions are caught and shown in the status bar; ReplaceProject handles
    /// open failures itself.
    /// </summary>
    private async Task OpenProjectAsync()
    {
        try
        {
            var folder = await EditorDialogs.PickOpenProjectFolderAsync();
            if (folder is null) return;
            if (!await ConfirmLeaveProjectAsync()) return;
            ReplaceProject(
                () => AppSession.Current.Open(folder.Path),
                $"Opened {folder.Name}",
                "Open failed");
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Open failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Asks for a name and parent folder, allocates a unique package path there, saves to it and
    /// registers it. A full rebind follows because the package path and title change. Any failure
    /// is shown in the status bar only.
    /// </summary>
    private async Task SaveAsAsync()
    {
        var session = AppSession.Current.Session;
        if (session is null) return;

        try
        {
            var choice = await EditorDialogs.PromptSaveAsAsync(RootGrid.XamlRoot, _vm.ProjectName);
            if (choice is null) return;
            var (projectName, parentFolder) = choice.Value;
            var packagePath = AppSession.AllocateUniquePackagePath(parentFolder, projectName);
            session.Save(packagePath);
            ProjectRegistry.Register(packagePath);
            BindSession();
            StatusText.Text = $"Saved as {Path.GetFileName(packagePath)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save As failed: {ex.Message}";
        }
    }

    /// <returns>True when safe to proceed; false if the user cancelled.</returns>
    public async Task<bool> ConfirmLeaveProjectAsync()
    {
        // Returns true at once with no session. Save is allowed to proceed only when the save
        // succeeds, so a failed save keeps the user in the project; any choice other than Cancel
        // or Save also proceeds.
        var session = AppSession.Current.Session;
        if (session is null) return true;

        var action = await UnsavedChangesPrompt.AskAsync(XamlRoot, _vm.ProjectName, session.IsDirty);
        if (action == UnsavedChangesAction.Cancel) return false;
        if (action == UnsavedChangesAction.Save)
            return TrySaveSession(session, "Saved", showErrorDialog: true);
        return true;
    }

    /// <summary>Surface a save failure to status + modal so data loss is never silent.</summary>
    public void ReportSaveFailure(string message)
    {
        // The status line is set at once; the modal is started without being awaited.
        StatusText.Text = $"Save failed: {message}";
        _ = EditorDialogs.ShowSimpleAsync(XamlRoot, "Save failed", message);
    }

    /// <summary>
    /// Manual save; failures open a modal through ReportSaveFailure.
    /// </summary>
    private void SaveProject()
    {
        var session = AppSession.Current.Session;
        if (session is not null)
            TrySaveSession(session, "Saved", showErrorDialog: true);
    }

    /// <summary>
    /// Skips when there is no session, no unsaved change, or no package path, so autosave never
    /// writes a project that has no location yet. Failures only reach the status bar.
    /// </summary>
    private void RunAutosave()
    {
        var session = AppSession.Current.Session;
        if (session is null || !session.IsDirty || session.PackagePath is null)
            return;
        TrySaveSession(session, "Autosaved", showErrorDialog: false);
    }

    /// <summary>
    /// Saves to the session's current path. On success it updates only the title, path text and
    /// window title, with no panel rebuild, and returns true; on failure it reports a dialog or a
    /// status line according to showErrorDialog and returns false, which ConfirmLeaveProjectAsync
    /// passes on.
    /// </summary>
    private bool TrySaveSession(ProjectSession session, string okStatus, bool showErrorDialog)
    {
        try
        {
            session.Save();
            _vm.RefreshFromSession();
            TitleBar.UpdateProjectTitle(_vm.TitleBarLabel);
            RefreshStatusPath();
            if (App.MainAppWindow is not null)
                App.MainAppWindow.Title = _vm.TitleBarLabel;
            StatusText.Text = okStatus;
            return true;
        }
        catch (Exception ex)
        {
            if (showErrorDialog)
                ReportSaveFailure(ex.Message);
            else
                StatusText.Text = $"Autosave failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Closes the current session before running the open or create function. If that throws, the
    /// failure prefix and message are shown and the page navigates home, since the previous project
    /// is already closed by then.
    /// </summary>
    private void ReplaceProject(Func<ProjectSession> open, string okStatus, string failPrefix)
    {
        AppSession.Current.Close();
        try
        {
            open();
            BindSession(resetPreview: true);
            InstallEditorTitleBar();
            StatusText.Text = okStatus;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"{failPrefix}: {ex.Message}";
            Frame?.Navigate(typeof(HomePage));
        }
    }

    /// <summary>
    /// Passes current session, project name and playhead frame, plus media review and relink
    /// callbacks, to the export coordinator; initialStillFrame opens the dialog for a single frame.
    /// </summary>
    private Task ShowExportDialogAsync(bool initialStillFrame = false)
    {
        return _exports.ShowExportDialogAsync(
            XamlRoot,
            DispatcherQueue,
            AppSession.Current.Session,
            _vm.ProjectName,
            Timeline.PlayheadFrame,
            () => MediaRail.ReviewExternalMediaAsync(),
            (mediaRef, name) => MediaRail.RelinkMediaAsync(mediaRef, name),
            initialStillFrame);
    }

    /// <summary>
    /// A thrown check shows its message in a dialog. An available update goes straight to the
    /// install prompt; any other result is shown as formatted status text.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        UpdateCheckResult result;
        try
        {
            result = await AppUpdateService.Current.CheckAsync(true);
        }
        catch (Exception ex)
        {
            await EditorDialogs.ShowSimpleAsync(XamlRoot, "Check for Updates", ex.Message);
            return;
        }

        if (result.Kind == UpdateCheckKind.UpdateAvailable)
            await AppUpdateService.Current.PromptInstallAsync(XamlRoot);
        else
            await EditorDialogs.ShowSimpleAsync(
                XamlRoot,
                "Check for Updates",
                AppUpdateService.FormatStatus(result));
    }

    /// <summary>
    /// Context actions that map to an editor command run through the command switch. "properties"
    /// opens the inspector. "reveal-source" finds the selected clip across the active timeline's
    /// tracks, matches its MediaRef to a media item, and reveals the source path only if that file
    /// exists on disk.
    /// </summary>
    private void Timeline_ContextActionRequested(object? sender, string action)
    {
        var session = AppSession.Current.Session;
        if (session is null) return;

        if (EditorKeyboardHelper.TryMapTimelineContextAction(action, out var command))
        {
            ExecuteEditorCommand(command);
            return;
        }

        if (action == "properties")
        {
            _layout.OpenInspectorPanel();
            return;
        }

        if (action == "reveal-source")
        {
            var clip = session.ActiveTimeline.Tracks
                .SelectMany(t => t.Clips)
                .FirstOrDefault(c => c.Id == Timeline.SelectedClipId);
            var item = clip is null
                ? null
                : MediaRail.WorkspaceMediaItems.FirstOrDefault(i => i.Id == clip.MediaRef);
            var path = item?.SourcePath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                AppSession.RevealInExplorer(path);
            else
                StatusText.Text = "This clip has no source file on disk to reveal.";
        }
    }

    /// <summary>
    /// Pending edits are flushed first. Actions the shared helper handles finish there, with a full
    /// rebind when it reports dirty. Rename and Delete need dialogs, so they are handled here; a
    /// missing or unknown timeline id ends the handler.
    /// </summary>
    private async void TimelineTab_ActionRequested(object? sender, TimelineTabActionEventArgs e)
    {
        var session = AppSession.Current.Session;
        if (session is null) return;

        FlushAllPendingEdits();

        var (handled, dirty, status) = EditorTimelineOperations.TryApplySyncTimelineTabAction(
            session,
            e.Action,
            e.TimelineId);
        if (handled)
        {
            if (dirty)
                BindSession();
            if (status is not null)
                StatusText.Text = status;
            return;
        }

        var id = e.TimelineId;
        var target = id is not null
            ? session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == id)
            : null;
        if (target is null)
            return;

        if (e.Action == TimelineTabAction.Rename)
        {
            var name = await EditorDialogs.PromptRenameTimelineAsync(XamlRoot, target.Name);
            if (name is null) return;
            // The id is known not to be null here because a null id leaves target null and returns
            // earlier.
            var result = TimelineCommands.RenameTimeline(session, id!, name);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Rename failed";
                return;
            }
            RefreshAfterEdit();
            return;
        }

        if (e.Action == TimelineTabAction.Delete)
        {
            // A project with one timeline (count 1) is refused before any confirmation dialog
            // appears.
            if (session.ProjectFile.Timelines.Count <= 1)
            {
                StatusText.Text = "Cannot delete the only timeline";
                return;
            }
            if (!await EditorDialogs.ConfirmDeleteTimelineAsync(XamlRoot, target.Name))
                return;
            var result = TimelineCommands.DeleteTimeline(session, id!);
            if (!result.Ok)
            {
                StatusText.Text = result.Error ?? "Delete failed";
                return;
            }
            // A full rebind follows deletion because the active timeline and tab set may both have
            // changed.
            BindSession();
            StatusText.Text = $"Deleted timeline · {target.Name}";
        }
    }

    private void RootGrid_CharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        // Text fields and other typing surfaces keep the backtick and tilde characters; elsewhere
        // they toggle maximize of the focused panel and focus returns to the root.
        if (EditorKeyboardHelper.IsTypingSurface(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource))
            return;
        if (e.Character is '`' or '~')
        {
            ExecuteEditorCommand(EditorCommand.MaximizeFocusedPanel);
            e.Handled = true;
            RootGrid.Focus(FocusState.Programmatic);
        }
    }

    private void RootGrid_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Tunnelling pass, run before child controls see the key. While a transform drag is
        // active, Escape goes to the preview first.
        if (Preview.IsTransformDragActive)
        {
            if (e.Key == VirtualKey.Escape && Preview.TryHandleEscape())
            {
                e.Handled = true;
                return;
            }

            // Alt key-downs are consumed while a drag is active and go no further.
            if (e.Key is VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu)
            {
                e.Handled = true;
                return;
            }
        }

        // Menu-bar key handling gets the next chance; when it takes the key, the remaining checks
        // are skipped.
        if (TitleBar.HandleMenuKey(e))
            return;

        // History, zoom and Space transport are tried in that order; the first that handles the
        // key marks the event handled.
        if (TryRouteHistoryKey(e)
            || TryHandleZoomShortcut(e)
            || e.Key == VirtualKey.Space && TryHandleTransportSpace(e))
        {
            e.Handled = true;
            return;
        }

        // Left, Right and Home jog frames unless the key's source blocks frame jog, such as a
        // typing surface.
        if ((e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Home)
            && !EditorKeyboardHelper.BlocksFrameJog(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource)
            && TryHandleFrameJog(e.Key))
            e.Handled = true;
    }

    private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Bubbling pass; nothing is done without a session.
        if (AppSession.Current.Session is null)
            return;

        EditorKeyboardHelper.ReadModifiers(out var ctrl, out var shift);

        // On a typing surface only Ctrl project accelerators such as save run; all other keys are
        // left to the text control.
        if (EditorKeyboardHelper.IsTypingSurface(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource))
        {
            if (ctrl && EditorKeyboardHelper.TryMapProjectAccelerator(e.Key, shift, out var projectCommand))
            {
                ExecuteEditorCommand(projectCommand);
                e.Handled = true;
            }
            return;
        }

        // Keys already handled by a child or by the preview pass stop here.
        if (e.Handled)
            return;

        // Flags derived from the focused panel: jog keys work in preview or timeline, and some
        // global keys behave differently when the timeline, or the preview in timeline-monitor
        // mode, has focus.
        var focusedPanel = _layout.FocusedPanel;
        var previewCanJog = focusedPanel is EditorShellPanel.Preview or EditorShellPanel.Timeline;
        var timelineFocus = focusedPanel == EditorShellPanel.Timeline;
        var previewMonitorFocus = focusedPanel == EditorShellPanel.Preview
                                  && Preview.IsTimelineMonitor;
        var mediaTabActive = focusedPanel == EditorShellPanel.Media
                             && MediaRail.IsMediaTabActive;
        var alt = EditorKeyboardHelper.KeyIsDown(VirtualKey.Menu);

        // source monitor tab must never capture edit-tool shortcuts (V/B/T/arrows).
        if (timelineFocus && !Preview.IsTimelineMonitor)
            Preview.ActivateTimelineTab();

        // modifier chords first so Ctrl+Z / Ctrl+S still run while the media panel has focus.
        if (mediaTabActive && TryHandleMediaKey(e.Key, ctrl, shift, alt))
        {
            e.Handled = true;
            return;
        }

        // Global mapping gets both focus flags, so the same key can mean different commands
        // depending on which panel is focused.
        if (EditorKeyboardHelper.TryMapGlobalEditorKey(
                e.Key,
                ctrl,
                shift,
                timelineFocus,
                out var globalCommand,
                previewMonitorFocus))
        {
            ExecuteEditorCommand(globalCommand);
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // J and L step one frame back or forward when preview or timeline has focus and Ctrl
            // is not held.
            case VirtualKey.J when !ctrl && previewCanJog:
                Preview.Step(-1);
                e.Handled = true;
                break;
            case VirtualKey.L when !ctrl && previewCanJog:
                Preview.Step(1);
                e.Handled = true;
                break;
            // K only pauses; it never starts playback, and the key is handled even when already
            // paused.
            case VirtualKey.K when !ctrl && previewCanJog:
                if (Preview.IsPlaying)
                    Preview.TogglePlay();
                e.Handled = true;
                break;
            // The context-menu key opens the transition menu only if the timeline has focus and
            // the call succeeds; otherwise the key falls through unhandled.
            case VirtualKey.Application when timelineFocus && Timeline.TryShowSelectedTransitionMenu():
                e.Handled = true;
                break;
            // Escape's handled state comes from the priority chain in TryHandleEscape.
            case VirtualKey.Escape:
                e.Handled = TryHandleEscape(timelineFocus);
                break;
            default:
                break;
        }

        if (e.Handled)
            return;

        // Undo/redo fallback for keys that were not routed in the preview pass, routed as if from
        // the shell surface with no drop-down open.
        if (e.Key is VirtualKey.Z or VirtualKey.Y && ctrl)
        {
            // Z and Y have virtual-key values 90 and 89, the same codes as uppercase 'Z' and 'Y',
            // so the cast gives the router the letter.
            RunHistory(EditorUndoRouting.Route(
                EditorKeySurface.Shell,
                dropDownOpen: false,
                (char)e.Key,
                ctrl,
                shift));
            e.Handled = true;
        }
    }

    /// <returns>True when handled as Media panel navigation; false to yield.</returns>
    private bool TryHandleMediaKey(VirtualKey key, bool ctrl, bool shift, bool alt)
    {
        // Backspace or Alt+Up go up a folder, Ctrl+A without Shift selects all, Delete removes the
        // selection, and F2 starts a rename. Any other key returns false, so chords like Ctrl+Z
        // fall through to the global mapping.
        switch (key)
        {
            case VirtualKey.Back when !ctrl:
                return MediaRail.TryNavigateMediaUp();
            case VirtualKey.Up when alt && !ctrl:
                return MediaRail.TryNavigateMediaUp();
            case VirtualKey.A when ctrl && !shift:
                return SelectAllMedia();
            case VirtualKey.Delete when !ctrl:
                return MediaRail.TryDeleteSelectedMediaOrFolder();
            case VirtualKey.F2:
                return MediaRail.TryStartMediaInlineRename();
            default:
                return false;
        }
    }

    /// <summary>
    /// Always reports handled, so Ctrl+A never reaches the global mapping while the media tab is
    /// active.
    /// </summary>
    private bool SelectAllMedia()
    {
        // Works whether or not focus is already in the shelf — Media Files is the active surface.
        MediaRail.SelectAllVisibleMedia();
        return true;
    }

    /// <summary>
    /// Escape priority: preview first, then leaving a maximized panel, then leaving full screen,
    /// then clearing a transition selection in the timeline. In full screen with a panel maximized,
    /// the first Escape restores the layout and a second one leaves full screen.
    /// </summary>
    private bool TryHandleEscape(bool timelineFocus)
    {
        if (Preview.TryHandleEscape())
            return true;

        if (_layout.IsMaximized)
        {
            _layout.RestoreLayoutFromMaximize();
            return true;
        }

        if (App.MainAppWindow?.AppWindow is { Presenter: FullScreenPresenter } appWindow)
        {
            appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            _layout.ScheduleTimelineLayoutRefresh();
            return true;
        }

        return timelineFocus && Timeline.TryClearTransitionSelection();
    }

    /// <returns>True when Space was consumed as transport (never activates buttons).</returns>
    private bool TryHandleTransportSpace(KeyRoutedEventArgs e)
    {
        // Space is left alone on typing surfaces and menu items, so it still types or activates
        // there.
        if (AppSession.Current.Session is null
            || EditorKeyboardHelper.IsTypingSurface(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource))
            return false;

        if (EditorKeyboardHelper.FindAncestor<MenuFlyoutItem>(e.OriginalSource) is not null)
            return false;

        // Space counts as transport when the preview or timeline panel has focus, or when the key
        // comes from inside either panel.
        var focused = _layout.FocusedPanel;
        var inTransport = focused is EditorShellPanel.Preview or EditorShellPanel.Timeline;
        if (!inTransport
            && !EditorKeyboardHelper.IsInside(e.OriginalSource, PreviewPanel)
            && !EditorKeyboardHelper.IsInside(e.OriginalSource, TimelinePanel))
            return false;

        // Held-key repeats within Frequency / 3 ticks (one third of a second) of the last accepted
        // press are swallowed without changing the stamp; a repeat 200 ms after is dropped, while
        // one 400 ms after passes and toggles again. A fresh press always passes.
        var ts = System.Diagnostics.Stopwatch.GetTimestamp();
        if ((e.KeyStatus.WasKeyDown || e.KeyStatus.RepeatCount > 1)
            && ts - _transportSpaceStamp < System.Diagnostics.Stopwatch.Frequency / 3)
            return true;
        _transportSpaceStamp = ts;

        // From the timeline with a source tab showing, Space switches to the timeline tab and only
        // starts playback; otherwise it toggles play.
        var timelineTransport = focused == EditorShellPanel.Timeline && !Preview.IsTimelineMonitor;
        if (timelineTransport)
            Preview.ActivateTimelineTab();

        if (timelineTransport)
            Preview.PlayIfStopped();
        else
            Preview.TogglePlay();
        return true;
    }

    /// <summary>Keep preview/timeline focus after mouse transport (never leave focus on a button).</summary>
    private void TransportPanel_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // The sender's Tag must parse to Preview or Timeline; other panels are ignored.
        if (sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out EditorShellPanel panel)
            || panel is not (EditorShellPanel.Preview or EditorShellPanel.Timeline))
            return;

        // Typing surfaces keep focus, except the zoom slider, which gives focus back after use.
        if (EditorKeyboardHelper.IsTypingSurface(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource)
            && !TimelineHeaderBar.IsZoomSliderSource(e.OriginalSource))
            return;

        // Open flyouts own Esc; do not steal focus after picking a source playback action.
        if (XamlRoot is not null && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count > 0)
            return;

        // Focus is marked on the panel and then returned to the root, so transport keys keep
        // working after mouse clicks.
        _layout.SetFocusedPanel(panel);
        RestoreEditorKeyboardFocus();
    }

    private bool TryHandleZoomShortcut(KeyRoutedEventArgs e)
    {
        // Zoom keys are ignored with no session or on a typing surface; otherwise the mapped zoom
        // command runs.
        if (AppSession.Current.Session is null
            || EditorKeyboardHelper.IsTypingSurface(e.OriginalSource, TimelineHeaderBar.IsZoomSliderSource))
            return false;

        EditorKeyboardHelper.ReadModifiers(out var ctrl, out _);
        if (!EditorKeyboardHelper.TryMapZoomCommand(e.Key, ctrl, out var command))
            return false;

        ExecuteEditorCommand(command);
        return true;
    }

    private bool TryRouteHistoryKey(KeyRoutedEventArgs e)
    {
        // Only Z and Y are considered. The surface the key came from and whether its sliders allow
        // transform undo are passed to the router, which returns Undo, Redo or None.
        if (e.Key is not (VirtualKey.Z or VirtualKey.Y)
            || AppSession.Current.Session is null)
            return false;

        var surface = EditorKeyboardHelper.ClassifyKeySurface(
            e.OriginalSource,
            TimelineHeaderBar.IsZoomSliderSource,
            out var slidersAllowTransformUndo);
        EditorKeyboardHelper.ReadModifiers(out var ctrl, out var shift);
        var command = EditorUndoRouting.Route(surface, slidersAllowTransformUndo, (char)e.Key, ctrl, shift);
        return RunHistory(command);
    }

    /// <summary>
    /// None, or no session, returns false so the key stays unhandled for other handlers.
    /// </summary>
    private bool RunHistory(EditorHistoryCommand command)
    {
        if (AppSession.Current.Session is null || command == EditorHistoryCommand.None)
            return false;
        ExecuteEditorCommand(command == EditorHistoryCommand.Undo
            ? EditorCommand.Undo
            : EditorCommand.Redo);
        return true;
    }

    private bool TryHandleFrameJog(VirtualKey key)
    {
        // With Ctrl held, Left and Right step by the active timeline's Fps, one second of frames;
        // at 30 fps that is 30 frames. Without Ctrl they step one frame, and Home jumps to the
        // start.
        var session = AppSession.Current.Session;
        if (session is null) return false;

        EditorKeyboardHelper.ReadModifiers(out var ctrl, out _);

        switch (key)
        {
            case VirtualKey.Left:
                Preview.Step(ctrl ? -session.ActiveTimeline.Fps : -1);
                return true;
            case VirtualKey.Right:
                Preview.Step(ctrl ? session.ActiveTimeline.Fps : 1);
                return true;
            case VirtualKey.Home:
                Preview.GoToStart();
                return true;
            default:
                return false;
        }
    }

    private void RestoreEditorKeyboardFocus()
    {
        // Focus is set at once and again on a later dispatcher turn; the second attempt applies
        // only if the preview or timeline is still the focused panel by then.
        RootGrid.Focus(FocusState.Programmatic);
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_layout.FocusedPanel is EditorShellPanel.Preview or EditorShellPanel.Timeline)
                RootGrid.Focus(FocusState.Programmatic);
        });
    }

    #region Shell layout

    /// <summary>
    /// The layout host receives the grid structure, panels and splitters, plus callbacks for
    /// preview width, lanes height, rebuilding the timeline and revealing the playhead, zoom sync,
    /// title bar panel toggles, the agent banner and status text.
    /// </summary>
    private EditorShellLayoutController CreateLayoutController() => new(
        new EditorLayoutHost(
            DispatcherQueue,
            _vm,
            RootGrid,
            WorkspaceGrid,
            MainStack,
            UpperGrid,
            MainStackCol,
            SidePreviewSplitterCol,
            SidePreviewCol,
            MediaCol,
            MediaSplitterCol,
            PreviewCol,
            InspectorSplitterCol,
            InspectorCol,
            UpperRow,
            TimelineSplitterRow,
            TimelineRow,
            AgentPanel,
            MediaPanel,
            PreviewPanel,
            InspectorPanel,
            TimelinePanel,
            AgentSplitter,
            MediaSplitter,
            InspectorSplitter,
            TimelineSplitter,
            SidePreviewSplitter,
            () => Preview.ActualWidth,
            () => Timeline.LanesHeight,
            () =>
            {
                Timeline.Rebuild();
                Timeline.EnsurePlayheadVisible();
            },
            () => SyncZoomSliderFromTimeline(),
            (media, inspector, agent) => TitleBar.SetPanelVisibility(media, inspector, agent),
            SyncAgentInspectorBanner,
            msg => StatusText.Text = msg));

    private void UpperGrid_SizeChanged(object sender, SizeChangedEventArgs e) =>
        _layout.OnUpperGridSizeChanged();

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e) =>
        _layout.OnRootGridSizeChanged(e);

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args) =>
        _layout.OnAppWindowChanged(args);

    private void TitleBar_AgentToggled(object? sender, bool isChecked) =>
        _layout.SetAgentVisible(isChecked);

    /// <summary>
    /// Any tagged panel becomes the focused panel on press. For the preview and timeline, clicks
    /// inside the generation composer, on buttons or on scrollbars keep their own focus; only
    /// unhandled presses on empty chrome return focus to the root.
    /// </summary>
    private void Panel_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out EditorShellPanel panel))
            return;

        _layout.SetFocusedPanel(panel);

        if (panel is not (EditorShellPanel.Preview or EditorShellPanel.Timeline))
            return;

        if (EditorKeyboardHelper.FindAncestor<GenerationComposer>(e.OriginalSource) is not null)
            return;

        var interactive = EditorKeyboardHelper.FindAncestor<ButtonBase>(e.OriginalSource) as DependencyObject;
        interactive ??= EditorKeyboardHelper.FindAncestor<ScrollBar>(e.OriginalSource);

        // Buttons / scrollbars keep OS focus. Re-focus surface only for empty panel chrome.
        if (!e.Handled && interactive is null)
            RestoreEditorKeyboardFocus();
    }

    private void TitleBar_AccountSessionChanged(object? sender, EventArgs e) =>
        Agent.RefreshChatCapability();

    #endregion

    #region Child panel events

    private void Child_StatusReported(object? sender, string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Any panel that reports a session change causes an immediate full refresh rather than waiting
    /// for the timer.
    /// </summary>
    private void Panel_SessionMutated(object? sender, EventArgs e) =>
        RefreshAfterEdit();

    private void Panel_OpenInspectorRequested(object? sender, EventArgs e) =>
        _layout.OpenInspectorPanel();

    private void Panel_RevealClipInTimelineRequested(object? sender, MediaClipUsage usage) =>
        RevealClipInTimeline(usage);

    private void Panel_SeekPlayheadRequested(object? sender, int frame) =>
        SeekPlayhead(frame);

    // media rail
    private void MediaRail_MediaSelectionChanged(object? sender, EventArgs e) =>
        SyncInspectorForMediaSelection();

    private void MediaRail_MediaFocusRequested(object? sender, EventArgs e) =>
        _layout.SetFocusedPanel(EditorShellPanel.Media);

    private void MediaRail_ShowMediaPanelRequested(object? sender, EventArgs e) =>
        _layout.ShowPanel(EditorShellPanel.Media, forceVisible: true);

    private async void Inspector_RelinkRequested(object? sender, string focusMediaId)
    {
        await MediaRail.OpenRelinkOfflineMediaDialogAsync(focusMediaId);
    }

    // timeline
    private void Timeline_EmptyImportRequested(object? sender, EventArgs e) =>
        _ = MediaRail.ImportMediaAsync();

    private void Timeline_ScrubStarted(object? sender, EventArgs e)
    {
        // The timeline tab is activated before scrubbing starts, so the preview shows timeline
        // frames while scrubbing.
        Preview.ActivateTimelineTab();
        Preview.BeginScrub();
    }

    private void Timeline_ScrubEnded(object? sender, EventArgs e) =>
        Preview.EndScrub();

    private void Timeline_TimelineEdited(object? sender, EventArgs e)
    {
        // A timeline edit refreshes right away and also switches the preview to the timeline tab.
        Preview.ActivateTimelineTab();
        RefreshAfterEdit();
    }

    private void Timeline_ViewportWidthChanged(object? sender, double _) =>
        SyncZoomSliderFromTimeline();

    // preview
    private void Preview_ClipTransformDragStarting(object? sender, EventArgs e) =>
        Inspector.EndPendingEdit();

    private void Preview_ClipTransformPreviewing(object? sender, string? clipId)
    {
        // Marks the timers that a live preview is in progress and updates the inspector's
        // transform readout for the dragged clip.
        _timers.MarkLivePreview();
        Inspector.RefreshLiveTransformReadout(clipId);
    }

    private void Preview_ClipTransformCommitted(object? sender, string? clipId)
    {
        // Commit and cancel both clear the live preview mark and refresh every panel.
        _timers.ClearLivePreview();
        RefreshAfterEdit();
    }

    private void Preview_ClipTransformCanceled(object? sender, string? clipId)
    {
        _timers.ClearLivePreview();
        RefreshAfterEdit();
    }

    private void Preview_CaptionOverlayPositionChanged(object? sender, CaptionOverlayPositionEventArgs e) =>
        MediaRail.SetCaptionOverlayPosition(e.CenterX, e.CenterY);

    // agent
    private void Agent_ToolsMutated(object? sender, EventArgs e) =>
        RequestSessionRefresh();

    private void Agent_OpenSettingsRequested(object? sender, EventArgs e) =>
        _ = OpenSettingsAsync(tab: "agent");

    private void Agent_OpenAccountRequested(object? sender, EventArgs e) =>
        _ = AccountDialog.ShowAsync(XamlRoot);

    private void Agent_CloseRequested(object? sender, EventArgs e) =>
        _layout.SetAgentVisible(false);

    // preview host (playback + frame capture)
    private void Preview_PlaybackStateChanged(object? sender, EventArgs e)
    {
        // The timeline mirrors the preview's playing state; the meter sample is forced so levels
        // update at once on play or pause.
        Timeline.IsPlaying = Preview.IsPlaying;
        RefreshAudioMeter(force: true);
    }

    private async void Preview_FrameCaptured(object? sender, string path)
    {
        // Captured frames are imported into the media rail only if the path points to an existing
        // file.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        await MediaRail.ImportPathsAsync([path]);
    }

    private void Timeline_TransitionPreviewing(object? sender, int frame)
    {
        // Transition previews show a frame without moving the playhead, and only when the preview
        // shows the timeline and is paused.
        _timers.MarkLivePreview();
        if (Preview.IsTimelineMonitor && !Preview.IsPlaying)
            Preview.ShowFrameWithoutSeeking(frame);
    }

    private void Timeline_TransitionPreviewEnded(object? sender, EventArgs e)
    {
        if (Preview.IsTimelineMonitor)
            Preview.InvalidateCurrentFrame();
    }

    // inspector
    private void Inspector_ShowOfflineInMediaRequested(object? sender, EventArgs e)
    {
        // Shows the media panel, filters it to offline media, and gives it focus.
        _layout.ShowPanel(EditorShellPanel.Media, forceVisible: true);
        MediaRail.ShowOfflineMedia();
        _layout.SetFocusedPanel(EditorShellPanel.Media);
    }

    // media → preview (caption draft)
    private void MediaRail_CaptionPreviewChanged(object? sender, CaptionOverlayPreviewArgs? args)
    {
        // A null argument hides the caption overlay; otherwise the draft text, style, transform
        // and animation are drawn at the given canvas size.
        if (args is null)
            Preview.HideCaptionOverlay();
        else
            Preview.ShowCaptionOverlay(args.Text, args.Style, args.Transform, args.Animation, args.CanvasWidth, args.CanvasHeight);
    }

    private void MediaRail_CaptionAgentRecipeRequested(object? sender, string prompt)
    {
        // The agent panel and chat tab are shown first. Without a configured chat, the setup
        // prompt is focused and nothing is prefilled; otherwise the recipe is placed in the chat
        // unsent.
        _layout.ShowPanel(EditorShellPanel.Agent, forceVisible: true);
        Agent.ShowChatTab();
        if (!Agent.IsChatConfigured)
        {
            Agent.FocusUnconfiguredChatCta();
            StatusText.Text = "Chat needs an API key";
            return;
        }
        Agent.PrefillChat(prompt);
        StatusText.Text = "Caption recipe staged in chat — review before sending";
    }

    private void MediaRail_ClearTimelineSelectionRequested(object? sender, EventArgs e)
    {
        // Nothing is done when no clip or transition is selected; otherwise focus is kept in the
        // media rail while selection is cleared, and finally resets the flag.
        if (Timeline.SelectedClipIds.Count == 0 && Timeline.SelectedTransition is null)
            return;
        _suppressTimelineFocusOnSelectionChange = true;
        try { Timeline.ClearSelection(); }
        finally { _suppressTimelineFocusOnSelectionChange = false; }
    }

    private void MediaRail_RestoreKeyboardFocusIfTypingRequested(object? sender, EventArgs e)
    {
        // Focus returns to the root only when a typing surface currently has focus.
        if (XamlRoot is not null
            && FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
            && EditorKeyboardHelper.IsTypingSurface(focused, TimelineHeaderBar.IsZoomSliderSource))
            RestoreEditorKeyboardFocus();
    }

    private void MediaRail_OpenSourceTabRequested(object? sender, MediaEntryItem item)
    {
        // Kind is parsed case-insensitively, so "VIDEO" gives ClipType.video; a Kind that is not a
        // ClipType name falls back to video for visual items and audio otherwise.
        var kind = Enum.TryParse<ClipType>(item.Kind, ignoreCase: true, out var parsed)
            ? parsed
            : item.IsVisual ? ClipType.video : ClipType.audio;
        Preview.OpenSourceTab(item.Id, item.Name, kind, item.DurationSeconds);
        _layout.SetFocusedPanel(EditorShellPanel.Preview);
        StatusText.Text = item.IsOffline
            ? $"Source · {item.Name} (offline)"
            : $"Source · {item.Name}";
    }

    private void MediaRail_InsertAtPlayheadRequested(object? sender, MediaEntryItem item)
    {
        // Panel visibility is set to hide the agent and show the inspector before the insert,
        // whether or not the insert succeeds.
        _vm.AgentVisible = false;
        _vm.InspectorVisible = true;
        _layout.ApplyPanelVisibility();

        if (!Timeline.InsertLibraryMediaAtPlayhead(item.Id))
        {
            StatusText.Text = "Could not add this media to the timeline.";
            return;
        }

        Preview.ActivateTimelineTab();
        _layout.SetFocusedPanel(EditorShellPanel.Timeline);
        RootGrid.Focus(FocusState.Programmatic);
        StatusText.Text = $"Added {item.Name} at playhead";
    }

    private void MediaRail_MediaCachesInvalidated(object? sender, IReadOnlyCollection<string> ids)
    {
        // A HashSet argument is reused as is; any other collection is copied into a new set, which
        // is then given to both the timeline and the preview.
        var set = ids as HashSet<string> ?? [.. ids];
        Timeline.InvalidateMediaCaches(set);
        Preview.InvalidateRelinkedMedia(set);
    }

    private void MediaRail_OrganizeWithAgentRequested(object? sender, string prompt)
    {
        _layout.SetAgentVisible(true);
        Agent.StartNewChatWithDraft(prompt);
        _layout.SetFocusedPanel(EditorShellPanel.Agent);
        StatusText.Text = "Drafted organization prompt in Agent";
    }

    private void Inspector_ClipPreviewing(object? sender, EventArgs e)
    {
        // The transition blocks are redrawn only when a transition is selected, and the preview
        // frame is invalidated only on the timeline monitor.
        _timers.MarkLivePreview();
        if (Timeline.SelectedTransition is not null)
            Timeline.RedrawTransitionBlocks();
        if (Preview.IsTimelineMonitor)
            Preview.InvalidateCurrentFrame();
    }

    private void BroadcastPlayhead(int frame)
    {
        // Sends the frame to the inspector and each surface; the timeline and preview are not
        // included because they are the playhead sources.
        Inspector.PlayheadFrame = frame;
        foreach (var surface in _surfaces)
            surface.SetPlayheadFrame(frame);
    }

    private void Timeline_PlayheadChanged(object? sender, int frame)
    {
        // The guard is set while the preview moves to the frame and the frame is broadcast, so a
        // preview playhead event raised meanwhile does not set the timeline back.
        if (_syncingPlayhead) return;
        _syncingPlayhead = true;
        Preview.ActivateTimelineTab(frame);
        BroadcastPlayhead(frame);
        _syncingPlayhead = false;
        // The audio meter is sampled only while timeline playback is running.
        if (Preview.IsPlaying && Preview.IsTimelineMonitor)
            RefreshAudioMeter(force: false);
    }

    private void Preview_PlayheadChanged(object? sender, int frame)
    {
        // Timeline-centric editor: keep both lanes pinned to the shared playhead even while paused.
        if (_syncingPlayhead || !Preview.IsTimelineMonitor) return;
        _syncingPlayhead = true;
        Timeline.PlayheadFrame = frame;
        BroadcastPlayhead(frame);
        // During playback the timeline scrolls to follow the playhead; while paused the view stays
        // put.
        if (Preview.IsPlaying)
            Timeline.EnsurePlayheadVisible();
        _syncingPlayhead = false;
        if (Preview.IsPlaying)
            RefreshAudioMeter(force: false);
    }

    private void SeekPlayhead(int frame)
    {
        // Moves both timeline and preview to the frame under the guard; finally clears the guard
        // even if a setter throws.
        _syncingPlayhead = true;
        try
        {
            Timeline.PlayheadFrame = frame;
            Preview.ActivateTimelineTab(frame);
            BroadcastPlayhead(frame);
        }
        finally { _syncingPlayhead = false; }
    }

    private void Timeline_SelectionChanged(object? sender, string? clipId)
    {
        // Selecting a clip or transition clears the media selection and switches the preview to
        // the timeline tab.
        if (clipId is not null || Timeline.SelectedTransition is not null)
        {
            MediaRail.ClearMediaSelectionForTimeline();
            Preview.ActivateTimelineTab();
        }

        ShowInspectorForTimelineSelection();

        // The preview's armed transform overlay is disarmed when a transition is selected or the
        // armed clip is no longer selected.
        if (Preview.ArmedTransformClipId is { } armedId
            && (Timeline.SelectedTransition is not null
                || !Timeline.SelectedClipIds.Contains(armedId)))
            Preview.DisarmTransformOverlay();

        // Keep one focus owner after Esc/Del: timeline or preview stays hot for Space/K/J/L.
        if (!_suppressTimelineFocusOnSelectionChange)
        {
            _layout.SetFocusedPanel(EditorShellPanel.Timeline);
            RestoreEditorKeyboardFocus();
        }
    }

    private void Preview_ClipTransformActivated(object? sender, string? clipId)
    {
        // Ignored with no session or a blank clip id. Pending inspector edits are ended before the
        // selection changes.
        var session = AppSession.Current.Session;
        if (session is null || string.IsNullOrWhiteSpace(clipId))
            return;

        Inspector.EndPendingEdit();

        // preview grab is the gesture entry point; expand link-group clips so trim/scale/move never
        // moves audio alone (same LinkGroup.Expand expectation as timeline drag).
        var expandedIds = LinkGroup.Expand(session.ActiveTimeline, [clipId]);
        // Computed before the selection changes: true when no transition is selected and the
        // current selection already equals the expanded set with the same primary clip under
        // ordinal comparison.
        var repeatClick = Timeline.SelectedTransition is null
                          && Timeline.SelectedClipIds.SetEquals(expandedIds)
                          && string.Equals(Timeline.SelectedClipId, clipId, StringComparison.Ordinal);
        // The flag keeps focus off the timeline, because the preview is focused below; finally
        // clears it.
        _suppressTimelineFocusOnSelectionChange = true;
        try
        {
            Timeline.SetSelectedClips(expandedIds, clipId);
            // On a repeat click the inspector is refreshed directly.
            if (repeatClick)
                ShowInspectorForTimelineSelection();
        }
        finally
        {
            _suppressTimelineFocusOnSelectionChange = false;
        }

        _layout.SetFocusedPanel(EditorShellPanel.Preview);
    }

    private void Timeline_ZoomChanged(object? sender, double ppf)
    {
        // Slider → PPF must not echo back into the slider (feedback loop).  Trackpad / Ctrl+wheel
        // zoom still flows through SyncZoomSliderFromTimeline.
        if (TimelineHeaderBar.IsApplyingSliderZoom)
        {
            // While the slider drives the zoom, only the readout is updated from the viewport
            // width, new pixels per frame and frame rate.
            TimelineHeaderBar.RefreshZoomReadout(Timeline.ViewportWidth, ppf, CurrentFrameRate());
            return;
        }

        SyncZoomSliderFromTimeline();
    }

    private void TimelineHeaderBar_ZoomPixelsPerFrameRequested(object? sender, double targetPpf)
    {
        // After setting the value, the readout reads pixels per frame back from the timeline
        // rather than using targetPpf.
        Timeline.PixelsPerFrame = targetPpf;
        TimelineHeaderBar.RefreshZoomReadout(Timeline.ViewportWidth, Timeline.PixelsPerFrame, CurrentFrameRate());
    }

    private void TimelineHeaderBar_ZoomSliderInteractionEnded(object? sender, EventArgs e)
    {
        // With a popup open, focus is left alone; otherwise the timeline becomes the focused
        // panel.
        if (XamlRoot is not null && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count > 0)
            return;

        _layout.SetFocusedPanel(EditorShellPanel.Timeline);
        RestoreEditorKeyboardFocus();
    }

    private void SyncZoomSliderFromTimeline()
    {
        // Slider position depends on current and minimum pixels per frame, viewport width and
        // frame rate.
        TimelineHeaderBar.SyncZoomFromTimeline(
            Timeline.PixelsPerFrame,
            Timeline.MinPixelsPerFrame,
            Timeline.ViewportWidth,
            CurrentFrameRate());
    }

    private static FrameRate CurrentFrameRate() =>
        AppSession.Current.Session?.ActiveTimeline.Rate ?? new FrameRate(30);

    private void RefreshAudioMeter(bool force = false)
    {
        // The sampler, playhead frame and playing state go to the meter; force asks for a sample
        // regardless of its own throttling choice.
        AudioMeter.Sample(_audioSampler, Timeline.PlayheadFrame, Preview.IsPlaying, force);
    }

    private void ShowInspectorForTimelineSelection()
    {
        // A selected transition takes precedence over selected clips; the agent banner is then
        // resynced to match.
        if (Timeline.SelectedTransition is { } transitionRef)
            Inspector.ShowTransition(transitionRef, Timeline.SelectedTransitionExpandLinks);
        else
            Inspector.ShowSelection(Timeline.SelectedClipIds, Timeline.SelectedClipId);
        SyncAgentInspectorBanner();
    }

    /// <summary>Inspector shows media metadata when a library asset is selected in the Media shelf.</summary>
    private void SyncInspectorForMediaSelection()
    {
        // Steps aside whenever a timeline clip or transition is selected. Exactly one selected
        // media id shows that item; zero or several pass null to the inspector.
        if (Timeline.SelectedTransition is not null || Timeline.SelectedClipIds.Count > 0)
        {
            SyncAgentInspectorBanner();
            return;
        }

        var item = MediaRail.SelectedMediaIds.Count == 1
            ? _vm.MediaItems.FirstOrDefault(m => m.Id == MediaRail.SelectedMediaIds.First())
            : null;
        Inspector.ShowMediaAsset(item);
        SyncAgentInspectorBanner();
    }

    private void SyncAgentInspectorBanner()
    {
        // Returns when the agent panel is null. The resolver combines session, agent visibility,
        // timeline and media selection into subject, hint and selection flag.
        if (Agent is null) return;
        var session = AppSession.Current.Session;
        var (subject, hint, hasSelection) = EditorAgentBannerResolver.Resolve(
            session,
            _vm.AgentVisible,
            Timeline.SelectedTransition,
            Timeline.SelectedClipIds,
            Timeline.SelectedClipId,
            MediaRail.SelectedMediaIds,
            _vm.MediaItems);

        Agent.SetInspectorContext(subject, hint, hasSelection);
    }

    /// <summary>Jump from Media Files usage into the timeline (active sequence + playhead + inspector).</summary>
    private void RevealClipInTimeline(MediaClipUsage usage)
    {
        // When the usage belongs to another timeline, that timeline is made active by ordinal id
        // comparison and the panels are refreshed before the clip is selected, so the clip exists
        // in the rebuilt timeline. The playhead then seeks to the clip's start frame.
        var session = AppSession.Current.Session;
        if (session is null)
            return;

        if (!string.Equals(session.ProjectFile.ActiveTimelineId, usage.TimelineId, StringComparison.Ordinal))
        {
            TimelineCommands.SetActiveTimeline(session, usage.TimelineId);
            RefreshAfterEdit();
        }

        Timeline.SetSelectedClip(usage.ClipId);
        SeekPlayhead(usage.StartFrame);
        ShowInspectorForTimelineSelection();
        _layout.SetFocusedPanel(EditorShellPanel.Timeline);
        StatusText.Text = $"Revealed clip at frame {usage.StartFrame}";
    }

    private void RefreshStatusPath()
    {
        // Shows "name · Unsaved changes" or "name · Saved", and empty text with no project name;
        // the tooltip shows the project path or is cleared when that path is empty.
        if (PathText is null) return;
        PathText.Text = string.IsNullOrEmpty(_vm.ProjectName)
            ? ""
            : $"{_vm.ProjectName} · {(_vm.IsDirty ? "Unsaved changes" : "Saved")}";
        ToolTipService.SetToolTip(
            PathText,
            string.IsNullOrEmpty(_vm.ProjectPath) ? null : _vm.ProjectPath);
    }

    #endregion
}
