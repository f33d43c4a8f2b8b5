/*
 * Lists the skills found by a SkillStore scan as clickable rows and opens one at a time in a
 * detail pane that holds a text editor. The pane runs in one of three modes: an existing skill, a
 * new skill built from a template, or a prepared import that is not yet written. OpenSkill,
 * New_Click and ShowImport each set _mode, _entry, _import and _shownSha before calling
 * ShowDetail, and UpdateButtons then derives every button and the state label from those fields
 * and the editor's dirty state. Each store action is followed by a fresh scan, so the pane shows
 * what the store now reports. Expected I/O and store failures are caught and shown in an InfoBar
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Ui;

namespace Dalrenor.App.Controls;

/// <summary>
/// The skills list and editor in Settings. It reads and writes through
/// <see cref="SkillStore"/>: review, turning on, edits and import all run there.
///
/// New skills, imports and edits share one detail pane beside the list. The list is
/// read from disk again each time the page loads, so changes made outside are picked up.
/// </summary>
public sealed partial class SkillsControl : UserControl
{
    /// <summary>
    /// Skill views an existing entry, New edits an unsaved template, and Import previews a prepared
    /// import; the mode picks what Save_Click calls and how the buttons are labelled.
    /// </summary>
    private enum Mode
    {
        Skill,
        New,
        Import,
    }

    /// <summary>
    /// The raw literal's common indentation is stripped, and {0} receives the free name chosen in
    /// New_Click through string.Format.
    /// </summary>
    private const string SkillTemplate = """
        ---
        name: {0}
        description: Say in one line what this skill does and when the assistant should use it.
        ---

        ## Steps
        1. First step.
        2. Second step.
        """;

    /// <summary>
    /// Mode of the open pane; CloseDetail leaves it unchanged, and the next open sets it again.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// The open existing skill; it is null in New and Import mode, and every action handler returns
    /// early when it is null.
    /// </summary>
    private SkillEntry? _entry;
    /// <summary>
    /// The prepared import that Save_Click commits; it is set only in Import mode.
    /// </summary>
    private SkillImport? _import;
    /// <summary>
    /// Digest returned with the text the editor shows, so TurnOn_Click can approve exactly the
    /// bytes the user read; it is null when reading failed.
    /// </summary>
    private string? _shownSha;
    /// <summary>
    /// Normalized text at the moment the pane opened, which is the baseline IsDirty compares
    /// against.
    /// </summary>
    private string _original = "";

    public SkillsControl()
    {
        InitializeComponent();
        // Rescans on every Loaded, so files changed while Settings was hidden show up.
        Loaded += (_, _) => Refresh();
        WindowPopout.AttachMenu(ImportSkillFlyout, ImportSkillButton);
        WindowPopout.AttachFlyout(RemoveFlyout, RemoveButton, alignment: PopoutAlignment.Left);
        // The question is built when the flyout opens, so it names whichever skill is open at that
        // moment.
        RemoveFlyout.Opening += (_, _) => RemoveQuestion.Text = _entry is { } entry
            ? $"Remove {entry.Name}? Its folder goes to the Recycle Bin, and the assistant stops seeing it."
            : "";
    }

    /// <summary>The shared <see cref="SkillStore"/>, created here for the user if none exists yet.</summary>
    private static SkillStore Store => SkillLibrary.Current ??= SkillStore.ForUser();

    /// <summary>True while a skill is open and unsaved.</summary>
    public bool HasUnsavedWork => DetailPane.Visibility == Visibility.Visible && IsDirty;

    /// <summary>
    /// Uses the detail pane's error bar, so the warning is only visible while a skill is open.
    /// </summary>
    public void ShowUnsavedWarning() => ShowError("Not saved", "Save this skill or discard your changes before closing Settings.");

    /// <summary>
    /// Rereads the skills from disk. Called when the page is loaded, because the files
    /// and the store may have changed while the page was hidden.
    /// </summary>
    public void Refresh()
    {
        // The list is hidden while a skill is open; CloseDetail collapses the pane before it calls
        // Refresh, so the rebuild happens then instead.
        if (DetailPane.Visibility == Visibility.Visible)
            return;
        SkillSnapshot snapshot;
        try { snapshot = Store.Scan(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // On a failed scan the previous rows stay in place and only the error bar changes.
            ShowListError(error.Message);
            return;
        }
        Rows.Children.Clear();
        foreach (var entry in snapshot.All)
            Rows.Children.Add(Row(entry));
        EmptyState.Visibility = snapshot.All.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one row as a button: the title and a right-aligned state label in an auto-width
    /// column, then the description or error cut to two lines, then the source line.
    /// </summary>
    private Button Row(SkillEntry entry)
    {
        var (state, stateBrush) = StateText(entry);

        // Prefers the parsed document's name and falls back to the entry name when there is no
        // parsed document.
        var title = new TextBlock
        {
            Text = entry.Document?.Name ?? entry.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Text.PrimaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var stateLabel = new TextBlock
        {
            Text = state,
            FontSize = 11,
            Foreground = stateBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(stateLabel, 1);
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(title);
        head.Children.Add(stateLabel);

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(head);
        // A parse or load error takes the description's place, so a broken skill shows why in the
        // list.
        stack.Children.Add(new TextBlock
        {
            Text = entry.Error ?? entry.Description,
            FontSize = 12,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = SourceText(entry),
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var button = new Button
        {
            Content = stack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = AppTheme.Padding.Control,
            Background = AppTheme.Background.SurfaceBrush,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
        };
        // The automation name carries the state as well, so a screen reader hears for example
        // "my-skill, Off".
        AutomationProperties.SetName(button, $"{entry.Name}, {state}");
        ToolTipService.SetToolTip(button, $"Open {entry.Name}");
        // The row captures this scan's entry, but OpenSkill rereads the file text through the
        // store when the row is clicked.
        button.Click += (_, _) => OpenSkill(entry);
        return button;
    }

    /// <summary>
    /// Any status not listed here, such as Invalid, falls to "Can't be used" in the error colour.
    /// </summary>
    private static (string State, Brush Brush) StateText(SkillEntry entry) => entry.Status switch
    {
        SkillStatus.On => ("On", AppTheme.Status.SuccessBrush),
        SkillStatus.Off => ("Off", AppTheme.Text.TertiaryBrush),
        SkillStatus.New => ("Review to turn on", AppTheme.Status.WarningBrush),
        SkillStatus.Changed => ("Changed outside Dalrenor", AppTheme.Status.WarningBrush),
        SkillStatus.Overridden => ("Replaced by yours", AppTheme.Text.TertiaryBrush),
        _ => ("Can't be used", AppTheme.Status.ErrorBrush),
    };

    /// <summary>
    /// Builds the source line shown in rows and in the detail header.
    /// </summary>
    private static string SourceText(SkillEntry entry)
    {
        if (entry.Source == SkillSource.BuiltIn)
            return "Built-in";
        // An import with no From value, and any unknown kind, falls through to "Added outside
        // Dalrenor".
        string source = entry.Origin?.Kind switch
        {
            "imported" when entry.Origin.From is { } from =>
                $"Imported from {Path.GetFileName(Path.TrimEndingDirectorySeparator(from))} on {entry.Origin.At.ToLocalTime():d}",
            "created" =>
                $"Yours, written in Dalrenor on {entry.Origin.At.ToLocalTime():d}",
            _ => "Added outside Dalrenor",
        };
        return entry.OverridesBuiltIn ? source + " · replaces the built-in skill" : source;
    }

    private void ShowListError(string message)
    {
        ListError.Message = message;
        ListError.IsOpen = true;
    }

    /// <summary>
    /// Sets the mode and clears _import before reading, so a failed read still leaves a consistent
    /// Skill-mode pane.
    /// </summary>
    private void OpenSkill(SkillEntry entry)
    {
        _mode = Mode.Skill;
        _entry = entry;
        _import = null;
        string text;
        string? readError = null;
        try
        {
            (text, _shownSha) = Store.ReadText(entry);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // If the file cannot be read, the detail still opens with empty text and no digest,
            // shows why above the editor, and TurnOn_Click then refuses approval.
            text = "";
            _shownSha = null;
            readError = error.Message;
        }
        // Only user skills are editable; built-in skills open read-only, and a read-only editor is
        // never dirty.
        ShowDetail(entry.Name, text, editable: entry.Source == SkillSource.User);
        DetailSource.Text = SourceText(entry);
        ToolTipService.SetToolTip(DetailSource, entry.Origin?.From ?? entry.FilePath);
        ShowNotice(entry);
        // These come after ShowDetail because ShowDetail closes the error bar; when both errors
        // apply, the second call overwrites the first, so only "Can't be used" is shown.
        if (readError is not null)
            ShowError("Can't be read", readError);
        if (entry.Error is { } error2)
            ShowError("Can't be used", error2);
        UpdateButtons();
    }

    /// <summary>
    /// Gathers every note into one InfoBar; only New and Changed raise it to Warning.
    /// </summary>
    private void ShowNotice(SkillEntry entry)
    {
        var notes = new List<string>();
        InfoBarSeverity severity = InfoBarSeverity.Informational;
        switch (entry.Status)
        {
            case SkillStatus.New:
                notes.Add("This skill was added outside Dalrenor. Read it, then turn it on if you want the assistant to follow it.");
                severity = InfoBarSeverity.Warning;
                break;
            case SkillStatus.Changed:
                notes.Add("This skill changed outside Dalrenor since you turned it on, so it is off. Read it again, then turn it on.");
                severity = InfoBarSeverity.Warning;
                break;
            case SkillStatus.Overridden:
                notes.Add("Your skill with the same name is used instead of this one.");
                break;
        }
        if (entry.OverridesBuiltIn)
            notes.Add("It replaces the built-in skill with the same name.");
        AddFormatNotes(notes, entry.Document);
        SetNotice(notes, severity);
    }

    /// <summary>
    /// allowed-tools gets its own sentence and the rest are listed together: ["allowed-tools",
    /// "license"] gives the tools sentence plus "Dalrenor does not use these fields: license."
    /// </summary>
    private static void AddFormatNotes(List<string> notes, SkillDocument? document)
    {
        if (document is null)
            return;
        if (document.IgnoredFields.Contains("allowed-tools"))
            notes.Add("Its allowed-tools list is ignored: a skill grants no tools.");
        string[] ignored = document.IgnoredFields.Where(field => field != "allowed-tools").ToArray();
        if (ignored.Length > 0)
            notes.Add("Dalrenor does not use these fields: " + string.Join(", ", ignored) + ".");
    }

    private void SetNotice(List<string> notes, InfoBarSeverity severity)
    {
        DetailNotice.Severity = severity;
        DetailNotice.Message = string.Join(" ", notes);
        // With no notes the bar closes, which clears any notice left from a previously opened
        // skill.
        DetailNotice.IsOpen = notes.Count > 0;
    }

    /// <summary>
    /// Shared by all three modes; callers set the source text, notices and buttons afterwards.
    /// </summary>
    private void ShowDetail(string title, string text, bool editable)
    {
        DetailTitle.Text = title;
        // The flag makes Editor_TextChanged skip UpdateButtons for this programmatic change; each
        // caller calls UpdateButtons itself once its state is set.
        _loadingText = true;
        Editor.Text = text;
        _loadingText = false;
        // Both sides of the IsDirty check are normalized, so a file saved as "a\r\nb" and an
        // editor holding "a\nb" both become "a\nb" and do not count as a change.
        _original = Normalize(text);
        Editor.IsReadOnly = !editable;
        // Both error bars close, so a stale error never carries over into a newly opened skill.
        DetailError.IsOpen = false;
        ListError.IsOpen = false;
        ListPane.Visibility = Visibility.Collapsed;
        DetailPane.Visibility = Visibility.Visible;
    }

    private void ShowError(string title, string message)
    {
        DetailError.Title = title;
        DetailError.Message = message;
        DetailError.IsOpen = true;
    }

    /// <summary>True when the editor holds text the file does not yet have.</summary>
    private bool IsDirty => !Editor.IsReadOnly && Normalize(Editor.Text) != _original;

    /// <summary>The saved bytes and the editor agree line for line.</summary>
    private static string Normalize(string text) => text.ReplaceLineEndings("\n");

    /// <summary>
    /// Recomputes all pane controls from the mode, the open entry and the dirty state; it runs
    /// after every open and on every user edit.
    /// </summary>
    private void UpdateButtons()
    {
        bool dirty = IsDirty;
        var entry = _entry;

        SaveButton.Content = _mode == Mode.Import ? "Add and turn on" : "Save";
        AutomationProperties.SetName(SaveButton, _mode == Mode.Import ? "Add skill and turn it on" : "Save skill");
        // In Import mode Save stays visible even though the editor is read-only, because it
        // commits the import.
        SaveButton.Visibility = _mode == Mode.Import || !Editor.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
        // New and Import can always be saved; an existing skill can be saved only after a change.
        SaveButton.IsEnabled = _mode != Mode.Skill || dirty;

        DiscardButton.Content = _mode == Mode.Skill ? "Discard changes" : "Cancel";
        AutomationProperties.SetName(DiscardButton, _mode switch
        {
            Mode.New => "Cancel new skill",
            Mode.Import => "Cancel import",
            _ => "Discard changes",
        });
        // In New and Import mode this is Cancel and always shown; for an existing skill it appears
        // only once there are unsaved edits.
        DiscardButton.Visibility = _mode != Mode.Skill || dirty ? Visibility.Visible : Visibility.Collapsed;

        // Turn on and Turn off need a clean, valid, existing skill, so switching a skill on or off
        // never acts on unsaved text.
        bool managed = _mode == Mode.Skill && entry is { } && !dirty
            && entry.Status is not SkillStatus.Invalid;
        // Any status other than On, including New, Changed and Overridden, shows Turn on;
        // Invalid shows neither button.
        TurnOnButton.Visibility = managed && entry!.Status != SkillStatus.On ? Visibility.Visible : Visibility.Collapsed;
        TurnOffButton.Visibility = managed && entry!.Status == SkillStatus.On ? Visibility.Visible : Visibility.Collapsed;
        RevealButton.Visibility = _mode == Mode.Skill && entry is not null ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.Visibility = _mode == Mode.Skill && entry is { Source: SkillSource.User } ? Visibility.Visible : Visibility.Collapsed;
        // Back is blocked while dirty, so leaving the pane requires either Save or Discard.
        BackButton.IsEnabled = !dirty;
        ToolTipService.SetToolTip(BackButton, dirty ? "Save or discard your changes first" : "Back to the list of skills");

        var (state, stateBrush) = _mode switch
        {
            Mode.New => ("New", AppTheme.Text.TertiaryBrush),
            Mode.Import => ("Not added yet", AppTheme.Text.TertiaryBrush),
            _ when dirty => ("Unsaved changes", AppTheme.Status.WarningBrush),
            _ => entry is null ? ("", AppTheme.Text.TertiaryBrush) : StateText(entry),
        };
        DetailState.Text = state;
        DetailState.Foreground = stateBrush;
    }

    private bool _loadingText;

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loadingText)
            UpdateButtons();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => CloseDetail();

    /// <summary>
    /// Clears the per-skill fields but leaves _mode; hiding the pane before Refresh lets the
    /// rebuild run.
    /// </summary>
    private void CloseDetail()
    {
        _entry = null;
        _import = null;
        _shownSha = null;
        DetailPane.Visibility = Visibility.Collapsed;
        ListPane.Visibility = Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// For an existing skill, discarding reopens it from a fresh scan, which resets the text and
    /// _original; if it is no longer found, the stale entry is reopened instead.
    /// </summary>
    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.Skill && _entry is { } entry)
        {
            OpenSkill(Store.Scan().Find(entry.Name, entry.Source) ?? entry);
            return;
        }
        // In New and Import mode nothing has been written yet, so closing is enough.
        CloseDetail();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Text is written with LF line endings; the import commits the prepared object as it
            // was previewed and ignores the editor.
            SkillEntry saved = _mode switch
            {
                Mode.New => Store.Create(Normalize(Editor.Text)),
                Mode.Import => Store.CommitImport(_import!),
                _ => Store.Save(_entry!.Name, Normalize(Editor.Text)),
            };
            // Reopening the returned entry puts the pane into Skill mode with the stored text as
            // the new baseline.
            OpenSkill(saved);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // On failure the pane and the editor text stay as they are, so the user can retry.
            ShowError(_mode == Mode.Import ? "Not added" : "Not saved", error.Message);
        }
    }

    private void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        if (_entry is not { } entry)
            return;
        try
        {
            // A user skill without approval goes through Approve with the digest of the shown
            // text; built-in or already approved skills only switch the on flag.
            if (entry.Source == SkillSource.User && !entry.Approved)
            {
                // Approve what was shown: an external edit while Settings is open
                // then fails Approve's digest check instead of enabling an unread file.
                if (_shownSha is null)
                    throw new InvalidOperationException("This skill could not be read, so it cannot be turned on.");
                Store.Approve(entry.Name, _shownSha);
            }
            else
            {
                Store.SetOn(entry.Name, true);
            }
            // Reopening rereads the status, so the label and buttons show the result.
            Reopen(entry);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError("Not turned on", error.Message);
        }
    }

    private void TurnOff_Click(object sender, RoutedEventArgs e)
    {
        if (_entry is not { } entry)
            return;
        try
        {
            Store.SetOn(entry.Name, false);
            Reopen(entry);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError("Not turned off", error.Message);
        }
    }

    /// <summary>
    /// Looks the skill up again by name and source; if it has gone, the pane returns to the list.
    /// </summary>
    private void Reopen(SkillEntry entry)
    {
        if (Store.Scan().Find(entry.Name, entry.Source) is { } again)
            OpenSkill(again);
        else
            CloseDetail();
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        if (_entry is { } entry)
            AppSession.RevealInExplorer(entry.FilePath);
    }

    private void ConfirmRemove_Click(object sender, RoutedEventArgs e)
    {
        // The flyout is hidden first, so it closes even when nothing is open or the removal fails.
        RemoveFlyout.Hide();
        if (_entry is not { } entry)
            return;
        try
        {
            // Recycling stays out of SkillStore; the store only names the folder.
            Store.Remove(entry.Name, folder => Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                folder,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin));
            CloseDetail();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
        {
            ShowError("Not removed", error.Message);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Only user skill names count, compared ordinally, so a built-in skill named my-skill does
        // not block the default.
        var taken = Store.Scan().All.Where(s => s.Source == SkillSource.User)
            .Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        string name = "my-skill";
        // Takes the first free name: with my-skill and my-skill-2 taken, n=2 gives my-skill-2, n=3
        // gives my-skill-3, and the loop stops there.
        for (int n = 2; taken.Contains(name); n++) name = $"my-skill-{n}";

        _mode = Mode.New;
        _entry = null;
        _import = null;
        ShowDetail("New skill", string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            SkillTemplate.ReplaceLineEndings("\n"),
            name), editable: true);
        DetailSource.Text = "Change the name and description, then write the steps. Save turns it on.";
        ToolTipService.SetToolTip(DetailSource, null);
        SetNotice(["The name must match the rules other agents use: lowercase letters, digits and single hyphens."],
            InfoBarSeverity.Informational);
        UpdateButtons();
        // Focus goes to the editor so the user can start typing the template at once.
        Editor.Focus(FocusState.Programmatic);
    }

    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
        picker.FileTypeFilter.Add("*");
        // Stops without opening the picker when it cannot be tied to the main window.
        if (!InitializePicker(picker))
            return;
        if (await picker.PickSingleFolderAsync() is { } folder)
            ShowImport(folder.Path);
    }

    private async void ImportZip_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
        picker.FileTypeFilter.Add(".zip");
        if (!InitializePicker(picker))
            return;
        if (await picker.PickSingleFileAsync() is { } file)
            ShowImport(file.Path);
    }

    /// <summary>
    /// Desktop WinUI pickers must be given the owning window handle through InitializeWithWindow;
    /// without a main window the user is pointed to the folder instead.
    /// </summary>
    private bool InitializePicker(object picker)
    {
        if (App.MainAppWindow is not { } window)
        {
            ShowListError("The file picker is unavailable. Copy the skill folder into .dalrenor\\skills with Open folder instead.");
            return false;
        }
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        return true;
    }

    /// <summary>Reads a chosen source into the editor; nothing is written to disk yet.</summary>
    private void ShowImport(string path)
    {
        // Failures land in the list's error bar, because the detail pane has not been opened yet.
        SkillImport import;
        try { import = Store.PrepareImport(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowListError(error.Message);
            return;
        }

        _mode = Mode.Import;
        _entry = null;
        _import = import;
        // The preview is read-only, so the text that is committed is the text that was shown.
        ShowDetail("Import " + import.Document.Name, import.Text, editable: false);
        DetailSource.Text = "From " + Path.GetFileName(Path.TrimEndingDirectorySeparator(import.SourcePath))
            + ". Read it before you add it: the assistant follows what it says.";
        ToolTipService.SetToolTip(DetailSource, import.SourcePath);

        var notes = new List<string>();
        // Replacing one of the user's own skills takes precedence over the built-in note and is
        // the only case that raises the notice to Warning.
        if (import.ReplacesUserSkill)
            notes.Add("It replaces your skill named " + import.Document.Name + ".");
        else if (import.OverridesBuiltIn)
            notes.Add("It replaces the built-in skill with the same name.");
        // One ignored file gets the singular sentence; larger counts use N0 grouping, so 1200
        // reads "1,200" in an English culture.
        if (import.IgnoredFiles > 0)
            notes.Add(import.IgnoredFiles == 1
                ? "Only SKILL.md is added; 1 other file is left behind and nothing in it runs."
                : $"Only SKILL.md is added; {import.IgnoredFiles:N0} other files are left behind and nothing in them runs.");
        AddFormatNotes(notes, import.Document);
        SetNotice(notes, import.ReplacesUserSkill ? InfoBarSeverity.Warning : InfoBarSeverity.Informational);
        UpdateButtons();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first, so Explorer always opens an existing directory.
            Directory.CreateDirectory(Store.UserRoot);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + Store.UserRoot + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ShowListError(error.Message);
        }
    }
}
