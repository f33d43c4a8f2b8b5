/*
 * Collects the settings for a new project from a modal dialog. The user enters a name, picks a
 * canvas size from `CanvasPresets` and picks a frame rate from `FrameRate.ProjectPresets`.
 * `ShowAsync` returns null unless Create is pressed. Otherwise it maps each combo box's selected
 * index back into the list that filled it and returns the chosen name, frame rate and dimensions.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Services;

public sealed record NewProjectRequest(
    string Name, FrameRate Fps, int Width, int Height);

public static class NewProjectDialog
{
    /// <summary>
    /// The label is the text shown in the canvas combo box, and the array order sets each item's
    /// index, so index i selects the width and height of entry i.
    /// </summary>
    public static readonly (string Label, int W, int H)[] CanvasPresets =
    [
        ("16:9 · 1920 × 1080", 1920, 1080),
        ("9:16 · 1080 × 1920", 1080, 1920),
        ("1:1 · 1080 × 1080", 1080, 1080),
    ];

    public static async Task<NewProjectRequest?> ShowAsync(
        XamlRoot xamlRoot, string defaultName = "Untitled Project")
    {
        var nameBox = new TextBox
        {
            Header = "Project name",
            Text = defaultName,
            PlaceholderText = defaultName,
            MaxLength = 120,
        };
        AutomationProperties.SetName(nameBox, "Project name");

        var canvas = new ComboBox { Header = "Canvas", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Items go in array order, so `canvas.SelectedIndex` indexes straight into `CanvasPresets`
        // when the result is read.
        foreach (var (label, _, _) in CanvasPresets) canvas.Items.Add(label);
        canvas.SelectedIndex = 0;
        AutomationProperties.SetName(canvas, "Canvas preset");
        ToolTipService.SetToolTip(canvas, "Canvas size; change it later in the Inspector");

        var fpsBox = new ComboBox { Header = "Frame rate", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The preset list is read once here and reused after the dialog closes, so the combo
        // indices and the returned `FrameRate` come from the same list.
        var presets = FrameRate.ProjectPresets;
        foreach (var rate in presets) fpsBox.Items.Add(rate.Label + " fps");
        // Selection is by string equality with an added item, so it only takes effect if some
        // preset's label is exactly "30". Otherwise the index stays -1 and the first preset is
        // used later.
        fpsBox.SelectedItem = "30 fps";
        AutomationProperties.SetName(fpsBox, "Frame rate");
        ToolTipService.SetToolTip(fpsBox, "Timeline frame rate; change it later in the Inspector");

        var settings = new Grid { ColumnSpacing = 10 };
        settings.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        settings.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The canvas combo keeps the default column 0, which puts the two pickers side by side in
        // equal-width columns.
        Grid.SetColumn(fpsBox, 1);
        settings.Children.Add(canvas);
        settings.Children.Add(fpsBox);

        var panel = new StackPanel { Spacing = 12, MinWidth = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(settings);
        panel.Children.Add(new TextBlock
        {
            Text = "Canvas and frame rate can be changed later in the Inspector.",
            FontSize = 11,
            Foreground = AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.Wrap,
        });

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "New Project";
        dialog.PrimaryButtonText = "Create";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.Content = panel;

        // Cancel or any other dismissal yields null, so callers must treat null as "create
        // nothing".
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;

        // A blank or whitespace-only name falls back to the default, and other names are trimmed,
        // e.g. "  Demo " becomes "Demo".
        var name = string.IsNullOrWhiteSpace(nameBox.Text) ? defaultName : nameBox.Text.Trim();
        // Clamping maps a missing selection (-1) to index 0, which gives 1920 × 1080.
        var (_, w, h) = CanvasPresets[Math.Clamp(canvas.SelectedIndex, 0, CanvasPresets.Length - 1)];
        var fps = presets[Math.Clamp(fpsBox.SelectedIndex, 0, presets.Count - 1)];
        return new NewProjectRequest(name, fps, w, h);
    }
}
