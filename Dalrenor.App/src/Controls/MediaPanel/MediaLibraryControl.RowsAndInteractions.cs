/*
 * Builds the list-view row for each media entry, wraps it in a selectable border, and wires the
 * mouse, context-menu and drag handling that drives media selection. BuildMediaListRow builds a
 * four-column row and hands it to WrapMediaItem. WrapMediaItem styles the border from the current
 * selection and registers it in _liveMediaElements by id. After that, UpdateMediaSelectionVisuals
 * restyles the registered borders in place whenever _selectedMediaIds, _draggingMediaIds or the
 * folder selection change. The pointer handlers share _pendingPlainClickMediaId: a plain click on
 * an item that is already part of a multi-selection is held until release, and a drag, cancel,
 * double-tap or right-tap drops it.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ApplicationModel = Windows.ApplicationModel;
using VirtualKey = Windows.System.VirtualKey;
using Dalrenor.App.Controls.Editor;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Dalrenor.App.ViewModels;
using Dalrenor.Core.Ui;
using Dalrenor.Generation;
namespace Dalrenor.App.Controls.MediaPanel;

public sealed partial class MediaLibraryControl
{
    /// <summary>
    /// Columns are, in order: an optional color-label swatch, the thumbnail, the name and caption
    /// stack, and a trailing cell. The trailing cell holds a Relink button for offline items and
    /// the duration label for all others. Selection and rename state are read once here, so a
    /// change to either needs the row rebuilt or restyled.
    /// </summary>
    private UIElement BuildMediaListRow(MediaEntryItem item, double minHeight, double thumbW, double thumbH)
    {
        var isSelected = _selectedMediaIds.Contains(item.Id);
        var isRenaming = string.Equals(_renamingMediaId, item.Id, StringComparison.Ordinal);

        var grid = new Grid
        {
            MinHeight = minHeight,
            ColumnSpacing = 8,
        };
        // The first, second and fourth columns size to their content, so when there is no swatch
        // the first column collapses to zero width. The text column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelBrush = item.ColorLabelBrush;
        if (labelBrush is not null)
        {
            var swatch = new Border
            {
                Width = 3,
                Margin = new Thickness(0, 4, 0, 4),
                Background = labelBrush,
                CornerRadius = AppTheme.CornerRadius.Hairline,
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);
        }

        FrameworkElement thumbnail;
        // The thumbnail is chosen in this precedence: generating, then failed, then offline, then
        // the normal image. An item flagged both generating and failed therefore shows the
        // generating overlay.
        if (item.IsGenerating)
        {
            var overlay = new GeneratingOverlayControl
            {
                Density = GeneratingOverlayDensity.CompactListThumb,
                Label = item.GeneratingLabel ?? "Generating…",
                StartedAt = GeneratingOverlayControl.ResolveAnchor(item.Id, item.GenerationStartedAt),
                OverlayCornerRadius = AppTheme.CornerRadius.Xs,
            };
            // Each generating row adds its overlay to _activeGeneratingOverlays; this method never
            // removes it.
            _activeGeneratingOverlays.Add(overlay);
            AttachBlurredReferenceBackdrop(overlay, item.ReferenceImageAssetIds);
            thumbnail = new Border
            {
                Width = thumbW,
                Height = thumbH,
                Background = AppTheme.Background.BaseBrush,
                CornerRadius = AppTheme.CornerRadius.Xs,
                VerticalAlignment = VerticalAlignment.Center,
                Child = overlay,
            };
        }
        else if (item.IsGenerationFailed)
        {
            thumbnail = new Border
            {
                Width = thumbW,
                Height = thumbH,
                Background = AppTheme.Status.ErrorFillBrush,
                BorderBrush = AppTheme.Status.ErrorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.Xs,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new FluentIcon
                {
                    Width = 14,
                    Height = 14,
                    Icon = Icons.Warning,
                    Fill = AppTheme.Status.ErrorBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // The same failure tooltip is also attached to the whole row border at the end of this
            // method.
            ToolTipService.SetToolTip(thumbnail, BuildFailedTooltip(item));
        }
        else if (item.IsOffline)
        {
            // Hatched well for missing assets.
            thumbnail = RelinkMediaDialog.BuildHatchedOfflineWell(thumbW, thumbH);
        }
        else
        {
            var thumbGrid = new Grid { Width = thumbW, Height = thumbH };
            // The type icon is added before the image, so the image draws on top of it. While
            // Thumbnail is null, the image renders nothing and the type icon shows through.
            thumbGrid.Children.Add(new FluentIcon
            {
                Width = 14,
                Height = 14,
                Icon = item.TypeIcon,
                Fill = AppTheme.Text.MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var image = new Image { Source = item.Thumbnail, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // Subscribing lets a thumbnail that loads later replace the image source without
            // rebuilding the row. The handler is removed when the image unloads, so the item does
            // not keep handlers for discarded rows.
            item.PropertyChanged += OnItemPropertyChanged;
            image.Unloaded += (_, _) => item.PropertyChanged -= OnItemPropertyChanged;
            void OnItemPropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
            {
                // Only Thumbnail changes are acted on; every other property change on the item is
                // ignored here.
                if (string.Equals(args.PropertyName, nameof(MediaEntryItem.Thumbnail), StringComparison.Ordinal))
                {
                    image.Source = item.Thumbnail;
                }
            }
            thumbGrid.Children.Add(image);
            thumbnail = new Border
            {
                Width = thumbW,
                Height = thumbH,
                Background = AppTheme.Background.BaseBrush,
                CornerRadius = AppTheme.CornerRadius.Xs,
                VerticalAlignment = VerticalAlignment.Center,
                Child = thumbGrid,
            };
        }
        Grid.SetColumn(thumbnail, 1);
        grid.Children.Add(thumbnail);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        if (isRenaming)
        {
            // While renaming, the name is replaced by an editable box. Commit passes this item's
            // id with the entered name, and cancel abandons the rename.
            textStack.Children.Add(CreateInlineRenameTextBox(item.Name, name => CommitInlineMediaRename(item.Id, name), CancelInlineRename));
        }
        else
        {
            var nameTextBlock = new TextBlock
            {
                Text = item.Name,
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ToolTipService.SetToolTip(nameTextBlock, item.Name);
            textStack.Children.Add(nameTextBlock);
        }

        var chipStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The status chip favors offline over failed, the opposite of the thumbnail order above,
        // so an item that is both shows the failed thumbnail with an Offline chip.
        if (item.IsOffline)
        {
            chipStack.Children.Add(new Border
            {
                Background = AppTheme.Status.WarningFillBrush,
                BorderBrush = AppTheme.Status.WarningBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.Xs,
                Padding = AppTheme.Padding.XsXxs,
                Child = new TextBlock { Text = "Offline", FontSize = 11, Foreground = AppTheme.Status.WarningBrush },
            });
        }
        else if (item.IsGenerationFailed)
        {
            chipStack.Children.Add(new Border
            {
                Background = AppTheme.Status.ErrorFillBrush,
                BorderBrush = AppTheme.Status.ErrorBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.Xs,
                Padding = AppTheme.Padding.XsXxs,
                Child = new TextBlock { Text = "Failed", FontSize = 11, Foreground = AppTheme.Status.ErrorBrush },
            });
        }

        // The usage pill appears only when the item is used at least once. For example, a count of
        // 1 reads "In timeline" and a count of 3 reads "In timeline ×3".
        if (item.UsageCount > 0)
        {
            var usagePill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            usagePill.Children.Add(new FluentIcon
            {
                Width = 10,
                Height = 10,
                Icon = Icons.Timeline,
                Fill = AppTheme.Accent.ReadableBrush,
            });
            usagePill.Children.Add(new TextBlock
            {
                Text = item.UsageCount == 1 ? "In timeline" : $"In timeline ×{item.UsageCount}",
                FontSize = 11,
                Foreground = AppTheme.Accent.ReadableBrush,
            });
            chipStack.Children.Add(new Border
            {
                Background = AppTheme.Accent.SelectedBrush,
                CornerRadius = AppTheme.CornerRadius.Xs,
                Padding = AppTheme.Padding.XsXxs,
                Child = usagePill,
            });
        }
        // A failed item shows its error text, or "Generation failed" when no error is set; every
        // other item shows its kind label.
        var subCaption = !item.IsGenerationFailed ? item.KindLabel : item.GenerationError ?? "Generation failed";
        // The folder path is appended only when the item has one and at least one of these holds:
        // a facet filter is active, live search text is non-blank, or grouping is not by folders.
        // For example, "Video" becomes "Video · Clips/Intro".
        if (!string.IsNullOrEmpty(item.FolderPath) &&
            (_mediaFilter.HasActiveFacetFilters || !string.IsNullOrWhiteSpace(_mediaLiveSearchText) ||
             _mediaViewState.GroupBy != MediaLibraryGroupBy.Folders))
        {
            subCaption = $"{subCaption} · {item.FolderPath}";
        }
        // The caption color follows the same failed-before-generating precedence: error color,
        // then accent, then tertiary text.
        chipStack.Children.Add(new TextBlock
        {
            Text = subCaption,
            FontSize = 11,
            Foreground = item.IsGenerationFailed
                ? AppTheme.Status.ErrorBrush
                : item.IsGenerating
                    ? AppTheme.Accent.ReadableBrush
                    : AppTheme.Text.TertiaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        textStack.Children.Add(chipStack);
        if (item.Tags.Count > 0)
        {
            // Tags that matched the current search for this item are highlighted, compared without
            // regard to case. When there are none, the set stays null and no tag is highlighted.
            _mediaMatchedTags.TryGetValue(item.Id, out var matched);
            var matchSet = matched is { Count: > 0 }
                ? new HashSet<string>(matched, StringComparer.OrdinalIgnoreCase)
                : null;
            // At most the first three tags are shown.
            textStack.Children.Add(BuildInlineTagStrip(item.Tags.Take(3).ToList(), highlightedSet: matchSet));
        }
        Grid.SetColumn(textStack, 2);
        grid.Children.Add(textStack);

        if (item.IsOffline)
        {
            var relinkButton = new Button
            {
                Content = "Relink",
                MinWidth = 0,
                MinHeight = 28,
                Padding = AppTheme.Padding.SmMdXs,
                VerticalAlignment = VerticalAlignment.Center,
                Background = AppTheme.Accent.SelectedBrush,
                BorderBrush = AppTheme.Accent.BrandBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Foreground = AppTheme.Accent.ReadableBrush,
                FontSize = 11,
            };
            AutomationProperties.SetName(relinkButton, $"Relink {item.Name}");
            // The row captures the item's id and name, so a rename made later still relinks with
            // the name as it was when the row was built.
            relinkButton.Click += async (_, _) => await RelinkMediaAsync(item.Id, item.Name);
            Grid.SetColumn(relinkButton, 3);
            grid.Children.Add(relinkButton);
        }
        else
        {
            var durationText = new TextBlock
            {
                Text = item.DurationLabel,
                FontFamily = AppTheme.FontFamily.Mono,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(durationText, 3);
            grid.Children.Add(durationText);
        }

        // Wrapping also registers the border and wires its input, so every row returned here is
        // live for selection updates.
        var border = WrapMediaItem(item, grid, isSelected, isRenaming);
        if (item.IsGenerationFailed)
        {
            ToolTipService.SetToolTip(border, BuildFailedTooltip(item));
        }
        return border;
    }

    /// <summary>The selectable border of a list row or grid card, registered and wired.</summary>
    private SelectableMediaBorder WrapMediaItem(MediaEntryItem item, UIElement child, bool isSelected, bool isRenaming)
    {
        // Selected borders get the accent fill, the brand outline and a thickness of 1.5 instead
        // of 1. Items being dragged are dimmed to 0.45 opacity. Dragging is disabled while the row
        // is renamed so the text box can take the pointer. These values must stay in step with
        // UpdateMediaSelectionVisuals, which reapplies them in place.
        var border = new SelectableMediaBorder
        {
            Padding = AppTheme.Padding.SmXs,
            Background = isSelected ? AppTheme.Accent.SelectedBrush : AppTheme.Background.RaisedBrush,
            BorderBrush = isSelected ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(isSelected ? 1.5 : 1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            CanDrag = !isRenaming,
            Opacity = _draggingMediaIds.Contains(item.Id) ? 0.45 : 1,
            Child = child,
            InvokeAction = () => SelectMediaItemWithModifiers(item),
        };
        // The element is registered by id so selection and drag visuals can be restyled in place
        // without rebuilding the list. A later element for the same id replaces the earlier entry.
        _liveMediaElements[item.Id] = border;
        // The automation name is set once from the item's current state.
        AutomationProperties.SetName(border, BuildMediaAutomationName(item));
        // The rename flag is captured by the handlers at this point.
        WireMediaItemInteractions(border, item, isRenaming);
        return border;
    }

    /// <summary>
    /// Passing highlighted as true highlights every tag. Otherwise a tag is highlighted only when
    /// highlightedSet contains it, and the matching rule is whatever comparer that set was built
    /// with.
    /// </summary>
    private static StackPanel BuildInlineTagStrip(IReadOnlyList<string> tags, bool highlighted = false, System.Collections.Generic.IReadOnlySet<string>? highlightedSet = null)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var tag in tags)
        {
            // A null set yields false, so no tag is highlighted.
            var isHighlighted = highlighted || highlightedSet?.Contains(tag) == true;
            stack.Children.Add(new Border
            {
                Background = isHighlighted ? AppTheme.Accent.SelectedBrush : AppTheme.Background.SurfaceBrush,
                BorderBrush = isHighlighted ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.Xs,
                Padding = AppTheme.Padding.XsXxs,
                Child = new TextBlock { Text = tag, FontSize = 11, Foreground = isHighlighted ? AppTheme.Accent.ReadableBrush : AppTheme.Text.TertiaryBrush },
            });
        }
        return stack;
    }

    public void ClearSelectionForTimeline()
    {
        // Returning early when nothing is selected skips a restyle pass and the selection-bar
        // sync.
        if (_selectedMediaIds.Count == 0 && _selectedFolderId is null)
        {
            return;
        }
        // The pending plain click is cleared along with the selection so that a later pointer
        // release cannot reselect an item.
        _selectedMediaIds.Clear();
        _selectedFolderId = null;
        _pendingPlainClickMediaId = null;
        UpdateMediaSelectionVisuals();
    }

    /// <summary>
    /// The rebuild-deferral flag is set only while ClearTimelineSelectionRequested is being raised,
    /// and the finally block resets it even if a handler throws.
    /// </summary>
    private void RequestClearTimelineSelection()
    {
        _deferMediaWorkspaceRebuild = true;
        try
        {
            ClearTimelineSelectionRequested?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _deferMediaWorkspaceRebuild = false;
        }
    }

    /// <summary>
    /// Restyles every registered media border and folder border from the current selection and drag
    /// sets, without rebuilding anything. Folder borders keep their thickness; only their fill,
    /// outline and opacity change. The selection bar is synced last so it reflects the final state.
    /// </summary>
    private void UpdateMediaSelectionVisuals()
    {
        foreach (var (id, border) in _liveMediaElements)
        {
            var selected = _selectedMediaIds.Contains(id);
            border.Background = selected ? AppTheme.Accent.SelectedBrush : AppTheme.Background.RaisedBrush;
            border.BorderBrush = selected ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush;
            border.BorderThickness = new Thickness(selected ? 1.5 : 1);
            border.Opacity = _draggingMediaIds.Contains(id) ? 0.45 : 1;
        }
        foreach (var (id, border) in _liveFolderElements)
        {
            var selected = string.Equals(_selectedFolderId, id, StringComparison.Ordinal);
            border.Background = selected ? AppTheme.Accent.SelectedBrush : AppTheme.Background.RaisedBrush;
            border.BorderBrush = selected ? AppTheme.Accent.BrandBrush : AppTheme.Border.SubtleBrush;
            border.Opacity = string.Equals(_draggingFolderId, id, StringComparison.Ordinal) ? 0.45 : 1;
        }
        SyncMediaSelectionBar();
    }

    /// <summary>
    /// Walks up the visual tree from the event source. It returns true at the first media border,
    /// folder-header border, button, text box or scroll bar it finds, and false once it runs out of
    /// parents. A null source, or one that is not a DependencyObject, returns false at once.
    /// </summary>
    private static bool IsInsideMediaOrFolderElement(object? originalSource)
    {
        var current = originalSource as DependencyObject;
        while (current is not null)
        {
            if (current is SelectableMediaBorder)
            {
                return true;
            }
            if (current is Border fb && Equals(fb.Tag, FolderHeaderTag))
            {
                return true;
            }
            if (current is ButtonBase or TextBox or ScrollBar)
            {
                return true;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// The handlers use the rename flag captured when the row was built. Right-tap and drag are not
    /// gated by it, but CanDrag is already off while renaming.
    /// </summary>
    private void WireMediaItemInteractions(SelectableMediaBorder element, MediaEntryItem item, bool isRenaming)
    {
        element.PointerPressed += (_, args) =>
        {
            if (isRenaming)
            {
                return;
            }
            var point = args.GetCurrentPoint(element);
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }
            // Modifier keys are sampled at press time from the current thread's keyboard state.
            var ctrlHeld = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            var shiftHeld = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // A plain click on an item already inside a multi-selection is deferred until release.
            // If a drag starts instead, DragStarting clears the pending id and drags the whole
            // selection. For example, with A and B selected, pressing on B keeps both selected
            // until B is released without dragging.
            if (!ctrlHeld && !shiftHeld && _selectedMediaIds.Contains(item.Id) && _selectedMediaIds.Count > 1)
            {
                _pendingPlainClickMediaId = item.Id;
                MediaFocusRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Any other press, including one with Ctrl or Shift held, selects immediately.
            _pendingPlainClickMediaId = null;
            SelectMediaItemWithModifiers(item);
        };

        element.PointerReleased += (_, _) =>
        {
            if (isRenaming)
            {
                return;
            }
            // The deferred click applies only if it was recorded for this same item; otherwise the
            // release just restores focus.
            if (string.Equals(_pendingPlainClickMediaId, item.Id, StringComparison.Ordinal))
            {
                _pendingPlainClickMediaId = null;
                SelectMediaItemWithModifiers(item);
            }
            RestoreKeyboardFocusIfTypingRequested?.Invoke(this, EventArgs.Empty);
        };

        element.PointerCanceled += (_, _) =>
        {
            // A canceled pointer drops this item's deferred click so a later release cannot
            // collapse the selection.
            if (string.Equals(_pendingPlainClickMediaId, item.Id, StringComparison.Ordinal))
            {
                _pendingPlainClickMediaId = null;
            }
        };

        // Losing capture also drops the deferred click, but only if it belongs to this item.
        element.PointerCaptureLost += (_, _) =>
        {
            if (string.Equals(_pendingPlainClickMediaId, item.Id, StringComparison.Ordinal))
            {
                _pendingPlainClickMediaId = null;
            }
        };

        element.DoubleTapped += (_, args) =>
        {
            if (isRenaming)
            {
                return;
            }
            // A double-tap drops any deferred click and marks the event handled before asking for
            // the item to open.
            _pendingPlainClickMediaId = null;
            args.Handled = true;
            OpenSourceTabRequested?.Invoke(this, item);
        };

        element.RightTapped += (_, args) =>
        {
            _pendingPlainClickMediaId = null;
            args.Handled = true;
            MediaFocusRequested?.Invoke(this, EventArgs.Empty);
            // Right-clicking an unselected item replaces the whole selection with it, makes it the
            // range anchor and clears the folder selection. Right-clicking an item that is already
            // selected keeps a multi-selection, so the menu acts on all of it.
            if (!_selectedMediaIds.Contains(item.Id))
            {
                _selectedMediaIds.Clear();
                _selectedMediaIds.Add(item.Id);
                _selectionAnchorMediaId = item.Id;
                _selectedFolderId = null;
            }
            // Timeline selection is cleared, the visuals are restyled and the change is announced
            // before the menu is built, so the menu sees the final selection.
            RequestClearTimelineSelection();
            UpdateMediaSelectionVisuals();
            MediaSelectionChanged?.Invoke(this, EventArgs.Empty);
            var flyout = BuildMediaContextMenu(item);
            flyout.ShowAt(element, new FlyoutShowOptions
            {
                Position = args.GetPosition(element),
            });
        };

        element.DragStarting += (_, args) =>
        {
            _pendingPlainClickMediaId = null;
            // The drag carries the whole selection only if the grabbed item is part of a
            // multi-selection. For example, with A and B selected, dragging B carries both;
            // dragging an unselected C carries only C.
            var dragIds = _selectedMediaIds.Contains(item.Id) && _selectedMediaIds.Count > 1
                ? _selectedMediaIds.ToList()
                : [item.Id];
            _draggingMediaIds.Clear();
            foreach (var id in dragIds)
            {
                _draggingMediaIds.Add(id);
            }
            // The data carries the grabbed item's id and the encoded id list for all dragged
            // items.
            args.Data.Properties[MediaRefDragKey] = item.Id;
            args.Data.Properties[MediaIdsDragKey] = MediaLibraryScope.EncodeDragIds(dragIds);
            // Both copy and move are offered; the drop target chooses between them.
            args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy | Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            UpdateMediaSelectionVisuals();
        };
        // When the drop finishes, every dragged item is restored to full opacity, whatever the
        // outcome.
        element.DropCompleted += (_, _) =>
        {
            _pendingPlainClickMediaId = null;
            _draggingMediaIds.Clear();
            UpdateMediaSelectionVisuals();
        };
    }
}
