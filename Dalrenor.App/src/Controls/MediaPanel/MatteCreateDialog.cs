using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;
using Dalrenor.Core.Session;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>What the matte dialog asks for: a solid color image of an aspect, for one folder.</summary>
/// <param name="Name">The entry's name; null leaves Core's "Matte · size" label.</param>
/// <param name="HexColor">"#RRGGBB" as typed (Core checks it).</param>
/// <param name="Kind">The aspect's wire name ("Project", "16:9" …).</param>
public sealed record MatteCreationRequest(string? Name, string? FolderId, string HexColor, string Kind);

/// <summary>The "New color matte" dialog of the media library.</summary>
public static class MatteCreateDialog
{
    /// <summary>Null when cancelled.</summary>
    public static async Task<MatteCreationRequest?> ShowAsync(XamlRoot xamlRoot, string? folderId)
    {
        var nameBox = new TextBox { Header = "Name", PlaceholderText = "Matte" };
        var colorBox = new TextBox { Header = "Color", Text = "#000000", PlaceholderText = "#RRGGBB", MaxLength = 7 };
        var aspectBox = new ComboBox
        {
            Header = "Aspect ratio",
            ItemsSource = Enum.GetValues<MatteAspect>().Select(MatteAspectExtensions.ToWire).ToList(),
            SelectedIndex = 0,
        };
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Create matte";
        dialog.Content = new StackPanel { Spacing = 10, Children = { nameBox, colorBox, aspectBox } };
        dialog.PrimaryButtonText = "Create";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;
        return new MatteCreationRequest(
            string.IsNullOrWhiteSpace(nameBox.Text) ? null : nameBox.Text.Trim(),
            folderId,
            colorBox.Text.Trim(),
            aspectBox.SelectedItem as string ?? MatteAspectExtensions.ToWire(MatteAspect.Project));
    }
}
