// An older edition of the folder delete and move dialogs, moved here from MediaLibraryControl.Actions.cs and kept out
// of the build (group `repeats`): its callers use DeleteFolderAsync and PickMediaFolderDestinationAsync
// (MediaLibraryControl.Dialogs.cs); this copy needs RemoveFolder/RemoveFolderTree and a MediaLibraryLogic folder tree that
// neither Core nor the App has.
namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl
{
    private async Task DeleteFolderInteractiveAsync(MediaFolderItem folder)
    {
        // An empty folder is deleted without asking; one with subfolders or media is confirmed
        // first.
        if (folder.ChildFolderCount > 0 || folder.ItemCount > 0)
        {
            ContentDialog confirm = new()
            {
                Title = $"Delete “{folder.Name}”?",
                Content = folder.ChildFolderCount > 0
                    ? "This folder contains subfolders and media. Deleting it will remove both folders from the library (media items are kept)."
                    : "This folder contains media. Those items will remain in the library but lose this folder.",
                PrimaryButtonText = "Delete folder",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        }

        ProjectSession? session = AppSession.Current.Session;
        // With no open session, or a folder no longer in the manifest, nothing happens.
        if (session is null) return;
        MediaFolder? found = session.Manifest.Folders.FirstOrDefault(f => f.Id == folder.Id);
        if (found is null) return;

        EditResult result = MediaLibraryCommands.RemoveFolder(session, found);
        // If RemoveFolder fails, RemoveFolderTree is tried by id; an error is reported only if
        // both fail.
        if (!result.Ok)
            result = MediaLibraryCommands.RemoveFolderTree(session, folder.Id);
        if (!result.Ok)
        {
            ReportStatus(result.Error ?? "Could not delete folder");
            return;
        }
        // When the deleted folder was selected, both the selection and the current folder move to
        // its parent, which is null at the root.
        if (_selectedFolderId == folder.Id)
        {
            _currentMediaFolderId = found.ParentFolderId;
            _selectedFolderId = found.ParentFolderId;
        }
        // Raised only after a successful removal.
        SessionMutated?.Invoke(this, EventArgs.Empty);
        ReportStatus("Deleted folder");
    }

    private async Task<MediaFolderDestination?> ChooseMediaDestinationAsync(string title, string? excludeFolderId = null)
    {
        ProjectSession? session = AppSession.Current.Session;
        if (session is null) return null;
        // excludeFolderId is handed straight to BuildFolderNodes.
        var nodes = MediaLibraryLogic.BuildFolderNodes(session.Manifest.Folders, session.Manifest.Entries, excludeFolderId: excludeFolderId);
        var tree = new List<(string? Id, string Label)>();
        // Each top-level node is added at depth 0, filling tree with (Id, Label) rows in the order
        // the combo box shows them.
        foreach (MediaFolderNode node in nodes)
            AddFolderNodeDestinations(tree, node, 0);

        ContentDialog dialog = new()
        {
            Title = title,
            PrimaryButtonText = "Move",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        ComboBox combo = new() { MinWidth = 320, ItemsSource = tree.Select(o => o.Label).ToList() };
        int rootIndex = tree.FindIndex(o => o.Id is null);
        // Preselects the first row with a null Id if there is one, otherwise the first row,
        // otherwise nothing (-1).
        combo.SelectedIndex = rootIndex >= 0 ? rootIndex : (tree.Count > 0 ? 0 : -1);
        dialog.Content = combo;

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        int i = combo.SelectedIndex;
        // An out-of-range index, including no selection, returns null just as Cancel does.
        return i >= 0 && i < tree.Count
            ? new MediaFolderDestination(tree[i].Id, tree[i].Label)
            : null;
    }
}
