/*
 * Builds the composer's media-source and model-choice UI and keeps it in step with the shared
 * `_mediaReferences` list of (Role, Id) pairs. The catalog's input slots for the current model and
 * operation become rows of combo boxes or check boxes. Every edit to the list rebuilds the whole
 * panel from that list and then invalidates the quote. Two model flyouts split the model list by
 * search text. A chosen row writes `_modelId` and calls `RebuildModelState`, which normalises the
 * id, refreshes the model button, rebuilds the sources and moves the single shared settings panel
 * back to its host.
 */
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Generation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;

namespace Dalrenor.App.Controls;

public sealed partial class GenerationComposer : UserControl
{
    /// <summary>
    /// Replaces every existing reference with one pair for the given asset. Edit-capable operations
    /// use the asset as "source_video" and all others as "source_audio", whatever the asset's own
    /// clip type is.
    /// </summary>
    private void BindReference(MediaManifestEntry asset)
    {
        _mediaReferences.Clear();
        // Clearing first means that at most one reference remains after this call, even if
        // references with other roles were set before.
        _mediaReferences.Add(ProjectGenerationReferences.GetCapability(_operation) == GenerationCapability.Edit
            ? new("source_video", asset.Id) : new("source_audio", asset.Id));
        RefreshMediaSources();
        InvalidateQuote(true);
    }

    /// <summary>
    /// Wires a standalone source picker so that a selection replaces the whole reference list. Here
    /// the role comes from the selected entry's clip type: Audio gives "source_audio" and anything
    /// else gives "source_video".
    /// </summary>
    private void BindSourceCombo(ComboBox source)
    {
        source.SelectionChanged += (_, _) =>
        {
            _mediaReferences.Clear();
            // An item whose Tag is not a string, or an id with no matching manifest entry, leaves
            // the list empty. The panel refresh and re-quote still run.
            if ((source.SelectedItem as ComboBoxItem)?.Tag is string id)
            {
                MediaManifestEntry? item = _project.Manifest.Entries
                    .FirstOrDefault(e => e.Id == id);
                if (item is not null)
                    _mediaReferences.Add(new(item.Type == ClipType.Audio
                        ? "source_audio" : "source_video", id));
            }
            RefreshMediaSources();
            InvalidateQuote(true);
        };
    }

    /// <summary>
    /// Maps a slot role to its section heading. Both source roles share "Sources", and
    /// "source_image" and "reference_video" both show as "References". Any unlisted role falls back
    /// to `Prettify`.
    /// </summary>
    private static string MediaRoleLabel(string role) => role switch
    {
        "source_audio" or "source_video" => "Sources",
        "speaker_reference" => "Speakers",
        "voice_reference" => "Voice",
        "source_image" => "References",
        "style_reference" => "Style",
        "reference_video" => "References",
        _ => Prettify(role)
    };

