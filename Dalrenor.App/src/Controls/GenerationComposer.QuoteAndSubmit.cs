/*
 * Handles reference-image selection, price quoting and submission for the generation composer. The
 * chosen reference ids and optional mask live in _references and _mask. Each change rebuilds the
 * source strip through RefreshSources and calls InvalidateQuote, which cancels any running quote,
 * discards the stored price and re-arms the debounce. The image quote captures the project, owner,
 * load version and quote revision, runs the tool via Task.Run, and accepts the reply only if all
 * four still match. SubmitAsync needs a valid quote for hosted models, refreshes the balance and
 * re-checks that context before calling the generation tool. UpdateCreditDisplay derives the
 * balance pill, cost button and submit tooltip from that state.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer : UserControl
{
    // ─────────────────────────────────────────────────────────────────────

    void ShowReferences()
    {
        // Media models have their own reference popover; everything below applies to image models.
        if (MediaModel != null) { ShowMediaReferences(); return; }
        if (_project is null) return;
        // Opening references on an operation that takes no source images
        // switches to editing when the model offers it.
        if (ImageModel is { } model && model.Operation(_operation!)?.MaxInputs == 0
            && _imageCatalog!.IsAvailable(model, "edit_image"))
        {
            _operation = "edit_image";
            // _operation is changed before the limit and mask support are read below, so both come
            // from the edit operation.
            RebuildModelState();
        }
        StackPanel body = new() { Spacing = 6 };
        // Both branches require ClipType.image, so for every kind the list holds image entries
        // whose GenerationStatus is null or empty.
        var sources = _project.Manifest.Entries
            .Where(e => string.IsNullOrEmpty(e.GenerationStatus)
                && (e.Type == ClipType.image
                    || (_kind is GenerationKind.Image or GenerationKind.Upscale
                        && e.Type is ClipType.image)))
            .ToList();
        // The operation's MaxInputs wins. With no model or operation profile, Image and Upscale
        // default to 9 and other kinds to 1.
        int limit = ImageModel?.Operation(_operation!)?.MaxInputs
            ?? (_kind is GenerationKind.Image or GenerationKind.Upscale ? 9 : 1);
        body.Children.Add(DalrenorMenu.Title(_kind == GenerationKind.Upscale ? "Source to upscale" : $"Source images · up to {limit}"));
        // When limit is 0, the note is shown and no checkboxes are built, because the else covers
        // the whole foreach.
        if (limit == 0)
            body.Children.Add(Label("This operation does not accept source images.", 12));
        else
        foreach (MediaManifestEntry asset in sources)
        {
            // IsChecked is set before the handlers are attached, so reopening the popover shows
            // earlier choices without re-adding them.
            CheckBox check = new()
            {
                Content = SourceRow(asset),
                IsChecked = _references.Contains(asset.Id),
                Tag = asset.Id
            };
            AutomationProperties.SetName(check, $"Reference {asset.Name}");
            check.Checked += (_, _) =>
            {
                // The guard keeps each id in _references at most once.
                if (_references.Contains(asset.Id)) return;
                // For example, with a limit of 1 and one reference already chosen, a second check
                // is reverted and an error is shown. Reverting raises Unchecked, which has no id
                // to remove but still refreshes the strip and invalidates the quote.
                if (_references.Count >= limit)
                {
                    check.IsChecked = false;
                    Message($"This model accepts at most {limit} source images.", true);
                    return;
                }
                _references.Add(asset.Id);
                RefreshSources();
                InvalidateQuote();
            };
            check.Unchecked += (_, _) =>
            {
                _references.Remove(asset.Id);
                RefreshSources();
                InvalidateQuote();
            };
            body.Children.Add(check);
        }
        if (sources.Count == 0)
            body.Children.Add(Label("Import an image into the project to use it as a reference.", 12));
        // Only the operation that takes a mask offers one.
        if (ImageModel?.Operation(_operation!)?.SupportsMask == true)
        {
            ComboBox picker = new() { Header = "Mask (optional)", HorizontalAlignment = HorizontalAlignment.Stretch };
            // An empty Tag stands for "no mask". The selection handler maps it back to a null
            // _mask.
            picker.Items.Add(new ComboBoxItem { Content = "No mask", Tag = "" });
            foreach (MediaManifestEntry asset in sources.Where(a => a.Type == ClipType.image))
                picker.Items.Add(SourceItem(asset));
            // Preselects the item whose Tag equals _mask. It falls back to "No mask" when _mask is
            // null or its asset is no longer among the sources.
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string?)i.Tag == _mask)
                ?? picker.Items[0];
            picker.SelectionChanged += (_, _) =>
            {
                _mask = (picker.SelectedItem as ComboBoxItem)?.Tag is string tag && tag.Length > 0 ? tag : null;
                RefreshSources();
                InvalidateQuote();
            };
            body.Children.Add(picker);
        }
        ShowPopover(_referencesButton, body, list: false);
    }

    void RefreshSources()
    {
        if (MediaModel != null) { RefreshMediaSources(); return; }
        // The strip is rebuilt from scratch on every call.
        _sourceStrip.Children.Clear();
        // A snapshot is enumerated because the loop removes ids, and changing the collection while
        // iterating it directly would throw.
        foreach (string id in _references.ToArray())
        {
            MediaManifestEntry? asset = _project?.Manifest.Entries.FirstOrDefault(e => e.Id == id);
            if (asset is null)
            {
                // References whose asset has left the manifest are pruned here, so later quotes
                // and submits never send them.
                _references.Remove(id);
                continue;
            }
            StackPanel chip = new() { Orientation = Orientation.Vertical, Spacing = 4 };
            chip.Children.Add(SourceThumbnail(asset));
            Button remove = TextButton($"{asset.Name} ×", $"Remove reference {asset.Name}");
            remove.Click += (_, _) =>
            {
                _references.Remove(id);
                RefreshSources();
                InvalidateQuote();
            };
            chip.Children.Add(remove);
            _sourceStrip.Children.Add(chip);
        }
        if (!string.IsNullOrEmpty(_mask))
        {
            Button clear = TextButton("Mask ×", "Remove generation mask");
            clear.Click += (_, _) =>
            {
                _mask = null;
                RefreshSources();
                InvalidateQuote();
            };
            _sourceStrip.Children.Add(clear);
        }
        _sourceStrip.Visibility = _sourceStrip.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Gives "1 reference", "3 references", or "+ References" when nothing is chosen. The last
        // argument marks the trigger as active.
        SetTrigger(_referencesButton,
            _references.Count > 0
                ? $"{_references.Count} reference{(_references.Count == 1 ? "" : "s")}"
                : "+ References",
            _references.Count > 0);
    }

    void OnPromptTextChanged()
    {
        // While _suppress is set, prompt edits neither record the prompt nor touch the quote.
        if (_suppress) return;
        // Re-check only when the *trimmed* prompt actually differs — a
        // leading/trailing space never changes what would be submitted.
        string trimmed = _prompt.Text.Trim();
        // The unchanged prompt keeps its quote only while that quote is valid, still quoting or
        // waiting on the debounce. Otherwise the code falls through, so an expired or
        // never-started quote is scheduled again. For example, "cat" becoming "cat " keeps a valid
        // quote.
        if (string.Equals(trimmed, _lastTrimmedPrompt, StringComparison.Ordinal)
            && (_quote.IsValid(DateTimeOffset.UtcNow) || _quote.IsQuoting || _debounce.IsRunning))
        {
            UpdateCreditDisplay();
            return;
        }
        _lastTrimmedPrompt = trimmed;
        InvalidateQuote();
    }

    void ScheduleQuoteIfNeeded()
    {
        // The debounce starts only when the composer is ready, visible and idle, hosted pricing
        // applies, and no current or pending quote exists.
        if (_suppress || !_ready || !HasHostedQuote || _busy || Visibility != Visibility.Visible) return;
        if (_quote.IsValid(DateTimeOffset.UtcNow) || _quote.IsQuoting) return;
        // Media models need their inputs ready. Image models need a non-empty trimmed prompt, so
        // an empty prompt never schedules a quote.
        if (MediaModel != null ? MediaInputsReady() : _prompt.Text.Trim().Length > 0)
            _debounce?.Start();
    }

    void InvalidateQuote(bool schedule = true)
    {
        if (_suppress) return;
        // The running request is cancelled before the stored price is discarded. Submit paths pass
        // schedule false so no new quote starts afterwards.
        CancelInFlightQuote();
        _quote.Invalidate();
        _debounce?.Stop();
        ClearStaleQuoteMessage();
        if (schedule) ScheduleQuoteIfNeeded();
        UpdateCreditDisplay();
    }

    /// <summary>
    /// A null project never matches. The project must still be the app's current session and this
    /// control's project at the same package path, and the signed-in user must equal the owner
    /// captured when the request began.
    /// </summary>
    bool ContextMatches(ProjectSession? project, string owner) =>
        project != null
        && ReferenceEquals(project, AppSession.Current.Session)
        && ReferenceEquals(project, _project)
        && project.PackagePath == _packagePath
        && owner == AccountSessionService.Current.UserId;

    Task RequestQuoteAsync()
    {
        // Stopping the debounce keeps a manual request from being followed by a duplicate timed
        // one.
        _debounce.Stop();
        if (_busy || !_ready || _project is null)
        {
            UpdateCreditDisplay();
            return Task.CompletedTask;
        }
        // Re-await an already in-flight quote rather than starting another.
        if (_quote.IsQuoting && _inFlightQuoteTask is { } inFlight)
            return inFlight;
        // A run that returned early without starting a quote only needs a display refresh. A
        // started quote is stored so later callers re-await it.
        Task task = MediaModel != null ? RunMediaQuoteAsync() : RunImageQuoteAsync();
        if (_quote.IsQuoting) _inFlightQuoteTask = task;
        else UpdateCreditDisplay();
        return task;
    }

    async Task RunImageQuoteAsync()
    {
        if (_busy || !_ready || ImageModel is not { } model || _project is null) return;
        string prompt = _prompt.Text.Trim();
        if (prompt.Length == 0)
        {
            Message("Enter a prompt to check its price.", false);
            return;
        }
        HostedImageOperationProfile operation = model.Operation(_operation!);
        // For example, with MinInputs 1, MaxInputs 4 and no references, the user sees "needs 1–4
        // source images" and no request is sent.
        if (_references.Count < operation.MinInputs || _references.Count > operation.MaxInputs)
        {
            Message($"{(_operation == "edit_image" ? "Edit" : "This model")} needs " +
                $"{operation.MinInputs}–{operation.MaxInputs} source images.", true);
            return;
        }
        JsonObject settings;
        // Invalid settings become a user-visible message instead of a failed request.
        try { settings = ReadSettings(); }
        catch (Exception error) { Message(error.Message, true); return; }

        CancelInFlightQuote();
        // BeginQuote's revision, together with the project, owner and load version captured below,
        // identifies this request when its reply comes back.
        long revision = _quote.BeginQuote();
        ProjectSession project = _project;
        string owner = AccountSessionService.Current.UserId;
        int version = _loadVersion;
        CancellationTokenSource cts = new();
        // Storing the source in _quoteCts lets CancelInFlightQuote cancel this request.
        _quoteCts = cts;

        JsonObject args = new()
        {
            ["model"] = model.Id,
            ["operation"] = _operation,
            ["prompt"] = prompt,
            ["settings"] = settings,
            ["referenceMediaRefs"] = new JsonArray(_references.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray())
        };
        if (!string.IsNullOrEmpty(_mask)) args["maskMediaRef"] = _mask;
        ClearStaleQuoteMessage();
        UpdateCreditDisplay();
        try
        {
            // Task.Run keeps the tool call off the UI thread. The continuation resumes on the
            // captured UI context.
            ToolCallResult result = await Task.Run(() =>
                ToolExecutor.ExecuteGenerationForProject(project, "quote_image", args, owner, cts.Token), cts.Token);
            // A stale reply is dropped silently when the control reloaded, the project or account
            // changed, or a newer quote began. The finally block still runs.
            if (version != _loadVersion || !ContextMatches(project, owner) || revision != _quote.Revision) return;
            if (result.IsError) throw new InvalidOperationException(ResultText(result));
            // The first content item is parsed as JSON. With no text it becomes "{}", has no
            // expiresAt and falls into the expired-price error.
            JsonNode? data = JsonNode.Parse(result.Content.FirstOrDefault()?.Text ?? "{}");
            // Missing fields reach Accept as an empty id and -1 credits. A failed parse or a
            // rejected Accept gives the same error.
            if (!DateTimeOffset.TryParse(data?["expiresAt"]?.GetValue<string>(), out DateTimeOffset expires)
                || !_quote.Accept(revision, data?["quoteId"]?.GetValue<string>() ?? "",
                    data?["credits"]?.GetValue<int>() ?? -1, expires, DateTimeOffset.UtcNow))
                throw new InvalidOperationException("The price expired. Check it again.");
            Message("Credits are reserved on submit and charged on delivery." +
                (_imageCatalog?.DevelopmentPrices == true ? " Development prices." : ""), false);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (version == _loadVersion && ContextMatches(project, owner) && revision == _quote.Revision)
                Message(error.Message, true);
        }
        finally
        {
            // _quoteCts is cleared only if it still belongs to this request, since a newer request
            // may already have replaced it.
            _quote.EndQuote(revision);
            if (ReferenceEquals(_quoteCts, cts))
            {
                _quoteCts = null;
                _inFlightQuoteTask = null;
            }
            cts.Dispose();
            if (version == _loadVersion) UpdateCreditDisplay();
        }
    }

    async Task SubmitAsync()
    {
        if (_busy || !_ready || _project is null || string.IsNullOrEmpty(_modelId)) return;
        // With a hosted model and no valid quote, a click fetches a price and stops. A second
        // click submits, which matches the "Check price" tooltip.
        if (HasHostedQuote && !_quote.IsValid(DateTimeOffset.UtcNow))
        {
            await RequestQuoteAsync();
            return;
        }
        ProjectSession project = _project;
        string owner = AccountSessionService.Current.UserId;
        // The captured revision shows whether the quote changed during the balance refresh.
        long revision = _quote.Revision;
        int version = _loadVersion;
        CancelInFlightQuote();
        _debounce.Stop();
        // Busy state also blocks new quotes from being scheduled, because ScheduleQuoteIfNeeded
        // returns while _busy is set.
        SetBusy(true);
        try
        {
            // Refresh, then re-check the context before reading the balance so we
            // never compare a price against a balance from the pre-refresh state.
            await AccountSessionService.Current.RefreshBalanceAsync();
            if (!ContextMatches(project, owner) || revision != _quote.Revision)
            {
                Message("The project or account changed. Open the generation panel again.", true);
                // This return still runs the finally block, which clears the busy state.
                return;
            }
            int? required = HasHostedQuote ? _quote.Credits : null;
            // The balance check is skipped when there is no quote or no known balance. For
            // example, a 12-credit quote that the balance cannot cover reports "Needs 12 credits"
            // with the available count.
            if (required is { } creditCount
                && AccountSessionService.Current.Balance is { } balance
                && !balance.CanCover(creditCount))
                throw new InvalidOperationException($"Needs {required} credits; {balance.Available} are available.");

            string toolName;
            JsonObject args;
            if (ImageModel != null)
            {
                // The quote can expire during the balance refresh. It is cleared without
                // rescheduling, and the error tells the user to check again.
                if (!_quote.IsValid(DateTimeOffset.UtcNow))
                {
                    InvalidateQuote(false); throw new InvalidOperationException("Price expired. Check it again.");
                }
                toolName = _operation!;
                // The operation name is the tool name. maxCredits caps the charge at the quoted
                // amount.
                args = new JsonObject { ["quoteId"] = _quote.QuoteId, ["maxCredits"] = _quote.Credits, ["model"] = _modelId, ["prompt"] = _prompt.Text.Trim() };
            }
            else if (MediaModel != null)
            {
                if (!_quote.IsValid(DateTimeOffset.UtcNow))
                {
                    InvalidateQuote(false); throw new InvalidOperationException("Price expired. Check it again.");
                }
                (toolName, args) = GenerationComposerSubmission.BuildHostedMediaSubmit(
                    _kind, _quote.QuoteId, _quote.Credits, _modelId, _operation!, MediaPrompt, MediaAcceptsPrompt);
            }
            else (toolName, args) = LegacySubmission();
            // Unlike the quote, this call runs directly on the calling thread.
            ToolCallResult result = ToolExecutor.ExecuteGenerationForProject(project, toolName, args, owner);
            if (result.IsError) throw new InvalidOperationException(ResultText(result));
            // The quote is used up by the submission, so it is discarded without scheduling a new
            // one.
            InvalidateQuote(false);
            Message(ToolExecutor.IsFakeGenerationActive()
                ? "Demo generation started."
                : "Generation started. Follow it in Project activity.", false);
            Submitted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) { Message(error.Message, true); }
        finally { if (version == _loadVersion) SetBusy(false); }
    }

    void UpdateCreditDisplay()
    {
        // Nothing is drawn until the balance pill exists.
        if (_balance is null) return;
        AccountSessionService account = AccountSessionService.Current;

        // Signed-in balance pill.
        SetButtonText(_balance, account.Balance is { OwnerTesting: true }
            ? "◉ Owner"
            : account.Balance is { } balance ? $"◉ {balance.Available}" : "◉ —");
        ToolTipService.SetToolTip(_balance, account.Balance is { OwnerTesting: true }
            ? "Owner testing · development credits are supplied automatically"
            : account.Balance is { } bal
            ? $"{bal.Available} credits available; {bal.Reserved} reserved"
            : account.BalanceError ?? "Sign in to use hosted credits");

        // A price is shown only for hosted models with an unexpired quote.
        int? required = HasHostedQuote && _quote.IsValid(DateTimeOffset.UtcNow) ? _quote.Credits : null;
        bool quoting = HasHostedQuote && _quote.IsQuoting;
        bool debouncing = HasHostedQuote && _debounce?.IsRunning == true;
        bool ready = MediaModel is null || MediaInputsReady();
        // Affordability is false only when both a price and a balance are known and the balance
        // cannot cover the price.
        bool affordable = required is not { } required2
            || account.Balance is not { } aBalance || aBalance.CanCover(required2);
        // Owner-testing balances pass null, so no available count is shown for them.
        long? availableCredits = account.Balance is { OwnerTesting: false } balance2
            ? balance2.Available : null;
        GenerationCreditEstimate display = GenerationCreditEstimate.Resolve(
            _loading, _busy, !string.IsNullOrEmpty(_modelId), HasHostedQuote, quoting,
            debouncing, required, ready, affordable, availableCredits);

        // Cost button — spinner while quoting/debouncing, text otherwise
        if (display.ShowSpinner && Visibility == Visibility.Visible)
        {
            // Each property is written only when it differs, so repeated calls do not touch the
            // visual tree.
            if (_costSpinner.Visibility != Visibility.Visible)
                _costSpinner.Visibility = Visibility.Visible;
            if (!_costSpinner.IsActive) _costSpinner.IsActive = true;
        }
        else
        {
            if (_costSpinner.IsActive) _costSpinner.IsActive = false;
            if (_costSpinner.Visibility != Visibility.Collapsed)
                _costSpinner.Visibility = Visibility.Collapsed;
        }

        if (_costLabel.Text != display.Label) _costLabel.Text = display.Label;
        Brush textBrush = display.IsError ? AppTheme.Status.ErrorBrush
            : display.IsSubtle ? AppTheme.Text.TertiaryBrush
            : AppTheme.Text.SecondaryBrush;
        if (!ReferenceEquals(_costLabel.Foreground, textBrush)) _costLabel.Foreground = textBrush;
        if (!ReferenceEquals(_cost.Foreground, textBrush)) _cost.Foreground = textBrush;
        if (_cost.IsEnabled != display.IsInteractive) _cost.IsEnabled = display.IsInteractive;
        if (AutomationProperties.GetName(_cost) != display.AutomationName)
            AutomationProperties.SetName(_cost, display.AutomationName);
        if (ToolTipService.GetToolTip(_cost) as string != display.ToolTip)
            ToolTipService.SetToolTip(_cost, display.ToolTip);

        // Image models can submit an empty prompt only for Upscale. Media models depend on their
        // inputs being ready.
        _submit.IsEnabled = !_busy && _ready && !string.IsNullOrEmpty(_modelId)
            && (MediaModel != null ? MediaInputsReady() : _prompt.Text.Trim().Length > 0 || _kind == GenerationKind.Upscale);
        // Only hosted (quoted) submissions are revocable; local provider runs start on click.
        if (_cancelNote is not null) _cancelNote.Visibility = HasHostedQuote ? Visibility.Visible : Visibility.Collapsed;
        string suffix = HasHostedQuote ? " Free to cancel until rendering starts." : "";
        // For example, a 1-credit edit gives "Edit for 1 credit Free to cancel until rendering
        // starts.", and 5 credits gives "Generate for 5 credits…".
        string submitLabel = required is { } submitCredits
            ? $"{(_operation == "edit_image" && ImageModel != null ? "Edit" : "Generate")} for {(submitCredits == 1 ? "1 credit" : $"{submitCredits} credits")}{suffix}"
            : HasHostedQuote ? "Check price" + suffix : "Generate with configured provider";
        if (ToolTipService.GetToolTip(_submit) as string != submitLabel)
            ToolTipService.SetToolTip(_submit, submitLabel);
    }

    static string ResultText(ToolCallResult result)
    {
        string text = result.Content.FirstOrDefault()?.Text ?? "The request failed.";
        // The leading "Error:" (six characters) is stripped. Text over 300 characters is cut to
        // 300 and ends with "…", so a 450-character error shows its first 300.
        if (text.StartsWith("Error:", StringComparison.Ordinal)) text = text[6..].Trim();
        return text.Length <= 300 ? text : text[..300] + "…";
    }
}
