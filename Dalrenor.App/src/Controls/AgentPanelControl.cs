/*
 * Runs the assistant panel's chat and tool-console views: typed console commands are parsed
 * locally and executed off the UI thread, and chat sessions are redrawn whole from the session's
 * message list. Both views append styled bubbles to their own host panels, and tool results may
 * mix text with asynchronously decoded images. A shared busy state, drawn from the chat flag and
 * the current tool send, drives the Send/Cancel button and a busy overlay that appears only after
 * a short delay. Errors are shown as transcript bubbles and in an info bar with a hint that
 * depends on the active tab. A cost dialog can switch the chat to a local or custom provider
 * instead of hosted credits.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent;
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    /// <summary>A host withdraw returns the caller's own unsent text. If they've already typed a replacement, queue
    /// it behind theirs instead of overwriting it.</summary>
    private void RestoreDraft(string withdrawn)
    {
        // Line endings are normalized and the draft trimmed first, so a withdrawn text already
        // inside the typed draft is found even when the draft's line endings differ.
        var typed = ChatDraft.ReplaceLineEndings("\n").Trim();
        // The draft is left untouched when it already holds the withdrawn text, so a repeated
        // restore never duplicates it.
        if (typed.Contains(withdrawn, StringComparison.Ordinal)) return;
        // Withdrawn text goes first and the newer typing after it: withdrawn "a" with typed "b"
        // becomes "a\nb", and an empty draft becomes just "a".
        ChatDraft = typed.Length == 0 ? withdrawn : withdrawn + "\n" + typed;
    }

    /// <summary>
    /// Fire-and-forget after a turn; a failed refresh changes nothing except that the estimate is
    /// still recomputed.
    /// </summary>
    private async void RefreshBalanceAfterTurn()
    {
        try { await AccountSessionService.Current.RefreshBalanceAsync().ConfigureAwait(true); }
        catch (Exception) { /* Best-effort; a balance refresh failure is ignored. */ }
        // Runs whether or not the refresh threw, and ConfigureAwait(true) keeps it on the UI
        // thread.
        UpdateHostedEstimate();
    }

    private async void SendTool()
    {
        // An empty draft or a tool already running does nothing, so one tool call runs at a time.
        var text = Draft.Trim();
        if (string.IsNullOrEmpty(text) || ToolsBusy) return;
        InputBox.Text = "";
        AppendToolsUser(text);

        string tool;
        System.Text.Json.Nodes.JsonObject args;
        try
        {
            (tool, args) = ParseCommand(text);
        }
        catch (Exception ex)
        {
            // A parse failure, such as malformed JSON, is shown both in the transcript and in the
            // error bar, and no busy state is entered.
            AppendToolsAssistant(ex.Message, error: true);
            ShowChatError(ex.Message);
            return;
        }
        // Ordinal comparison: only the lowercase word is answered locally, without a tool call or
        // busy state.
        if (tool == "help")
        {
            AppendToolsAssistant(
                "Commands (tool dispatcher, not an LLM):\n" +
                "  help\n  get_timeline\n  get_projects\n  undo / redo\n" +
                "  tool <name> {json-args}\n" +
                "Any bare tool name with no args is invoked empty.\n" +
                "Cancel stops waiting for the current tool; work already started may finish in the background.");
            return;
        }
        // Each send takes a new id from a counter that only increases; _toolSendId names the send
        // the UI is still waiting for.
        var sendId = ++_lastToolSendId;
        _toolSendId = sendId;
        // Busy is applied after _toolSendId is set, because the combined busy state reads it.
        ApplyBusy();
        try
        {
            // The executor runs on a pool thread; ConfigureAwait(true) returns here to the UI
            // thread for the bubble updates.
            var result = await Task.Run(() => ToolExecutor.Execute(tool, args)).ConfigureAwait(true);
            // A result arriving after _toolSendId moved on is dropped, so a stale call never
            // writes into the transcript.
            if (_toolSendId == sendId)
            {
                AppendToolsResult(result);
                // The error bar only takes text blocks; image blocks carry no text to show.
                if (result.IsError && !_chatTab)
                    ShowChatError(string.Join("\n",
                        result.Content.Where(c => !IsToolImage(c)).Select(c => c.Text)));
            }
            // Raised even for stale or error results, since the tool ran and may have changed
            // state either way.
            if (IsMutationTool(tool))
                ToolsMutated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // An exception from a send that is no longer current is swallowed, because its turn
            // has already ended in the UI.
            if (_toolSendId != sendId) return;
            AppendToolsAssistant(ex.Message, error: true);
            if (!_chatTab)
                ShowChatError(ex.Message);
        }
        finally
        {
            // Only the current send clears the id and the busy state, so an older call ending late
            // can't end a newer call's busy state.
            if (_toolSendId == sendId)
            {
                _toolSendId = 0;
                ApplyBusy();
            }
        }
    }

    private void SetBusy(bool busy)
    {
        // Records only the chat side; the Busy property combines it with the tool send.
        _chatBusy = busy;
        ApplyBusy();
    }

    /// <summary>
    /// Shared refresh for both tabs: button label, tooltip, tab chrome, overlay and pending-turn
    /// display all follow Busy.
    /// </summary>
    private void ApplyBusy()
    {
        var busy = Busy;
        SendButton.Content = busy ? "Cancel" : "Send";
        ApplyTabChrome();
        ToolTipService.SetToolTip(SendButton,
            busy ? "Stop waiting for this request"
            : _chatTab ? "Send chat message" : "Send tool command");
        // Every busy pass re-arms the delay, and every idle pass stops it and hides the overlay at
        // once.
        if (busy) ArmBusyOverlay();
        else HideBusyOverlay();
        RenderPendingTurn();
    }

    private void ArmBusyOverlay()
    {
        // The timer is created once on first use and reused afterwards.
        _busyDelay ??= DispatcherQueue.CreateTimer();
        _busyDelay.Interval = TimeSpan.FromMilliseconds(BusyOverlayDelayMs);
        _busyDelay.IsRepeating = false;
        // Removing before adding keeps exactly one handler however often the overlay is armed.
        _busyDelay.Tick -= OnBusyDelayTick;
        _busyDelay.Tick += OnBusyDelayTick;
        // Work that finishes within 200 ms never shows the overlay, because HideBusyOverlay stops
        // the timer first.
        _busyDelay.Start();
    }

    private void OnBusyDelayTick(DispatcherQueueTimer sender, object args)
    {
        // Busy is checked again because work may have ended while the timer ran; no overlay is
        // shown while a chat reply is streaming.
        if (!Busy || (_chatTab && _chat.ReplyStreaming)) return;
        ChatBusyLabel.Text = _chatTab ? "Waiting…" : "Running tool…";
        ChatBusyOverlay.Visibility = Visibility.Visible;
        ChatBusyRing.IsActive = true;
    }

    private void HideBusyOverlay()
    {
        // Stopping the timer here keeps a pending tick from showing the overlay after work has
        // ended.
        _busyDelay?.Stop();
        ChatBusyOverlay.Visibility = Visibility.Collapsed;
        ChatBusyRing.IsActive = false;
    }

    private void UpdateEmptyChat()
    {
        // Returns quietly while the named element is still null.
        if (EmptyChatState is null) return;
        // The placeholder shows only on the chat tab, with a configured provider, when idle and
        // with no bubbles drawn.
        var show = _chatTab && _chat.IsConfigured && !_chatBusy && ChatHost.Children.Count == 0;
        EmptyChatState.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Works as a list of read-only names: any other name, including undo, redo and unknown tools,
    /// counts as a mutation, so "split_clips" gives true and "get_timeline" false.
    /// </summary>
    private static bool IsMutationTool(string name) =>
        name is not ("get_timeline" or "get_projects" or "get_project" or "list_tools" or "inspect_timeline" or "help");

    /// <summary>Tool-console command parser (not model text). Accepted:
    /// <c>help</c> · <c>undo</c> · <c>redo</c> · <c>tool get_timeline</c> · <c>tool split_clips {json}</c> ·
    /// or a bare tool name with optional JSON object, e.g. <c>get_timeline {"trackId":"…"}</c>.</summary>
    private static (string Tool, System.Text.Json.Nodes.JsonObject Args) ParseCommand(string text)
    {
        // undo and redo match the whole text, case-insensitively, and take no arguments.
        if (text.Equals("undo", StringComparison.OrdinalIgnoreCase))
            return ("undo", new System.Text.Json.Nodes.JsonObject());
        if (text.Equals("redo", StringComparison.OrdinalIgnoreCase))
            return ("redo", new System.Text.Json.Nodes.JsonObject());
        if (text.StartsWith("tool ", StringComparison.OrdinalIgnoreCase))
        {
            // Text after the five-character prefix; the tool name runs up to the first space, tab
            // or newline.
            var rest = text[5..].Trim();
            var sp = rest.IndexOfAny([' ', '\t', '\n']);
            // "tool get_timeline" has no separator, so the whole rest is the name and the
            // arguments are empty.
            if (sp < 0)
                return (rest, new System.Text.Json.Nodes.JsonObject());
            var tool = rest[..sp];
            var json = rest[(sp + 1)..].Trim();
            // Invalid JSON throws from Parse and reaches SendTool's catch; valid JSON that is not
            // an object, such as an array, becomes empty arguments.
            var args = string.IsNullOrEmpty(json)
                ? new System.Text.Json.Nodes.JsonObject()
                : System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            return (tool, args);
        }
        // Tool name followed by a JSON object, e.g. split_clips {"clipId":"…","splitAt":1.5}
        var brace = text.IndexOf('{');
        // A brace at index 0 gives no tool name, so that text falls through to the bare-word path
        // below.
        if (brace > 0)
        {
            var tool = text[..brace].Trim();
            var json = text[brace..];
            var args = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject
                ?? new System.Text.Json.Nodes.JsonObject();
            return (tool, args);
        }
        // Fallback: the first space-separated word is the tool and anything after it is ignored,
        // so "help me" gives "help".
        return (text.Split(' ', 2)[0], new System.Text.Json.Nodes.JsonObject());
    }

    /// <summary>
    /// Rebuilds the whole transcript from the session on every call instead of appending, so it
    /// always matches the session's messages.
    /// </summary>
    private void RenderChat()
    {
        ChatHost.Children.Clear();
        var session = _chat.Session;
        var skillToolUseIds = new HashSet<string>(StringComparer.Ordinal);
        var helperToolUseIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in session.Messages)
        {
            // System messages are never drawn.
            if (message.Role == AgentMessageRole.system) continue;
            // Attached images come before the user's text bubble of the same message.
            if (message.Role == AgentMessageRole.user) // a user turn can carry its own images (chat attach)
                if (message.Images is { Count: > 0 } imgs)
                    AppendBubble(ChatHost, SentImages(imgs), user: true, error: false);
            foreach (var block in message.Blocks)
            {
                if (block.Kind == AgentContentBlock.KindText)
                {
                    if (!string.IsNullOrEmpty(block.Text))
                        AppendChatBubble(ChatHost, block.Text, message.Role == AgentMessageRole.user,
                            error: false, receipt: false);
                }
                else if (block.Kind == AgentContentBlock.KindToolUse
                    && block.Name == HostedToolGroups.Loader)
                {
                    // The helper's id is remembered so its result further down can be hidden; this
                    // depends on a tool use coming before its result in message order.
                    if (block.Id is not null) helperToolUseIds.Add(block.Id);
                    // Shown as a receipt listing the requested groups, or "none named" when the
                    // list is empty.
                    var requested = HostedToolGroups.RequestedGroups(block.Input);
                    AppendChatBubble(ChatHost,
                        "Loading tools: " + (requested.Count > 0 ? string.Join(", ", requested) : "none named"),
                        user: false, error: false, receipt: true);
                }
                else if (block.Kind == AgentContentBlock.KindToolResult
                    && block.IsError != true && block.ToolUseId is not null
                    && helperToolUseIds.Contains(block.ToolUseId))
                    continue;
                else if (block.Kind == AgentContentBlock.KindToolUse)
                {
                    // A read_skill call shows the skill id only when SkillId accepts it, otherwise
                    // the plain tool name.
                    var skill = block.Name == "read_skill" ? SkillId(block.Input) : null;
                    if (skill is not null && block.Id is not null) skillToolUseIds.Add(block.Id);
                    AppendChatBubble(ChatHost, skill is null ? $"tool {block.Name}" : $"Reading skill {skill}",
                        user: false, error: false, receipt: true);
                }
                else if (block.Kind == AgentContentBlock.KindToolResult)
                {
                    // Only the first text part of a result is shown, and a result without text
                    // becomes an empty string.
                    var text = block.Content?.FirstOrDefault(c => c.Kind == AgentToolResultBlock.KindText)?.Text ?? "";
                    // A successful read_skill result is replaced by "skill loaded" instead of the
                    // skill's content; failures keep their text.
                    if (block.IsError != true && block.ToolUseId is not null
                        && skillToolUseIds.Contains(block.ToolUseId))
                        text = "skill loaded";
                    // Long results are cut to 280 characters plus an ellipsis, the same limit the
                    // error bar uses.
                    if (text.Length > 280) text = text[..280] + "…";
                    AppendChatBubble(ChatHost, (block.IsError == true ? "tool error: " : "tool result: ") + text,
                        user: false, error: block.IsError == true, receipt: true);
                }
            }
        }
        // Deferred to a later dispatcher pass, so ScrollableHeight can include the bubbles just
        // added.
        DispatcherQueue.TryEnqueue(() => ChatScroll.ChangeView(null, ChatScroll.ScrollableHeight, null));
        UpdateEmptyChat();
    }

    private static string? SkillId(string input)
    {
        // Receipt only: the dispatcher validates on execute, so a failed parse must not create a second error.
        try
        {
            // Blank input becomes "{}", which has no id and so yields null; the null-conditional
            // also covers a literal null document.
            var value = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(input) ? "{}" : input)?["id"]
                as System.Text.Json.Nodes.JsonValue;
            // A non-string id fails TryGetValue, and a name that IsValidName rejects also gives
            // null.
            return value is not null && value.TryGetValue<string>(out var id)
                && Dalrenor.Core.Agent.Skills.SkillDocument.IsValidName(id) ? id : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // Covers invalid JSON and indexing into a non-object, such as an array, which throws
            // InvalidOperationException.
            return null;
        }
    }

    private void ShowChatError(string text)
    {
        // Cancellation is neutral UI, not a failure; don't surface it as "Request failed".
        if (string.Equals(text, "Cancelled.", StringComparison.Ordinal))
        {
            // Closes any error still showing, so a cancel also clears an earlier failure.
            ChatErrorBar.IsOpen = false;
            return;
        }
        ChatErrorBar.Title = "Request failed";
        // Messages longer than 280 characters are cut to that length plus an ellipsis.
        var message = text.Length > 280 ? text[..280] + "…" : text;
        // On the chat tab the Settings hint is added only for non-hosted providers whose message
        // doesn't mention an image; the tool tab always suggests help.
        ChatErrorBar.Message = _chatTab
            ? message + (_chat.UsesHosted || message.Contains("image", StringComparison.OrdinalIgnoreCase)
                // Image attach failures are environment (codec, file read), not settings; pointing at Settings
                // would misdiagnose them.
                ? ""
                : " Open Settings → AI Chat to verify the key and endpoint.")
            : message + " Try help, or check the tool name and JSON arguments.";
        ChatErrorBar.IsOpen = true;
    }

    private void AppendToolsUser(string text)
    {
        AppendChatBubble(ToolsHost, text, user: true, error: false, receipt: false);
    }

    private void AppendToolsAssistant(string text, bool error = false)
    {
        AppendChatBubble(ToolsHost, text, user: false, error, receipt: false);
    }

    private void AppendToolsSystem(string text)
    {
        // Same look as a non-error assistant bubble.
        AppendChatBubble(ToolsHost, text, user: false, error: false, receipt: false);
    }

    /// <summary>Downscaled thumbnail for a sent/attached image: <paramref name="decodeWidth"/> caps the
    /// decode, so a large paste doesn't hold the full-size decode.</summary>
    private async Task LoadSentThumbnailAsync(Image target, string base64, int decodeWidth)
    {
        // An empty payload leaves the Image without a source.
        if (string.IsNullOrEmpty(base64)) return;
        // Each re-render replays the whole transcript, so the same decode would recur per bubble.
        // Keyed (base64, width) so differently-sized consumers of one image stay correct.
        if (_sentThumbnails.TryGetValue((base64, decodeWidth), out var cached))
        {
            // A cached entry is reused directly, so redrawing the transcript doesn't decode the
            // same image again.
            target.Source = cached;
            return;
        }
        await SetPreviewAsync(target, base64, decodeWidth);
        // Only a BitmapImage source is cached, so a failed or different load is not stored.
        if (target.Source is BitmapImage thumb)
        {
            // At 48 entries the whole cache is dropped instead of one entry being evicted.
            if (_sentThumbnails.Count >= 48) _sentThumbnails.Clear(); // bounded: old transcripts re-decode later
            _sentThumbnails[(base64, decodeWidth)] = thumb;
        }
    }

    /// <summary>Fits an image into a box at most <paramref name="maxWidth"/> wide and twice that tall, keeping
    /// its aspect and never upscaling; an unknown size gets a square box.</summary>
    private static (double Width, double Height) FitSentImageBox(int imageWidth, int imageHeight, double maxWidth)
    {
        // A zero or negative size from the attachment gives a maxWidth square.
        if (imageWidth <= 0 || imageHeight <= 0) return (maxWidth, maxWidth);
        // The scale is the smaller of the width and double-height limits, capped at 1: 800×600
        // into 300 gives 0.375, or 300×225; 100×1000 gives 0.6, or 60×600; 100×50 keeps 1.
        var fit = Math.Min(1d, Math.Min(maxWidth / imageWidth, 2d * maxWidth / imageHeight));
        // Each side is rounded and kept at least 1 pixel, so a very thin image never collapses to
        // zero.
        return (Math.Max(1, Math.Round(imageWidth * fit)), Math.Max(1, Math.Round(imageHeight * fit)));
    }

    /// <summary>A user turn's sent/attached images as a grid of thumbnails, at most two per row,
    /// shrunk to fit the available width.</summary>
    private Microsoft.UI.Xaml.UIElement SentImages(IReadOnlyList<AgentImageAttachment> images)
    {
        // A Viewbox shrinks the grid to fit the panel width.
        // Two per row only when there are two+ images, so a single image keeps the full cell width.
        const double cellGap = 6d;
        var grid = new Grid { ColumnSpacing = cellGap, RowSpacing = cellGap };
        // Callers pass at least one image (RenderChat checks Count > 0), so there are one or two
        // columns.
        var columns = Math.Min(2, images.Count);
        for (var column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With two columns each cell gets floor((ToolImageMaxWidth − 6) / 2); a single image gets
        // the whole ToolImageMaxWidth.
        var cellWidth = Math.Floor((ToolImageMaxWidth - (columns - 1) * cellGap) / columns);
        for (var i = 0; i < images.Count; i++)
        {
            // A new row starts at every even index when there are two columns, and for every image
            // when there is one.
            if (i % columns == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var attachment = images[i];
            var (width, height) = FitSentImageBox(attachment.Width, attachment.Height, cellWidth);
            var image = new Image
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Unnamed attachments are labeled by their 1-based position for the screen-reader name
            // and the tooltip.
            var label = string.IsNullOrWhiteSpace(attachment.Name) ? $"Image {i + 1}" : attachment.Name;
            AutomationProperties.SetName(image, $"Attached {label}, {attachment.Width} by {attachment.Height}");
            ToolTipService.SetToolTip(image, $"{label} · {attachment.Width}×{attachment.Height}");
            // The decode width is the rounded box width, so the thumbnail is decoded at display
            // size; the load is not awaited and fills in later.
            _ = LoadSentThumbnailAsync(image, attachment.Base64, (int)Math.Round(width));
            Grid.SetRow(image, i / columns);
            Grid.SetColumn(image, i % columns);
            grid.Children.Add(image);
        }
        // DownOnly lets the Viewbox shrink the grid for a narrow panel but never enlarge it.
        return new Viewbox
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = grid
        };
    }

    private void AppendChatBubble(Panel host, string text, bool user, bool error, bool receipt)
    {
        AppendBubble(host, BubbleText(text, user, error, receipt), user, error);
    }

    private void AppendBubble(Panel host, UIElement content, bool user, bool error)
    {
        // The error color wins over the user color, so a failed user-side bubble still shows as an
        // error.
        var brush = error
            ? AppTheme.Status.ErrorBrush
            : user ? AppTheme.Background.ProminentBrush : AppTheme.Background.RaisedBrush;
        var border = new Border
        {
            Background = brush,
            CornerRadius = new CornerRadius(6),
            Padding = AppTheme.Padding.MdSmMd,
            HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = BubbleMaxWidth,
            Child = content
        };
        host.Children.Add(border);
        // Only the tools view scrolls here; the chat view scrolls once at the end of RenderChat.
        if (host == ToolsHost)
            ScrollToolsToEnd();
    }

    /// <summary>The standard chat-bubble text (wrapped, sized, selectable, colored by error/receipt-vs-user)
    /// that <see cref="AppendChatBubble"/> puts in a bordered bubble — extracted so a tool result's text
    /// content can reuse exactly this look inside a <see cref="StackPanel"/>-with-<see cref="Image"/> result
    /// bubble.</summary>
    private static TextBlock BubbleText(string text, bool user, bool error, bool receipt) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.WrapWholeWords,
        FontSize = receipt ? 11 : 12,
        Foreground = error
            ? AppTheme.Text.PrimaryBrush
            : receipt ? AppTheme.Text.TertiaryBrush : AppTheme.Text.SecondaryBrush,
        FontFamily = new FontFamily(receipt || !user ? "Consolas" : "Segoe UI"),
        IsTextSelectionEnabled = true
    };

    private void ScrollToolsToEnd()
    {
        // Queued so the scroll runs after layout has counted the bubble just added.
        DispatcherQueue.TryEnqueue(() => ToolsScroll.ChangeView(null, ToolsScroll.ScrollableHeight, null));
    }

    /// <summary>True for an image content block of a tool result.</summary>
    private static bool IsToolImage(TextContent block) => string.Equals(block.Type, "image", StringComparison.Ordinal);

    /// <summary>A tool result's content blocks, in order. A text-only result is one Assistant bubble (errors
    /// prefixed with an "Error:" line); a result with images becomes one bubble whose consecutive text blocks
    /// are joined into text runs and whose image blocks each get their own image slot.</summary>
    private void AppendToolsResult(ToolCallResult result)
    {
        // Text-only results stay a plain text bubble; any image switches to a stacked bubble with
        // text runs and image slots.
        var error = result.IsError;
        var hasImage = result.Content.Any(IsToolImage);
        if (!hasImage)
        {
            // Every block's text is joined by newlines, and errors get an "Error:" line first.
            var joined = string.Join("\n", result.Content.Select(c => c.Text));
            AppendToolsAssistant(error ? "Error:\n" + joined : joined, error);
            return;
        }
        var stack = new StackPanel { Spacing = 6 };
        var text = new List<string>();
        // Joins the text blocks collected since the last image into one run; an empty join adds
        // nothing.
        void FlushText()
        {
            if (text.Count == 0) return;
            var body = string.Join("\n", text);
            text.Clear();
            if (body.Length > 0) stack.Children.Add(BubbleText(body, user: false, error, receipt: false));
        }
        // "Error:" is the first pending line, so it merges with the first text run, or stands
        // alone when an image comes first.
        if (error) text.Add("Error:");
        var imageCount = 0;
        // Order is kept: text a, text b, image, text c becomes "a\nb", image 1, then "c".
        foreach (var block in result.Content)
        {
            if (!IsToolImage(block))
            {
                text.Add(block.Text);
                continue;
            }
            FlushText();
            // Images are numbered from 1 in the order they appear in this result.
            stack.Children.Add(ToolImage(block, ++imageCount, error));
        }
        FlushText();
        AppendBubble(ToolsHost, stack, user: false, error);
    }

    /// <summary>A slot holding one tool-result image; the base64 data is decoded asynchronously by
    /// <see cref="LoadToolImageAsync"/>, and the slot is returned at once.</summary>
    private FrameworkElement ToolImage(TextContent block, int number, bool error)
    {
        // The Grid wrapper lets a failed decode replace the Image with a note in the same place.
        var slot = new Grid();
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(image, $"Tool image {number}");
        slot.Children.Add(image);
        _ = LoadToolImageAsync(slot, image, block.Data, number, error);
        return slot;
    }

    /// <summary>Decodes one image from its base64 bytes and assigns it to <paramref name="image"/>; a decode
    /// failure degrades to a plain note in the slot.</summary>
    private async Task LoadToolImageAsync(Grid slot, Image image, string base64, int number, bool error)
    {
        try
        {
            // Invalid base64 throws here and ends in the same fallback note as a decode failure.
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            var source = new BitmapImage();
            await source.SetSourceAsync(stream.AsRandomAccessStream());
            // Fit the image into the tool-image cap, keeping its own aspect.
            var maxWidth = ToolImageMaxWidth;
            // The width comes from the PNG header bytes; non-PNG data falls back to the decoded
            // pixel width.
            var (width, height) = FitSentImageBox((int)(PngWidth(stream.ToArray()) ?? source.PixelWidth), source.PixelHeight,
                maxWidth);
            image.Source = source;
            image.Width = width;
            image.Height = height;
        }
        catch (Exception) // any error, not just decode
        {
            // Every failure, including decode and sizing, shows the note instead of an empty
            // image.
            ShowToolImageError(slot, number, error);
        }
    }

    /// <summary>Replaces the slot's content with a plain note instead of a blank or broken Image.</summary>
    private static void ShowToolImageError(Grid slot, int number, bool error)
    {
        var note = new TextBlock
        {
            Text = $"Tool image {number} could not be shown: Dalrenor could not decode it.",
            FontSize = 11,
            Foreground = error ? AppTheme.Text.PrimaryBrush : AppTheme.Status.ErrorBrush,
            TextWrapping = TextWrapping.WrapWholeWords
        };
        AutomationProperties.SetName(note, note.Text);
        // The Image is removed so only the note remains in the slot.
        slot.Children.Clear();
        slot.Children.Add(note);
    }

    /// <summary>The IHDR width of PNG bytes, or null when the data is not a PNG or the width is out of
    /// range.</summary>
    private static double? PngWidth(byte[] png)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // At least 24 bytes must be present and the first eight must equal the signature table;
        // otherwise null.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature)) return null;
        // Four bytes at offset 16 are read big-endian as the width.
        var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4));
        // Zero or more than 100,000 gives null, which callers treat as an unknown size.
        return width is > 0 and <= 100_000 ? (double)width : null;
    }
}
