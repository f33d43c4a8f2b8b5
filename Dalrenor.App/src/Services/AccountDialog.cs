using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;
using Dalrenor.App.Controls;
using Windows.Foundation;

namespace Dalrenor.App.Services;

/// <summary>
/// Hosts the Account surface inside a dialog so it can be opened from
/// any page without being a navigation destination.
/// </summary>
public static class AccountDialog
{
    public static async Task ShowAsync(XamlRoot? xamlRoot)
    {
        // Without a XamlRoot the dialog has nowhere to attach, so nothing is shown.
        if (xamlRoot is null) return;

        var control = new AccountControl { ShowHeading = false };
        // Size is set as concrete pixels rather than star sizes, relative
        // to the size of the hosting window.
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = "Account";
        // A zero height, reported before layout, falls back to 900 so the cap below still comes
        // out at 560.
        double height = xamlRoot.Size.Height > 0 ? xamlRoot.Size.Height : 900;
        // Width is the window width less 160, kept within 360 to 480; a 1000 wide window gives
        // 480, a 400 wide one gives 360.
        control.Width = System.Math.Clamp(xamlRoot.Size.Width - 160, 360, 480);
        control.MinHeight = 280;
        control.MaxHeight = System.Math.Clamp(height - 160, 280, 560);
        dialog.Content = control;
        dialog.CloseButtonText = "Close";
        dialog.DefaultButton = ContentDialogButton.Close;
        dialog.Closed += (_, _) =>
        {
            // Only matters if the user backed out mid "sign in ready"
            // state — an actively signed-in session must outlive
            // this dialog, so nothing else is torn down here.
            if (AccountSessionService.Current.SignInInProgress)
                AccountSessionService.Current.CancelSignIn();
        };
        // Completes only once the dialog has closed.
        await dialog.ShowAsync();
    }
}
