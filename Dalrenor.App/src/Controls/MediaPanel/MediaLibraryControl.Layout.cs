/*
 * Builds the media panel's sort and grouping menu and its live filter flyout, and opens the relink
 * prompt for offline entries. Menu items show their checked state from _mediaViewState when they
 * are built, and each click calls SetSortField, SetSortDirection or SetGroupBy. The filter flyout
 * is rebuilt from scratch on every facet change. Each handler updates _mediaFilter, either
 * directly with a record copy or through ToggleTypeFilter or ToggleColorLabelFilter, and then
 * calls UpdateFilterFlyoutContent again, so check states and counts follow the new filter.
 * OpenRelinkOfflineMediaDialogAsync resolves the entry's display name and required kind, then
 * delegates to OpenRelinkDialogAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls.Primitives;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.App.Theme;
using Dalrenor.App.Controls.Shared;
using Microsoft.UI.Input;
using Microsoft.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using System.IO;
using Dalrenor.App.ViewModels;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl
{
    /// <summary>
    /// Three GroupName values (field, direction, grouping) make each section its own radio group,
    /// so one choice in each section can be checked independently.
    /// </summary>
    private void BuildMediaFilterMenu(MenuFlyout menu)
    {
        AddMediaSortMenuItem(menu, "Name", MediaLibrarySortField.Name);
        AddMediaSortMenuItem(menu, "Type", MediaLibrarySortField.Type);
        AddMediaSortMenuItem(menu, "Color label", MediaLibrarySortField.ColorLabel);
        AddMediaSortMenuItem(menu, "File size", MediaLibrarySortField.FileSize);
        AddMediaSortMenuItem(menu, "Duration", MediaLibrarySortField.Duration);
        AddMediaSortMenuItem(menu, "Created time", MediaLibrarySortField.CreatedTime);
        AddMediaSortMenuItem(menu, "Modified time", MediaLibrarySortField.ModifiedTime);
        AddMediaSortMenuItem(menu, "Added time", MediaLibrarySortField.AddedTime);

        menu.Items.Add(new MenuFlyoutSeparator());

        var ascending = new RadioMenuFlyoutItem { Text = "Ascending", GroupName = "MediaSortDirection", IsChecked = _mediaViewState.SortDirection == MediaLibrarySortDirection.Ascending };
        ascending.Click += (_, _) => SetSortDirection(true);
        menu.Items.Add(ascending);
        var descending = new RadioMenuFlyoutItem { Text = "Descending", GroupName = "MediaSortDirection", IsChecked = _mediaViewState.SortDirection == MediaLibrarySortDirection.Descending };
        descending.Click += (_, _) => SetSortDirection(false);
        menu.Items.Add(descending);

        menu.Items.Add(new MenuFlyoutSeparator());
        AddMediaGroupByMenuItem(menu, "No grouping", MediaLibraryGroupBy.None);
        AddMediaGroupByMenuItem(menu, "Group by color label", MediaLibraryGroupBy.ColorLabel);
        AddMediaGroupByMenuItem(menu, "Group by type", MediaLibraryGroupBy.Type);
    }

    /// <summary>
    /// All sort-field items share the "MediaSortField" group, so checking one clears the others.
    /// </summary>
    private void AddMediaSortMenuItem(MenuFlyout menu, string label, MediaLibrarySortField field)
    {
        var item = new RadioMenuFlyoutItem { Text = label, GroupName = "MediaSortField", IsChecked = _mediaViewState.SortField == field };
        item.Click += (_, _) => SetSortField(field);
        menu.Items.Add(item);
    }

    private void AddMediaGroupByMenuItem(MenuFlyout menu, string label, MediaLibraryGroupBy groupBy)
    {
        var item = new RadioMenuFlyoutItem { Text = label, GroupName = "MediaGroupBy", IsChecked = _mediaViewState.GroupBy == groupBy };
        item.Click += (_, _) => SetGroupBy(groupBy);
        menu.Items.Add(item);
    }

    /// <summary>
    /// Rebuild the live filter flyout's children.
    /// </summary>
    private void UpdateFilterFlyoutContent(ProjectSession session, Flyout flyout)
    {
        // Facet counts based on current search/folder; render against the
        // scoped list so each row's count is a true subtotal.
        var query = MediaLibraryQuery.Execute(session, _currentMediaFolderId, _mediaViewState, MediaLibraryFilter.Empty, false);
        // Passing MediaLibraryFilter.Empty makes the type and status counts ignore the facets
        // already ticked, so the numbers do not drop to zero as boxes are checked.
        var counts = query.Counts;
        // Label counts come from the whole manifest, not from the scoped query, so inside a folder
        // they can differ from the type and status counts.
        var unlabeledCount = session.Manifest.Entries.Count(x => MediaLabelPalette.Find(x.ColorLabel) is null);
        // Entries whose label MediaLabelPalette.Find cannot resolve are dropped here. The
        // dictionary is case-insensitive to match the per-swatch lookups below.
        var countsByLabel = session.Manifest.Entries
            .Select(x => MediaLabelPalette.Find(x.ColorLabel)?.Id)
            .Where(c => c is not null)
            .GroupBy(c => c!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var root = new StackPanel { Width = 248, Spacing = 8 };

        // ── Type ─────────────────────────────────────────────
        root.Children.Add(BuildFlyoutSectionLabel("Type"));
        // Types may be null, and the "== true" comparison treats null as unchecked.
        root.Children.Add(BuildFilterCheckbox(
            "Video", counts.Video,
            _mediaFilter.Types?.Contains(ClipType.Video) == true,
            on => { ToggleTypeFilter(ClipType.Video, on); UpdateFilterFlyoutContent(session, flyout); }));
        root.Children.Add(BuildFilterCheckbox(
            "Audio", counts.Audio,
            _mediaFilter.Types?.Contains(ClipType.Audio) == true,
            on => { ToggleTypeFilter(ClipType.Audio, on); UpdateFilterFlyoutContent(session, flyout); }));
        root.Children.Add(BuildFilterCheckbox(
            "Image", counts.Image,
            _mediaFilter.Types?.Contains(ClipType.Image) == true,
            on => { ToggleTypeFilter(ClipType.Image, on); UpdateFilterFlyoutContent(session, flyout); }));
        // AI Generated sits inside the Type group; this checkbox toggles AiGeneratedOnly.
        root.Children.Add(BuildFilterCheckbox(
            "AI Generated", counts.AiGenerated,
            _mediaFilter.AiGeneratedOnly,
            on =>
            {
                // The "with" expression produces a new filter value instead of changing the
                // current one, and ApplyFilterChange then acts on it.
                _mediaFilter = _mediaFilter with { AiGeneratedOnly = on };
                ApplyFilterChange();
                UpdateFilterFlyoutContent(session, flyout);
            }));

        root.Children.Add(BuildFlyoutDivider());

        // ── Status (mutually exclusive) ──────────────────────
        root.Children.Add(BuildFlyoutSectionLabel("Status"));
        root.Children.Add(BuildFilterCheckbox(
            "In timeline", counts.InTimeline,
            _mediaFilter.InTimelineOnly,
            on =>
            {
                // "In timeline" and "Unused" exclude each other: checking one forces the other
                // off, while unchecking one leaves the other alone. For example, with Unused
                // checked, ticking In timeline gives InTimelineOnly true and UnusedOnly false.
                _mediaFilter = _mediaFilter with
                {
                    InTimelineOnly = on,
                    UnusedOnly = on ? false : _mediaFilter.UnusedOnly,
                };
                ApplyFilterChange();
                UpdateFilterFlyoutContent(session, flyout);
            }));
        root.Children.Add(BuildFilterCheckbox(
            "Unused", counts.Unused,
            _mediaFilter.UnusedOnly,
            on =>
            {
                // Mirror of the In timeline handler: turning Unused on clears InTimelineOnly.
                _mediaFilter = _mediaFilter with
                {
                    UnusedOnly = on,
                    InTimelineOnly = on ? false : _mediaFilter.InTimelineOnly,
                };
                ApplyFilterChange();
                UpdateFilterFlyoutContent(session, flyout);
            }));
        root.Children.Add(BuildFilterCheckbox(
            "Offline", counts.Offline,
            _mediaFilter.OfflineOnly,
            on =>
            {
                // Offline is independent of the two status flags above and can combine with
                // either.
                _mediaFilter = _mediaFilter with { OfflineOnly = on };
                ApplyFilterChange();
                UpdateFilterFlyoutContent(session, flyout);
            }));

        root.Children.Add(BuildFlyoutDivider());

        root.Children.Add(BuildFlyoutSectionLabel("Color label"));
        var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        // No label: ring with a dismiss icon, ringed when the color label filter is "none".
        var noneSelected = string.Equals(_mediaFilter.ColorLabel, "none", StringComparison.OrdinalIgnoreCase);
        var noneButton = new Button
        {
            MinWidth = 0,
            MinHeight = 0,
            Width = 22,
            Height = 22,
            Padding = AppTheme.Padding.None,
            CornerRadius = new CornerRadius(11),
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = noneSelected ? AppTheme.Text.PrimaryBrush : AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(noneSelected ? 2 : 1),
            Content = new FluentIcon
            {
                Width = 12,
                Height = 12,
                Icon = Icons.Dismiss,
                Fill = AppTheme.Text.TertiaryBrush,
            },
        };
        // The tooltip count is unlabeledCount, which covers entries whose label does not resolve
        // to a palette swatch.
        ToolTipService.SetToolTip(noneButton, $"No label ({unlabeledCount})");
        // The "none" string is passed as the label value, so the no-label button toggles through
        // the same path as the colored swatches.
        noneButton.Click += (_, _) => { ToggleColorLabelFilter("none"); UpdateFilterFlyoutContent(session, flyout); };
        swatchRow.Children.Add(noneButton);

        foreach (var swatch in MediaLabelPalette.Swatches)
        {
            var isSelected = string.Equals(_mediaFilter.ColorLabel, swatch.Id, StringComparison.OrdinalIgnoreCase);
            // Falls back to the secondary text brush when the helper has no brush for the swatch
            // id.
            var fill = MediaLabelBrushHelper.BrushFor(swatch.Id) ?? AppTheme.Text.SecondaryBrush;
            // TryGetValue leaves n at 0 when no entry carries this swatch, so the tooltip reads
            // "(0)".
            countsByLabel.TryGetValue(swatch.Id, out var n);
            var b = new Button
            {
                MinWidth = 0,
                MinHeight = 0,
                Width = 22,
                Height = 22,
                Padding = new Thickness(2),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderBrush = isSelected ? AppTheme.Text.PrimaryBrush : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                Content = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Fill = fill,
                },
            };
            ToolTipService.SetToolTip(b, $"{swatch.Name} ({n})");
            var k = swatch.Id;
            // The handler captures this iteration's swatch id, so each button toggles only its own
            // label.
            b.Click += (_, _) => { ToggleColorLabelFilter(k); UpdateFilterFlyoutContent(session, flyout); };
            swatchRow.Children.Add(b);
        }
        root.Children.Add(swatchRow);

        // The clear button appears only while HasActiveFacetFilters is true, so it disappears
        // after the rebuild that follows clearing.
        if (_mediaFilter.HasActiveFacetFilters)
        {
            root.Children.Add(BuildFlyoutDivider());
            var clear = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 28,
                Content = "Clear all filters",
                FontSize = 12,
            };
            clear.Click += (_, _) =>
            {
                // Clearing resets the whole filter to Empty and closes the flyout instead of
                // rebuilding its content.
                _mediaFilter = MediaLibraryFilter.Empty;
                ApplyFilterChange();
                flyout.Hide();
            };
            root.Children.Add(clear);
        }

        // Assigning Content replaces the previous tree, so old checkboxes and their handlers are
        // dropped on each rebuild.
        flyout.Content = root;
    }

    /// <summary>Opens the replace-media prompt for an offline entry by <c>mediaRef</c>.</summary>
    private async Task<bool> OpenRelinkOfflineMediaDialogAsync(string mediaRef)
    {
        // An unknown mediaRef returns false without showing any dialog.
        var entry = session.Manifest.Entries.FirstOrDefault(x => x.Id == mediaRef);
        if (entry is null)
        {
            return false;
        }

        // The dialog shows OriginalName when it is non-empty and the entry id otherwise. The
        // required file kind is derived from the entry's clip type.
        return await OpenRelinkDialogAsync(
            mediaRef,
            entry.OriginalName is { Length: > 0 } name ? name : entry.Id,
            WorkspaceActionService.RequiredMediaKindFor(entry.Type));
    }
}
