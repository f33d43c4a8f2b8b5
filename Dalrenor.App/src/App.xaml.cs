using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using Dalrenor.Core.Session;
using Dalrenor.Core.IO;
using Dalrenor.Core.Ui;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.App.Services;
using Dalrenor.App.Views;
using Dalrenor.Media.Transcription;
using Dalrenor.Mcp;
using WinRT.Interop;

namespace Dalrenor.App;

public partial class App : Application
{
    /// <summary>The user’s MCP registration; available even when the
    /// local listener isn’t running (the settings page shows it either way).</summary>
    public static bool McpPreferenceEnabled { get; private set; } = true;

    /// <summary>
    /// Null until OnLaunched assigns it, so handlers that run before then must tolerate null.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// Null whenever the listener is stopped or failed to start; StopMcpListener and TryStartMcp
    /// keep it in step with McpHttpRunning.
    /// </summary>
    private McpServer? _mcp;
    /// <summary>
    /// One consent object for the app's lifetime, handed to every listener instance, so it outlives
    /// token rotations and toggles.
    /// </summary>
    private readonly ExternalAgentConsent _externalConsent = new();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public App()
    {
        // Install the error hooks first, before anything that could fail.
        Services.CrashLog.Install(this);
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Another running copy already holds the claim: hand off to it and exit.
        if (!SingleInstance.TryClaim(ActivateExisting))
        {
            // Exits before any data migration or window creation, so the second copy never touches
            // user data.
            Environment.Exit(0);
            return;
        }

        // Seed and migrate the user's data before anything reads library roots;
        // both are no-ops once done / on a fresh install.
        try
        {
            // Seeding runs before migration, and both must finish before anything reads library
            // roots; a failure here is swallowed so launch continues.
            UserDataMigration.EnsureDevelopmentRootSeeded();
            UserDataMigration.EnsureMigrated();
        }
        catch
        {
        }

        // Route section-expand memory through the user's app preferences.
        SectionExpandState.Store = new Dalrenor.Core.Ui.PreferencesSectionStore();

        // The agent's skill library reads/writes the user's normal data folder.
        SkillLibrary.Current = SkillStore.ForUser();

        // Dev-only: open the standalone control gallery instead of the app.
        if (DevControlGallery.Requested)
        {
            // The gallery path skips the dispatcher, MCP, account session and watchers entirely,
            // and MainAppWindow stays null.
            _window = new DevControlGallery();
            _window.Closed += (_, _) => Services.CrashLog.MarkWindowClosed();
            _window.Activate();
            return;
        }

        // The MainWindow constructor sets App.MainAppWindow itself, so the static is live from
        // this point.
        _window = new MainWindow();

        // Route project-session work through the live window's dispatcher.
        ProjectHub.ConfigureDispatcher(
            new Services.WinUiProjectSessionDispatcher(_window.DispatcherQueue));

        // Start the MCP server per the user's saved preference
        // (a disabled registration starts no listener).
        ApplyMcpPreference();
        // The account session starts before the watchers so they can see the signed-in state on
        // their first run.
        Dalrenor.App.Services.AccountSessionService.Current.Start();
        // Each sign-in change restarts the hosted watcher and resumes cloud transcription, since
        // both depend on the account.
        Dalrenor.App.Services.AccountSessionService.Current.Changed += (_, _) => ToolExecutor.StartHostedWatcher();
        Dalrenor.App.Services.AccountSessionService.Current.Changed += (_, _) => TranscriptionServices.ResumeCloudRequests();
        // These also run once directly, because Changed may not fire for the session already
        // present at start.
        ToolExecutor.StartHostedWatcher();
        TranscriptionServices.ResumeCloudRequests();

        // The static SystemEvents handler is never removed, so it captures this App for the
        // process lifetime; _window is read through ?. at fire time.
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            // Wake is when pending timers come due.
            if (e.Mode == PowerModes.Resume)
                _window?.DispatcherQueue.TryEnqueue(ToolExecutor.WakeHostedWatcher);
        };

        // Clean window close: mark it closed and shut down the listener
        // and the account session.
        _window.Closed += (_, _) =>
        {
            // The listener and account session stop on close, so a closed window leaves no open
            // loopback port.
            CrashLog.MarkWindowClosed();
            StopMcpListener();
            Dalrenor.App.Services.AccountSessionService.Current.Stop();
        };

