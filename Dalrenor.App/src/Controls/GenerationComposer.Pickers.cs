/*
 * Switches the composer between generation kinds, shows the model, operation and settings
 * popovers, styles its small buttons, and rebuilds the settings panel for the selected hosted
 * image model. SelectKind updates the kind, drops references on a real kind change, chooses a
 * model the new kind offers, then calls SeedMediaSource and RebuildModelState. RebuildModelState
 * hands off to RebuildMediaState when a media model is chosen; otherwise it rebuilds the settings
 * controls and readers, then refreshes sources, the summary, the quote and the message. Popovers
 * are tracked in _popovers, and ShowPopover hides any tracked popover before it opens a new one.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Task = System.Threading.Tasks.Task;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
using Dalrenor.Media;
using Dalrenor.Mcp;
using Windows.ApplicationModel.DataTransfer;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer
{
    private void SelectKind(GenerationKind kind, bool clearReferences = true)
    {
        // While busy, kind changes are ignored unless _loading is set, so code that runs during a
        // load can still select a kind.
        if (_busy && !_loading) return;
        var prior = _kind;
        // Picking the kind that is already active, once ready, only sets its tab as checked again
        // and returns without resetting anything.
        if (prior == kind && clearReferences && _ready && !_loading)
        {
            _tabs[kind].IsChecked = true;
            return;
        }
        _kind = kind;
        // References, media references, the mask and the operation are reset only when the kind
        // actually changes and clearReferences is true; passing false keeps them.
        if (prior != kind && clearReferences)
        {
            _references.Clear();
            _mediaReferences.Clear();
            _mask = null;
            _operation = "generate_image";
        }
        foreach (var (item, button) in _tabs) button.IsChecked = item == kind;
        var models = ModelsForKind();
        // If the current model id is not offered for the new kind, a replacement is chosen: the
        // grouping's preferred default for non-image kinds when a media catalog exists, otherwise
        // the first listed model, or null when the list is empty.
        if (models.All(m => m.Id != _modelId))
            _modelId = kind != GenerationKind.Image && _mediaCatalog is not null
                ? GenerationModelGrouping.PreferredDefaultModelId(_mediaCatalog, kind)
                : models.FirstOrDefault()?.Id;
        // In edit mode, an image model that cannot do edit_image is swapped for the first catalog
        // model that can; this becomes null if no model can.
        if (kind == GenerationKind.Image && _operation == "edit_image" && _imageCatalog is { } images)
        {
            var image = ImageModel;
            if (image is null || !images.IsAvailable(image, _operation))
            {
                _modelId = images.Models.FirstOrDefault(m => images.IsAvailable(m, _operation))?.Id;
            }
        }

        // For example, Video gives "Describe the video".
        _prompt.PlaceholderText = kind == GenerationKind.Upscale ? "No prompt needed for upscaling" : $"Describe the {kind.ToString().ToLowerInvariant()}";
        SeedMediaSource();
        RebuildModelState();
        // RebuildModelState has already set the same text; here it is shown again only once _ready
        // is set.
        if (models.Count == 0 && _ready) Message($"No {kind.ToString().ToLowerInvariant()} models are available on this connection.");
    }

    private void ShowModels()
    {
        var panel = new StackPanel().AddChild(DalrenorMenu.Title($"Choose {_kind.ToString().ToLowerInvariant()} model"));
        var searchBox = DalrenorMenu.SearchBox("Search models", "Search generation models");
        panel.AddChild(searchBox);
        var rows = new StackPanel();
        panel.AddChild(rows);
        // The flyout is declared before Render so that row handlers can close it, but it is
        // assigned only after the first Render, so the handlers use a null-conditional Hide.
        Flyout? flyout = null;

        void Render()
        {
            rows.Children.Clear();
            SegmentedControl? tabs = null;
            if (_kind == GenerationKind.Image)
            {
                // Segment 0 is the auto choice, with a null model, and each catalog model follows
                // in catalog order.
                var segments = new List<GenerationModelChoice> { ImageChoice(null, "Auto model") };
                if (_imageCatalog is not null)
                    segments.AddRange(_imageCatalog.Models.Select(m => ImageChoice(m, m.Name)));
                // Maps the current model to a segment. If _modelId is the third catalog model,
                // FindIndex gives 2 and the segment is 3. An id that is not found gives 1 + -1 =
                // 0, the auto segment, and so does a missing catalog.
                var currentSegment = ImageModel is null ? 0 : 1 + (_imageCatalog?.Models.ToList().FindIndex(m => m.Id == _modelId) ?? -1);
                tabs = DalrenorMenu.Segmented(segments.Select(m => m.Name), currentSegment >= 0 ? currentSegment : 0);
                rows.AddChild(tabs);
            }
            var query = searchBox.Text.Trim();
            // Case-insensitive substring match on the name; an empty query keeps every model.
            var models = ModelsForKind().Where(m => query.Length == 0 || m.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
            // With a specific model segment, image rows narrow to dalrenor-default or the current
            // image model; for other kinds this predicate keeps everything.
            if (tabs is null || tabs.SelectedIndex > 0)
                models = models.Where(m => _kind != GenerationKind.Image || m.Id == "dalrenor-default" || (ImageModel?.Id == m.Id));
            if (_imageCatalog is not null && _kind == GenerationKind.Image && tabs is null)
                models = models.Where(m => m.Id == "dalrenor-default" || m.Id == ImageModel?.Id);
            // The auto segment narrows the list to dalrenor-default only.
            var onlyDefaultImage = _kind == GenerationKind.Image && tabs?.SelectedIndex == 0;
            if (onlyDefaultImage) models = models.Where(m => m.Id == "dalrenor-default");
            var filtered = models.ToList();
            if (filtered.Count == 0) rows.AddChild(Label("No models match.", 12));
            // Grouped rows are built only for non-image kinds that have a media catalog. In every
            // other case the loop runs over an empty array, so for images the segments are the
            // only picker.
            foreach (var group in _mediaCatalog is null || _kind == GenerationKind.Image ? Array.Empty<GenerationModelSection>() : GenerationModelGrouping.Group(filtered))
            {
                if (GenerationModelGrouping.ShouldShowHeader(group))
                    rows.AddChild(DalrenorMenu.Heading(group.Title));
                foreach (var item in group.Models)
                {
                    // The row for the current model is drawn as selected.
                    var row = DalrenorMenu.SelectRow(item.Name, item.Id == _modelId, item.Detail, false);
                    ToolTipService.SetToolTip(row, item.Detail);
                    row.Click += (_, _) =>
                    {
                        // dalrenor-default stands for the auto choice, so it is passed as a null
                        // profile.
                        if (_kind == GenerationKind.Image) ChooseImageProfile(item.Id == "dalrenor-default" ? null : item.Id);
                        else ChooseMediaModel(item.Id);
                        flyout?.Hide();
                    };
                    rows.AddChild(row);
                }
            }
            // The tabs are rebuilt on every render, so the handler is attached to the fresh
            // control each time; it chooses the new segment's model and re-renders the list.
            if (tabs is not null)
                tabs.SelectedIndexChanged += (_, _) =>
                {
                    // Segment 0 maps to null (auto), and segment n maps to catalog model n - 1.
                    var selected = tabs?.SelectedIndex ?? 0;
                    var picked = selected <= 0 ? null : _imageCatalog?.Models.ElementAtOrDefault(selected - 1)?.Id;
                    // A model with no operation available now is left unchosen, as in the model list.
                    if (picked is null || ModelsForKind().Any(m => m.Id == picked))
                        ChooseImageProfile(picked);
                    Render();
                };
        }

        // Each keystroke rebuilds the rows, and with them the image segments.
        searchBox.TextChanged += (_, _) => Render();
        Render();
        flyout = ShowPopover(_models, panel, true);
    }

    private void ShowOperations()
    {
        // Media models have their own operation menu.
        if (MediaModel is not null)
        {
            ShowMediaOperations();
            return;
        }
        if (ImageModel is not { } model) return;
        var panel = new StackPanel();
        Flyout? flyout = null;
        // Only generate_image and edit_image are listed; any other operation on the model gets no
        // row.
        foreach (var operation in model.Operations.Where(o => o.Operation is "generate_image" or "edit_image"))
        {
            var name = operation.Operation == "edit_image" ? "Edit image" : "Generate image";
            var button = DalrenorMenu.SelectRow(name, operation.Operation == _operation, name, false);
            ToolTipService.SetToolTip(button, name);
            button.Click += (_, _) =>
            {
                // Both the model id and the chosen operation are passed, so the profile switches
                // to that operation.
                ChooseImageProfile(model.Id, operation.Operation);
                flyout?.Hide();
            };
            panel.AddChild(button);
        }
        flyout = ShowPopover(_operationButton, panel, true);
    }

    private void ShowSettings()
    {
        // Keep one settings panel alive so text limits/readers survive popover opens.
        ShowPopover(_settings, _settingsContent);
    }

    /// <summary>
    /// A body element can be reused across openings. In XAML an element can have only one parent,
    /// so it is detached from any earlier ScrollViewer before being wrapped again.
    /// </summary>
    private Flyout ShowPopover(FrameworkElement anchor, FrameworkElement body, bool list = false)
    {
        ClosePopovers();
        if (body.Parent is ScrollViewer oldScroll) oldScroll.Content = null;
        var flyout = DalrenorMenu.Popover(body, out var scroll, list);
        _popovers.Add(flyout);
        flyout.Closed += (_, _) =>
        {
            // Empties the scroll viewer on close so the same body can be hosted by the next
            // popover, and stops tracking this flyout.
            if (flyout.Content is ScrollViewer viewer) viewer.Content = null;
            _popovers.Remove(flyout);
        };
        DalrenorMenu.ShowPopover(flyout, anchor, scroll);
        return flyout;
    }

    private void ClosePopovers()
    {
        // Iterates a snapshot so that Closed handlers removing flyouts from _popovers do not
        // change the list being enumerated.
        foreach (var flyout in _popovers.ToArray()) flyout.Hide();
    }

    private static TextBlock Label(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = AppTheme.Text.SecondaryBrush,
        TextWrapping = TextWrapping.WrapWholeWords
    };

    private static void SetTrigger(Button button, string text, bool chevron = true) =>
        DalrenorMenu.SetTrigger(button, text, 12, 156, chevron);

    private static void SetButtonText(Button button, string text)
    {
        // Handles three content shapes: a Grid whose Tag holds its label TextBlock, a plain
        // TextBlock, or anything else, which is replaced by a new trimmed TextBlock. Text is
        // assigned only when it differs.
        if (button.Content is Grid { Tag: TextBlock inline })
        {
            if (inline.Text != text) inline.Text = text;
            return;
        }
        if (button.Content is TextBlock label)
        {
            if (label.Text != text) label.Text = text;
            return;
        }
        // The 156 maximum width matches the width SetTrigger passes for trigger buttons.
        button.Content = new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 156
        };
    }

    /// <summary>
    /// Gives a button compact, borderless, transparent chrome; name becomes both its accessible
    /// name and its tooltip.
    /// </summary>
    private static void ConfigureButton(Button button, string text, string name)
    {
        SetButtonText(button, text);
        button.MinWidth = 0;
        button.MinHeight = 24;
        button.Padding = AppTheme.Padding.XsXxs;
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
    }

    private static Button TextButton(string text, string name)
    {
        var button = new Button();
        ConfigureButton(button, text, name);
        return button;
    }

    private static Button IconButton(IconDefinition icon, string name)
    {
        var button = TextButton("", name);
        // Replaces the empty text content with a 14-pixel icon while keeping the accessible name
        // set by ConfigureButton.
        button.Content = new FluentIcon { Icon = icon, Width = 14, Height = 14, Fill = AppTheme.Text.SecondaryBrush };
        return button;
    }

    /// <summary>
    /// Starts the price button with an inactive, collapsed spinner and a "— credits" placeholder
    /// label.
    /// </summary>
    private void ConfigureCostButton()
    {
        var transparent = new SolidColorBrush(Colors.Transparent);
        _costSpinner.Width = 14;
        _costSpinner.Height = 14;
        _costSpinner.MinWidth = 0;
        _costSpinner.MinHeight = 0;
        _costSpinner.VerticalAlignment = VerticalAlignment.Center;
        _costSpinner.Foreground = AppTheme.Accent.ReadableBrush;
        _costSpinner.Background = AppTheme.Border.PrimaryBrush;
        _costSpinner.IsActive = false;
        _costSpinner.Visibility = Visibility.Collapsed;
        // Raw view keeps the spinner out of the control view and content view that assistive tools
        // read.
        AutomationProperties.SetAccessibilityView(_costSpinner, AccessibilityView.Raw);
        _costLabel.Text = "— credits";
        _costLabel.FontSize = 12;
        _costLabel.Foreground = AppTheme.Text.TertiaryBrush;
        _costLabel.VerticalAlignment = VerticalAlignment.Center;
        _costLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        _costLabel.MaxWidth = 156;
        _cost.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        }.AddChild(_costSpinner).AddChild(_costLabel);
        _cost.MinWidth = 0;
        _cost.MinHeight = 24;
        _cost.Padding = AppTheme.Padding.SmXxs;
        _cost.CornerRadius = AppTheme.CornerRadius.Capsule;
        _cost.Background = transparent;
        _cost.BorderThickness = new Thickness(0);
        // The resource overrides keep the background and border transparent at rest and when
        // disabled, and colour only the hover and pressed states.
        _cost.Resources["ButtonBackground"] = transparent;
        _cost.Resources["ButtonBackgroundDisabled"] = transparent;
        _cost.Resources["ButtonBackgroundPointerOver"] = AppTheme.Background.ProminentBrush;
        _cost.Resources["ButtonBackgroundPressed"] = AppTheme.Accent.SelectedBrush;
        _cost.Resources["ButtonBorderBrush"] = transparent;
        _cost.Resources["ButtonBorderBrushDisabled"] = transparent;
        _cost.Resources["ButtonBorderBrushPointerOver"] = transparent;
        _cost.Resources["ButtonBorderBrushPressed"] = transparent;
        _cost.Resources["ButtonForegroundDisabled"] = AppTheme.Text.SecondaryBrush;
        AutomationProperties.SetName(_cost, "Check generation price");
        ToolTipService.SetToolTip(_cost, "Check generation price");
    }

    private void Message(string message, bool error = false)
    {
        // _messageIsError is true only for non-blank error text; ClearStaleQuoteMessage uses it to
        // avoid wiping a real error.
        _messageIsError = error && !string.IsNullOrWhiteSpace(message);
        // Null becomes empty text, and blank text collapses the message.
        _message.Text = message ?? "";
        _message.Foreground = error ? AppTheme.Status.ErrorBrush : AppTheme.Text.SecondaryBrush;
        _message.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    // A pending needed-state message is best-effort guidance, not an error the
    // user must clear before they know whether spending is allowed. Do not
    // overwrite a real unresolved error, but allow the next exact quote to
    // replace stale pricing guidance.
    private void ClearStaleQuoteMessage()
    {
        // Only these exact guidance texts are cleared; any other message stays.
        if (!_messageIsError &&
            _message.Text is "Price expired. Check the price again before generating." or
                "Enter a prompt to check its price." or
                "Choose the required sources and enter any required text before checking the price.")
            Message("");
    }

    private void CancelInFlightQuote()
    {
        // The fields are cleared before cancelling, so the composer shows no quote in flight even
        // if the source was already disposed and Cancel throws.
        var cts = _quoteCts;
        _quoteCts = null;
        _inFlightQuoteTask = null;
        if (cts is null) return;
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _prompt.IsEnabled = !busy;
        // Model, settings, operation and reference buttons need both not busy and _ready; the
        // prompt and kind tabs depend only on busy.
        _models.IsEnabled = _settings.IsEnabled = _operationButton.IsEnabled = _referencesButton.IsEnabled = !busy && _ready;
        // The source strip stays visible but ignores pointer input while busy.
        _sourceStrip.IsHitTestVisible = !busy;
        foreach (var button in _tabs.Values) button.IsEnabled = !busy;
        UpdateCreditDisplay();
    }

    private void RebuildModelState(bool preserveOperation = false)
    {
        // Media models build their own state.
        if (MediaModel is not null)
        {
            RebuildMediaState(preserveOperation);
            return;
        }
        _prompt.Visibility = Visibility.Visible;
        // A MaxLength of 0 means the TextBox has no length limit.
        _prompt.MaxLength = 0;
        // _suppress stays true while controls are rebuilt and is cleared before sources, summary
        // and quote are refreshed.
        _suppress = true;
        _settingsContent.Children.Clear();
        // Readers are cleared with their controls so no reader outlives the control it reads.
        _settingReaders.Clear();
        var model = ImageModel;
        // An operation the model cannot currently run is replaced by its first available one;
        // First requires that at least one is available.
        if (model is not null && !_imageCatalog!.IsAvailable(model, _operation))
            _operation = model.Operations.First(o => _imageCatalog.IsAvailable(model, o.Operation)).Operation;
        _operationButton.Visibility = model is null ? Visibility.Collapsed : Visibility.Visible;
        SetTrigger(_operationButton, _operation == "edit_image" ? "Edit" : "Generate");
        // A model id not offered for the kind shows "No available models".
        var modelName = ModelsForKind().FirstOrDefault(m => m.Id == _modelId)?.Name ?? "No available models";
        SetButtonText(_models, modelName);
        ToolTipService.SetToolTip(_models, modelName);
        _settingsContent.Children.Add(DalrenorMenu.Title(modelName, false));
        if (model is not null)
        {
            var operation = model.Operation(_operation);
            // These keys are placed at the top in this order, if the model has them; every other
            // setting goes into the expander.
            string[] primary = ["size", "resolution", "aspect_ratio", "quality", "count"];
            // A setting with null Operations applies to every operation.
            var options = model.Settings.Where(o => o.Operations is null || o.Operations.Contains(_operation)).ToList();
            foreach (var key in primary)
            {
                var option = options.FirstOrDefault(o => o.Name == key);
                if (option is null) continue;
                // The count choices are rebuilt from MaxOutputs: 4 gives "1" to "4", and 0 or less
                // gives only "1" through Math.Max. Only name, default and description are carried
                // over from the original option.
                if (key == "count")
                    option = new HostedImageSettingOption
                    {
                        Name = key,
                        DefaultValue = option.DefaultValue,
                        Description = option.Description,
                        AllowedValues = Enumerable.Range(1, Math.Max(1, operation.MaxOutputs))
                            .Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList()
                    };
                _settingsContent.Children.Add(BuildSetting(option));
            }
            var more = new StackPanel { Spacing = 8 };
            foreach (var option in options.Where(o => !primary.Contains(o.Name)))
                more.Children.Add(BuildSetting(option));
            // The expander is added only when there are extra settings.
            if (more.Children.Count > 0)
                _settingsContent.Children.Add(new Expander
                {
                    Header = "More options",
                    Content = more,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                });
            // Drops references and the mask when the chosen operation cannot take them.
            if (operation.MaxInputs == 0) _references.Clear();
            if (!operation.SupportsMask) _mask = null;
        }
        else
        {
            // With no hosted image model, the legacy settings are built instead.
            BuildLegacySettings();
        }
        // && binds tighter than ||, so the button shows for a hosted image model, for upscaling,
        // or for video when hosted images are not configured.
        _referencesButton.Visibility = model is not null || _kind == GenerationKind.Upscale ||
            _kind == GenerationKind.Video && !ToolExecutor.IsHostedImagesConfigured()
                ? Visibility.Visible
                : Visibility.Collapsed;
        _suppress = false;
        RefreshSources();
        UpdateSettingsSummary();
        InvalidateQuote(true);
        Message(ModelsForKind().Count == 0 ? $"No {_kind.ToString().ToLowerInvariant()} models are available on this connection." : "");
        // For example, "Generate video", or "Submit image edit" for edits with a hosted image
        // model.
        AutomationProperties.SetName(_submit, _operation == "edit_image" && model is not null ? "Submit image edit" : $"Generate {_kind.ToString().ToLowerInvariant()}");
    }
}
