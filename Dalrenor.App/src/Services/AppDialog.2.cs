using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Theme;
using Windows.Foundation;

namespace Dalrenor.App.Services;

/// <summary>
/// Base factory for in-app <see cref="ContentDialog"/> instances.
/// Applies a 10px CornerRadius to the dialog chrome; individual call sites tighten
/// per-element radii where the design calls for it.
/// </summary>
public static class AppDialog
{
    /// <summary>
    /// Tracks dialogs between their Opened and Closed events; a dialog that is created but never
    /// shown is never added.
    /// </summary>
    private static readonly HashSet<ContentDialog> OpenDialogs = new();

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

        dialog.Resources["ContentDialogMaxWidth"] = 800.0;

        // Content starts hidden so the fade-in on Opened begins from zero; with reduced motion it
        // is left visible.
        dialog.Loading += (_, _) =>
        {
            if (Motion.ReduceMotion) return;
            if (dialog.Content is UIElement content)
                content.Opacity = 0;
        };

        dialog.Opened += (_, _) =>
        {
            if (dialog.Content is UIElement content)
                Motion.FadeIn(content);
        };

        // Registered on Opened, not at creation, so DismissOpenAsync only waits on dialogs that
        // will raise Closed.
        dialog.Opened += (_, _) => OpenDialogs.Add(dialog);
        dialog.Closed += (_, _) => OpenDialogs.Remove(dialog);

        if (xamlRoot is not null)
            dialog.XamlRoot = xamlRoot;

        // Button styles from theme resources.
        if (Application.Current.Resources.TryGetValue("DalrenorDialogPrimaryButton", out var primary)
            && primary is Style primaryStyle)
            dialog.PrimaryButtonStyle = primaryStyle;

        if (Application.Current.Resources.TryGetValue("DalrenorDialogCloseButton", out var close)
            && close is Style closeStyle)
        {
            // Secondary and close buttons share one style, and both are left at their defaults if
            // the resource is missing or is not a Style.
            dialog.SecondaryButtonStyle = closeStyle;
            dialog.CloseButtonStyle = closeStyle;
        }

        return dialog;
    }

    /// <summary>
    /// Dismisses any <see cref="ContentDialog"/> currently open on <paramref name="xamlRoot"/>
    /// and waits for each to actually close (runs its close transition to completion).
    /// Used immediately before opening a natively-rendered picker that would otherwise
    /// paint on top of the dialog.
    /// </summary>
    /// <remarks>
    /// ContentDialog is rendered through a Popup (not as real z-order XAML content), so once
    /// one is open, native picker controls (ComboBox dropdowns, DatePicker/TimePicker
    /// flyouts, CalendarDatePicker's calendar) stay composed on top of it even when layered
    /// in the surrounding visual tree *after* the dialog — there is no amount of XAML
    /// z-ordering around the picker that can outrank the Popup itself.
    /// </remarks>
    public static async Task DismissOpenAsync(XamlRoot? xamlRoot)
    {
        if (xamlRoot is null)
            return;

        // Copied into a new set so that Closed handlers removing entries from OpenDialogs do not
        // change the collection while it is being iterated.
        var dialogs = new HashSet<ContentDialog>(OpenDialogs.Where(d => d.XamlRoot == xamlRoot));

        // Also find any dialog currently hosted on an open popup but not yet registered in
        // OpenDialogs (e.g. if this is called very early, racing the Opened event).
        var popups = VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot);
        foreach (var popup in popups)
            CollectDialogs(popup.Child, dialogs);

        // Dialogs are hidden one at a time, each awaited before the next is hidden.
        foreach (var dialog in dialogs)
        {
            // Continuations run asynchronously so the rest of the loop does not run inline inside
            // the Closed event handler.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            TypedEventHandler<ContentDialog, ContentDialogClosedEventArgs> handler =
                (_, _) => closed.TrySetResult();

            dialog.Closed += handler;
            try
            {
                dialog.Hide();
                await closed.Task;
            }
            finally
            {
                // The handler is detached even if Hide throws, so the dialog does not keep a
                // reference to this completion source.
                dialog.Closed -= handler;
            }
        }
    }

    private static void CollectDialogs(DependencyObject? node, HashSet<ContentDialog> dialogs)
    {
        // Stops at the first dialog on each branch; anything nested inside a dialog is not
        // searched.
        if (node is ContentDialog dialog)
        {
            dialogs.Add(dialog);
            return;
        }

        if (node is null)
            return;

        var childCount = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < childCount; i++)
            CollectDialogs(VisualTreeHelper.GetChild(node, i), dialogs);
    }
}
