/*
 * Shows the settings control in a dialog sized to the window. The dialog refuses to close while
 * the control reports unsaved work, and the control's changes are saved only when the dialog ends
 * with Save.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls;

namespace Dalrenor.App.Services;

public static class SettingsDialog
{
    /// <summary>Shows settings and saves changes when the user clicks Save.</summary>
    public static async Task<bool> ShowAsync(XamlRoot xamlRoot, string? initialTab = null)
    {
        if (xamlRoot is null) return false;

        var settings = new SettingsControl { InitialTab = initialTab ?? "account" };
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Settings";
        var size = xamlRoot.Size;
        // A root with no height yet is treated as 900 high.
        var screenHeight = size.Height > 0 ? size.Height : 900d;
        // For example, a width of 1000 gives 888, which is clamped to 720, and a width of 500
        // gives 388, which is raised to 480.
        settings.Width = Math.Clamp(size.Width - 112, 480, 720);
        // A 900-high root gives 620, which is clamped to 520.
        settings.Height = Math.Clamp(screenHeight - 280, 280, 520);
        dialog.Content = settings;
        dialog.PrimaryButtonText = "Save";
        dialog.CloseButtonText = "Close";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.Closing += (_, args) =>
        {
            // Closing fires for every way the dialog can close. Whenever `HasUnsavedWork` is true,
            // that close is cancelled and the warning is shown instead.
            if (!settings.HasUnsavedWork)
                return;

            args.Cancel = true;
            settings.ShowUnsavedWarning();
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return false;

        settings.Save();
        return true;
    }
}
