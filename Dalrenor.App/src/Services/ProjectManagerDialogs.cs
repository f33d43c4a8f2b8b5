/*
 * Builds three ContentDialogs in code for project management and returns the user's choice without
 * touching the disk. The delete confirmation splits targets into ones still on disk and ones
 * already missing, and adds up whichever sizes are known. The rename dialog checks the name on
 * every keystroke through one local check that turns the Rename button on or off, then checks the
 * text again after the dialog closes. The unlisted-projects dialog keeps one set of selected
 * paths, shared by the row checkboxes, the three-state Select all box and the summary line. Each
 * method awaits ShowAsync and returns false or null when the user cancels.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Project;
using Dalrenor.App.Theme;
using Dalrenor.App.Controls.Shared;

namespace Dalrenor.App.Services;

/// <summary>
/// Project-management dialogs: delete confirmation, rename and unlisted projects on disk.
/// </summary>
public static class ProjectManagerDialogs
{
    /// <summary>
    /// Only this many targets get a named row. For 11 targets the panel shows the first 8 rows and
    /// then "+ 3 more projects".
    /// </summary>
    private const int MaxNamedRowsInDeleteSummary = 8;
    /// <summary>
    /// Returns true only when the primary button is pressed. The title, message, button text and
    /// style each depend on whether any target still exists on disk and on how many targets there
    /// are.
    /// </summary>
    public static async Task<bool> ShowDeleteConfirmationAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<DeleteTargetSummary> targets)
    {
        // An empty list returns false without showing a dialog.
        if (targets.Count == 0) return false;

        var accessible = targets.Where(t => t.IsAccessible).ToList();
        // Targets that are not accessible are the missing entries, which are only dropped from the
        // list.
        var missingCount = targets.Count - accessible.Count;
        // Only known sizes are summed. With sizes 2 MB, unknown and 3 MB, the total is 5 MB and
        // the total is marked incomplete.
        long totalFileBytes = accessible
            .Where(t => t.SizeBytes.HasValue)
            .Sum(t => t.SizeBytes!.Value);
        bool totalSizeIncomplete = accessible.Any(t => !t.SizeBytes.HasValue);

        var stack = new StackPanel { Spacing = 12, MinWidth = 360 };
        string summaryLine;
        // There are three wording cases: every target is missing, a single accessible target, or
        // several targets with or without some missing among them.
        if (accessible.Count == 0)
        {
            summaryLine = targets.Count == 1
                ? $"“{targets[0].Name}” is already missing from disk. Remove its entry from your project list?"
                : $"All {targets.Count} selected projects are already missing from disk. Remove their entries from your project list?";
        }
        else if (targets.Count == 1)
        {
            summaryLine = $"“{targets[0].Name}” will be moved to the Windows Recycle Bin and removed from your project list. You can restore it from the Recycle Bin later.";
        }
        else
        {
            summaryLine = missingCount > 0
                ? $"{accessible.Count} project packages will be moved to the Windows Recycle Bin, and {missingCount} missing {(missingCount == 1 ? "entry" : "entries")} will be removed from your project list."
                : $"{accessible.Count} project packages will be moved to the Windows Recycle Bin and removed from your project list. You can restore them from the Recycle Bin later.";
        }

        stack.Children.Add(new TextBlock
        {
            Text = summaryLine,
            FontSize = 14,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var detailPanel = new StackPanel { Spacing = 4 };
        // Rows follow the input order, so the named rows are the first targets in the list,
        // whether present or missing.
        foreach (var t in targets.Take(MaxNamedRowsInDeleteSummary))
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The name column is star-sized and uses an ellipsis, so a long name is trimmed
            // instead of pushing the size text out of view.
            var nameText = new TextBlock
            {
                Text = t.Name,
                FontSize = 13,
                Foreground = t.IsAccessible ? AppTheme.Text.PrimaryBrush : AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            // A present target with a known size shows that size, a present target still being
            // measured shows "Calculating…", and a missing target shows "Missing".
            TextBlock sizeText = new()
            {
                Text = t.IsAccessible
                    ? (t.SizeBytes.HasValue ? ProjectPackageOperations.FormatByteSize(t.SizeBytes.Value) : "Calculating…")
                    : "Missing",
                FontSize = 12,
                Foreground = AppTheme.Text.TertiaryBrush,
            };

            Grid.SetColumn(sizeText, 1);
            row.Children.Add(nameText);
            row.Children.Add(sizeText);
            detailPanel.Children.Add(row);
        }

        if (targets.Count > MaxNamedRowsInDeleteSummary)
        {
            var more = targets.Count - MaxNamedRowsInDeleteSummary;
            detailPanel.Children.Add(new TextBlock
            {
                Text = $"+ {more} more {(more == 1 ? "project" : "projects")}",
                FontSize = 12,
                Foreground = AppTheme.Text.TertiaryBrush,
            });
        }

        // The divider and total row appear only when some files will move, because missing entries
        // have no size to add.
        if (accessible.Count > 0)
        {
            detailPanel.Children.Add(new Border
            {
                Height = 1,
                Background = AppTheme.Border.DividerBrush,
                Margin = AppTheme.Padding.VXs,
            });

            var totalRow = new Grid { ColumnSpacing = 10 };
            totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            totalRow.Children.Add(new TextBlock
            {
                Text = "Total size",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = AppTheme.Text.SecondaryBrush,
            });
            // If nothing has a known size yet, the label shows "Calculating…". If only some sizes
            // are known, it shows a lower bound, for example "At least 5 MB". Otherwise it shows
            // the exact sum.
            var totalSizeLabel = new TextBlock
            {
                Text = totalSizeIncomplete && totalFileBytes == 0
                    ? "Calculating…"
                    : (totalSizeIncomplete
                        ? $"At least {ProjectPackageOperations.FormatByteSize(totalFileBytes)}"
                        : ProjectPackageOperations.FormatByteSize(totalFileBytes)),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = AppTheme.Text.PrimaryBrush,
            };
            Grid.SetColumn(totalSizeLabel, 1);
            totalRow.Children.Add(totalSizeLabel);
            detailPanel.Children.Add(totalRow);
        }

        var detailBorder = new Border
        {
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.Md,
            Child = detailPanel,
        };
        stack.Children.Add(detailBorder);

        // The hint about Remove from list is shown only when files would actually go to the
        // Recycle Bin.
        if (accessible.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "To keep project files on disk and only hide them from Home, use Remove from list instead.",
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = accessible.Count == 0
            ? (targets.Count == 1 ? "Remove missing entry?" : $"Remove {targets.Count} missing entries?")
            : (targets.Count == 1 ? "Move project to Recycle Bin?" : $"Move {targets.Count} projects to Recycle Bin?");
        dialog.Content = stack;
        dialog.PrimaryButtonText = accessible.Count == 0 ? "Remove from list" : "Move to Recycle Bin";
        dialog.CloseButtonText = "Cancel";
        // Making Close the default means pressing Enter cancels instead of confirming.
        dialog.DefaultButton = ContentDialogButton.Close;

        // The danger style is applied only when files will move, and only if the resource exists
        // and is a Style. Otherwise the primary button keeps its normal look.
        if (accessible.Count > 0 &&
            Application.Current.Resources.TryGetValue("DalrenorDialogDangerButton", out var style) &&
            style is Style primaryStyle)
        {
            dialog.PrimaryButtonStyle = primaryStyle;
        }

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Returns the normalized new name, or null on cancel or an invalid name. The caller performs
    /// the folder rename itself.
    /// </summary>
    public static async Task<string?> ShowRenameDialogAsync(
        XamlRoot xamlRoot,
        string currentName,
        string currentPath)
    {
        var nameBox = new TextBox
        {
            Text = currentName,
            PlaceholderText = "Project name",
            MaxLength = 120,
        };
        AutomationProperties.SetName(nameBox, "New project name");
        ToolTipService.SetToolTip(nameBox, "Enter a new name for this project package");

        // The error text stays collapsed until the name check finds a problem.
        var errorText = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Status.ErrorBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

        var stack = new StackPanel { Spacing = 8, MinWidth = 360 };
        stack.Children.Add(new TextBlock
        {
            Text = "Project name",
            FontSize = 13,
            Foreground = AppTheme.Text.SecondaryBrush,
        });
        stack.Children.Add(nameBox);
        stack.Children.Add(errorText);
        stack.Children.Add(new TextBlock
        {
            Text = "Renames the project package folder on disk and updates your project list.",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Rename project";
        dialog.Content = stack;
        dialog.PrimaryButtonText = "Rename";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // Rename starts disabled. Because the box opens with the current name, the check keeps it
        // disabled until the name actually changes.
        dialog.IsPrimaryButtonEnabled = false;

        // Trailing separators are trimmed so a folder path such as "C:\P\Song.dalrenor\" gives the
        // parent "C:\P" and the extension ".dalrenor", instead of an empty last segment. A root
        // path yields null here, which becomes "".
        var parentDir = Path.GetDirectoryName(
            currentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";
        var extension = Path.GetExtension(
            currentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // If the current path does not end in an accepted package extension, the new name gets
        // ".dalrenor".
        if (!ProjectConstants.IsPackageExtension(extension))
        {
            extension = ".dalrenor";
        }

        // The current path is fully resolved and trimmed in the same way as the candidate path, so
        // the two can be compared as strings.
        var currentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentPath));

        // The checks run in order: the name is invalid, then the name is unchanged, then the name
        // clashes with something on disk. Each failure disables Rename and returns early; only a
        // name that passes all three enables it.
        void Validate()
        {
            var validation = ProjectPackageOperations.ValidateDisplayName(nameBox.Text);
            if (!validation.IsValid)
            {
                errorText.Text = validation.Error ?? "Invalid project name.";
                errorText.Visibility = Visibility.Visible;
                dialog.IsPrimaryButtonEnabled = false;
                return;
            }

            var candidateFull = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(Path.Combine(parentDir, validation.NormalizedName + extension)));

            // An exactly identical path is not an error. Rename simply stays disabled, because
            // there would be nothing to do.
            if (string.Equals(candidateFull, currentFull, StringComparison.Ordinal))
            {
                errorText.Visibility = Visibility.Collapsed;
                dialog.IsPrimaryButtonEnabled = false;
                return;
            }

            // On Windows, a case-only change such as "song" to "Song" matches the current path
            // when case is ignored. The existence check would then find the project's own folder,
            // so the check is skipped and the case-only rename is allowed. On other systems the
            // check always runs.
            if (!OperatingSystem.IsWindows() || !string.Equals(candidateFull, currentFull, StringComparison.OrdinalIgnoreCase))
            {
                // An existing file or folder with the target name both count as a clash.
                if (Directory.Exists(candidateFull) || File.Exists(candidateFull))
                {
                    errorText.Text = $"A project named “{validation.NormalizedName}” already exists in this folder.";
                    errorText.Visibility = Visibility.Visible;
                    dialog.IsPrimaryButtonEnabled = false;
                    return;
                }
            }

            errorText.Visibility = Visibility.Collapsed;
            dialog.IsPrimaryButtonEnabled = true;
        }

        nameBox.TextChanged += (_, _) => Validate();
        // Focus and select-all let the user type a replacement name at once. Running the check
        // here sets the first button state after the dialog opens.
        dialog.Opened += (_, _) =>
        {
            nameBox.Focus(FocusState.Programmatic);
            nameBox.SelectAll();
            Validate();
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return null;

        // The name is checked again after the dialog closes, and the normalized form is returned.
        // The clash check is not repeated at this point.
        var validationResult = ProjectPackageOperations.ValidateDisplayName(nameBox.Text);
        return validationResult.IsValid ? validationResult.NormalizedName : null;
    }

    /// <summary>
    /// Returns the chosen action and the selected projects in their discovered order. It returns
    /// null when nothing was found, nothing was selected, or the dialog was closed.
    /// </summary>
    public static async Task<UnlistedProjectsDialogResult?> ShowUnlistedProjectsDialogAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<DiscoveredProject> discovered,
        string projectsDirectory)
    {
        var stack = new StackPanel { Spacing = 10, MinWidth = 576 };
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Unlisted projects on disk";
        dialog.CloseButtonText = "Close";
        // No default button, so pressing Enter triggers neither adding nor moving to the Recycle
        // Bin.
        dialog.DefaultButton = ContentDialogButton.None;

        // With nothing discovered, the only action offered is opening the Projects folder, and the
        // result is always null.
        if (discovered.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Every project package in your Projects folder is already in your Home list.",
                FontSize = 14,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Use Open Projects Folder if you want to check disk storage directly in File Explorer.",
                FontSize = 12,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            dialog.PrimaryButtonText = "Open Projects Folder";
            dialog.Content = stack;

            var emptyResult = await dialog.ShowAsync();
            if (emptyResult == ContentDialogResult.Primary)
            {
                AppSession.OpenProjectsFolder();
            }

            return null;
        }

        // The header total covers every discovered project, not just the selected ones.
        var totalBytes = discovered.Sum(d => d.SizeBytes);
        stack.Children.Add(new TextBlock
        {
            Text = $"Found {discovered.Count} unlisted {(discovered.Count == 1 ? "project" : "projects")} ({ProjectPackageOperations.FormatByteSize(totalBytes)}) in your Projects folder. Add them back to Home or move them to the Recycle Bin.",
            FontSize = 13,
            Foreground = AppTheme.Text.SecondaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        // The selection is keyed by path and ignores case, so two entries whose paths differ only
        // in case count as a single selection.
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Pairs each row checkbox with its project so Select all can set every box.
        var checkboxes = new List<(CheckBox Box, DiscoveredProject Item)>(discovered.Count);

        var selectAllRow = new Grid { ColumnSpacing = 8 };
        selectAllRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        selectAllRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Three-state lets the box show partial selection as indeterminate.
        var selectAllBox = new CheckBox { Content = "Select all", IsThreeState = true };
        AutomationProperties.SetName(selectAllBox, "Select all unlisted projects");
        var summaryText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = AppTheme.Text.TertiaryBrush,
        };
        Grid.SetColumn(summaryText, 1);
        selectAllRow.Children.Add(selectAllBox);
        selectAllRow.Children.Add(summaryText);
        stack.Children.Add(selectAllRow);

        var list = new StackPanel { Spacing = 4 };
        // Set while the summary code writes the Select all state, so the Click handler ignores
        // that write.
        var syncingSelectAll = false;

        // Recomputes the selection from the discovered list and the shared path set. It shows the
        // count and size, enables both action buttons only when something is selected, and sets
        // Select all to unchecked, checked or indeterminate.
        void UpdateSummary()
        {
            var selectedItems = discovered.Where(d => selected.Contains(d.Path)).ToList();
            var bytes = selectedItems.Sum(d => d.SizeBytes);
            summaryText.Text = selectedItems.Count == 0
                ? "None selected"
                : $"{selectedItems.Count} selected · {ProjectPackageOperations.FormatByteSize(bytes)}";

            dialog.IsPrimaryButtonEnabled = selectedItems.Count > 0;
            dialog.IsSecondaryButtonEnabled = selectedItems.Count > 0;

            syncingSelectAll = true;
            try
            {
                selectAllBox.IsChecked = selectedItems.Count == 0
                    ? false
                    : selectedItems.Count == discovered.Count
                        ? true
                        : null;
            }
            finally
            {
                syncingSelectAll = false;
            }
        }

        // When not everything is selected, this selects all rows; otherwise it clears them all.
        // For example, with 3 of 5 rows selected, a click selects all 5. The toggle that the box
        // applies to itself is overwritten by UpdateSummary at the end.
        selectAllBox.Click += (_, _) =>
        {
            if (syncingSelectAll) return;
            var shouldSelectAll = selected.Count < discovered.Count;
            // After the set is cleared, a row that is already checked raises no Checked event. The
            // explicit Add below puts its path back in the set.
            selected.Clear();
            foreach (var (box, item) in checkboxes)
            {
                box.IsChecked = shouldSelectAll;
                if (shouldSelectAll) selected.Add(item.Path);
            }
            UpdateSummary();
        };

        foreach (var item in discovered)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var check = new CheckBox { MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(check, "Select " + item.Name);
            // Each row's Checked and Unchecked handlers keep the shared set in step with the box
            // and refresh the summary.
            check.Checked += (_, _) =>
            {
                selected.Add(item.Path);
                UpdateSummary();
            };
            check.Unchecked += (_, _) =>
            {
                selected.Remove(item.Path);
                UpdateSummary();
            };
            checkboxes.Add((check, item));

            var labels = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            labels.Children.Add(new TextBlock
            {
                Text = item.Name,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            labels.Children.Add(new TextBlock
            {
                Text = "Modified " + Dalrenor.App.ViewModels.ProjectItemViewModel.FormatRelative(item.LastModified),
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
            });
            Grid.SetColumn(labels, 1);

            var size = new TextBlock
            {
                Text = ProjectPackageOperations.FormatByteSize(item.SizeBytes),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Foreground = AppTheme.Text.SecondaryBrush,
            };
            Grid.SetColumn(size, 2);

            // This transparent icon button opens the project's location in Explorer, and its
            // tooltip shows the full path.
            var reveal = new Button
            {
                MinWidth = 28,
                MinHeight = 28,
                Padding = AppTheme.Padding.Xs,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Content = new FluentIcon
                {
                    Width = 14,
                    Height = 14,
                    Fill = AppTheme.Text.SecondaryBrush,
                    Icon = Icons.Folder,
                },
            };
            AutomationProperties.SetName(reveal, "Reveal " + item.Name + " in Explorer");
            ToolTipService.SetToolTip(reveal, item.Path);
            reveal.Click += (_, _) => AppSession.RevealInExplorer(item.Path);
            Grid.SetColumn(reveal, 3);

            row.Children.Add(check);
            row.Children.Add(labels);
            row.Children.Add(size);
            row.Children.Add(reveal);

            list.Children.Add(new Border
            {
                Background = AppTheme.Background.RaisedBrush,
                BorderBrush = AppTheme.Border.SubtleBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Padding = AppTheme.Padding.SmMdXs,
                Child = row,
            });
        }

        // The list scrolls after 320 pixels, so a long list does not keep growing the dialog.
        var scroll = new ScrollViewer
        {
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        };
        stack.Children.Add(scroll);

        dialog.Content = stack;
        dialog.PrimaryButtonText = "Add to Projects";
        dialog.SecondaryButtonText = "Move to Recycle Bin…";
        // Both actions start disabled. UpdateSummary turns them on once at least one project is
        // selected.
        dialog.IsPrimaryButtonEnabled = false;
        dialog.IsSecondaryButtonEnabled = false;

        // The danger style goes on the secondary button, because that button sends files to the
        // Recycle Bin.
        if (Application.Current.Resources.TryGetValue("DalrenorDialogDangerButton", out var style) &&
            style is Style secondaryStyle)
        {
            dialog.SecondaryButtonStyle = secondaryStyle;
        }

        // The first call shows "None selected" and leaves Select all unchecked before the dialog
        // opens.
        UpdateSummary();

        var result = await dialog.ShowAsync();
        // The selection is read after the dialog closes whichever button was used, and closing
        // with Close maps to null.
        var chosen = discovered.Where(d => selected.Contains(d.Path)).ToList();
        if (chosen.Count == 0) return null;

        return result switch
        {
            ContentDialogResult.Primary => new UnlistedProjectsDialogResult(UnlistedProjectsAction.AddToList, chosen),
            ContentDialogResult.Secondary => new UnlistedProjectsDialogResult(UnlistedProjectsAction.DeleteToRecycleBin, chosen),
            _ => null,
        };
    }
}
