/*
 * Builds the media panel's navigation pieces: breadcrumb buttons, folder header rows, type group
 * headers and a wrapped grid of media cards. Clicking a breadcrumb or double-tapping a folder row
 * both go through NavigateToMediaFolder, which resets selection, rename and deep-search state
 * before rebuilding the workspace and reloading thumbnails. Folder rows read the shared fields
 * _selectedFolderId, _renamingFolderId, _draggingFolderId and _expandedFolderIds when they are
 * built, so their look matches the state at the last refresh. Breadcrumb buttons and folder rows
 * are both registered as drop targets through WireDropTarget, with callbacks that paint and clear
 * a hover highlight.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Dalrenor.Core.Ui;
using Dalrenor.App.ViewModels;

using Dalrenor.App.Controls.Shared;
using Icons = Dalrenor.App.Controls.Shared.Icons;
using Dalrenor.App.Theme;
using Dalrenor.App.Views.Editor;

namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl : UserControl, IEditorPanelSurface
{
    /// <summary>
    /// Appends one clickable segment to MediaBreadcrumbBar; the current folder gets semibold
    /// primary text and the others secondary text. The transparent border of thickness 1 keeps the
    /// button the same size when a drag hover swaps in the brand-colored border.
    /// </summary>
    private void AddBreadcrumbSegment(string label, string folderId, bool isCurrent)
    {
        var button = new Button
        {
            Content = label,
            MinWidth = 0,
            MinHeight = 0,
            Padding = AppTheme.Padding.SmXxs,
            FontSize = 12,
            FontWeight = isCurrent ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            Foreground = isCurrent ? AppTheme.Text.PrimaryBrush : AppTheme.Text.SecondaryBrush,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.XsSm,
            AllowDrop = true,
            Tag = folderId,
        };
        button.Click += (_, _) => NavigateToMediaFolder(folderId);
        // Breadcrumbs accept drops for their folder; leaving always returns to transparent,
        // because a segment has no selected look to restore.
        WireDropTarget(button, folderId, label,
            onEnter: () =>
            {
                button.Background = AppTheme.Accent.SelectedBrush;
                button.BorderBrush = AppTheme.Accent.BrandBrush;
            },
            onLeave: () =>
            {
                button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                button.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            });
        MediaBreadcrumbBar.Children.Add(button);
    }

    /// <summary>
    /// Clears folder selection and any pending folder or media rename, so no selection or rename
    /// box carries over into the new folder. Deep search state is dropped only when a search is
    /// active.
    /// </summary>
    private void NavigateToMediaFolder(string folderId)
    {
        _currentMediaFolderId = folderId;
        _selectedFolderId = null;
        _renamingFolderId = null;
        _renamingMediaId = null;
        if (_mediaDeepSearchRefs is not null)
        {
            _mediaDeepSearchRefs = null;
            _mediaDeepSearchQuery = null;
        }

        // Thumbnails are requested for _visibleOrderedMedia only after the refresh, so the list
        // they are loaded for is the one the refresh left behind.
        RefreshMediaWorkspace();
        LoadMediaThumbnailsAsync(_visibleOrderedMedia);
    }

    /// <summary>
    /// Lays out four columns: expander, folder glyph, name or rename box (the only stretching
    /// column), and item count, then wraps them in a Border that handles selection, context menu,
    /// dragging and drops.
    /// </summary>
    private UIElement BuildFolderHeaderRow(MediaFolderItem folder, bool isExpanded)
    {
        var isSelected = _selectedFolderId == folder.Id;
        var isRenaming = _renamingFolderId == folder.Id;

        var row = new Grid
        {
            ColumnSpacing = 6,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var expander = new Button
        {
            Content = new FluentIcon
            {
                Width = 12,
                Height = 12,
                Icon = isExpanded ? Icons.ChevronDown : Icons.ChevronRight,
                Fill = AppTheme.Text.TertiaryBrush,
            },
            MinWidth = 0,
            MinHeight = 0,
            Padding = AppTheme.Padding.Xxs,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(expander, isExpanded ? $"Collapse {folder.Name}" : $"Expand {folder.Name}");
        expander.Click += (_, _) =>
        {
            // HashSet.Add returns false when the id is already present, so one click toggles
            // expansion: add if collapsed, otherwise remove.
            if (!_expandedFolderIds.Add(folder.Id))
                _expandedFolderIds.Remove(folder.Id);
            RefreshMediaWorkspace();
            LoadMediaThumbnailsAsync(_visibleOrderedMedia);
        };
        Grid.SetColumn(expander, 0);
        row.Children.Add(expander);

        // Uses the folder's color label when it has one, otherwise the secondary text brush.
        var folderGlyph = new FluentIcon
        {
            Width = 14,
            Height = 14,
            Icon = Icons.Folder,
            Fill = folder.ColorLabelBrush ?? AppTheme.Text.SecondaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(folderGlyph, 1);
        row.Children.Add(folderGlyph);

        // While renaming, the name is replaced by an inline text box; the container is then not
        // draggable and the press and double-tap handlers return early so typing is not
        // interrupted.
        if (isRenaming)
        {
            var renameBox = CreateInlineRenameTextBox(
                folder.Name,
                onCommit: newName => CommitInlineFolderRename(folder.Id, newName),
                onCancel: CancelInlineRename);
            Grid.SetColumn(renameBox, 2);
            row.Children.Add(renameBox);
        }
        else
        {
            var nameBlock = new TextBlock
            {
                Text = folder.Name,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameBlock, 2);
            row.Children.Add(nameBlock);
        }

        // For example 0 gives "Empty", 1 gives "1 item" and 7 gives "7 items".
        var countBlock = new TextBlock
        {
            Text = folder.ChildCount == 0
                ? "Empty"
                : folder.ChildCount == 1
                    ? "1 item"
                    : $"{folder.ChildCount} items",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(countBlock, 3);
        row.Children.Add(countBlock);

        var rowBackground = isSelected ? AppTheme.Accent.SelectedBrush : AppTheme.Background.RaisedBrush;
        var rowBorder = isSelected ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush;

        // A folder currently being dragged is drawn at 0.45 opacity so it reads as the item in
        // motion.
        var container = new Border
        {
            Padding = AppTheme.Padding.SmMdSm,
            Background = rowBackground,
            BorderBrush = rowBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            AllowDrop = true,
            CanDrag = !isRenaming,
            Opacity = string.Equals(_draggingFolderId, folder.Id, StringComparison.Ordinal) ? 0.45 : 1.0,
            Tag = FolderHeaderTag,
            Child = row,
        };
        // Keyed by folder id, so each rebuild replaces the previous element for that folder.
        _liveFolderElements[folder.Id] = container;
        AutomationProperties.SetName(container, $"Folder {folder.Name}");
        // Only a left-button press selects; selecting a folder clears the media selection, so a
        // folder and media items are never selected together by this handler.
        container.PointerPressed += (_, args) =>
        {
            if (isRenaming)
                return;
            if (!args.GetCurrentPoint(container).Properties.IsLeftButtonPressed)
                return;
            RequestClearTimelineSelection();
            MediaFocusRequested?.Invoke(this, EventArgs.Empty);
            _selectedFolderId = folder.Id;
            _selectedMediaIds.Clear();
            UpdateMediaSelectionVisuals();
            MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
        };
        container.PointerReleased += (_, _) =>
        {
            if (!isRenaming)
                RestoreKeyboardFocusIfTypingRequested?.Invoke(this, EventArgs.Empty);
        };
        // Handled is set so the double tap does not also reach parent elements after navigation.
        container.DoubleTapped += (_, args) =>
        {
            if (isRenaming)
                return;
            args.Handled = true;
            NavigateToMediaFolder(folder.Id);
        };
        // Selects the folder exactly as a left press does, then opens the folder menu at the
        // pointer position inside the row. Unlike the other handlers it does not check isRenaming.
        container.RightTapped += (_, args) =>
        {
            args.Handled = true;
            RequestClearTimelineSelection();
            MediaFocusRequested?.Invoke(this, EventArgs.Empty);
            _selectedFolderId = folder.Id;
            _selectedMediaIds.Clear();
            UpdateMediaSelectionVisuals();
            MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
            BuildFolderContextMenu(folder).ShowAt(container, new FlyoutShowOptions
            {
                Position = args.GetPosition(container),
            });
        };
        // Puts the folder id into the drag data under MediaFolderDragKey as a move;
        // _draggingFolderId is set before the visuals update so the row dims at once.
        // DropCompleted clears it whether or not the drop succeeded.
        container.DragStarting += (_, args) =>
        {
            _draggingFolderId = folder.Id;
            args.Data.Properties[MediaFolderDragKey] = folder.Id;
            args.Data.RequestedOperation = DataPackageOperation.Move;
            UpdateMediaSelectionVisuals();
        };
        container.DropCompleted += (_, _) =>
        {
            _draggingFolderId = null;
            UpdateMediaSelectionVisuals();
        };
        WireDropTarget(
            container,
            folder.Id,
            folder.Name,
            onEnter: () =>
            {
                container.Background = AppTheme.Accent.SelectedBrush;
                container.BorderBrush = AppTheme.Accent.BrandBrush;
            },
            onLeave: () =>
            {
                // Reads _selectedFolderId at leave time rather than the captured isSelected, so a
                // selection made during the drag is restored correctly.
                var selected = _selectedFolderId == folder.Id;
                container.Background = selected
                    ? AppTheme.Accent.SelectedBrush
                    : AppTheme.Background.RaisedBrush;
                container.BorderBrush = selected
                    ? AppTheme.Accent.BrandBrush
                    : AppTheme.Border.SubtleBrush;
            });
        return container;
    }

    /// <summary>
    /// Title on the left in the stretching column, item count right-aligned in an auto column.
    /// </summary>
    private static UIElement BuildTypeGroupHeader(string title, int count)
    {
        var grid = new Grid
        {
            Margin = AppTheme.Padding.TopXs,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = AppTheme.Text.SecondaryBrush,
        };
        var countBlock = new TextBlock
        {
            Text = count.ToString(),
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(countBlock, 1);
        grid.Children.Add(label);
        grid.Children.Add(countBlock);
        return grid;
    }

    /// <summary>
    /// Picks how many equal cards fit per row, clamped to 1 through 4. For example, with a scroll
    /// width of 500, no indent and a tile width of 140: contentWidth is 476, columns is floor(484 /
    /// 148) = 3, cardWidth is floor(460 / 3) = 153 and cardHeight is round(153 × 9 / 16) = 86.
    /// </summary>
    private UIElement BuildMediaGridPanel(IReadOnlyList<MediaEntryItem> items, double indentWidth = 0)
    {
        // Below 40 pixels the control is treated as not yet laid out and 344 is used instead; the
        // scroll viewer's width is preferred when it is measured.
        var hostWidth = ActualWidth > 40 ? ActualWidth : 344;
        const double minColumnWidth = 220;
        var contentWidth = Math.Max(
            minColumnWidth,
            (MediaWorkspaceScroll?.ActualWidth > 40 ? MediaWorkspaceScroll.ActualWidth : hostWidth) - 24 - indentWidth);
        var tileWidth = MediaThumbnailSizes.ToGridCardWidth(_mediaViewState.ThumbnailSize);
        const double gap = 8;
        var columns = Math.Clamp((int)Math.Floor((contentWidth + gap) / (tileWidth + gap)), 1, 4);
        // Cards never shrink below 84 wide or 48 tall, even if that overflows a very narrow host.
        var cardWidth = Math.Max(84, Math.Floor((contentWidth - gap * (columns - 1)) / columns));
        var cardHeight = Math.Max(48, Math.Round(cardWidth * 9 / 16));
        // Small thumbnails switch the cards to their compact form.
        var compactThumbnails = _mediaViewState.ThumbnailSize == MediaThumbnailSize.Small;
        var panel = new StackPanel { Spacing = gap };

        // Each pass builds one row of up to `columns` cards; the last row may be partial. An empty
        // list gives an empty panel.
        for (var index = 0; index < items.Count; index += columns)
        {
            var row = new Grid
            {
                ColumnSpacing = gap,
            };
            // Every row defines all star columns even when partly filled, so cards in the last row
            // keep the same width as those above.
            for (var column = 0; column < columns; column++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (var offset = 0; offset < columns && index + offset < items.Count; offset++)
            {
                var card = BuildMediaGridCard(items[index + offset], cardHeight, compactThumbnails);
                Grid.SetColumn(card, offset);
                row.Children.Add(card);
            }

            panel.Children.Add(row);
        }

        return panel;
    }
}
