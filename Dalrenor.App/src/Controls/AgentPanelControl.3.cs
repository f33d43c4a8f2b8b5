using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;
using Dalrenor.Core.Agent;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

/// <summary>
/// Right-rail agent: hosted Chat plus the local tools CLI in one pane.
/// Tools is an in-process MCP backend, not a chat model.
/// </summary>
public sealed partial class AgentPanelControl : UserControl
{
    // Generation for replies; on Chat and Tools tabs, separate ids allow both to run.
    private int _sendGeneration;
    private bool _chatBusy;
    private int _toolSendId;
    private int _lastToolSendId;
    // True while the pickers are rebuilt from the controller, so their own selection
    // changes cannot write back to it mid-render.
    private bool _syncingHosted;
    // True while a picker's drop-down is open; a catalog refresh must not rebuild
    // the popups out from under the reader. Applied when the last one closes.
    private bool _hostedRenderDeferred;
    private DispatcherQueueTimer _busyDelay;
    private DispatcherQueueTimer _chatRefresh;
    private int _chatRefreshQueued;
    private bool _loaded;
    private const int BusyOverlayDelayMs = 200;
    private const double BubbleMaxWidth = 320;
    /// <summary>
    /// The bubble's MaxWidth minus its own left and right padding, so an image fills at most the
    /// bubble's content area.
    /// </summary>
    private static readonly double ToolImageMaxWidth = BubbleMaxWidth - AppTheme.Padding.MdSmMd.Left - AppTheme.Padding.MdSmMd.Right;

    private sealed record HostedPickerEntry(
        string? Tag,
        string Label,
        bool Header = false);

    // History popover, rebuilt on every open.
    private Flyout? _historyFlyout;
    // The entry whose delete is awaiting its second click, if any.
    private Guid? _armedDelete;

    public event EventHandler? CloseRequested;

    private void ClosePanel_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenInspector_Click(object sender, RoutedEventArgs e)
    {
        OpenInspectorRequested?.Invoke(this, EventArgs.Empty);
    }

    // Shows what the Inspector below will edit, so the pair reads as one
    // conversation rather than two.
    public void SetInspectorContext(string? title, string? subtitle, bool isWarning = false)
    {
        if (InspectorContextBanner is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            InspectorContextBanner.Visibility = Visibility.Collapsed;
            return;
        }

        InspectorContextTitle.Text = title;
        InspectorContextSubtitle.Text = subtitle ?? "Properties in Inspector";
        InspectorContextIcon.Icon = isWarning ? Icons.Warning : Icons.Info;
        InspectorContextIcon.Fill = isWarning
            ? AppTheme.Status.WarningBrush
            : AppTheme.Accent.ReadableBrush;
        InspectorContextBanner.Visibility = Visibility.Visible;
    }

    public event EventHandler? ToolsMutated;
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? OpenAccountRequested;
    public event EventHandler? OpenInspectorRequested;

