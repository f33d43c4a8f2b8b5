/*
 * Builds the media library's list rows and grid cards, runs the import pickers, and reloads the
 * cached items from the open session. The list builder gives every row a 16:9 thumbnail width
 * worked out from the view state's thumbnail height. A grid card uses one of three wells: a
 * generating overlay, a hatched offline well, or an icon under a live image. Each card is then
 * passed to WrapMediaItem, which styles it for selection and registers it by id. Generating
 * overlays are kept in _activeGeneratingOverlays, and each live image listens to its item's
 * PropertyChanged until the image unloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>The media list and grid builders, the import pickers and the item refresh.</summary>
public sealed partial class MediaLibraryControl
{
    /// <summary>
    /// Chooses between the multi-file picker and the single-folder picker in PickFilesAsync.
    /// </summary>
    private enum StorageKind { Files, Folders }

    /// <summary>
    /// Asks for media files (several) or one folder; empty when cancelled. <paramref name="picked"/>
    /// is true when the files are copied into the project and false when they are linked in place,
    /// which names the picker's button.
    /// </summary>
    private async Task<IReadOnlyList<IStorageItem>> PickFilesAsync(StorageKind kind, bool picked)
    {
        if (kind == StorageKind.Folders)
        {
            var folderPicker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, CommitButtonText = "Import" };
            folderPicker.FileTypeFilter.Add("*");
            // In a desktop WinUI app a picker must be bound to the main window's handle before it
            // is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, MainWindowHandle());
            // A cancelled picker returns null, which becomes an empty list; otherwise the folder
            // is the only element. The folder button reads "Import" whatever picked is.
            return await folderPicker.PickSingleFolderAsync() is { } folder ? [folder] : [];
        }

        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.VideosLibrary,
            CommitButtonText = picked ? "Import" : "Link",
        };
        // Only the extensions in MediaImportService.SupportedExtensions are offered.
        foreach (var extension in MediaImportService.SupportedExtensions)
            picker.FileTypeFilter.Add(extension);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindowHandle());
        var files = await picker.PickMultipleFilesAsync();
        // A null result becomes an empty list, and ToList<IStorageItem> widens the picked files to
        // the shared return type.
        return files is null ? [] : files.ToList<IStorageItem>();
    }

    /// <summary>Rebuilds the items from the open project's library, so an edit shows before the page refreshes.</summary>
    private void SyncAllMediaEntriesFromSession()
    {
        // With no project open, _allMediaItems keeps its previous contents.
        if (AppSession.Current.Session is { } session)
            _allMediaItems = MediaEntryItem.FromSession(session);
    }

    /// <summary>List layout: one row per item, its thumbnail sized by the view's thumbnail size.</summary>
    private UIElement BuildMediaListRows(IReadOnlyList<MediaEntryItem> items, bool showContainingFolder)
    {
        double thumbH = _mediaViewState.ThumbnailSize.ToPixels();
        double rowHeight = _mediaViewState.ThumbnailSize.ToRowHeight();
        var panel = new StackPanel { Spacing = 4 };
        foreach (MediaEntryItem item in items)
            panel.Children.Add(BuildMediaListRow(item, rowHeight, Math.Round(thumbH * 16 / 9), thumbH));
        return panel;
    }

    /// <summary>
    /// Grid layout: one card, the thumbnail (or the offline, failed or generating well) above the
    /// name; compact cards leave out the duration.
    /// </summary>
    private FrameworkElement BuildMediaGridCard(MediaEntryItem item, double thumbHeight, bool compact)
    {
        bool isSelected = _selectedMediaIds.Contains(item.Id);
        // The rename id is compared ordinally, so only an exact id match shows the inline text
        // box.
        bool isRenaming = string.Equals(_renamingMediaId, item.Id, StringComparison.Ordinal);

        FrameworkElement well;
        if (item.IsGenerating)
        {
            var overlay = new GeneratingOverlayControl
            {
                Label = item.GeneratingLabel ?? "Generating…",
                StartedAt = GeneratingOverlayControl.ResolveAnchor(item.Id, item.GenerationStartedAt),
                OverlayCornerRadius = AppTheme.CornerRadius.Xs,
            };
            // The overlay stays referenced in _activeGeneratingOverlays after this card is
            // returned.
            _activeGeneratingOverlays.Add(overlay);
            AttachBlurredReferenceBackdrop(overlay, item.ReferenceImageAssetIds);
            well = overlay;
        }
        else if (item.IsOffline)
        {
            // The offline well uses the same 16:9 width, for example a height of 90 gives 160.
            well = RelinkMediaDialog.BuildHatchedOfflineWell(Math.Round(thumbHeight * 16 / 9), thumbHeight);
        }
        else
        {
            var thumbGrid = new Grid();
            // The icon is added before the image, so the image draws over it once a thumbnail is
            // set; until then only the icon shows.
            thumbGrid.Children.Add(new FluentIcon
            {
                Width = 20,
                Height = 20,
                Icon = item.IsGenerationFailed ? Icons.Warning : item.TypeIcon,
                Fill = item.IsGenerationFailed ? AppTheme.Status.ErrorBrush : AppTheme.Text.MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var image = new Image { Source = item.Thumbnail, Stretch = Stretch.UniformToFill };
            // The image follows a thumbnail that finishes loading after the card is built.
            item.PropertyChanged += OnItemPropertyChanged;
            // Removing the handler on Unloaded stops a long-lived item from keeping rebuilt cards
            // alive.
            image.Unloaded += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;
            void OnItemPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(MediaEntryItem.Thumbnail))
                    image.Source = item.Thumbnail;
            }
            thumbGrid.Children.Add(image);
            well = thumbGrid;
            if (item.IsGenerationFailed)
                ToolTipService.SetToolTip(well, BuildFailedTooltip(item));
        }

        var wellBorder = new Border
        {
            Height = thumbHeight,
            Background = AppTheme.Background.BaseBrush,
            BorderBrush = item.ColorLabelBrush,
            BorderThickness = new Thickness(item.ColorLabelBrush is null ? 0 : 2),
            CornerRadius = AppTheme.CornerRadius.Xs,
            Child = well,
        };

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(wellBorder);
        // While renaming, a text box replaces the name, and committing passes this item's id with
        // the new name.
        stack.Children.Add(isRenaming
            ? CreateInlineRenameTextBox(item.Name, name => CommitInlineMediaRename(item.Id, name), CancelInlineRename)
            : new TextBlock
            {
                Text = item.Name,
                FontSize = 12,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        if (!compact)
        {
            stack.Children.Add(new TextBlock
            {
                Text = item.IsGenerationFailed ? item.GenerationError ?? "Generation failed" : $"{item.KindLabel} · {item.DurationLabel}",
                FontSize = 11,
                Foreground = item.IsGenerationFailed ? AppTheme.Status.ErrorBrush : AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        // WrapMediaItem adds the selection styling, registers the card in _liveMediaElements and
        // wires its pointer handlers.
        return WrapMediaItem(item, stack, isSelected, isRenaming);
    }
}
