/*
 * Renders the editor title bar and turns most button and menu clicks into an EditorCommand on
 * CommandRequested. The host performs the action and pushes state back through SetPanelVisibility,
 * SetToolMode and UpdateProjectTitle. Three status areas follow shared services: the account
 * button follows AccountSessionService, the export label and dot follow ToolExecutor.ExportQueue,
 * and the update button follows AppUpdateService. Those subscriptions are made on Loaded and
 * dropped on Unloaded, and each service callback is queued onto the control's DispatcherQueue
 * before it touches UI. The application menus fold behind a disclosure button: SetMenusExpanded
 * writes the final values at once and can play a storyboard from the previous values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Dalrenor.App.Services;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.Session;
using Dalrenor.Media.Export;
using Dalrenor.Mcp;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace Dalrenor.App.Controls.Editor;

/// <summary>
/// Tier A editor chrome: product logo wordmark with the agent toggle, root menus
/// (File / Edit / Clip / View / Help), export queue, update and account buttons, and the
/// editor window drag region.
/// </summary>
public sealed partial class EditorTitleBarControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// Storyboard of the reveal now playing, kept so the next reveal or Unloaded can stop it; null
    /// when none is running.
    /// </summary>
    private Storyboard? _menuRevealStoryboard;
    /// <summary>
    /// Mirrors the last value given to SetMenusExpanded; HandleMenuKey reads it so Escape only acts
    /// while the menus are shown.
    /// </summary>
    private bool _menusExpanded;
    /// <summary>
    /// Keeps the service handlers from being attached twice if Loaded runs again without an
    /// Unloaded in between, and lets Unloaded detach only what was attached.
    /// </summary>
    private bool _servicesSubscribed;

    /// <summary>
    /// Carries every command the title bar asks for; with no subscriber a click does nothing.
    /// </summary>
    public event EventHandler<EditorCommand>? CommandRequested;
    /// <summary>
    /// Carries the toggle's checked state after the click, so true means the agent panel was
    /// switched on.
    /// </summary>
    public event EventHandler<bool>? AgentToggled;
    /// <summary>
    /// Raised on the UI thread after the account button has already been refreshed.
    /// </summary>
    public event EventHandler? AccountSessionChanged;

    /// <summary>Strip for window caption drag (minus interactive buttons).</summary>
    public UIElement DragRegion => EditorDragRegion;

    /// <summary>
    /// Reads the displayed text, so an empty title comes back as the "Project" fallback.
    /// </summary>
    public string ProjectTitle => ProjectTitleText.Text;

    /// <summary>
    /// The title bar has no drag or scrub in progress to report, so this is constant.
    /// </summary>
    public bool IsLiveGestureActive => false;

    public EditorTitleBarControl()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it writes to named elements; it starts the menus
        // collapsed with no animation so the first layout already has the collapsed width and
        // opacity.
        SetMenusExpanded(false, animate: false);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Attaches to the three services once, then refreshes all three areas, so changes made while
    /// the control was unloaded still show.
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

        // The refreshes run even when already subscribed, because events fired while unloaded were
        // missed.
        RefreshAccountButton();
        RefreshExportQueueChrome();
        ApplyTitleBarUpdateChrome(AppUpdateService.Current.LastResult);
    }

    /// <summary>
    /// Detaches from the service singletons so they stop calling into a control that is off screen,
    /// and stops any menu animation.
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

        // Stopping the storyboard and dropping the reference means a later SetMenusExpanded starts
        // from base values only.
        _menuRevealStoryboard?.Stop();
        _menuRevealStoryboard = null;
    }

    /// <summary>
    /// The session itself is not used; only the export chrome is refreshed against the shared
    /// queue.
    /// </summary>
    public void BindSession(ProjectSession? session)
    {
        RefreshExportQueueChrome();
    }

    /// <summary>
    /// Empty because the title bar holds no session, playhead or pending edits; these members only
    /// fill out IEditorPanelSurface.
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

    /// <summary>Shows the project title, or "Project" when none is given.</summary>
    public void UpdateProjectTitle(string? title)
    {
        // A whitespace-only title also falls back, e.g. "  " shows "Project".
        ProjectTitleText.Text = string.IsNullOrWhiteSpace(title) ? "Project" : title;
    }

    /// <summary>
    /// The host calls this after panel layout changes so the View menu checks and the agent toggle
    /// match what is shown.
    /// </summary>
    public void SetPanelVisibility(bool mediaVisible, bool inspectorVisible, bool agentVisible)
    {
        if (MenuItemMediaPanel is not null)
        {
            MenuItemMediaPanel.IsChecked = mediaVisible;
        }

        // The inspector item is checked only while the agent panel is hidden, e.g.
        // inspectorVisible true with agentVisible true leaves it unchecked.
        if (MenuItemInspectorPanel is not null)
        {
            MenuItemInspectorPanel.IsChecked = !agentVisible && inspectorVisible;
        }

        if (MenuItemAgentPanel is not null)
        {
            MenuItemAgentPanel.IsChecked = agentVisible;
        }

        if (ToggleAgent is not null)
        {
            ToggleAgent.IsChecked = agentVisible;
        }

        // The agent icon's colour follows the same visibility flag as the toggle.
        UpdateAgentBubbleChrome(agentVisible);
    }

    /// <summary>
    /// At most one of the three tool items ends up checked; a mode other than Select, Trim or Blade
    /// clears all three.
    /// </summary>
    public void SetToolMode(EditorToolMode mode)
    {
        if (MenuToolSelectItem is not null)
        {
            MenuToolSelectItem.IsChecked = mode == EditorToolMode.Select;
        }

        if (MenuToolTrimItem is not null)
        {
            MenuToolTrimItem.IsChecked = mode == EditorToolMode.Trim;
        }

        if (MenuToolBladeItem is not null)
        {
            MenuToolBladeItem.IsChecked = mode == EditorToolMode.Blade;
        }
    }

    /// <summary>
    /// Expands without animation so the first menu item is already laid out and can take keyboard
    /// focus at once; an empty menu bar only expands.
    /// </summary>
    public void OpenMenusForKeyboard()
    {
        SetMenusExpanded(true, animate: false);
        if (EditorMenuBar.Items.Count > 0)
        {
            EditorMenuBar.Items[0].Focus(FocusState.Keyboard);
        }
    }

    /// <summary>Reveals the menus on Alt or F10 (F10 also moves focus into the first menu); Escape hides them when no popup is open.</summary>
    public bool HandleMenuKey(KeyRoutedEventArgs e)
    {
        // Alt returns true but leaves Handled false so other handlers still see it; F10 also marks
        // the key handled after moving focus.
        if (e.Key is VirtualKey.Menu or VirtualKey.F10)
        {
            SetMenusExpanded(true, animate: false);
            if (e.Key == VirtualKey.F10)
            {
                if (EditorMenuBar.Items.Count > 0)
                {
                    EditorMenuBar.Items[0].Focus(FocusState.Keyboard);
                }

                e.Handled = true;
            }
            return true;
        }
        // Escape with no popup open hides the menus and returns focus to the disclosure button.
        if (e.Key == VirtualKey.Escape
            && _menusExpanded
            && XamlRoot is not null
            && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Count == 0)
        {
            SetMenusExpanded(false);
            MenuDisclosureButton.Focus(FocusState.Keyboard);
            e.Handled = true;
            return true;
        }
        // Any other key, or Escape while a popup is open, is left for the caller.
        return false;
    }

    /// <summary>
    /// Picks one state in priority order: a pending job, then a failed, succeeded or canceled first
    /// job in Jobs, then idle.
    /// </summary>
    public void RefreshExportQueueChrome()
    {
        // Named elements can be null before the XAML is loaded; the refresh then does nothing.
        if (ExportQueueLabel is null || ExportQueueDot is null || ExportQueueButton is null)
        {
            return;
        }

        IReadOnlyList<ExportJob> jobs = ToolExecutor.ExportQueue.Jobs;
        List<ExportJob> pending = jobs.Where(j => j.State.IsPending()).ToList();
        ExportJob? last = jobs.FirstOrDefault();

        if (pending.Count > 0)
        {
            // A rendering job wins over merely queued ones. Its Progress 0.426 becomes
            // Math.Round(42.6) = 43, shown as "Export 43%". If no pending job is rendering the
            // label counts them, e.g. "Queued 3".
            ExportJob active = pending.FirstOrDefault(j => j.State == ExportJobState.Rendering) ?? pending[0];
            int pct = (int)Math.Round(active.Progress * 100d);
            ExportQueueLabel.Text = active.State == ExportJobState.Rendering
                ? $"Export {pct}%"
                : $"Queued {pending.Count}";
            ExportQueueDot.Background = active.State == ExportJobState.Rendering
                ? AppTheme.Status.WarningBrush
                : AppTheme.Accent.TimecodeBrush;
            ToolTipService.SetToolTip(
                ExportQueueButton,
                $"{pending.Count} active · {active.State.ReportName()} · {Path.GetFileName(active.OutputPath)}");
            return;
        }

        // An empty queue, or a first job in any state not tested below, falls through to the idle
        // "Export" label.
        if (last?.State == ExportJobState.Failed)
        {
            ExportQueueLabel.Text = "Failed";
            ExportQueueDot.Background = AppTheme.Status.ErrorBrush;
            ToolTipService.SetToolTip(ExportQueueButton, last.Error ?? "Export failed");
            return;
        }

        if (last?.State == ExportJobState.Succeeded)
        {
            ExportQueueLabel.Text = "Done";
            ExportQueueDot.Background = AppTheme.Status.SuccessBrush;
            // Each optional part adds nothing when empty. EncoderName "x" with no note gives "Last
            // export completed · x · path".
            string via = string.IsNullOrEmpty(last.EncoderName) ? "" : $" · {last.EncoderName}";
            string rung = string.IsNullOrEmpty(last.EncoderNote) ? "" : $" — {last.EncoderNote}";
            ToolTipService.SetToolTip(ExportQueueButton, $"Last export completed{via}{rung} · {last.OutputPath}");
            return;
        }

        if (last?.State == ExportJobState.Canceled)
        {
            ExportQueueLabel.Text = "Canceled";
            ExportQueueDot.Background = AppTheme.Text.MutedBrush;
            ToolTipService.SetToolTip(ExportQueueButton, $"Last export canceled · {last.OutputPath}");
            return;
        }

        ExportQueueLabel.Text = "Export";
        ExportQueueDot.Background = AppTheme.Text.MutedBrush;
        ToolTipService.SetToolTip(ExportQueueButton, "Export queue (idle)");
    }

    /// <summary>
    /// Opacity is reset to 1 every time; only the fill tells shown from hidden.
    /// </summary>
    private void UpdateAgentBubbleChrome(bool agentVisible)
    {
        if (ToggleAgentIcon is null)
        {
            return;
        }

        ToggleAgentIcon.Opacity = 1.0;
        ToggleAgentIcon.Fill = agentVisible
            ? AppTheme.Accent.ReadableBrush
            : AppTheme.Text.SecondaryBrush;
    }

    /// <summary>
    /// The refresh is queued on the control's DispatcherQueue because it writes UI elements; if
    /// DispatcherQueue is null the event is dropped.
    /// </summary>
    private void OnExportJobChanged(ExportJob _)
    {
        DispatcherQueue?.TryEnqueue(RefreshExportQueueChrome);
    }

    /// <summary>
    /// Both the refresh and the forwarded event run inside the queued callback, so host handlers
    /// run on the UI thread too.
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
    /// The tooltip shows the email when there is one. The screen reader name prefers DisplayName,
    /// then email, then "signed in", e.g. a null DisplayName with email "a@b" gives "Account, a@b".
    /// </summary>
    private void RefreshAccountButton()
    {
        if (AccountButton is null)
        {
            return;
        }

        AccountSessionService svc = AccountSessionService.Current;
        bool signedIn = svc.IsSignedIn;
        string? email = svc.Email;
        // The avatar is updated whether or not the user is signed in, so signing out also clears
        // or changes it.
        HeaderAccountAvatar.Update(svc.UserId, svc.DisplayName, email, svc.AvatarUrl);
        string? tip = signedIn
            ? string.IsNullOrWhiteSpace(email) ? "Account (signed in)" : $"Account ({email})"
            : "Account (not signed in)";
        ToolTipService.SetToolTip(AccountButton, tip);
        AutomationProperties.SetName(
            AccountButton,
            signedIn
                ? $"Account, {svc.DisplayName ?? email ?? "signed in"}"
                : "Account");
    }

    /// <summary>
    /// Reads LastResult inside the queued callback, so it shows the newest result when the callback
    /// runs.
    /// </summary>
    private void OnAppUpdateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue?.TryEnqueue(() => ApplyTitleBarUpdateChrome(AppUpdateService.Current.LastResult));
    }

    private void ApplyTitleBarUpdateChrome(Dalrenor.Core.Updates.UpdateCheckResult? result)
    {
        if (TitleBarUpdateButton is null)
        {
            return;
        }

        // A null result or any other Kind hides the button. show being true also means result is
        // not null, which is why result! below holds.
        var show = result?.Kind == Dalrenor.Core.Updates.UpdateCheckKind.UpdateAvailable;
        TitleBarUpdateButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        // Installs that cannot update themselves show the status text instead of an install prompt.
        string tip = !AppUpdateService.InstallsPackages
            ? AppUpdateService.FormatStatus(result)
            : string.IsNullOrWhiteSpace(result!.Message)
                ? "A newer build is available"
                : result.Message!;
        // The label stays the fixed word "Update"; the details go in the tooltip and the
        // automation name.
        if (TitleBarUpdateLabel is not null)
        {
            TitleBarUpdateLabel.Text = "Update";
        }

        ToolTipService.SetToolTip(TitleBarUpdateButton, tip);
        AutomationProperties.SetName(
            TitleBarUpdateButton,
            Dalrenor.Core.Updates.UpdateOffer.Name(result, AppUpdateService.Delivery));
    }

    /// <summary>
    /// The ToggleButton has already flipped IsChecked when Click fires, so its new value is the
    /// wanted state.
    /// </summary>
    private void MenuDisclosure_Click(object sender, RoutedEventArgs e)
    {
        SetMenusExpanded(MenuDisclosureButton.IsChecked == true);
    }

    /// <summary>
    /// The clip follows the host's size so the menu bar, shifted up to 8 px left while collapsing,
    /// is not drawn outside the host.
    /// </summary>
    private void MenuRevealHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        MenuRevealClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
    }

    private void SetMenusExpanded(bool expanded, bool animate = true)
    {
        // Capture the current (possibly mid-animation) values as the start of the next reveal.
        double fromWidth = MenuRevealHost.Width;
        double fromOpacity = EditorMenuBar.Opacity;
        double fromTranslate = MenuRevealTransform.TranslateX;
        double fromRotation = MenuChevronTransform.Rotation;
        // Capture happens before Stop because stopping reverts properties to base values, and a
        // reveal reversed mid-way would then jump.
        _menuRevealStoryboard?.Stop();

        _menusExpanded = expanded;
        MenuDisclosureButton.IsChecked = expanded;
        AutomationProperties.SetName(MenuDisclosureButton, expanded
            ? "Hide application menus"
            : "Show application menus");
        // When collapsed the menus take no clicks and no Tab focus, even though the host still has
        // a 1 px width.
        EditorMenuBar.IsHitTestVisible = expanded;
        foreach (MenuBarItem item in EditorMenuBar.Items)
        {
            item.IsTabStop = expanded;
        }

        // Expanded width is 49 + 144 = 193; collapsed is 1.
        double toWidth = expanded ? 49 + 144 : 1;
        double toOpacity = expanded ? 1.0 : 0.0;
        double toTranslate = expanded ? 0.0 : -8.0;
        double toRotation = expanded ? 180.0 : 0.0;
        MenuRevealHost.Width = toWidth;
        EditorMenuBar.Opacity = toOpacity;
        MenuRevealTransform.TranslateX = toTranslate;
        MenuChevronTransform.Rotation = toRotation;
        // With animation off or reduced motion, the base values set above already give the final
        // look.
        if (!animate || Motion.ReduceMotion)
        {
            return;
        }

        // Base values already hold the destination; the storyboard plays from the captured values.
        var storyboard = new Storyboard();
        // Width is a layout property, so its animation must be marked dependent to run at all;
        // opacity and transform tracks do not need that.
        AddMenuTrack(storyboard, MenuRevealHost, nameof(FrameworkElement.Width), fromWidth, toWidth, dependent: true);
        AddMenuTrack(storyboard, EditorMenuBar, nameof(UIElement.Opacity), fromOpacity, toOpacity);
        AddMenuTrack(storyboard, MenuRevealTransform, nameof(CompositeTransform.TranslateX), fromTranslate, toTranslate);
        AddMenuTrack(storyboard, MenuChevronTransform, nameof(CompositeTransform.Rotation), fromRotation, toRotation);
        // Stored so the next call or Unloaded can stop it.
        _menuRevealStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Each track snaps to the captured start at time zero, then eases to the target over
    /// Motion.Transition on an ease-out spline that starts fast and settles.
    /// </summary>
    private static void AddMenuTrack(Storyboard storyboard, DependencyObject target, string property, double from, double to, bool dependent = false)
    {
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = dependent };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = from });
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = Motion.Transition,
            Value = to,
            KeySpline = new KeySpline { ControlPoint1 = new Windows.Foundation.Point(0, 0), ControlPoint2 = new Windows.Foundation.Point(0.58, 1) }
        });
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }

    /// <summary>
    /// The null-conditional call makes a click a no-op when nothing listens.
    /// </summary>
    private void Raise(EditorCommand command) => CommandRequested?.Invoke(this, command);

    private void Home_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Home);

    /// <summary>
    /// IsChecked already holds the toggled value here, matching the flag AgentToggled documents.
    /// </summary>
    private void ToggleAgent_Click(object sender, RoutedEventArgs e)
        => AgentToggled?.Invoke(this, ToggleAgent.IsChecked == true);

    private void TitleBarUpdate_Click(object sender, RoutedEventArgs e)
        => Raise(EditorCommand.InstallUpdate);

    /// <summary>
    /// The queue button and File &gt; Export raise the same command, so the host decides what each
    /// export action opens.
    /// </summary>
    private void ExportQueueButton_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Export);

    private void MenuAccount_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Account);

    private void MenuNewProject_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.NewProject);

    private void MenuNewFolder_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.NewFolder);

    private void MenuOpenProject_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.OpenProject);

    private void Save_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Save);

    private void SaveAs_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SaveAs);

    private void ImportMedia_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ImportMedia);

    private void Export_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Export);

    private void ExportFrame_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ExportFrame);

    /// <summary>
    /// Raises Share like any other command; what sharing does is left to the host.
    /// </summary>
    private void MenuShareStub_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Share);

    private void Reveal_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RevealProject);

    private void Close_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.CloseProject);

    private void MenuSettings_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Settings);

    private void MenuQuit_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Quit);

    /// <summary>
    /// The edit commands that follow carry no payload; the host applies them to its current
    /// selection and playhead.
    /// </summary>
    private void MenuUndo_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Undo);

    private void MenuRedo_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Redo);

    private void MenuSelectForwardTrack_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SelectForwardTrack);

    private void MenuSelectForwardAll_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SelectForwardAll);

    private void MenuSplit_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.SplitAtPlayhead);

    private void MenuAddMarker_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.AddMarker);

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
    /// These only raise the command; the check marks change when the host calls SetToolMode back.
    /// </summary>
    private void MenuToolSelect_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolSelect);

    private void MenuToolTrim_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolTrim);

    private void MenuToolBlade_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToolBlade);

    /// <summary>
    /// The panel toggles raise commands only; their check marks follow SetPanelVisibility, not the
    /// click.
    /// </summary>
    private void MenuToggleMedia_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleMediaPanel);

    private void MenuToggleInspector_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleInspectorPanel);

    private void MenuToggleAgent_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ToggleAgentPanel);

    private void MenuShowHiddenPanels_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.ShowHiddenPanels);

    private void MenuMaximize_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.MaximizeFocusedPanel);

    private void MenuRestoreLayout_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.RestoreLayout);

    /// <summary>
    /// Each layout preset is a separate command rather than one command with a parameter.
    /// </summary>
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

    /// <summary>
    /// Checking for updates goes through the host; the title bar button updates later through
    /// OnAppUpdateChanged when the service reports a result.
    /// </summary>
    private void MenuCheckUpdates_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.CheckUpdates);

    private void MenuAbout_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.About);

    /// <summary>
    /// Last of the Help menu commands; like the rest it only forwards to CommandRequested.
    /// </summary>
    private void MenuFeedback_Click(object sender, RoutedEventArgs e) => Raise(EditorCommand.Feedback);
}
