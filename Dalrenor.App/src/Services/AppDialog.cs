/*
 * Builds dark, bordered, rounded ContentDialogs with the app's button styles and a fade-in. Each
 * dialog's Opened and Closed handlers track whether it is open. DismissOpenAsync hides the tracked
 * dialogs for one XamlRoot, and also scans that root's open popups to catch dialogs not built
 * here. Dialogs are hidden one at a time, each awaited until its Closed event.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Controls.Shared;
using Microsoft.UI.Xaml.Media;
using System.Threading.Tasks;
using Dalrenor.App.Theme;
using Windows.Foundation;

namespace Dalrenor.App.Services;

/// <summary>Creates fully themed WinUI dialogs with consistent rounded surfaces.</summary>
public static class AppDialog
{
    /// <summary>
    /// Holds only dialogs made by Create, added on Opened and removed on Closed.
    /// </summary>
    private static readonly HashSet<ContentDialog> OpenDialogs = new();

    /// <summary>Close <see cref="ContentDialog"/>s on <paramref name="xamlRoot"/> only.</summary>
    public static async Task DismissOpenAsync(XamlRoot? xamlRoot)
    {
        if (xamlRoot is null)
        {
            return;
        }

        // Taking a copy means Closed handlers that remove from OpenDialogs cannot disturb the
        // loop, and the set merges dialogs found both here and in the popup scan.
        var dialogs = OpenDialogs.Where(d => d.XamlRoot == xamlRoot).ToHashSet();
        foreach (Microsoft.UI.Xaml.Controls.Primitives.Popup popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
        {
            CollectDialogs(popup.Child, dialogs);
        }

        foreach (ContentDialog dialog in dialogs)
        {
            // RunContinuationsAsynchronously keeps the rest of this loop from running inside the
            // Closed handler.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before Hide, so a Closed raised during Hide is not missed.
            dialog.Closed += DialogClosed;
            try
            {
                dialog.Hide();
                await closed.Task;
            }
            finally
            {
                dialog.Closed -= DialogClosed;
            }

            void DialogClosed(ContentDialog sender, ContentDialogClosedEventArgs args) => closed.TrySetResult();
        }
    }

    /// <summary>
    /// Depth-first search that stops at a ContentDialog, so dialogs nested inside one are not
    /// collected separately.
    /// </summary>
    private static void CollectDialogs(DependencyObject? node, HashSet<ContentDialog> dialogs)
    {
        if (node is ContentDialog dialog)
        {
            dialogs.Add(dialog);
            return;
        }

        if (node is null)
        {
            return;
        }

        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            CollectDialogs(VisualTreeHelper.GetChild(node, i), dialogs);
        }
    }

    public static ContentDialog Create(XamlRoot? xamlRoot)
    {
        var dialog = new ContentDialog
        {
            RequestedTheme = ElementTheme.Dark,
            Background = AppTheme.Background.SurfaceBrush,
            Foreground = AppTheme.Text.PrimaryBrush,
            BorderBrush = AppTheme.Border.PrimaryBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
        };
        // Overrides the theme resource that caps dialog width, allowing up to 800.
        dialog.Resources["ContentDialogMaxWidth"] = 800.0;
        // The content is hidden at Loading only when motion is allowed, so the fade on Opened
        // brings it in; with reduced motion it stays visible. FadeIn is called in both cases.
        dialog.Loading += (_, _) =>
        {
            if (!Motion.ReduceMotion && dialog.Content is UIElement host)
            {
                host.Opacity = 0;
            }
        };
        dialog.Opened += (_, _) =>
        {
            if (dialog.Content is UIElement host)
            {
                Motion.FadeIn(host);
            }
        };

        dialog.Opened += (_, _) => OpenDialogs.Add(dialog);
        dialog.Closed += (_, _) => OpenDialogs.Remove(dialog);

        // A null root leaves XamlRoot unset, for the caller to assign before showing.
        if (xamlRoot is not null)
        {
            dialog.XamlRoot = xamlRoot;
        }

        // Each style is applied only if the resource exists and is a Style; the close style is
        // shared by the secondary and close buttons.
        if (Application.Current.Resources.TryGetValue("DalrenorDialogPrimaryButton", out object? primary) && primary is Microsoft.UI.Xaml.Style primaryStyle)
        {
            dialog.PrimaryButtonStyle = primaryStyle;
        }

        if (Application.Current.Resources.TryGetValue("DalrenorDialogCloseButton", out object? cancel) && cancel is Microsoft.UI.Xaml.Style cancelStyle)
        {
            dialog.SecondaryButtonStyle = cancelStyle;
            dialog.CloseButtonStyle = cancelStyle;
        }

        return dialog;
    }
}
