/*
 * Shows two modal dialogs for the media panel: one picks a destination folder from the session
 * manifest, and one relinks a media entry to a file chosen on disk. The folder picker lists the
 * folders in a combo box, puts a root choice first, and maps the chosen index back to a
 * MediaFolderDestination. If the dialog is dismissed, it returns null. The relink dialog collects
 * a path through the dialog's relink helper and probes metadata on a background thread. It then
 * passes the relink to the media facade through RunMediaEditAsync. It returns false if the user
 * cancels or leaves the path empty.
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
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl
{
    private async Task<MediaFolderDestination?> PickMediaFolderAsync(
        string title,
        string actionText,
        string? excludeFolderId)
    {
        // When excludeFolderId is given, the ids that ResolveFolderSubtreeIds returns for it are
        // left out of the list; when it is null, every manifest folder is offered.
        var excluded = excludeFolderId is null
            ? null
            : ResolveFolderSubtreeIds(session.Manifest, excludeFolderId);
        var folders = session.Manifest.Folders
            .Where(folder => excluded == null || !excluded.Contains(folder.Id))
            .Select(folder => new MediaFolderDestination(
                folder.Id,
                string.Join(" / ", Dalrenor.Core.Session.MediaLibraryCommands.FolderPath(session.Manifest, folder.Id).Select(path => path.Name))))
            .ToArray();
        var rootLabel = excludeFolderId is null ? "Media Pool" : "Media Pool (root)";
        var combo = new ComboBox
        {
            Width = 320,
            ItemsSource = folders.Select(folder => folder.Path).Prepend(rootLabel),
            SelectedIndex = 0,
        };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = combo,
            PrimaryButtonText = actionText,
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // Index 0 (root) and -1 (nothing selected) both return the root destination with a null
        // folder id.
        return combo.SelectedIndex <= 0 ? new MediaFolderDestination(null, rootLabel) : folders[combo.SelectedIndex - 1];
    }

    private async Task<bool> OpenRelinkDialogAsync(
        string mediaRef,
        string? fileName,
        MediaManifestKind requiredKind)
    {
        var pathBox = new TextBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsReadOnly = true,
            PlaceholderText = "No file selected",
        };
        var browse = new Button { Content = "Browse..." };
        var panel = new StackPanel
        {
            Width = 460,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = $"Replace {fileName ?? mediaRef}", TextWrapping = TextWrapping.Wrap },
                pathBox,
                browse,
            },
        };
        var dialog = new ContentDialog
        {
            Title = "Replace media",
            Content = panel,
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };

        MediaManifestEntry? probed = null;
        var existing = session.Manifest.Entries.FirstOrDefault(x => x.Id == mediaRef);
        // PrepareRelink writes the picked file path into pathBox, and that text box is what the
        // code reads after confirmation.
        var relink = dialog.PrepareRelink(requiredKind, path => pathBox.Text = path);
        dialog.RequireFfprobeOnRelinkPick = () => PrepareMediaToolsForFilePickerAsync();

        if (await relink.ConfigureAndConfirmAsync(browse) != ContentDialogResult.Primary)
        {
            return false;
        }

        var targetPath = pathBox.Text;
        // Confirming without picking a file still counts as a no-op and returns false.
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return false;
        }

        // When no manifest entry matches mediaRef, the probe candidate is typed as Video.
        var clipType = existing?.Type ?? ClipType.Video;
        // Probing runs on the thread pool against a scratch entry, so the manifest entry stays
        // unchanged until the relink itself runs.
        probed = await Task.Run(() =>
        {
            var candidate = new MediaManifestEntry { Id = mediaRef, Type = clipType };
            ToolExecutor.TryProbeRelinkedMediaMetadata(candidate, targetPath);
            return candidate;
        });

        // The facade calls the callback with its target entry, and the callback copies the probed
        // metadata onto that entry.
        await RunMediaEditAsync(() => session.Facades.Media.RelinkAsync(mediaRef, targetPath, (target, _) => ToolExecutor.CopyRelinkProbedMetadata(probed, target)));
        return true;
    }
}
