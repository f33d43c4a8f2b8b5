/*
 * Asks whether to save a project before continuing. A clean project skips the dialog, and the
 * user's choice is mapped to Save, Discard or Cancel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalrenor.App.Services;

public static class UnsavedChangesPrompt
{
    public static async Task<UnsavedChangesAction> AskAsync(
        XamlRoot xamlRoot,
        string projectName,
        bool isDirty)
    {
        // With no changes nothing is lost, so the caller can continue as if the user chose Don't
        // Save.
        if (!isDirty) return UnsavedChangesAction.Discard;
        // A dirty project with no root to host the prompt returns Cancel, so the caller does not
        // continue.
        if (xamlRoot is null) return UnsavedChangesAction.Cancel;

        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Unsaved changes";
        dialog.Content = $"“{projectName}” has unsaved changes. Save before continuing?";
        dialog.PrimaryButtonText = "Save";
        dialog.SecondaryButtonText = "Don't Save";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;

        // Close, Escape and any other result count as Cancel.
        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => UnsavedChangesAction.Save,
            ContentDialogResult.Secondary => UnsavedChangesAction.Discard,
            _ => UnsavedChangesAction.Cancel,
        };
    }
}
