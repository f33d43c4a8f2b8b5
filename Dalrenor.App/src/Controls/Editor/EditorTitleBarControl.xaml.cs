/*
 * Code-behind for the editor title bar. It turns every menu and button click into an EditorCommand
 * raised through CommandRequested, and shows state the host pushes in: title, panel visibility,
 * tool mode and detection progress. While loaded it listens to the account, export queue and
 * update services. Their callbacks are moved to the UI thread through DispatcherQueue before the
 * matching chrome is rebuilt from the service's current state. The application menus sit behind a
 * disclosure toggle. The detection badge appears only after a short delay, so work that finishes
 * quickly never shows it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.RegularExpressions;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;
using Dalrenor.Core.Updates;
using Dalrenor.Media.Export;
using Windows.System;
using Windows.UI;

namespace Dalrenor.App.Controls.Editor;

public sealed partial class EditorTitleBarControl : UserControl, IEditorPanelSurface
{
    /// <summary>Delay before moment-busy progress paints — hides the bar when work finishes quickly.</summary>
    private const int MomentBusyDelayMs = 200;

    /// <summary>
    /// Storyboard of the reveal currently running, kept so the next toggle or an unload can stop it
    /// first.
    /// </summary>
    private Storyboard? _menuRevealStoryboard;
    /// <summary>
    /// One-shot delay timer, created on first use and discarded by ResetMomentDetectionChrome, so
    /// each run starts with a fresh one.
    /// </summary>
    private DispatcherQueueTimer? _momentDelayTimer;
    /// <summary>
    /// Cancel callback for the current detection run; null when the caller gave none or after a
    /// reset.
    /// </summary>
    private Action? _momentCancel;
    /// <summary>
    /// True from an active SetMomentDetectionProgress until the next reset; the delay tick checks
    /// it, so a tick that arrives after work ended shows nothing.
    /// </summary>
    private bool _momentActive;
    /// <summary>
    /// Last expanded state set by SetMenusExpanded; Escape handling reads it to decide whether
    /// there is anything to collapse.
    /// </summary>
    private bool _menusExpanded;

    /// <summary>
    /// The control never performs commands itself; the host subscribes and acts on each value
    /// passed to Raise.
    /// </summary>
    public event EventHandler<EditorCommand>? CommandRequested;
    /// <summary>
    /// Carries the toggle button's checked state after the click.
    /// </summary>
    public event EventHandler<bool>? AgentToggled;
    /// <summary>
    /// Re-raised on the UI thread only after the account button has been refreshed.
    /// </summary>
    public event EventHandler? AccountSessionChanged;

    /// <summary>
    /// The transparent middle-column border; the centered title above it is not hit-testable, so
    /// the whole column reaches this element.
    /// </summary>
    public UIElement DragRegion => EditorDragRegion;

    /// <summary>
    /// Reads back the displayed text, so a blank title comes back as "Project".
    /// </summary>
    public string ProjectTitle => ProjectTitleText.Text;

    /// <summary>Toolbar has no timeline-style live gesture state.</summary>
    public bool IsLiveGestureActive => false;

    /// <summary>
    /// Menus are collapsed without animation before first layout, so width, opacity, offset,
    /// chevron, hit testing and tab stops all start in the collapsed state whatever the XAML says.
    /// </summary>
    public EditorTitleBarControl()
    {
        InitializeComponent();
        SetMenusExpanded(false, animate: false);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Guards against subscribing twice, since Loaded can fire again after an Unloaded when the
    /// control is re-parented.
    /// </summary>
    private bool _servicesSubscribed;

    /// <summary>
    /// Service changes made while unloaded were missed, so all three pieces of chrome are rebuilt
    /// from current state on every load.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_servicesSubscribed)
        {
            AccountSessionService.Current.Changed += OnAccountSessionChanged;
            ToolExecutor.ExportQueue.JobChanged += OnExportJobChanged;
            AppUpdateService.Current.Changed += OnAppUpdateChanged;
            _servicesSubscribed = true;
        }

        RefreshAccountButton();
        RefreshExportQueueChrome();
        ApplyTitleBarUpdateChrome(AppUpdateService.Current.LastResult);
    }

    /// <summary>
    /// Unsubscribes so the long-lived services stop calling into this control, then stops any
    /// reveal animation and hides the detection badge, dropping its cancel callback.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_servicesSubscribed)
        {
            AccountSessionService.Current.Changed -= OnAccountSessionChanged;
            ToolExecutor.ExportQueue.JobChanged -= OnExportJobChanged;
            AppUpdateService.Current.Changed -= OnAppUpdateChanged;
            _servicesSubscribed = false;
        }

        _menuRevealStoryboard?.Stop();
        _menuRevealStoryboard = null;
        ResetMomentDetectionChrome();
    }

    /// <summary>
    /// An active call stores the cancel callback, re-enables the button (a click disables it), and
    /// updates label and tooltip. An already visible badge is only relabeled; otherwise the delay
    /// timer is armed and the tick reveals it. An inactive call resets everything.
    /// </summary>
    public void SetMomentDetectionProgress(bool active, string? label = null, Action? cancel = null)
    {
        // Does nothing if any of these named parts is null.
        if (TitleBarMomentButton is null || TitleBarMomentLabel is null || TitleBarMomentRing is null)
            return;

        if (!active)
        {
            ResetMomentDetectionChrome();
            return;
        }

        _momentActive = true;
        _momentCancel = cancel;
        TitleBarMomentButton.IsEnabled = true;
        // Blank labels fall back to "Detecting…". Trimming matters because the percent pattern is
        // anchored at the end, so "Scanning 40% " would not match.
        var raw = string.IsNullOrWhiteSpace(label) ? "Detecting…" : label.Trim();
        ApplyMomentLabel(raw);
        // The tooltip mentions cancelling only when a callback was supplied.
        ToolTipService.SetToolTip(TitleBarMomentButton, cancel is null ? raw : raw + " — click to cancel");

        if (TitleBarMomentButton.Visibility == Visibility.Visible || _momentDelayTimer?.IsRunning == true)
            return;

        // Reused across calls within one run; after a reset it is null and gets recreated here.
        _momentDelayTimer ??= DispatcherQueue.CreateTimer();
        _momentDelayTimer.Interval = TimeSpan.FromMilliseconds(MomentBusyDelayMs);
        _momentDelayTimer.IsRepeating = false;
        // Removing before adding keeps exactly one Tick handler when the same timer is armed
        // again.
        _momentDelayTimer.Tick -= OnMomentDelayTick;
        _momentDelayTimer.Tick += OnMomentDelayTick;
        _momentDelayTimer.Start();
    }

    /// <summary>
    /// Example: "Detecting shot cuts 42%" splits into the label "Detecting shot cuts" and "42%" in
    /// the fixed cell. "Detecting…" has no trailing percent, so it stays whole and the cell
    /// collapses. A bare "42%" also fails, because the pattern needs a word and whitespace before
    /// the digits.
    /// </summary>
    private void ApplyMomentLabel(string text)
    {
        // Live job reports end with a "NN%" suffix; lift it into its own fixed cell so the bar
        // doesn't resize as the digits change. Activity names without a percent keep the wide bar.
        var match = Regex.Match(text, @"^(?<verb>.*\S)\s+(?<pct>\d{1,3})%$");
        if (match.Success && int.TryParse(match.Groups["pct"].Value, out var pct))
        {
            // The pattern allows up to three digits, so a report of "999%" would show as "100%".
            pct = Math.Clamp(pct, 0, 100);
            TitleBarMomentLabel.Text = match.Groups["verb"].Value;
            TitleBarMomentPercent.Text = $"{pct}%";
            TitleBarMomentPercentCell.Visibility = Visibility.Visible;
        }
        else
        {
            TitleBarMomentLabel.Text = text;
            TitleBarMomentPercentCell.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fires once, the delay after the badge was armed; reveals the button and spins the ring only
    /// while the run is still active.
    /// </summary>
    private void OnMomentDelayTick(DispatcherQueueTimer sender, object args)
    {
        if (!_momentActive || TitleBarMomentButton is null || TitleBarMomentRing is null)
            return;

        TitleBarMomentButton.Visibility = Visibility.Visible;
        TitleBarMomentRing.IsActive = true;
    }

    /// <summary>
    /// Safe to call repeatedly. It stops and discards the timer, hides the badge, stops the ring
    /// and re-enables the button so the next run starts clickable.
    /// </summary>
    private void ResetMomentDetectionChrome()
    {
        _momentActive = false;
        _momentCancel = null;
        if (_momentDelayTimer is not null)
        {
            _momentDelayTimer.Stop();
            _momentDelayTimer.Tick -= OnMomentDelayTick;
            _momentDelayTimer = null;
        }

        if (TitleBarMomentButton is not null)
        {
            TitleBarMomentButton.Visibility = Visibility.Collapsed;
            TitleBarMomentButton.IsEnabled = true;
        }

        if (TitleBarMomentRing is not null)
            TitleBarMomentRing.IsActive = false;
    }

    /// <summary>
    /// Shows "Cancelling…" and disables the button before invoking cancel, so repeated clicks
    /// cannot call it again. The badge stays until the caller reports the run inactive.
    /// </summary>
    private void TitleBarMoment_Click(object sender, RoutedEventArgs e)
    {
        if (TitleBarMomentLabel is not null)
        {
            ApplyMomentLabel("Cancelling…");
            TitleBarMomentButton.IsEnabled = false;
        }
        _momentCancel?.Invoke();
    }

    /// <summary>
    /// The session itself is not used; export state comes from the global ToolExecutor.ExportQueue,
    /// so only that chrome is refreshed.
    /// </summary>
    public void BindSession(ProjectSession? session)
    {
        RefreshExportQueueChrome();
    }

    /// <summary>
    /// The title bar keeps no session, playhead or pending-edit state, so these surface members
    /// have nothing to do.
    /// </summary>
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
    /// A blank or whitespace title falls back to "Project", the XAML default text.
    /// </summary>
    public void UpdateProjectTitle(string title)
    {
        ProjectTitleText.Text = string.IsNullOrWhiteSpace(title) ? "Project" : title;
    }

    /// <summary>
    /// Inspector shows as checked only when the agent panel is hidden; with both visible it is
    /// unchecked. Setting IsChecked in code raises no Click, so syncing here does not loop back
    /// into commands.
    /// </summary>
    public void SetPanelVisibility(bool mediaVisible, bool inspectorVisible, bool agentVisible)
    {
        if (MenuItemMediaPanel is not null) MenuItemMediaPanel.IsChecked = mediaVisible;
        if (MenuItemInspectorPanel is not null) MenuItemInspectorPanel.IsChecked = inspectorVisible && !agentVisible;
        if (MenuItemAgentPanel is not null) MenuItemAgentPanel.IsChecked = agentVisible;
        if (ToggleAgent is not null) ToggleAgent.IsChecked = agentVisible;
        UpdateAgentBubbleChrome(agentVisible);
    }

    /// <summary>
    /// Each radio item is set from mode, so a mode other than these three leaves all of them
    /// unchecked.
    /// </summary>
    public void SetToolMode(EditorToolMode mode)
    {
        if (MenuToolSelectItem is not null) MenuToolSelectItem.IsChecked = mode == EditorToolMode.Select;
        if (MenuToolTrimItem is not null) MenuToolTrimItem.IsChecked = mode == EditorToolMode.Trim;
        if (MenuToolBladeItem is not null) MenuToolBladeItem.IsChecked = mode == EditorToolMode.Blade;
    }

    /// <summary>
    /// Expands without animation first, because collapsed menu items are not tab stops and could
    /// not take keyboard focus.
    /// </summary>
    public void OpenMenusForKeyboard()
    {
        SetMenusExpanded(true, animate: false);
        if (EditorMenuBar.Items.Count > 0)
            EditorMenuBar.Items[0].Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// Returns true when a menu key was consumed. Alt expands but leaves Handled false, so normal
    /// Alt processing continues; F10 also focuses the first menu and marks the event handled.
    /// Escape collapses only while expanded with no popup open, so an open flyout gets Escape to
    /// close itself first. Focus then moves to the disclosure button, since the menu items stop
    /// being tab stops.
    /// </summary>
    public bool HandleMenuKey(KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Menu or VirtualKey.F10)
        {
            SetMenusExpanded(true, animate: false);
            if (e.Key == VirtualKey.F10)
            {
                if (EditorMenuBar.Items.Count > 0)
                    EditorMenuBar.Items[0].Focus(FocusState.Keyboard);
                e.Handled = true;
            }
            return true;
        }

        if (e.Key == VirtualKey.Escape && _menusExpanded && XamlRoot is not null &&
            VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count == 0)
        {
            SetMenusExpanded(false);
            MenuDisclosureButton.Focus(FocusState.Keyboard);
            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Priority is any pending job, then the latest job's state if Failed, Completed or Canceled,
    /// then idle. The first entry of Jobs is treated as the most recent. Example: one Exporting job
    /// at Progress 0.125 gives "Export 12%" with the warning dot; three Queued jobs give "Queued
    /// 3".
    /// </summary>
    public void RefreshExportQueueChrome()
    {
        if (ExportQueueLabel is null || ExportQueueDot is null || ExportQueueButton is null)
            return;

        var jobs = ToolExecutor.ExportQueue.Jobs;
        var pending = jobs.Where(j => j.State.IsPending()).ToList();
        var recent = jobs.FirstOrDefault();

        if (pending.Count > 0)
        {
            // Prefers the job that is actually exporting; otherwise the first pending job stands
            // for the queue.
            var active = pending.FirstOrDefault(j => j.State == ExportJobState.Rendering) ?? pending[0];
            // Progress is scaled from a fraction. Math.Round uses banker's rounding, so 12.5
            // becomes 12.
            var pct = (int)Math.Round(active.Progress * 100);
            ExportQueueLabel.Text = active.State == ExportJobState.Rendering
                ? $"Export {pct}%"
                : $"Queued {pending.Count}";
            ExportQueueDot.Background = active.State == ExportJobState.Rendering
                ? AppTheme.Status.WarningBrush
                : AppTheme.Accent.TimecodeBrush;
            ToolTipService.SetToolTip(ExportQueueButton,
                $"{pending.Count} active · {active.State.ReportName()} · {Path.GetFileName(active.OutputPath)}");
            return;
        }

        // Only the latest job counts: an older failure stops showing once a newer job exists.
        if (recent?.State == ExportJobState.Failed)
        {
            ExportQueueLabel.Text = "Failed";
            ExportQueueDot.Background = AppTheme.Status.ErrorBrush;
            ToolTipService.SetToolTip(ExportQueueButton, recent.Error ?? "Export failed");
            return;
        }

        if (recent?.State == ExportJobState.Completed)
        {
            ExportQueueLabel.Text = "Done";
            ExportQueueDot.Background = AppTheme.Status.SuccessBrush;
            // Encoder name and note are added only when present, giving "Last export completed ·
            // name — note · path".
            var note = string.IsNullOrEmpty(recent.EncoderName) ? "" : $" · {recent.EncoderName}";
            var detail = string.IsNullOrEmpty(recent.EncoderNote) ? "" : $" — {recent.EncoderNote}";
            ToolTipService.SetToolTip(ExportQueueButton, $"Last export completed{note}{detail} · {recent.OutputPath}");
            return;
        }

        if (recent?.State == ExportJobState.Cancelled)
        {
            ExportQueueLabel.Text = "Canceled";
            ExportQueueDot.Background = AppTheme.Text.MutedBrush;
            ToolTipService.SetToolTip(ExportQueueButton, $"Last export canceled · {recent.OutputPath}");
            return;
        }

        ExportQueueLabel.Text = "Export";
        ExportQueueDot.Background = AppTheme.Text.MutedBrush;
        ToolTipService.SetToolTip(ExportQueueButton, "Export queue (idle)");
    }

    /// <summary>
    /// Opacity is reset to full each time; only the fill changes, using the accent when the agent
    /// panel is visible.
    /// </summary>
    private void UpdateAgentBubbleChrome(bool agentVisible)
    {
        if (ToggleAgentIcon is null)
            return;

        ToggleAgentIcon.Opacity = 1.0;
        ToggleAgentIcon.Fill = agentVisible
            ? AppTheme.Accent.ReadableBrush
            : AppTheme.Text.SecondaryBrush;
    }

    /// <summary>
    /// The job argument is ignored; the whole queue is re-read on the UI thread. Nothing is queued
    /// when DispatcherQueue is null.
    /// </summary>
    private void OnExportJobChanged(ExportJob _)
    {
        DispatcherQueue?.TryEnqueue(RefreshExportQueueChrome);
    }

    /// <summary>
    /// The button is refreshed before the event is re-raised, so listeners run after the chrome is
    /// current.
    /// </summary>
    private void OnAccountSessionChanged(object? sender, EventArgs e)
    {
        DispatcherQueue?.TryEnqueue(() =>
        {
            RefreshAccountButton();
            AccountSessionChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// The tooltip adds the email when present. The automation name tries the display name, then
    /// the email, then "signed in".
    /// </summary>
    private void RefreshAccountButton()
    {
        if (AccountButton is null)
            return;

        var session = AccountSessionService.Current;
        var signedIn = session.IsSignedIn;
        var email = session.Email;

        HeaderAccountAvatar.Update(session.UserId, session.DisplayName, email, session.AvatarUrl);
        ToolTipService.SetToolTip(AccountButton, signedIn
            ? $"Account{(string.IsNullOrWhiteSpace(email) ? " (signed in)" : $" ({email})")}"
            : "Account (not signed in)");
        AutomationProperties.SetName(AccountButton, signedIn
            ? $"Account, {session.DisplayName ?? email ?? "signed in"}"
            : "Account");
    }

    /// <summary>
    /// Re-reads LastResult on the UI thread instead of taking anything from the event.
    /// </summary>
    private void OnAppUpdateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue?.TryEnqueue(() => ApplyTitleBarUpdateChrome(AppUpdateService.Current.LastResult));
    }

    /// <summary>
    /// Visible only for UpdateAvailable; a null result hides it. If the service installs packages,
    /// the tooltip is the result's message with a fallback; otherwise FormatStatus builds it.
    /// </summary>
    private void ApplyTitleBarUpdateChrome(UpdateCheckResult? result)
    {
        if (TitleBarUpdateButton is null)
            return;

        var show = result?.Kind == UpdateCheckKind.UpdateAvailable;
        TitleBarUpdateButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return;

        var tip = AppUpdateService.InstallsPackages
            ? (string.IsNullOrWhiteSpace(result!.Message) ? "A newer build is available" : result.Message!)
            : AppUpdateService.FormatStatus(result);
        ToolTipService.SetToolTip(TitleBarUpdateButton, tip);
        AutomationProperties.SetName(TitleBarUpdateButton, UpdateOffer.Name(result!, AppUpdateService.Delivery));
    }

    /// <summary>
    /// The ToggleButton has already flipped IsChecked when Click runs, so this reads the new state.
    /// </summary>
    private void MenuDisclosure_Click(object sender, RoutedEventArgs e)
        => SetMenusExpanded(MenuDisclosureButton.IsChecked == true);

    /// <summary>
    /// Keeps the clip equal to the host's current size, so the wider menu bar is cut off while the
    /// host's width animates.
    /// </summary>
    private void MenuRevealHost_SizeChanged(object sender, SizeChangedEventArgs e)
        => MenuRevealClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);

    /// <summary>
    /// The current on-screen values are captured before the running storyboard stops, so a reversal
    /// mid-reveal starts from where things are. The targets are then written as local values, so
    /// the state is correct even with no animation. Collapsed menus also lose hit testing and tab
    /// stops, so they cannot be clicked or tabbed into.
    /// </summary>
    private void SetMenusExpanded(bool expanded, bool animate = true)
    {
        var currentWidth = MenuRevealHost.Width;
        var currentOpacity = EditorMenuBar.Opacity;
        var currentX = MenuRevealTransform.TranslateX;
        var currentRotation = MenuChevronTransform.Rotation;

        _menuRevealStoryboard?.Stop();
        _menusExpanded = expanded;
        MenuDisclosureButton.IsChecked = expanded;
        AutomationProperties.SetName(MenuDisclosureButton, expanded ? "Hide application menus" : "Show application menus");
        EditorMenuBar.IsHitTestVisible = expanded;
        foreach (var item in EditorMenuBar.Items)
            item.IsTabStop = expanded;

        var width = expanded ? 193d : 1d;
        var opacity = expanded ? 1d : 0d;
        var translateX = expanded ? 0d : -8d;
        var rotation = expanded ? 180d : 0d;
        MenuRevealHost.Width = width;
        EditorMenuBar.Opacity = opacity;
        MenuRevealTransform.TranslateX = translateX;
        MenuChevronTransform.Rotation = rotation;

        // Without animation, or with reduced motion, the local values just written are already
        // final.
        if (!animate || Motion.ReduceMotion)
            return;

        var storyboard = new Storyboard();
        // Width affects layout, so its animation runs only with EnableDependentAnimation; opacity
        // and transform tracks run without it.
        AddMenuTrack(storyboard, MenuRevealHost, "Width", currentWidth, width, dependent: true);
        AddMenuTrack(storyboard, EditorMenuBar, "Opacity", currentOpacity, opacity);
        AddMenuTrack(storyboard, MenuRevealTransform, "TranslateX", currentX, translateX);
        AddMenuTrack(storyboard, MenuChevronTransform, "Rotation", currentRotation, rotation);
        _menuRevealStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// The discrete key frame at zero pins the start value; the spline frame eases to the target
    /// over Motion.Transition, using the (0,0)-(0.58,1) ease-out curve.
    /// </summary>
    private static void AddMenuTrack(
        Storyboard storyboard,
        DependencyObject target,
        string property,
        double from,
        double to,
        bool dependent = false)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            EnableDependentAnimation = dependent,
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = from },
                new SplineDoubleKeyFrame
                {
                    KeyTime = Motion.Transition,
                    Value = to,
                    KeySpline = new KeySpline
                    {
                        ControlPoint1 = new Windows.Foundation.Point(0, 0),
                        ControlPoint2 = new Windows.Foundation.Point(0.58, 1),
                    },
                },
            },
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }

    /// <summary>
    /// With no subscriber, a click does nothing.
    /// </summary>
    private void Raise(EditorCommand command) => CommandRequested?.Invoke(this, command);

    private void Home_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Home);

    private void ToggleAgent_Click(object sender, RoutedEventArgs e)
        => AgentToggled?.Invoke(this, ToggleAgent.IsChecked == true);

    private void TitleBarUpdate_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.InstallUpdate);

    /// <summary>
    /// The queue indicator raises the same Export command as File &gt; Export.
    /// </summary>
    private void ExportQueueButton_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Export);

    private void MenuAccount_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Account);

    /// <summary>
    /// Each menu handler maps one-to-one to an EditorCommand. Some names differ, such as Reveal to
    /// RevealProject and Delete to DeleteSelection.
    /// </summary>
    private void MenuNewProject_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.NewProject);
    private void MenuNewFolder_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.NewFolder);
    private void MenuOpenProject_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.OpenProject);
    private void Save_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Save);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SaveAs);
    private void ImportMedia_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ImportMedia);
    private void Export_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Export);
    private void ExportFrame_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ExportFrame);
    private void MenuShareStub_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Share);
    private void Reveal_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RevealProject);
    private void Close_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.CloseProject);
    private void MenuSettings_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Settings);
    private void MenuQuit_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Quit);

    private void MenuUndo_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Undo);
    private void MenuRedo_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Redo);
    private void MenuSelectForwardTrack_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SelectForwardTrack);
    private void MenuSelectForwardAll_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SelectForwardAll);
    private void MenuSplit_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SplitAtPlayhead);
    private void MenuAddMarker_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.AddMarker);
    private void MenuDetectShotCuts_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.DetectShotCuts);
    private void MenuDetectAudioMoments_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.DetectAudioMoments);
    private void MenuFindSimilarFrames_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.FindSimilarFrames);
    private void MenuClearDetectedMarkers_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ClearDetectedMarkers);
    private void MenuMarkIn_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.MarkIn);
    private void MenuMarkOut_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.MarkOut);
    private void MenuMarkClip_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.MarkClip);
    private void MenuClearIn_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ClearInMark);
    private void MenuClearOut_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ClearOutMark);
    private void MenuClearMarks_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ClearMarks);
    private void MenuGoToIn_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.GoToInMark);
    private void MenuGoToOut_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.GoToOutMark);
    private void MenuTrimStart_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.TrimStartToPlayhead);
    private void MenuTrimEnd_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.TrimEndToPlayhead);
    private void MenuDelete_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.DeleteSelection);
    private void MenuRippleDelete_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RippleDeleteSelection);
    private void MenuToggleClipEnabled_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleClipEnabled);
    private void MenuLink_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.LinkSelection);
    private void MenuUnlink_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.UnlinkSelection);
    private void MenuRestoreLinkedAudio_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RestoreLinkedAudio);
    private void MenuAddVideoTrack_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.AddVideoTrack);
    private void MenuAddAudioTrack_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.AddAudioTrack);

    /// <summary>
    /// Radio items check themselves on click; the host's SetToolMode call sets the checked state
    /// that ends up shown.
    /// </summary>
    private void MenuToolSelect_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolSelect);
    private void MenuToolTrim_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolTrim);
    private void MenuToolBlade_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolBlade);

    /// <summary>
    /// Toggle items flip themselves on click; the host's SetPanelVisibility call then sets the
    /// checked state that ends up shown.
    /// </summary>
    private void MenuToggleMedia_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleMediaPanel);
    private void MenuToggleInspector_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleInspectorPanel);
    private void MenuToggleAgent_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleAgentPanel);
    private void MenuShowHiddenPanels_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ShowHiddenPanels);
    private void MenuMaximize_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.MaximizeFocusedPanel);
    private void MenuRestoreLayout_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RestoreLayout);
    private void MenuLayoutDefault_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.LayoutDefault);
    private void MenuLayoutMedia_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.LayoutMedia);
    private void MenuLayoutVertical_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.LayoutVertical);
    private void MenuLayoutPreview_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.LayoutPreview);
    private void MenuZoomIn_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ZoomIn);
    private void MenuZoomOut_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ZoomOut);
    private void MenuFitTimeline_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.FitTimeline);
    private void MenuFullScreen_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleFullScreen);
    private void MenuTutorial_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Tutorial);
    private void MenuShortcuts_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Shortcuts);
    private void MenuMcpInstructions_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.McpInstructions);
    private void MenuCheckUpdates_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.CheckUpdates);
    private void MenuAbout_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.About);
    private void MenuFeedback_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Feedback);
}