        // Activation comes before the notice enqueue and the Whisper warm-up, so neither delays
        // the window appearing.
        _window.Activate();
        // Only after the main window is up — never during startup.
        _window.DispatcherQueue.TryEnqueue(ShowHostedNotices);
        // The default Whisper model quietly downloads after the window is up, so
        // the first Import Audio doesn't wait on the download. Best-effort, in the
        // background, never surfaced to the user.
        _ = Task.Run(WarmWhisperModelAsync);
    }

    /// <summary>Brings this running instance forward when the user opens
    /// the app again, so a second launch doesn't look like nothing happened.</summary>
    private void ActivateExisting()
    {
        // A second launch can arrive before OnLaunched assigns the window; then nothing is brought
        // forward.
        if (_window is null) return;
        // The claim callback may run off the UI thread, so the work is marshalled to the window's
        // dispatcher.
        _window.DispatcherQueue.TryEnqueue(() =>
        {
            _window.Activate();
            // Activate() alone may not bring the window to the foreground.
            SetForegroundWindow(WindowNative.GetWindowHandle(_window));
            // Nudge hosted jobs so they move without waiting for their timer.
            ToolExecutor.WakeHostedWatcher();
        });
    }

    /// <summary>The running main window. Null until launch, and in the
    /// dev-only gallery.</summary>
    public static Window? MainAppWindow { get; internal set; }

    /// <summary>Shuts the app's machinery down cleanly before an update
    /// installs, then exits the process.</summary>
    public static void ExitForUpdate()
    {
        // Any shutdown failure is swallowed so the exit still happens and the update can install.
        try
        {
            // Application.Current may not be this App type; then only the exit runs.
            if (Application.Current is App app)
            {
                CrashLog.MarkWindowClosed();
                app.StopMcpListener();
                Dalrenor.App.Services.AccountSessionService.Current.Stop();
            }
        }
        catch
        {
        }
        // Environment.Exit skips window Closing, so the close prompt and project save are bypassed
        // here.
        Environment.Exit(0);
    }

    /// <summary>The live MCP endpoint, or null when the
    /// listener is stopped or failed — surfaced in the UI for manual setup.</summary>
    public static string? McpEndpoint { get; private set; }

    /// <summary>Bearer token for the live listener; null when it isn't running.</summary>
    public static string? McpAuthToken { get; private set; }

    /// <summary>Why the local listener failed (so the UI can show it); null when running or disabled.</summary>
    public static string? McpStartError { get; private set; }

    /// <summary><c>true</c> when MCP is registered AND the local listener is
    /// up (preference-disabled doesn't count).</summary>
    public static bool McpHttpRunning { get; private set; }

    /// <summary>Registers (or unregisters) the tools, then brings the
    /// local listener up or down to match.</summary>
    public static void SetMcpEnabled(bool enabled)
    {
        // The preference is saved before it is applied, so a failed listener start still keeps the
        // user's choice.
        var prefs = McpPreferences.LoadOrCreate();
        prefs.Enabled = enabled;
        McpPreferences.Save(prefs);
        ((App)Current).ApplyMcpPreference();
    }

    /// <summary>Issues a fresh local token; the running listener is
    /// stopped (old token rejected) and re-started on the new one.</summary>
    public static void RotateMcpAuthToken()
    {
        // The new token is persisted first; ApplyMcpPreference then stops the old listener, so
        // clients using the old token are cut off.
        var prefs = McpPreferences.LoadOrCreate();
        prefs.AuthToken = McpPreferences.NewAuthToken();
        McpPreferences.Save(prefs);
        ((App)Current).ApplyMcpPreference();
    }

    /// <summary>The preference is the single source of truth for whether
    /// the listener runs; done at startup and after every toggle.</summary>
    private void ApplyMcpPreference()
    {
        // Reloaded from storage every time, rather than taken from a parameter, so the saved
        // preference is what decides.
        var prefs = McpPreferences.LoadOrCreate();
        McpPreferenceEnabled = prefs.Enabled;
        // Set even when disabled, so the settings page can show the token while no listener runs.
        McpAuthToken = prefs.AuthToken;
        // Always stop first; only an enabled preference restarts the listener.
        StopMcpListener();
        McpStartError = null;
        if (!prefs.Enabled)
            return;
        TryStartMcp(prefs.AuthToken);
    }

    /// <summary>Runs the local protocol listener on the loopback address; when
    /// this fails the settings page shows the error rather than crashing the app.</summary>
    private void TryStartMcp(string authToken)
    {
        // Status is cleared before the attempt, so a stale error or endpoint never outlives a
        // retry.
        McpHttpRunning = false;
        McpEndpoint = null;
        McpStartError = null;
        try
        {
            // Bound to loopback only; the null argument is passed as it stands.
            _mcp = new McpServer("127.0.0.1", null, authToken)
            {
                ExternalConsent = _externalConsent,
            };
            _mcp.Start();
            McpHttpRunning = true;
            McpEndpoint = McpDefaults.Endpoint;
            // The token is read back from the server, so the UI shows the token actually in use.
            McpAuthToken = _mcp.AuthToken;
        }
        catch (Exception ex)
        {
            // On failure the server is dropped and only the message is kept; the error stays
            // visible until the next attempt.
            _mcp = null;
            McpStartError = ex.Message;
        }
    }

    private void StopMcpListener()
    {
        // Stop failures are ignored so the status fields below are still reset.
        try { _mcp?.Stop(); } catch { }
        _mcp = null;
        McpHttpRunning = false;
        McpEndpoint = null;
    }

    /// <summary>Warms the default Whisper model off the UI thread. Failures
    /// are never surfaced to the user.</summary>
    private static async Task WarmWhisperModelAsync()
    {
        // The awaited download runs on the thread pool; any exception is dropped here.
        try
        {
            await WhisperModelStore.EnsureDefaultAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort warm-up.
        }
    }

    /// <summary>Shows any hosted-job results that finished while no window
    /// was open — once the main window's content exists.</summary>
    private async void ShowHostedNotices()
    {
        // This is an async void handler, so any exception escaping it would crash the app; the
        // catch below stops that.
        try
        {
            // The window content may not be loaded yet; retry once it is.
            if (_window?.Content is FrameworkElement root)
            {
                // Before the content is loaded XamlRoot is null and a ContentDialog can't show;
                // the method retries from Loaded.
                if (root.XamlRoot is null)
                    root.Loaded += (_, _) => ShowHostedNotices();
                else
                {
                    // Notices are taken, not peeked, so each one is shown only once.
                    var notices = ToolExecutor.TakeHostedNotices();
                    if (notices.Count > 0)
                    {
                        var dialog = new ContentDialog
                        {
                            Title = "Generation",
                            Content = string.Join("\n\n", notices),
                            CloseButtonText = "OK",
                            XamlRoot = root.XamlRoot,
                        };
                        await dialog.ShowAsync();
                    }
                }
            }
        }
        catch
        {
            // Never take the app down over a notice.
        }
    }
}