    private sealed class DialogConsent(AgentPanelControl panel) : IAgentToolConsent
    {
        public async Task<AgentToolApproval?> AskAsync(
            AgentToolConsentRequest request,
            CancellationToken cancellationToken)
        {
            // The answer is completed from the UI thread, so continuations run asynchronously.
            // Otherwise the agent loop awaiting this task would resume inline on the dispatcher,
            // inside the dialog callback.
            var answer = new TaskCompletionSource<AgentToolApproval?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // ContentDialog needs the UI thread, so the prompt is marshalled there. TryEnqueue
            // returns false only when the queue is shutting down, and then no one could ever
            // answer.
            var queued = panel.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    answer.TrySetResult(await panel.AskConsentAsync(request, cancellationToken)
                        .ConfigureAwait(true));
                }
                catch (Exception ex)
                {
                    answer.TrySetException(ex);
                }
            });
            if (!queued)
            {
                throw new InvalidOperationException("the agent panel is closed");
            }

            // Cancellation ends the caller's wait at once, even if the dialog is still up.
            // AskConsentAsync hides the dialog on the same token.
            using (cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken)))
            {
                return await answer.Task.ConfigureAwait(false);
            }
        }
    }

    // Chat is the tab new users land on; its controller drives the hosted tool loop.
    private readonly AgentChatController _chat = new();
    // Each tab keeps its own draft.
    private string _chatDraft = "";
    private string _toolsDraft = "";
    private bool _chatTab = true;

    public AgentPanelControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A catalog refresh that landed while a picker was open is applied once it closes.
        HostedModelBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        HostedEffortBox.DropDownClosed += (_, _) => OnHostedDropDownClosed();
        // Keep each picker's popup inside this panel.
        foreach (var box in new[] { HostedModelBox, HostedEffortBox })
        {
            WindowPopout.KeepDropDownWithin(box, this, 200);
        }

        // Disabled actions keep a transparent background and border.
        foreach (var button in new[] { NewChatButton, HistoryButton })
        {
            button.Resources["ButtonBackgroundDisabled"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            button.Resources["ButtonBorderBrushDisabled"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        AppendToolsSystem(StartupBanner());
        _chat.ToolConsent = new DialogConsent(this);
        ApplyTabChrome();
        ApplyChatCapability();
    }

    // True once the agent has somewhere to send chat.
    public bool IsChatConfigured => _chat.IsConfigured;

    public void ShowChatTab()
    {
        SelectTab(chat: true);
        ApplyChatCapability();
    }

    private bool ToolsBusy => _toolSendId != 0;
    private bool Busy => _chatTab ? _chatBusy : ToolsBusy;

    private string ChatDraft
    {
        // Off the chat tab, the box holds the tools draft, so the chat draft comes from the stored
        // field.
        get => (_chatTab ? InputBox.Text : _chatDraft) ?? "";
        set
        {
            if (_chatTab)
            {
                // The TextChanged handler prices the draft on each keystroke.
                InputBox.Text = value;
            }
            else
            {
                _chatDraft = value;
            }
        }
    }

    private void SelectTab(bool chat)
    {
        if (_chatTab != chat)
        {
            // Each tab keeps its own draft, so a half-typed tool command is never
            // priced as a chat message.
            if (_chatTab)
            {
                // Saved before InputBox.Text is swapped. Setting the text raises TextChanged,
                // which prices the draft only while on the chat tab.
                _chatDraft = InputBox.Text ?? "";
            }
            else
            {
                _toolsDraft = InputBox.Text ?? "";
            }

            _chatTab = chat;
            InputBox.Text = chat ? _chatDraft : _toolsDraft;
            // Puts the caret after the restored text.
            InputBox.Select(InputBox.Text.Length, 0);
        }
        ChatErrorBar.IsOpen = false;
        ApplyBusy();
    }

    // Fills the composer without sending; the caller reviews or edits it first.
    public void PrefillChat(string text)
    {
        ShowChatTab();
        InputBox.Text = text ?? "";
        InputBox.Focus(FocusState.Programmatic);
        // Caret goes to the end, so an edit can continue the suggestion.
        var end = InputBox.Text.Length;
        InputBox.Select(end, 0);
    }

    // Opens a fresh chat when one can be started, then prefills the draft.
    public void StartNewChatWithDraft(string text)
    {
        ShowChatTab();
        // Capability and busy are checked before NewChat, since NewChat acts. When a new chat
        // cannot start, the prefill lands in the current chat.
        if (_chat.CanStartNewChat && !_chatBusy && _chat.NewChat())
        {
            AfterChatMoved();
        }

        PrefillChat(text);
    }

    public void FocusUnconfiguredChatCta()
    {
        ShowChatTab();
        OpenChatSettingsBtn.Focus(FocusState.Programmatic);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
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
        _chatRefresh?.Stop();
        // Cleared along with the timer stop, so the next Loaded can schedule refreshes again.
        Interlocked.Exchange(ref _chatRefreshQueued, 0);
        _chat.SessionUpdated -= OnChatSessionUpdated;
        _chat.ToolsMutated -= OnChatToolsMutated;
        // Abandons an agent wait that is still in flight rather than leaving it
        // running with no panel to hear from.
        _chat.Dispose();
    }

    // The controller raises this when a submission starts and again when it finishes,
    // possibly off the UI thread. Refreshes are coalesced onto the UI thread.
    private void OnChatSessionUpdated(object? sender, EventArgs e)
    {
        // Coalesces bursts of SessionUpdated. Only the caller that flips the flag from 0 to 1
        // schedules work; later callers return until the timer tick clears it.
        if (Interlocked.Exchange(ref _chatRefreshQueued, 1) != 0)
        {
            return;
        }

        if (!DispatcherQueue.TryEnqueue(() =>
        {
            if (!_loaded)
            {
                // Clears the flag so the next event after a reload can schedule again.
                Interlocked.Exchange(ref _chatRefreshQueued, 0);
                return;
            }

            if (_chatRefresh is null)
            {
                // Created lazily on the UI thread because DispatcherQueue timers belong to their
                // queue. It fires once, 100 ms after the last Start, so a start and finish in
                // quick succession render once.
                _chatRefresh = DispatcherQueue.CreateTimer();
                _chatRefresh.Interval = TimeSpan.FromMilliseconds(100);
                _chatRefresh.IsRepeating = false;
                _chatRefresh.Tick += (_, _) =>
                {
                    // Cleared before rendering, so an event raised during this render schedules
                    // another pass instead of being lost.
                    Interlocked.Exchange(ref _chatRefreshQueued, 0);
                    if (!_loaded)
                    {
                        return;
                    }

                    // Busy and pending-hold indicators must track submissions that
                    // started or finished while this panel was elsewhere.
                    if (_chatBusy != _chat.IsBusy)
                    {
                        SetBusy(_chat.IsBusy);
                    }

                    // A submission can end by withdrawing its draft; put it back.
                    if (_chat.TakeWithdrawnDraft() is { } withdrawn)
                    {
                        RestoreDraft(withdrawn);
                    }

                    ApplyChatCapability();
                    RenderChat();
                };
            }

            _chatRefresh.Start();
        }))
        {
            // The queue refused the work, so nothing will ever clear the flag. Clear it here, or
            // refreshes would stop for good.
            Interlocked.Exchange(ref _chatRefreshQueued, 0);
        }
    }

    public void RefreshChatCapability()
    {
        _chat.ReloadCapability();
        ApplyChatCapability();
        RenderChat();
    }

    private void OnChatToolsMutated(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() => ToolsMutated?.Invoke(this, EventArgs.Empty));
    }

    // --- Chat / Tools tabs ---

    private void ChatTab_Click(object sender, RoutedEventArgs e)
    {
        SelectTab(chat: true);
        ApplyChatCapability();
    }

    private void ToolsTab_Click(object sender, RoutedEventArgs e) => SelectTab(chat: false);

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
        AutomationProperties.SetName(ChatTabButton, _chatTab ? "Chat tab, selected" : "Chat tab");
        AutomationProperties.SetName(ToolsTabButton, _chatTab ? "Tools tab" : "Tools tab, selected");
        InputBox.PlaceholderText = _chatTab
            ? "Message the editor agent"
            : "Tool: get_timeline | undo | redo | help";
        ToolTipService.SetToolTip(
            InputBox,
            _chatTab ? "Message the editor agent" : "Tool command — not a chat model");
        AutomationProperties.SetName(
            InputBox,
            _chatTab ? "Chat message" : "Tools command");
        AutomationProperties.SetName(
            SendButton,
            Busy
                ? (_chatTab ? "Cancel chat" : "Cancel tool command")
                : (_chatTab ? "Send chat message" : "Send tool command"));
        ApplyComposerEnabled();
        UpdateEmptyChat();
        ApplyChatActions();
    }

    private void ApplyChatCapability()
    {
        var configured = _chat.IsConfigured;
        MissingKeyState.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
        ChatScroll.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
        if (!configured)
        {
            // A stale error has nothing to point at while chat is unconfigured.
            ChatErrorBar.IsOpen = false;
        }

        ApplyComposerEnabled();
        UpdateEmptyChat();
        RenderHostedBar();
        RenderPendingTurn();
        ApplyChatActions();
    }

    // New chat and chat history exist only on the Chat tab, and only while nothing is
    // in flight.
    private void ApplyChatActions()
    {
        if (ChatActions is null)
        {
            return;
        }

        ChatActions.Visibility = _chatTab ? Visibility.Visible : Visibility.Collapsed;
        var idle = _chat.IsConfigured && !_chatBusy;
        SetActionEnabled(NewChatButton, idle && _chat.CanStartNewChat);
        SetActionEnabled(HistoryButton, idle && _chat.CanSwitchChat);
    }

    private static void SetActionEnabled(Button button, bool enabled)
    {
        button.IsEnabled = enabled;
        // Dimmed, not hidden.
        button.Opacity = enabled ? 1.0 : 0.55;
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        if (!_chat.NewChat())
        {
            return;
        }

        AfterChatMoved();
        InputBox.Focus(FocusState.Programmatic);
    }

    // A chat that changed under the view: a dead error from the old chat is not its
    // error, and the draft carries over by design.
    private void AfterChatMoved()
    {
        ChatErrorBar.IsOpen = false;
        ApplyChatCapability();
        RenderChat();
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Opening the list always starts disarmed, so a delete armed earlier needs a fresh first
        // click.
        _armedDelete = null;
        // Built fresh on open, so a turn that ran since the last look is already in it.
        var body = new StackPanel();
        var flyout = DalrenorMenu.Popover(body, out var scroller, true);
        flyout.Closed += (_, _) =>
        {
            _armedDelete = null;
            // Only clears the field if it still points at this flyout. A newer flyout may already
            // have replaced it.
            if (ReferenceEquals(_historyFlyout, flyout))
            {
                _historyFlyout = null;
            }
        };
        _historyFlyout = flyout;
        FillHistory(body);
        DalrenorMenu.ShowPopover(flyout, HistoryButton, scroller, PopoutSide.Bottom, PopoutAlignment.Start);
    }

    // Rebuilt in place after a delete, so the armed row can stay on screen for its
    // confirming click.
    private void FillHistory(StackPanel body)
    {
        body.Children.Clear();
        body.Children.Add(DalrenorMenu.Heading("Chats in this project"));
        Button? focus = null;
        var now = DateTimeOffset.Now;
        foreach (var entry in _chat.History())
        {
            body.Children.Add(HistoryRow(body, entry, now, ref focus));
        }
        // Focus goes to the armed delete button, so its confirming press can come from the
        // keyboard.
        focus?.Focus(FocusState.Programmatic);
    }

    // Open is one target; delete is a sibling button so a destructive action
    // never hides inside the click that opens something. Delete turns the row
    // into its own two-click confirmation.
    private FrameworkElement HistoryRow(
        StackPanel body,
        ChatHistoryEntry entry,
        DateTimeOffset now,
        ref Button? focus)
    {
        var age = ChatSessionLibrary.RelativeTime(entry.UpdatedAt, now);
        var text = new StackPanel { Spacing = 2 };
        text.Margin = new Thickness(0, 6, 0, 6);
        text.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 13,
            FontWeight = entry.IsCurrent ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        text.Children.Add(new TextBlock { Text = age, FontSize = 11, Foreground = AppTheme.Text.TertiaryBrush });
        var open = DalrenorMenu.SelectRow(text, entry.IsCurrent,
            entry.IsCurrent ? $"{entry.Title}, {age}, open now" : $"{entry.Title}, {age}");
        ToolTipService.SetToolTip(open, entry.IsCurrent ? "This chat is open" : "Open this chat");
        open.Click += (_, _) =>
        {
            _historyFlyout?.Hide();
            if (!entry.IsCurrent && _chat.OpenChat(entry.Id))
            {
                AfterChatMoved();
            }
        };

        var line = new Grid { ColumnSpacing = AppTheme.Spacing.Xs };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(open);
        if (!entry.CanDelete)
        {
            return line;
        }

        // Only one row can be armed at a time. Arming another row disarms the first when the list
        // rebuilds.
        var armed = _armedDelete == entry.Id;
        var deleteButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Padding = armed ? AppTheme.Padding.SmXxs : AppTheme.Padding.Xs,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            BorderThickness = new Thickness(0),
            Background = armed
                ? AppTheme.Status.ErrorBrush
                : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Content = armed
                ? new TextBlock { Text = "Delete", FontSize = 11, Foreground = AppTheme.Text.PrimaryBrush }
                : new FluentIcon { Icon = Icons.Delete, Width = 14, Height = 14, Fill = AppTheme.Text.TertiaryBrush },
        };
        if (armed)
        {
            KeepBackground(deleteButton, AppTheme.Status.ErrorBrush);
        }

        Grid.SetColumn(deleteButton, 1);
        AutomationProperties.SetName(
            deleteButton,
            armed ? $"Confirm delete chat {entry.Title}" : $"Delete chat {entry.Title}");
        ToolTipService.SetToolTip(
            deleteButton,
            armed ? "Click again to delete this chat for good" : "Delete from history");
        deleteButton.Click += (_, _) =>
        {
            if (armed)
            {
                DeleteFromHistory(entry);
            }
            else
            {
                _armedDelete = entry.Id;
            }

            // Rebuilt after both clicks. After arming, the row shows its confirm state. After
            // deleting, the row is gone. The armed button takes focus.
            FillHistory(body);
        };
        if (armed)
        {
            focus = deleteButton;
        }

        line.Children.Add(deleteButton);
        return line;
    }

    // Keeps the armed background through hover and press.
    private static void KeepBackground(Button button, Brush brush)
    {
        button.Resources["ButtonBackgroundPointerOver"] = brush;
        button.Resources["ButtonBackgroundPressed"] = brush;
    }

    // A failed delete is named rather than swallowed: a locked file or a
    // read-only folder.
    private void DeleteFromHistory(ChatHistoryEntry entry)
    {
        _armedDelete = null;
        try
        {
            _chat.DeleteChat(entry.Id);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or UnauthorizedAccessException)
        {
            ChatErrorBar.Title = "Could not delete the chat";
            ChatErrorBar.Message =
                "Its saved file is in use or read-only. Close anything using the project folder and try again.";
            ChatErrorBar.IsOpen = true;
        }
    }

    // While a send runs, the button becomes Cancel (always enabled).
    private void ApplyComposerEnabled()
    {
        if (Busy)
        {
            InputBox.IsEnabled = false;
            // Stays enabled while busy because it has become the Cancel button.
            SendButton.IsEnabled = true;
            return;
        }

        var canUse = !_chatTab || _chat.IsConfigured;
        InputBox.IsEnabled = canUse;
        // Chat cannot send while another conversation holds a turn. That turn is run or discarded
        // from the pending bar first.
        SendButton.IsEnabled = canUse && (!_chatTab || !_chat.HasForeignPendingTurn);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenAccount_Click(object sender, RoutedEventArgs e)
    {
        OpenAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    private void FocusComposer_Click(object sender, RoutedEventArgs e)
    {
        InputBox.Focus(FocusState.Programmatic);
    }

    // Switches to Tools and focuses the composer.
    private void UseTools_Click(object sender, RoutedEventArgs e)
    {
        SelectTab(chat: false);
        InputBox.Focus(FocusState.Programmatic);
    }

    private void SuggestionChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string text } && !string.IsNullOrWhiteSpace(text))
        {
            PrefillChat(text);
        }
    }

    // Reports the HTTP MCP state: running, turned off, or failed to bind.
    private static string StartupBanner()
    {
        if (App.McpHttpRunning && App.McpEndpoint is { } endpoint)
        {
            return $"Tools CLI ready. Same tools as HTTP MCP at {endpoint} — not a chat model. Connect Claude, Codex, Antigravity, Grok Build or any MCP client (Help → MCP Instructions).\n" +
                   "Try: help · get_timeline · get_projects · undo · redo";
        }

        if (!App.McpPreferenceEnabled)
        {
            return "Tools CLI ready. HTTP MCP is off (Settings → MCP). In-process tools still work.\n" +
                   "Try: help · get_timeline · get_projects · undo · redo";
        }

        return App.McpStartError is { } error
            ? $"Tools CLI ready. In-process MCP tools for this editor. HTTP 127.0.0.1:{McpDefaults.Port} failed to bind ({error}).\n" +
              "Try: help · get_timeline · get_projects · undo · redo"
            : "Tools CLI ready. In-process MCP tools for this editor — not a chat model.\n" +
              "Try: help · get_timeline · get_projects · undo · redo";
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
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
        // Shift+Enter falls through, and the multi-line box inserts a newline. A plain Enter
        // sends.
        if (e.Key != VirtualKey.Enter ||
            InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down))
        {
            return;
        }

        // Marked handled even while busy, so Enter never adds a newline to a disabled draft.
        e.Handled = true;
        if (Busy)
        {
            return;
        }

        if (_chatTab) SendChat();
        else SendTool();
    }

    private void CancelInFlight()
    {
        if (_chatTab)
        {
            // Only the active conversation's local loop observes this; the user's
            // draft stays in the composer so cancelled text is never lost.
            _sendGeneration++;
            _chat.Cancel();
            SetBusy(_chat.IsBusy);
            ShowChatError("Cancelled.");
            return;
        }

        // Background task keeps running; ignoring the result avoids appending to a UI the
        // user has already moved past, and lets them edit their draft safely.
        _toolSendId = 0;
        ApplyBusy();
        AppendToolsAssistant("Cancelled.", error: true);
    }

    private string Draft => (InputBox.Text ?? "").ReplaceLineEndings("\n");

    // Shows a held turn from another conversation, with its run and discard choices.
    private void RenderPendingTurn()
    {
        if (PendingTurnBar is null)
        {
            return;
        }

        var pending = _chatTab ? _chat.ForeignPendingTurn() : null;
        PendingTurnBar.IsOpen = pending is not null;
        if (pending is null)
        {
            return;
        }

        PendingTurnBar.Message = $"{pending.Model} · {pending.Effort} · {pending.Hold}";
        PendingTurnMessage.Text = pending.Message.Length > 0
            ? "“" + pending.Message + "”"
            : "It holds no message text.";
        var note = string.Join(" ", new[] { pending.Note, pending.RunBlocked }
            .Where(s => !string.IsNullOrEmpty(s)));
        PendingTurnNote.Text = note;
        PendingTurnNote.Visibility = note.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        RunPendingButton.IsEnabled = pending.CanRun && !_chatBusy;
        DiscardPendingButton.IsEnabled = !_chatBusy;
    }

    private async void DiscardPending_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy)
        {
            return;
        }

        ChatErrorBar.IsOpen = false;
        // A later cancel or discard bumps the generation again, which tells this call that it no
        // longer owns the busy flag or the error bar.
        _sendGeneration++;
        var generation = _sendGeneration;
        SetBusy(true);
        try
        {
            await _chat.DiscardPendingAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            if (generation == _sendGeneration)
            {
                ShowChatError(ex.Message);
            }
        }
        finally
        {
            // A send may have started while cancel was in flight; it owns the busy flag.
            if (generation == _sendGeneration)
            {
                SetBusy(_chat.IsBusy);
            }
            ApplyChatCapability();
            RenderChat();
        }
    }

    // Asks before a tool runs. A closed panel refuses to ask; cancellation hides the
    // dialog and the answer is no.
    private async Task<AgentToolApproval?> AskConsentAsync(
        AgentToolConsentRequest request,
        CancellationToken cancellationToken)
    {
        // Throwing, rather than returning null, tells the agent that no one was asked, as opposed
        // to the user refusing.
        if (!_loaded || XamlRoot is null)
        {
            throw new InvalidOperationException("the agent panel is closed");
        }

        // Checked before the dialog is built, so a request cancelled while queued never flashes a
        // dialog.
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = request.Title;
        dialog.Content = AgentConsentContent.Build(
            request,
            "The agent asked to do this. It runs only if you allow it, and only this once.");
        dialog.PrimaryButtonText = request.Action;
        dialog.CloseButtonText = "Don't allow";
        // A stray Enter must not allow the tool.
        dialog.DefaultButton = ContentDialogButton.Close;
        using var registration = cancellationToken.Register(
            () => DispatcherQueue.TryEnqueue(dialog.Hide));
        // A Primary result that arrives after cancellation still counts as no. Approval needs both
        // the click and a live token.
        return await dialog.ShowAsync() == ContentDialogResult.Primary &&
            !cancellationToken.IsCancellationRequested
                ? new AgentToolApproval(request.Id)
                : null;
    }

    // A withdrawn submission puts its text back in front of the draft, unless the
    // draft already holds it.
    private void RestoreDraft(string withdrawn)
    {
        // For example, with the draft "b" and the withdrawn "a", the draft becomes "a\nb". If "b"
        // already contains "a", it stays as it is. The existing draft is trimmed either way.
        var existing = ChatDraft.ReplaceLineEndings("\n").Trim();
        if (!existing.Contains(withdrawn, StringComparison.Ordinal))
        {
            ChatDraft = existing.Length == 0 ? withdrawn : withdrawn + "\n" + existing;
        }
    }

    // Best-effort while the chat already has the results; keeps an expired session from
    // making a completed turn look failed.
    private async void RefreshBalanceAfterTurn()
    {
        try
        {
            await AccountSessionService.Current.RefreshBalanceAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // The last known balance stays on screen.
        }

        UpdateHostedEstimate();
    }

    // Returning false means "stop here": no credits are held and the draft stays in
    // the textbox, so nobody's words vanish.
    private async Task<bool> ConfirmHoldAsync(string message)
    {
        if (XamlRoot is null)
        {
            return false;
        }

        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = "Hold more credits?";
        dialog.Content = message;
        dialog.PrimaryButtonText = "Continue";
        dialog.CloseButtonText = "Don't send";
        // Focusing Continue would send on a stray Enter, which is exactly what this
        // confirmation exists to interrupt.
        dialog.DefaultButton = ContentDialogButton.Close;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void SendTool()
    {
        var text = Draft.Trim();
        if (string.IsNullOrEmpty(text) || ToolsBusy)
        {
            return;
        }

        // The draft is cleared and echoed before parsing, so a parse error shows under the command
        // that caused it.
        InputBox.Text = "";
        AppendToolsUser(text);

        string toolCommand;
        JsonObject args;
        try
        {
            (toolCommand, args) = ParseCommand(text);
        }
        catch (Exception ex)
        {
            AppendToolsAssistant(ex.Message, error: true);
            ShowChatError(ex.Message);
            return;
        }

        if (toolCommand is "help")
        {
            AppendToolsAssistant(
                "Commands (tool dispatcher, not an LLM):\n" +
                "  help\n" +
                "  get_timeline\n" +
                "  get_projects\n" +
                "  undo / redo\n" +
                "  tool <name> {json-args}\n" +
                "Any bare tool name with no args is invoked empty.\n" +
                "Cancel stops waiting for the current tool; work already started may finish in the background.");
            return;
        }

        // Ids only grow and start at 1, and 0 means idle. A cancelled run's id can never match a
        // later run, so its late result is dropped.
        var sendId = ++_lastToolSendId;
        _toolSendId = sendId;
        ApplyBusy();

        try
        {
            var result = await Task.Run(() => ToolExecutor.Execute(toolCommand, args)).ConfigureAwait(true);
            if (_toolSendId == sendId)
            {
                AppendToolsResult(result);
                // Announce the failure while the Tools tab is in view.
                if (result.IsError && !_chatTab)
                {
                    // Only text blocks are joined. Image blocks carry no readable text for the
                    // error bar.
                    ShowChatError(string.Join("\n", result.Content.Where(c => !IsToolImage(c)).Select(c => c.Text)));
                }
            }

            // The tool ran even if the reader stopped waiting for it.
            if (IsMutationTool(toolCommand))
            {
                ToolsMutated?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            if (_toolSendId != sendId)
            {
                return;
            }

            AppendToolsAssistant(ex.Message, error: true);
            if (!_chatTab)
            {
                ShowChatError(ex.Message);
            }
        }
        finally
        {
            // Only the run that still owns the slot clears it. A disowned run must not mark a
            // newer run as finished.
            if (_toolSendId == sendId)
            {
                _toolSendId = 0;
                ApplyBusy();
            }
        }
    }

    private void SetBusy(bool busy)
    {
        _chatBusy = busy;
        ApplyBusy();
    }

    // While a request is in flight the send button becomes Cancel, so the reader can
    // always get back, and a busy overlay follows after a short delay.
    private void ApplyBusy()
    {
        var busy = Busy;
        SendButton.Content = busy ? "Cancel" : "Send";
        ApplyTabChrome();
        ToolTipService.SetToolTip(
            SendButton,
            busy
                ? "Stop waiting for this request"
                : (_chatTab ? "Send chat message" : "Send tool command"));
        if (busy)
        {
            ArmBusyOverlay();
        }
        else
        {
            HideBusyOverlay();
        }

        // The held-turn buttons follow the busy flag.
        RenderPendingTurn();
    }

    private void ArmBusyOverlay()
    {
        _busyDelay ??= DispatcherQueue.CreateTimer();
        _busyDelay.Interval = TimeSpan.FromMilliseconds(BusyOverlayDelayMs);
        _busyDelay.IsRepeating = false;
        // Removed before being added, so arming the timer again never stacks a second handler.
        _busyDelay.Tick -= OnBusyDelayTick;
        _busyDelay.Tick += OnBusyDelayTick;
        _busyDelay.Start();
    }

    private void OnBusyDelayTick(DispatcherQueueTimer sender, object args)
    {
        // The request may have finished within the delay. Short requests then never show the
        // overlay.
        if (!Busy)
        {
            return;
        }

        ChatBusyLabel.Text = _chatTab ? "Waiting…" : "Running tool…";
        ChatBusyOverlay.Visibility = Visibility.Visible;
        ChatBusyRing.IsActive = true;
    }

    private void HideBusyOverlay()
    {
        _busyDelay?.Stop();
        ChatBusyOverlay.Visibility = Visibility.Collapsed;
        ChatBusyRing.IsActive = false;
    }

    private void UpdateEmptyChat()
    {
        if (EmptyChatState is null)
        {
            return;
        }

        // Shows only when nothing is rendered. RenderChat must clear and refill ChatHost before
        // this runs.
        var show = _chatTab && _chat.IsConfigured && !_chatBusy && ChatHost.Children.Count == 0;
        EmptyChatState.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // Every tool but these read-only ones may change the project.
    private static bool IsMutationTool(string name) =>
        name is not ("get_timeline" or "get_projects" or "get_project" or "list_tools" or "inspect_timeline" or "help");

    private static (string Tool, JsonObject Args) ParseCommand(string text)
    {
        // undo and redo match case-insensitively and are normalised. Other names pass through with
        // their case as typed.
        if (text.Equals("undo", StringComparison.OrdinalIgnoreCase))
        {
            return ("undo", new JsonObject());
        }

        if (text.Equals("redo", StringComparison.OrdinalIgnoreCase))
        {
            return ("redo", new JsonObject());
        }

        if (text.StartsWith("tool ", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the five characters of "tool ". For example, "tool split_clip {\"at\":3}"
            // gives name split_clip and args {"at":3}.
            var body = text[5..].Trim();
            var sep = body.IndexOfAny(new[] { ' ', '\t', '\n' });
            if (sep < 0)
            {
                return (body, new JsonObject());
            }

            var name = body[..sep];
            var rest = body[(sep + 1)..].Trim();
            // JSON that parses to a non-object, such as an array or number, becomes empty args.
            // Malformed JSON throws JsonException, which SendTool shows as the error.
            var jsonArgs = string.IsNullOrEmpty(rest) ? new JsonObject() : (JsonNode.Parse(rest) as JsonObject ?? new JsonObject());
            return (name, jsonArgs);
        }

        var brace = text.IndexOf('{');
        // Requires brace > 0, so a line that starts with "{" has no name and falls through to the
        // bare-word split. For example, "set_volume {\"level\":0.5}" gives name "set_volume".
        if (brace > 0)
        {
            var name = text[..brace].Trim();
            var jsonArgs = JsonNode.Parse(text[brace..]) as JsonObject ?? new JsonObject();
            return (name, jsonArgs);
        }

        // Only the first word is kept: "get_timeline extra" runs get_timeline with empty args.
        return (text.Split(' ', 2)[0], new JsonObject());
    }

    // Rebuilds the transcript from the controller's session. Tool calls show their name;
    // tool results show a short trace. The session is the source of truth.
    private void RenderChat()
    {
        ChatHost.Children.Clear();
        var session = _chat.Session;
        // Skill reads show as readings, and their results as a short receipt.
        var readingIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in session.Messages)
        {
            if (message.Role == AgentMessageRole.System)
            {
                continue;
            }

            foreach (var block in message.Blocks)
            {
                switch (block.Kind)
                {
                    case "text":
                        if (!string.IsNullOrEmpty(block.Text))
                        {
                            AppendChatBubble(ChatHost, block.Text, user: message.Role == AgentMessageRole.User);
                        }
                        break;
                    case "toolUse":
                        var reading = block.Name == "read_skill" ? SkillId(block.Input) : null;
                        if (reading is not null && block.Id is not null)
                        {
                            readingIds.Add(block.Id);
                        }
                        AppendChatBubble(ChatHost,
                            reading is null ? $"tool {block.Name}" : $"Reading skill {reading}",
                            user: false, error: false, receipt: true);
                        break;
                    case "toolResult":
                        var resultText = block.Content?.FirstOrDefault(c => c.Kind == "text")?.Text ?? "";
                        // Error results keep their real text, so a failed skill read still shows
                        // why it failed.
                        if (block.IsError != true
                            && block.ToolUseId is { } toolUseId
                            && readingIds.Contains(toolUseId))
                        {
                            resultText = "skill loaded";
                        }
                        // Traces are cut at 280 characters with an ellipsis, so one large tool
                        // result cannot flood the transcript.
                        var trace = resultText.Length > 280 ? resultText[..280] + "…" : resultText;
                        AppendChatBubble(ChatHost,
                            (block.IsError == true ? "tool error: " : "tool result: ") + trace,
                            user: false, error: block.IsError == true, receipt: true);
                        break;
                }
            }
        }

        // Enqueued so the scroll runs after layout. ScrollableHeight then includes the bubbles
        // just added.
        DispatcherQueue.TryEnqueue(() => ChatScroll.ChangeView(null, ChatScroll.ScrollableHeight, null));
        UpdateEmptyChat();
    }

    // The skill a read_skill call names, if it is a valid skill name. Anything else
    // renders as the plain tool receipt.
    private static string? SkillId(string input)
    {
        try
        {
            // Blank input is treated as "{}". An id that is not a JSON string fails TryGetValue,
            // and the call renders as a plain tool receipt.
            var id = (JsonNode.Parse(string.IsNullOrWhiteSpace(input) ? "{}" : input) as JsonObject)?["id"] as JsonValue;
            return id is not null && id.TryGetValue(out string? value) && SkillDocument.IsValidName(value)
                ? value
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // Shows failure text in the error bar.
    private void ShowChatError(string text)
    {
        // Not a failure: the stop buttons and a withdrawn submission announce
        // through this path, and an error bar over "Cancelled." contradicts it.
        if (string.Equals(text, "Cancelled.", StringComparison.Ordinal))
        {
            ChatErrorBar.IsOpen = false;
            return;
        }

        ChatErrorBar.Title = "Request failed";
        // Cut at 280 characters, the same limit as transcript traces.
        var detail = text.Length > 280 ? text[..280] + "…" : text;
        // The settings hint is added only when chat does not use the hosted service.
        ChatErrorBar.Message = _chatTab
            ? detail + (_chat.UsesHosted ? "" : " Open Settings → AI Chat to verify the key and endpoint.")
            : detail + " Try help, or check the tool name and JSON arguments.";
        ChatErrorBar.IsOpen = true;
    }

    // --- Tools log rendering ---

    private void AppendToolsUser(string text)
    {
        AppendChatBubble(ToolsHost, text, user: true);
    }

    private void AppendToolsAssistant(string text, bool error = false)
    {
        AppendChatBubble(ToolsHost, text, user: false, error: error);
    }

    private void AppendToolsSystem(string text)
    {
        AppendChatBubble(ToolsHost, text, user: false, error: false);
    }

    private void AppendChatBubble(
        Panel host,
        string text,
        bool user,
        bool error = false,
        bool receipt = false)
    {
        AppendBubble(host, BubbleText(text, user, error, receipt), user, error);
    }

    private void AppendBubble(Panel host, UIElement content, bool user, bool error)
    {
        var bubble = new Border
        {
            Background = error
                ? AppTheme.Status.ErrorBrush
                : user ? AppTheme.Background.ProminentBrush : AppTheme.Background.RaisedBrush,
            CornerRadius = new CornerRadius(6),
            Padding = AppTheme.Padding.MdSmMd,
            HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = BubbleMaxWidth,
            Child = content,
        };
        host.Children.Add(bubble);
        // The Tools log is an append-only log: keep the newest row visible, as the
        // chat transcript does (RenderChat scrolls its own ScrollViewer).
        if (ReferenceEquals(host, ToolsHost))
        {
            ScrollToolsToEnd();
        }
    }

    private static TextBlock BubbleText(string text, bool user, bool error, bool receipt) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = receipt ? 11 : 12,
        Foreground = error
            ? AppTheme.Text.PrimaryBrush
            : receipt ? AppTheme.Text.TertiaryBrush : AppTheme.Text.SecondaryBrush,
        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily(receipt || !user ? "Consolas" : "Segoe UI"),
        IsTextSelectionEnabled = true,
    };

    private void ScrollToolsToEnd()
    {
        DispatcherQueue.TryEnqueue(() => ToolsScroll.ChangeView(null, ToolsScroll.ScrollableHeight, null));
    }

    // Only declared MCP image blocks here. Tool result bodies are display strings, not
    // markup.
    private static bool IsToolImage(TextContent block) => block.Type == "image";

    private void AppendToolsResult(ToolCallResult result)
    {
        var error = result.IsError == true;

        // String-only results keep the original single text bubble unchanged.
        if (!result.Content.Any(IsToolImage))
        {
            var resultText = string.Join("\n", result.Content.Select(c => c.Text));
            AppendToolsAssistant(error ? "Error:\n" + resultText : resultText, error);
            return;
        }

        var stack = new StackPanel { Spacing = 6 };
        var text = new List<string>();

        // Consecutive text blocks join into one bubble; each image is its own frame between
        // the texts around it, so the response reads in its original order.
        void FlushText()
        {
            if (text.Count == 0)
            {
                return;
            }

            var joined = string.Join("\n", text);
            text.Clear();
            // Empty texts joined together produce nothing, so no blank bubble is added.
            if (joined.Length > 0)
            {
                stack.Children.Add(BubbleText(joined, user: false, error: error, receipt: false));
            }
        }

        if (error)
        {
            // Placed first in the text buffer, so "Error:" leads the first text bubble ahead of
            // any image.
            text.Add("Error:");
        }

        var number = 0;
        foreach (var block in result.Content)
        {
            if (!IsToolImage(block))
            {
                text.Add(block.Text);
                continue;
            }

            FlushText();
            stack.Children.Add(ToolImage(block, ++number, error));
        }

        FlushText();
        AppendBubble(ToolsHost, stack, user: false, error: error);
    }

    // Each image gets its own slot, which an error message replaces if it cannot be shown.
    private FrameworkElement ToolImage(TextContent block, int number, bool error)
    {
        var slot = new Grid();
        var image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(image, $"Tool image {number}");
        slot.Children.Add(image);
        // Not awaited. The slot is returned at once and filled in later, and LoadToolImageAsync
        // catches its own failures into the slot.
        LoadToolImageAsync(slot, image, block.Data, number, error);
        return slot;
    }

    // Decodes at no more than the bubble's width, or the PNG's own width when smaller.
    private async Task LoadToolImageAsync(Grid slot, Image image, string? base64, int number, bool error)
    {
        try
        {
            var bytes = Convert.FromBase64String(base64 ?? "");
            if (bytes.Length == 0)
            {
                // Empty or missing data counts as a decode failure, so the slot shows the error
                // text instead of a blank frame.
                throw new FormatException("The image block carries no data.");
            }

            // The header only caps the request: an image never renders wider than its
            // declared size.
            var declaredWidth = PngWidth(bytes) ?? ToolImageMaxWidth;
            // Clamped to between 1 and the bubble's inner width. A 200-pixel-wide PNG decodes at
            // 200. A wider one, or a non-PNG with no readable width, decodes at ToolImageMaxWidth.
            var width = Math.Max(1, Math.Min(ToolImageMaxWidth, declaredWidth));
            var source = new BitmapImage
            {
                DecodePixelType = DecodePixelType.Logical,
                DecodePixelWidth = (int)Math.Round(width),
            };
            using (var stream = new InMemoryRandomAccessStream())
            {
                using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detached before the writer is disposed. Disposing an attached writer would
                    // close the stream before the bitmap reads it.
                    writer.DetachStream();
                }

                // Rewinds so SetSourceAsync decodes from the first byte.
                stream.Seek(0);
                await source.SetSourceAsync(stream);
            }

            // A later decode failure swaps in the error text.
            image.ImageFailed += (_, _) => ShowToolImageError(slot, number, error);
            image.Width = width;
            image.Source = source;
            ScrollToolsToEnd();
        }
        catch (Exception)
        {
            ShowToolImageError(slot, number, error);
        }
    }

    private static void ShowToolImageError(Grid slot, int number, bool error)
    {
        var message = new TextBlock
        {
            Text = $"Tool image {number} could not be shown: Dalrenor could not decode it.",
            FontSize = 11,
            Foreground = error ? AppTheme.Text.PrimaryBrush : AppTheme.Status.ErrorBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetName(message, message.Text);
        slot.Children.Clear();
        slot.Children.Add(message);
    }

    // PNG stores its width big-endian in bytes 16..20 of its IHDR. Anything else
    // returns null and the slot renders at the panel width.
    private static double? PngWidth(byte[] png)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // The width sits at bytes 16 to 19, so at least 24 bytes are required before reading. The
        // first 8 bytes must match the fixed PNG signature.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature))
        {
            return null;
        }

        var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4));
        // A width of zero, or one above 100,000, counts as unreadable and falls back to the panel
        // width.
        return width is > 0 and <= 100_000 ? width : null;
    }

    // --- Hosted-chat picker row ---

    // Model and effort pickers for hosted chat. Items are rebuilt only when the
    // picker's entries change.
    private void RenderHostedBar()
    {
        if (HostedChatBar is null)
        {
            return;
        }

        // If either popup is open, the whole render is skipped and only flagged.
        // OnHostedDropDownClosed replays it.
        if (HostedModelBox.IsDropDownOpen || HostedEffortBox.IsDropDownOpen)
        {
            // Rebuilding under an open popup would dismiss it, so the refresh comes
            // back when the reader's last drop-down closes.
            _hostedRenderDeferred = true;
            return;
        }

        // Chat configured with a user's own key shows no hosted bar.
        var showBar = _chatTab && _chat.UsesHosted && _chat.IsConfigured;
        HostedChatBar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
        if (!showBar)
        {
            return;
        }

        // The pickers lock while a turn runs or a hosted turn is held, so the held turn keeps the
        // choices it was priced with.
        var controlsEnabled = !_chat.IsBusy && !_chat.HasPendingHostedTurn;
        HostedModelBox.IsEnabled = controlsEnabled;
        HostedEffortBox.IsEnabled = controlsEnabled;

        // Set inside try/finally, so an exception while rebuilding cannot leave the pickers
        // permanently muted.
        _syncingHosted = true;
        try
        {
            var model = _chat.SelectedProfile();
            // The controller has already resolved the selection; the pickers only
            // restate it.
            var models = new List<HostedPickerEntry>();
            foreach (var (vendor, catalogModels) in HostedModelNames.Grouped(_chat.Catalog?.Models ?? []))
            {
                models.Add(new HostedPickerEntry(null, vendor, Header: true));
                models.AddRange(catalogModels.Select(model => new HostedPickerEntry(
                    model.Id,
                    HostedModelNames.Label(model))));
            }
            SyncHostedItems(HostedModelBox, models, model?.Id, StringComparison.Ordinal);

            if (model is not null)
            {
                var efforts = model.Efforts.Select(effort => new HostedPickerEntry(
                    effort,
                    AgentChatController.EffortLabel(effort))).ToList();
                SyncHostedItems(
                    HostedEffortBox,
                    efforts,
                    _chat.EffortFor(model),
                    StringComparison.OrdinalIgnoreCase);

                // Reasoning can be switched off only on models that offer an off effort.
                HostedReasoningSwitch.IsOn = model.OffEfforts.Length == 0
                    || _chat.Session.Hosted?.ReasoningEnabled != false;
                HostedReasoningSwitch.IsEnabled = controlsEnabled && model.OffEfforts.Length > 0;
            }

            HostedReasoningRow.Visibility = model?.OffEfforts is { Length: > 0 }
                ? Visibility.Visible
                : Visibility.Collapsed;

            UpdateHostedEstimate();
            // The controller's status comes first, then the last settled charge, then
            // the standing note.
            HostedChargeText.Text = !string.IsNullOrWhiteSpace(_chat.HostedStatus)
                ? _chat.HostedStatus!
                : _chat.LastChargeCredits is { } charged
                    ? $"Last settled charge {charged} credits."
                    : "Unused credits return when a request finishes. Cancel can still charge credits already used.";
        }
        finally
        {
            _syncingHosted = false;
        }
    }

    private void UpdateHostedEstimate()
    {
        if (HostedChatBar is null ||
            HostedChatBar.Visibility != Visibility.Visible)
        {
            return;
        }

        // A catalog error takes the estimate line.
        if (!string.IsNullOrWhiteSpace(_chat.CatalogError))
        {
            HostedEstimateText.Text = _chat.CatalogError;
            return;
        }

        // A catalog without estimated holds cannot price a turn.
        if (_chat.Catalog is { } catalog && catalog.BillingPolicy?.EstimatedHolds != true)
        {
            HostedEstimateText.Text = "Hosted chat is unavailable until the service update finishes.";
            return;
        }

        var balanceText = AccountSessionService.Current.Balance is { } balance
            ? HostedApiErrors.Credits(balance.Available) + " credits available."
            : AccountSessionService.Current.BalanceError ?? "Balance not loaded yet.";

        var text = ChatDraft.ReplaceLineEndings("\n");
        // A blank draft gets no estimate, and the line shows only the balance.
        var estimate = string.IsNullOrWhiteSpace(text)
            ? null
            : _chat.DraftEstimate(text);

        HostedEstimateText.Text = estimate is { } bounds
            ? $"Est. {HostedEstimate.Range(bounds.Item1, bounds.Item2)} credits. {balanceText}"
            : balanceText;
    }

    // Re-prices the chat draft on each edit.
    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_chatTab)
        {
            UpdateHostedEstimate();
        }
    }

    private void HostedModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHosted)
        {
            return;
        }

        // Headings are inert entries; if one is ever selected, snap back rather than
        // committing a profile that does not exist.
        if (HostedModelBox.SelectedItem is ComboBoxItem { Tag: null })
        {
            // Re-rendering after this handler returns snaps the selection back to the controller's
            // choice, without reentering the selection change that is running now.
            DispatcherQueue.TryEnqueue(RenderHostedBar);
            return;
        }

        CommitHostedChoices();
    }

    private void HostedEffort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncingHosted)
        {
            CommitHostedChoices();
        }
    }

    private void HostedReasoning_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_syncingHosted)
        {
            CommitHostedChoices();
        }
    }

    // The bar re-renders after committing: the effort menu, the estimate and the
    // charge line depend on the choice.
    private void CommitHostedChoices()
    {
        // A heading or an empty picker yields a null tag, and the controller receives null.
        var modelId = (HostedModelBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var reasoning = (HostedEffortBox.SelectedItem as ComboBoxItem)?.Tag as string;
        _chat.ApplyHostedChoices(
            modelId,
            reasoning,
            HostedReasoningSwitch.IsOn);
        // Deferred so the render runs after the combo has finished its own selection change. The
        // render then re-reads the controller's resolved choice.
        DispatcherQueue.TryEnqueue(RenderHostedBar);
    }

    // Applies a refresh deferred by the picker row's open drop-down.
    private void OnHostedDropDownClosed()
    {
        if (!_hostedRenderDeferred)
        {
            return;
        }

        _hostedRenderDeferred = false;
        DispatcherQueue.TryEnqueue(RenderHostedBar);
    }

    private static void SyncHostedItems(
        ComboBox box,
        IReadOnlyList<HostedPickerEntry> entries,
        string? selectedTag,
        StringComparison comparison)
    {
        // The combo is rebuilt only when the count, order, tag, label or heading flag differs.
        // Refreshing an unchanged catalog leaves its items and selection untouched.
        var current = box.Items.Count == entries.Count;
        for (var i = 0; current && i < entries.Count; i++)
        {
            current =
                box.Items[i] is ComboBoxItem item &&
                string.Equals(item.Tag as string, entries[i].Tag, StringComparison.Ordinal) &&
                string.Equals(item.Tag is null ? AutomationProperties.GetName(item) : item.Content as string, entries[i].Label, StringComparison.Ordinal) &&
                (item.Tag is null) == entries[i].Header;
        }

        if (!current)
        {
            box.Items.Clear();
            foreach (var entry in entries)
            {
                box.Items.Add(entry.Header
                    ? DalrenorMenu.ComboHeading(entry.Label, box.Items.Count == 0)
                    : new ComboBoxItem
                    {
                        Content = entry.Label,
                        Tag = entry.Tag,
                    });
            }
        }

        ComboBoxItem? found = null;
        foreach (ComboBoxItem item in box.Items)
        {
            // Headings have no string tag, so they are never selected. A null or unmatched
            // selectedTag leaves found null and clears the selection.
            if (item.Tag is string tag && string.Equals(tag, selectedTag, comparison))
            {
                found = item;
                break;
            }
        }

        // Assigned only on change, so an unchanged selection raises no SelectionChanged.
        if (!ReferenceEquals(box.SelectedItem, found))
        {
            box.SelectedItem = found;
        }
    }
}
