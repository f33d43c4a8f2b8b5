/*
 * Holds the home page's shared state and its keyboard, menu and multi-project actions. Each action
 * reads or changes the selected-path set, calls the project registry, then calls ReloadProjects to
 * rebuild the list and reports the outcome in the status bar. Slow disk work runs inside
 * RunBusyAsync, which sets _busy so other entry points return early. Before folders are moved or
 * renamed, CancelAndWaitBackgroundLoadAsync stops the background size, thumbnail and discovery
 * pass. The constructor loads the stored view and sort preferences before it marks the tree ready.
 */
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.IO;
using Dalrenor.Core.Project;
using Dalrenor.Core.Ui;
using static Dalrenor.App.Controls.Shared.Icons;

namespace Dalrenor.App.Views;

/// <summary>
/// Home workspace — lists saved projects and opens, creates and manages them.
/// </summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// Whether item checkboxes and the selection bar are active. Any selection gesture turns it on,
    /// and it stays on after the last item is deselected. It turns off only through
    /// SetSelectionMode(false) or a reload that does not keep the selection.
    /// </summary>
    private bool _selectionMode;
    /// <summary>
    /// Path of the last item toggled on its own. Shift-selection fills the range from this path to
    /// the clicked item, in shown order. It is cleared whenever the whole selection is cleared.
    /// </summary>
    private string? _selectionAnchorPath;
    private HomeViewMode _viewMode;
    private HomeProjectSort _sortBy;
    /// <summary>
    /// Set while LoadHomePreferences fills the controls, so that the changes it makes are not
    /// written straight back to preferences.
    /// </summary>
    private bool _suppressPreferenceSave;
    /// <summary>
    /// Token source for the current background pass. CancelBackgroundLoad swaps it for null in one
    /// step.
    /// </summary>
    private CancellationTokenSource? _backgroundLoadCts;
    /// <summary>
    /// Combined task of that pass. It is awaited with a time limit before operations that change
    /// project folders.
    /// </summary>
    private Task? _backgroundLoadTask;
    /// <summary>
    /// Keeps the unlisted banner hidden until an explicit scan through the unlisted-projects dialog
    /// resets it.
    /// </summary>
    private bool _unlistedBannerDismissed;
    /// <summary>
    /// Every registry entry from the last reload, including entries whose folders are missing.
    /// _shownProjects is the filtered, sorted subset that is bound to the view.
    /// </summary>
    private List<ProjectItemViewModel> _allProjects = new();
    private List<ProjectItemViewModel> _shownProjects = new();
    /// <summary>
    /// Selection is keyed by path, ignoring case, so it survives the view models being rebuilt on
    /// reload. After ApplyFilterAndSort it never holds a path that is not shown.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Project folders found by discovery that are not in the list. They feed the unlisted banner.
    /// </summary>
    private IReadOnlyList<DiscoveredProject> _unlistedProjects = Array.Empty<DiscoveredProject>();
    /// <summary>
    /// True for the whole of RunBusyAsync. Shortcuts and most actions return early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set at the end of the constructor, so that filtering and sort handlers ignore events raised
    /// while InitializeComponent and preference loading fill the controls.
    /// </summary>
    private bool _treeReady;

    public HomePage()
    {
        InitializeComponent();
        // Runs before _treeReady is set, so selecting the saved sort item does not filter a list
        // that has not been loaded yet.
        LoadHomePreferences();
        _treeReady = true;
    }

    // MARK: - Keyboard

    private void HomeRoot_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // No shortcuts are handled while a busy operation shows the overlay.
        if (_busy) return;
        // While a text box has focus only Escape is handled, so Ctrl+A, Delete and typed letters
        // keep their text-editing meaning.
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox)
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                // Escape first clears a non-empty search; a second Escape then leaves selection
                // mode.
                if (!string.IsNullOrEmpty(SearchBox.Text))
                {
                    SearchBox.Text = "";
                    e.Handled = true;
                }
                else if (_selectionMode || _selectedPaths.Count > 0)
                {
                    SetSelectionMode(false);
                    e.Handled = true;
                }
            }
            return;
        }

        var ctrl = IsCtrlDown();

        if (ctrl)
        {
            // Ctrl+A adds every shown project to the selection and enters selection mode. It adds
            // no project hidden by the search, and it does nothing on an empty list, so the bar
            // never opens with nothing to act on.
            if (e.Key == Windows.System.VirtualKey.A && _shownProjects.Count > 0)
            {
                e.Handled = true;
                _selectionMode = true;
                foreach (var p in _shownProjects) _selectedPaths.Add(p.Path);
                // The items must get their new flags before the chrome counts them. The banners
                // then hide because a selection is open.
                SyncSelectionStateToItems();
                UpdateSelectionChrome();
                UpdateContextualBanners();
                return;
            }

            if (e.Key == Windows.System.VirtualKey.N)
            {
                e.Handled = true;
                // The returned task is discarded, so the key handler returns without waiting for
                // the dialog.
                _ = CreateProjectInteractiveAsync();
                return;
            }

            if (e.Key == Windows.System.VirtualKey.O)
            {
                e.Handled = true;
                _ = OpenProjectPickerAsync();
                return;
            }
        }

        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            if (_selectionMode || _selectedPaths.Count > 0)
            {
                e.Handled = true;
                SetSelectionMode(false);
                return;
            }
        }

        if (e.Key == Windows.System.VirtualKey.Delete && _selectedPaths.Count > 0)
        {
            e.Handled = true;
            // Delete acts on the selected shown projects and still goes through the confirmation
            // dialog.
            _ = DeleteProjectsInteractiveAsync(GetSelectedProjects());
            return;
        }

        // F2 renames only when exactly one project is selected and its folder is on disk.
        if (e.Key == Windows.System.VirtualKey.F2 && _selectedPaths.Count == 1)
        {
            var item = GetSelectedProjects().FirstOrDefault();
            if (item is not null && item.IsAccessible)
            {
                e.Handled = true;
                _ = RenameProjectInteractiveAsync(item);
            }
        }
    }

    // MARK: - More actions menu

    private void MoreActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor) return;

        // The menu is rebuilt on every click, so the cleanup item reflects the current count of
        // missing entries.
        var menu = new MenuFlyout { MenuFlyoutPresenterStyle = DalrenorMenu.MenuPresenterStyle };

        var findUnlisted = new MenuFlyoutItem { Text = "Find unlisted projects…" };
        findUnlisted.Click += (_, _) => _ = OpenUnlistedProjectsDialogAsync();
        menu.Items.Add(findUnlisted);

        var openFolder = new MenuFlyoutItem { Text = "Open Projects folder" };
        openFolder.Click += (_, _) =>
        {
            // A failure to open the folder is reported in the status bar instead of leaving the
            // click handler as an exception.
            try { AppSession.OpenProjectsFolder(); }
            catch (Exception ex) { ShowError("Could not open Projects folder", ex.Message); }
        };
        menu.Items.Add(openFolder);

        // The cleanup item appears only when at least one entry is missing. Its text is singular
        // for exactly one entry.
        var missingCount = _allProjects.Count(p => !p.IsAccessible);
        if (missingCount > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var cleanup = new MenuFlyoutItem
            {
                Text = missingCount == 1 ? "Clean up 1 missing entry" : $"Clean up {missingCount} missing entries"
            };
            cleanup.Click += (_, _) => CleanupMissingProjects();
            menu.Items.Add(cleanup);
        }

        WindowPopout.ShowMenuAt(menu, anchor);
    }

    // MARK: - Item context menus

    private void ShowItemMenu(FrameworkElement anchor, ProjectItemViewModel item, Point? pointerPosition)
    {
        var menu = new MenuFlyout { MenuFlyoutPresenterStyle = DalrenorMenu.MenuPresenterStyle };
        // The menu acts on the whole selection only when the clicked item belongs to a selection
        // of two or more. Right-clicking an unselected item acts on that item alone, even if other
        // items are selected.
        var multiSelection = item.IsSelected && _selectedPaths.Count > 1;
        var selectedItems = multiSelection
            ? GetSelectedProjects()
            : new List<ProjectItemViewModel> { item };

        var open = new MenuFlyoutItem
        {
            Text = item.IsAccessible ? "Open" : "Locate or remove…"
        };
        // On a missing item, TryOpen shows the locate-or-remove dialog instead of opening the
        // project.
        open.Click += (_, _) => TryOpen(item);
        menu.Items.Add(open);

        var reveal = new MenuFlyoutItem { Text = "Reveal in Explorer" };
        reveal.Click += (_, _) => AppSession.RevealInExplorer(item.Path);
        menu.Items.Add(reveal);

        // Rename and Duplicate are offered only for a single item, and are disabled when its
        // folder is missing.
        if (!multiSelection)
        {
            menu.Items.Add(new MenuFlyoutSeparator());

            var rename = new MenuFlyoutItem
            {
                Text = "Rename…",
                IsEnabled = item.IsAccessible,
                KeyboardAcceleratorTextOverride = "F2"
            };
            rename.Click += (_, _) => _ = RenameProjectInteractiveAsync(item);
            menu.Items.Add(rename);

            var dup = new MenuFlyoutItem { Text = "Duplicate", IsEnabled = item.IsAccessible };
            dup.Click += (_, _) => _ = DuplicateProjectInteractiveAsync(item);
            menu.Items.Add(dup);
        }

        menu.Items.Add(new MenuFlyoutSeparator());

        var remove = new MenuFlyoutItem
        {
            Text = multiSelection
                ? $"Remove {selectedItems.Count} projects from list"
                : "Remove from list"
        };
        // The list of targets is captured when the menu is built. A later change to the selection
        // does not alter what this item acts on.
        remove.Click += (_, _) => RemoveProjectsFromList(selectedItems);
        menu.Items.Add(remove);

        var delete = new MenuFlyoutItem
        {
            Text = multiSelection ? $"Delete {selectedItems.Count} projects…" : "Delete project…",
            Foreground = AppTheme.Status.ErrorBrush,
            KeyboardAcceleratorTextOverride = "Del"
        };
        delete.Click += (_, _) => _ = DeleteProjectsInteractiveAsync(selectedItems);
        menu.Items.Add(delete);

        // A context request with a position puts the menu at the pointer. The more-options button
        // and keyboard requests anchor it to the element instead.
        if (pointerPosition.HasValue)
            WindowPopout.ShowContextMenuAt(menu, anchor, pointerPosition.Value);
        else
            WindowPopout.ShowMenuAt(menu, anchor);
    }

    // MARK: - Bulk actions

    private void BulkRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var selected = GetSelectedProjects();
        if (selected.Count > 0)
            RemoveProjectsFromList(selected);
    }

    /// <summary>
    /// async void because it is an event handler. Failures are handled inside the awaited method.
    /// </summary>
    private async void BulkDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var selected = GetSelectedProjects();
        if (selected.Count > 0)
            await DeleteProjectsInteractiveAsync(selected);
    }

    private void CleanupMissing_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        CleanupMissingProjects();
    }

    private async void ManageUnlisted_Click(object sender, RoutedEventArgs e)
    {
        await OpenUnlistedProjectsDialogAsync();
    }

    private void DismissUnlisted_Click(object sender, RoutedEventArgs e)
    {
        // Dismissal lasts until OpenUnlistedProjectsDialogAsync runs another scan.
        _unlistedBannerDismissed = true;
        UpdateContextualBanners();
    }

    private void RemoveProjectsFromList(IReadOnlyList<ProjectItemViewModel> items)
    {
        // Only registry entries change here; the project folders stay on disk.
        if (_busy || items.Count == 0) return;
        try
        {
            // The registry reports how many entries it actually removed, which can be fewer than
            // were passed. No message is shown when that count is zero.
            var removed = AppSession.Current.RemoveManyFromRegistry(items.Select(i => i.Path));
            // The reload always clears the selection, so removed paths cannot stay selected.
            ReloadProjects(preserveSelection: false);
            if (removed > 0)
            {
                var message = removed == 1
                    ? $"Removed “{items[0].Name}” from the list. Its files remain on disk."
                    : $"Removed {removed} projects from the list. Their files remain on disk.";
                ShowSuccess("Removed from list", message);
            }
        }
        catch (Exception ex) { ShowError("Could not remove from list", ex.Message); }
    }

    private void CleanupMissingProjects()
    {
        if (_busy) return;
        try
        {
            // Drops every entry whose folder is gone, not only the shown ones, then reloads so the
            // banner and menu counts fall to zero.
            var removed = AppSession.Current.RemoveMissingFromRegistry();
            ReloadProjects(preserveSelection: false);
            if (removed > 0)
            {
                ShowSuccess("Missing entries cleaned up",
                    removed == 1
                        ? "Removed 1 missing project from your list."
                        : $"Removed {removed} missing projects from your list.");
            }
        }
        catch (Exception ex) { ShowError("Could not clean up missing projects", ex.Message); }
    }

    private async Task DeleteProjectsInteractiveAsync(IReadOnlyList<ProjectItemViewModel> items)
    {
        if (_busy || items.Count == 0) return;
        // Projects on disk are moved to the Recycle Bin. Entries whose folders are already gone
        // can only be removed from the list.
        var toRecycle = items.Where(i => i.IsAccessible).ToList();
        var toUnlistMissing = items.Where(i => !i.IsAccessible).ToList();

        // Each summary carries whether the folder exists and its size, so the confirmation dialog
        // can show what will happen to each target.
        var summaries = items.Select(i => new DeleteTargetSummary(i.Name, i.Path, i.IsAccessible, i.SizeBytes)).ToList();
        var confirmed = await ProjectManagerDialogs.ShowDeleteConfirmationAsync(XamlRoot, summaries);
        if (!confirmed) return;

        // When every target is missing there is nothing to move, so no busy overlay is used and
        // only the list entries are removed.
        if (toRecycle.Count == 0)
        {
            RemoveProjectsFromList(toUnlistMissing);
            return;
        }

        var label = toRecycle.Count == 1 ? $"Moving “{toRecycle[0].Name}” to Recycle Bin…" : $"Moving {toRecycle.Count} projects to Recycle Bin…";
        BatchDeleteResult? result = null;
        var unlistedMissingCount = 0;
        Exception? unexpectedError = null;
        await RunBusyAsync(label, async () =>
        {
            try
            {
                // The background scans are stopped first so they are not reading folders while
                // those folders are moved.
                await CancelAndWaitBackgroundLoadAsync();
                // Runs the recycle on a worker thread and removes the list entries, unlike the
                // unlisted-project path, which passes false.
                result = await Task.Run(() => AppSession.Current.DeleteProjectsToRecycleBin(
                    toRecycle.Select(i => i.Path), removeFromRegistry: true));
                // Missing entries are removed only after the recycle has returned.
                if (toUnlistMissing.Count > 0)
                    unlistedMissingCount = AppSession.Current.RemoveManyFromRegistry(toUnlistMissing.Select(i => i.Path));
            }
            catch (Exception ex)
            {
                // The error is kept rather than rethrown, so RunBusyAsync can hide the overlay
                // before the message appears.
                unexpectedError = ex;
            }
        });

        // Reloads even after a failure, because part of the batch may already have been moved.
        ReloadProjects(preserveSelection: false);
        if (unexpectedError is not null)
            ShowError("Could not delete project", unexpectedError.Message);
        else if (result is not null)
            ReportBatchDeleteOutcome(result, extraRemovedMissing: unlistedMissingCount);
    }

    private async Task RenameProjectInteractiveAsync(ProjectItemViewModel item)
    {
        if (_busy || !item.IsAccessible) return;
        var newName = await ProjectManagerDialogs.ShowRenameDialogAsync(XamlRoot, item.Name, item.Path);
        // A cancelled dialog or a blank name stops here without touching the disk.
        if (string.IsNullOrWhiteSpace(newName)) return;

        try
        {
            // Background scans must stop before the project folder changes name under them.
            await CancelAndWaitBackgroundLoadAsync();
            AppSession.Current.RenameProject(item.Path, newName);
            ReloadProjects(preserveSelection: false);
            // item.Name still holds the old name, because the list is rebuilt with new view models
            // rather than updating this one.
            ShowSuccess("Project renamed", $"Renamed “{item.Name}” to “{newName}”.");
        }
        catch (Exception ex) { ShowError("Could not rename project", ex.Message); }
    }

    private async Task DuplicateProjectInteractiveAsync(ProjectItemViewModel item)
    {
        if (_busy || !item.IsAccessible) return;

        string? createdPath = null;
        Exception? failure = null;
        await RunBusyAsync($"Duplicating “{item.Name}”…", async () =>
        {
            try
            {
                // The copy runs on a worker thread and returns the path of the new project.
                createdPath = await Task.Run(() => AppSession.Current.DuplicateProject(item.Path));
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });

        // After a failure the list is not reloaded and the error is shown instead.
        if (failure is not null) { ShowError("Could not duplicate project", failure.Message); return; }

        ReloadProjects(preserveSelection: false);
        // If no path comes back the list still reloads, but no success message is shown.
        if (!string.IsNullOrWhiteSpace(createdPath))
        {
            var name = ProjectPackageOperations.DisplayNameFromPath(createdPath);
            ShowSuccess("Project duplicated", $"Created “{name}”.");
        }
    }

    private async Task OpenUnlistedProjectsDialogAsync()
    {
        if (_busy) return;
        IReadOnlyList<DiscoveredProject> discovered = Array.Empty<DiscoveredProject>();
        Exception? scanError = null;
        await RunBusyAsync("Scanning Projects folder…", async () =>
        {
            try
            {
                // Unlike the background discovery, this scan takes no cancellation token and runs
                // under the busy overlay.
                discovered = await Task.Run(() => AppSession.Current.DiscoverUnmanagedProjects());
            }
            catch (Exception ex)
            {
                scanError = ex;
            }
        });
        if (scanError is not null) { ShowError("Could not scan Projects folder", scanError.Message); return; }

        // The scan result replaces what the background pass found and clears a dismissal, so the
        // banner matches what the dialog lists.
        _unlistedProjects = discovered;
        _unlistedBannerDismissed = false;
        UpdateContextualBanners();

        var choice = await ProjectManagerDialogs.ShowUnlistedProjectsDialogAsync(
            XamlRoot, discovered, AppSession.ProjectsDirectory);
        // The dialog returns null when cancelled. An empty selection is treated the same way.
        if (choice is null || choice.Selected.Count == 0) return;

        if (choice.Action == UnlistedProjectsAction.AddToList)
        {
            try
            {
                // AddToList only registers the folders. Every other action choice falls through to
                // deleting them.
                var added = AppSession.Current.RegisterManyProjects(choice.Selected.Select(s => s.Path));
                ReloadProjects(preserveSelection: false);
                ShowSuccess("Projects added",
                    added == 1
                    ? $"Added “{choice.Selected[0].Name}” back to Home."
                    : $"Added {added} projects back to Home.");
            }
            catch (Exception ex) { ShowError("Could not add projects", ex.Message); }
            return;
        }

        // Discovered folders exist on disk, so each summary is marked accessible.
        var summaries = choice.Selected
            .Select(s => new DeleteTargetSummary(s.Name, s.Path, true, s.SizeBytes))
            .ToList();
        var confirmed = await ProjectManagerDialogs.ShowDeleteConfirmationAsync(XamlRoot, summaries);
        if (!confirmed) return;

        BatchDeleteResult? result = null;
        Exception? unexpectedError = null;
        var label = choice.Selected.Count == 1
            ? $"Moving “{choice.Selected[0].Name}” to Recycle Bin…"
            : $"Moving {choice.Selected.Count} projects to Recycle Bin…";

        await RunBusyAsync(label, async () =>
        {
            try
            {
                await CancelAndWaitBackgroundLoadAsync();
                // Unlisted projects have no list entry, so removeFromRegistry is false here.
                result = await Task.Run(() => AppSession.Current.DeleteProjectsToRecycleBin(
                    choice!.Selected.Select(s => s.Path), removeFromRegistry: false));
            }
            catch (Exception ex)
            {
                unexpectedError = ex;
            }
        });

        ReloadProjects(preserveSelection: false);
        if (unexpectedError is not null) ShowError("Could not delete project", unexpectedError.Message);
        else if (result is not null) ReportBatchDeleteOutcome(result);
    }

    private void ReportBatchDeleteOutcome(BatchDeleteResult result, int extraRemovedMissing = 0)
    {
        // Missing entries counted by the batch and those unlisted separately by the caller are
        // reported as one number.
        var deleted = result.DeletedFromDiskCount;
        var removedMissing = result.RemovedMissingCount + extraRemovedMissing;
        var freed = ProjectPackageOperations.FormatByteSize(result.TotalFreedBytes);

        // When nothing failed, the wording depends on which counts are nonzero. If both are zero,
        // no message is shown.
        if (result.Failures.Count == 0)
        {
            if (deleted > 0 && removedMissing > 0)
                ShowSuccess("Moved to Recycle Bin", $"Moved {deleted} {(deleted == 1 ? "project" : "projects")} ({freed}) to the Recycle Bin and removed {removedMissing} missing {(removedMissing == 1 ? "entry" : "entries")}.");
            else if (deleted > 0)
            {
                // With one deletion the message names the project from Succeeded[0]; otherwise it
                // gives a count.
                var label = deleted == 1 ? $"“{result.Succeeded[0].Name}”" : $"{deleted} projects";
                ShowSuccess("Moved to Recycle Bin", $"Moved {label} ({freed}) to the Recycle Bin.");
            }
            else if (removedMissing > 0)
                ShowSuccess("Removed missing entries", removedMissing == 1 ? "Removed 1 missing project from the list." : $"Removed {removedMissing} missing projects from the list.");
            return;
        }

        // Only the first failure is described, as an example for the rest.
        var firstFailure = result.Failures[0];
        var failureMessage = result.Failures.Count == 1
            ? $"Could not delete “{firstFailure.Name}”: {firstFailure.Reason}"
            : $"{result.Failures.Count} projects could not be deleted (for example “{firstFailure.Name}”: {firstFailure.Reason}).";

        // Partial success is a warning and total failure an error. For example, 2 of 3 moved gives
        // a warning that reads "Moved 2 (size) to the Recycle Bin." followed by the failure text.
        if (deleted > 0 || removedMissing > 0)
            ShowWarning("Some projects could not be deleted",
                $"Moved {deleted} ({freed}) to the Recycle Bin. {failureMessage}");
        else
            ShowError("Could not delete project", failureMessage);
    }

    private async Task ShowMissingProjectAsync(ProjectItemViewModel item)
    {
        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = "Project missing";
        dialog.Content = new TextBlock
        {
            Text = $"“{item.Name}” is no longer at:\n{item.Path}\n\nLocate the moved package, remove it from the list, or keep the entry.",
            TextWrapping = TextWrapping.WrapWholeWords
        };
        dialog.PrimaryButtonText = "Locate…";
        dialog.SecondaryButtonText = "Remove from list";
        dialog.CloseButtonText = "Keep";
        var res = await dialog.ShowAsync();
        // Locate runs the general folder picker and opens whatever folder is picked.
        if (res == ContentDialogResult.Primary) await OpenProjectPickerAsync();
        else if (res == ContentDialogResult.Secondary) RemoveProjectsFromList(new[] { item });
    }

    // MARK: - Busy

    private async Task RunBusyAsync(string label, Func<Task> work)
    {
        // Set before the first await, so clicks and shortcuts during the work are ignored.
        _busy = true;
        using var delayCts = new CancellationTokenSource();
        var shown = false;
        // The overlay appears only if the work takes longer than 200 ms, so quick operations do
        // not flash it. The continuation runs on the thread pool, so showing the overlay is posted
        // to the UI thread.
        var showTimer = Task.Delay(200, delayCts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                // Checked again on the UI thread, because the work may finish between the timer
                // firing and this callback running.
                if (delayCts.IsCancellationRequested) return;
                shown = true;
                HomeBusyLabel.Text = label;
                HomeBusyRing.IsActive = true;
                HomeBusyOverlay.Visibility = Visibility.Visible;
            });
        }, TaskScheduler.Default);

        try { await work(); }
        finally
        {
            // Cancelling before awaiting the timer makes a pending show skip itself. The await is
            // wrapped so nothing from the timer escapes the finally block.
            delayCts.Cancel();
            try { await showTimer; } catch { }
            // Hides the overlay only if it was actually shown.
            if (shown || HomeBusyOverlay.Visibility == Visibility.Visible)
            {
                HomeBusyRing.IsActive = false;
                HomeBusyOverlay.Visibility = Visibility.Collapsed;
            }
            // In the finally block, so _busy is cleared even when the work throws.
            _busy = false;
        }
    }
}
