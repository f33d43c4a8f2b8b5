/*
 * Sizes, titles and closes the main window as the frame switches between the Home launcher and the
 * editor. The constructor draws a custom title bar, sets a starting size and wires frame, window
 * and display events. Every sizing path ends in ApplyWindowSizing, whose only state is the last
 * seen rasterization scale. Closing is a two-pass handshake: the first close request is cancelled
 * and runs the async shutdown, which sets _allowClose and calls Close again so the second pass
 * goes through.
 */
using System;
using System.Threading.Tasks;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Account;
using Dalrenor.Environments;
using Dalrenor.App.Services;
using Dalrenor.Media.Transcription;
using Dalrenor.App.Views;
using Dalrenor.App.Views.Editor;

namespace Dalrenor.App;

public sealed partial class MainWindow : Window
{
    private bool _allowClose;
    private bool _closePromptOpen;
    private double _windowScale = 1.0;

    public MainWindow()
    {
        InitializeComponent();
        App.MainAppWindow = this;
        // The app draws its own title bar.
        ExtendsContentIntoTitleBar = true;
        UseHomeTitleBar();

        try
        {
            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            AppWindow.SetIcon(System.IO.File.Exists(iconPath) ? iconPath : "Assets/AppIcon.ico");
        }
        catch
        {
            // Icon is decorative.
        }

        AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 880));

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
            presenter.PreferredMinimumWidth = 760;
            presenter.PreferredMinimumHeight = 480;
        }

        AppWindow.Closing += AppWindow_Closing;
        Activated += MainWindow_Activated;
        // XamlRoot is null until the frame loads, so the scale hook and the first sizing pass wait
        // for Loaded.
        RootFrame.Loaded += (_, _) =>
        {
            RootFrame.XamlRoot.Changed += WindowRoot_Changed;
            ApplyWindowSizing(RootFrame.Content is EditorPage, initial: true);
        };
        Closed += (_, _) =>
        {
            // Detaches from the XamlRoot so its Changed event no longer calls back into a closed
            // window.
            var root = RootFrame.XamlRoot;
            if (root is not null)
                root.Changed -= WindowRoot_Changed;
        };
        // A real project is editorial work -> comfortable working size; Home
        // stays its small launcher.
        RootFrame.Navigated += (_, args) =>
        {
            if (args.Content is not EditorPage)
                UseHomeTitleBar();
            ApplyWindowSizing(args.Content is EditorPage);
        };

        RootFrame.Navigate(typeof(HomePage));
    }

    private void WindowRoot_Changed(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        // XamlRoot.Changed can fire without a scale change; only a move past 0.01 re-runs sizing.
        // ApplyWindowSizing stores the new scale, so its own resize does not trigger it again.
        if (Math.Abs(sender.RasterizationScale - _windowScale) > 0.01)
            ApplyWindowSizing(RootFrame.Content is EditorPage);
    }

    public void ApplyWindowSizing(bool editor, bool initial = false)
    {
        var root = RootFrame.XamlRoot;
        if (root is null || AppWindow.Presenter is not OverlappedPresenter presenter)
            return;
        _windowScale = root.RasterizationScale;

        var workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var outerSize = AppWindow.Size;
        var clientSize = AppWindow.ClientSize;
        // Converts a size in view units to outer device pixels: scale it, add the frame (outer
        // minus client) and cap it at the work area. At scale 1.5 with a 16-pixel frame, 960
        // becomes 1440 + 16 = 1456.
        int DeviceWidth(double value) =>
            Math.Min(workArea.Width, (int)Math.Ceiling(value * _windowScale) + outerSize.Width - clientSize.Width);
        int DeviceHeight(double value) =>
            Math.Min(workArea.Height, (int)Math.Ceiling(value * _windowScale) + outerSize.Height - clientSize.Height);
        var minWidth = DeviceWidth(editor ? 960 : 760);
        var minHeight = DeviceHeight(editor ? 600 : 480);
        presenter.PreferredMinimumWidth = minWidth;
        presenter.PreferredMinimumHeight = minHeight;
        // A maximized or minimized window only gets the new minimums; its size and position are
        // left alone.
        if (presenter.State != OverlappedPresenterState.Restored)
            return;

        // The first pass applies the default 1200 by 880; later passes keep the current size and
        // only pull it inside the minimum and the work area.
        var targetWidth = initial ? DeviceWidth(1200) : Math.Clamp(outerSize.Width, minWidth, workArea.Width);
        var targetHeight = initial ? DeviceHeight(880) : Math.Clamp(outerSize.Height, minHeight, workArea.Height);
        var position = AppWindow.Position;
        // Keeps the whole window on the work area; the upper bound never drops below the lower one
        // because the target size is capped at the work area.
        var x = Math.Clamp(position.X, workArea.X, workArea.X + workArea.Width - targetWidth);
        var y = Math.Clamp(position.Y, workArea.Y, workArea.Y + workArea.Height - targetHeight);
        if (targetWidth != outerSize.Width ||
            targetHeight != outerSize.Height ||
            x != position.X ||
            y != position.Y)
            AppWindow.MoveAndResize(new RectInt32(x, y, targetWidth, targetHeight));
    }

    // The header's settings button opens the Settings panel on the Home page.
    private void HomeSettings_Click(object sender, RoutedEventArgs e)
    {
        if (RootFrame.Content is HomePage home)
            home.OpenSettings();
    }

    private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
            return;
        _ = AppUpdateService.Current.CheckIfStaleAsync();
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        if (_allowClose)
            return;
        // Every close is cancelled until the async checks finish; _closePromptOpen stops repeated
        // close clicks from starting a second shutdown.
        e.Cancel = true;
        if (_closePromptOpen)
            return;
        _closePromptOpen = true;
        if (!DispatcherQueue.TryEnqueue(async () => await CompleteCloseAsync()))
            _closePromptOpen = false;
    }

    private async Task CompleteCloseAsync()
    {
        try
        {
            await AppDialog.DismissOpenAsync(RootFrame.XamlRoot);
            if (RootFrame.Content is EditorPage editor)
            {
                // If the user declines to leave the project, the window stays open and finally
                // clears the prompt flag.
                if (!await editor.ConfirmLeaveProjectAsync())
                    return;
                AppSession.Current.Close(false);
            }
            await TranscriptionServices.StopCloudRequestsAsync();
            // The second Close goes through AppWindow_Closing again, and _allowClose now lets it
            // pass.
            DispatcherQueue.TryEnqueue(() =>
            {
                _allowClose = true;
                Close();
            });
        }
        catch (Exception ex)
        {
            // On failure the window stays open, and an open editor shows the error as a save
            // failure.
            CrashLog.Write("MainWindow.Close", ex);
            if (RootFrame.Content is EditorPage editorPage)
                editorPage.ReportSaveFailure(ex.Message);
        }
        finally
        {
            _closePromptOpen = false;
        }
    }

    public void UseHomeTitleBar()
    {
        AppTitleBar.Visibility = Visibility.Visible;
        SetTitleBar(HomeDragRegion);
        Title = HomeWindowTitle;
    }

    /// <summary>
    /// Only a Development build gets the "-Dev" title.
    /// </summary>
    private static string HomeWindowTitle =>
        HostedEndpoints.BuildEnvironment != DalrenorEnvironment.Development
            ? "Dalrenor"
            : "Dalrenor-Dev";

    public void UseEditorTitleBar(UIElement editorTitleBar, string windowTitle)
    {
        AppTitleBar.Visibility = Visibility.Collapsed;
        SetTitleBar(editorTitleBar);
        Title = windowTitle;
    }
}
