/*
 * Lays out the editor workspace. It keeps remembered widths for the agent, media and inspector
 * columns and the timeline row height, writes them into the host's grid columns and rows, and
 * saves them through EditorLayoutStore. Entry points such as first load, size changes, panel
 * toggles, presets and maximize set the host view model's visibility flags, then go through
 * ApplyPanelVisibility, which reads live divider sizes back before reapplying them. Splitter drags
 * and fit passes schedule a debounced save, and window changes schedule a short timeline rebuild.
 * Maximize keeps a snapshot that both restore and persistence use instead of the live state, and
 * vertical topology moves the preview panel between the upper grid and a side column.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Windows.Foundation;

namespace Dalrenor.App.Controls.Editor;

/// <summary>Owns editing-workspace column widths, preset application, focus, and maximize restore.</summary>
public sealed class EditorShellLayoutController
{
    /// <summary>
    /// Lower bounds handed to the responsive side-column fit. MinMediaColumnWidth (300) is also the
    /// fallback inspector width whenever the remembered inspector width is 10 or less.
    /// </summary>
    private const double MinMediaColumnWidth = 300;
    private const double MinInspectorColumnWidth = 280;
    /// <summary>
    /// Fixed allowance added to the lane height when the automatic timeline height is computed.
    /// </summary>
    private const double TimelineChromeHeight = 54;

    /// <summary>
    /// Host that exposes the grids, rows, columns, panels, splitters, view model and dispatcher
    /// queue this controller drives.
    /// </summary>
    private readonly EditorLayoutHost _h;
    /// <summary>
    /// Debounces layout saves. It is created lazily on the host dispatcher queue, reused across
    /// schedules, and released by DisposeTimers.
    /// </summary>
    private DispatcherQueueTimer? _saveTimer;
    /// <summary>
    /// Debounces timeline rebuilds after window or grid size changes. It is created and reused like
    /// the save timer.
    /// </summary>
    private DispatcherQueueTimer? _refreshTimer;
    /// <summary>
    /// Set once the persisted layout has been applied. Until then ApplyResponsiveShell does nothing
    /// and timeline fit requests are only flagged as pending.
    /// </summary>
    private bool _layoutLoaded;
    /// <summary>
    /// Holds the last fit flag returned by ResponsiveShell.FitSideColumns. While it is true,
    /// CaptureLiveDividerSizes leaves the remembered media, inspector and agent widths alone, so
    /// widths set by the fit are not saved as the user's own. A completed splitter drag clears it.
    /// </summary>
    private bool _responsiveFitActive;
    /// <summary>
    /// True when InspectorCol currently holds the agent panel, so a width read back from that
    /// column is stored as the agent width instead of the inspector width.
    /// </summary>
    private bool _rightDockShowsAgent;
    /// <summary>
    /// Records a timeline fit request that arrived before layout load or before the root grid had a
    /// height. The next ApplyResponsiveShell call with a positive height runs the fit once, even if
    /// auto height is off.
    /// </summary>
    private bool _timelineFitPending;
    /// <summary>
    /// The requested layout mode. _previewOnSide tracks where the preview panel is actually
    /// parented, and FitVerticalPanels needs both to be true.
    /// </summary>
    private bool _verticalTopology;
    private bool _previewOnSide;
    private EditorLayoutPreset _activePreset = EditorLayoutPreset.Default;
    /// <summary>
    /// Non-null exactly while a panel is maximized. It holds the visibility flags, sizes and
    /// topology to restore.
    /// </summary>
    private SavedMaximizeSnapshot? _savedMaximize;

    private double _agentWidth = 344;
    private double _mediaWidth = 344;
    private double _inspectorWidth = 300;
    private double _timelineHeight = 220;
    /// <summary>
    /// While true, the timeline row height follows FitTimelineHeightToTracks. Only the Default
    /// preset or a persisted flag turns it on, and dragging the timeline splitter turns it off.
    /// </summary>
    private bool _timelineHeightAuto = true;

    public EditorShellPanel FocusedPanel { get; private set; } = EditorShellPanel.Timeline;

    public bool IsMaximized => _savedMaximize is not null;

    public EditorShellLayoutController(EditorLayoutHost host)
    {
        _h = host;
    }

    /// <summary>
    /// The agent and inspector splitters both target InspectorCol, because the right dock shows
    /// either the agent or the inspector in that one column. Each call adds the handler again, so
    /// call DetachSplitters before attaching a second time or every drag runs the handler twice.
    /// </summary>
    public void AttachSplitters()
    {
        _h.AgentSplitter.TargetColumn = _h.InspectorCol;
        _h.MediaSplitter.TargetColumn = _h.MediaCol;
        _h.InspectorSplitter.TargetColumn = _h.InspectorCol;
        _h.TimelineSplitter.TargetRow = _h.TimelineRow;
        _h.SidePreviewSplitter.TargetColumn = _h.SidePreviewCol;
        _h.AgentSplitter.ResizeCompleted += Splitter_ResizeCompleted;
        _h.MediaSplitter.ResizeCompleted += Splitter_ResizeCompleted;
        _h.InspectorSplitter.ResizeCompleted += Splitter_ResizeCompleted;
        _h.TimelineSplitter.ResizeCompleted += Splitter_ResizeCompleted;
        _h.SidePreviewSplitter.ResizeCompleted += Splitter_ResizeCompleted;
    }

    public void DetachSplitters()
    {
        _h.AgentSplitter.ResizeCompleted -= Splitter_ResizeCompleted;
        _h.MediaSplitter.ResizeCompleted -= Splitter_ResizeCompleted;
        _h.InspectorSplitter.ResizeCompleted -= Splitter_ResizeCompleted;
        _h.TimelineSplitter.ResizeCompleted -= Splitter_ResizeCompleted;
        _h.SidePreviewSplitter.ResizeCompleted -= Splitter_ResizeCompleted;
    }

    /// <summary>
    /// Stops and unhooks both timers and drops them. A later schedule call creates fresh ones
    /// through the null-coalescing assignment.
    /// </summary>
    public void DisposeTimers()
    {
        if (_saveTimer is not null)
        {
            _saveTimer.Stop();
            _saveTimer.Tick -= SaveTimer_Tick;
            _saveTimer = null;
        }

        if (_refreshTimer is not null)
        {
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshTimer_Tick;
            _refreshTimer = null;
        }
    }

    /// <summary>
    /// Title bar buttons are synced on every call, but the persisted layout is loaded only once.
    /// The responsive fit is queued at Low priority so it runs after the root grid has been
    /// measured, and it is skipped while either dimension is still zero, leaving it to the next
    /// size change.
    /// </summary>
    public void EnsureLoadedOnFirstLoad()
    {
        _h.SetTitleBarPanelVisibility(_h.Vm.MediaVisible, _h.Vm.InspectorVisible, _h.Vm.AgentVisible);
        if (_layoutLoaded)
        {
            return;
        }

        LoadAndApplyPersistedLayout();
        _layoutLoaded = true;
        _h.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (_h.RootGrid.ActualWidth > 0 && _h.RootGrid.ActualHeight > 0)
            {
                ApplyResponsiveShell(_h.RootGrid.ActualWidth, _h.RootGrid.ActualHeight);
            }
        });
    }

    /// <summary>
    /// Always marks a fit as pending. It runs the fit at once only when layout is loaded and the
    /// root grid has a height, and clears the flag in that case.
    /// </summary>
    public void OnTimelineBoundFitHeight()
    {
        _timelineFitPending = true;
        if (_layoutLoaded && _h.RootGrid.ActualHeight > 0)
        {
            _timelineFitPending = false;
            FitTimelineHeightToTracks(_h.RootGrid.ActualHeight);
        }
    }

    public void OnUpperGridSizeChanged() => FitVerticalPanels();

    /// <summary>
    /// Only size or presenter changes, such as entering full screen, schedule a timeline rebuild.
    /// </summary>
    public void OnAppWindowChanged(AppWindowChangedEventArgs args)
    {
        if (args.DidSizeChange || args.DidPresenterChange)
        {
            ScheduleTimelineLayoutRefresh();
        }
    }

    /// <summary>
    /// Changes under half a pixel on both axes are ignored. For example, a width change from 1280.2
    /// to 1280.5 with the same height causes no refit, zoom sync or rebuild.
    /// </summary>
    public void OnRootGridSizeChanged(SizeChangedEventArgs e)
    {
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5
            && Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 0.5)
        {
            return;
        }

        ApplyResponsiveShell(e.NewSize.Width, e.NewSize.Height);
        _h.SyncZoom();
        ScheduleTimelineLayoutRefresh();
    }

    /// <summary>
    /// Leaves maximize first, so the visibility change applies to the full restored layout rather
    /// than the temporary maximized one.
    /// </summary>
    public void SetAgentVisible(bool visible)
    {
        if (IsMaximized)
        {
            RestoreLayoutFromMaximize();
        }

        _h.Vm.AgentVisible = visible;
        ApplyPanelVisibility();
        ScheduleLayoutPersist();
    }

    public void ApplyPanelVisibility()
    {
        // Reads splitter-set sizes into the remembered fields before any column is rewritten.
        // Otherwise a recent drag would be lost when widths are reapplied below.
        CaptureLiveDividerSizes();
        _h.AgentPanel.Visibility = _h.Vm.AgentVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.AgentSplitter.Visibility = _h.Vm.AgentVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.MediaPanel.Visibility = _h.Vm.MediaVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.MediaSplitter.Visibility = _h.Vm.MediaVisible ? Visibility.Visible : Visibility.Collapsed;
        // The inspector is hidden whenever the agent is visible, because both occupy the right
        // dock. ApplyRightDock below reapplies this and also sets the final InspectorSplitter
        // visibility.
        _h.InspectorPanel.Visibility = !_h.Vm.AgentVisible && _h.Vm.InspectorVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorSplitter.Visibility = _h.Vm.InspectorVisible ? Visibility.Visible : Visibility.Collapsed;
        // While maximized, the collapsed state of the other panels is left intact.
        if (!IsMaximized)
        {
            _h.PreviewPanel.Visibility = Visibility.Visible;
            _h.TimelinePanel.Visibility = Visibility.Visible;
            _h.TimelineSplitter.Visibility = Visibility.Visible;
            _h.UpperGrid.Visibility = Visibility.Visible;
            _h.MainStack.Visibility = Visibility.Visible;
            _h.WorkspaceGrid.Visibility = Visibility.Visible;
        }

        if (!_h.Vm.MediaVisible)
        {
            _h.MediaCol.Width = new GridLength(0);
            _h.MediaSplitterCol.Width = new GridLength(0);
        }
        else
        {
            // Restores the remembered width when the column is star or auto sized, or is narrower
            // than 10 px after having been collapsed.
            if (!_h.MediaCol.Width.IsAbsolute || _h.MediaCol.Width.Value < 10)
            {
                _h.MediaCol.Width = new GridLength(_mediaWidth);
            }

            _h.MediaSplitterCol.Width = new GridLength(5);
        }

        ApplyRightDock();
        FitVerticalPanels();
        // The preview column returns to star sizing except when vertical topology has moved the
        // preview to the side column.
        if (!IsMaximized && (!_verticalTopology || !_previewOnSide) && !_h.PreviewCol.Width.IsStar)
        {
            _h.PreviewCol.Width = new GridLength(1, GridUnitType.Star);
        }

        // A collapsed timeline row is reopened. For example, a height of 0 becomes the remembered
        // height, or 220 when the remembered height is 40 or less.
        if (!IsMaximized && _h.TimelineRow.Height.IsAbsolute && _h.TimelineRow.Height.Value < 40)
        {
            _h.TimelineRow.Height = new GridLength(_timelineHeight > 40 ? _timelineHeight : 220);
        }

        _h.SetTitleBarPanelVisibility(_h.Vm.MediaVisible, _h.Vm.InspectorVisible, _h.Vm.AgentVisible);
        UpdateFocusRings();
        _h.SyncAgentInspectorBanner();
    }

    /// <summary>
    /// forceVisible true always shows the panel, and false toggles it. Asking for the inspector
    /// while the agent is visible swaps the right dock to the inspector instead of toggling.
    /// </summary>
    public void ShowPanel(EditorShellPanel panel, bool forceVisible)
    {
        switch (panel)
        {
            case EditorShellPanel.Media:
                _h.Vm.MediaVisible = forceVisible || !_h.Vm.MediaVisible;
                if (_h.Vm.MediaVisible && _h.MediaCol.Width.Value < 10)
                {
                    _h.MediaCol.Width = new GridLength(_mediaWidth > 10 ? _mediaWidth : 344);
                }

                break;
            case EditorShellPanel.Inspector:
                if (_h.Vm.AgentVisible)
                {
                    _h.Vm.AgentVisible = false;
                    _h.Vm.InspectorVisible = true;
                }
                else
                {
                    _h.Vm.InspectorVisible = forceVisible || !_h.Vm.InspectorVisible;
                }

                if (_h.Vm.InspectorVisible && _h.InspectorCol.Width.Value < 10)
                {
                    // The fallback here is MinMediaColumnWidth (300) when the remembered inspector
                    // width is 10 or less.
                    _h.InspectorCol.Width = new GridLength(_inspectorWidth > 10 ? _inspectorWidth : MinMediaColumnWidth);
                }

                break;
            case EditorShellPanel.Agent:
                _h.Vm.AgentVisible = forceVisible || !_h.Vm.AgentVisible;
                break;
        }

        // In horizontal topology the preview is put back in the upper grid, which also resets the
        // media and inspector columns to their remembered widths.
        if (!_verticalTopology)
        {
            EnsurePreviewInUpperGrid();
        }

        ApplyPanelVisibility();
        ScheduleLayoutPersist();
        var label = panel switch
        {
            EditorShellPanel.Media => _h.Vm.MediaVisible ? "Media panel shown" : "Media panel hidden",
            EditorShellPanel.Inspector => _h.Vm.InspectorVisible ? "Inspector shown" : "Inspector hidden",
            EditorShellPanel.Agent => _h.Vm.AgentVisible ? "Agent panel shown" : "Agent panel hidden",
            _ => null,
        };
        // The default arm yields null, so Preview and Timeline requests report no status.
        if (label is not null)
        {
            _h.ReportStatus(label);
        }
    }

    /// <summary>
    /// Restores from maximize first, then forces the inspector visible, swapping out the agent if
    /// it held the dock, and moves focus to it.
    /// </summary>
    public void OpenInspectorPanel()
    {
        if (IsMaximized)
        {
            RestoreLayoutFromMaximize();
        }

        ShowPanel(EditorShellPanel.Inspector, forceVisible: true);
        SetFocusedPanel(EditorShellPanel.Inspector);
    }

    public void SetFocusedPanel(EditorShellPanel panel)
    {
        FocusedPanel = panel;
        UpdateFocusRings();
        // Adds " (maximized)" to the status text while a maximize snapshot exists.
        _h.ReportStatus($"Focus · {panel}{(IsMaximized ? " (maximized)" : "")}");
    }

    /// <summary>
    /// A second call restores the layout. Otherwise it snapshots the current state, collapses every
    /// panel, and reopens only the focused one, sized to fill its area with star sizing.
    /// </summary>
    public void ToggleMaximizeFocused()
    {
        if (IsMaximized)
        {
            RestoreLayoutFromMaximize();
            return;
        }

        // Captures live sizes before snapshotting, so a splitter drag made just before maximizing
        // is what gets restored.
        CaptureLiveDividerSizes();
        _savedMaximize = new SavedMaximizeSnapshot(
            _h.Vm.AgentVisible,
            _h.Vm.MediaVisible,
            _h.Vm.InspectorVisible,
            _agentWidth,
            _mediaWidth,
            _inspectorWidth,
            _timelineHeight > 40 ? _timelineHeight : 220,
            _verticalTopology);

        // Clears agent, media, inspector and timeline first. Each case below then turns on just
        // what it needs and sets the view model flags to match. The snapshot keeps the original
        // flags.
        SetAgentShell(false);
        SetUpperPanels(media: false, preview: false, inspector: false);
        SetTimelineShell(false);

        _h.WorkspaceGrid.Visibility = Visibility.Visible;
        _h.MainStack.Visibility = Visibility.Visible;

        switch (FocusedPanel)
        {
            // The agent fills the width through a star-sized InspectorCol with no splitter, and
            // the media and preview columns are zeroed.
            case EditorShellPanel.Agent:
                EnsurePreviewInUpperGrid();
                _h.UpperGrid.Visibility = Visibility.Visible;
                _h.UpperRow.MinHeight = 0;
                SetUpperPanels(media: false, preview: false, inspector: false);
                _h.MediaCol.Width = new GridLength(0);
                _h.PreviewCol.Width = new GridLength(0);
                _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
                SetAgentShell(true, star: true);
                break;
            case EditorShellPanel.Media:
                EnsurePreviewInUpperGrid();
                _h.UpperGrid.Visibility = Visibility.Visible;
                _h.UpperRow.MinHeight = 0;
                SetUpperPanels(media: true, preview: false, inspector: false);
                _h.MediaCol.Width = new GridLength(1, GridUnitType.Star);
                _h.PreviewCol.Width = new GridLength(0);
                _h.InspectorCol.Width = new GridLength(0);
                _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
                break;
            case EditorShellPanel.Inspector:
                EnsurePreviewInUpperGrid();
                _h.UpperGrid.Visibility = Visibility.Visible;
                _h.UpperRow.MinHeight = 0;
                SetUpperPanels(media: false, preview: false, inspector: true);
                _h.MediaCol.Width = new GridLength(0);
                _h.PreviewCol.Width = new GridLength(0);
                _h.InspectorCol.Width = new GridLength(1, GridUnitType.Star);
                _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
                break;
            case EditorShellPanel.Preview:
                EnsurePreviewInUpperGrid();
                _h.UpperGrid.Visibility = Visibility.Visible;
                _h.UpperRow.MinHeight = 0;
                SetUpperPanels(media: false, preview: true, inspector: false);
                _h.MediaCol.Width = new GridLength(0);
                _h.PreviewCol.Width = new GridLength(1, GridUnitType.Star);
                _h.InspectorCol.Width = new GridLength(0);
                _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
                break;
            // The timeline takes the whole height. The upper grid and its splitter row are
            // collapsed, the side preview is zeroed, and the row's 700 px cap is lifted.
            case EditorShellPanel.Timeline:
                _h.UpperGrid.Visibility = Visibility.Collapsed;
                _h.UpperRow.MinHeight = 0;
                _h.UpperRow.Height = new GridLength(0);
                _h.TimelineSplitterRow.Height = new GridLength(0);
                _h.TimelineSplitter.Visibility = Visibility.Collapsed;
                _h.SidePreviewCol.Width = new GridLength(0);
                _h.SidePreviewSplitterCol.Width = new GridLength(0);
                _h.SidePreviewSplitter.Visibility = Visibility.Collapsed;
                _h.TimelinePanel.Visibility = Visibility.Visible;
                _h.TimelineRow.MinHeight = 0;
                _h.TimelineRow.MaxHeight = double.PositiveInfinity;
                _h.TimelineRow.Height = new GridLength(1, GridUnitType.Star);
                break;
        }

        _h.SetTitleBarPanelVisibility(_h.Vm.MediaVisible, _h.Vm.InspectorVisible, _h.Vm.AgentVisible);
        UpdateFocusRings();
        _h.ReportStatus($"Maximized · {FocusedPanel} (Esc or ` to restore)");
        // The timeline is rebuilt after it takes the full height so its lanes match the new size.
        if (FocusedPanel == EditorShellPanel.Timeline)
        {
            ScheduleTimelineLayoutRefresh();
        }
    }

    /// <summary>
    /// Does nothing when not maximized. The snapshot is cleared first, so IsMaximized is already
    /// false for every helper called below.
    /// </summary>
    public void RestoreLayoutFromMaximize()
    {
        if (_savedMaximize is not { } saved)
        {
            return;
        }

        _savedMaximize = null;
        // Replaces degenerate snapshot sizes with defaults. For example, an inspector width of 0
        // becomes 300 and a timeline height of 30 becomes 220.
        _agentWidth = saved.AgentWidth > 10 ? saved.AgentWidth : 344;
        _mediaWidth = saved.MediaWidth > 10 ? saved.MediaWidth : 344;
        _inspectorWidth = saved.InspectorWidth > 10 ? saved.InspectorWidth : MinMediaColumnWidth;
        _timelineHeight = saved.TimelineHeight > 40 ? saved.TimelineHeight : 220;
        _h.Vm.AgentVisible = saved.AgentVisible;
        _h.Vm.MediaVisible = saved.MediaVisible;
        _h.Vm.InspectorVisible = saved.InspectorVisible;
        // If the snapshot had every side panel hidden, media and inspector are turned back on so
        // the restored layout is not just preview and timeline.
        if (!_h.Vm.MediaVisible && !_h.Vm.InspectorVisible && !_h.Vm.AgentVisible)
        {
            _h.Vm.MediaVisible = true;
            _h.Vm.InspectorVisible = true;
        }

        _h.UpperGrid.Visibility = Visibility.Visible;
        _h.WorkspaceGrid.Visibility = Visibility.Visible;
        _h.MainStack.Visibility = Visibility.Visible;
        _h.TimelinePanel.Visibility = Visibility.Visible;
        _h.TimelineSplitter.Visibility = Visibility.Visible;
        // Puts back the normal row limits that maximize removed: the timeline is 100 to 700 px,
        // the upper area at least 80 px, and the splitter row 5 px.
        _h.TimelineRow.MinHeight = 100;
        _h.TimelineRow.MaxHeight = 700;
        _h.UpperRow.MinHeight = 80;
        _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
        _h.TimelineSplitterRow.Height = new GridLength(5);

        // Order matters. The preview is re-parented into the upper grid and visibility reapplied,
        // then explicit widths are written. Vertical topology may then move the preview to the
        // side, and ApplyRightDock finally settles InspectorCol for the agent or inspector.
        EnsurePreviewInUpperGrid();
        ApplyPanelVisibility();
        _h.MediaCol.Width = _h.Vm.MediaVisible ? new GridLength(_mediaWidth) : new GridLength(0);
        _h.InspectorCol.Width = _h.Vm.InspectorVisible ? new GridLength(_inspectorWidth) : new GridLength(0);
        _h.PreviewCol.Width = new GridLength(1, GridUnitType.Star);
        _h.TimelineRow.Height = new GridLength(_timelineHeight);
        ApplyVerticalTopology(saved.VerticalTopology);
        ApplyRightDock();
        _h.ReportStatus("Layout restored");
        ScheduleTimelineLayoutRefresh();
    }

    /// <summary>
    /// Leaves maximize, then loads the preset's sizes and flags. Only the Default preset enables
    /// automatic timeline height.
    /// </summary>
    public void ApplyLayoutPreset(EditorLayoutPreset preset)
    {
        if (IsMaximized)
        {
            RestoreLayoutFromMaximize();
        }

        var prefs = EditorLayoutPreferences.ForPreset(preset);
        _activePreset = preset;
        _timelineHeightAuto = preset == EditorLayoutPreset.Default;
        _agentWidth = prefs.AgentWidth;
        _mediaWidth = prefs.MediaWidth;
        _inspectorWidth = prefs.InspectorWidth;
        _timelineHeight = prefs.TimelineHeight;
        _h.Vm.AgentVisible = prefs.AgentVisible;
        _h.Vm.MediaVisible = prefs.MediaVisible;
        _h.Vm.InspectorVisible = prefs.InspectorVisible;
        // InspectorCol holds the inspector width until ApplyRightDock assigns the dock owner.
        _rightDockShowsAgent = false;
        // Topology is applied before the explicit widths, because moving the preview resets column
        // widths.
        ApplyVerticalTopology(preset == EditorLayoutPreset.Vertical);
        _h.MediaCol.Width = prefs.MediaVisible ? new GridLength(prefs.MediaWidth) : new GridLength(0);
        _h.InspectorCol.Width = prefs.InspectorVisible ? new GridLength(prefs.InspectorWidth) : new GridLength(0);
        _h.TimelineRow.Height = new GridLength(prefs.TimelineHeight);
        ApplyPanelVisibility();
        // Saves immediately instead of debouncing, so the chosen preset is stored even if no
        // further change follows.
        PersistLayoutNow();
        _h.ReportStatus($"Layout · {preset}");
        // With auto height on, a responsive pass is queued so it runs after the grid has laid out
        // the new columns.
        if (_timelineHeightAuto)
        {
            _h.DispatcherQueue.TryEnqueue(() => ApplyResponsiveShell(_h.RootGrid.ActualWidth, _h.RootGrid.ActualHeight));
        }
    }

    /// <summary>
    /// Applies the Default preset, then forces media and inspector visible whatever that preset
    /// specifies, and schedules a save so the stored state reflects this final layout.
    /// </summary>
    public void RestoreDefaultLayout()
    {
        if (IsMaximized)
        {
            RestoreLayoutFromMaximize();
        }

        ApplyLayoutPreset(EditorLayoutPreset.Default);
        _h.Vm.MediaVisible = true;
        _h.Vm.InspectorVisible = true;
        EnsurePreviewInUpperGrid();
        _h.MediaCol.Width = new GridLength(_mediaWidth > 10 ? _mediaWidth : 344);
        _h.InspectorCol.Width = new GridLength(_inspectorWidth > 10 ? _inspectorWidth : MinMediaColumnWidth);
        ApplyPanelVisibility();
        ScheduleLayoutPersist();
        _h.ReportStatus("Layout restored · Default");
    }

    /// <summary>
    /// Re-arms one 50 ms one-shot timer. Removing the handler before adding it keeps exactly one
    /// handler attached however often this is called.
    /// </summary>
    public void ScheduleTimelineLayoutRefresh()
    {
        _refreshTimer ??= _h.DispatcherQueue.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(50);
        _refreshTimer.IsRepeating = false;
        _refreshTimer.Tick -= RefreshTimer_Tick;
        _refreshTimer.Tick += RefreshTimer_Tick;
        _refreshTimer.Start();
    }

    /// <summary>
    /// Skipped while maximized so the temporary layout is never queued for saving. The 400 ms
    /// one-shot timer is re-armed like the refresh timer.
    /// </summary>
    public void ScheduleLayoutPersist()
    {
        if (IsMaximized)
        {
            return;
        }

        _saveTimer ??= _h.DispatcherQueue.CreateTimer();
        _saveTimer.Interval = TimeSpan.FromMilliseconds(400);
        _saveTimer.IsRepeating = false;
        _saveTimer.Tick -= SaveTimer_Tick;
        _saveTimer.Tick += SaveTimer_Tick;
        _saveTimer.Start();
    }

    /// <summary>
    /// While maximized, live sizes are not captured, and every value comes from the snapshot
    /// instead. The stored layout is therefore always the one maximize will restore.
    /// </summary>
    public void PersistLayoutNow()
    {
        if (!IsMaximized)
        {
            CaptureLiveDividerSizes();
        }

        var snap = _savedMaximize;
        var agentVisible = snap?.AgentVisible ?? _h.Vm.AgentVisible;
        var mediaVisible = snap?.MediaVisible ?? _h.Vm.MediaVisible;
        var inspectorVisible = snap?.InspectorVisible ?? _h.Vm.InspectorVisible;
        var agentWidth = snap?.AgentWidth ?? _agentWidth;
        var mediaWidth = snap?.MediaWidth ?? _mediaWidth;
        var inspectorWidth = snap?.InspectorWidth ?? _inspectorWidth;
        var timelineHeight = snap?.TimelineHeight ?? _timelineHeight;

        var merged = EditorLayoutPreferences.MergeLiveSizes(
            new EditorLayoutPreferences
            {
                Preset = EditorLayoutPreferences.ToWire(_activePreset),
                AgentWidth = agentWidth,
                MediaWidth = mediaWidth,
                InspectorWidth = inspectorWidth,
                TimelineHeight = timelineHeight,
                AgentVisible = agentVisible,
                MediaVisible = mediaVisible,
                InspectorVisible = inspectorVisible,
                TimelineHeightAuto = _timelineHeightAuto,
            },
            agentWidth,
            mediaWidth,
            inspectorWidth,
            timelineHeight,
            agentVisible,
            mediaVisible,
            inspectorVisible);

        try
        {
            EditorLayoutStore.Save(merged);
        }
        catch
        {
            // Layout persistence is best-effort.
        }
    }

    /// <summary>
    /// A completed drag ends responsive-fit mode so the dragged widths are captured as the user's
    /// own. Dragging the timeline splitter also turns off automatic timeline height.
    /// </summary>
    private void Splitter_ResizeCompleted(object? sender, EventArgs e)
    {
        _responsiveFitActive = false;
        if (sender == _h.TimelineSplitter)
        {
            _timelineHeightAuto = false;
        }

        CaptureLiveDividerSizes();
        ScheduleLayoutPersist();
    }

    /// <summary>
    /// Rebuilds the timeline and syncs zoom for the current size. Any exception is discarded so the
    /// timer tick does not propagate it.
    /// </summary>
    private void RefreshTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            _h.RebuildTimeline();
            _h.SyncZoom();
        }
        catch
        {
        }
    }

    private void SaveTimer_Tick(DispatcherQueueTimer sender, object args) => PersistLayoutNow();

    /// <summary>
    /// Does nothing before the persisted layout is loaded or while maximized. The timeline fit runs
    /// only for a pending request or auto height, and only with a positive height.
    /// </summary>
    private void ApplyResponsiveShell(double width, double height)
    {
        if (!_layoutLoaded || IsMaximized)
        {
            return;
        }

        FitSideColumnsToWidth(width);
        if (_timelineFitPending || _timelineHeightAuto)
        {
            if (height > 0)
            {
                _timelineFitPending = false;
                FitTimelineHeightToTracks(height);
            }
        }
    }

    /// <summary>
    /// Applies only to the horizontal layout with the preview in the upper grid. The right-dock
    /// width passed in is the agent width when the agent is visible, otherwise the inspector width,
    /// otherwise 0.
    /// </summary>
    private void FitSideColumnsToWidth(double width)
    {
        if (IsMaximized || _verticalTopology || _previewOnSide)
        {
            return;
        }

        // Root grid padding is removed so the fit works on the width actually available to the
        // columns.
        var innerWidth = width - _h.RootGrid.Padding.Left - _h.RootGrid.Padding.Right;
        var minPreservePixels = PreviewPictureBudget.MinimumColumnWidth(_h.RootGrid.ActualHeight);
        var (media, inspector, fit) = ResponsiveShell.FitSideColumns(
            innerWidth,
            _h.Vm.MediaVisible ? _mediaWidth : 0,
            _h.Vm.AgentVisible ? _agentWidth : _h.Vm.InspectorVisible ? _inspectorWidth : 0,
            MinMediaColumnWidth,
            MinInspectorColumnWidth,
            minPreservePixels,
            5);

        _responsiveFitActive = fit;
        // Only absolute-width columns are rewritten, and only when they differ by more than half a
        // pixel, which avoids needless layout passes.
        if (_h.Vm.MediaVisible && _h.MediaCol.Width.IsAbsolute && Math.Abs(_h.MediaCol.Width.Value - media) > 0.5)
        {
            _h.MediaCol.Width = new GridLength(media);
        }

        if ((_h.Vm.AgentVisible || _h.Vm.InspectorVisible)
            && _h.InspectorCol.Width.IsAbsolute
            && Math.Abs(_h.InspectorCol.Width.Value - inspector) > 0.5)
        {
            _h.InspectorCol.Width = new GridLength(inspector);
        }
    }

    /// <summary>
    /// Runs only with auto height on, not maximized, and in horizontal topology. The 220 default
    /// and the row's current MinHeight are passed to the budget calculation.
    /// </summary>
    private void FitTimelineHeightToTracks(double windowHeight)
    {
        if (!_timelineHeightAuto || IsMaximized || _verticalTopology)
        {
            return;
        }

        var next = PreviewPictureBudget.TimelineHeight(
            windowHeight,
            _h.GetPreviewActualWidth(),
            _h.GetTimelineLanesHeight(),
            TimelineChromeHeight,
            220,
            _h.TimelineRow.MinHeight);
        // A result within 1 px of the current absolute height is ignored, so repeated fits do not
        // keep rescheduling saves.
        if (_h.TimelineRow.Height.IsAbsolute && Math.Abs(_h.TimelineRow.Height.Value - next) < 1)
        {
            return;
        }

        _h.TimelineRow.Height = new GridLength(next);
        // The fitted height becomes the remembered height, so it is what gets saved and what
        // maximize restores.
        _timelineHeight = next;
        ScheduleLayoutPersist();
    }

    /// <summary>
    /// Copies live grid sizes into the remembered fields, except while maximized. Columns narrower
    /// than 10 px and timeline heights under 50 px are ignored. For example, a collapsed media
    /// column of width 0 leaves a remembered 344 intact. The timeline height is still captured
    /// during a responsive fit.
    /// </summary>
    private void CaptureLiveDividerSizes()
    {
        if (IsMaximized)
        {
            return;
        }

        if (!_responsiveFitActive)
        {
            if (_h.MediaCol.Width.IsAbsolute && _h.MediaCol.Width.Value >= 10)
            {
                _mediaWidth = _h.MediaCol.Width.Value;
            }

            if (_h.InspectorCol.Width.IsAbsolute && _h.InspectorCol.Width.Value >= 10)
            {
                if (_rightDockShowsAgent)
                {
                    _agentWidth = _h.InspectorCol.Width.Value;
                }
                else
                {
                    _inspectorWidth = _h.InspectorCol.Width.Value;
                }
            }
        }

        if (_h.TimelineRow.Height.IsAbsolute && _h.TimelineRow.Height.Value >= 50)
        {
            _timelineHeight = _h.TimelineRow.Height.Value;
        }
    }

    /// <summary>
    /// Every panel gets a 1 px border and full opacity, and only the focused panel's border uses
    /// the accent brush.
    /// </summary>
    private void UpdateFocusRings()
    {
        void Style(Border border, EditorShellPanel panel)
        {
            var focused = panel == FocusedPanel;
            border.BorderBrush = focused
                ? AppTheme.Accent.TimecodeBrush
                : AppTheme.Border.SubtleBrush;
            border.BorderThickness = new Thickness(1);
            border.Opacity = 1;
        }

        Style(_h.AgentPanel, EditorShellPanel.Agent);
        Style(_h.MediaPanel, EditorShellPanel.Media);
        Style(_h.PreviewPanel, EditorShellPanel.Preview);
        Style(_h.InspectorPanel, EditorShellPanel.Inspector);
        Style(_h.TimelinePanel, EditorShellPanel.Timeline);
    }

    /// <summary>
    /// The right dock shows the agent when it is visible, otherwise the inspector. With star set,
    /// the dock fills the remaining width and has no splitter, which is how the agent maximize uses
    /// it. Without star, it takes the agent or inspector remembered width.
    /// </summary>
    private void ApplyRightDock(bool star = false)
    {
        _rightDockShowsAgent = _h.Vm.AgentVisible;
        var rightVisible = _h.Vm.AgentVisible || _h.Vm.InspectorVisible;
        _h.AgentPanel.Visibility = _h.Vm.AgentVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorPanel.Visibility = !_h.Vm.AgentVisible && _h.Vm.InspectorVisible ? Visibility.Visible : Visibility.Collapsed;
        _h.AgentSplitter.Visibility = _h.Vm.AgentVisible && !star ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorSplitter.Visibility = !_h.Vm.AgentVisible && _h.Vm.InspectorVisible && !star ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorSplitterCol.Width = new GridLength(rightVisible && !star ? 5 : 0);
        _h.InspectorCol.Width = !rightVisible
            ? new GridLength(0)
            : star
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(_h.Vm.AgentVisible ? _agentWidth : _inspectorWidth);
    }

    private void SetAgentShell(bool visible, bool star = false)
    {
        _h.Vm.AgentVisible = visible;
        ApplyRightDock(star);
    }

    /// <summary>
    /// Sets the view model flags and panel visibility together. A splitter and its 5 px column
    /// appear only between a visible side panel and a visible preview. Hidden side columns are
    /// zeroed, and the preview column is left alone while the preview sits in the side column.
    /// </summary>
    private void SetUpperPanels(bool media, bool preview, bool inspector)
    {
        _h.Vm.MediaVisible = media;
        _h.Vm.InspectorVisible = inspector;
        _h.MediaPanel.Visibility = media ? Visibility.Visible : Visibility.Collapsed;
        _h.MediaSplitter.Visibility = media && preview ? Visibility.Visible : Visibility.Collapsed;
        _h.MediaSplitterCol.Width = media && preview ? new GridLength(5) : new GridLength(0);
        _h.PreviewPanel.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorPanel.Visibility = inspector ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorSplitter.Visibility = inspector && preview ? Visibility.Visible : Visibility.Collapsed;
        _h.InspectorSplitterCol.Width = inspector && preview ? new GridLength(5) : new GridLength(0);
        if (!media)
        {
            _h.MediaCol.Width = new GridLength(0);
        }

        if (!inspector)
        {
            _h.InspectorCol.Width = new GridLength(0);
        }

        if (!preview && !_previewOnSide)
        {
            _h.PreviewCol.Width = new GridLength(0);
        }
    }

    /// <summary>
    /// Hiding zeroes the timeline row and its splitter row. Showing restores the 100 to 700 px
    /// limits and the remembered height, or 220 when it is 40 or less, and makes the upper row
    /// star-sized with an 80 px minimum.
    /// </summary>
    private void SetTimelineShell(bool visible)
    {
        _h.TimelinePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _h.TimelineSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _h.TimelineSplitterRow.Height = visible ? new GridLength(5) : new GridLength(0);
        if (!visible)
        {
            _h.TimelineRow.Height = new GridLength(0);
            _h.TimelineRow.MinHeight = 0;
            return;
        }

        _h.TimelineRow.MinHeight = 100;
        _h.TimelineRow.MaxHeight = 700;
        _h.TimelineRow.Height = new GridLength(_timelineHeight > 40 ? _timelineHeight : 220);
        _h.UpperRow.MinHeight = 80;
        _h.UpperRow.Height = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Records the mode and moves the preview panel to match.
    /// </summary>
    private void ApplyVerticalTopology(bool vertical)
    {
        _verticalTopology = vertical;
        if (vertical)
        {
            EnsurePreviewOnSide();
        }
        else
        {
            EnsurePreviewInUpperGrid();
        }
    }

    /// <summary>
    /// Applies only in vertical topology with the preview actually on the side. Media becomes
    /// star-sized, the right rail takes a fixed width of at least 344, and the main stack's minimum
    /// width is the sum of both. For example, an inspector width of 300 gives a rail of 344 and a
    /// minimum of 300 + 344 + 5 = 649 when media is also visible.
    /// </summary>
    private void FitVerticalPanels()
    {
        if (!_verticalTopology || !_previewOnSide || IsMaximized)
        {
            return;
        }

        var railVisible = _h.Vm.AgentVisible || _h.Vm.InspectorVisible;
        var railWidth = railVisible ? Math.Max(344, _h.Vm.AgentVisible ? _agentWidth : _inspectorWidth) : 0;
        _h.MainStackCol.MinWidth = (_h.Vm.MediaVisible ? MinMediaColumnWidth : 0)
                                   + railWidth
                                   + (_h.Vm.MediaVisible && railVisible ? 5 : 0);
        _h.MediaCol.Width = new GridLength(_h.Vm.MediaVisible ? 1 : 0, _h.Vm.MediaVisible ? GridUnitType.Star : GridUnitType.Pixel);
        _h.MediaSplitterCol.Width = new GridLength(0);
        _h.MediaSplitter.Visibility = Visibility.Collapsed;
        _h.InspectorCol.Width = new GridLength(railWidth);
    }

    /// <summary>
    /// Returns early only when the flag is set and the preview is already a child of WorkspaceGrid.
    /// Otherwise it removes the preview from its current parent before adding it, because an
    /// element can have only one parent.
    /// </summary>
    private void EnsurePreviewOnSide()
    {
        if (_previewOnSide && ReferenceEquals(_h.PreviewPanel.Parent, _h.WorkspaceGrid))
        {
            return;
        }

        if (_h.PreviewPanel.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(_h.PreviewPanel);
        }

        _h.WorkspaceGrid.Children.Add(_h.PreviewPanel);
        Grid.SetColumn(_h.PreviewPanel, 2);
        Grid.SetRow(_h.PreviewPanel, 0);
        Grid.SetRowSpan(_h.PreviewPanel, 1);
        _h.PreviewPanel.Margin = AppTheme.Padding.LeftXxs;
        _h.PreviewPanel.Visibility = Visibility.Visible;
        _h.SidePreviewSplitterCol.Width = new GridLength(5);
        _h.SidePreviewCol.Width = new GridLength(1, GridUnitType.Star);
        _h.SidePreviewSplitter.Visibility = Visibility.Visible;
        _h.MainStackCol.Width = new GridLength(1, GridUnitType.Star);
        _h.PreviewCol.Width = new GridLength(0);
        _h.MediaSplitterCol.Width = new GridLength(0);
        _h.InspectorSplitterCol.Width = new GridLength(5);
        if (_h.Vm.MediaVisible)
        {
            _h.MediaCol.Width = new GridLength(1, GridUnitType.Star);
        }

        if (_h.Vm.InspectorVisible)
        {
            // This fallback tests for a positive width, not more than 10. An inspector width of 0
            // becomes 344.
            _h.InspectorCol.Width = new GridLength(_inspectorWidth > 0 ? _inspectorWidth : 344);
        }

        _previewOnSide = true;
    }

    /// <summary>
    /// Re-parents the preview only when needed, but always resets the upper-grid columns. Every
    /// call therefore returns the media and inspector columns to their remembered widths, or 344
    /// and 300 when those are 10 or less.
    /// </summary>
    private void EnsurePreviewInUpperGrid()
    {
        if (!ReferenceEquals(_h.PreviewPanel.Parent, _h.UpperGrid))
        {
            if (_h.PreviewPanel.Parent is Panel oldParent)
            {
                oldParent.Children.Remove(_h.PreviewPanel);
            }

            _h.UpperGrid.Children.Add(_h.PreviewPanel);
        }

        Grid.SetColumn(_h.PreviewPanel, 2);
        Grid.SetRow(_h.PreviewPanel, 0);
        Grid.SetRowSpan(_h.PreviewPanel, 1);
        _h.PreviewPanel.Margin = AppTheme.Padding.HXxsBottomXxs;
        _h.PreviewPanel.Visibility = Visibility.Visible;
        _h.SidePreviewSplitterCol.Width = new GridLength(0);
        _h.SidePreviewCol.Width = new GridLength(0);
        _h.SidePreviewSplitter.Visibility = Visibility.Collapsed;
        _h.MainStackCol.Width = new GridLength(1, GridUnitType.Star);
        _h.MediaSplitterCol.Width = new GridLength(5);
        _h.MainStackCol.MinWidth = 200;
        _h.InspectorSplitterCol.Width = new GridLength(5);
        _h.PreviewCol.Width = new GridLength(1, GridUnitType.Star);
        _h.MediaCol.Width = _h.Vm.MediaVisible ? new GridLength(_mediaWidth > 10 ? _mediaWidth : 344) : new GridLength(0);
        _h.InspectorCol.Width = _h.Vm.InspectorVisible
            ? new GridLength(_inspectorWidth > 10 ? _inspectorWidth : MinMediaColumnWidth)
            : new GridLength(0);
        _previewOnSide = false;
    }

    /// <summary>
    /// Topology is applied before the stored widths are written, since moving the preview resets
    /// the columns. ApplyPanelVisibility then reconciles visibility and the right dock.
    /// </summary>
    private void LoadAndApplyPersistedLayout()
    {
        var prefs = EditorLayoutStore.Load();
        _activePreset = prefs.ParsedPreset;
        _agentWidth = prefs.AgentWidth;
        _mediaWidth = prefs.MediaWidth;
        _inspectorWidth = prefs.InspectorWidth;
        _timelineHeight = prefs.TimelineHeight;
        _timelineHeightAuto = prefs.TimelineHeightAuto;
        _h.Vm.AgentVisible = prefs.AgentVisible;
        _h.Vm.MediaVisible = prefs.MediaVisible;
        _h.Vm.InspectorVisible = prefs.InspectorVisible;
        ApplyVerticalTopology(prefs.ParsedPreset == EditorLayoutPreset.Vertical);
        _h.MediaCol.Width = prefs.MediaVisible ? new GridLength(prefs.MediaWidth) : new GridLength(0);
        _h.InspectorCol.Width = prefs.InspectorVisible ? new GridLength(prefs.InspectorWidth) : new GridLength(0);
        _h.TimelineRow.Height = new GridLength(prefs.TimelineHeight);
        ApplyPanelVisibility();
    }

    /// <summary>
    /// Pre-maximize state kept in _savedMaximize. RestoreLayoutFromMaximize reapplies it, and
    /// PersistLayoutNow saves it while maximized.
    /// </summary>
    private sealed record SavedMaximizeSnapshot(
        bool AgentVisible,
        bool MediaVisible,
        bool InspectorVisible,
        double AgentWidth,
        double MediaWidth,
        double InspectorWidth,
        double TimelineHeight,
        bool VerticalTopology);
}
