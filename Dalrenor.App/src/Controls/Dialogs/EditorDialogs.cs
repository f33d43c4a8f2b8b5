/*
 * Builds and shows the editor's modal dialogs on a given XamlRoot. Each one is a static async
 * method that awaits a ContentDialog and turns the button pressed into a return value: nothing, a
 * bool, a name, a folder or a list of allowed paths. Some dialogs build the ContentDialog directly
 * with XamlRoot set, and others start from Services.AppDialog.Create. Folder pickers are tied to
 * the main window through MainWindowHandle, which throws when there is no main window. The About
 * dialog's file links search upward from the build folder and open the files through the Shell,
 * staging a temp copy when needed. The external-media dialog keeps a select-all box in sync with
 * the per-file boxes through a shared flag, and enables Allow only while a box is ticked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Dalrenor.App.Controls.Dialogs;

public static class EditorDialogs
{
    /// <summary>
    /// Desktop WinUI 3 pickers need an owner window handle before they can show. This resolves it
    /// from App.MainAppWindow and throws InvalidOperationException rather than passing a null
    /// window on.
    /// </summary>
    public static nint MainWindowHandle()
        => WindowNative.GetWindowHandle(App.MainAppWindow
            ?? throw new InvalidOperationException("No main window is available."));

    public static async Task ShowSimpleAsync(XamlRoot xamlRoot, string title, string body)
    {
        // Setting XamlRoot puts the dialog on the caller's UI tree. With only a close button, the
        // result is ignored and the task simply completes once the dialog closes.
        ContentDialog dialog = new()
        {
            Title = title,
            Content = body,
            CloseButtonText = "OK",
            XamlRoot = xamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Informational only: the simple dialog with fixed text that points to other menu commands.
    /// </summary>
    public static Task ShowShareUnavailableAsync(XamlRoot xamlRoot)
        => ShowSimpleAsync(
            xamlRoot,
            "Share",
            "There is no system Share sheet for projects on this Windows build.\n\n" +
            "Use File → Reveal project in Explorer, or Export for deliverables.");

    public static async Task ShowShortcutsAsync(XamlRoot xamlRoot)
    {
        // AppDialog.Create already receives the XamlRoot here, so it is not set again below.
        ContentDialog dialog = Services.AppDialog.Create(xamlRoot);
        dialog.Title = "Keyboard shortcuts";
        dialog.Content = BuildShortcutsContent();
        dialog.CloseButtonText = "Close";
        await dialog.ShowAsync();
    }

    /// <summary>Build the shortcut reference as a two-column, grouped layout.</summary>
    private static UIElement BuildShortcutsContent()
    {
        (string Group, (string Keys, string Action)[] Rows)[] groups =
        {
            ("Transport", new[]
            {
                ("Space", "Play / pause"),
                ("J / K / L", "Step back / pause / step forward"),
                ("← / →", "Step one frame"),
                ("Ctrl+← / →", "Step about one second"),
                ("Home", "Go to start"),
                ("Shift+I / Shift+O", "Go to In / Out mark"),
            }),
            ("Editing", new[]
            {
                ("B", "Split selection (and linked A/V) at playhead"),
                ("M", "Add marker at playhead"),
                ("I / O", "Mark In / Out at playhead"),
                ("X / Shift+X", "Mark clip / clear In and Out"),
                ("C  or  3", "Blade tool — click a clip to cut"),
                ("V  or  1", "Select tool"),
                ("2", "Trim tool"),
                ("Q / W", "Trim start / end to playhead"),
                ("Delete", "Delete selection (ripple when Ripple is on)"),
                ("Shift+E", "Enable / disable selected clip"),
                ("Ctrl+Z", "Undo"),
                ("Ctrl+Y  or  Ctrl+Shift+Z", "Redo"),
                ("Ctrl+L / Ctrl+Shift+L", "Link / unlink selection"),
            }),
            ("Selection", new[]
            {
                ("A", "Select forward on the current track"),
                ("Shift+A", "Select forward on all tracks"),
                ("Ctrl+scroll", "Zoom the timeline at the pointer"),
                ("Ctrl+=  /  Ctrl+-", "Zoom the timeline in / out"),
                ("Ctrl+0", "Fit timeline to window"),
                ("Shift+scroll  or  Alt+scroll", "Pan the timeline"),
            }),
            ("Panels", new[]
            {
                ("`", "Maximize the focused panel"),
                ("Esc", "Restore the layout, or leave full screen"),
            }),
            ("Media library", new[]
            {
                ("F2", "Rename selected media or folder inline"),
                ("Ctrl+A", "Select all visible media"),
                ("Backspace / Alt+↑", "Navigate up one folder"),
                ("Delete", "Remove selected media or folder"),
            }),
            ("Project", new[]
            {
                ("Ctrl+N", "New project"),
                ("Ctrl+O", "Open project"),
                ("Ctrl+S", "Save"),
                ("Ctrl+I", "Import media"),
                ("Ctrl+M", "Export"),
                ("Ctrl+Shift+E", "Export frame"),
            }),
        };

        // Each group in the table above is a title plus (keys, action) rows, shown in array order,
        // so adding a row needs no other change. Two equal star columns split the width, with 20
        // px between them.
        Grid columns = new() { ColumnSpacing = 20 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        StackPanel left = new() { Spacing = 14 };
        StackPanel right = new() { Spacing = 14 };
        // Only the right panel needs its column set; the left one stays in column 0 by default.
        Grid.SetColumn(right, 1);
        columns.Children.Add(left);
        columns.Children.Add(right);

        for (int g = 0; g < groups.Length; g++)
        {
            (string group, (string keys, string action)[] rows) = groups[g];
            // Groups are split by index. Groups 0 and 1 (Transport and Editing) fill the left
            // column and every later group stacks on the right, so inserting or reordering groups
            // changes which side they land on.
            StackPanel host = g < 2 ? left : right;
            StackPanel section = new() { Spacing = 6 };
            section.Children.Add(new TextBlock
            {
                Text = group,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Theme.AppTheme.Text.SecondaryBrush
            });

            // Within a group, the action text takes the remaining width and wraps, while the key
            // column sizes to its widest badge. This lines the badges up at the section's right
            // edge.
            Grid grid = new() { ColumnSpacing = 10, RowSpacing = 4 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < rows.Length; i++)
            {
                // Each shortcut gets one Auto row. The text and badge for entry i both go into row
                // i, so the row count must match rows.Length.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock actionText = new()
                {
                    Text = rows[i].action,
                    FontSize = 12,
                    Foreground = Theme.AppTheme.Text.PrimaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetRow(actionText, i);
                grid.Children.Add(actionText);

                // The key text sits in a bordered badge, right-aligned in column 1. It does not
                // wrap, so a long key string widens the badge column for the whole group.
                Border keyBadge = new()
                {
                    Background = Theme.AppTheme.Background.RaisedBrush,
                    BorderBrush = Theme.AppTheme.Border.SubtleBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = rows[i].keys,
                        FontSize = 11,
                        Foreground = Theme.AppTheme.Text.PrimaryBrush
                    }
                };
                Grid.SetRow(keyBadge, i);
                Grid.SetColumn(keyBadge, 1);
                grid.Children.Add(keyBadge);
            }
            section.Children.Add(grid);
            host.Children.Add(section);
        }

        // The footnote sits under both columns and spans the full width.
        StackPanel root = new() { Spacing = 14 };
        root.Children.Add(columns);
        root.Children.Add(new TextBlock
        {
            Text = "Letter and Delete keys do not run while typing, or from lists and buttons. Space still plays and pauses when the preview or timeline is focused. Ctrl+Z and Ctrl+Y in a text field undo the text, not the timeline.",
            FontSize = 11,
            Foreground = Theme.AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.Wrap
        });

        // Cap the height to the window so the list scrolls instead of running off the screen.
        int height = App.MainAppWindow?.AppWindow?.Size.Height ?? 800;
        // Worked example: a 1000-tall window gives 800, which is clamped down to 640. A 500-tall
        // window gives 300, which is raised to 360. With no window, the 800 fallback gives 600.
        // Horizontal scrolling is off, so the text wraps to the dialog width.
        ScrollViewer scroll = new()
        {
            Content = root,
            MaxHeight = Math.Clamp(height - 200, 360, 640),
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        return scroll;
    }

    public static async Task ShowAboutAsync(XamlRoot xamlRoot)
    {
        // The wordmark is only an image, so it gets an automation name next for screen readers.
        Image wordmark = new()
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/DalrenorWordmark.png")),
            Width = 220,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(wordmark, "Dalrenor");
        StackPanel stack = new() { Spacing = 8 };
        stack.Children.Add(wordmark);
        // Every line goes through AboutLine, so each one wraps and can be selected and copied.
        stack.Children.Add(AboutLine("Dalrenor for Windows", 14, Theme.AppTheme.Text.PrimaryBrush));
        // The version text comes from AppUpdateService, so the dialog shows the running build
        // without a lookup of its own.
        stack.Children.Add(AboutLine(AppUpdateService.VersionLine(), 12, Theme.AppTheme.Text.SecondaryBrush));
        stack.Children.Add(AboutLine("Native WinUI 3 + FFmpeg editor\nReads .palmier, writes .dalrenor",
            12, Theme.AppTheme.Text.SecondaryBrush));
        stack.Children.Add(AboutLine("© 2026 Dalrenor", 12, Theme.AppTheme.Text.SecondaryBrush));
        stack.Children.Add(AboutLine("Licensed under the GNU General Public License, version 3.",
            12, Theme.AppTheme.Text.TertiaryBrush));
        // The links come last, in one wrapping TextBlock.
        stack.Children.Add(AboutLinks());
        ContentDialog dialog = Services.AppDialog.Create(xamlRoot);
        dialog.Title = "About Dalrenor";
        dialog.Content = stack;
        dialog.CloseButtonText = "OK";
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Plain selectable text, allowed to wrap inside the dialog.
    /// </summary>
    private static TextBlock AboutLine(string text, double size, Microsoft.UI.Xaml.Media.Brush brush)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

    /// <summary>
    /// The legal links: web pages open through NavigateUri, shipped files through the Shell.
    /// </summary>
    private static TextBlock AboutLinks()
    {
        // All links are inline Hyperlinks inside one TextBlock, so they wrap together as a single
        // paragraph.
        TextBlock text = new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetName(text, "About links");

        // The order of these calls is the order shown, and the first link added gets no leading
        // separator.
        AddAboutWebLink(text, "Source", "https://source.example/editor");
        // A file link names a file shipped alongside the build. The file is looked up only when
        // the link is clicked, not while the dialog is built.
        AddAboutFileLink(text, "License", "LICENSE");
        AddAboutFileLink(text, "Notice", "NOTICE");
        AddAboutFileLink(text, "Third-party notices", "THIRD-PARTY-NOTICES.md");
        AddAboutWebLink(text, "Terms", "https://www.product.example/terms");
        AddAboutWebLink(text, "Privacy", "https://www.product.example/privacy");
        return text;
    }

    private static void AddAboutWebLink(TextBlock host, string label, string url)
    {
        // A separator goes before every link except the first, which gives "A · B · C" with no
        // leading dot.
        if (host.Inlines.Count > 0)
        {
            host.Inlines.Add(new Run { Text = "  ·  " });
        }
        // NavigateUri lets the Hyperlink open the page in the default browser without a Click
        // handler. new Uri throws right here, while the dialog is built, if the string is not an
        // absolute URI.
        Hyperlink link = new() { NavigateUri = new Uri(url) };
        link.Inlines.Add(new Run { Text = label });
        host.Inlines.Add(link);
    }

    private static void AddAboutFileLink(TextBlock host, string label, string fileName)
    {
        if (host.Inlines.Count > 0)
        {
            host.Inlines.Add(new Run { Text = "  ·  " });
        }
        // With no NavigateUri set, a click runs the handler below instead.
        Hyperlink link = new();
        link.Inlines.Add(new Run { Text = label });
        // As an event handler the async lambda is fire-and-forget, so all failures are handled
        // inside it. A missing file, or one nothing can open, makes the click do nothing.
        link.Click += async (_, _) =>
        {
            // The search runs on every click, so a file that appears after the dialog opened is
            // still found.
            string? path = FindAboutFile(fileName);
            if (path is null)
            {
                return;
            }
            // Open through the Shell so the file's own handler shows it.
            try
            {
                // Exceptions from the fallback path, such as an IO error while staging the copy,
                // also land in the catch below.
                await OpenInstalledFileAsync(path);
            }
            catch (Exception)
            {
                // No program could open it; the link simply does nothing.
            }
        };
        host.Inlines.Add(link);
    }

    /// <summary>
    /// Walk upward from the running build rather than assuming a repo-root CWD.
    /// </summary>
    private static string? FindAboutFile(string fileName)
    {
        // The search starts at the app's base folder, which need not be the working directory.
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        // Checks the base folder and up to 12 parents, 13 folders at most. It stops early at the
        // drive root, where Parent is null. The first match wins, so a copy nearer the build
        // shadows one higher up.
        for (int up = 0; up <= 12 && dir is not null; dir = dir.Parent, up++)
        {
            string candidate = Path.Combine(dir.FullName, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Hand the file to its Shell handler. When no handler takes it, stage a copy under the temp
    /// folder, adding a .txt extension to a name that has none, and open that copy through the Shell.
    /// </summary>
    private static async Task OpenInstalledFileAsync(string path)
    {
        try
        {
            // Both a failed lookup (an exception) and a Launcher result of false fall through to
            // the staged copy. Only a successful launch returns early.
            StorageFile? file = await StorageFile.GetFileFromPathAsync(path);
            if (await Windows.System.Launcher.LaunchFileAsync(file))
            {
                return;
            }
        }
        catch (Exception)
        {
            // No Shell association at all — stage a copy the Shell does know.
        }

        string name = Path.GetFileName(path);
        // Example: "LICENSE" becomes "LICENSE.txt" so a text viewer is chosen, while
        // "THIRD-PARTY-NOTICES.md" keeps its name. A dot anywhere in the name counts as an
        // extension.
        if (!name.Contains('.'))
        {
            name += ".txt";
        }
        // All staged copies share one subfolder of the temp folder. CreateDirectory does nothing
        // when the folder already exists.
        string stage = Path.Combine(Path.GetTempPath(), "Dalrenor");
        Directory.CreateDirectory(stage);
        string staged = Path.Combine(stage, name);
        // overwrite: true lets repeated clicks replace the earlier copy instead of failing because
        // the file exists.
        File.Copy(path, staged, overwrite: true);
        // UseShellExecute makes the Shell open the copy with whatever program its extension maps
        // to. File.Copy and Process.Start throw on failure, and the click handler catches it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = staged,
            UseShellExecute = true
        });
    }

    public static async Task ShowTutorialAsync(XamlRoot xamlRoot)
    {
        // Built directly, like ShowSimpleAsync. The steps sit in a ScrollViewer capped at 360, so
        // a short window scrolls them.
        ContentDialog dialog = new()
        {
            Title = "Tutorial",
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = "1. Import media (+ Import) or drag files into the Media panel.\n" +
                           "2. Drag clips onto the timeline; use Select / Blade tools.\n" +
                           "3. Preview with Space; edit with B (blade), Del, Ctrl+Z.\n" +
                           "4. Toggle Agent from the chat bubble in the title bar.\n" +
                           "5. Export from Export (title bar) or Menu → File → Export…\n" +
                           "6. View → Layout for Default / Media / Vertical presets.\n" +
                           "7. Menu (left) opens the full Mac-style command stack.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13
                },
                MaxHeight = 360
            },
            CloseButtonText = "Close",
            XamlRoot = xamlRoot
        };
        await dialog.ShowAsync();
    }

    public static async Task ShowMcpInstructionsAsync(XamlRoot xamlRoot)
    {
        ContentDialog dialog = Services.AppDialog.Create(xamlRoot);
        dialog.Title = "MCP Server";
        // The setup control scrolls vertically past 560. Horizontal scrolling is off and the
        // content stretches, so the control fits the dialog width.
        dialog.Content = new ScrollViewer
        {
            Content = new McpSetupControl(),
            MaxHeight = 560,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        dialog.CloseButtonText = "Close";
        await dialog.ShowAsync();
    }

    public static async Task ShowFeedbackAsync(XamlRoot xamlRoot)
    {
        // content starts as a plain string, which ContentDialog shows as text.
        object content = "Share feedback with the Dalrenor team via your project channel or repository issues.\n" +
               "Windows build: native WinUI shell.";
        // For builds that BuildProvenance does not mark as official, the version line is appended
        // and the text becomes selectable, so the exact build can be copied.
        if (!Dalrenor.Environments.BuildProvenance.Current.IsOfficial)
        {
            content = new TextBlock
            {
                Text = content + "\n" + AppUpdateService.VersionLine(),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            };
        }

        // The result is never read; this dialog only informs.
        ContentDialog dialog = new()
        {
            Title = "Send Feedback",
            Content = content,
            PrimaryButtonText = "OK",
            XamlRoot = xamlRoot
        };
        await dialog.ShowAsync();
    }

    public static async Task<(string? name, string? parentPath)?> PromptSaveAsAsync(XamlRoot xamlRoot, string currentProjectName)
    {
        // The box is pre-filled with the current name, so it can be edited rather than retyped.
        TextBox nameBox = new() { Text = currentProjectName };
        ContentDialog prompt = new()
        {
            Title = "Save project as",
            Content = nameBox,
            PrimaryButtonText = "Choose folder…",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        // Any result other than the primary button returns null before a picker opens.
        if (await prompt.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // The typed name goes through AppSession.SanitizeProjectName. If the result is null, empty
        // or whitespace, the name falls back to "Untitled Project".
        string name = AppSession.SanitizeProjectName(nameBox.Text);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Untitled Project";
        }

        // FolderPicker needs at least one file type filter entry to show, hence the "*". The
        // picker starts in Documents.
        FolderPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { "*" }
        };
        // This must run before PickSingleFolderAsync; an uninitialized picker in a desktop app
        // cannot show.
        InitializeWithWindow.Initialize(picker, MainWindowHandle());
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        // Cancelling the picker also returns null, so callers get the same result from either
        // dialog being cancelled. Otherwise they get the cleaned name and the chosen folder's
        // path.
        if (folder is null)
        {
            return null;
        }
        return (name, folder.Path);
    }

    public static async Task<StorageFolder?> PickOpenProjectFolderAsync()
    {
        // Same picker setup as save-as, with its own commit label. It returns null when cancelled.
        FolderPicker picker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { "*" },
            CommitButtonText = "Open Project"
        };
        InitializeWithWindow.Initialize(picker, MainWindowHandle());
        return await picker.PickSingleFolderAsync();
    }

    public static async Task<string?> PromptRenameTimelineAsync(XamlRoot xamlRoot, string currentName)
    {
        // MaxLength caps input at 120 characters. The name is not trimmed or validated here, so an
        // empty string can come back.
        TextBox nameBox = new() { Text = currentName, MaxLength = 120 };
        ContentDialog dialog = new()
        {
            Title = "Rename timeline",
            Content = nameBox,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            XamlRoot = xamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };
        // null means cancelled; any other string, even an empty one, means Rename was pressed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }
        // The ?? turns a null Text into an empty string, so callers only need to test for null to
        // detect cancel.
        return nameBox.Text ?? "";
    }

    public static async Task<bool> ConfirmDeleteTimelineAsync(XamlRoot xamlRoot, string timelineName)
    {
        // DefaultButton is Close, so Enter cancels rather than deletes.
        ContentDialog dialog = new()
        {
            Title = "Delete timeline?",
            Content = $"Delete \"{timelineName}\"? This cannot be undone except via Undo (Ctrl+Z).",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            XamlRoot = xamlRoot,
            DefaultButton = ContentDialogButton.Close
        };
        // True only for the Delete button. Cancel, Esc or any other close gives false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Ask which files outside the project to allow.
    ///
    /// Nothing is ticked by default, and the selection counts only when the primary button
    /// is pressed.
    /// </summary>
    public static async Task<List<string>> ChooseExternalMediaAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<Dalrenor.Core.IO.BlockedExternalMedia> blocked)
    {
        // The width bounds keep long paths wrapping inside a readable column.
        StackPanel content = new() { Spacing = 8, MinWidth = 440, MaxWidth = 560 };
        content.Children.Add(new TextBlock
        {
            Text = "This project names files outside its own folder. Dalrenor has not opened them. " +
                   "Allow only files you recognise: once allowed, Dalrenor can play them, copy them into " +
                   "a self-contained export, and give them to the agent or a generation provider.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Theme.AppTheme.Text.SecondaryBrush
        });

        // Each checkbox is paired with its item, so the ticks can be read back after the dialog
        // closes.
        List<(CheckBox box, Dalrenor.Core.IO.BlockedExternalMedia candidate)> rows = new();
        StackPanel column = new() { Spacing = 12 };
        foreach (Dalrenor.Core.IO.BlockedExternalMedia item in blocked)
        {
            StackPanel text = new() { Spacing = 2 };
            // The title line shows the file name, or the full path when the name is blank. The
            // path line below always shows the full path and wraps.
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.FileName) ? item.Path : item.FileName,
                FontSize = 13,
                Foreground = Theme.AppTheme.Text.PrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            text.Children.Add(new TextBlock
            {
                Text = item.Path,
                FontSize = 12,
                Foreground = Theme.AppTheme.Text.SecondaryBrush,
                TextWrapping = TextWrapping.Wrap
            });

            // Name the concern, so a disabled row is not a mystery.
            string? concern = ConcernText(item);
            // Rows with a concern get an extra line: warning colour when the file can still be
            // allowed, muted when it cannot.
            if (concern is not null)
            {
                text.Children.Add(new TextBlock
                {
                    Text = concern,
                    FontSize = 12,
                    Foreground = item.CanAllow
                        ? Theme.AppTheme.Status.WarningBrush
                        : Theme.AppTheme.Text.TertiaryBrush,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            text.Children.Add(new TextBlock
            {
                Text = $"Called “{item.Name}” in this project · {item.Type}",
                FontSize = 12,
                Foreground = Theme.AppTheme.Text.TertiaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // Every box starts unticked. Rows that can't be allowed are disabled and dimmed to
            // 0.55, so they stay readable but cannot be ticked.
            CheckBox check = new()
            {
                Content = text,
                IsChecked = false,
                IsEnabled = item.CanAllow,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Opacity = item.CanAllow ? 1.0 : 0.55
            };
            // The automation name and tooltip carry the path and, for disabled rows, point to
            // relinking, for screen readers and hover.
            AutomationProperties.SetName(check, $"Allow {item.Path}");
            ToolTipService.SetToolTip(check, item.CanAllow
                ? "Allow this file for this project"
                : "This file can't be allowed; relink it instead");
            rows.Add((check, item));
            column.Children.Add(check);
        }

        // Every row in this list is one the user can allow, which is what this list means.
        List<(CheckBox box, Dalrenor.Core.IO.BlockedExternalMedia candidate)> allowable
            = rows.Where(r => r.candidate.CanAllow).ToList();

        // The label switches between singular and plural on the allowable count. The box is
        // disabled when nothing can be allowed.
        CheckBox selectAll = new()
        {
            Content = allowable.Count == 1
                ? "Select the file that can be allowed"
                : $"Select all {allowable.Count} files that can be allowed",
            IsEnabled = allowable.Count > 0
        };
        AutomationProperties.SetName(selectAll, "Select all files that can be allowed");
        ToolTipService.SetToolTip(selectAll, "Tick every file in the list that Dalrenor can allow");
        // The select-all box is added only when two or more files can be allowed; otherwise rows
        // are ticked directly.
        if (allowable.Count > 1)
        {
            content.Children.Add(selectAll);
        }

        content.Children.Add(new ScrollViewer
        {
            Content = column,
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        // Not now is the default and Allow starts disabled, so pressing Enter, or closing without
        // ticking anything, allows nothing.
        ContentDialog dialog = Services.AppDialog.Create(xamlRoot);
        dialog.Title = "Allow files outside this project?";
        dialog.Content = content;
        dialog.PrimaryButtonText = "Allow selected";
        dialog.CloseButtonText = "Not now";
        dialog.DefaultButton = ContentDialogButton.Close;
        dialog.IsPrimaryButtonEnabled = false;

        // Keep "select all" honest in both directions: ticking it ticks every allowable box,
        // and unticking any one of them clears it.
        bool syncingAll = false;
        // Recomputed on every tick change from all rows, not from a running count. Allow is
        // enabled while at least one row is checked.
        void refreshButton() =>
            dialog.IsPrimaryButtonEnabled = rows.Any(r => r.box.IsChecked == true);
        foreach ((CheckBox box, _) in rows)
        {
            box.Checked += (_, _) => refreshButton();
            // Example: with three boxes ticked by select all, unticking one sets syncingAll and
            // clears select all. Select all's Unchecked handler sees the flag and returns, so the
            // other two stay ticked.
            box.Unchecked += (_, _) =>
            {
                if (!syncingAll)
                {
                    syncingAll = true;
                    selectAll.IsChecked = false;
                    syncingAll = false;
                }
                refreshButton();
            };
        }
        // Ticking select all checks each allowable box. Each row's Checked handler then only
        // refreshes the button.
        selectAll.Checked += (_, _) =>
        {
            syncingAll = true;
            foreach ((CheckBox box, _) in allowable)
            {
                box.IsChecked = true;
            }
            syncingAll = false;
        };
        // This handler is skipped while syncingAll is set, which is the case when a row's
        // Unchecked handler cleared select all. Only a direct untick clears every allowable box,
        // and the flag then stops each row from touching select all again.
        selectAll.Unchecked += (_, _) =>
        {
            if (syncingAll)
            {
                return;
            }
            syncingAll = true;
            foreach ((CheckBox box, _) in allowable)
            {
                box.IsChecked = false;
            }
            syncingAll = false;
        };

        // Any result other than Allow selected returns an empty list, never null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return new List<string>();
        }
        // CanAllow is checked again alongside the tick, and Distinct merges items that share a
        // path: two ticked rows for one path return a single entry.
        return rows
            .Where(r => r.box.IsChecked == true && r.candidate.CanAllow)
            .Select(r => r.candidate.Path)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Ask about files whose own path is ordinary but which lead somewhere else — a link or a
    /// junction. The default answer is not to allow them.
    /// </summary>
    public static async Task<bool> ConfirmRedirectedExternalMediaAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<(string Path, string RealPath)> redirected)
    {
        // These width bounds match the external-media dialog.
        StackPanel column = new() { Spacing = 8, MinWidth = 440, MaxWidth = 560 };
        column.Children.Add(new TextBlock
        {
            Text = redirected.Count == 1
                ? "This file is reached through a link or junction. Dalrenor will use the file it leads to:"
                : "These files are reached through a link or junction. Dalrenor will use the files they lead to:",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Theme.AppTheme.Text.SecondaryBrush
        });
        // Each pair shows the path as stored and, in warning colour, the target it resolves to.
        foreach ((string path, string realPath) in redirected)
        {
            StackPanel pair = new() { Spacing = 2 };
            pair.Children.Add(new TextBlock
            {
                Text = path,
                FontSize = 12,
                Foreground = Theme.AppTheme.Text.SecondaryBrush,
                TextWrapping = TextWrapping.Wrap
            });
            pair.Children.Add(new TextBlock
            {
                Text = "leads to " + realPath,
                FontSize = 12,
                Foreground = Theme.AppTheme.Status.WarningBrush,
                TextWrapping = TextWrapping.Wrap
            });
            column.Children.Add(pair);
        }
        ContentDialog dialog = Services.AppDialog.Create(xamlRoot);
        // The title, intro and close label each switch between singular and plural on Count == 1.
        dialog.Title = redirected.Count == 1
            ? "This file leads somewhere else"
            : "These files lead somewhere else";
        dialog.Content = new ScrollViewer
        {
            Content = column,
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        dialog.PrimaryButtonText = "Allow anyway";
        dialog.CloseButtonText = redirected.Count == 1 ? "Don't allow it" : "Don't allow these";
        // Close is the default, so Enter keeps the files blocked. Only Allow anyway returns true.
        dialog.DefaultButton = ContentDialogButton.Close;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Maps a concern to the row's explanation. Any concern not listed returns null, so no extra
    /// line is added.
    /// </summary>
    private static string? ConcernText(Dalrenor.Core.IO.BlockedExternalMedia item)
    {
        switch (item.Concern)
        {
            case Dalrenor.Core.IO.ExternalMediaConcern.NetworkLocation:
                return "On a network location. Allowing it lets Dalrenor connect there.";
            case Dalrenor.Core.IO.ExternalMediaConcern.TypeMismatch:
                return $"Its file type does not match this {item.Type} media. " +
                       "If it belongs here, relink it from its media row.";
            case Dalrenor.Core.IO.ExternalMediaConcern.NotAFullPath:
                return "Not a full path on this PC (a Mac path, for example). Relink it from its media row.";
            case Dalrenor.Core.IO.ExternalMediaConcern.DevicePath:
                return "Not an ordinary file path. Dalrenor never allows these.";
            case Dalrenor.Core.IO.ExternalMediaConcern.TargetChanged:
                // The text names the new target when NowLeadsTo is set, and uses a generic
                // sentence when it is null.
                return item.NowLeadsTo is { } to
                    ? "You allowed it before, but it now leads to " + to + ". " +
                      "Dalrenor won't share it until you allow it again."
                    : "You allowed it before, but it now leads somewhere else. " +
                      "Dalrenor won't share it until you allow it again.";
            default:
                return null;
        }
    }
}
