using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;

namespace Dalrenor.App.Controls.MediaPanel;

/// <summary>The tags to add to and remove from every edited item; nothing when cancelled.</summary>
public sealed record MediaTagEditorResult(bool Cancelled, IReadOnlyList<string> AddTags, IReadOnlyList<string> RemoveTags);

/// <summary>The media library's tag editor for one or more items.</summary>
public static class MediaTagEditorDialog
{
    /// <summary>
    /// Shows every tag the items carry, comma-separated; a tag taken out of the box is removed
    /// from all of them and a new one is added to all. <paramref name="ownerWindow"/> is the
    /// caller's window; the dialog itself opens on <paramref name="xamlRoot"/>.
    /// </summary>
    public static async Task<MediaTagEditorResult> ShowAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<string> mediaIds,
        Func<string, IReadOnlyList<string>> tagsFor,
        nint ownerWindow)
    {
        var current = mediaIds.SelectMany(tagsFor).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var box = new TextBox
        {
            Header = mediaIds.Count == 1 ? "Tags (comma-separated)" : $"Tags on {mediaIds.Count} items (comma-separated)",
            Text = string.Join(", ", current),
            PlaceholderText = "e.g. b-roll, interview, selects",
            Width = 340,
        };
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = mediaIds.Count == 1 ? "Edit tags" : $"Edit tags of {mediaIds.Count} items";
        dialog.Content = box;
        dialog.PrimaryButtonText = "Save";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return new MediaTagEditorResult(true, [], []);

        // Commas and semicolons both separate tags; blank entries are dropped.
        var wanted = (box.Text ?? "")
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new MediaTagEditorResult(
            false,
            wanted.Except(current, StringComparer.OrdinalIgnoreCase).ToList(),
            current.Except(wanted, StringComparer.OrdinalIgnoreCase).ToList());
    }
}
