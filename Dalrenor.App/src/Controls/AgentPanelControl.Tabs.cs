/*
 * Runs the side panel's two tabs in one composer: a Chat tab backed by an AgentChatController, and
 * a Tools tab that runs tool commands. Both tabs share InputBox, so switching tabs saves the
 * outgoing text and loads the incoming tab's saved text. Controller events can arrive on any
 * thread; they are coalesced into one queued 100 ms refresh on the UI thread, which syncs the busy
 * state, takes back any withdrawn draft text and images, and re-renders. Each chat send, release
 * of a held turn or discard takes a new generation number, so a cancel disowns its late result.
 * The controller is attached on Loaded and disposed on Unloaded, and tool permission prompts are
 * moved onto the UI thread and shown as a ContentDialog.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Linq;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent;
using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;
using Windows.System;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    // The transcript and the session live in the controller.
    private readonly AgentChatController _chat = new();
    /// <summary>
    /// Saved text of a tab that is not showing; the showing tab's text lives only in InputBox until
    /// SelectTab copies it back here.
    /// </summary>
    private string _chatDraft = "";
    private string _toolsDraft = "";
    /// <summary>
    /// True while the Chat tab shows; it picks which draft field InputBox mirrors, which busy flag
    /// Busy reads and every tab-dependent label.
    /// </summary>
    private bool _chatTab = true;
    /// <summary>
    /// Images queued for the next chat message; SendChat snapshots and empties this, and a failed
    /// send refills it through RestoreAttachments.
    /// </summary>
    private readonly List<AgentImageAttachment> _attachments = [];
    private readonly Dictionary<(string, int), BitmapImage> _sentThumbnails = new();

    public AgentPanelControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Passing true registers for handled events too, so drags still reach the panel when a
        // child such as InputBox has already handled them.
        PanelRoot.AddHandler(DragOverEvent, new DragEventHandler(Panel_DragOver), true);
        PanelRoot.AddHandler(DropEvent, new DragEventHandler(Panel_Drop), true);
        HostedModelBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        HostedEffortBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        ByokModelBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        ByokEffortBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        foreach (var box in new[] { HostedModelBox, HostedEffortBox, ByokModelBox, ByokEffortBox })
            WindowPopout.KeepDropDownWithin(box, this, 200);
        // The header controls keep a transparent background while they are disabled.
        foreach (var button in new[] { NewChatButton, HistoryButton })
        {
            var element = (FrameworkElement)button;
            element.Resources["ButtonBackgroundDisabled"] = new SolidColorBrush(Colors.Transparent);
            element.Resources["ButtonBorderBrushDisabled"] = new SolidColorBrush(Colors.Transparent);
        }

        // The Tools transcript opens with a banner built from the local tool server's state at
        // construction time.
        AppendToolsSystem(StartupBanner());

        _chat.ToolConsent = new DialogConsent(this);

        // Applied once before Loaded, so the first layout already matches the Chat tab and the
        // current configured state.
        ApplyTabChrome();
        ApplyChatCapability();
    }

    /// <summary>Whether the chat side can actually talk right now.</summary>
    public bool IsChatConfigured => _chat.IsConfigured;

    /// <summary>Show the Chat tab — the entry points into chat (the left rail, the Account panel) land
    /// here rather than on Tools, which is a command line.</summary>
    public void ShowChatTab()
    {
        SelectTab(chat: true);
        ApplyChatCapability();
    }

    /// <summary>
    /// A nonzero id marks a tool command in flight; CancelInFlight zeroes it so a result that lands
    /// later no longer counts.
    /// </summary>
    private bool ToolsBusy => _toolSendId != 0;
    // Each tab keeps its own busy state.
    private bool Busy => _chatTab ? _chatBusy : ToolsBusy;
    /// <summary>
    /// Reads the live box while Chat shows and the saved field otherwise, so callers always get the
    /// chat text whichever tab is open.
    /// </summary>
    private string ChatDraft
    {
        get => (_chatTab ? InputBox.Text : _chatDraft) ?? "";
        set
        {
            if (_chatTab) InputBox.Text = value;
            else _chatDraft = value;
        }
    }

    /// <summary>
    /// Copies InputBox into the outgoing tab's field before flipping, then loads the other tab's
    /// field. Reselecting the current tab skips the swap but still closes the error bar and
    /// reapplies the busy state.
    /// </summary>
    private void SelectTab(bool chat)
    {
        if (_chatTab != chat)
        {
            if (_chatTab) _chatDraft = InputBox.Text ?? "";
            else _toolsDraft = InputBox.Text ?? "";
            _chatTab = chat;
            InputBox.Text = chat ? _chatDraft : _toolsDraft;
            InputBox.Select(InputBox.Text.Length, 0);
        }
        ChatErrorBar.IsOpen = false;
        ApplyBusy();
    }

    /// <summary>Put half-written text at the Chat composer and open the tab.</summary>
    public void PrefillChat(string text)
    {
        // The tab switch must come first: SelectTab overwrites InputBox.Text with the saved chat
        // draft, which would wipe text set before it.
        ShowChatTab();
        InputBox.Text = text ?? "";
        InputBox.Focus(FocusState.Programmatic);
        var length = InputBox.Text.Length;               // caret at the end, nothing selected
        InputBox.Select(length, 0);
    }

    public void StartNewChatWithDraft(string text)
    {
        ShowChatTab();
        // A fresh chat is started only when the controller allows one and no chat turn is running.
        // Otherwise the text goes into the current chat's composer, and the panel is re-rendered
        // only when NewChat reports a change.
        if (_chat.CanStartNewChat && !_chatBusy && _chat.NewChat()) AfterChatMoved();
        PrefillChat(text);
    }

    public void FocusUnconfiguredChatCta()
    {
        ShowChatTab();
        // Moves keyboard focus to the settings button shown in the not-configured state.
        OpenChatSettingsBtn.Focus(FocusState.Programmatic);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // _loaded gates the deferred refresh, so a tick after unload does nothing.
        _loaded = true;
        _chat.Attach();
        _chat.SessionUpdated += OnChatSessionUpdated;
        _chat.ToolsMutated += OnChatToolsMutated;
        ApplyChatCapability();
        RenderChat();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loaded = false;
        // Stops any armed refresh and clears the queued flag, so a later Loaded can queue
        // refreshes again.
        _chatRefresh?.Stop();
        Interlocked.Exchange(ref _chatRefreshQueued, 0);
        _chat.SessionUpdated -= OnChatSessionUpdated;
        _chat.ToolsMutated -= OnChatToolsMutated;
        // Closing the editor with a turn still out must not strand an agent on a connection that can
        // never send its answer.
        _chat.Dispose();
    }

    private void OnChatSessionUpdated(object? sender, EventArgs e)
    {
        // Coalesce: at most one refresh is queued at a time.
        if (Interlocked.Exchange(ref _chatRefreshQueued, 1) != 0) return;
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            // An unload between the enqueue and this callback must still clear the flag, or no
            // refresh could be queued after a reload.
            if (!_loaded) { Interlocked.Exchange(ref _chatRefreshQueued, 0); return; }
            if (_chatRefresh == null)
            {
                _chatRefresh = DispatcherQueue.CreateTimer();
                _chatRefresh.Interval = TimeSpan.FromMilliseconds(100);
                _chatRefresh.IsRepeating = false;
                _chatRefresh.Tick += (_, _) =>
                {
                    Interlocked.Exchange(ref _chatRefreshQueued, 0);
                    if (!_loaded) return;
                    // Busy follows the controller only when it differs, so a turn that the
                    // controller ends on its own clears the spinner here.
                    if (_chatBusy != _chat.IsBusy) SetBusy(_chat.IsBusy);
                    var withdrawn = _chat.TakeWithdrawnDraft();
                    // Text the controller handed back goes into the composer only when it handed
                    // any back.
                    if (withdrawn != null) RestoreDraft(withdrawn);
                    RestoreAttachments(_chat.TakeWithdrawnImages());
                    // The reply has started streaming — lift the busy overlay now, not at the turn's end.
                    if (_chatTab && _chatBusy && _chat.ReplyStreaming) HideBusyOverlay();
                    ApplyChatCapability();
                    RenderChat();
                };
            }
            _chatRefresh.Start();
        })) Interlocked.Exchange(ref _chatRefreshQueued, 0);
    }

    /// <summary>The window reopened — something may have been signed in while it was closed.</summary>
    public void RefreshChatCapability()
    {
        // Capability is reloaded before rendering, so the not-configured state reflects a sign-in
        // made while the window was closed.
        _chat.ReloadCapability();
        ApplyChatCapability();
        RenderChat();
    }

    private void OnChatToolsMutated(object? sender, EventArgs e)
    {
        // Marshal to the UI thread, then pass the change on to the window.
        DispatcherQueue.TryEnqueue(() => ToolsMutated?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Raised when a tool has changed the current project.</summary>
    public event EventHandler? ToolsMutated;

    /// <summary>Raised when the editor should open the agent panel settings.</summary>
    public event EventHandler? OpenSettingsRequested;

    /// <summary>Raised when the editor should open the Account panel.</summary>
    public event EventHandler? OpenAccountRequested;

    private void ChatTab_Click(object sender, RoutedEventArgs e)
    {
        SelectTab(chat: true);
        // Switching to Chat also reruns the capability rendering, which includes the held-turn bar
        // that only shows on the Chat tab.
        ApplyChatCapability();
    }

    private void ToolsTab_Click(object sender, RoutedEventArgs e)
        => SelectTab(chat: false);

    private void ApplyTabChrome()
    {
        ChatPane.Visibility = _chatTab ? Visibility.Visible : Visibility.Collapsed;
        ToolsPane.Visibility = _chatTab ? Visibility.Collapsed : Visibility.Visible;
        ChatTabButton.Foreground = _chatTab
            ? AppTheme.Text.PrimaryBrush
            : AppTheme.Text.TertiaryBrush;
        ToolsTabButton.Foreground = _chatTab
            ? AppTheme.Text.TertiaryBrush
            : AppTheme.Text.PrimaryBrush;
        ChatTabIndicator.Visibility = _chatTab ? Visibility.Visible : Visibility.Collapsed;
        ToolsTabIndicator.Visibility = _chatTab ? Visibility.Collapsed : Visibility.Visible;
        // Screen readers hear which tab is selected from the tab buttons' names.
        AutomationProperties.SetName(ChatTabButton, _chatTab ? "Chat tab, selected" : "Chat tab");
        AutomationProperties.SetName(ToolsTabButton, _chatTab ? "Tools tab" : "Tools tab, selected");
        InputBox.PlaceholderText = _chatTab
            ? "Message the editor agent"
            : "Tool: get_timeline | undo | redo | help";
        ToolTipService.SetToolTip(InputBox, _chatTab
            ? "Message the editor agent"
            : "Tool command — not a chat model");
        AutomationProperties.SetName(InputBox,
            _chatTab ? "Chat message" : "Tools command");
        // The Send button's name follows Busy, because while busy the same button cancels.
        AutomationProperties.SetName(SendButton,
            Busy ? (_chatTab ? "Cancel chat" : "Cancel tool command")
            : (_chatTab ? "Send chat message" : "Send tool command"));
        ApplyComposerEnabled();
        UpdateEmptyChat();
        ApplyChatActions();
        RenderAttachments();
    }

    private void ApplyChatCapability()
    {
        var configured = _chat.IsConfigured;
        // Without a configured chat, the missing-key state replaces the transcript and any stale
        // error is closed, then every render that depends on capability runs again.
        MissingKeyState.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
        ChatScroll.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        if (!configured) ChatErrorBar.IsOpen = false;
        ApplyComposerEnabled();
        UpdateEmptyChat();
        RenderHostedBar();
        RenderByokBar();
        RenderPendingTurn();
        ApplyChatActions();
        RenderAttachments();
    }

    /// <summary>
    /// Show the chat header actions on the Chat tab, usable only while the chat is configured and idle.
    /// </summary>
    private void ApplyChatActions()
    {
        // Returns early when the header actions are not in the loaded layout.
        if (ChatActions == null) return;
        ChatActions.Visibility = _chatTab ? Visibility.Visible : Visibility.Collapsed;
        var idle = _chat.IsConfigured && !_chatBusy;
        // Both actions need an idle, configured chat; History also needs another chat to switch
        // to.
        SetActionEnabled(NewChatButton, idle && _chat.CanStartNewChat);
        SetActionEnabled(HistoryButton, idle && _chat.CanSwitchChat);
    }

    private static void SetActionEnabled(Button button, bool enabled)
    {
        button.IsEnabled = enabled;
        // Disabled buttons are dimmed here because their disabled brushes were made transparent in
        // the constructor.
        button.Opacity = enabled ? 1 : 0.55;
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // When NewChat reports no change, nothing is re-rendered and focus stays where it was.
        if (!_chat.NewChat()) return;
        AfterChatMoved();
        InputBox.Focus(FocusState.Programmatic);
    }

    private void AfterChatMoved()
    {
        ChatErrorBar.IsOpen = false;
        ApplyChatCapability();
        RenderChat();
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // A fresh open never shows a confirmation left over from an earlier one.
        _armedDelete = null;
        var body = new StackPanel();
        var flyout = DalrenorMenu.Popover(body, out var scroll);
        flyout.Closed += (_, _) =>
        {
            _armedDelete = null;
            // The flyout reference is dropped only if it still points at this flyout, so a newer
            // flyout is never forgotten.
            if (ReferenceEquals(_historyFlyout, flyout)) _historyFlyout = null;
        };
        _historyFlyout = flyout;
        FillHistory(body);
        DalrenorMenu.ShowPopover(flyout, HistoryButton, scroll,
            PopoutSide.Bottom, PopoutAlignment.Left);
    }

    private void FillHistory(StackPanel body)
    {
        // Rows are rebuilt from scratch on every call; each delete click calls this again so the
        // armed state redraws.
        body.Children.Clear();
        body.Children.Add(DalrenorMenu.Heading("Chats in this project"));

        Button? focus = null;
        // One timestamp serves every row, so all relative times are measured from the same moment.
        var now = DateTimeOffset.Now;
        foreach (var entry in _chat.History()) body.Children.Add(HistoryRow(body, entry, now, ref focus));
        // Focus lands on an armed delete button, so a keyboard user can confirm at once.
        focus?.Focus(FocusState.Programmatic);
    }

    /// <summary>One prior chat: a row that opens it, plus a delete that asks once more before it goes
    /// — there is no undelete.</summary>
    private FrameworkElement HistoryRow(StackPanel body, ChatHistoryEntry entry, DateTimeOffset now, ref Button? focus)
    {
        var when = ChatSessionLibrary.RelativeTime(entry.UpdatedAt, now);
        var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 6) };
        stack.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 13,
            FontWeight = entry.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        stack.Children.Add(new TextBlock
        {
            Text = when,
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
        });

        var open = DalrenorMenu.SelectRow(stack, entry.IsCurrent,
            entry.IsCurrent ? $"{entry.Title}, {when}, open now" : $"{entry.Title}, {when}");
        ToolTipService.SetToolTip(open, entry.IsCurrent ? "This chat is open" : "Open this chat");
        open.Click += (_, _) =>
        {
            _historyFlyout?.Hide();
            // Clicking the current chat only closes the flyout.
            if (!entry.IsCurrent && _chat.OpenChat(entry.Id)) AfterChatMoved();
        };

        var row = new Grid { ColumnSpacing = 2 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(open);

        // Entries that cannot be deleted get no delete button.
        if (!entry.CanDelete) return row;

        // Only one entry can be armed, since _armedDelete holds a single id. Example: clicking
        // delete on chat A arms it and redraws A's button as a red "Delete"; clicking delete on
        // chat B next arms B and disarms A; clicking A's red button deletes A.
        var armed = _armedDelete is { } d && d == entry.Id;
        var delete = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = armed ? AppTheme.Padding.SmXxs : AppTheme.Padding.Xs,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            BorderThickness = new Thickness(0),
            Background = armed ? AppTheme.Status.ErrorBrush : new SolidColorBrush(Colors.Transparent),
            Content = armed
                ? new TextBlock { Text = "Delete", FontSize = 11, Foreground = AppTheme.Text.PrimaryBrush }
                : new FluentIcon { Icon = Icons.Delete, Width = 14, Height = 14, Fill = AppTheme.Text.TertiaryBrush },
        };
        // The armed button also keeps the red on hover and press.
        if (armed) KeepBackground(delete, AppTheme.Status.ErrorBrush);
        Grid.SetColumn(delete, 1);
        AutomationProperties.SetName(delete,
            armed ? $"Confirm delete chat {entry.Title}" : $"Delete chat {entry.Title}");
        ToolTipService.SetToolTip(delete, armed ? "Click again to delete this chat for good" : "Delete from history");
        delete.Click += (_, _) =>
        {
            if (armed) DeleteFromHistory(entry);
            else _armedDelete = entry.Id;
            FillHistory(body);
        };
        if (armed) focus = delete;

        row.Children.Add(delete);
        return row;
    }

    /// <summary>Windows swaps a button's back on hover and press, so an armed delete must name those
    /// brushes too or the red flashes away.</summary>
    private static void KeepBackground(Button button, Brush brush)
    {
        var element = (FrameworkElement)button;
        element.Resources["ButtonBackgroundPointerOver"] = brush;
        element.Resources["ButtonBackgroundPressed"] = brush;
    }

    private void DeleteFromHistory(ChatHistoryEntry entry)
    {
        // Disarmed before deleting, so the redraw that follows shows no red button even when the
        // delete fails.
        _armedDelete = null;
        try
        {
            _chat.DeleteChat(entry.Id);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ChatErrorBar.Title = "Could not delete the chat";
            ChatErrorBar.Message = "Its saved file is in use or read-only. Close anything using the project folder and try again.";
            ChatErrorBar.IsOpen = true;
        }
    }

    private void ApplyComposerEnabled()
    {
        // While busy the box is locked but Send stays enabled, because it acts as the cancel
        // button.
        if (Busy)
        {
            InputBox.IsEnabled = false;
            SendButton.IsEnabled = true;
            return;
        }

        // Tools commands are always allowed; chat needs configuration, and Send is also off while
        // a held turn from elsewhere waits.
        var allowed = !_chatTab || _chat.IsConfigured;
        InputBox.IsEnabled = allowed;
        SendButton.IsEnabled = allowed && !(_chatTab && _chat.HasForeignPendingTurn);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
        => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);

    private void OpenAccount_Click(object sender, RoutedEventArgs e)
        => OpenAccountRequested?.Invoke(this, EventArgs.Empty);

    private void FocusComposer_Click(object sender, RoutedEventArgs e)
        => InputBox.Focus(FocusState.Programmatic);

    private void UseTools_Click(object sender, RoutedEventArgs e)
    {
        SelectTab(chat: false);
        InputBox.Focus(FocusState.Programmatic);
    }

    private void SuggestionChip_Click(object sender, RoutedEventArgs e)
    {
        // Suggestion chips carry their prompt in Tag; a blank or missing tag is ignored.
        if (sender is Button { Tag: string prompt } && !string.IsNullOrWhiteSpace(prompt))
            PrefillChat(prompt);
    }

    /// <summary>Text seeded into the empty transcript. Describes what this field is and how to reach
    /// the in-process tools over HTTP MCP — not a generic "Launching…" or model-online claim.</summary>
    private static string StartupBanner()
    {
        // Checked in order: running with an endpoint, turned off in settings, failed to start with
        // an error, then a plain fallback. Example: enabled but the port failed to bind gives the
        // third message, with the error text.
        if (App.McpHttpRunning && App.McpEndpoint is { } endpoint)
            return $"Tools CLI ready. Same tools as HTTP MCP at {endpoint} — not a chat model. Connect Claude, Codex, Antigravity, Grok Build or any MCP client (Help → MCP Instructions).\nTry: help · get_timeline · get_projects · undo · redo";

        if (!App.McpPreferenceEnabled)
            return "Tools CLI ready. HTTP MCP is off (Settings → MCP). In-process tools still work.\nTry: help · get_timeline · get_projects · undo · redo";

        var error = App.McpStartError;
        if (error is not null)
            return $"Tools CLI ready. In-process MCP tools for this editor. HTTP 127.0.0.1:{McpDefaults.Port} failed to bind ({error}).\nTry: help · get_timeline · get_projects · undo · redo";

        return "Tools CLI ready. In-process MCP tools for this editor — not a chat model.\nTry: help · get_timeline · get_projects · undo · redo";
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // The Send button doubles as cancel while a turn or tool command runs.
        if (Busy)
        {
            CancelInFlight();
            return;
        }
        if (_chatTab) SendChat();
        else SendTool();
    }

    private void InputBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter without Shift sends; Shift+Enter falls through and inserts a line break.
        if (e.Key != VirtualKey.Enter
            || InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down))
            return;

        // Enter is swallowed even while busy, so it never inserts a line break.
        e.Handled = true;
        if (Busy) return;
        if (_chatTab) SendChat();
        else SendTool();
    }

    private void CancelInFlight()
    {
        if (_chatTab)
        {
            // The send, release and discard handlers compare their generation in catch and
            // finally, so after this bump they leave busy state and restores alone.
            _sendGeneration++;               // disowns the awaited SendAsync's result and restore
            _chat.Cancel();
            SetBusy(_chat.IsBusy);
            // The controller decides the busy state after Cancel.
            ShowChatError("Cancelled.");
        }
        else
        {
            _toolSendId = 0;                 // any finishing tool work is ignored when it lands
            ApplyBusy();
            AppendToolsAssistant("Cancelled.");
        }
    }

    // The transcript does not care which platform typed the line break, so the normalising belongs
    // here rather than in every action that reads the composer.
    private string Draft => (InputBox.Text ?? "").ReplaceLineEndings("\n");

    private async void SendChat()
    {
        var draft = Draft.Trim();
        // Nothing is sent when both the text and the attachments are empty.
        if (draft.Length == 0 && _attachments.Count == 0) return;
        if (_chatBusy || !_chat.IsConfigured) return;

        var images = _attachments.ToArray();
        // Trimming only decides emptiness; the sent text keeps its spaces. Example: "  hi\r\n"
        // trims to "hi", so the message is "  hi\n". An images-only send gets a fixed caption.
        var message = draft.Length > 0 ? Draft : "See the attached image(s).";

        // The composer is emptied before the await; a failed send gets its text and images back
        // from the controller, not from this snapshot.
        _attachments.Clear();
        RenderAttachments();
        InputBox.Text = "";
        ChatErrorBar.IsOpen = false;
        var generation = ++_sendGeneration;                  // this send's own claim on the composer
        SetBusy(busy: true);   // before the send: OnChatSessionUpdated samples _chatBusy
        try
        {
            await _chat.SendAsync(message, images).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Only the newest claim handles a failure; after a cancel or a later send, the error
            // is dropped.
            if (generation == _sendGeneration)
            {
                // Whatever the controller withdrew (text and images) goes back to the composer;
                // the snapshot is not stacked onto it, which would duplicate them.
                ShowChatError(ex.Message);
                if (_chat.TakeWithdrawnDraft() is { Length: > 0 } withdrawn) RestoreDraft(withdrawn);
                RestoreAttachments(_chat.TakeWithdrawnImages());
            }
        }
        finally
        {
            // Busy is reset only by the current claim, but capability and the transcript are
            // always re-rendered.
            if (generation == _sendGeneration) SetBusy(busy: _chat.IsBusy);
            ApplyChatCapability();
            RenderChat();
        }
    }

    /// <summary>
    /// The card the bar holds, and what the buttons may do about it.
    /// A held turn names what it will use when released — model, effort and whether it can send now —
    /// so releasing it is not a guess, and an expired one says so rather than looking sendable.
    /// </summary>
    private void RenderPendingTurn()
    {
        if (PendingTurnBar == null) return;  // Tools-only surface: no Chat composer exists.

        // The held-turn bar shows only on the Chat tab.
        var pending = _chatTab ? _chat.ForeignPendingTurn() : null;
        PendingTurnBar.IsOpen = pending != null;
        if (pending == null) return;

        // Example: a held turn reads "model · effort · hold", with the message quoted below or a
        // note that it has none.
        PendingTurnBar.Message = $"{pending.Model} · {pending.Effort} · {pending.Hold}";
        PendingTurnMessage.Text = pending.Message.Length > 0 ? "“" + pending.Message + "”" : "It holds no message text.";
        // Note and RunBlocked are joined with a space, skipping empty ones; the line hides when
        // both are empty.
        var secondary = string.Join(" ", new[] { pending.Note, pending.RunBlocked }.Where(s => !string.IsNullOrEmpty(s)));
        PendingTurnNote.Text = secondary;
        PendingTurnNote.Visibility = secondary.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // A turn that has expired cannot be run.
        RunPendingButton.IsEnabled = pending.CanRun && !_chatBusy;
        DiscardPendingButton.IsEnabled = !_chatBusy;
    }

    private async void RunPending_Click(object sender, RoutedEventArgs e)
    {
        // The held turn is read again at click time, so one that expired after rendering does
        // nothing.
        var pending = _chat.ForeignPendingTurn();
        if (pending == null || !pending.CanRun || _chatBusy) return;

        ChatErrorBar.IsOpen = false;
        var generation = ++_sendGeneration;
        SetBusy(true);
        try
        {
            await _chat.RunPendingAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            if (generation == _sendGeneration) ShowChatError(ex.Message);
        }
        finally
        {
            if (generation == _sendGeneration) SetBusy(_chat.IsBusy);
            ApplyChatCapability();
            RenderChat();
        }
    }

    private async void DiscardPending_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same generation claim as a send, so a cancel disowns the discard's outcome too.
        if (_chatBusy) return;
        ChatErrorBar.IsOpen = false;
        var generation = ++_sendGeneration;
        SetBusy(true);
        try { await _chat.DiscardPendingAsync().ConfigureAwait(true); }
        catch (Exception ex) { if (generation == _sendGeneration) ShowChatError(ex.Message); }
        finally
        {
            if (generation == _sendGeneration) SetBusy(_chat.IsBusy);
            ApplyChatCapability();
            RenderChat();
        }
    }
}
