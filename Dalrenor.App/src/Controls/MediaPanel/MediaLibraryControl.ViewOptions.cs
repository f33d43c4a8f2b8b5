/*
 * Manages the media library panel's view options: grid or list layout, thumbnail size, sort and
 * grouping, filter facets, the row of active-filter chips, and the warning bar for blocked
 * external media. State lives in two records, _mediaViewState and _mediaFilter, which are replaced
 * through `with` copies rather than changed in place. View-state changes are saved through
 * MediaLibraryViewStore; filter changes are not saved here. After most changes the code calls
 * SyncMediaViewOptions to restyle the toolbar, then RefreshMediaWorkspace, and often
 * LoadMediaThumbnailsAsync on _visibleOrderedMedia after the refresh. Flyouts and menus are
 * rebuilt on every click from the current state, so they never hold stale selections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using StorageDataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using StorageDataPackageOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation;
using StorageDataView = Windows.ApplicationModel.DataTransfer.DataPackageView;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.App.Views.Editor;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.Mcp;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : IEditorPanelSurface
{
    /// <summary>
    /// Ends any inline rename in progress. If a rename has registered a flush callback, that
    /// callback commits it. If rename ids are set without a callback, they are simply dropped and
    /// nothing is committed.
    /// </summary>
    public void FlushPendingEdits()
    {
        if (_flushInlineRename != null)
        {
            // The field is cleared before the callback runs, so a re-entrant call from inside
            // flush() finds it null and cannot run the callback a second time.
            var flush = _flushInlineRename;
            _flushInlineRename = null;
            flush();
        }
        else if (_renamingMediaId != null || _renamingFolderId != null)
        {
            _renamingMediaId = null;
            _renamingFolderId = null;
        }
    }

    public void ShowOfflineFilter()
    {
        // Replaces the whole filter rather than adding to it, so any type, label or state facets
        // are dropped and only OfflineOnly stays active. The filter is not saved.
        _mediaFilter = MediaLibraryFilter.Empty with { OfflineOnly = true };
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
    }

    /// <summary>
    /// Each block checks its own named element for null and is skipped on its own, so the method
    /// can run before the toolbar exists. It only restyles controls and does not refresh content.
    /// </summary>
    private void SyncMediaViewOptions()
    {
        if (MediaThumbSlider != null)
        {
            // Raising this flag while the value is written makes MediaThumbSlider_ValueChanged
            // return early. Without it, a programmatic change would count as user input and clear
            // the thumbnail cache. The finally block resets the flag even if the assignment
            // throws.
            _syncingThumbSlider = true;
            try { MediaThumbSlider.Value = (int)_mediaViewState.ThumbnailSize; }
            finally { _syncingThumbSlider = false; }
        }

        if (MediaLayoutGridBtn != null && MediaLayoutListBtn != null)
        {
            // Only the grid layout shows the size slider. The active layout button gets the
            // selected brush and readable icon, and the other button goes transparent with a
            // tertiary icon.
            bool isGrid = _mediaViewState.Layout == MediaLibraryLayout.Grid;
            if (MediaThumbSliderPanel != null)
            {
                MediaThumbSliderPanel.Visibility = isGrid ? Visibility.Visible : Visibility.Collapsed;
            }
            MediaLayoutGridBtn.Background = isGrid ? AppTheme.Accent.SelectedBrush : new SolidColorBrush(Colors.Transparent);
            MediaLayoutGridIcon.Fill = isGrid ? AppTheme.Accent.ReadableBrush : AppTheme.Text.TertiaryBrush;
            MediaLayoutListBtn.Background = !isGrid ? AppTheme.Accent.SelectedBrush : new SolidColorBrush(Colors.Transparent);
            MediaLayoutListIcon.Fill = !isGrid ? AppTheme.Accent.ReadableBrush : AppTheme.Text.TertiaryBrush;
        }

        if (MediaFilterBtn != null)
        {
            // The badge shows the facet count. For example, two selected types plus UnusedOnly
            // displays 3. When the count is zero the badge text is emptied and collapsed.
            int activeFacets = CountActiveFilterFacets();
            bool hasActive = activeFacets > 0;
            MediaFilterBtn.Background = hasActive ? AppTheme.Accent.SelectedBrush : new SolidColorBrush(Colors.Transparent);
            MediaFilterBtn.BorderBrush = hasActive ? AppTheme.Accent.BrandBrush : new SolidColorBrush(Colors.Transparent);
            MediaFilterIcon.Fill = hasActive ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush;
            MediaFilterBadgeText.Text = hasActive ? activeFacets.ToString() : "";
            MediaFilterBadgeText.Visibility = hasActive ? Visibility.Visible : Visibility.Collapsed;
        }

        if (MediaSortBtn != null)
        {
            string fieldName = SortFieldDisplayName(_mediaViewState.SortField);
            string orderName = _mediaViewState.SortAscending ? "Asc" : "Desc";
            // Any GroupBy value other than Folders or Type, including None, is labelled "None". A
            // descending sort grouped by type gives a tooltip ending in "(Desc) · Group: Type".
            string groupName = _mediaViewState.GroupBy switch
            {
                MediaLibraryGroupBy.Folders => "Folders",
                MediaLibraryGroupBy.Type => "Type",
                _ => "None"
            };
            ToolTipService.SetToolTip(MediaSortBtn, $"Sort: {fieldName} ({orderName}) · Group: {groupName}");
        }
    }

    /// <summary>
    /// Each selected clip type counts as its own facet, while every other active flag or label
    /// counts as one. Types {video, audio} with AiGeneratedOnly and ColorLabel "none" gives 4. The
    /// "none" label counts because it is non-blank. Search text is not counted.
    /// </summary>
    private int CountActiveFilterFacets()
    {
        int count = 0;
        if (_mediaFilter.Types is { Count: > 0 }) count += _mediaFilter.Types.Count;
        if (_mediaFilter.AiGeneratedOnly) count++;
        if (_mediaFilter.InTimelineOnly) count++;
        if (_mediaFilter.UnusedOnly) count++;
        if (_mediaFilter.OfflineOnly) count++;
        if (!string.IsNullOrWhiteSpace(_mediaFilter.ColorLabel)) count++;
        return count;
    }

    private void MediaLayoutGrid_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the already active layout returns before saving, so no refresh or thumbnail
        // reload happens.
        if (_mediaViewState.Layout == MediaLibraryLayout.Grid) return;
        _mediaViewState = _mediaViewState with { Layout = MediaLibraryLayout.Grid };
        MediaLibraryViewStore.Save(_mediaViewState);

        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    private void MediaLayoutList_Click(object sender, RoutedEventArgs e)
    {
        if (_mediaViewState.Layout == MediaLibraryLayout.List) return;
        _mediaViewState = _mediaViewState with { Layout = MediaLibraryLayout.List };
        MediaLibraryViewStore.Save(_mediaViewState);

        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    private void MediaThumbSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncingThumbSlider) return;
        // Rounds the slider value to the nearest integer and clamps it to 0–3 before casting to
        // the size enum. For example, 2.6 becomes 3, -1 becomes 0 and 5 becomes 3.
        var newSize = (MediaThumbnailSize)Math.Clamp((int)Math.Round(e.NewValue), 0, 3);
        if (newSize == _mediaViewState.ThumbnailSize) return;

        _mediaViewState = _mediaViewState with { ThumbnailSize = newSize };
        MediaLibraryViewStore.Save(_mediaViewState);

        // Drop cached thumbnails at the old size so the next load decodes at the new size.
        _mediaThumbCache.Clear();
        // Clears Thumbnail on every item in _allMediaItems, not only the visible ones, so no item
        // keeps a bitmap decoded at the previous size.
        foreach (var item in _allMediaItems) item.Thumbnail = null;

        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    /// <summary>
    /// Only the grid layout reacts to width changes. _lastMediaGridWidth is updated only when a
    /// refresh happens, so small changes add up against the last refreshed width. From 300, the
    /// widths 305 and 310 are ignored and 312 refreshes.
    /// </summary>
    private void MediaWorkspaceScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_mediaViewState.Layout != MediaLibraryLayout.Grid) return;
        if (Math.Abs(e.NewSize.Width - _lastMediaGridWidth) < 12) return;
        _lastMediaGridWidth = e.NewSize.Width;
        RefreshMediaWorkspace();
    }

    /// <summary>
    /// Returns without showing anything when there is no session. Each control changes _mediaFilter
    /// as soon as it is clicked, and the flyout stays open so several facets can be set in one
    /// visit.
    /// </summary>
    private void MediaFilterBtn_Click(object sender, RoutedEventArgs e)
    {
        var session = AppSession.Current.Session;
        if (session == null) return;

        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight, ShouldConstrainToRootBounds = true };

        var stack = new StackPanel { Spacing = AppTheme.Spacing.MdNudge, Width = 240 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new TextBlock
        {
            Text = "Filter" ,
            FontSize = AppTheme.FontSize.LgHero,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = AppTheme.Text.PrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(titleText);
        Grid.SetColumn(titleText, 0);

        // Reset appears only while some facet is active. It restores MediaLibraryFilter.Empty and
        // closes the flyout, but it leaves the search text and deep-search state alone.
        if (CountActiveFilterFacets() > 0)
        {
            var resetBtn = new Button
            {
                Content = "Reset",
                FontSize = AppTheme.FontSize.Sm,
                MinWidth = 0,
                MinHeight = 0,
                Padding = AppTheme.Padding.XsXxs,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Foreground = AppTheme.Accent.ReadableBrush
            };
            resetBtn.Click += (_, _) =>
            {
                _mediaFilter = MediaLibraryFilter.Empty;
                SyncMediaViewOptions();
                RefreshMediaWorkspace();
                LoadMediaThumbnailsAsync(_visibleOrderedMedia);
                if (flyout != null) flyout.Hide();
            };
            header.Children.Add(resetBtn);
            Grid.SetColumn(resetBtn, 1);
        }
        stack.Children.Add(header);

        // ── Asset Type ──────────────────────────────────────────────
        stack.Children.Add(BuildFlyoutSectionLabel("Assets"));
        var typePanel = new StackPanel { Spacing = AppTheme.Spacing.XxsNudge };
        // Five clip types are offered. Each checkbox's Tag holds its ClipType, so the shared
        // handler reads the type back from the sender.
        var typeChips = new[] { ClipType.video, ClipType.image, ClipType.audio, ClipType.sequence, ClipType.subtitle };
        foreach (var t in typeChips)
        {
            var cb = new CheckBox
            {
                Content = MediaKindGroup.DisplayName(t.ToString()),
                IsChecked = _mediaFilter.Types != null && _mediaFilter.Types.Contains(t),
                Tag = t
            };
            AutomationProperties.SetName(cb, "Filter " + MediaKindGroup.DisplayName(t.ToString()));
            cb.Click += (s, _) =>
            {
                var type = (ClipType)((CheckBox)s).Tag!;
                // IsChecked has already flipped by the time Click fires, so this value is the new
                // state.
                ToggleTypeFilter(type, ((CheckBox)s).IsChecked == true);
            };
            typePanel.Children.Add(cb);
        }
        stack.Children.Add(typePanel);

        // ── Organize & State ─────────────────────────────────────────
        stack.Children.Add(BuildFlyoutSectionLabel("Organize & State"));
        var statePanel = new StackPanel { Spacing = AppTheme.Spacing.XxsNudge };
        // OfflineOnly has no checkbox here. It is set only by ShowOfflineFilter and removed
        // through its chip, Reset or Clear all.
        var aiCheck = new CheckBox { Content = "AI Generated", IsChecked = _mediaFilter.AiGeneratedOnly };
        aiCheck.Click += (s, _) => { _mediaFilter = _mediaFilter with { AiGeneratedOnly = ((CheckBox)s).IsChecked == true }; ApplyFilterChange(); };
        statePanel.Children.Add(aiCheck);
        var timelineCheck = new CheckBox { Content = "In timeline", IsChecked = _mediaFilter.InTimelineOnly };
        timelineCheck.Click += (s, _) => { _mediaFilter = _mediaFilter with { InTimelineOnly = ((CheckBox)s).IsChecked == true }; ApplyFilterChange(); };
        statePanel.Children.Add(timelineCheck);
        var unusedCheck = new CheckBox { Content = "Unused only", IsChecked = _mediaFilter.UnusedOnly };
        unusedCheck.Click += (s, _) => { _mediaFilter = _mediaFilter with { UnusedOnly = ((CheckBox)s).IsChecked == true }; ApplyFilterChange(); };
        statePanel.Children.Add(unusedCheck);
        stack.Children.Add(statePanel);

        // ── Label ────────────────────────────────────────────────────
        stack.Children.Add(BuildFlyoutSectionLabel("Label"));
        var labelPanel = new WrapPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, HorizontalSpacing = AppTheme.Spacing.Xs, VerticalSpacing = AppTheme.Spacing.Xs };
        
        // No label option
        var noneBtn = new Button
        {
            MinWidth = AppTheme.Sizes.WorkspaceRailWidth,
            MinHeight = AppTheme.Sizes.WorkspaceRailWidth,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(AppTheme.Sizes.RadiusMd),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = (_mediaFilter.ColorLabel == null || _mediaFilter.ColorLabel == "none") ? new Thickness(2) : new Thickness(1),
            BorderBrush = (_mediaFilter.ColorLabel == null || _mediaFilter.ColorLabel == "none") ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush,
            Tag = "none",
            Content = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = AppTheme.Sizes.SpecialButtonIconSize, Height = AppTheme.Sizes.SpecialButtonIconSize, Fill = AppTheme.Text.TertiaryBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        ToolTipService.SetToolTip(noneBtn, "No Label");
        AutomationProperties.SetName(noneBtn, "No Label Filter");
        noneBtn.Click += (s, _) => ToggleColorLabelFilter("none");
        labelPanel.Children.Add(noneBtn);

        foreach (var hex in Dalrenor.Core.Ui.MediaLabelPalette.Swatches.Select(swatch => swatch.Hex))
        {
            // The token is the palette entry's Id when Find returns one, otherwise the hex without
            // its '#'. For example, an unmatched "#AABBCC" becomes "AABBCC". The swatch brush
            // falls back to the brand brush when the helper returns null.
            string token = Dalrenor.Core.Ui.MediaLabelPalette.Find(hex)?.Id ?? hex.TrimStart('#');
            var brush = MediaLabelBrushHelper.BrushFor(hex) ?? Dalrenor.App.Theme.AppTheme.Accent.BrandBrush;
            // The case-insensitive match lets a stored token in different casing still highlight
            // its swatch.
            bool isActive = string.Equals(_mediaFilter.ColorLabel, token, StringComparison.OrdinalIgnoreCase);
            
            var btn = new Button
            {
                MinWidth = AppTheme.Sizes.WorkspaceRailWidth,
                MinHeight = AppTheme.Sizes.WorkspaceRailWidth,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(AppTheme.Sizes.RadiusMd),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = isActive ? new Thickness(2) : new Thickness(1),
                BorderBrush = isActive ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush,
                Tag = token,
                Content = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = AppTheme.Sizes.SpecialButtonIconSize, Height = AppTheme.Sizes.SpecialButtonIconSize, Fill = brush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            ToolTipService.SetToolTip(btn, Dalrenor.Core.Ui.MediaLabelPalette.DisplayNameFor(token));
            AutomationProperties.SetName(btn, Dalrenor.Core.Ui.MediaLabelPalette.DisplayNameFor(token) + " Label Filter");
            btn.Click += (s, _) => ToggleColorLabelFilter((string)((Button)s).Tag!);
            labelPanel.Children.Add(btn);
        }
        stack.Children.Add(labelPanel);

        flyout.Content = stack;
        flyout.ShowAt(MediaFilterBtn);
    }

    /// <summary>
    /// Builds a new HashSet from the current types instead of changing the existing collection. An
    /// empty result is stored as null, so removing the last type leaves no type facet for the count
    /// or the chips.
    /// </summary>
    private void ToggleTypeFilter(ClipType type, bool enabled)
    {
        var set = _mediaFilter.Types != null ? new HashSet<ClipType>(_mediaFilter.Types) : new HashSet<ClipType>();
        if (enabled) set.Add(type);
        else set.Remove(type);
        _mediaFilter = _mediaFilter with { Types = set.Count > 0 ? set : null };
        ApplyFilterChange();
    }

    private void ToggleColorLabelFilter(string token)
    {
        // Clicking the active label, compared case-insensitively, clears it to null. Clicking any
        // other label replaces the active one, so at most one label filter exists.
        string? nextLabel = string.Equals(_mediaFilter.ColorLabel, token, StringComparison.OrdinalIgnoreCase) ? null : token;
        _mediaFilter = _mediaFilter with { ColorLabel = nextLabel };
        ApplyFilterChange();
    }

    /// <summary>
    /// The common tail for filter edits. Unlike view-state setters, it does not call
    /// MediaLibraryViewStore.Save.
    /// </summary>
    private void ApplyFilterChange()
    {
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }
    private void MediaSortBtn_Click(object sender, RoutedEventArgs e)
    {
        // Three separate radio GroupNames keep field, direction and grouping each to a single
        // checked item, matching _mediaViewState at the moment the menu opens.
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight, ShouldConstrainToRootBounds = true };
        WindowPopout.SetConstrainContextMenu(menu, true);

        void AddSortItem(string text, MediaLibrarySortField field)
        {
            var item = new RadioMenuFlyoutItem { Text = text, GroupName = "MediaSortField", IsChecked = _mediaViewState.SortField == field };
            item.Click += (_, _) => SetSortField(field);
            menu.Items.Add(item);
        }

        AddSortItem("Sort by Name", MediaLibrarySortField.Name);
        AddSortItem("Sort by Date added", MediaLibrarySortField.DateAdded);
        AddSortItem("Sort by Duration", MediaLibrarySortField.Duration);
        AddSortItem("Sort by Type", MediaLibrarySortField.Type);
        AddSortItem("Sort by In timeline", MediaLibrarySortField.InTimeline);

        menu.Items.Add(new MenuFlyoutSeparator());

        // Direction
        var ascItem = new RadioMenuFlyoutItem { Text = "Ascending", GroupName = "MediaSortDir", IsChecked = _mediaViewState.SortAscending };
        ascItem.Click += (_, _) => SetSortDirection(true);
        menu.Items.Add(ascItem);

        var desItem = new RadioMenuFlyoutItem { Text = "Descending", GroupName = "MediaSortDir", IsChecked = !_mediaViewState.SortAscending };
        desItem.Click += (_, _) => SetSortDirection(false);
        menu.Items.Add(desItem);

        menu.Items.Add(new MenuFlyoutSeparator());

        void AddGroupItem(string text, MediaLibraryGroupBy g)
        {
            var item = new RadioMenuFlyoutItem { Text = text, GroupName = "MediaGroup", IsChecked = _mediaViewState.GroupBy == g };
            item.Click += (_, _) => SetGroupBy(g);
            menu.Items.Add(item);
        }

        AddGroupItem("Group by Folders", MediaLibraryGroupBy.Folders);
        AddGroupItem("Group by Type", MediaLibraryGroupBy.Type);
        AddGroupItem("No grouping (Flat)", MediaLibraryGroupBy.None);

        menu.ShowAt(MediaSortBtn);
    }

    /// <summary>
    /// Choosing the current field again flips the direction. Choosing a new field resets the
    /// direction to its default: ascending for Name and Type, descending for Date added, Duration
    /// and In timeline. Picking Duration while sorted by Name gives Duration, descending.
    /// </summary>
    private void SetSortField(MediaLibrarySortField field)
    {
        if (_mediaViewState.SortField == field)
        {
            _mediaViewState = _mediaViewState with { SortAscending = !_mediaViewState.SortAscending };
        }
        else
        {
            _mediaViewState = _mediaViewState with
            {
                SortField = field,
                // Default order when switching categories
                SortAscending = field == MediaLibrarySortField.Name || field == MediaLibrarySortField.Type
            };
        }
        MediaLibraryViewStore.Save(_mediaViewState);
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
    }

    private void SetSortDirection(bool ascending)
    {
        // Returns early when the direction is unchanged, so no save or refresh happens.
        if (_mediaViewState.SortAscending == ascending) return;
        _mediaViewState = _mediaViewState with { SortAscending = ascending };
        MediaLibraryViewStore.Save(_mediaViewState);
        SyncMediaViewOptions();
        RefreshMediaWorkspace();
    }

    private void SetGroupBy(MediaLibraryGroupBy groupBy)
    {
        // An unchanged grouping returns early. A change also reloads thumbnails after the refresh.
        if (_mediaViewState.GroupBy == groupBy) return;
        _mediaViewState = _mediaViewState.WithGroupBy(groupBy);
        MediaLibraryViewStore.Save(_mediaViewState);

        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }
    private void MediaMoreBtn_Click(object sender, RoutedEventArgs e)
    {
        var session = AppSession.Current.Session;
        // The offline count is computed once, when the menu opens. With no session it is 0 and the
        // relink label carries no count. Three offline entries give "Relink offline media (3)…".
        int offlineCount = session == null
            ? 0
            : MediaRelinkPlanner.FindOfflineEntries(session).Count;

        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight, ShouldConstrainToRootBounds = true };
        WindowPopout.SetConstrainContextMenu(flyout, true);

        var importItem = new MenuFlyoutItem { Text = "Import folder…" };
        importItem.Click += ImportFolder_Click;
        flyout.Items.Add(importItem);

        var matteItem = new MenuFlyoutItem { Text = "Create matte…" };
        matteItem.Click += CreateMatte_Click;
        flyout.Items.Add(matteItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var unusedItem = new MenuFlyoutItem { Text = "Select unused" };
        unusedItem.Click += (_, _) => SelectUnusedMediaAction();
        flyout.Items.Add(unusedItem);

        var relinkItem = new MenuFlyoutItem
        {
            Text = offlineCount > 0 ? $"Relink offline media ({offlineCount})…" : "Relink offline media…"
        };
        relinkItem.Click += async (_, _) => await OpenRelinkOfflineMediaDialogAsync(null);
        flyout.Items.Add(relinkItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var organizeItem = new MenuFlyoutItem { Text = "Organize with Agent…" };
        organizeItem.Click += (_, _) => StartOrganizeWithAgent(scopedToSelection: false);
        flyout.Items.Add(organizeItem);

        flyout.ShowAt(MediaMoreBtn);
    }

    /// <summary>
    /// Rebuilds the chip area from scratch: one chip per active facet plus one for a deep-search
    /// query. Each chip carries its own removal action. Chips are packed into horizontal StackPanel
    /// rows using an estimated width, since those rows do not wrap on their own.
    /// </summary>
    private void RebuildActiveFilterChips()
    {
        if (MediaActiveFiltersPanel == null) return;
        MediaActiveFiltersPanel.Children.Clear();

        var chips = new List<(string Text, Action Remove)>();
        
        if (_mediaFilter.Types is { Count: > 0 })
        {
            // Types are sorted by enum value so the chip order stays stable whatever order the set
            // returns.
            foreach (var t in _mediaFilter.Types.OrderBy(x => x))
            {
                var captured = t;
                // Removing a type chip goes through ToggleTypeFilter, which drops Types to null
                // when this was the last type.
                chips.Add((MediaKindGroup.DisplayName(t.ToString()), () => ToggleTypeFilter(captured, false)));
            }
        }

        if (_mediaFilter.AiGeneratedOnly)
            chips.Add(("AI Generated", () => { _mediaFilter = _mediaFilter with { AiGeneratedOnly = false }; ApplyFilterChange(); }));
        if (_mediaFilter.InTimelineOnly)
            chips.Add(("In timeline", () => { _mediaFilter = _mediaFilter with { InTimelineOnly = false }; ApplyFilterChange(); }));
        if (_mediaFilter.UnusedOnly)
            chips.Add(("Unused", () => { _mediaFilter = _mediaFilter with { UnusedOnly = false }; ApplyFilterChange(); }));
        if (_mediaFilter.OfflineOnly)
            chips.Add(("Offline", () => { _mediaFilter = _mediaFilter with { OfflineOnly = false }; ApplyFilterChange(); }));
        if (!string.IsNullOrWhiteSpace(_mediaFilter.ColorLabel))
        {
            string token = _mediaFilter.ColorLabel!;
            // The "none" token reads "No label"; any other token shows the palette's display name
            // after "Label: ".
            string caption = token.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? "No label"
                : "Label: " + MediaLabelPalette.DisplayNameFor(token);
            chips.Add((caption, () => { _mediaFilter = _mediaFilter with { ColorLabel = null }; ApplyFilterChange(); }));
        }
        if (!string.IsNullOrEmpty(_mediaDeepSearchQuery))
            chips.Add(($"Spoken/Visual: “{_mediaDeepSearchQuery}”", ResetMediaSearch));

        // With nothing active the panel collapses and no "Clear all" button is added.
        if (chips.Count == 0)
        {
            MediaActiveFiltersPanel.Visibility = Visibility.Collapsed;
            return;
        }

        MediaActiveFiltersPanel.Visibility = Visibility.Visible;
        const double maxChipsWidth = 296; // 320 PaneWidth - 16 Padding - 8 Clear All margin
        StackPanel? currentRowPanel = null;
        double currentRowWidth = 0;

        foreach (var (text, remove) in chips)
        {
            // Width is estimated as 7 px per character plus 28, at least 64. "AI Generated" (12
            // chars) gives 112 and "Unused" gives 70. These two fill a row to 116 + 74 = 190. "In
            // timeline" (105) still fits, since 190 + 105 = 295 ≤ 296, and any later chip starts a
            // new row.
            double estWidth = Math.Max(64, text.Length * 7 + 28);
            if (currentRowPanel == null || currentRowWidth + estWidth > maxChipsWidth)
            {
                currentRowPanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
                MediaActiveFiltersPanel.Children.Add(currentRowPanel);
                currentRowWidth = 0;
            }

            // The extra 4 matches the row's Spacing between chips.
            currentRowWidth += estWidth + 4;

            var removeBtn = new Button
            {
                MinWidth = 0, MinHeight = 0, Padding = AppTheme.Padding.Xxs,
                Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
                Content = new FluentIcon { Width = 10, Height = 10, Icon = Icons.Dismiss, Fill = AppTheme.Accent.ReadableBrush }
            };
            AutomationProperties.SetName(removeBtn, "Remove filter " + text);
            removeBtn.Click += (_, _) => remove();

            var chip = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 4
            };
            chip.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11,
                Foreground = AppTheme.Accent.ReadableBrush, VerticalAlignment = VerticalAlignment.Center
            });
            chip.Children.Add(removeBtn);

            var chipBorder = new Border
            {
                Background = AppTheme.Accent.SelectedBrush,
                BorderBrush = AppTheme.Accent.BrandBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Padding = AppTheme.Padding.SmXxsRightXs,
                Child = chip
            };

            currentRowPanel.Children.Add(chipBorder);
        }

        var clear = new Button
        {
            MinWidth = 0, MinHeight = 0, Padding = AppTheme.Padding.XsXxs,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            Foreground = AppTheme.Text.SecondaryBrush, FontSize = 11,
            Content = "Clear all"
        };
        clear.Click += (_, _) => ClearAllMediaFiltersAndSearch();

        // Sets aside 60 px for "Clear all". If that does not fit after the last chip, it starts
        // its own row.
        if (currentRowPanel == null || currentRowWidth + 60 > maxChipsWidth)
        {
            currentRowPanel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4 };
            MediaActiveFiltersPanel.Children.Add(currentRowPanel);
        }
        currentRowPanel.Children.Add(clear);
    }

    /// <summary>
    /// Resets the filter facets and every piece of search state together. It clears the live text,
    /// deep-search refs and query, increments _mediaSearchGeneration and empties the search box
    /// before refreshing.
    /// </summary>
    private void ClearAllMediaFiltersAndSearch()
    {
        _mediaFilter = MediaLibraryFilter.Empty;

        _mediaLiveSearchText = "";
        _mediaDeepSearchRefs = null;
        _mediaDeepSearchQuery = null;
        _mediaSearchGeneration++;
        if (MediaSearchBox != null) MediaSearchBox.Text = "";

        SyncMediaViewOptions();
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    private void RefreshExternalMediaBar()
    {
        if (ExternalMediaBar == null) return;

        var session = AppSession.Current.Session;
        // When there is no session, the empty array stands in for the blocked list so the count
        // check below can run.
        var blocked = session?.ExternalMedia.Blocked(session.Manifest)
                      ?? Array.Empty<BlockedExternalMedia>();
        if (session == null || blocked.Count == 0)
        {
            ExternalMediaBar.IsOpen = false;
            return;
        }

        string signature = ExternalMediaSignature(blocked);
        // A dismissal holds only for the same session object (reference equality) with an
        // identical blocked-list signature. A new session, or any added, removed or changed entry,
        // reopens the bar.
        if (ReferenceEquals(_externalMediaDismissedSession, session)
            && _externalMediaDismissedSignature == signature)
        {
            return;
        }

        // The title is singular for exactly one file and plural otherwise.
        ExternalMediaBar.Title = blocked.Count == 1
            ? "1 file outside this project is blocked"
            : $"{blocked.Count} files outside this project are blocked";
        ExternalMediaBar.Message = "Dalrenor won't play, export, or share them with the agent until you allow them.";
        ExternalMediaBar.IsOpen = true;
    }

    private void ExternalMediaBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        var session = AppSession.Current.Session;
        if (session == null) return;
        // Records the session and the signature of the list that is blocked at close time.
        // RefreshExternalMediaBar keeps the bar closed while both still match.
        _externalMediaDismissedSession = session;
        _externalMediaDismissedSignature = ExternalMediaSignature(session.ExternalMedia.Blocked(session.Manifest));
    }

    private async void ExternalMediaReview_Click(object sender, RoutedEventArgs e)
    {
        await ReviewExternalMediaAsync();
    }

    /// <summary>
    /// Each entry becomes "MediaRef|Path|Concern" and entries are joined by newlines. Order
    /// matters, so the same entries in a different order produce a different signature.
    /// </summary>
    private static string ExternalMediaSignature(IReadOnlyList<BlockedExternalMedia> blocked)
        => string.Join("\n", blocked.Select(b => $"{b.MediaRef}|{b.Path}|{b.Concern}"));
}
