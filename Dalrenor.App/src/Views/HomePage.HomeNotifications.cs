/*
 * Routes every message on the page to the single status InfoBar, so each new notice replaces the
 * previous one.
 */
using Microsoft.UI.Xaml.Controls;

namespace Dalrenor.App.Views;

public sealed partial class HomePage
{
    private void ShowError(string title, string message) => ShowNotice(title, message, InfoBarSeverity.Error);

    private void ShowWarning(string title, string message) => ShowNotice(title, message, InfoBarSeverity.Warning);

    private void ShowSuccess(string title, string message) => ShowNotice(title, message, InfoBarSeverity.Success);

    private void ShowNotice(string title, string message, InfoBarSeverity severity)
    {
        StatusBar.Title = title;
        StatusBar.Message = message;
        StatusBar.Severity = severity;
        StatusBar.IsOpen = true;
    }
}
