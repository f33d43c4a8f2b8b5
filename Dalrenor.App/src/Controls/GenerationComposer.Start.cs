/*
 * Sets up the generation composer and loads the models it offers. The constructor builds the UI
 * and starts hidden. It creates a one-shot 600 ms debounce timer and a one-second status timer,
 * and hooks the load, unload and resize handlers. LoadCatalogAsync fetches the balance, the hosted
 * image and media catalogues and the list_models result, then installs them only if no newer load
 * or user change has happened since. The activity popover lists recent project generations, and
 * the choose methods set _modelId and then call RebuildModelState. Provider models without a
 * hosted profile reuse the hosted setting rows and get their own tool call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core.Models;
using Dalrenor.Generation;
using Button = Microsoft.UI.Xaml.Controls.Button;

namespace Dalrenor.App.Controls;

/// <summary>
/// The composer's start (its UI, timers and handlers), the model catalogue load, the generation activity list and
/// the provider models that have no hosted profile.
/// </summary>
public sealed partial class GenerationComposer
{
    private readonly StackPanel _activity = new() { Spacing = 4 };

    public GenerationComposer()
    {
        BuildUi();
        Visibility = Visibility.Collapsed;
        // A price is asked for once typing pauses; the status tick retires expired prices and refreshes activity.
        _debounce = DispatcherQueue.CreateTimer();
        _debounce.Interval = TimeSpan.FromMilliseconds(600);
        // Not repeating, so each start of this timer gives a single tick.
        _debounce.IsRepeating = false;
        _debounce.Tick += OnDebounceTick;
        _statusTimer = DispatcherQueue.CreateTimer();
        // IsRepeating is left at its default, so once started it ticks every second.
        _statusTimer.Interval = TimeSpan.FromSeconds(1);
        _statusTimer.Tick += OnStatusTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    private async Task LoadCatalogAsync()
    {
        CancelInFlightQuote();
        // Each call takes a new version number; a load whose number no longer matches _loadVersion
        // has been superseded, and its results and errors are dropped. _owner records which user
        // this catalogue belongs to.
        var version = ++_loadVersion; _ready = false; _loading = true; _owner = Services.AccountSessionService.Current.UserId;
        _quote.SetContext(_project, _owner);
        SetBusy(true); SetButtonText(_models, "Loading models…"); Message("Loading available models…"); _retry.Visibility = Visibility.Collapsed;
        try
        {
            await Services.AccountSessionService.Current.RefreshBalanceAsync();
            // The image and media queries start only when their hosted service is configured, and
            // list_models runs on the thread pool, so all three run together before any is
            // awaited; a skipped query leaves its catalogue null.
            var imageCatalogQuery = Dalrenor.Mcp.ToolExecutor.IsHostedImagesConfigured() ? Dalrenor.Mcp.ToolExecutor.GetImageCatalogAsync() : null;
            var mediaCatalogQuery = Dalrenor.Mcp.ToolExecutor.IsHostedMediaConfigured() ? Dalrenor.Mcp.ToolExecutor.GetMediaCatalogAsync() : null;
            var modelsQuery = Task.Run(() => Dalrenor.Mcp.ToolExecutor.Execute("list_models", new JsonObject()));
            var imageCatalog = imageCatalogQuery is null ? null : await imageCatalogQuery;
            var mediaCatalog = mediaCatalogQuery is null ? null : await mediaCatalogQuery;
            var result = await modelsQuery;
            // If a newer load has started, or the signed-in user has changed, the results are
            // stale and are discarded. On a user change alone the version still matches, so the
            // finally block clears the busy state and reloads if the control is visible.
            if (version != _loadVersion || _owner != Services.AccountSessionService.Current.UserId) return;
            _imageCatalog = imageCatalog;
            _mediaCatalog = mediaCatalog;
            // An error result yields no payload, and a result with no text parses as an empty
            // object; both end with an empty model list.
            var payload = result.IsError ? null : JsonNode.Parse(result.Content.FirstOrDefault()?.Text ?? "{}");
            _catalog = payload?["models"] is { } models ? JsonSerializer.Deserialize<List<CatalogEntry>>(models, Json) ?? [] : [];
            // Fails only when there are no models and no image catalogue; a media catalogue on its
            // own is not enough. The message checks for a missing endpoint first, then for
            // sign-in.
            if (_catalog.Count == 0 && _imageCatalog is null)
                throw new InvalidOperationException(Dalrenor.Mcp.ToolExecutor.IsGenerationEndpointMissing()
                    ? "A generation API key is set, but no endpoint URL. Add the endpoint in Settings → Generation or DALRENOR_API_BASE_URL, or clear the key."
                    : Services.AccountSessionService.Current.IsSignedIn
                        ? "No models are available on this connection. Check Settings → Generation."
                        : "Sign in to use hosted generation, or configure a provider in Settings → Generation.");
            // Re-applies the current kind against the new catalogue, passing false.
            _ready = true; Message(null); SelectKind(_kind, false);
        }
        catch (Exception exception)
        {
            // A superseded load's error is ignored so it can't overwrite the newer load's message.
            if (version != _loadVersion) return;
            Message(exception.Message, true); SetButtonText(_models, "Models unavailable"); _retry.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the newest load clears the busy state, re-runs the load after a user change, or
            // re-prices a ready catalogue.
            if (version == _loadVersion)
            {
                _loading = false; SetBusy(false);
                if (_owner != Services.AccountSessionService.Current.UserId && Visibility == Visibility.Visible) _ = LoadCatalogAsync();
                else if (_ready) InvalidateQuote();
            }
        }
    }

    /// <summary>The project's generations, newest first, with where each one stands; kept fresh while open.</summary>
    private void ShowActivity(Button anchor)
    {
        // Rebuilt from the manifest on every open.
        BuildActivity();
        var flyout = ShowPopover(anchor, _activity, true);
        _activityOpen = true;
        flyout.Closed += (_, _) => _activityOpen = false;
    }

    private void BuildActivity()
    {
        _activity.Children.Clear();
        _activity.Children.Add(DalrenorMenu.Title("Project generation activity"));
        // Only entries with a GenerationInput count, newest CreatedAt first, at most ten; with no
        // project the list is empty.
        var entries = _project?.Manifest.Entries.Where(e => e.GenerationInput is not null)
            .OrderByDescending(e => e.GenerationInput!.CreatedAt).Take(10).ToList() ?? [];
        if (entries.Count == 0) _activity.Children.Add(Label("No generations in this project yet.", 12));
        // An empty GenerationStatus is shown as "done".
        foreach (var entry in entries)
            _activity.Children.Add(Label(entry.Name + " · " + (string.IsNullOrEmpty(entry.GenerationStatus)
                ? "done" : entry.GenerationStatus), 12));
    }

    /// <summary>A model picker row for a hosted image profile, or the automatic choice when there is none.</summary>
    private GenerationModelChoice ImageChoice(HostedImageProfile? profile, string name) =>
        new(profile?.Id ?? "dalrenor-default", name,
            profile is not null && GenerationModelGrouping.RequiresReferences(_imageCatalog!, profile));

    private void ChooseImageProfile(string? modelId, string? operation = null)
    {
        // A null id falls back to the first model of the current kind, or stays null if there is
        // none.
        _modelId = modelId ?? ModelsForKind().FirstOrDefault()?.Id;
        // Without an operation argument, the current _operation is kept.
        if (operation is not null) _operation = operation;
        RebuildModelState();
    }

    private void ChooseMediaModel(string modelId)
    {
        _modelId = modelId;
        RebuildModelState();
    }

    /// <summary>The settings rows of a provider model, built as the hosted image settings are.</summary>
    private void BuildLegacySettings()
    {
        // With no provider model, or one with no settings, no rows are added; a null default
        // becomes an empty string.
        foreach (var setting in LegacyModel?.Settings ?? [])
            _settingsContent.Children.Add(BuildSetting(new HostedImageSettingOption
            {
                Name = setting.Name,
                DefaultValue = setting.Default?.ToString() ?? "",
                Description = setting.Description ?? "",
                AllowedValues = setting.Values ?? []
            }));
    }

    /// <summary>The tool call for a provider model: the prompt, the settings and the first reference.</summary>
    private (string Method, JsonObject Body) LegacySubmission()
    {
        // Only the first reference's entry type is passed on; it is null when there are no
        // references, no project, or no entry with that id.
        var first = _references.Count > 0 ? _project?.Manifest.Entries.FirstOrDefault(e => e.Id == _references[0]) : null;
        return GenerationComposerSubmission.BuildLegacySubmit(_kind, _modelId!, _prompt.Text, ReadSettings(),
            _references, first?.Type);
    }

    private static NumberBox NumberBox(string name, double value)
    {
        // Values start at 1, and each small step changes the value by 16.
        var box = new NumberBox { Value = value, Minimum = 1, SmallChange = 16, FontSize = 12 };
        AutomationProperties.SetName(box, name);
        ToolTipService.SetToolTip(box, name);
        return box;
    }
}
