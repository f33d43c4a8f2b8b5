/*
 * Loads the project list and keeps the home view in step with search, sort, view mode and
 * selection. ReloadProjects reads the registry, wraps each entry in a view model and reconciles
 * the selection. It then calls ApplyFilterAndSort to bind the visible list and starts a
 * cancellable background pass for thumbnails, folder sizes and unlisted-project discovery. Each
 * background result is posted to the UI thread and dropped if its token was cancelled, because a
 * newer reload has replaced the items. ApplyFilterAndSort ends by refreshing the size header,
 * selection bar and banners, which all read _shownProjects and _selectedPaths.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.IO;
using Dalrenor.Core.Project;
using Dalrenor.Core.Ui;
using static Dalrenor.App.Controls.Shared.Icons;
using WinRT.Interop;

namespace Dalrenor.App.Views;

public sealed partial class HomePage
{
    private void LoadHomePreferences()
    {
        _suppressPreferenceSave = true;
        try
        {
            var prefs = UserPreferences.Load();
            // Stored strings are turned into enum values by HomeProjectQuery, which the save path
            // mirrors with ToTag.
            _viewMode = HomeProjectQuery.ParseViewMode(prefs.Home.ViewMode);
            _sortBy = HomeProjectQuery.ParseSort(prefs.Home.SortBy);

            var sortTag = HomeProjectQuery.ToTag(_sortBy);
            // Finds the sort item by tag, ignoring case. If none matches, the first item set in
            // XAML stays selected.
            foreach (var item in SortBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, sortTag, StringComparison.OrdinalIgnoreCase))
                {
                    SortBox.SelectedItem = item;
                    break;
                }
            }

            SyncViewModeButtons();
        }
        finally
        {
            // Cleared in finally, so one failed load does not block every later save.
            _suppressPreferenceSave = false;
        }
    }

    private void SaveHomePreferences()
    {
        if (_suppressPreferenceSave) return;
        try
        {
            // Loads the stored preferences again before changing them, so other settings in the
            // same file are kept. A failed load or save is swallowed and the view still changes.
            var prefs = UserPreferences.Load();
            prefs.Home.ViewMode = HomeProjectQuery.ToTag(_viewMode);
            prefs.Home.SortBy = HomeProjectQuery.ToTag(_sortBy);
            UserPreferences.Save(prefs);
        }
        catch
        {
        }
    }

    private void CancelBackgroundLoad()
    {
        // Exchange takes the current source and leaves null in one step, so two callers never
        // cancel and dispose the same source.
        var cts = Interlocked.Exchange(ref _backgroundLoadCts, null);
        if (cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private async Task CancelAndWaitBackgroundLoadAsync()
    {
        CancelBackgroundLoad();
        var task = _backgroundLoadTask;
        if (task is not null && !task.IsCompleted)
        {
            // Waits at most 500 ms for the cancelled pass to finish. A scan stuck in a slow folder
            // does not hold the caller longer than that.
            try { _ = await Task.WhenAny(task, Task.Delay(500)); }
            catch { }
        }
    }

    private void ReloadProjects(bool preserveSelection = false)
    {
        // The previous pass is cancelled first, because it still refers to the old view models.
        CancelBackgroundLoad();
        List<ProjectItemViewModel> items;
        try
        {
            // If the registry read fails, the error is shown and the current list and selection
            // stay as they were.
            items = AppSession.Current.LoadRecentProjects()
                .Select(e => new ProjectItemViewModel(e))
                .ToList();
        }
        catch (Exception ex)
        {
            ShowError("Could not load projects", ex.Message);
            return;
        }

        if (!preserveSelection)
        {
            _selectedPaths.Clear();
            _selectionAnchorPath = null;
            _selectionMode = false;
        }
        else
        {
            // With preserveSelection, paths that left the registry are dropped, and selection mode
            // ends only when the list is now empty.
            var valid = items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _selectedPaths.RemoveWhere(p => !valid.Contains(p));
            if (_selectedPaths.Count == 0 && items.Count == 0)
                _selectionMode = false;
        }

        _allProjects = items;
        // New view models start without selection flags, so the flags are copied from the path set
        // before binding.
        SyncSelectionStateToItems();
        ApplyFilterAndSort();
        // Started last, so the pass fills in the list that was just bound.
        StartBackgroundMetadataAndDiscovery(items);
    }

    private void StartBackgroundMetadataAndDiscovery(IReadOnlyList<ProjectItemViewModel> items)
    {
        var cts = new CancellationTokenSource();
        _backgroundLoadCts = cts;
        var ct = cts.Token;

        // Thumbnails load on the caller's UI context, one item at a time.
        var thumbs = LoadThumbnailsAsync(items, ct);

        // Sizes are computed one project at a time on the thread pool, and missing folders are
        // skipped.
        var sizes = Task.Run(() =>
        {
            foreach (var item in items)
            {
                if (ct.IsCancellationRequested) return;
                if (!item.IsAccessible) continue;
                var bytes = ProjectPackageOperations.CalculateDirectorySizeBytes(item.Path, ct);
                if (ct.IsCancellationRequested) return;
                // Each size is posted as soon as it is known, so cards fill in one by one and the
                // total in the header grows.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    item.SetSizeBytes(bytes);
                    UpdateTotalSizeHeader();
                    // The selection summary shows the selected total in bytes, so it is refreshed
                    // only when this item is selected.
                    if (_selectedPaths.Contains(item.Path))
                        UpdateSelectionChrome();
                });
            }

            // A size sort is only correct once every size is known, so the list is sorted again
            // once after the loop rather than for each item. The sort is checked again on the UI
            // thread in case the user changed it meanwhile.
            if (!ct.IsCancellationRequested && _sortBy == HomeProjectSort.Size)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ct.IsCancellationRequested && _sortBy == HomeProjectSort.Size)
                        ApplyFilterAndSort();
                });
            }
        }, ct);

        var discovery = Task.Run(() =>
        {
            IReadOnlyList<DiscoveredProject> discovered;
            // A failed discovery is swallowed, and the unlisted banner stays as it was.
            try { discovered = AppSession.Current.DiscoverUnmanagedProjects(ct); }
            catch { return; }

            if (ct.IsCancellationRequested) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (ct.IsCancellationRequested) return;
                _unlistedProjects = discovered;
                UpdateContextualBanners();
            });
        }, ct);

        // Combined so that CancelAndWaitBackgroundLoadAsync can wait for all three parts together.
        _backgroundLoadTask = Task.WhenAll(thumbs, sizes, discovery);
    }

    private static async Task LoadThumbnailsAsync(IReadOnlyList<ProjectItemViewModel> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested) return;
            await item.LoadThumbnailAsync(ct);
        }
    }

    private void ApplyFilterAndSort()
    {
        // Skips calls from control events raised before construction finished.
        if (!_treeReady || ProjectsGrid is null || ProjectsList is null) return;

        var query = SearchBox?.Text?.Trim() ?? "";
        // HomeProjectQuery receives selectors for the fields it filters and sorts on. Any field it
        // needs comes only through these.
        var shown = HomeProjectQuery.Apply(
            _allProjects,
            query,
            _sortBy,
            i => i.Name,
            i => i.Path,
            i => i.LastOpened,
            i => i.DurationSeconds,
            i => i.SizeBytes);

        _shownProjects = shown;
        // Selected items hidden by the search are deselected, so bulk actions never touch projects
        // the user cannot see. For example, with A and B selected, a search that shows only A
        // drops B, and clearing the search does not bring B back.
        if (_selectedPaths.Count > 0)
        {
            var visibleSet = shown.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (_selectedPaths.RemoveWhere(p => !visibleSet.Contains(p)) > 0)
                SyncSelectionStateToItems();
        }

        // Three states: no saved projects shows the empty state, saved projects with no match show
        // the no-results state, and anything else shows the active view.
        var noSaved = _allProjects.Count == 0;
        var noResults = !noSaved && shown.Count == 0;
        var hasResults = shown.Count > 0;
        var grid = _viewMode == HomeViewMode.Grid;

        // Only the active view gets an ItemsSource; the other one is cleared so it holds no items.
        ProjectsGrid.ItemsSource = grid && hasResults ? shown : null;
        ProjectsList.ItemsSource = !grid && hasResults ? shown : null;

        EmptyState.Visibility = noSaved ? Visibility.Visible : Visibility.Collapsed;
        NoResultsState.Visibility = noResults ? Visibility.Visible : Visibility.Collapsed;
        ProjectsGrid.Visibility = grid && hasResults ? Visibility.Visible : Visibility.Collapsed;
        ProjectsList.Visibility = !grid && hasResults ? Visibility.Visible : Visibility.Collapsed;
        if (NoResultsBody is not null && noResults)
            NoResultsBody.Text = $"Nothing in your project list matches “{query}”.";

        // While the list is empty, the empty state offers its own New project button and there is
        // nothing to search, so the header button and the search row are hidden.
        NewProjectButton.Visibility = noSaved ? Visibility.Collapsed : Visibility.Visible;
        SearchSortRow.Visibility = noSaved ? Visibility.Collapsed : Visibility.Visible;

        // The heading counts the shown projects, not all saved ones.
        ProjectsHeading.Text = noSaved ? "Projects" : $"Projects · {shown.Count}";
        UpdateTotalSizeHeader();
        UpdateSelectionChrome();
        UpdateContextualBanners();
    }

    private void UpdateTotalSizeHeader()
    {
        if (TotalSizeText is null) return;
        // Sums only the sizes already computed for shown projects on disk. The header stays hidden
        // until the first size arrives, then grows as the background pass reports more.
        var resolved = _shownProjects.Where(p => p.IsAccessible && p.SizeBytes.HasValue).ToList();
        if (_shownProjects.Count == 0 || resolved.Count == 0)
        {
            TotalSizeText.Visibility = Visibility.Collapsed;
            return;
        }

        var total = resolved.Sum(p => p.SizeBytes!.Value);
        TotalSizeText.Text = ProjectPackageOperations.FormatByteSize(total);
        TotalSizeText.Visibility = Visibility.Visible;
    }

    private void SyncViewModeButtons()
    {
        if (GridViewButton is null || ListViewButton is null) return;
        var grid = _viewMode == HomeViewMode.Grid;
        // Both toggles are set explicitly because a ToggleButton flips its own IsChecked on click.
        // Clicking the button that is already on would otherwise leave neither button checked.
        GridViewButton.IsChecked = grid;
        ListViewButton.IsChecked = !grid;
        GridViewIcon.Fill = grid ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush;
        ListViewIcon.Fill = !grid ? AppTheme.Accent.ReadableBrush : AppTheme.Text.SecondaryBrush;
    }

    private void SyncSelectionStateToItems()
    {
        // Walks every project, not only the shown ones, so hidden items also lose their selected
        // look.
        foreach (var item in _allProjects)
        {
            item.IsSelectionMode = _selectionMode;
            item.IsSelected = _selectedPaths.Contains(item.Path);
        }
    }

    private void UpdateSelectionChrome()
    {
        if (SelectionActionBar is null || SelectModeButton is null) return;
        // The bar shows in selection mode or whenever something is selected, but never when there
        // are no saved projects.
        var showBar = _allProjects.Count > 0 && (_selectionMode || _selectedPaths.Count > 0);
        SelectionActionBar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
        SelectModeButton.IsChecked = showBar;
        // The Select toggle doubles as a second Done button while the bar is open.
        SelectModeButtonText.Text = showBar ? "Done" : "Select";

        var selected = GetSelectedProjects();
        var count = selected.Count;
        // Counts only the sizes known so far. For example, three selected with no size computed
        // yet reads "3 selected", and once sizes arrive it reads "3 selected · " plus the
        // formatted total.
        var totalBytes = selected.Where(i => i.IsAccessible && i.SizeBytes.HasValue).Sum(i => i.SizeBytes!.Value);
        var hasAccessibleSelection = selected.Any(i => i.IsAccessible);

        if (count == 0)
            SelectionSummaryText.Text = "Select projects to manage";
        else if (hasAccessibleSelection && totalBytes > 0)
            SelectionSummaryText.Text = $"{count} selected · {ProjectPackageOperations.FormatByteSize(totalBytes)}";
        else
            SelectionSummaryText.Text = $"{count} selected";

        BulkRemoveButton.IsEnabled = count > 0;
        BulkDeleteButton.IsEnabled = count > 0;
        BulkDeleteButton.Opacity = count > 0 ? 1 : 0.55;

        // The same button switches to Deselect all when every shown project is already selected.
        var allShownSelected = _shownProjects.Count > 0 && _shownProjects.All(p => _selectedPaths.Contains(p.Path));
        SelectAllButton.Content = allShownSelected ? "Deselect all" : "Select all";
        SelectAllButton.IsEnabled = _shownProjects.Count > 0;
    }

    private void UpdateContextualBanners()
    {
        if (MissingProjectsBanner is null || UnlistedProjectsBanner is null) return;

        // Both banners hide while a selection is open, so that the selection bar has the space.
        var selectionOpen = _selectionMode || _selectedPaths.Count > 0;
        var missingCount = _allProjects.Count(p => !p.IsAccessible);
        MissingProjectsBanner.Visibility = !selectionOpen && missingCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The text is updated even while the banner is hidden, so it is correct once the selection
        // closes.
        if (missingCount > 0)
        {
            MissingProjectsText.Text = missingCount == 1
                ? "1 project in your list is missing from disk."
                : $"{missingCount} projects in your list are missing from disk.";
        }

        var showUnlisted = !selectionOpen && !_unlistedBannerDismissed && _unlistedProjects.Count > 0;
        UnlistedProjectsBanner.Visibility = showUnlisted ? Visibility.Visible : Visibility.Collapsed;
        if (showUnlisted)
        {
            var total = _unlistedProjects.Sum(u => u.SizeBytes);
            var noun = _unlistedProjects.Count == 1 ? "unlisted project" : "unlisted projects";
            UnlistedProjectsText.Text =
                $"Found {_unlistedProjects.Count} {noun} ({ProjectPackageOperations.FormatByteSize(total)}) in your Projects folder.";
        }
    }

    /// <summary>
    /// Returned in shown order. Selected paths that are not currently shown are left out.
    /// </summary>
    private List<ProjectItemViewModel> GetSelectedProjects() =>
        _shownProjects.Where(p => _selectedPaths.Contains(p.Path)).ToList();

    private void SetSelectionMode(bool enabled)
    {
        // Returns early when nothing would change: enabling while already on, or disabling while
        // off with nothing selected. Disabling while the mode is off but paths are still selected
        // still clears them.
        if (_selectionMode == enabled && (enabled || _selectedPaths.Count == 0))
            return;

        _selectionMode = enabled;
        if (!enabled)
        {
            _selectedPaths.Clear();
            _selectionAnchorPath = null;
        }

        SyncSelectionStateToItems();
        UpdateSelectionChrome();
        UpdateContextualBanners();
    }

    private void ToggleItemSelection(ProjectItemViewModel item, bool rangeSelect)
    {
        // Shift with an anchor adds the range between anchor and target in shown order. It only
        // adds, never removes, and it keeps the anchor. For example, an anchor at index 5 and a
        // Shift-click at index 2 select indices 2 to 5.
        if (rangeSelect && _selectionAnchorPath is not null)
        {
            var anchorIndex = _shownProjects.FindIndex(p => string.Equals(p.Path, _selectionAnchorPath, StringComparison.OrdinalIgnoreCase));
            var targetIndex = _shownProjects.FindIndex(p => string.Equals(p.Path, item.Path, StringComparison.OrdinalIgnoreCase));
            // If either end is no longer shown, for example after a search changed, the click
            // falls through to a plain toggle.
            if (anchorIndex >= 0 && targetIndex >= 0)
            {
                var start = Math.Min(anchorIndex, targetIndex);
                var end = Math.Max(anchorIndex, targetIndex);
                for (var i = start; i <= end; i++)
                    _selectedPaths.Add(_shownProjects[i].Path);
                _selectionMode = true;
                SyncSelectionStateToItems();
                UpdateSelectionChrome();
                UpdateContextualBanners();
                return;
            }
        }

        // Add returns false when the path is already present, which turns the click into a
        // deselect.
        if (!_selectedPaths.Add(item.Path))
            _selectedPaths.Remove(item.Path);
        _selectionAnchorPath = item.Path;
        // Selection mode stays on when the count drops to zero. Only an explicit exit turns it
        // off.
        if (_selectedPaths.Count > 0)
            _selectionMode = true;

        SyncSelectionStateToItems();
        UpdateSelectionChrome();
        UpdateContextualBanners();
    }

    /// <summary>
    /// Reads the keyboard state of the current thread instead of event arguments, so click handlers
    /// can check modifiers too.
    /// </summary>
    private static bool IsCtrlDown() => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
        .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private static bool IsShiftDown() => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
        .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void HomeRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1100 pixels of width the page padding shrinks and the search box stretches to the
        // row.
        var compact = e.NewSize.Width < 1100;
        if (HomeContent is not null)
            HomeContent.Padding = compact ? AppTheme.Padding.R3PageCompact : AppTheme.Padding.R3Page;

        if (SearchBox is not null)
        {
            if (compact)
            {
                // A NaN width means automatic sizing, which lets the stretch alignment take
                // effect.
                SearchBox.Width = double.NaN;
                SearchBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            else
            {
                SearchBox.Width = 400;
                SearchBox.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }
    }

    /// <summary>
    /// Public entry point that reuses the settings click handler.
    /// </summary>
    public void OpenSettings() => Settings_Click(this, new RoutedEventArgs());

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilterAndSort();

    private void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_treeReady) return;
        var tag = (SortBox?.SelectedItem as ComboBoxItem)?.Tag as string;
        // A missing tag is passed as null, and ParseSort decides the result.
        _sortBy = HomeProjectQuery.ParseSort(tag);
        SaveHomePreferences();
        ApplyFilterAndSort();
    }

    private void GridViewButton_Click(object sender, RoutedEventArgs e)
    {
        // The choice is saved straight away and the same project list is bound again to the other
        // view.
        _viewMode = HomeViewMode.Grid;
        SyncViewModeButtons();
        SaveHomePreferences();
        ApplyFilterAndSort();
    }

    private void ListViewButton_Click(object sender, RoutedEventArgs e)
    {
        _viewMode = HomeViewMode.List;
        SyncViewModeButtons();
        SaveHomePreferences();
        ApplyFilterAndSort();
    }

    private void SelectModeButton_Click(object sender, RoutedEventArgs e)
    {
        SetSelectionMode(!_selectionMode);
    }

    private void DoneSelect_Click(object sender, RoutedEventArgs e)
    {
        SetSelectionMode(false);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_shownProjects.Count == 0) return;
        // Acts as a toggle. Deselecting removes only the shown paths and leaves selection mode on.
        var allSelected = _shownProjects.All(p => _selectedPaths.Contains(p.Path));
        if (allSelected)
        {
            foreach (var p in _shownProjects)
                _selectedPaths.Remove(p.Path);
        }
        else
        {
            _selectionMode = true;
            foreach (var p in _shownProjects)
                _selectedPaths.Add(p.Path);
        }

        SyncSelectionStateToItems();
        UpdateSelectionChrome();
        UpdateContextualBanners();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        ApplyFilterAndSort();
    }

    private void HomeRoot_DragOver(object sender, DragEventArgs e)
    {
        // Any drag that carries storage items is accepted as Link. Whether it is a project is
        // checked only on drop.
        e.AcceptedOperation = HasDroppedPackageAsync(e)
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        e.Handled = true;
    }

    private static bool HasDroppedPackageAsync(DragEventArgs e)
    {
        try
        {
            return e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems);
        }
        catch
        {
            // Reading the data view can throw, and that is treated as nothing to accept.
            return false;
        }
    }

    private async void HomeRoot_DropAsync(object sender, DragEventArgs e)
    {
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Only the first folder among the dropped items is opened. A drop of files alone
            // produces a hint.
            var folder = items.OfType<StorageFolder>().FirstOrDefault();
            if (folder is null)
            {
                ShowError("Drop a project to open it", "Drop a .dalrenor or .palmier package folder onto Home.");
                return;
            }

            OpenPackageFolder(folder.Path);
        }
        catch (Exception ex) { ShowError("Could not open the dropped item", ex.Message); }
    }

    private void OpenPackageFolder(string folderPath)
    {
        try
        {
            // Navigation happens only when Open returns without throwing.
            AppSession.Current.Open(folderPath);
            NavigateToEditor();
        }
        catch (Exception ex) { ShowError("Could not open project", ex.Message); }
    }
}
