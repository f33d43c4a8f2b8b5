/*
 * Hosts a four-tab rail (Media, Index, Captions, Audio) that shows one pane at a time. It
 * re-raises most events from the MediaLibrary, CaptionsTab and AudioTab children as its own, with
 * itself as sender, so the host sees a single source. Host calls mostly pass straight to those
 * children. BindSession and RefreshFromSession fan out to every child and also rebuild the
 * timeline list from AppSession.Current.Session. Clicks on timeline tabs and their context menu
 * choices are raised as TimelineTabActionRequested events carrying the timeline id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;
using Dalrenor.App.Controls.TimelineChrome;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Session;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Dalrenor.Core.IO;
using Dalrenor.Generation;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaRailControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// True while OnLoaded's subscriptions to GenerationPanelRequests.Requested and
    /// GenerationPanel.Submitted are attached. It stops a repeated Loaded from adding the handlers
    /// twice, and stops Unloaded from removing handlers that were never added.
    /// </summary>
    private bool _eventsWired;

    public event EventHandler? SessionMutated;
    public event EventHandler<string>? StatusReported;
    public event EventHandler? MediaSelectionChanged;
    public event EventHandler? ClearTimelineSelectionRequested;
    public event EventHandler? MediaFocusRequested;
    public event EventHandler? RestoreKeyboardFocusIfTypingRequested;
    public event EventHandler? ShowMediaPanelRequested;
    public event EventHandler<MediaEntryItem>? OpenSourceTabRequested;
    public event EventHandler<MediaEntryItem>? InsertAtPlayheadRequested;
    public event EventHandler? OpenPropertiesRequested;
    public event EventHandler<MediaClipUsage>? RevealClipInTimelineRequested;
    public event EventHandler<string>? OrganizeWithAgentRequested;
    /// <summary>Preview cache entries for these media ids must reload (trim/source edits).</summary>
    public event EventHandler<IReadOnlyCollection<string>>? MediaCachesInvalidated;
    public event EventHandler<int>? SeekPlayheadRequested;
    public event EventHandler<CaptionOverlayPreviewArgs>? CaptionPreviewChanged;
    public event EventHandler<string>? CaptionAgentRecipeRequested;
    public event EventHandler<TimelineTabActionEventArgs>? TimelineTabActionRequested;

    /// <summary>
    /// Always holds "Media", "Index", "Captions" or "Audio", because SetActiveTab maps any other
    /// value to "Media".
    /// </summary>
    private string _activeTab = "Media";
    public string ActiveTab => _activeTab;
    public bool IsMediaTabActive => _activeTab == "Media";
    public IReadOnlySet<string> SelectedMediaIds => MediaLibrary.SelectedMediaIds;
    public IReadOnlyList<MediaEntryItem> WorkspaceMediaItems => MediaLibrary.WorkspaceMediaItems;
    /// <summary>
    /// True if any of the three children reports a gesture in progress; the transcript index is not
    /// asked.
    /// </summary>
    public bool IsLiveGestureActive =>
        MediaLibrary.IsLiveGestureActive || CaptionsTab.IsLiveGestureActive || AudioTab.IsLiveGestureActive;

    public MediaRailControl()
    {
        InitializeComponent();
        // Must run after InitializeComponent, which creates the named child controls it subscribes
        // to. These forwards last for the control's lifetime, whatever its load state.
        WireChildEvents();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Most handlers only swap the sender for this control. Four requests are handled inside
    /// instead: the generation toggle goes to GenerationPanel, and the caption agent recipe is
    /// renamed to CaptionAgentRecipeRequested. An import request from the Audio tab runs the Media
    /// library's import, and a music request opens the generation panel for audio.
    /// </summary>
    private void WireChildEvents()
    {
        MediaLibrary.SessionMutated += (_, _) => SessionMutated?.Invoke(this, EventArgs.Empty);
        MediaLibrary.StatusReported += (_, msg) => StatusReported?.Invoke(this, msg);
        MediaLibrary.MediaSelectionChanged += (_, _) => MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        MediaLibrary.ClearTimelineSelectionRequested += (_, _) => ClearTimelineSelectionRequested?.Invoke(this, EventArgs.Empty);
        MediaLibrary.MediaFocusRequested += (_, _) => MediaFocusRequested?.Invoke(this, EventArgs.Empty);
        MediaLibrary.RestoreKeyboardFocusIfTypingRequested += (_, _) =>
            RestoreKeyboardFocusIfTypingRequested?.Invoke(this, EventArgs.Empty);
        MediaLibrary.ToggleGenerationRequested += (_, _) => GenerationPanel.Toggle();
        MediaLibrary.OpenSourceTabRequested += (_, item) => OpenSourceTabRequested?.Invoke(this, item);
        MediaLibrary.InsertAtPlayheadRequested += (_, item) => InsertAtPlayheadRequested?.Invoke(this, item);
        MediaLibrary.OpenPropertiesRequested += (_, _) => OpenPropertiesRequested?.Invoke(this, EventArgs.Empty);
        MediaLibrary.RevealClipInTimelineRequested +=
            (_, usage) => RevealClipInTimelineRequested?.Invoke(this, usage);
        MediaLibrary.OrganizeWithAgentRequested +=
            (_, prompt) => OrganizeWithAgentRequested?.Invoke(this, prompt);
        MediaLibrary.MediaCachesInvalidated +=
            (_, ids) => MediaCachesInvalidated?.Invoke(this, ids);

        CaptionsTab.CaptionPreviewChanged += (_, args) => CaptionPreviewChanged?.Invoke(this, args);
        CaptionsTab.AgentRecipeRequested += (_, prompt) =>
            CaptionAgentRecipeRequested?.Invoke(this, prompt);
        CaptionsTab.SessionMutated += (_, _) => SessionMutated?.Invoke(this, EventArgs.Empty);
        CaptionsTab.StatusReported += (_, msg) => StatusReported?.Invoke(this, msg);

        AudioTab.SessionMutated += (_, _) => SessionMutated?.Invoke(this, EventArgs.Empty);
        AudioTab.StatusReported += (_, msg) => StatusReported?.Invoke(this, msg);
        // The Audio tab has no import of its own, so it reuses the library import, which adds
        // files to the same media list.
        AudioTab.ImportMediaRequested += async (_, _) => await MediaLibrary.ImportMediaAsync();
        // This takes the same path as outside generation requests, so it switches the rail to
        // Media before opening the panel.
        AudioTab.GenerateMusicRequested += (_, _) =>
            OnGenerationPanelRequested(new GenerationPanelRequest(GenerationKind.Audio));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_eventsWired)
        {
            // These two handlers are removed again in OnUnloaded, so a control taken out of the
            // tree stops reacting to generation requests until it loads again.
            GenerationPanelRequests.Requested += OnGenerationPanelRequested;
            GenerationPanel.Submitted += GenerationPanel_Submitted;
            _eventsWired = true;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_eventsWired)
        {
            GenerationPanelRequests.Requested -= OnGenerationPanelRequested;
            GenerationPanel.Submitted -= GenerationPanel_Submitted;
            _eventsWired = false;
        }
    }

    /// <summary>
    /// Both callbacks are only stored on MediaLibrary and receive the XamlRoot to show UI on. The
    /// first gets the blocked items and returns a list of strings. The second gets
    /// original/redirected path pairs and returns a yes/no answer.
    /// </summary>
    public void ConfigureExternalMediaReview(
        Func<Microsoft.UI.Xaml.XamlRoot, IReadOnlyList<BlockedExternalMedia>, Task<List<string>>> chooseHandler,
        Func<Microsoft.UI.Xaml.XamlRoot, IReadOnlyList<(string Original, string Redirected)>, Task<bool>> confirmRedirectedHandler)
    {
        MediaLibrary.ChooseExternalMediaHandler = chooseHandler;
        MediaLibrary.ConfirmRedirectedExternalMediaHandler = confirmRedirectedHandler;
    }

    public void UpdateMediaItems(IReadOnlyList<MediaEntryItem> items)
    {
        MediaLibrary.UpdateMediaItems(items);
    }

    public void SyncGenerationProject(ProjectSession? session)
    {
        GenerationPanel.SyncProject(session);
    }

    /// <summary>
    /// The timeline list is rebuilt from AppSession.Current.Session, not from the session argument.
    /// The two match only if the caller has already made this session current.
    /// </summary>
    public void BindSession(ProjectSession? session)
    {
        MediaLibrary.BindSession(session);
        RefreshLibraryTimelines();
        TranscriptIndex.NotifySessionChanged();
        CaptionsTab.BindSession(session);
        AudioTab.BindSession(session);
    }

    /// <summary>Refresh panel UI from the current session without clearing local selection state.</summary>
    public void RefreshFromSession()
    {
        // This is the same fan-out as BindSession, but the children refresh from the session they
        // already hold instead of being rebound.
        MediaLibrary.RefreshFromSession();
        RefreshLibraryTimelines();
        TranscriptIndex.NotifySessionChanged();
        CaptionsTab.RefreshFromSession();
        AudioTab.RefreshFromSession();
    }

    public void SetPlayheadFrame(int frame) =>
        TranscriptIndex.SetPlayheadFrame(frame);

    /// <summary>
    /// Only the library, captions and audio children are asked to commit pending edits; the
    /// transcript index and generation panel are not.
    /// </summary>
    public void FlushPendingEdits()
    {
        MediaLibrary.FlushPendingEdits();
        CaptionsTab.FlushPendingEdits();
        AudioTab.FlushPendingEdits();
    }

    /// <summary>
    /// Null or unknown names fall to "Media" (for example "Timeline" → "Media"). The button states,
    /// indicators and panes are all set from the normalized value, so exactly one of each is on.
    /// </summary>
    public void SetActiveTab(string tab)
    {
        _activeTab = tab switch
        {
            "Index" => "Index",
            "Captions" => "Captions",
            "Audio" => "Audio",
            _ => "Media"
        };

        RailMediaBtn.IsChecked = _activeTab == "Media";
        RailIndexBtn.IsChecked = _activeTab == "Index";
        RailCaptionsBtn.IsChecked = _activeTab == "Captions";
        RailAudioBtn.IsChecked = _activeTab == "Audio";

        RailMediaIndicator.Visibility = _activeTab == "Media"
            ? Visibility.Visible
            : Visibility.Collapsed;
        RailIndexIndicator.Visibility = _activeTab == "Index"
            ? Visibility.Visible
            : Visibility.Collapsed;
        RailCaptionsIndicator.Visibility = _activeTab == "Captions"
            ? Visibility.Visible
            : Visibility.Collapsed;
        RailAudioIndicator.Visibility = _activeTab == "Audio"
            ? Visibility.Visible
            : Visibility.Collapsed;

        MediaTabPane.Visibility = _activeTab == "Media" ? Visibility.Visible : Visibility.Collapsed;
        IndexTabPane.Visibility = _activeTab == "Index" ? Visibility.Visible : Visibility.Collapsed;
        CaptionsTabPane.Visibility = _activeTab == "Captions" ? Visibility.Visible : Visibility.Collapsed;
        AudioTabPane.Visibility = _activeTab == "Audio" ? Visibility.Visible : Visibility.Collapsed;
        // The transcript index is told on every switch whether it is now visible, so it can also
        // be switched off.
        TranscriptIndex.SetActive(_activeTab == "Index");
        // ActivateTab runs on every call that lands on Captions, including when Captions was
        // already the active tab.
        if (_activeTab == "Captions")
        {
            CaptionsTab.ActivateTab();
        }
    }

    public void SetCaptionOverlayPosition(double centerX, double centerY) =>
        CaptionsTab.SetOverlayPosition(centerX, centerY);

    public void ClearMediaSelectionForTimeline() => MediaLibrary.ClearSelectionForTimeline();

    public void ShowOfflineMedia()
    {
        // Switches to the Media tab first, so the offline filter applies to the pane that is
        // showing.
        SetActiveTab("Media");
        MediaLibrary.ShowOfflineFilter();
    }

    public Task ImportMediaAsync() => MediaLibrary.ImportMediaAsync();

    public Task ImportPathsAsync(IReadOnlyList<string> paths, bool referenceInPlace = false) =>
        MediaLibrary.ImportPathsAsync(paths, referenceInPlace);

    public void CreateNewFolder() => MediaLibrary.CreateNewFolder();

    public Task<int> ReviewExternalMediaAsync() => MediaLibrary.ReviewExternalMediaAsync();

    public Task<bool> RelinkMediaAsync(string mediaRef, string displayName) =>
        MediaLibrary.RelinkMediaAsync(mediaRef, displayName);

    public Task<bool> OpenRelinkOfflineMediaDialogAsync(string? focusMediaId)
    {
        return MediaLibrary.OpenRelinkOfflineMediaDialogAsync(focusMediaId);
    }

    public bool TryStartMediaInlineRename()
    {
        return MediaLibrary.TryStartInlineRename();
    }

    public void SelectAllVisibleMedia()
    {
        MediaLibrary.SelectAllVisible();
    }

    public bool TryNavigateMediaUp()
    {
        return MediaLibrary.TryNavigateUp();
    }

    public bool TryDeleteSelectedMediaOrFolder()
    {
        return MediaLibrary.TryDeleteSelected();
    }

    /// <summary>
    /// Builds one item per timeline: its Id, its Name, whether it is the active timeline, no close
    /// button, and a details line. For example, 1920×1080 at rate label "30" with 3 tracks gives
    /// "1920 × 1080 · 30 fps · 3 tracks". With no session, ItemsSource becomes null and the list
    /// empties.
    /// </summary>
    private void RefreshLibraryTimelines()
    {
        var session = AppSession.Current.Session;
        LibraryTimelinesList.ItemsSource = session?.ProjectFile.Timelines
            .Select(t => new TimelineTabItem(
                t.Id,
                t.Name,
                t.Id == session.ProjectFile.ActiveTimelineId,
                showClose: false,
                details: $"{t.Width} × {t.Height} · {t.Rate.Label} fps · {t.Tracks.Count} tracks"))
            .ToList();
    }

    private void MediaRail_Click(object sender, RoutedEventArgs e)
    {
        // Each rail button carries its tab name in Tag. A sender without a string Tag is ignored.
        if (sender is FrameworkElement { Tag: string tab })
            SetActiveTab(tab);
    }

    private void GenerationPanel_Submitted(object? sender, EventArgs e)
    {
        SessionMutated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises ShowMediaPanelRequested first so the host makes the panel visible, then selects the
    /// Media tab, then awaits the generation panel opening with the request.
    /// </summary>
    private async void OnGenerationPanelRequested(GenerationPanelRequest request)
    {
        ShowMediaPanelRequested?.Invoke(this, EventArgs.Empty);
        SetActiveTab("Media");
        await GenerationPanel.OpenAsync(request);
    }

    /// <summary>
    /// Drags and drops on the root go to the media library whichever tab is active.
    /// </summary>
    private void Root_DragOver(object sender, DragEventArgs e) => MediaLibrary.HandleExternalDragOver(e);

    private async void Root_Drop(object sender, DragEventArgs e) => await MediaLibrary.HandleExternalDropAsync(e);

    private void AddTimeline_Click(object sender, RoutedEventArgs e)
    {
        TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.Add));
    }

    private void TimelineTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
        {
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.Activate, id));
        }
    }

    private void TimelineTab_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        // Ignores right-taps on elements that carry no string id.
        if (sender is not FrameworkElement { Tag: string id } element)
            return;
        // Marked handled before the session check, so the right-tap does not bubble up even when
        // no menu is shown.
        e.Handled = true;

        var session = AppSession.Current.Session;
        if (session is null)
            return;

        // Runs before the counts are read so that OpenTimelineIds is filled in. If it is still
        // null, the count falls back to 1, which disables both close items.
        TimelineCommands.EnsureOpenTimelineIds(session);
        var openTabCount = session.ProjectFile.OpenTimelineIds?.Count ?? 1;
        var timelineCount = session.ProjectFile.Timelines.Count;

        var menu = new MenuFlyout();
        var renameItem = new MenuFlyoutItem { Text = "Rename" };
        renameItem.Click += (_, _) =>
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.Rename, id));
        var duplicateItem = new MenuFlyoutItem { Text = "Duplicate" };
        duplicateItem.Click += (_, _) =>
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.Duplicate, id));
        // Tab-closing items need more than one open tab, and deleting needs more than one
        // timeline. For example, 1 open tab with 3 timelines allows Delete but neither close item.
        var closeTabItem = new MenuFlyoutItem { Text = "Close Tab", IsEnabled = openTabCount > 1 };
        closeTabItem.Click += (_, _) =>
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.CloseTab, id));
        var closeOthersItem = new MenuFlyoutItem { Text = "Close Other Tabs", IsEnabled = openTabCount > 1 };
        closeOthersItem.Click += (_, _) =>
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.CloseOtherTabs, id));
        var deleteItem = new MenuFlyoutItem { Text = "Delete Timeline", IsEnabled = timelineCount > 1 };
        deleteItem.Click += (_, _) =>
            TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(TimelineTabAction.Delete, id));

        menu.Items.Add(renameItem);
        menu.Items.Add(duplicateItem);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(closeTabItem);
        menu.Items.Add(closeOthersItem);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(deleteItem);
        // The menu opens at the pointer position, measured relative to the tapped tab element.
        WindowPopout.ShowContextMenuAt(menu, element, e.GetPosition(element), null);
    }

    /// <summary>
    /// The transcript index asks the host to seek through this control's event, passing the frame
    /// through unchanged.
    /// </summary>
    private void TranscriptIndex_SeekRequested(object sender, int frame) =>
        SeekPlayheadRequested?.Invoke(this, frame);

    /// <summary>
    /// An edit made from the transcript index is reported to the host as a session change.
    /// </summary>
    private void TranscriptIndex_TimelineEdited(object sender, EventArgs e) =>
        SessionMutated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Moves the rail from the Index tab to the Captions pane.
    /// </summary>
    private void TranscriptIndex_OpenCaptionsRequested(object sender, EventArgs e) =>
        SetActiveTab("Captions");
}
