/*
 * Runs the media library's dialog and import flows. Each handler first reads the open session from
 * AppSession and returns when there is none, then shows a ContentDialog, a system picker or a drop
 * payload, and passes the user's choice to MediaLibraryCommands or ImportPathsAsync. Successful
 * edits raise SessionMutated and report a status line. Command failures are only reported, while
 * import failures also open a ShowMediaError dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Session;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl
{
    /// <summary>
    /// Returns null when no session is open or the dialog is cancelled; the root choice is a
    /// non-null MediaFolderDestination with a null folder id, so callers can tell "move to root"
    /// apart from "cancelled".
    /// </summary>
    private async Task<MediaFolderDestination?> PickMediaFolderDestinationAsync(
        string title,
        string? excludeFolderId = null)
    {
        var session = AppSession.Current.Session;
        if (session is null) return null;

        // The excluded set holds the given folder and every descendant, so excluding folder A
        // whose child is B removes both A and B from the choices.
        var excluded = excludeFolderId is null
            ? null
            : MediaLibraryCommands.CollectFolderIdsIncludingDescendants(session.Manifest, new[] { excludeFolderId });

        var choices = new List<MediaFolderDestination>
        {
            new(null, "Project media (root)")
        };
        // Labels join each folder's path names with " / ", for example "Footage / Day 1", and are
        // sorted case-insensitively; the sort applies only to the appended range, so the root
        // choice stays first.
        choices.AddRange(session.Manifest.Folders
            .Where(f => excluded is null || !excluded.Contains(f.Id))
            .Select(folder => new MediaFolderDestination(
                folder.Id,
                string.Join(" / ", MediaLibraryCommands.FolderPath(session.Manifest, folder.Id)
                    .Select(path => path.Name))))
            .OrderBy(choice => choice.Label, StringComparer.CurrentCultureIgnoreCase));

        // SelectedIndex 0 preselects the root choice, so pressing Move without changing anything
        // targets the project root.
        var combo = new ComboBox { ItemsSource = choices, SelectedIndex = 0, MinWidth = 280 };
        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = title;
        dialog.Content = combo;
        dialog.PrimaryButtonText = "Move";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? combo.SelectedItem as MediaFolderDestination
            : null;
    }

    /// <summary>
    /// Collects a color string and an aspect label from the user; checking them is left to
    /// CreateMatte, whose error text is shown if it rejects them.
    /// </summary>
    private async void CreateMatteAsync()
    {
        var session = AppSession.Current.Session;
        if (session is null)
            return;

        // MaxLength 7 fits a leading '#' plus six hex digits, matching the placeholder.
        var colorBox = new TextBox
        {
            Header = "Color",
            Text = "#000000",
            PlaceholderText = "#RRGGBB",
            MaxLength = 7
        };
        var aspectBox = new ComboBox
        {
            Header = "Aspect ratio",
            ItemsSource = new[] { "Project", "16:9", "9:16", "1:1", "4:3", "9:14", "2.4:1" },
            SelectedIndex = 0
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(colorBox);
        panel.Children.Add(aspectBox);

        var dialog = AppDialog.Create(XamlRoot);
        dialog.Title = "Create matte";
        dialog.Content = panel;
        dialog.PrimaryButtonText = "Create";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The matte is created in the folder currently being browsed, held in
        // _currentMediaFolderId.
        var result = MediaLibraryCommands.CreateMatte(
            session,
            colorBox.Text,
            aspectBox.SelectedItem as string,
            null,
            _currentMediaFolderId,
            out var entry);

        // Both a successful result and a non-null entry are required, because the status message
        // reads entry.Name.
        if (!result.Ok || entry is null)
        {
            ReportStatus(result.Error ?? "Could not create matte");
            return;
        }

        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus($"Created matte · {entry.Name}");
    }

    private async Task DeleteFolderAsync(MediaFolderItem folder)
    {
        var session = AppSession.Current.Session;
        if (session is null) return;

        // The collected ids include the folder itself, so a folder with two direct subfolders
        // gives three ids and subfolderCount 2.
        var descendants = MediaLibraryCommands.CollectFolderIdsIncludingDescendants(
            session.Manifest, new[] { folder.Id });
        // Assets are counted across the whole subtree; entries with a null FolderId sit at the
        // root and never count.
        var assetCount = session.Manifest.Entries.Count(e =>
            e.FolderId is not null && descendants.Contains(e.FolderId));
        var subfolderCount = descendants.Count - 1;

        var deleteItems = false;
        // An empty folder with no subfolders skips the confirmation, and deleteItems stays false.
        if (assetCount > 0 || subfolderCount > 0)
        {
            var confirm = AppDialog.Create(XamlRoot);
            confirm.Title = $"Delete folder “{folder.Name}”?";
            // Pluralizes each count, for example 1 item and 3 subfolders reads "1 media item and 3
            // subfolders".
            confirm.Content = new TextBlock
            {
                Text = $"This folder contains {assetCount} media item{(assetCount == 1 ? "" : "s")}"
                    + (subfolderCount > 0 ? $" and {subfolderCount} subfolder{(subfolderCount == 1 ? "" : "s")}" : "")
                    + ". Keep the media in the parent folder, or delete the media and any clips using it?",
                TextWrapping = TextWrapping.WrapWholeWords,
                MaxWidth = 420,
                Foreground = AppTheme.Text.SecondaryBrush
            };
            confirm.PrimaryButtonText = "Move items to parent";
            confirm.SecondaryButtonText = "Delete items too";
            confirm.CloseButtonText = "Cancel";
            confirm.DefaultButton = ContentDialogButton.Primary;

            var choice = await confirm.ShowAsync();
            // Cancel or dismissing the dialog gives None and aborts; Primary keeps the media by
            // moving it to the parent, and Secondary deletes it along with clips using it.
            if (choice == ContentDialogResult.None) return;
            deleteItems = choice == ContentDialogResult.Secondary;
        }

        var result = MediaLibraryCommands.DeleteFolders(
            session,
            new[] { folder.Id },
            deleteItems,
            out var outcome);

        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not delete folder");
            return;
        }

        // Clears selection and expansion state for the removed folder; only its own id leaves
        // _expandedFolderIds, not the ids of its descendants.
        _selectedFolderId = null;
        _expandedFolderIds.Remove(folder.Id);
        SessionMutated?.Invoke(this, EventArgs.Empty);
        // The message reports AssetsMoved or AssetsDeleted from the outcome, matching the branch
        // the user chose.
        ReportStatus(!deleteItems
            ? $"Deleted folder · {folder.Name} ({outcome.AssetsMoved} item{(outcome.AssetsMoved == 1 ? "" : "s")} moved to parent)"
            : $"Deleted folder · {folder.Name} ({outcome.AssetsDeleted} item{(outcome.AssetsDeleted == 1 ? "" : "s")} removed)");
    }

    private async Task OnBrowseFolderClick()
    {
        if (AppSession.Current.Session is null)
            return;

        try
        {
            var picker = new FolderPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.VideosLibrary,
                FileTypeFilter = { "*" }
            };
            // In a WinUI 3 desktop app a picker must be tied to the owning window handle before it
            // is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindowHandle());

            var folder = await picker.PickSingleFolderAsync();
            // A null folder means the user cancelled the picker.
            if (folder is null)
                return;

            await ImportPathsAsync(new[] { folder.Path }, false);
        }
        catch (Exception ex)
        {
            ReportStatus($"Folder import failed: {ex.Message}");
            ShowMediaError(
                "Folder import failed",
                $"{ex.Message} Check the folder path and try again.");
        }
    }

    private async Task OnBrowseClick()
    {
        if (AppSession.Current.Session is null)
            return;

        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.VideosLibrary
            };
            // Restricts the picker to the extensions MediaImportService accepts, so unsupported
            // files cannot be chosen.
            foreach (var extension in MediaImportService.SupportedExtensions)
                picker.FileTypeFilter.Add(extension);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindowHandle());

            var files = await picker.PickMultipleFilesAsync();
            // A null or empty selection is treated as a cancel.
            if (files is null || files.Count == 0)
                return;

            await ImportPathsAsync(files.Select(f => f.Path).ToList(), false);
        }
        catch (Exception ex)
        {
            ReportStatus($"Import failed: {ex.Message}");
            ShowMediaError("Import failed", $"{ex.Message} Check the file path and try again.");
        }
    }

    private async Task OnMediaManageDrop(DragEventArgs e)
    {
        // Only drops that carry storage items are handled; text or other formats are ignored.
        if (AppSession.Current.Session is null || !e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        // The deferral keeps the drop operation open across the awaits below, and the finally
        // block completes it on every path, including errors.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            var paths = new List<string>();
            foreach (var item in items)
            {
                // Folders are passed on unfiltered, and their contents are left to
                // ImportPathsAsync to sort out.
                if (item is StorageFolder folder)
                {
                    paths.Add(folder.Path);
                    continue;
                }

                // Files are kept only when their path is supported; other items are skipped
                // without notice.
                if (item is StorageFile file && MediaImportService.IsSupported(file.Path))
                    paths.Add(file.Path);
            }

            // A drop made up only of unsupported files ends up here and shows the "Nothing
            // imported" error.
            if (paths.Count > 0)
                await ImportPathsAsync(paths, false);
            else
            {
                ReportStatus("No supported media files or folders were dropped.");
                ShowMediaError(
                    "Nothing imported",
                    "No supported media files or folders were dropped. " +
                    "Use video, image, audio, or a folder containing media.");
            }
        }
        catch (Exception ex)
        {
            ReportStatus($"Import failed: {ex.Message}");
            ShowMediaError("Import failed", $"{ex.Message} Check the file path and try again.");
        }
        finally
        {
            deferral.Complete();
        }
    }
}
