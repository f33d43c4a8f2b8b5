/*
 * Subscribes to session and update events while the page is shown, and moves to the editor
 * whenever a project session is open. On arrival an already-open session skips the list entirely;
 * otherwise the list loads. Both event handlers post their work through DispatcherQueue, so it
 * runs on the UI thread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Services;

namespace Dalrenor.App.Views;

public sealed partial class HomePage
{
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        AppSession.Current.SessionChanged += OnAppSessionChanged;
        AppUpdateService.Current.Changed += OnAppUpdateChanged;
        ApplyUpdateSidebar(AppUpdateService.Current.LastResult);
        _ = AppUpdateService.Current.CheckIfStaleAsync();
        if (AppSession.Current.Session is not null) NavigateToEditor();
        else ReloadProjects();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Stops the background pass before unsubscribing, so no results are posted to a page that
        // has been left.
        CancelBackgroundLoad();
        AppSession.Current.SessionChanged -= OnAppSessionChanged;
        AppUpdateService.Current.Changed -= OnAppUpdateChanged;
    }

    private void OnAppSessionChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (AppSession.Current.Session is not null) NavigateToEditor();
            else ReloadProjects();
        });
    }

    private void OnAppUpdateChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() => ApplyUpdateSidebar(AppUpdateService.Current.LastResult));

    private void NavigateToEditor()
    {
        if (Frame is null) return;
        Frame.Navigate(typeof(Editor.EditorPage));
    }
}
