/*
 * Drives the chat panel's two picker bars: a hosted bar (model, effort, reasoning switch, credit
 * estimate and charge line) and an own-key bar (model, effort, status line), which are never both
 * shown because one needs UsesHosted and the other needs it false. The render methods read state
 * from _chat or the saved own-key choices and push it into ComboBoxes through SyncHostedItems.
 * They hold _syncingHosted true meanwhile, so the selection handlers ignore changes the renders
 * cause themselves. User picks go back through ApplyHostedChoices or ApplyOwnKeyChoices, then a
 * fresh render is queued on the dispatcher. While any dropdown is open, renders are skipped and
 * flagged in _hostedRenderDeferred, and OnHostedDropDownClosed queues both renders again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.Core.Account;
using Dalrenor.Core.Agent;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.UI.Core;

namespace Dalrenor.App.Controls;

public sealed partial class AgentPanelControl : UserControl
{
    // Hosted rides the control's Chat bar: a model and an effort box under
    // the input, with a reasoning switch, an estimate and a charge line.
    private void RenderHostedBar()
    {
        // Returns when the bar element is null, so calls made before it exists do nothing.
        if (HostedChatBar is null) return;
        // An open own-key dropdown also defers this render, and the flag is shared with
        // RenderByokBar, so closing any of the four boxes re-runs both bars.
        if (HostedModelBox.IsDropDownOpen
            || HostedEffortBox.IsDropDownOpen
            || ByokModelBox.IsDropDownOpen
            || ByokEffortBox.IsDropDownOpen)
        {
            // WinUI won't let the bars move their own ComboBoxes while
            // one of them is open. Leave the chrome as-is and look again
            // when the user closes it.
            _hostedRenderDeferred = true;
            return;
        }
        // When hidden, the rest is skipped and the pickers keep whatever they last held until the
        // next render.
        bool shown = _chatTab && _chat.UsesHosted && _chat.IsConfigured;
        HostedChatBar.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;
        // The pickers lock while a request runs or a hosted turn is pending; the reasoning switch
        // uses the same flag below.
        bool editable = !_chat.IsBusy && !_chat.HasPendingHostedTurn;
        HostedModelBox.IsEnabled = editable;
        HostedEffortBox.IsEnabled = editable;
        // The finally block resets the flag even if a step throws, so the handlers never stay
        // muted.
        _syncingHosted = true;
        try
        {
            var selectedModel = _chat.SelectedProfile();
            var entries = new List<HostedPickerEntry>();
            // Builds a flat list with a header entry (null Tag) per author, followed by that
            // author's models tagged by Id. For example, authors with 2 and 1 models give 5
            // entries. A null catalog gives an empty list, which clears the box.
            foreach (var (author, models) in HostedModelNames
                         .Grouped(_chat.Catalog?.Models ?? []))
            {
                entries.Add(new HostedPickerEntry(
                    null, author, Header: true, MarkKey: null));
                entries.AddRange(models.Select(model => new HostedPickerEntry(
                    model.Id, HostedModelNames.Label(model), Header: false,
                    MarkKey: HostedModelNames.AuthorFor(model))));
            }
            // Only the model box gets the mark-row template and the dense style; every other box
            // holds plain string content.
            var markRow = (DataTemplate)Resources["HostedModelRowTemplate"];
            // With no selected model the tag is null, nothing matches, and the selection is
            // cleared.
            SyncHostedItems(
                HostedModelBox, entries, selectedModel?.Id,
                StringComparison.Ordinal, markRow, dense: true);
            // Without a selected model the effort box is not touched and keeps its previous items.
            if (selectedModel is { } selected)
            {
                var entriesEffort = selected.Efforts
                    .Select(e => new HostedPickerEntry(
                        e, AgentChatController.EffortLabel(e),
                        Header: false, MarkKey: null)).ToList();
                SyncHostedItems(HostedEffortBox, entriesEffort,
                    _chat.EffortFor(selected), StringComparison.OrdinalIgnoreCase);
                // The switch is forced on when the model has no off efforts. Otherwise it is on
                // unless the session's hosted ReasoningEnabled is exactly false, so a null Hosted
                // counts as on.
                HostedReasoningSwitch.IsOn = selected.OffEfforts.Length == 0
                    || _chat.Session.Hosted?.ReasoningEnabled != false;
                HostedReasoningSwitch.IsEnabled = editable && selected.OffEfforts.Length > 0;
            }
            // The row is hidden when no model is selected or when its OffEfforts is null or empty.
            HostedReasoningRow.Visibility = selectedModel?.OffEfforts is { Length: > 0 }
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateHostedEstimate();
            // Priority: a non-blank HostedStatus wins, then the last settled charge, then the
            // general note.
            HostedChargeText.Text = !string.IsNullOrWhiteSpace(_chat.HostedStatus)
                ? _chat.HostedStatus
                : _chat.LastChargeCredits is { } charge
                    ? $"Last settled charge {charge} credits."
                    : "Unused credits return when a request finishes. Cancel can still charge credits already used.";
        }
        finally { _syncingHosted = false; }
    }

    /// <summary>
    /// Does nothing unless the bar is visible. Order of precedence: a catalog error, then a loaded
    /// catalog whose billing policy lacks estimated holds, then the balance line. A null catalog
    /// falls through to the balance.
    /// </summary>
    private void UpdateHostedEstimate()
    {
        if (HostedChatBar is null || HostedChatBar.Visibility != Visibility.Visible) return;
        if (!string.IsNullOrWhiteSpace(_chat.CatalogError))
        {
            HostedEstimateText.Text = _chat.CatalogError;
            return;
        }
        if (_chat.Catalog is { } catalog && catalog.BillingPolicy?.EstimatedHolds != true)
        {
            HostedEstimateText.Text = "Hosted chat is unavailable until the service update finishes.";
            return;
        }
        var balanceText = AccountSessionService.Current.Balance is { } balance
            ? HostedApiErrors.Credits(balance.Available) + " credits available."
            : AccountSessionService.Current.BalanceError ?? "Balance not loaded yet.";
        // Line endings are normalized to "\n" first, so a CRLF draft and an LF draft give the
        // estimator the same text.
        var draft = ChatDraft.ReplaceLineEndings("\n");
        // The estimate is prefixed only when there is non-blank text or an attachment and
        // DraftEstimate returns a value; otherwise only the balance line shows.
        HostedEstimateText.Text = (!string.IsNullOrWhiteSpace(draft) || _attachments.Count > 0)
            && _chat.DraftEstimate(draft, _attachments) is { } estimate
                ? $"Est. {HostedEstimate.Range(estimate.Low, estimate.High)} credits. {balanceText}"
                : balanceText;
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every keystroke; UpdateHostedEstimate also returns early when the bar is hidden.
        if (_chatTab) UpdateHostedEstimate();
    }

    private void HostedModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHosted) return;
        // Headers carry a null Tag, so picking one commits nothing; the queued render puts the
        // selection back on the saved model.
        if (HostedModelBox.SelectedItem is ComboBoxItem { Tag: null })
        {
            DispatcherQueue.TryEnqueue(RenderHostedBar);
            return;
        }
        CommitHostedChoices();
    }

    private void HostedEffort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHosted) return;
        CommitHostedChoices();
    }

    private void HostedReasoning_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncingHosted) return;
        CommitHostedChoices();
    }

    private void CommitHostedChoices()
    {
        // A box with no selection yields null here. The model, effort and switch are always sent
        // together, whichever one changed.
        var model = (HostedModelBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var effort = (HostedEffortBox.SelectedItem as ComboBoxItem)?.Tag as string;
        _chat.ApplyHostedChoices(model, effort, HostedReasoningSwitch.IsOn);
        // Re-render after the current ComboBox selection pass unwinds.
        DispatcherQueue.TryEnqueue(RenderHostedBar);
    }

    private void OnHostedDropDownClosed()
    {
        if (!_hostedRenderDeferred) return;
        // The flag is cleared before queuing, so a later close with nothing deferred does no extra
        // work.
        _hostedRenderDeferred = false;
        DispatcherQueue.TryEnqueue(RenderHostedBar);
        DispatcherQueue.TryEnqueue(RenderByokBar);
    }

    // When the user is bringing their own key: a model box and an effort
    // box, set from the saved own-key choices, and a status line.
    private void RenderByokBar()
    {
        if (ByokChatBar is null) return;
        // Same WinUI dropdown lockout as RenderHostedBar — once
        // either ComboBox is open, assignments silently no-op.
        if (ByokModelBox.IsDropDownOpen || ByokEffortBox.IsDropDownOpen)
        {
            _hostedRenderDeferred = true;
            return;
        }
        // The own-key bar is the mirror of the hosted bar's condition.
        bool shown = _chatTab && !_chat.UsesHosted && _chat.IsConfigured;
        ByokChatBar.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;
        // Choices are read from the saved store on every render, so text typed but not committed
        // is overwritten here.
        var choices = AgentChatController.ReadOwnKeyChoices();
        // Unlike the hosted bar, a pending hosted turn does not lock these boxes.
        bool editable = !_chat.IsBusy;
        ByokModelBox.IsEnabled = editable;
        ByokEffortBox.IsEnabled = editable;
        _syncingHosted = true;
        try
        {
            var modelEntries = choices.Models
                .Select(m => new HostedPickerEntry(m, m, Header: false, MarkKey: null)).ToList();
            SyncHostedItems(ByokModelBox, modelEntries, choices.Model, StringComparison.Ordinal);
            // A typed id that is not in the list leaves no selected item, so the editable text is
            // set separately. It is assigned only when it differs.
            if (!string.Equals(ByokModelBox.Text, choices.Model, StringComparison.Ordinal))
                ByokModelBox.Text = choices.Model;
            // For an OpenAI-compatible endpoint an empty stored effort means null. Otherwise the
            // stored effort is resolved against the model by AgentEffort.Resolve.
            var selected = choices.OpenAiCompatible
                ? choices.Effort.Length == 0 ? null : choices.Effort
                : AgentEffort.Resolve(choices.Effort, choices.Model);
            // Always lead with model default. The listed levels follow; a
            // stored level not in the list is added as its own entry.
            var effortEntries = new List<HostedPickerEntry>
            {
                new("default", "Model default", Header: false, MarkKey: null),
            };
            effortEntries.AddRange(choices.Efforts.Select(e =>
                new HostedPickerEntry(e, AgentChatController.EffortLabel(e),
                    Header: false, MarkKey: null)));
            // Both null and "default" map to the "default" tag, so a missing level selects the
            // "Model default" row.
            var selectedTag = selected is null or "default" ? "default" : selected!;
            if (!effortEntries.Exists(e => e.Tag == selectedTag))
                effortEntries.Add(new HostedPickerEntry(
                    selectedTag, AgentChatController.EffortLabel(selectedTag),
                    Header: false, MarkKey: null));
            SyncHostedItems(ByokEffortBox, effortEntries,
                selectedTag, StringComparison.OrdinalIgnoreCase);
            // The status line depends only on the endpoint kind, and the OpenAI-compatible text
            // includes the stored endpoint.
            ByokStatusText.Text = choices.OpenAiCompatible
                ? $"Your OpenAI-compatible endpoint at {choices.Endpoint}. Replies stream; your provider bills your key."
                : "Your Anthropic key. Replies stream; Anthropic bills your key, and repeated context is cached.";
        }
        finally { _syncingHosted = false; }
    }

    private void ByokModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHosted) return;
        // Only items with a string Tag commit. The model handler passes null for effort and the
        // effort handler passes null for model, so each call carries just the picker that changed.
        if (!(ByokModelBox.SelectedItem is ComboBoxItem { Tag: string tag })) return;
        _chat.ApplyOwnKeyChoices(tag, null);
        DispatcherQueue.TryEnqueue(RenderByokBar);
    }

    /// <summary>
    /// Typed model ids are the point of the editable box — the key may be
    /// granted to a model the dropdown hasn't caught up to. This persists
    /// the typed id as it's committed (Enter), so the next send uses it.
    /// </summary>
    private void ByokModel_TextSubmitted(ComboBox sender,
        ComboBoxTextSubmittedEventArgs args)
    {
        if (_syncingHosted) return;
        var text = args.Text?.Trim() ?? "";
        // Blank or whitespace text is ignored and left unhandled.
        if (text.Length == 0) return;
        // Marking the event handled stops the ComboBox from applying its own handling of the
        // submitted text.
        args.Handled = true;
        _chat.ApplyOwnKeyChoices(text, null);
        DispatcherQueue.TryEnqueue(RenderByokBar);
    }

    private void ByokEffort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHosted) return;
        if (!(ByokEffortBox.SelectedItem is ComboBoxItem { Tag: string tag })) return;
        _chat.ApplyOwnKeyChoices(null, tag);
        DispatcherQueue.TryEnqueue(RenderByokBar);
    }

    // One ComboBox item: an author header, a bare label, or a plain row
    // with a provider mark.
    private sealed record HostedPickerEntry(
        string? Tag, string Label, bool Header, string? MarkKey);

    // Makes a ComboBox carry exactly these items, rebuilding only when the
    // list differs — rebuilding while the dropdown is open would close it.
    private static void SyncHostedItems(ComboBox box, IReadOnlyList<HostedPickerEntry> entries,
        string? selectedTag, StringComparison comparison,
        DataTemplate? markRowTemplate = null, bool dense = false)
    {
        // Compares item by item against the wanted list: each item must be a ComboBoxItem, its Tag
        // must match ordinally, and a null Tag must coincide with Header. Content is then checked
        // by kind: mark rows compare label and normalized mark key, plain rows compare string
        // content, and headers compare the automation name.
        bool sameList = box.Items.Count == entries.Count;
        for (int i = 0; sameList && i < entries.Count; i++)
        {
            var mark = entries[i].MarkKey is { } markKey
                ? ProviderMarks.NormalizeKey(markKey)
                : null;
            if (box.Items[i] is not ComboBoxItem ci
                || !string.Equals(ci.Tag as string, entries[i].Tag, StringComparison.Ordinal)
                || (ci.Tag is null) != entries[i].Header
                // A mark is not part of Label or Tag, so it must be compared
                // too or a provider change would leave the old mark showing.
                || (!entries[i].Header && markRowTemplate is not null && entries[i].MarkKey is not null
                    ? ci.Content is not ProviderMarkOption option
                      || !string.Equals(option.Label, entries[i].Label, StringComparison.Ordinal)
                      || !string.Equals(option.MarkKey, mark, StringComparison.Ordinal)
                    : !entries[i].Header
                        ? !string.Equals(ci.Content as string, entries[i].Label, StringComparison.Ordinal)
                        : !string.Equals(AutomationProperties.GetName(ci), entries[i].Label, StringComparison.Ordinal))) sameList = false;
        }
        // Any difference rebuilds the whole list; an identical list leaves the items untouched.
        if (!sameList)
        {
            box.Items.Clear();
            var itemStyle = dense ? DalrenorMenu.ComboItemStyle(true) : null;
            foreach (var entry in entries)
            {
                if (entry.Header)
                {
                    // The first heading's top space would read as a gap
                    // between the popup edge and its list.
                    box.Items.Add(DalrenorMenu.ComboHeading(entry.Label,
                        box.Items.Count == 0));
                    continue;
                }
                var item = new ComboBoxItem { Tag = entry.Tag };
                if (itemStyle is not null) item.Style = itemStyle;
                if (markRowTemplate is not null && entry.MarkKey is not null)
                {
                    item.Content = new ProviderMarkOption(
                        entry.Label, entry.MarkKey);
                    item.ContentTemplate = markRowTemplate;
                    // The content is an object rather than text, so the row's accessible name is
                    // set explicitly.
                    AutomationProperties.SetName(item, entry.Label);
                }
                else
                    item.Content = entry.Label;
                box.Items.Add(item);
            }
        }
        // Every item, headings included, must be a ComboBoxItem, or the cast below throws.
        // Headings never match because their Tag is null, and with no match the selection becomes
        // null.
        ComboBoxItem? match = null;
        foreach (var item in box.Items)
        {
            var ci = (ComboBoxItem)item;
            if (ci.Tag is string tag && string.Equals(tag, selectedTag, comparison))
            {
                match = ci;
                break;
            }
        }
        // Assigns only when the target differs from the current selection, so an unchanged pick is
        // not re-set.
        if (!ReferenceEquals(box.SelectedItem, match)) box.SelectedItem = match;
    }
}
