/*
 * Builds a New Project dialog in code, shows it, and turns the entries into a NewProjectRequest,
 * or null when the dialog closes by any means other than Create. A name box, a canvas list filled
 * from CanvasPresets and a frame rate list filled from FrameRate.ProjectPresets are stacked into
 * one form, with the two lists side by side. Both lists are filled in preset order, so each
 * selected index maps straight back to its preset entry when the result is built.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Models;

namespace Dalrenor.App.Services;

/// <summary>
/// Collected by <see cref="NewProjectDialog"/>.
/// </summary>
public sealed record NewProjectRequest(string Name, FrameRate Fps, int Width, int Height);

/// <summary>
/// Name, canvas and frame rate for a new project. Canvas and frame rate can
/// both be changed later in the Inspector.
/// </summary>
public static class NewProjectDialog
{
    /// <summary>Canvas presets as (label, width, height) — landscape, vertical,
    /// square.</summary>
    public static readonly (string Label, int Width, int Height)[] CanvasPresets =
    {
        ("16:9 · 1920 × 1080", 1920, 1080),
        ("9:16 · 1080 × 1920", 1080, 1920),
        ("1:1 · 1080 × 1080", 1080, 1080),
    };

    /// <summary>
    /// The defaultName argument serves as the starting text, the placeholder and the fallback name
    /// when the box is left blank.
    /// </summary>
    public static async Task<NewProjectRequest?> ShowAsync(XamlRoot xamlRoot, string defaultName = "Untitled Project")
    {
        var nameBox = new TextBox
        {
            Header = "Project name",
            Text = defaultName,
            PlaceholderText = defaultName,
            MaxLength = 120,
        };
        AutomationProperties.SetName(nameBox, "Project name");

        var canvasCombo = new ComboBox { Header = "Canvas", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var canvas in CanvasPresets) canvasCombo.Items.Add(canvas.Label);
        canvasCombo.SelectedIndex = 0;
        AutomationProperties.SetName(canvasCombo, "Canvas preset");
        ToolTipService.SetToolTip(canvasCombo, "Canvas size; change it later in the Inspector");

        var fpsCombo = new ComboBox { Header = "Frame rate", HorizontalAlignment = HorizontalAlignment.Stretch };
        var options = FrameRate.ProjectPresets;
        foreach (var rate in options) fpsCombo.Items.Add(rate.Label + " fps");
        // This selects by text, so it only works if one preset label plus " fps" equals "30 fps".
        // If no item matches, the clamp on the frame rate index falls back to the first preset.
        fpsCombo.SelectedItem = "30 fps";
        AutomationProperties.SetName(fpsCombo, "Frame rate");
        ToolTipService.SetToolTip(fpsCombo, "Timeline frame rate; change it later in the Inspector");

        var formats = new Grid { ColumnSpacing = 10 };
        formats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        formats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The canvas list stays in column 0 by default, so only the frame rate list needs an
        // explicit column.
        Grid.SetColumn(fpsCombo, 1);
        formats.Children.Add(canvasCombo);
        formats.Children.Add(fpsCombo);

        var form = new StackPanel { Spacing = 12, MinWidth = 380 };
        form.Children.Add(nameBox);
        form.Children.Add(formats);
        form.Children.Add(new TextBlock
        {
            Text = "Canvas and frame rate can be changed later in the Inspector.",
            FontSize = 11,
            Foreground = Theme.AppTheme.Text.TertiaryBrush,
            TextWrapping = TextWrapping.Wrap,
        });

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "New Project";
        dialog.PrimaryButtonText = "Create";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.Content = form;

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // A blank or whitespace-only name becomes defaultName. Otherwise the outer spaces are
        // trimmed, so " Trip " becomes "Trip".
        var name = string.IsNullOrWhiteSpace(nameBox.Text) ? defaultName : nameBox.Text.Trim();
        // An index of -1 (nothing selected) clamps to 0, so the first preset is used rather than
        // the array index going out of range.
        var preset = CanvasPresets[Math.Clamp(canvasCombo.SelectedIndex, 0, CanvasPresets.Length - 1)];
        var fps = options[Math.Clamp(fpsCombo.SelectedIndex, 0, options.Count - 1)];
        return new NewProjectRequest(name, fps, preset.Width, preset.Height);
    }
}
