/*
 * Builds and runs a generation panel for image, video, audio and upscale requests. BuildUi
 * assembles the header tabs, operation and reference row, prompt box, model and options pickers,
 * and the cost and submit footer inside a height-capped scroll area, and ArrangeHeader reflows the
 * header at narrow widths. SyncProject resets per-project state when the session project or its
 * package path changes. OpenAsync calls it first, applies an optional request, refuses unsaved
 * projects, then reloads the catalog or reuses the loaded one. Hide and AccountChanged tear down
 * quotes and timers or mark the catalog stale, and ModelsForKind picks the model list from
 * whichever catalog fits the current kind.
 */
using System;
using System.Threading.Tasks;
using Dalrenor.Core.Project;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalrenor.Core.Session;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Generation;

namespace Dalrenor.App.Controls;

using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Core;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using System.Linq;
using System.Threading;

public sealed partial class GenerationComposer : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Adds children to the field-held containers and wires every handler; because it appends
    /// rather than replaces, running it a second time would duplicate the layout.
    /// </summary>
    private void BuildUi()
    {
        // Two columns put the tabs in the star column and the utilities in the auto column, and
        // the two auto rows leave room for ArrangeHeader to drop the utilities onto a second row.
        _header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        _header.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
        _header.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
        foreach (var tab in new (GenerationKind Kind, Dalrenor.App.Controls.Shared.IconDefinition Icon)[]
        {
            (GenerationKind.Image, Icons.Image),
            (GenerationKind.Video, Icons.Video),
            (GenerationKind.Audio, Icons.MusicNote2),
            (GenerationKind.Upscale, Icons.Sparkle)
        })
        {
            // Each Click lambda captures this local, so every tab selects its own kind rather than
            // a shared loop value.
            var kind = tab.Kind;
            var button = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Padding = AppTheme.Padding.SmXs,
                MinWidth = 0,
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                CornerRadius = AppTheme.CornerRadius.Sm,
                IsChecked = kind == _kind,
                Content = new Microsoft.UI.Xaml.Controls.StackPanel
                {
                    Spacing = 2,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    Children =
                    {
                        new Dalrenor.App.Controls.Shared.FluentIcon
                        { Icon = tab.Icon, Width = 14, Height = 14, Fill = AppTheme.Text.SecondaryBrush, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center },
                        Label(kind.ToString(), 11)
                    }
                }
            };
            // For GenerationKind.Video this yields the accessible name "Generate video tab".
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, $"Generate {kind.ToString().ToLowerInvariant()} tab");
            button.Click += (_, _) => SelectKind(kind, true);
            // Storing each button by kind lets other code find the tab for a given kind.
            _tabs[kind] = button;
            _typeTabs.Children.Add(button);
        }
        _header.Children.Add(_typeTabs);

        ConfigureButton(_balance, "Credits", "Refresh generation credit balance");
        _balance.Foreground = AppTheme.Accent.ReadableBrush;
        // The balance is refreshed from the account session first, and only after that await is
        // the credit label redrawn.
        _balance.Click += async (_, _) => { await AccountSessionService.Current.RefreshBalanceAsync(); UpdateCreditDisplay(); };
        _utilities.Children.Add(_balance);
        var recentActivity = IconButton(Icons.ArrowClockwise, "Project generation activity");
        recentActivity.Click += (_, _) => ShowActivity(recentActivity);
        _utilities.Children.Add(recentActivity);
        var close = IconButton(Icons.Dismiss, "Close generation panel");
        close.Click += (_, _) => Hide();
        _utilities.Children.Add(close);
        // Column 1 is only the wide-layout placement; ArrangeHeader moves the utilities again when
        // the control is narrow.
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_utilities, 1);
        _header.Children.Add(_utilities);
        _root.Children.Add(_header);

        var operations = new Microsoft.UI.Xaml.Controls.Grid();
        operations.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        operations.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        ConfigureButton(_operationButton, "Generate", "Generation operation");
        SetTrigger(_operationButton, "Generate");
        _operationButton.Click += (_, _) => ShowOperations();
        operations.Children.Add(_operationButton);
        ConfigureButton(_referencesButton, "+ References", "Choose generation references");
        SetTrigger(_referencesButton, "+ References", false);
        _referencesButton.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
        _referencesButton.Click += (_, _) => ShowReferences();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_referencesButton, 1);
        operations.Children.Add(_referencesButton);
        _root.Children.Add(operations);
        // The source strip scrolls sideways only, so a long row of sources never grows the panel
        // vertically.
        _root.Children.Add(new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = _sourceStrip, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled });

        var promptGroup = new Microsoft.UI.Xaml.Controls.StackPanel();
        _prompt.AcceptsReturn = true;
        _prompt.TextWrapping = TextWrapping.Wrap;
        _prompt.Height = 48;
        _prompt.MinHeight = 0;
        _prompt.Padding = AppTheme.Padding.SmMd;
        _prompt.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        _prompt.Background = AppTheme.Background.RaisedBrush;
        _prompt.FontSize = 13;
        _prompt.PlaceholderText = "Describe the image";
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_prompt, "Generation prompt");
        _prompt.TextChanged += (_, _) => OnPromptTextChanged();
        // Every key press is marked handled so it does not bubble to ancestors, and Escape also
        // returns focus to the prompt.
        _prompt.KeyDown += (_, e) =>
        {
            e.Handled = true;
            if (e.Key == Windows.System.VirtualKey.Escape) _prompt.Focus(FocusState.Programmatic);
        };
        promptGroup.Children.Add(_prompt);

        var controls = new Microsoft.UI.Xaml.Controls.Grid { Padding = AppTheme.Padding.Xs, ColumnSpacing = 2 };
        controls.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        ConfigureButton(_models, "Loading models…", "Choose generation model");
        Dalrenor.App.Controls.Shared.DalrenorMenu.SetTrigger(_models, "Loading models…", 12, double.PositiveInfinity, true);
        _models.HorizontalAlignment = HorizontalAlignment.Stretch;
        _models.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _models.Click += (_, _) => ShowModels();
        controls.Children.Add(_models);
        ConfigureButton(_settings, "Options", "Generation settings");
        SetTrigger(_settings, "Options");
        _settings.Click += (_, _) => ShowSettings();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_settings, 1);
        controls.Children.Add(_settings);
        promptGroup.Children.Add(controls);

        var footer = new Microsoft.UI.Xaml.Controls.Grid { Padding = AppTheme.Padding.Xs, ColumnSpacing = 4 };
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        ConfigureCostButton();
        _cost.HorizontalAlignment = HorizontalAlignment.Right;
        _cost.VerticalAlignment = VerticalAlignment.Center;
        // A click asks for a fresh quote on demand through RequestQuoteAsync.
        _cost.Click += async (_, _) => await RequestQuoteAsync();
        footer.Children.Add(_cost);
        ConfigureButton(_submit, "↑", "Generate image");
        _submit.Width = 30;
        _submit.Height = 30;
        _submit.Padding = new Microsoft.UI.Xaml.Thickness(0);
        _submit.CornerRadius = AppTheme.CornerRadius.Capsule;
        _submit.Background = AppTheme.Accent.SelectedBrush;
        _submit.Foreground = AppTheme.Accent.ReadableBrush;
        _submit.Click += async (_, _) => await SubmitAsync();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_submit, 1);
        footer.Children.Add(_submit);
        promptGroup.Children.Add(footer);
        // The note starts collapsed and is only added to the layout here.
        _cancelNote = Label("Free to cancel until rendering starts.", 11);
        _cancelNote.Margin = new Microsoft.UI.Xaml.Thickness(8, 0, 8, 6);
        _cancelNote.TextWrapping = TextWrapping.WrapWholeWords;
        _cancelNote.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        promptGroup.Children.Add(_cancelNote);
        _root.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = promptGroup,
            Background = AppTheme.Background.RaisedBrush,
            CornerRadius = AppTheme.CornerRadius.Md,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
        });

        _message.FontSize = 11;
        _message.Foreground = AppTheme.Text.SecondaryBrush;
        _message.TextWrapping = TextWrapping.WrapWholeWords;
        _message.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // A polite live setting lets screen readers announce new messages without interrupting
        // current speech.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(_message, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        _root.Children.Add(_message);
        ConfigureButton(_retry, "Retry loading models", "Retry loading generation models");
        _retry.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Retry reruns the same catalog load that OpenAsync and AccountChanged use.
        _retry.Click += async (_, _) => await LoadCatalogAsync();
        _root.Children.Add(_retry);

        // The outer ScrollViewer caps the whole panel at 320 pixels tall and scrolls vertically
        // past that.
        Content = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = AppTheme.Background.SurfaceBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 1, 0, 0),
            Padding = AppTheme.Padding.SmMd,
            Child = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = _root, MaxHeight = 320, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto }
        };
    }

    private void ArrangeHeader()
    {
        // Below 420 pixels the utilities move to row 1, column 0, and both groups span both
        // columns; at 400 the layout is compact, at exactly 420 it is not.
        var compact = ActualWidth < 420;
        Microsoft.UI.Xaml.Controls.Grid.SetRow(_utilities, compact ? 1 : 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_utilities, compact ? 0 : 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(_utilities, compact ? 2 : 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(_typeTabs, compact ? 2 : 1);
    }

    public void SyncProject(ProjectSession project)
    {
        // The early return needs both the same instance and the same package path, so a project
        // that gains a path on first save still resets. Two nulls also count as unchanged.
        if (ReferenceEquals(project, _project) && _packagePath == project?.PackagePath) return;
        // Closing popovers and cancelling the quote before swapping _project keeps the old
        // project's work from outliving the switch.
        Hide();
        CancelInFlightQuote();
        _loadVersion++;
        _project = project;
        _packagePath = project?.PackagePath;
        // Clearing _ready makes the next OpenAsync reload the catalog for the new project.
        _ready = _busy = _loading = false;
        // The quote helper is rebound to the new project and the current user before any later
        // quote.
        _quote.SetContext(project, AccountSessionService.Current.UserId);
        _prompt.Text = "";
        _lastTrimmedPrompt = "";
        _references.Clear();
        _sourceImages.Clear();
        _mask = null;
        _modelId = null;
        _imageCatalog = null;
        _mediaCatalog = null;
        _mediaReferences.Clear();
        _pendingMediaSource = null;
        // All three catalog sources are dropped, so ModelsForKind falls back to this empty legacy
        // list until a load finishes.
        _catalog = [];
    }

    public async Task OpenAsync(GenerationPanelRequest request = null)
    {
        // Syncing first means a project switch wipes old state before the request's values are
        // applied.
        SyncProject(AppSession.Current.Session);
        Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        _statusTimer.Start();
        // While a request is running outside a catalog load, a new request is turned away with a
        // message, but the panel still stays visible.
        if (request != null && _busy && !_loading)
        {
            Message("Please wait for the current request, then choose the image again.");
            return;
        }
        if (request != null)
        {
            InvalidateQuote(false);
            // References, mask and model belong to the previous kind, so switching kinds discards
            // them.
            if (_kind != request.Kind) { _references.Clear(); _mediaReferences.Clear(); _mask = null; _modelId = null; }
            _kind = request.Kind;
            // A request with no operation falls back to generate_image.
            _operation = request.Operation ?? "generate_image";
            if (request.MediaRef != null) { _references.Clear(); _references.Add(request.MediaRef); }
            // Only non-image kinds keep the media reference as a pending source; image requests
            // carry it solely in _references.
            _pendingMediaSource = request.Kind == GenerationKind.Image ? null : request.MediaRef;
            // The trimmed copy is updated along with the new prompt text.
            if (request.Prompt != null) { _prompt.Text = request.Prompt; _lastTrimmedPrompt = _prompt.Text.Trim(); }
            if (_operation == "edit_image")
            {
                var images = _imageCatalog;
                if (images != null)
                {
                    // When the chosen model cannot edit, the first catalog model able to do
                    // edit_image is taken, or null if there is none. Nothing changes while the
                    // image catalog is still unloaded.
                    if (ImageModel is not { } current || !images.IsAvailable(current, _operation))
                        _modelId = images.Models.FirstOrDefault(m => images.IsAvailable(m, _operation))?.Id;
                }
            }
        }
        // An unsaved project is refused after the request has been applied, so the request's
        // prompt and references stay for after saving.
        if (_project?.PackagePath == null)
        {
            Message("Save this project before generating.", true);
            SetBusy(false);
            return;
        }
        // A catalog that is not loaded, or was loaded for a different user, is reloaded. Otherwise
        // a request reselects its kind with the flag false, and a plain open only refreshes the
        // quote and credits.
        if (!_ready || _owner != AccountSessionService.Current.UserId) await LoadCatalogAsync();
        else if (request != null) SelectKind(_kind, false);
        else { ScheduleQuoteIfNeeded(); UpdateCreditDisplay(); }
        _prompt.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The open task is discarded, so Toggle returns before loading finishes.
    /// </summary>
    public void Toggle() { if (Visibility == Microsoft.UI.Xaml.Visibility.Visible) Hide(); else _ = OpenAsync(); }
    private void Hide()
    {
        ClosePopovers();
        CancelInFlightQuote();
        // Stopping the debounce and status timers keeps them from firing while the panel is
        // hidden.
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; _debounce?.Stop(); _statusTimer?.Stop(); UpdateCreditDisplay();
    }

    /// <summary>
    /// The account event may arrive off the UI thread, so all work is queued onto this control's
    /// dispatcher.
    /// </summary>
    private void AccountChanged(object sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        _quote.SetContext(_project, AccountSessionService.Current.UserId);
        if (_owner != AccountSessionService.Current.UserId)
        {
            _ready = false;
            // The catalog reloads at once only when the panel is visible and no load is running;
            // otherwise it stays stale until the next OpenAsync.
            if (Visibility == Microsoft.UI.Xaml.Visibility.Visible && !_loading) _ = LoadCatalogAsync();
        }
        UpdateCreditDisplay();
    });

    /// <summary>
    /// An image profile is looked up only for the Image kind, and a null model id is looked up as
    /// an empty string.
    /// </summary>
    private HostedImageProfile ImageModel => _kind == GenerationKind.Image ? _imageCatalog?.Get(_modelId ?? "") : null;
    /// <summary>
    /// A legacy entry must match both the selected id and the current kind.
    /// </summary>
    private CatalogEntry LegacyModel => _catalog.FirstOrDefault(m => m.Id == _modelId && m.Kind == _kind);
    /// <summary>
    /// The image catalog lists models with at least one available operation, the media catalog
    /// filters by the lowercased kind name (for example "video"), and the legacy catalog is used
    /// only when the matching catalog is absent. In that fallback, entries that carry an image
    /// profile are skipped.
    /// </summary>
    private List<GenerationModelChoice> ModelsForKind() => _kind == GenerationKind.Image && _imageCatalog != null
        ? [.. _imageCatalog.Models.Where(m => m.Operations.Any(o => _imageCatalog.IsAvailable(m, o.Operation))).Select(m => new GenerationModelChoice(m.Id, m.DisplayName, GenerationModelGrouping.RequiresReferences(_imageCatalog, m)))]
        : _kind != GenerationKind.Image && _mediaCatalog != null ? [.. _mediaCatalog.Models.Where(m => m.Category == _kind.ToString().ToLowerInvariant()).Select(m => new GenerationModelChoice(m.Id, m.DisplayName, GenerationModelGrouping.RequiresReferences(_mediaCatalog, m)))]
        : [.. _catalog.Where(m => m.Kind == _kind && m.ImageProfile == null).Select(m => new GenerationModelChoice(m.Id, m.DisplayName, GenerationModelGrouping.RequiresReferences(m)))];
}