    /// <summary>
    /// Rebuilds the source panel from scratch on every call, so controls made by an earlier call
    /// are discarded along with their handlers. Each control's initial state is read back from
    /// `_mediaReferences`, which makes that list the only lasting record of the selection.
    /// </summary>
    private void RefreshMediaSourcePanel()
    {
        _mediaSourcesPanel.Children.Clear();
        HostedMediaInputSlot[] inputs = _imageCatalog.MediaInputSlots(_modelId, _operation);
        // With no slots for this model and operation the panel is hidden and the method returns
        // before `Rebalance` is reached.
        if (inputs.Length == 0)
        {
            _mediaSourcesPanel.Visibility = Visibility.Collapsed;
            return;
        }
        _mediaSourcesPanel.Visibility = Visibility.Visible;
        foreach (HostedMediaInputSlot input in inputs)
        {
            Border row = new()
            {
                CornerRadius = AppTheme.Radius.Container,
                BorderThickness = AppTheme.Menu.RowBorderThickness,
                BorderBrush = AppTheme.Resolve(AppTheme.Background.Border),
                Background = AppTheme.Resolve(AppTheme.Background.Muted),
                Padding = new(10, 8, 10, 8)
            };
            StackPanel content = new() { Spacing = 8 };
            // The header grid puts the role label in column 0 and the range text in column 2. The
            // star column between them pushes the range to the right edge. For example, Min 0 and
            // Max 3 gives "0-3 sources", and Max 1 gives "1-1 source".
            content.Children.Add(new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    FormLabel(MediaRoleLabel(input.Role)),
                    SetColumn(new TextBlock
                    {
                        Text = $"{input.Min}-{input.Max} {(input.Max == 1 ? "source" : "sources")}",
                        FontSize = 12,
                        Margin = new(12, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        TextAlignment = TextAlignment.Right,
                        Foreground = AppTheme.Resolve(AppTheme.Foreground.Muted)
                    }, 2)
                }
            });
            // A slot that takes a single source gets a combo box. Any larger maximum gets one
            // check box per candidate asset.
            if (input.Max == 1)
            {
                BindSourceCombo(content, input);
            }
            else
            {
                // Candidates are manifest entries with no generation status whose clip-type name,
                // as text, appears in the slot's Kinds list. The combo path below uses the same
                // filter.
                MediaManifestEntry[] candidates = [.. _project.Manifest.Entries
                    .Where(e => string.IsNullOrEmpty(e.GenerationStatus)
                        && input.Kinds.Contains(e.Type.ToString()))];
                if (candidates.Length > 0)
                {
                    foreach (MediaManifestEntry asset in candidates)
                    {
                        // The check state is set before the handlers are attached, so building the
                        // row does not itself add references.
                        CheckBox check = new()
                        {
                            Content = asset.Name,
                            IsChecked = _mediaReferences.Contains((input.Role, asset.Id)),
                            Padding = AppTheme.Layout.InlineButtonPadding,
                            MinHeight = 36,
                            FontSize = 12
                        };
                        check.Checked += (_, _) =>
                        {
                            // Skips an asset that is already referenced for this role, so the list
                            // never holds the same pair twice.
                            if (_mediaReferences.Contains((input.Role, asset.Id))) return;
                            // A limit of 8 references applies across all roles together, checked
                            // before the per-role maximum. With 8 pairs already chosen, a ninth
                            // box is unticked again and a message is shown.
                            if (_mediaReferences.Count >= 8)
                            {
                                // Resetting IsChecked raises Unchecked. That handler's Remove
                                // finds no matching pair, but it still rebuilds the panel and
                                // re-quotes.
                                check.IsChecked = false;
                                Message("Choose up to 8 sources for one generation.", true);
                                return;
                            }
                            // Counts only the pairs for this slot's role. For example, with Max 2
                            // and two pairs already stored for the role, a third tick is refused
                            // with "Choose up to 2 … sources."
                            if (_mediaReferences.Count(r => r.Role == input.Role) >= input.Max)
                            {
                                check.IsChecked = false;
                                Message($"Choose up to {input.Max} {GenerationComposer.MediaRoleLabel(input.Role).ToLowerInvariant()} sources.", true);
                                return;
                            }
                            // Only an accepted tick reaches the list. The rebuild that follows
                            // recreates this check box with its state read back from
                            // `_mediaReferences`.
                            _mediaReferences.Add((input.Role, asset.Id));
                            RefreshMediaSources();
                            InvalidateQuote(true);
                        };
                        check.Unchecked += (_, _) =>
                        {
                            _mediaReferences.Remove((input.Role, asset.Id));
                            RefreshMediaSources();
                            InvalidateQuote(true);
                        };
                        content.Children.Add(check);
                    }
                }
                else content.Children.Add(FormHelp(AppTheme.Strings.UploadOneRequired("source")));
            }
            row.Child = content;
            _mediaSourcesPanel.Children.Add(row);
        }
        Rebalance(_mediaSourcesPanel);
    }

    /// <summary>
    /// A second name for the panel rebuild, used by every selection handler.
    /// </summary>
    private void RefreshMediaSources() => RefreshMediaSourcePanel();

    /// <summary>
    /// Adds a single-choice picker for one slot. Index 0 is a placeholder whose empty Tag means
    /// that nothing is chosen for the role.
    /// </summary>
    private void BindSourceCombo(StackPanel content, HostedMediaInputSlot input)
    {
        ComboBox box = new()
        {
            MinWidth = AppTheme.RoundedControl.ComboBoxMinWidth,
            CornerRadius = AppTheme.RoundedControl.SelectCornerRadius
        };
        List<MediaManifestEntry> candidates = [.. _project.Manifest.Entries
            .Where(e => string.IsNullOrEmpty(e.GenerationStatus)
                && input.Kinds.Contains(e.Type.ToString()))];
        box.Items.Add(new ComboBoxItem { Content = "Choose source", Tag = "" });
        foreach (MediaManifestEntry asset in candidates)
            box.Items.Add(new ComboBoxItem { Content = asset.Name, Tag = asset.Id });
        // When no pair has this role, FirstOrDefault returns the default tuple, whose Id is null,
        // and the placeholder is selected.
        string? current = _mediaReferences.FirstOrDefault(r => r.Role == input.Role).Id;
        // An id stored in the list but missing from the filtered candidates also falls back to the
        // placeholder item.
        if (current is null) box.SelectedIndex = 0;
        else box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == current) ?? box.Items[0];
        // The handler is attached only after the initial selection is set. Otherwise that
        // selection would fire it and start a rebuild from inside the rebuild that is creating
        // this box.
        box.SelectionChanged += (_, _) =>
        {
            // Existing pairs for this role are dropped first. Choosing the placeholder therefore
            // leaves the role empty rather than keeping the old pick.
            _mediaReferences.RemoveAll(r => r.Role == input.Role);
            if ((box.SelectedItem as ComboBoxItem)?.Tag is string id && id.Length > 0)
            {
                // For the "dubbing" and "audio_isolation" operations, a pick clears the references
                // of every other role too, so a single pair remains.
                if (_operation is "dubbing" or "audio_isolation") _mediaReferences.Clear();
                _mediaReferences.Add((input.Role, id));
            }
            RefreshMediaSources();
            InvalidateQuote(true);
        };
        content.Children.Add(box);
    }

    /// <summary>
    /// Brings the model button and the dependent panels in line with the current operation's model
    /// list. `_modelId` is normalised against that list before the button is built. The button is
    /// disabled when the list is empty.
    /// </summary>
    private ComboModelButton RebuildModelState(bool autoSelectProvider)
    {
        IReadOnlyList<GenerationModelChoice> models = ModelsForKind();
        _modelId = GenerationModelSelection.Normalize(_modelId, models);
        ComboModelButton selected = CreateModelButton();
        _modelButton.Content = selected.Content;
        _modelButton.Tag = selected.Tag;
        _modelButton.IsEnabled = models.Count > 0;
        // Input slots depend on both the model and the operation, so the source rows are rebuilt
        // after every model change.
        RefreshMediaSourcePanel();
        RelocateSharedSettings();
        return selected;
    }

    /// <summary>
    /// Shows the compact picker under `_pickerRow` with a search box. The local function `Build`
    /// fills the rows and runs again on every keystroke.
    /// </summary>
    private void ShowModelFlyout()
    {
        StackPanel rows = new() { Spacing = 4 };
        TextBox search = new()
        {
            PlaceholderText = "Search",
            MinWidth = AppTheme.RoundedControl.ComboBoxMinWidth,
            CornerRadius = AppTheme.RoundedControl.SelectCornerRadius,
            Padding = AppTheme.RoundedControl.ComboBoxPadding
        };
        search.TextChanged += (_, _) => Build();
        Flyout flyout = new()
        {
            Content = DalrenorMenu.Shell(new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = rows
            }, search)
        };

        void Build()
        {
            rows.Children.Clear();
            // Each `Build` call asks `ModelsForKind` for the current list again and splits it into
            // sections by the search text.
            IReadOnlyList<GenerationModelSection> sections = GenerationModelGrouping.Partition(
                ModelsForKind(), search.Text);
            for (int index = 0; index < sections.Count; index++)
            {
                GenerationModelSection section = sections[index];
                // Separators go only between sections. A heading is added only when the section
                // has a title.
                if (index > 0) rows.Children.Add(DalrenorMenu.Separator());
                if (!string.IsNullOrEmpty(section.Title)) rows.Children.Add(DalrenorMenu.Heading(section.Title));
                foreach (GenerationModelChoice model in section.Models)
                {
                    ToggleButton row = DalrenorMenu.SelectRow(model.Name, _modelId == model.Id,
                        $"Select {model.Name}", checkMarkOnRight: true);
                    ToolTipService.SetToolTip(row, $"Select {model.Name}"
                        + (model.RequiresReferences ? " (requires references)" : ""));
                    // Choosing a row stores the id, refreshes the dependent state and closes this
                    // flyout. The rows' check marks are not redrawn because the flyout is hidden.
                    row.Click += (_, _) =>
                    {
                        _modelId = model.Id;
                        RebuildModelState(false);
                        flyout.Hide();
                    };
                    rows.Children.Add(row);
                }
            }
            // If no section yields a row, a single "No available models match." line takes the
            // place of the list.
            if (rows.Children.Count == 0)
            {
                TextBlock empty = Label("No available models match.", 12);
                empty.Margin = AppTheme.Menu.TitleMargin;
                rows.Children.Add(empty);
            }
        }

        Build();
        flyout.ShowAt(_pickerRow, new()
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight
        });
    }

    /// <summary>
    /// Opens the full model browser in a flyout anchored below the model button.
    /// </summary>
    private void ShowModelSelector()
    {
        Flyout flyout = new() { Content = CreateModelSelector() };
        flyout.ShowAt(_modelButton, new()
        {
            Placement = FlyoutPlacementMode.Bottom
        });
    }

    /// <summary>
    /// Builds the full model browser. It has a back button, a search field, one panel for each
    /// catalog notice and a scrolling list of model rows. Unlike `ShowModelFlyout`, the model list
    /// is read once here, and the search only re-filters that snapshot.
    /// </summary>
    private UIElement CreateModelSelector()
    {
        IReadOnlyList<GenerationModelChoice> models = ModelsForKind();
        IReadOnlyList<GenerationCatalogNotice> notices = _imageCatalog.NoticesFor(_operation);
        StackPanel top = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = AppTheme.Menu.TitleMargin
        };
        Button back = DalrenorMenu.ActionButton(AppTheme.Strings.Back, AppTheme.Strings.BackTo("quote builder"), "Back", DalrenorMenu.Icons.ArrowLeft());
        // Back calls `CollapseModelBrowser` with true. It does nothing when no handler is
        // attached.
        back.Click += (_, _) => CollapseModelBrowser?.Invoke(true);
        Border searchBorder = new()
        {
            Width = AppTheme.Menu.ContentWidth - 210,
            BorderThickness = AppTheme.RoundedControl.ControlBorderThickness,
            BorderBrush = AppTheme.Resolve(AppTheme.Background.Border),
            Background = AppTheme.Resolve(AppTheme.Background.Surface),
            CornerRadius = AppTheme.RoundedControl.SelectCornerRadius,
            Padding = AppTheme.RoundedControl.ComboBoxPadding
        };
        Grid searchGrid = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new(1, GridUnitType.Star) }
            }
        };
        // The icon and the text box share column 0 and lie on top of each other. The box's
        // 18-pixel left padding keeps typed text clear of the 12-pixel icon.
        Icon searchIcon = new()
        {
            Kind = DalrenorIconKind.Search,
            Width = 12,
            Height = 12,
            Foreground = AppTheme.Resolve(AppTheme.Foreground.Muted),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBox search = new()
        {
            BorderThickness = new(0),
            Background = AppTheme.Resolve(AppTheme.Background.Transparent),
            Padding = new(18, 4, 4, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        searchBorder.Child = searchGrid;
        search.TextChanged += (_, _) => BuildModelRows();
        searchGrid.Children.Add(SetColumn(searchIcon, 0));
        searchGrid.Children.Add(SetColumn(search, 0));
        top.Children.Add(back);
        top.Children.Add(searchBorder);
        StackPanel rows = new() { Spacing = 4 };
        StackPanel noticeRows = new() { Spacing = 3 };
        foreach (GenerationCatalogNotice notice in notices)
        {
            StackPanel noticePanel = new()
            {
                Background = AppTheme.Resolve(AppTheme.Background.Muted),
                BorderBrush = AppTheme.Resolve(AppTheme.Background.Border),
                BorderThickness = new(1),
                CornerRadius = AppTheme.Radius.Control,
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new(4, 0, 4, 0),
                Padding = new(9, 6, 9, 6)
            };
            // Account notices show an info icon. Every other notice kind shows a lock.
            noticePanel.Children.Add(new Icon
            {
                Kind = notice.Kind == GenerationCatalogNoticeKind.AccountNotice
                    ? DalrenorIconKind.Info : DalrenorIconKind.Lock,
                Width = 12,
                Height = 12,
                Foreground = AppTheme.Resolve(AppTheme.Foreground.Muted),
                VerticalAlignment = VerticalAlignment.Center
            });
            noticePanel.Children.Add(new TextBlock
            {
                Text = notice.Message,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = AppTheme.Resolve(AppTheme.Foreground.Muted)
            });
            noticeRows.Children.Add(noticePanel);
        }
        // Refills the rows from the models read when the browser was built. It runs once before
        // display and again on each search change.
        void BuildModelRows()
        {
            rows.Children.Clear();
            IReadOnlyList<GenerationModelSection> sections = GenerationModelGrouping.Partition(
                models, search.Text);
            for (int index = 0; index < sections.Count; index++)
            {
                GenerationModelSection section = sections[index];
                if (index > 0) rows.Children.Add(new Border
                {
                    Height = 1,
                    Background = AppTheme.Resolve(AppTheme.Background.Border),
                    Margin = AppTheme.Menu.SeparatorMargin
                });
                if (!string.IsNullOrEmpty(section.Title))
                    rows.Children.Add(new TextBlock
                    {
                        Text = section.Title,
                        FontSize = 11.25,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = AppTheme.Resolve(AppTheme.Foreground.Muted),
                        Margin = new(10, 0, 0, 0)
                    });
                foreach (GenerationModelChoice model in section.Models)
                {
                    ImageModelRowPresentation presentation = ImageModelRowPresentation.For(model);
                    // A model counts as selected only when it can be chosen and its id matches
                    // `_modelId`. A matching model that cannot be chosen shows no check mark.
                    bool isSelected = presentation.CanChoose && _modelId == model.Id;
                    Grid contentGrid = new()
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = presentation.HasAccessControl ? GridLength.Auto : new(0) }
                        }
                    };
                    StackPanel nameBlock = new() { Orientation = Orientation.Vertical, Spacing = 4 };
                    nameBlock.Children.Add(new TextBlock
                    {
                        Text = model.DisplayLabel,
                        FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.Medium,
                        Foreground = presentation.CanChoose ? AppTheme.Resolve(AppTheme.Foreground.Primary)
                            : AppTheme.Resolve(AppTheme.Foreground.Muted)
                    });
                    contentGrid.Children.Add(SetColumn(nameBlock, 0));
                    StackPanel statusPanel = new() { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal, Spacing = 3 };
                    statusPanel.Children.Add(CreditModeBadge(presentation.CreditModeBadge));
                    // `StatusBadge` may return null. In that case the tier badge is left out and
                    // only the credit-mode and access badges appear.
                    TextBlock? tierBadge = StatusBadge(presentation.Tier.DisplayLabel,
                        AppTheme.Resolve(AppTheme.Foreground.Muted));
                    if (tierBadge is not null) statusPanel.Children.Add(tierBadge);
                    statusPanel.Children.Add(new TextBlock
                    {
                        Text = presentation.Access.BadgeText,
                        FontSize = 11.25,
                        FontWeight = FontWeights.Medium,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = AppTheme.Resolve(presentation.Access.Tone == GenerationAccessTone.Blocked
                            ? AppTheme.Foreground.Danger : AppTheme.Foreground.Muted)
                    });
                    contentGrid.Children.Add(SetColumn(statusPanel, 1));
                    if (presentation.HasAccessControl)
                    {
                        Icon check = new()
                        {
                            Width = 12,
                            Height = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed
                        };
                        Uri? iconUri = DalrenorMenu.MenuIconUri(AppTheme.Metric.MenuIconInset, check.ActualTheme);
                        // The check glyph is assigned only when the row is selected and
                        // `MenuIconUri` returns null. In every other case the icon is left without
                        // a kind.
                        if (isSelected && iconUri is null) check.Kind = DalrenorIconKind.Check;
                        contentGrid.Children.Add(SetColumn(check, 2));
                    }
                    // Rows that cannot be chosen are disabled and drawn muted. Their background is
                    // tinted for the Premium tier and muted for any other tier.
                    Button row = new()
                    {
                        Content = DalrenorMenu.MenuContent(contentGrid, 12),
                        BorderThickness = new(0),
                        Background = presentation.CanChoose
                            ? AppTheme.Resolve(AppTheme.Background.Transparent)
                            : AppTheme.Resolve(model.Tier == GenerationModelTier.Premium
                                ? AppTheme.Background.Premium : AppTheme.Background.Muted),
                        Foreground = presentation.CanChoose
                            ? AppTheme.Resolve(AppTheme.Foreground.Primary)
                            : AppTheme.Resolve(AppTheme.Foreground.Muted),
                        Padding = DalrenorMenu.Icons.MenuItemPadding,
                        MinHeight = 36,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        IsEnabled = presentation.CanChoose,
                        CornerRadius = AppTheme.Radius.Control
                    };
                    // Choosing a row stores the id, rebuilds the dependent state and asks the host
                    // to collapse the browser.
                    row.Click += (_, _) =>
                    {
                        _modelId = model.Id;
                        RebuildModelState(false);
                        CollapseModelBrowser?.Invoke(true);
                    };
                    rows.Children.Add(row);
                }
            }
            if (rows.Children.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Text = AppTheme.Strings.NoMatchingModels(),
                    FontSize = 12,
                    Margin = AppTheme.Menu.TitleMargin
                });
        }
        BuildModelRows();
        StackPanel browser = new()
        {
            Background = AppTheme.Resolve(AppTheme.Background.Surface),
            BorderBrush = AppTheme.Resolve(AppTheme.Background.Border),
            BorderThickness = new(1),
            CornerRadius = AppTheme.Radius.Container,
            Width = AppTheme.Menu.ContentWidth,
            Spacing = 8,
            Padding = AppTheme.Menu.Padding
        };
        browser.Children.Add(top);
        // The notice block is added only when the operation has at least one notice.
        if (noticeRows.Children.Count > 0) browser.Children.Add(noticeRows);
        browser.Children.Add(new ScrollViewer
        {
            MaxHeight = 286,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rows
        });
        return browser;
    }

    /// <summary>
    /// `BuildImageParameters` runs first, even for operations that have no primary summary. The
    /// summary text and marker are updated only when the operation has one.
    /// </summary>
    private void UpdateSettingsSummary()
    {
        Dictionary<string, JsonNode?> parameters = BuildImageParameters();
        if (!ImageSettingFormatter.HasPrimarySummary(_operation)) return;
        _settingsSummary.Text = ImageSettingFormatter.Summary(_operation, parameters);
        // A noteworthy setting turns the summary accent-coloured and shows the marker. Otherwise
        // the summary is muted and the marker is hidden.
        bool noteworthy = ImageSettingFormatter.IsNoteworthy(_operation, parameters);
        _settingsSummary.Foreground = AppTheme.Resolve(noteworthy
            ? AppTheme.Foreground.Accent : AppTheme.Foreground.Muted);
        _settingsMarker.Visibility = noteworthy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Puts the shared settings panel back into `_settingsHost` and makes it visible.
    /// `ShowSettingsPanel` moves the panel into a flyout, so it may still be there.
    /// </summary>
    private void RelocateSharedSettings()
    {
        if (_settingsPanel is not null)
        {
            _settingsPanel.Visibility = Visibility.Visible;
            // A XAML element can have only one parent. The panel must therefore be removed from
            // its current parent before it is added to the host.
            if (_settingsPanel.Parent != _settingsHost)
            {
                (_settingsPanel.Parent as Panel)?.Children.Remove(_settingsPanel);
                _settingsHost.Children.Add(_settingsPanel);
            }
            return;
        }
        // With no settings panel there is nothing to move, so the marker is hidden and given a
        // fixed right margin.
        _settingsMarker.Margin = new(0, 0, 4, 0);
        _settingsMarker.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Moves the shared settings panel into a flyout below the settings button. Nothing happens
    /// when no panel exists.
    /// </summary>
    private void ShowSettingsPanel()
    {
        if (_settingsPanel is null) return;
        (_settingsPanel.Parent as Panel)?.Children.Remove(_settingsPanel);
        Flyout flyout = new() { Content = ShowSettingsFlyout(_settingsPanel) };
        _settingsPanel.Visibility = Visibility.Visible;
        flyout.ShowAt(_settingsButton, new()
        {
            Placement = FlyoutPlacementMode.Bottom
        });
    }

    /// <summary>
    /// Wraps the given settings element in a bordered container the width of the menu. A null
    /// element is replaced by the text "Defaults are applied."
    /// </summary>
    private static Border ShowSettingsFlyout(UIElement? settings)
    {
        return new()
        {
            Background = AppTheme.Resolve(AppTheme.Background.Surface),
            BorderBrush = AppTheme.Resolve(AppTheme.Background.Border),
            BorderThickness = new(1),
            CornerRadius = AppTheme.Radius.Container,
            Width = AppTheme.Menu.ContentWidth,
            Child = new Grid
            {
                Margin = AppTheme.Menu.Padding,
                Children =
                {
                    settings ?? new TextBlock
                    {
                        Text = "Defaults are applied.",
                        FontSize = 12
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds a combo item that shows the model name and keeps the model id in Tag.
    /// </summary>
    private static ComboBoxItem ModelItem(GenerationModelChoice choice) => new()
    {
        Content = choice.Name,
        Tag = choice.Id
    };

    /// <summary>
    /// Fills a combo box with the project's finished audio assets, or its finished video assets for
    /// any non-audio kind. It then tries to select the asset whose Url equals `currentUrl`. It
    /// reads the project through `BuildHost.Project` instead of the instance field, because the
    /// method is static.
    /// </summary>
    private static void SetSelectableMedia(ComboBox box, AssetKind kind, string? currentUrl)
    {
        IEnumerable<MediaManifestEntry> assets = BuildHost.Project.Manifest.Entries
            .Where(e => string.IsNullOrEmpty(e.GenerationStatus)
                && e.Type == (kind == AssetKind.Audio ? ClipType.Audio : ClipType.Video));
        box.Items.Clear();
        foreach (MediaManifestEntry asset in assets)
        {
            box.Items.Add(new ComboBoxItem { Content = asset.Name, Tag = asset.Id });
        }
        if (currentUrl is not null)
        {
            // The Url is looked up across the whole manifest, including entries that are still
            // generating. Such an entry has no item in the box, so the lookup finds nothing to
            // select.
            MediaManifestEntry? currentAsset = BuildHost.Project.Manifest.Entries
                .FirstOrDefault(entry => entry.Url == currentUrl);
            if (currentAsset is not null) box.SelectedItem = box.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => (string?)item.Tag == currentAsset.Id);
        }
        // Falls back to the first asset whenever no match was selected. An empty list leaves the
        // box with no selection.
        if (box.SelectedItem is null && box.Items.Count > 0) box.SelectedIndex = 0;
    }
}
