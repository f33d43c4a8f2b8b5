/*
 * Timeline header bar that shows the open timeline tabs, the edit-tool toggles and a zoom slider,
 * and turns user input into events (commands, tab actions, zoom requests) for a host to act on.
 * The one exception is the mode toggles, which write EditorEditContext.Current directly before
 * raising EditModesChanged. The host pushes state in through SyncTimelineTabs,
 * ConfigureZoomSliderRange or SyncZoomFromTimeline, and SyncToolAndModeState. UpdateToolbarLayout
 * then hides secondary tools behind an overflow menu as width shrinks. Guard flags stop
 * programmatic updates from echoing back out as user requests or from re-entering layout.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls.TimelineChrome;

public sealed partial class TimelineHeaderBarControl : UserControl, IEditorPanelSurface
{
    public event EventHandler<EditorCommand>? CommandRequested;
    public event EventHandler? EditModesChanged;
    public event EventHandler<TimelineTabActionEventArgs>? TimelineTabActionRequested;
    /// <summary>
    /// Carries an absolute pixels-per-frame value, already converted from the slider's normalized
    /// 0..1 position.
    /// </summary>
    public event EventHandler<double>? ZoomPixelsPerFrameRequested;
    public event EventHandler? ZoomSliderInteractionEnded;

    /// <summary>
    /// True only while ZoomPixelsPerFrameRequested handlers run synchronously, so a handler can
    /// tell that the zoom came from this slider and skip pushing it back.
    /// </summary>
    public bool IsApplyingSliderZoom => _applyingSliderZoom;
    /// <summary>
    /// Always false: this bar has no live gesture of its own.
    /// </summary>
    public bool IsLiveGestureActive => false;

    /// <summary>
    /// Latest tab list passed to SyncTimelineTabs, stored even when rendering is skipped; layout
    /// and tab scrolling read this one.
    /// </summary>
    private IReadOnlyList<ViewModels.TimelineTabItem> _currentTabs = Array.Empty<ViewModels.TimelineTabItem>();
    private bool _updatingTimelineToolbarLayout;
    private bool _scrollActiveTabQueued;
    /// <summary>
    /// The list actually bound to ItemsSource; null until the first sync, which makes the first
    /// comparison unequal.
    /// </summary>
    private IReadOnlyList<ViewModels.TimelineTabItem>? _renderedTimelineTabs;
    private int _totalTimelines;
    /// <summary>
    /// Floor for the zoom mapping until the host supplies a minimum; slider drags convert with
    /// whatever value was last stored.
    /// </summary>
    private double _minPixelsPerFrame = 0.0001;
    private bool _syncingZoomSlider;
    private bool _syncingToolbar;
    private bool _applyingSliderZoom;
    /// <summary>
    /// Keeps repeated Loaded/Unloaded cycles from subscribing the capture-lost handler more than
    /// once.
    /// </summary>
    private bool _sliderEventsWired;

    public TimelineHeaderBarControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // PointerCaptureLost is wired in code here and removed on Unloaded, so the handler lives
        // only while the control is in the tree.
        if (!_sliderEventsWired)
        {
            TimelineZoomSlider.PointerCaptureLost += TimelineZoomSlider_PointerCaptureLost;
            _sliderEventsWired = true;
        }
        // Edit modes may have changed while the control was unloaded, so toggles are refreshed on
        // every load.
        SyncToolAndModeState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_sliderEventsWired)
        {
            TimelineZoomSlider.PointerCaptureLost -= TimelineZoomSlider_PointerCaptureLost;
            _sliderEventsWired = false;
        }
    }

    /// <summary>
    /// These surface members do nothing in this control; its state arrives through the Sync and
    /// Configure methods instead.
    /// </summary>
    public void BindSession(ProjectSession session)
    {
    }

    public void RefreshFromSession()
    {
    }

    public void SetPlayheadFrame(int frame)
    {
    }

    public void FlushPendingEdits()
    {
    }

    /// <summary>
    /// Walks up the visual tree from source and returns true if the slider or any element inside it
    /// (thumb, track) raised the event; a null or non-DependencyObject source returns false.
    /// </summary>
    public bool IsZoomSliderSource(object source)
    {
        if (TimelineZoomSlider is null)
            return false;

        var node = source as DependencyObject;
        while (node is not null)
        {
            if (ReferenceEquals(node, TimelineZoomSlider))
                return true;
            node = VisualTreeHelper.GetParent(node);
        }

        return false;
    }

    /// <summary>
    /// Returns true only when ItemsSource was rebound, which means the tab containers are
    /// regenerated.
    /// </summary>
    public bool SyncTimelineTabs(
        IReadOnlyList<ViewModels.TimelineTabItem> next,
        int totalTimelines,
        bool force = false)
    {
        _currentTabs = next;
        _totalTimelines = totalTimelines;

        // Equality compares Id, Name, IsActive and ShowClose index by index, so an unchanged list
        // keeps its existing containers and scroll position.
        if (!force && TimelineTabsEqual(_renderedTimelineTabs, next))
            return false;

        _renderedTimelineTabs = next;
        TimelineTabsList.ItemsSource = next;
        return true;
    }

    /// <summary>
    /// The slider always works in a normalized 0..1 range, and TimelineZoom maps between that and
    /// pixels per frame.
    /// </summary>
    public void ConfigureZoomSliderRange(double pixelsPerFrame, double minPixelsPerFrame)
    {
        _minPixelsPerFrame = minPixelsPerFrame;
        // Setting Value raises ValueChanged; the flag makes that handler return instead of raising
        // a zoom request for a value the host already has.
        _syncingZoomSlider = true;
        try
        {
            TimelineZoomSlider.Maximum = 1;
            TimelineZoomSlider.Minimum = 0;
            TimelineZoomSlider.StepFrequency = 0.005;
            TimelineZoomSlider.SmallChange = 0.02;
            TimelineZoomSlider.LargeChange = 0.1;
            TimelineZoomSlider.Value = TimelineZoom.NormalizedFromPixelsPerFrame(pixelsPerFrame, minPixelsPerFrame);
        }
        finally
        {
            _syncingZoomSlider = false;
        }
    }

    public void SyncZoomFromTimeline(
        double pixelsPerFrame,
        double minPixelsPerFrame,
        double viewportWidth,
        Core.Models.FrameRate rate)
    {
        _minPixelsPerFrame = minPixelsPerFrame;
        // The minimum is stored before the null check so later slider drags still use the current
        // floor.
        if (TimelineZoomSlider is null)
            return;

        _syncingZoomSlider = true;
        try
        {
            var normalized = TimelineZoom.NormalizedFromPixelsPerFrame(pixelsPerFrame, minPixelsPerFrame);
            // Small float differences from the round trip through the mapping are ignored, so the
            // slider is not rewritten on every timeline update.
            if (Math.Abs(TimelineZoomSlider.Value - normalized) > 1e-6)
                TimelineZoomSlider.Value = normalized;
            // The readout is refreshed even when the slider value is unchanged, since viewport
            // width or frame rate alone can change the shown span.
            RefreshZoomReadout(viewportWidth, pixelsPerFrame, rate);
        }
        finally
        {
            _syncingZoomSlider = false;
        }
    }

    public void RefreshZoomReadout(double viewportWidth, double pixelsPerFrame, Core.Models.FrameRate rate)
    {
        if (TimelineZoomValue is null)
            return;
        TimelineZoomValue.Text = TimelineZoom.FormatViewSpan(viewportWidth, pixelsPerFrame, rate);
    }

    public void SyncToolAndModeState()
    {
        if (ToolSelect is null)
            return;

        // The flag lets the mode toggle handlers ignore anything raised while these values are
        // being written.
        _syncingToolbar = true;
        try
        {
            var mode = EditorEditContext.Current.ToolMode;
            ToolSelect.IsChecked = mode == EditorToolMode.Select;
            ToolTrim.IsChecked = mode == EditorToolMode.Trim;
            ToolBlade.IsChecked = mode == EditorToolMode.Blade;
            ToolRipple.IsChecked = EditorEditContext.Current.RippleDelete;
            ToolOverwrite.IsChecked = EditorEditContext.Current.OverwriteOnMove;
            ToolSnap.IsChecked = EditorEditContext.Current.SnapEnabled;
        }
        finally
        {
            _syncingToolbar = false;
        }
    }

    public void UpdateToolbarLayout(double? overrideToolbarWidth = null)
    {
        // Changing widths and visibility below can raise SizeChanged, which calls back in; the
        // flag stops that nested pass.
        if (_updatingTimelineToolbarLayout ||
            TimelineToolbar is null ||
            TimelineTabsScroll is null ||
            ToolOverflowButton is null)
        {
            return;
        }

        // SizeChanged passes its new width because ActualWidth can still hold the old value at
        // that point; zero or negative means the toolbar is not laid out yet.
        var widthForLayout = overrideToolbarWidth ?? TimelineToolbar.ActualWidth;
        if (widthForLayout <= 0)
            return;

        _updatingTimelineToolbarLayout = true;
        try
        {
            var tabs = _currentTabs;
            var tabCount = tabs.Count;
            // The timeline total is never taken as smaller than the number of tabs shown.
            var totalTimelines = Math.Max(_totalTimelines, tabCount);
            var estimatedTabsWidth = TimelineToolbarLayout.EstimateTabsWidth(
                tabs.Select(t => t.Name),
                tabCount > 1);
            // The measured width is used only when every tab has a container and the last one has
            // a real width. Otherwise the estimate from tab names applies. Example: a list 301.3
            // wide gives ceil 302 + 2 = 304, while 80 wide gives 82, raised to the 120 floor.
            var measuredTabsWidth =
                TimelineTabsList is { } tabsList &&
                tabCount > 0 &&
                tabsList.Items.Count == tabCount &&
                tabsList.ActualWidth > 1 &&
                tabsList.ContainerFromIndex(tabCount - 1) is FrameworkElement { ActualWidth: > 0 }
                    ? Math.Max(Math.Ceiling(tabsList.ActualWidth) + 2, 120)
                    : estimatedTabsWidth;

            var layout = TimelineToolbarLayout.Compute(widthForLayout, measuredTabsWidth, tabCount, totalTimelines);

            // With the column on Auto and the host uncapped, the scroll viewer's MaxWidth is the
            // only limit on tab width.
            TimelineTabsColumn.Width = new GridLength(1, GridUnitType.Auto);
            TimelineTabsHost.MaxWidth = double.PositiveInfinity;
            TimelineTabsScroll.MaxWidth = layout.MaxTabsScrollWidth;

            // Ripple, overwrite, snap, fit, add-text and their dividers all hide or show together,
            // and the overflow button takes the opposite state.
            Visibility secVis = layout.OverflowSecondaryTools ? Visibility.Collapsed : Visibility.Visible;
            foreach (var tool in new FrameworkElement?[]
                     {
                         ToolRipple,
                         ToolOverwrite,
                         ToolSnap,
                         ToolFit,
                         ToolAddText,
                         TimelineModesDivider,
                         TimelineTextDivider
                     })
            {
                if (tool is not null)
                    tool.Visibility = secVis;
            }

            ToolOverflowButton.Visibility = layout.OverflowSecondaryTools
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (TimelineZoomCluster is not null)
                TimelineZoomCluster.Visibility = layout.HideZoomControls
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            if (TimelineZoomValue is not null)
                TimelineZoomValue.Visibility = layout.HideZoomReadout
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            if (TimelineZoomSlider is not null)
                TimelineZoomSlider.Width = layout.CompactZoomSlider ? 68 : 100;

            if (TimelineAllTabsButton is not null)
                TimelineAllTabsButton.Visibility = layout.ShowAllTimelinesButton
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
        finally
        {
            _updatingTimelineToolbarLayout = false;
        }
    }

    public void ScrollActiveTimelineTabIntoView()
    {
        // Repeated calls before the dispatcher runs collapse into one queued pass.
        if (TimelineTabsScroll is null || TimelineTabsList is null || _scrollActiveTabQueued)
            return;

        _scrollActiveTabQueued = true;
        DispatcherQueue?.TryEnqueue(() =>
        {
            // The flag is cleared first so a call made during or after this pass can queue
            // another.
            _scrollActiveTabQueued = false;
            if (TimelineTabsScroll is null || TimelineTabsList is null)
                return;

            // Layout runs here, then UpdateLayout, so ScrollableWidth and container positions
            // reflect the current tabs before any offset is computed.
            UpdateToolbarLayout();
            TimelineTabsScroll.UpdateLayout();

            // The first tab marked active wins; with none active nothing scrolls.
            var activeIndex = -1;
            for (var i = 0; i < _currentTabs.Count; i++)
            {
                if (_currentTabs[i].IsActive)
                {
                    activeIndex = i;
                    break;
                }
            }

            if (activeIndex < 0)
                return;

            var maxOffset = TimelineTabsScroll.ScrollableWidth;
            // When nothing can scroll, any leftover offset is reset to zero so no tab stays
            // clipped at the left.
            if (maxOffset <= 0)
            {
                if (TimelineTabsScroll.HorizontalOffset > 0)
                    TimelineTabsScroll.ChangeView(0, null, null, disableAnimation: true);
                return;
            }

            // The last tab jumps straight to the end so it is fully visible whatever its measured
            // bounds.
            if (activeIndex == _currentTabs.Count - 1)
            {
                TimelineTabsScroll.ChangeView(maxOffset, null, null, disableAnimation: true);
                return;
            }

            if (TimelineTabsList.ContainerFromIndex(activeIndex) is not FrameworkElement tab)
                return;

            var viewport = TimelineTabsScroll.ViewportWidth;
            if (tab.ActualWidth > 0 && viewport > 0)
            {
                // Tab bounds are taken in list coordinates, the same space as the scroll offset.
                var origin = tab.TransformToVisual(TimelineTabsList).TransformPoint(new Windows.Foundation.Point(0, 0));
                var tabLeft = origin.X;
                var tabRight = origin.X + tab.ActualWidth;
                var offset = TimelineTabsScroll.HorizontalOffset;
                var viewportEnd = offset + viewport;

                // Scrolls only as far as needed. Example: offset 100, viewport 200, tab spanning
                // 250..330 gives a viewport end of 300, so the offset moves to min(maxOffset,
                // 130).
                if (tabLeft < offset)
                    TimelineTabsScroll.ChangeView(Math.Max(0, tabLeft), null, null, disableAnimation: true);
                else if (tabRight > viewportEnd)
                    TimelineTabsScroll.ChangeView(Math.Min(maxOffset, tabRight - viewport), null, null, disableAnimation: true);
            }
            else
            {
                // Without usable sizes, the framework's own bring-into-view is used as a fallback.
                tab.StartBringIntoView();
            }
        });
    }

    private static bool TimelineTabsEqual(
        IReadOnlyList<ViewModels.TimelineTabItem>? a,
        IReadOnlyList<ViewModels.TimelineTabItem> b)
    {
        // A null previous list never matches, and a different count never matches.
        if (a is null || a.Count != b.Count)
            return false;

        for (var i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Id, b[i].Id, StringComparison.Ordinal) ||
                !string.Equals(a[i].Name, b[i].Name, StringComparison.Ordinal) ||
                a[i].IsActive != b[i].IsActive ||
                a[i].ShowClose != b[i].ShowClose)
            {
                return false;
            }
        }

        return true;
    }

    private void TimelineToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateToolbarLayout(e.NewSize.Width);
        // Scrolling is re-queued only when the width changes by more than half a pixel, so
        // height-only changes do not trigger it.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            ScrollActiveTimelineTabIntoView();
    }

    private void TimelineTabsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Runs when tab containers appear or resize, letting the measured width replace the
        // estimate.
        UpdateToolbarLayout();
    }

    private void TimelineTabsScroll_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // With nothing to scroll, the event is left unhandled so it can reach other handlers.
        if (TimelineTabsScroll is null || TimelineTabsScroll.ScrollableWidth <= 0)
            return;

        var delta = e.GetCurrentPoint(TimelineTabsScroll).Properties.MouseWheelDelta;
        if (delta == 0)
            return;

        // The vertical wheel scrolls tabs sideways at half the delta. Example: a delta of 120
        // moves the offset 60 toward the start, clamped to 0..ScrollableWidth.
        var next = Math.Clamp(
            TimelineTabsScroll.HorizontalOffset - delta * 0.5,
            0,
            TimelineTabsScroll.ScrollableWidth);

        TimelineTabsScroll.ChangeView(next, null, null, disableAnimation: true);
        // Marked handled so the same wheel turn does not also scroll anything further up.
        e.Handled = true;
    }

    private void TimelineAllTabs_Click(object sender, RoutedEventArgs e)
    {
        var session = AppSession.Current.Session;
        if (session is null || TimelineAllTabsButton is null)
            return;

        // Open ids are ensured before reading; if they are still null, every timeline is listed as
        // closed.
        TimelineCommands.EnsureOpenTimelineIds(session);
        var openIds = session.ProjectFile.OpenTimelineIds ?? new List<string>();
        var activeId = session.ProjectFile.ActiveTimelineId;
        var menu = new MenuFlyout();

        // Lists every timeline in the project, open or closed, and checks only the active one;
        // picking any raises Activate and leaves reopening to the host.
        foreach (var timeline in session.ProjectFile.Timelines)
        {
            var isOpen = openIds.Contains(timeline.Id);
            var item = new ToggleMenuFlyoutItem
            {
                Text = isOpen ? timeline.Name : $"{timeline.Name} (closed)",
                IsChecked = string.Equals(timeline.Id, activeId, StringComparison.Ordinal)
            };
            var targetId = timeline.Id;
            item.Click += (_, _) => RaiseTabAction(TimelineTabAction.Activate, targetId);
            menu.Items.Add(item);
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        var addItem = new MenuFlyoutItem { Text = "New Timeline" };
        addItem.Click += (_, _) => RaiseTabAction(TimelineTabAction.Add);
        menu.Items.Add(addItem);

        WindowPopout.ShowMenuAt(menu, TimelineAllTabsButton);
    }

    private void ToolOverflow_Click(object sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout();

        // Each overflow item copies its checked state onto the real toolbar toggle and then calls
        // that toggle's Click handler, so the edit context and EditModesChanged update just as
        // they would from a direct toolbar click.
        void AddToggle(string label, ToggleButton source, RoutedEventHandler handler)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = source.IsChecked == true
            };
            item.Click += (_, args) =>
            {
                source.IsChecked = item.IsChecked;
                handler(source, args);
            };
            menu.Items.Add(item);
        }

        AddToggle("Ripple delete", ToolRipple, ToolRipple_Click);
        AddToggle("Overwrite on move", ToolOverwrite, ToolOverwrite_Click);
        AddToggle("Snap", ToolSnap, ToolSnap_Click);
        menu.Items.Add(new MenuFlyoutSeparator());

        var fit = new MenuFlyoutItem { Text = "Fit timeline" };
        fit.Click += ToolFit_Click;
        menu.Items.Add(fit);

        // Zoom items appear only when the zoom cluster is collapsed by layout.
        if (TimelineZoomCluster is { Visibility: Visibility.Collapsed })
        {
            var zoomIn = new MenuFlyoutItem { Text = "Zoom in" };
            zoomIn.Click += (_, _) => RaiseCommand(EditorCommand.ZoomIn);
            menu.Items.Add(zoomIn);
            var zoomOut = new MenuFlyoutItem { Text = "Zoom out" };
            zoomOut.Click += (_, _) => RaiseCommand(EditorCommand.ZoomOut);
            menu.Items.Add(zoomOut);
        }

        var addText = new MenuFlyoutItem { Text = "Add text" };
        addText.Click += AddText_Click;
        menu.Items.Add(addText);

        WindowPopout.ShowMenuAt(menu, ToolOverflowButton, PopoutSide.Bottom, PopoutAlignment.Right);
    }

    private void TimelineTab_Click(object sender, RoutedEventArgs e)
    {
        // Tab buttons carry the timeline id in Tag; a sender without a string Tag is ignored.
        if (sender is FrameworkElement { Tag: string id })
            RaiseTabAction(TimelineTabAction.Activate, id);
    }

    private void TimelineTab_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
            RaiseTabAction(TimelineTabAction.Rename, id);
    }

    private void TimelineTabClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id })
            RaiseTabAction(TimelineTabAction.CloseTab, id);
    }

    private void TimelineTab_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id } element)
            return;

        // Marked handled before the session check so outer elements do not show their own menu
        // even when no session exists.
        e.Handled = true;

        var session = AppSession.Current.Session;
        if (session is null)
            return;

        TimelineCommands.EnsureOpenTimelineIds(session);
        // A null open list counts as one open tab, which disables both close items.
        var openCount = session.ProjectFile.OpenTimelineIds?.Count ?? 1;
        var timelineCount = session.ProjectFile.Timelines.Count;

        var menu = new MenuFlyout();
        var rename = new MenuFlyoutItem { Text = "Rename" };
        rename.Click += (_, _) => RaiseTabAction(TimelineTabAction.Rename, id);
        var duplicate = new MenuFlyoutItem { Text = "Duplicate" };
        duplicate.Click += (_, _) => RaiseTabAction(TimelineTabAction.Duplicate, id);
        var closeTab = new MenuFlyoutItem
        {
            Text = "Close Tab",
            IsEnabled = openCount > 1
        };
        closeTab.Click += (_, _) => RaiseTabAction(TimelineTabAction.CloseTab, id);
        var closeOthers = new MenuFlyoutItem
        {
            Text = "Close Other Tabs",
            IsEnabled = openCount > 1
        };
        closeOthers.Click += (_, _) => RaiseTabAction(TimelineTabAction.CloseOtherTabs, id);
        var delete = new MenuFlyoutItem
        {
            Text = "Delete Timeline",
            IsEnabled = timelineCount > 1
        };
        delete.Click += (_, _) => RaiseTabAction(TimelineTabAction.Delete, id);

        menu.Items.Add(rename);
        menu.Items.Add(duplicate);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(closeTab);
        menu.Items.Add(closeOthers);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(delete);

        // The menu opens at the pointer position relative to the tab.
        WindowPopout.ShowContextMenuAt(menu, element, e.GetPosition(element));
    }

    private void AddTimeline_Click(object sender, RoutedEventArgs e)
    {
        RaiseTabAction(TimelineTabAction.Add);
    }

    private void TimelineZoomSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Values written by the host while the flag is set are not turned back into zoom requests.
        if (_syncingZoomSlider)
            return;

        // Converts with the last stored minimum, so the result tracks whatever floor the host last
        // supplied.
        var pixelsPerFrame = TimelineZoom.PixelsPerFrameFromNormalized(e.NewValue, _minPixelsPerFrame);
        _applyingSliderZoom = true;
        try
        {
            ZoomPixelsPerFrameRequested?.Invoke(this, pixelsPerFrame);
        }
        finally
        {
            _applyingSliderZoom = false;
        }
    }

    /// <summary>
    /// Losing pointer capture marks the end of a drag, letting the host finish the zoom change
    /// once.
    /// </summary>
    private void TimelineZoomSlider_PointerCaptureLost(object sender, PointerRoutedEventArgs e) =>
        ZoomSliderInteractionEnded?.Invoke(this, EventArgs.Empty);

    private void Undo_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.Undo);
    private void Redo_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.Redo);
    private void ToolSelect_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.ToolSelect);
    private void ToolTrim_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.ToolTrim);
    private void ToolBlade_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.ToolBlade);
    private void Split_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.SplitAtPlayhead);

    private void ToolFit_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.FitTimeline);
    private void AddText_Click(object sender, RoutedEventArgs e) => RaiseCommand(EditorCommand.AddTextAtPlayhead);

    private void ToolRipple_Click(object sender, RoutedEventArgs e)
    {
        // The toggle has already flipped when Click runs, so IsChecked holds the new state written
        // to the context.
        if (_syncingToolbar) return;
        EditorEditContext.Current.RippleDelete = ToolRipple.IsChecked == true;
        EditModesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ToolOverwrite_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingToolbar) return;
        EditorEditContext.Current.OverwriteOnMove = ToolOverwrite.IsChecked == true;
        EditModesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ToolSnap_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingToolbar) return;
        EditorEditContext.Current.SnapEnabled = ToolSnap.IsChecked == true;
        EditModesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseCommand(EditorCommand command)
    {
        CommandRequested?.Invoke(this, command);
    }

    /// <summary>
    /// The timeline id is null for actions that target no tab, such as Add.
    /// </summary>
    private void RaiseTabAction(TimelineTabAction action, string? timelineId = null)
    {
        TimelineTabActionRequested?.Invoke(this, new TimelineTabActionEventArgs(action, timelineId));
    }
}
