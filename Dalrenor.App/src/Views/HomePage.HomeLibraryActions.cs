/*
 * Connects item clicks, menus, selection buttons and the update tile to the page's actions, and
 * creates or opens projects before moving to the editor. A plain click opens a project, while
 * selection mode, Ctrl or Shift turn the click into a selection toggle. Buttons inside each item
 * carry the item in Tag, so handlers can find it without the list's selection. Every successful
 * create or open ends in NavigateToEditor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Project;
using Dalrenor.Core.Updates;
using WinRT.Interop;

namespace Dalrenor.App.Views;

public sealed partial class HomePage
{
    private async void NewProject_Click(object sender, RoutedEventArgs e) => await CreateProjectInteractiveAsync();
    private async void EmptyNew_Click(object sender, RoutedEventArgs e) => await CreateProjectInteractiveAsync();

    private async void OpenProject_Click(object sender, RoutedEventArgs e) => await OpenProjectPickerAsync();

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // A true result from the settings dialog starts a manual update check. That call is not
        // awaited, and its outcome arrives later through the update service's Changed event.
        if (await SettingsDialog.ShowAsync(XamlRoot))
            AppUpdateService.Current.CheckAsync(manual: true);
    }

    private async void UpdateSidebar_Click(object sender, RoutedEventArgs e) =>
        await AppUpdateService.Current.PromptInstallAsync(XamlRoot);

    private void UpdateSidebar_PointerEntered(object sender, PointerRoutedEventArgs e) =>
        UpdateSidebarCard.Background = AppTheme.Background.ProminentBrush;

    private void UpdateSidebar_PointerExited(object sender, PointerRoutedEventArgs e) =>
        UpdateSidebarCard.Background = AppTheme.Background.RaisedBrush;

    /// <summary>Shows the sidebar update tile only while an update is available.</summary>
    private void ApplyUpdateSidebar(UpdateCheckResult? result)
    {
        // A null result or any other kind hides the tile.
        var show = result?.Kind == UpdateCheckKind.UpdateAvailable;
        UpdateSidebarCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The hover colour is reset each time the tile is shown or hidden.
        UpdateSidebarCard.Background = AppTheme.Background.RaisedBrush;
        if (!show) return;

        UpdateSidebarVersion.Text = string.IsNullOrWhiteSpace(result!.FeedVersion)
            ? "New version available"
            : $"Version {result.FeedVersion}";
        // Which tooltip and accessible name the tile gets depends on whether the update service
        // installs packages itself.
        var summary = AppUpdateService.InstallsPackages
            ? AppUpdateService.FormatStatus(result)
            : string.IsNullOrWhiteSpace(result.Message)
                ? "Click to install update"
                : result.Message!;
        ToolTipService.SetToolTip(UpdateSidebarCard, summary);
        AutomationProperties.SetName(
            UpdateSidebarCard,
            AppUpdateService.InstallsPackages
                ? $"Click to install update {result.FeedVersion}"
                : UpdateOffer.Name(result, AppUpdateService.Delivery));
    }

    private void ProjectsView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ProjectItemViewModel item) return;
        // A plain click opens unless selection mode is on or Ctrl or Shift is held. With Shift the
        // toggle becomes a range selection from the anchor.
        if (_selectionMode || IsCtrlDown() || IsShiftDown())
        {
            ToggleItemSelection(item, IsShiftDown());
            return;
        }
        TryOpen(item);
    }

    private void ProjectItem_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // In selection mode a single click toggles, so a double-click is the way to open. Outside
        // selection mode the first click has already opened the project.
        if (_selectionMode && sender is FrameworkElement fe && fe.Tag is ProjectItemViewModel item)
        {
            e.Handled = true;
            TryOpen(item);
        }
    }

    /// <summary>Keeps double-taps on a project's select and more buttons from reaching the project item.</summary>
    private void SuppressDoubleTap(object sender, DoubleTappedRoutedEventArgs e) => e.Handled = true;

    private void ProjectItem_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is ProjectItemViewModel item) item.IsPointerOver = true;
    }

    private void ProjectItem_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is ProjectItemViewModel item) item.IsPointerOver = false;
    }

    private void ItemSelectToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ProjectItemViewModel item) return;
        ToggleItemSelection(item, IsShiftDown());
    }

    private void ItemMoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ProjectItemViewModel item) return;
        ShowItemMenu(fe, item, pointerPosition: null);
    }

    private void ProjectItem_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not ProjectItemViewModel item) return;
        // Marked handled so the event does not reach other handlers above the item.
        args.Handled = true;
        // Keyboard-invoked requests have no position, so the menu is anchored to the item.
        if (args.TryGetPosition(fe, out var point))
            ShowItemMenu(fe, item, point);
        else
            ShowItemMenu(fe, item, pointerPosition: null);
    }

    private async Task CreateProjectInteractiveAsync()
    {
        // The dialog is pre-filled with a default name and returns null when cancelled.
        var request = await NewProjectDialog.ShowAsync(XamlRoot, "Untitled Project");
        if (request is null) return;
        try
        {
            AppSession.Current.CreateNew(request.Name, request.Fps, request.Width, request.Height);
            NavigateToEditor();
        }
        catch (Exception ex) { ShowError("Could not create project", ex.Message); }
    }

    private async Task OpenProjectPickerAsync()
    {
        try
        {
            // A WinUI 3 desktop picker needs the main window handle. If that window is not ready,
            // the thrown exception ends up in the catch below.
            var hwnd = WindowNative.GetWindowHandle(App.MainAppWindow ?? throw new InvalidOperationException("Main window not ready."));
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, hwnd);
            picker.SuggestedStartLocation = PickerLocationId.Downloads;
            // The folder picker is given a wildcard file-type filter before it is shown.
            picker.FileTypeFilter.Add("*");
            picker.CommitButtonText = "Open Project";

            var folder = await picker.PickSingleFolderAsync();
            if (folder is null) return;
            AppSession.Current.Open(folder.Path);
            NavigateToEditor();
        }
        catch (Exception ex) { ShowError("Could not open project", ex.Message); }
    }

    private void TryOpen(ProjectItemViewModel item)
    {
        try
        {
            // A missing folder leads to the locate-or-remove dialog instead of Open.
            if (!item.IsAccessible)
            {
                _ = ShowMissingProjectAsync(item);
                return;
            }
            AppSession.Current.Open(item.Path);
            NavigateToEditor();
        }
        catch (Exception ex) { ShowError("Could not open project", ex.Message); }
    }
}
