/*
 * Builds and runs a modal dialog that collects replacement files for the offline media entries
 * MediaRelinkPlanner finds in a project session, and returns the chosen relinks as requests.
 * ShowAsync loads the entries on a background thread, wraps each one in a mutable RowState, and
 * builds the dialog around a shared list of those rows. Every row card is a throwaway view that
 * RebuildRows regenerates from that list. The folder scan, the per-row Locate action and the
 * Choose-different action all write their results into RowState and then trigger a rebuild;
 * checkbox toggles only refresh the counts and the primary button. Closing with the primary button
 * turns checked rows that have a candidate into RelinkMediaRequest values, and any other outcome
 * yields null.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Dalrenor.Mcp;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace Dalrenor.App.Controls;

/// <summary>
/// Dialog that lets the user relink offline media references, using a
/// card-per-row layout with locate-file and folder-scan support.
/// </summary>
public static class RelinkMediaDialog
{
    /// <summary>
    /// Per-row editing state that outlives the UI. Cards are rebuilt from these objects after every
    /// change, so the checkbox, display-name choice and error text must live here rather than in
    /// the controls.
    /// </summary>
    private sealed class RowState
    {
        /// <summary>
        /// The offline entry this row represents. It is fixed at creation, and its MediaRef is the
        /// key used to match folder-scan and sibling results back to the row.
        /// </summary>
        public required OfflineMediaEntry Offline { get; init; }
        /// <summary>
        /// The proposed replacement file, or null while the row is unresolved. Whether it is null
        /// decides which sub-card is shown and whether the row's checkbox is enabled.
        /// </summary>
        public RelinkCandidate? Candidate { get; set; }
        /// <summary>
        /// Only counts toward the result when Candidate is also non-null. A stale true on an
        /// unresolved row is filtered out both in the ready count and in the final result.
        /// </summary>
        public bool IsChecked { get; set; }
        /// <summary>
        /// Passed straight through to RelinkMediaRequest. The toggle that sets it only appears when
        /// the candidate's suggested display name differs from the current one.
        /// </summary>
        public bool UpdateDisplayName { get; set; }
        /// <summary>
        /// Last problem reported for this row, such as a type mismatch, a redirected path or an
        /// exception. Non-empty text switches the unresolved sub-card to its warning styling; a
        /// successful match clears it.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Returns null when nothing is offline, when the user cancels, or when no checked row has a
    /// candidate. A non-null result therefore always has at least one request.
    /// </summary>
    public static async Task<IReadOnlyList<RelinkMediaRequest>?> ShowAsync(
        XamlRoot xamlRoot,
        nint windowHandle,
        ProjectSession session,
        string? focusMediaId = null)
    {
        ArgumentNullException.ThrowIfNull(xamlRoot);
        ArgumentNullException.ThrowIfNull(session);

        // Offline detection and candidate probing run off the UI thread. The probe delegate is
        // handed to the planner so it can read candidate dimensions while building suggested
        // matches.
        var items = await Task.Run(() => MediaRelinkPlanner.FindOfflineEntries(
            session, focusMediaId, ToolExecutor.TryProbeCandidateDimensions));
        // With nothing offline the dialog is never shown.
        if (items.Count == 0) return null;

        var rows = new List<RowState>(items.Count);
        // Rows with a suggested match start checked, so a fully auto-matched project needs only a
        // single click to relink.
        foreach (var entry in items)
        {
            rows.Add(new RowState
            {
                Offline = entry,
                Candidate = entry.SuggestedMatch,
                IsChecked = entry.SuggestedMatch is not null,
                UpdateDisplayName = false,
            });
        }

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Relink Offline Media";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // Raises the ContentDialog width cap so the 600-pixel content stack below fits without
        // being squeezed.
        dialog.Resources["ContentDialogMaxWidth"] = 700d;

        var subtitle = new TextBlock
        {
            Text = rows.Count == 1
                ? "1 file in this project could not be found. Pick a replacement file below, or scan a folder to match filenames."
                : $"{rows.Count} files in this project could not be found. Pick a folder to match by filename, or locate individual files below.",
            FontSize = 12,
            Foreground = AppTheme.Text.SecondaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        };

        // Shared status line written by both the folder scan and the sibling matching in
        // PickSingleFileAsync. It stays collapsed until one of them first reports something.
        var folderStatusText = new TextBlock
        {
            FontSize = 11,
            Foreground = AppTheme.Accent.ReadableBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed,
        };

        var readyCountText = new TextBlock
        {
            FontSize = 12,
            Foreground = AppTheme.Text.TertiaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var rowsHost = new StackPanel { Spacing = 8 };

        var chooseFolderBtn = new Button
        {
            MinHeight = 32,
            Padding = AppTheme.Padding.Control,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Background = AppTheme.Background.ProminentBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            Foreground = AppTheme.Text.PrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Content = BuildIconLabel(Icons.Folder, "Choose folder…", AppTheme.Text.PrimaryBrush, 14, 12),
        };
        AutomationProperties.SetName(chooseFolderBtn, "Choose folder to match offline media");

        // Derives the summary from the rows rather than tracking counters. For example, with 3
        // rows, 2 with candidates and one of those unchecked, the summary reads "2 of 3 ready to
        // relink" and the button reads "Relink 1 file". With zero checked rows the button reads
        // "Relink 0 files" and is disabled.
        void RecomputeReadyCount()
        {
            var ready = rows.Count(r => r.Candidate is not null);
            var checkedCount = rows.Count(r => r.Candidate is not null && r.IsChecked);
            readyCountText.Text = $"{ready} of {rows.Count} ready to relink";
            dialog.PrimaryButtonText = checkedCount == 1 ? "Relink 1 file" : $"Relink {checkedCount} files";
            dialog.IsPrimaryButtonEnabled = checkedCount > 0;
        }

        // Discards every card and builds new ones from the current RowState list. It passes itself
        // and RecomputeReadyCount down as callbacks, so any card action can request a full redraw.
        // It ends by recomputing the counts, which keeps the primary button in step with the rows.
        void RebuildRows()
        {
            rowsHost.Children.Clear();
            foreach (var row in rows)
            {
                rowsHost.Children.Add(BuildRowCard(row, session, windowHandle, rows, folderStatusText, RebuildRows, RecomputeReadyCount));
            }
            RecomputeReadyCount();
        }

        // The button is disabled for the whole picker-and-scan sequence so a second scan cannot
        // start while one is running. The finally block re-enables it on success, cancel and
        // failure alike.
        chooseFolderBtn.Click += async (_, _) =>
        {
            chooseFolderBtn.IsEnabled = false;
            try
            {
                var picker = new FolderPicker
                {
                    SuggestedStartLocation = PickerLocationId.VideosLibrary,
                    ViewMode = PickerViewMode.List,
                };
                picker.FileTypeFilter.Add("*");
                // In a desktop WinUI app, pickers must be tied to the owning window handle before
                // they are shown.
                InitializeWithWindow.Initialize(picker, windowHandle);
                var folder = await picker.PickSingleFolderAsync();
                // A cancelled picker leaves the rows and the status line untouched.
                if (folder is null) return;

                // Every row, including those that already have a candidate, is offered to the
                // planner. The planner returns matches keyed by MediaRef, and the scan itself runs
                // on a background thread.
                var planned = await Task.Run(() =>
                    MediaRelinkPlanner.PlanFolderRelink(
                        session.PackagePath,
                        rows.Select(r => r.Offline).ToList(),
                        folder.Path,
                        ToolExecutor.TryProbeCandidateDimensions));

                var matchedCount = 0;
                // A folder match replaces any earlier candidate for that row, checks it and clears
                // its error. Rows absent from the result keep whatever state they had.
                foreach (var row in rows)
                {
                    if (planned.TryGetValue(row.Offline.MediaRef, out var cand))
                    {
                        row.Candidate = cand;
                        row.IsChecked = true;
                        row.ErrorMessage = null;
                        matchedCount++;
                    }
                }

                // The plural follows the total row count, not the match count. For example, 2
                // matches among 3 rows in folder "Clips" reads "Matched 2 of 3 offline files in
                // Clips.".
                folderStatusText.Text = matchedCount > 0
                    ? $"Matched {matchedCount} of {rows.Count} offline file{(rows.Count == 1 ? "" : "s")} in {folder.Name}."
                    : $"No matching filenames found in {folder.Name}.";
                folderStatusText.Foreground = matchedCount > 0
                    ? AppTheme.Status.SuccessBrush
                    : AppTheme.Status.WarningBrush;
                folderStatusText.Visibility = Visibility.Visible;

                RebuildRows();
            }
            catch (Exception ex)
            {
                folderStatusText.Text = $"Could not scan folder: {ex.Message}";
                folderStatusText.Foreground = AppTheme.Status.ErrorBrush;
                folderStatusText.Visibility = Visibility.Visible;
            }
            finally
            {
                chooseFolderBtn.IsEnabled = true;
            }
        };

        // Layout
        var header = new Grid { ColumnSpacing = 12 };
        // The star column holds the label stack and takes the remaining width; the auto column
        // sizes to the button.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var folderStack = new StackPanel { Spacing = 2 };
        folderStack.Children.Add(new TextBlock
        {
            Text = "Relink from folder…",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Text.PrimaryBrush,
        });
        folderStack.Children.Add(new TextBlock
        {
            Text = "Search a folder and its subfolders for matching filenames.",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        folderStack.Children.Add(folderStatusText);
        Grid.SetColumn(folderStack, 0);
        Grid.SetColumn(chooseFolderBtn, 1);
        header.Children.Add(folderStack);
        header.Children.Add(chooseFolderBtn);

        var headerCard = new Border
        {
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.MdLg,
            Child = header,
        };

        var countRow = new Grid();
        countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sectionLabel = new TextBlock
        {
            Text = "Offline media",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Text.SecondaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(sectionLabel, 0);
        Grid.SetColumn(readyCountText, 1);
        countRow.Children.Add(sectionLabel);
        countRow.Children.Add(readyCountText);

        // Caps the list height so a project with many offline files scrolls inside the dialog
        // instead of growing it. Horizontal scrolling is disabled so long names are trimmed
        // instead.
        var scroller = new ScrollViewer
        {
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rowsHost,
        };

        var stack = new StackPanel { Width = 600, Spacing = 12 };
        stack.Children.Add(subtitle);
        stack.Children.Add(headerCard);
        stack.Children.Add(countRow);
        stack.Children.Add(scroller);
        // The first build happens before the dialog is shown, so the cards, the ready count and
        // the primary button's text and enabled state are already set on first display.
        RebuildRows();
        dialog.Content = stack;

        var clicked = await dialog.ShowAsync();
        // Both the Cancel button and dismissal without the primary button discard every choice
        // made in the dialog.
        if (clicked != ContentDialogResult.Primary) return null;

        // Filters again on both IsChecked and Candidate, because IsChecked alone can be true on a
        // row whose candidate is still null.
        var result = rows
            .Where(r => r.IsChecked && r.Candidate is not null)
            .Select(r => new RelinkMediaRequest(r.Offline.MediaRef, r.Candidate!.FullPath, r.UpdateDisplayName))
            .ToList();
        return result.Count > 0 ? result : null;
    }

    // -------------------------------------------------------------------
    // Row builder
    // -------------------------------------------------------------------
    private static Border BuildRowCard(
        RowState row,
        ProjectSession session,
        nint windowHandle,
        List<RowState> allRows,
        TextBlock folderStatusText,
        Action rebuildRows,
        Action syncPrimaryButton)
    {
        // The card holds two stacked sections:
        //   1. Header — checkbox, offline thumb + name (left) and timeline badge (right).
        //   2. Sub-card — either the candidate details with a "Choose different" action,
        //      or an unresolved prompt with a locate action.
        var inner = new StackPanel { Spacing = 8 };

        // Four columns: the checkbox, the hatched offline well, the name stack (which takes the
        // remaining width), and an optional timeline chip. Column 3 stays empty and zero-width
        // when the asset is not used on the timeline.
        var headerRow = new Grid { ColumnSpacing = 10 };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A row without a candidate gets a disabled, unchecked box, so it cannot be selected until
        // a file is found for it.
        var relinkCheck = new CheckBox
        {
            MinWidth = 0,
            MinHeight = 0,
            Padding = AppTheme.Padding.None,
            IsEnabled = row.Candidate is not null,
            IsChecked = row.Candidate is not null && row.IsChecked,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(relinkCheck, $"Relink {row.Offline.Name}");
        // Toggling only updates the row and refreshes the counts through syncPrimaryButton. The
        // card, including its accent border, is not rebuilt here.
        relinkCheck.Checked += (_, _) => { row.IsChecked = true; syncPrimaryButton(); };
        relinkCheck.Unchecked += (_, _) => { row.IsChecked = false; syncPrimaryButton(); };
        Grid.SetColumn(relinkCheck, 0);
        headerRow.Children.Add(relinkCheck);

        var offlineThumb = BuildHatchedOfflineWell(52, 34);
        Grid.SetColumn(offlineThumb, 1);
        headerRow.Children.Add(offlineThumb);

        var nameStack = new StackPanel { Spacing = 2 };
        nameStack.VerticalAlignment = VerticalAlignment.Center;
        nameStack.Children.Add(new TextBlock
        {
            Text = row.Offline.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The label shows the shortened path, and the tooltip on the next lines carries the full
        // missing path.
        var pathShort = MediaRelinkPlanner.FormatShortDisplayPath(row.Offline.MissingDisplayPath);
        var pathTextBlock = new TextBlock
        {
            Text = $"Missing {pathShort}",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ToolTipService.SetToolTip(pathTextBlock, row.Offline.MissingDisplayPath);
        nameStack.Children.Add(pathTextBlock);
        Grid.SetColumn(nameStack, 2);
        headerRow.Children.Add(nameStack);

        // Singular and plural follow the count: 1 gives "1 clip" and 3 gives "3 clips".
        if (row.Offline.TimelineClipCount > 0)
        {
            var count = row.Offline.TimelineClipCount;
            var timelineChip = new Border
            {
                Background = AppTheme.Background.ProminentBrush,
                BorderBrush = AppTheme.Border.PrimaryBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = AppTheme.CornerRadius.XsSm,
                Padding = AppTheme.Padding.SmXxs,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BuildIconLabel(
                    Icons.Timeline,
                    $"In timeline · {count} clip{(count == 1 ? "" : "s")}",
                    AppTheme.Text.SecondaryBrush,
                    iconSize: 12,
                    fontSize: 11),
            };
            Grid.SetColumn(timelineChip, 3);
            headerRow.Children.Add(timelineChip);
        }

        inner.Children.Add(headerRow);

        // Candidate / unresolved sub-card
        var candidate = row.Candidate;
        // The candidate's presence decides which sub-card is shown. Both sub-cards share the same
        // picker flow through PickSingleFileAsync.
        if (candidate is not null)
        {
            inner.Children.Add(BuildCandidateSubCard(row, candidate, session, windowHandle, allRows,
                folderStatusText, rebuildRows));
        }
        else
        {
            inner.Children.Add(BuildUnresolvedSubCard(row, session, windowHandle, allRows,
                folderStatusText, rebuildRows));
        }

        // The brand-colored border marks rows that will be relinked, judged from the row's state
        // when the card was built.
        return new Border
        {
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = row.Candidate is not null && row.IsChecked
                ? AppTheme.Accent.BrandBrush
                : AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.Md,
            Child = inner,
        };
    }

    /// <summary>
    /// Shows the chosen replacement: a thumbnail, path and metadata, provenance and portability
    /// badges, an optional rename toggle, and any error left from a later failed attempt. The error
    /// can appear here because a rejected pick keeps the row's existing candidate.
    /// </summary>
    private static Border BuildCandidateSubCard(
        RowState row,
        RelinkCandidate cand,
        ProjectSession session,
        nint windowHandle,
        List<RowState> allRows,
        TextBlock folderStatusText,
        Action rebuildRows)
    {
        var sub = new StackPanel { Spacing = 6 };

        var candRow = new Grid { ColumnSpacing = 8 };
        candRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        candRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        candRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Candidate thumbnail
        var candThumb = BuildCandidateThumb(cand, row.Offline.Type);
        Grid.SetColumn(candThumb, 0);
        candRow.Children.Add(candThumb);

        // Provenance + meta
        var candMeta = new StackPanel { Spacing = 2 };
        candMeta.VerticalAlignment = VerticalAlignment.Center;

        // A project-relative path is preferred when the planner supplied one; otherwise the full
        // path is shortened for display. The tooltip always carries the full path.
        var displayPath = cand.ProjectRelativePath ?? MediaRelinkPlanner.FormatShortDisplayPath(cand.FullPath);
        var pathText = new TextBlock
        {
            Text = displayPath,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ToolTipService.SetToolTip(pathText, cand.FullPath);
        candMeta.Children.Add(pathText);

        // Parts are joined with " · " and skipped when unknown. For example, a video candidate
        // with Width 1920 and Height 1080, a zero file size and an empty reason gives "Video ·
        // 1920 × 1080".
        var metaParts = new List<string>();
        metaParts.Add(CapitalizeKind(row.Offline.Type)); // Video / Audio / Image / Subtitle / Lottie
        if (cand.Width is > 0 && cand.Height is > 0)
            metaParts.Add($"{cand.Width} × {cand.Height}");
        if (cand.FileSizeBytes > 0)
            metaParts.Add(MediaRelinkPlanner.FormatFileSize(cand.FileSizeBytes));
        if (!string.IsNullOrWhiteSpace(cand.Reason))
            metaParts.Add(cand.Reason);

        candMeta.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", metaParts),
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        Grid.SetColumn(candMeta, 1);
        candRow.Children.Add(candMeta);

        var chooseDifferentBtn = new Button
        {
            Content = "Choose a different file…",
            MinHeight = 28,
            Padding = AppTheme.Padding.SmMdXs,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Background = AppTheme.Background.RaisedBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            Foreground = AppTheme.Text.SecondaryBrush,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Reuses the single-file locate flow, which can replace this row's candidate or set an
        // error on it.
        chooseDifferentBtn.Click += async (_, _) =>
        {
            await PickSingleFileAsync(row, session, windowHandle, allRows,
                folderStatusText, rebuildRows);
        };
        Grid.SetColumn(chooseDifferentBtn, 2);
        candRow.Children.Add(chooseDifferentBtn);

        sub.Children.Add(candRow);

        // Badge row — provenance + portability hint.
        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The strings are the source kinds produced by the planner. "located", which
        // PickSingleFileAsync uses, and any unrecognised kind both fall through to "Located file".
        var provenanceLabel = cand.SourceKind switch
        {
            "suggested" => "Suggested match",
            "folder" => "Matched in folder",
            "sibling" => "Sibling match",
            _ => "Located file",
        };
        badgeRow.Children.Add(new Border
        {
            Background = AppTheme.Accent.SelectedBrush,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Padding = AppTheme.Padding.SmXxs,
            Child = new TextBlock
            {
                Text = provenanceLabel,
                FontSize = 11,
                Foreground = AppTheme.Accent.ReadableBrush,
            },
        });

        // A single IsPortable flag drives the fill, border, icon, text and color together, so the
        // two states cannot be mixed.
        var portableBadge = new Border
        {
            Background = cand.IsPortable ? AppTheme.Status.SuccessFillBrush : AppTheme.Background.RaisedBrush,
            BorderBrush = cand.IsPortable ? AppTheme.Status.SuccessBrush : AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Padding = AppTheme.Padding.SmXxs,
            Child = BuildIconLabel(
                cand.IsPortable ? Icons.CheckmarkCircle : Icons.Link,
                cand.IsPortable ? "In the project folder · stays portable" : "Linked from outside the project",
                cand.IsPortable ? AppTheme.Status.SuccessBrush : AppTheme.Text.SecondaryBrush,
                iconSize: 12,
                fontSize: 11),
        };
        badgeRow.Children.Add(portableBadge);

        sub.Children.Add(badgeRow);

        // "Update display name" toggle when the asset's display name differs
        // from the candidate filename.
        if (!string.Equals(row.Offline.Name, cand.SuggestedDisplayName, StringComparison.Ordinal))
        {
            // The initial state comes from RowState, so the choice survives rebuilds. The handlers
            // below do not refresh the counts because this choice does not affect them.
            var updateName = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = $"Update display name to “{cand.SuggestedDisplayName}”",
                    FontSize = 11,
                    Foreground = AppTheme.Text.SecondaryBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                MinHeight = 0,
                Padding = AppTheme.Padding.LeftXxs,
                IsChecked = row.UpdateDisplayName,
            };
            updateName.Checked += (_, _) => row.UpdateDisplayName = true;
            updateName.Unchecked += (_, _) => row.UpdateDisplayName = false;
            sub.Children.Add(updateName);
        }

        // Error message (if any) — from a previous failed attempt.
        if (!string.IsNullOrEmpty(row.ErrorMessage))
        {
            sub.Children.Add(new TextBlock
            {
                Text = row.ErrorMessage,
                FontSize = 11,
                Foreground = AppTheme.Status.ErrorBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        return new Border
        {
            Background = AppTheme.Background.SurfaceBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.SmMd,
            Child = sub,
        };
    }

    /// <summary>
    /// Shown for rows with no candidate. Its icon, message, message color and border all switch
    /// together between an informational prompt and the row's ErrorMessage.
    /// </summary>
    private static Border BuildUnresolvedSubCard(
        RowState row,
        ProjectSession session,
        nint windowHandle,
        List<RowState> allRows,
        TextBlock folderStatusText,
        Action rebuildRows)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new FluentIcon
        {
            Width = 14,
            Height = 14,
            Icon = string.IsNullOrEmpty(row.ErrorMessage) ? Icons.Info : Icons.Warning,
            Fill = string.IsNullOrEmpty(row.ErrorMessage)
                ? AppTheme.Text.TertiaryBrush
                : AppTheme.Status.ErrorBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // MaxWidth keeps long error text wrapping before it reaches the Locate button in the auto
        // column.
        var msg = new TextBlock
        {
            Text = string.IsNullOrEmpty(row.ErrorMessage)
                ? "No automatic match found — locate the replacement file on disk."
                : row.ErrorMessage,
            FontSize = 11,
            Foreground = string.IsNullOrEmpty(row.ErrorMessage)
                ? AppTheme.Text.TertiaryBrush
                : AppTheme.Status.ErrorBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
            MaxWidth = 390,
        };
        var msgStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        msgStack.VerticalAlignment = VerticalAlignment.Center;
        msgStack.Children.Add(icon);
        msgStack.Children.Add(msg);
        Grid.SetColumn(msgStack, 0);
        grid.Children.Add(msgStack);

        var locateBtn = new Button
        {
            MinHeight = 28,
            Padding = AppTheme.Padding.SmMdXs,
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Background = AppTheme.Background.ProminentBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            Foreground = AppTheme.Text.PrimaryBrush,
            Content = BuildIconLabel(Icons.Folder, "Locate…", AppTheme.Text.PrimaryBrush, iconSize: 14, fontSize: 11),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(locateBtn, $"Locate replacement for {row.Offline.Name}");
        // Shares the locate flow with the Choose-different button on the candidate sub-card.
        locateBtn.Click += async (_, _) =>
        {
            await PickSingleFileAsync(row, session, windowHandle, allRows,
                folderStatusText, rebuildRows);
        };
        Grid.SetColumn(locateBtn, 1);
        grid.Children.Add(locateBtn);

        return new Border
        {
            Background = AppTheme.Background.SurfaceBrush,
            BorderBrush = string.IsNullOrEmpty(row.ErrorMessage)
                ? AppTheme.Border.SubtleBrush
                : AppTheme.Status.ErrorBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.Sm,
            Padding = AppTheme.Padding.SmMd,
            Child = grid,
        };
    }

    // -------------------------------------------------------------------
    // Locate single file
    // -------------------------------------------------------------------
    private static async Task PickSingleFileAsync(
        RowState row,
        ProjectSession session,
        nint windowHandle,
        List<RowState> allRows,
        TextBlock folderStatusText,
        Action rebuildRows)
    {
        // The whole flow is inside one try block, because it runs from async click handlers where
        // an escaping exception would not reach the dialog.
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.VideosLibrary,
            };
            // The picker only offers extensions that map to the asset's own clip type.
            foreach (var ext in ExtensionsForClipType(row.Offline.Type))
                picker.FileTypeFilter.Add(ext);

            // For a type with no mapped extensions, a wildcard is added so the picker still has a
            // filter and shows every file.
            if (picker.FileTypeFilter.Count == 0)
                picker.FileTypeFilter.Add("*");

            InitializeWithWindow.Initialize(picker, windowHandle);
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            // The type is checked again after picking, because the user can still choose a file
            // whose extension maps elsewhere. An extension with no known type passes through. For
            // example, a .wav picked for a video asset sets an error, rebuilds, and leaves any
            // earlier candidate in place.
            var ext2 = Path.GetExtension(file.Path);
            if (MediaLibraryCommands.TryGetTypeFromExtension(ext2, out var newType) && newType != row.Offline.Type)
            {
                row.ErrorMessage = $"Cannot relink {row.Offline.Type} asset '{row.Offline.Name}' to {newType} file '{file.Name}'.";
                rebuildRows();
                return;
            }

            // Link or redirected paths are refused. The message names the redirect target when the
            // planner reports one, and falls back to generic wording when it does not.
            if (MediaRelinkPlanner.IsRedirectedPath(file.Path, out var redirectTarget))
            {
                row.ErrorMessage = string.IsNullOrWhiteSpace(redirectTarget)
                    ? $"'{file.Name}' is a link or redirected path. Pick the real target file directly."
                    : $"'{file.Name}' links to '{redirectTarget}'. Pick the target file directly to confirm it.";
                rebuildRows();
                return;
            }

            // Dimension probing runs on a background thread. The width and height it returns end
            // up in the candidate's metadata line.
            var probe = await Task.Run(() => ToolExecutor.TryProbeCandidateDimensions(file.Path, row.Offline.Type));
            var builtCandidate = MediaRelinkPlanner.BuildCandidate(
                session.PackagePath,
                file.Path,
                row.Offline.Type,
                sourceKind: "located",
                reason: "selected manually",
                width: probe.W,
                height: probe.H);

            // A manual pick always wins: it replaces any earlier candidate, checks the row and
            // clears its error before siblings are considered.
            row.Candidate = builtCandidate;
            row.IsChecked = true;
            row.ErrorMessage = null;

            // Look for other offline entries in the same folder that
            // would now also resolve. Attach them as checked candidates.
            var unresolved = allRows
                .Where(r => !ReferenceEquals(r, row) && r.Candidate is null)
                .Select(r => r.Offline)
                .ToList();
            // Only rows that are still unresolved, other than the one just located, are offered
            // for sibling matching. Rows that already have candidates are never overwritten here.
            if (unresolved.Count > 0)
            {
                var folderMatches = await Task.Run(() =>
                    MediaRelinkPlanner.MatchSiblings(
                        session.PackagePath, unresolved, file.Path,
                        ToolExecutor.TryProbeCandidateDimensions));

                var extraCount = 0;
                // These checks repeat the filter used to build the unresolved list, so a sibling
                // match is applied only to rows that still lack a candidate.
                foreach (var other in allRows)
                {
                    if (ReferenceEquals(other, row)) continue;
                    if (other.Candidate is not null) continue;
                    if (folderMatches.TryGetValue(other.Offline.MediaRef, out var f))
                    {
                        other.Candidate = f;
                        other.IsChecked = true;
                        other.ErrorMessage = null;
                        extraCount++;
                    }
                }
                // The shared status line is only rewritten when siblings matched, so otherwise an
                // earlier folder-scan message stays visible. One extra match reads "Also matched 1
                // sibling offline file in the same folder.".
                if (extraCount > 0)
                {
                    folderStatusText.Text = $"Also matched {extraCount} sibling offline file{(extraCount == 1 ? "" : "s")} in the same folder.";
                    folderStatusText.Foreground = AppTheme.Status.SuccessBrush;
                    folderStatusText.Visibility = Visibility.Visible;
                }
            }

            // A single rebuild at the end shows the located row and all sibling matches together.
            rebuildRows();
        }
        catch (Exception ex)
        {
            // If we already filled in an ErrorMessage hint, keep it — it's more
            // useful than a raw exception. Otherwise surface the exception.
            if (string.IsNullOrEmpty(row.ErrorMessage))
                row.ErrorMessage = $"Failed to locate file: {ex.Message}";

            // Rebuilding makes the message visible on the row's card.
            rebuildRows();
        }
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------
    internal static IReadOnlyList<string> ExtensionsForClipType(ClipType type)
    {
        // The result keeps the order of MediaLibraryCommands.SupportedFileExtensions, and it is
        // empty for a clip type with no mapped extension; PickSingleFileAsync handles that case
        // with a wildcard.
        var result = new List<string>();
        foreach (var ext in MediaLibraryCommands.SupportedFileExtensions)
        {
            if (MediaLibraryCommands.TryGetTypeFromExtension(ext, out var t) && t == type)
                result.Add(ext);
        }
        return result;
    }

    /// <summary>
    /// Image candidates whose file exists get a real preview, while every other case shows a type
    /// glyph inside the same 48×32 frame.
    /// </summary>
    private static Border BuildCandidateThumb(RelinkCandidate cand, ClipType type)
    {
        var inner = new Grid { Width = 48, Height = 32 };
        if (type == ClipType.image && File.Exists(cand.FullPath))
        {
            try
            {
                // The image is decoded at 96 pixels wide, twice the well's width. The image cache
                // is bypassed, so a file replaced at the same path is read again.
                var src = new BitmapImage
                {
                    DecodePixelWidth = 96,
                    CreateOptions = BitmapCreateOptions.IgnoreImageCache,
                    UriSource = new Uri(cand.FullPath),
                };
                inner.Children.Add(new Image
                {
                    Source = src,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            catch
            {
                inner.Children.Add(BuildTypeGlyph(type));
            }
        }
        else
        {
            inner.Children.Add(BuildTypeGlyph(type));
        }

        return new Border
        {
            Width = 48,
            Height = 32,
            Background = AppTheme.Background.BaseBrush,
            BorderBrush = AppTheme.Border.SubtleBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Child = inner,
        };
    }

    /// <summary>
    /// Lottie, subtitle and any other type share the generic document icon.
    /// </summary>
    private static FluentIcon BuildTypeGlyph(ClipType type) => new()
    {
        Width = 14,
        Height = 14,
        Icon = type switch
        {
            ClipType.video => Icons.Video,
            ClipType.audio => Icons.MusicNote2,
            ClipType.image => Icons.Image,
            _ => Icons.Document,
        },
        Fill = AppTheme.Text.TertiaryBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Well for a row's missing/unresolved file. The muted warning
    /// hatching makes the broken state instantly recognisable.
    /// </summary>
    public static Border BuildHatchedOfflineWell(double width, double height)
    {
        var stack = new Grid { Width = width, Height = height };

        // The canvas is clipped to the well's own rectangle, so the diagonal lines that start or
        // end outside it are trimmed at the edges.
        var bg = new Canvas
        {
            Width = width,
            Height = height,
            IsHitTestVisible = false,
            Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, height) },
        };
        var stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0xF2, 0xC9, 0x4C));
        // Each line rises at 45 degrees from (x, height) to (x + height, 0), and lines are spaced
        // 8 pixels apart. Starting at -height and running to width + height covers both corners.
        // For a 52×34 well, x runs from -34 to 78, which draws 15 lines.
        for (double x = -height; x < width + height; x += 8)
        {
            bg.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = x,
                Y1 = height,
                X2 = x + height,
                Y2 = 0,
                Stroke = stroke,
                StrokeThickness = 1,
            });
        }

        // The hatching is added first so the warning icon is drawn on top of it, and the canvas
        // ignores hit testing.
        stack.Children.Add(bg);
        stack.Children.Add(new FluentIcon
        {
            Width = 14,
            Height = 14,
            Icon = Icons.Warning,
            Fill = AppTheme.Status.WarningBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return new Border
        {
            Width = width,
            Height = height,
            Background = AppTheme.Background.BaseBrush,
            BorderBrush = AppTheme.Status.WarningBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AppTheme.CornerRadius.XsSm,
            Child = stack,
        };
    }

    /// <summary>
    /// The icon and the text share one brush, so callers color the whole label with a single
    /// argument.
    /// </summary>
    private static StackPanel BuildIconLabel(
        IconDefinition icon,
        string label,
        Brush brush,
        double iconSize = 14,
        double fontSize = 12)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        sp.VerticalAlignment = VerticalAlignment.Center;
        sp.Children.Add(new FluentIcon
        {
            Width = iconSize,
            Height = iconSize,
            Icon = icon,
            Fill = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sp.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = fontSize,
            Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return sp;
    }

    /// <summary>
    /// Types without an explicit label fall back to the enum member's own name.
    /// </summary>
    private static string CapitalizeKind(ClipType type) => type switch
    {
        ClipType.video => "Video",
        ClipType.audio => "Audio",
        ClipType.image => "Image",
        ClipType.lottie => "Lottie",
        ClipType.subtitle => "Subtitle",
        _ => type.ToString(),
    };
}
