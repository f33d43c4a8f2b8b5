using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent;
using Dalrenor.Mcp;

namespace Dalrenor.App.Controls;

/// <summary>
/// Offers Dalrenor's MCP server to other apps: a switch, where
/// the client should connect, who may use it, which token to use, one-click copyable config
/// for the common agent clients, and what it has been doing — so the feature is visible
/// rather than something you have to discover exists.
/// </summary>
public sealed partial class McpSetupControl : UserControl
{
    // The last-request line reads "2 m ago", which goes stale while the pane is open and no
    // one is driving Dalrenor. A slow tick keeps it true; it's cheap (one string) and only
    // while the page is showing.
    private static readonly TimeSpan HealthRefreshInterval = TimeSpan.FromSeconds(15);
    private bool _loaded;
    private bool _rotateArmed;
    private bool _revealed;
    private McpExternalAccess _access;
    private DispatcherQueue? _dispatcher;
    private DispatcherQueueTimer? _healthTimer;
    /// <summary>
    /// Coalescing flag for activity events: 1 while a UI refresh is already queued, 0 otherwise.
    /// Read and written with Interlocked because Changed may be raised off the UI thread.
    /// </summary>
    private int _healthQueued;
    /// <summary>
    /// Starts true so the Toggled and SelectionChanged handlers ignore the events raised while the
    /// controls are first filled in; Refresh clears it only after every control holds the current
    /// state.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Masks a token for display — the full secret only appears on <see cref="_revealed"/>,
    /// so it can't be shoulder-surfed. Keeps 4 characters at each end, as API dashboards do.
    /// </summary>
    private static string Mask(string token)
        => token.Length > 8 ? token[..4] + new string('•', 12) + token[^4..] : new string('•', 8);

    private string Display(string token) => _revealed ? token : Mask(token);

    private void RevealToken_Click(object sender, RoutedEventArgs e)
    {
        _revealed = RevealToken.IsChecked == true;
        Refresh();
    }

    public McpSetupControl()
    {
        InitializeComponent();
        BuildAccessPicker();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        _dispatcher = DispatcherQueue;
        LoadSavedChoices();
        Refresh();
        // Unsubscribing first keeps the handler attached exactly once, even if Loaded fires again
        // without an Unloaded in between.
        McpActivity.Changed -= OnActivityChanged;
        McpActivity.Changed += OnActivityChanged;
        // The timer is created only once per control and then stopped and restarted across load
        // and unload, so repeated loads never stack Tick handlers.
        if (_healthTimer is null)
        {
            _healthTimer = _dispatcher.CreateTimer();
            _healthTimer.Interval = HealthRefreshInterval;
            _healthTimer.IsRepeating = true;
            _healthTimer.Tick += (_, _) => RefreshHealth();
        }
        _healthTimer.Start();
        // Runs a refresh straight away, because the first tick comes only after the full 15-second
        // interval.
        RefreshHealth();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loaded = false;
        McpActivity.Changed -= OnActivityChanged;
        _healthTimer?.Stop();
        // Resets the flag so a callback dropped while unloaded cannot leave the next load unable
        // to queue refreshes.
        Interlocked.Exchange(ref _healthQueued, 0);
    }

    private void OnActivityChanged(object? sender, EventArgs e)
    {
        // Coalesce event storms (a flood of calls is one visual change), and only touch the
        // UI while this page is actually on screen.
        if (Interlocked.Exchange(ref _healthQueued, 1) != 0)
        {
            return;
        }
        // If the dispatcher is gone or refuses the work, the flag is reset here, or every later
        // event would see 1 and return without ever queueing another refresh.
        if (!(_dispatcher?.TryEnqueue(() =>
        {
            // Cleared before refreshing, so an event that arrives during the refresh queues one
            // more pass rather than being lost.
            Interlocked.Exchange(ref _healthQueued, 0);
            if (_loaded)
            {
                RefreshHealth();
            }
        }) ?? false))
        {
            Interlocked.Exchange(ref _healthQueued, 0);
        }
    }

    /// <summary>
    /// The last-request line and the session counter — the "is it connected, and is anyone
    /// actually using it" answer, straight from the activity log.
    /// </summary>
    private void RefreshHealth()
    {
        var last = McpActivity.Last;
        if (last is null)
        {
            LastRequestText.Text = "No requests yet. Connect a client below and its calls show here.";
            RequestCountText.Visibility = Visibility.Collapsed;
            return;
        }
        var when = ChatSessionLibrary.RelativeTime(last.At, DateTimeOffset.Now);
        // Only this exact string is lower-cased; any other relative-time text is inserted as
        // returned.
        if (when == "Just now")
        {
            when = "just now"; // reads better mid-sentence
        }
        var who = string.IsNullOrWhiteSpace(last.Client) ? "" : $" from {last.Client}";
        // Shows the tool name when there is one, and the method name otherwise.
        LastRequestText.Text = $"Last request: {last.Tool ?? last.Method}{who} · {when} · {last.Outcome}";
        var count = McpActivity.Count;
        RequestCountText.Text = count == 1 ? "1 request since Dalrenor started" : $"{count:N0} requests since Dalrenor started";
        RequestCountText.Visibility = Visibility.Visible;
    }

    private void EnabledSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        App.SetMcpEnabled(EnabledSwitch.IsOn);
        Refresh();
    }

    private void CopyToken_Click(object sender, RoutedEventArgs e)
    {
        // The header line, not the bare value — the snippets already need it, and copying
        // the bare token is the mistake "I copied it but it doesn't work" comes from.
        Copy(App.McpAuthToken is { } token ? $"X-Dalrenor-Mcp-Token: {token}" : null);
    }

    private void RotateToken_Click(object sender, RoutedEventArgs e)
    {
        // Two-step: the first click arms it and says what rotating costs, so a stray click
        // doesn't break every configured client.
        if (!_rotateArmed)
        {
            _rotateArmed = true;
            ShowCopied("Click New token again to replace it. Existing client configs will need the new header.");
            return;
        }
        _rotateArmed = false;
        App.RotateMcpAuthToken();
        // Clearing _revealed here also unchecks the toggle, because Refresh copies _revealed into
        // IsChecked.
        _revealed = false; // the new secret starts masked, like a fresh one would
        Refresh();
        ShowCopied("New token saved (shown masked). Update your client configs.");
    }

    /// <summary>
    /// Pushes the current state into the controls. Does not persist — changing a picker does.
    /// </summary>
    private void Refresh()
    {
        // Guards the programmatic IsOn, SelectedItem and SelectedIndex changes below, so they are
        // not treated as user choices that toggle the server or save preferences.
        _loading = true;
        EnabledSwitch.IsOn = App.McpPreferenceEnabled;
        EndpointBox.Text = McpDefaults.Endpoint;
        RevealToken.IsChecked = _revealed;
        TokenBox.Text = App.McpAuthToken is { } shownToken ? $"X-Dalrenor-Mcp-Token: {Display(shownToken)}" : "(no token)";
        if (App.McpHttpRunning)
        {
            StatusDot.Fill = AppTheme.Status.SuccessBrush;
            StatusLabel.Text = $"Running on 127.0.0.1:{McpDefaults.Port}";
            StatusLabel.Foreground = AppTheme.Text.PrimaryBrush;
        }
        else if (!App.McpPreferenceEnabled)
        {
            StatusDot.Fill = AppTheme.Text.MutedBrush;
            StatusLabel.Text = "Stopped";
            StatusLabel.Foreground = AppTheme.Text.TertiaryBrush;
        }
        else
        {
            StatusDot.Fill = AppTheme.Status.ErrorBrush;
            // The state where the preference is on but nothing is listening; the bind error is
            // shown when the app recorded one.
            StatusLabel.Text = App.McpStartError is { } err ? $"Failed to bind ({err})" : "Not running";
            StatusLabel.Foreground = AppTheme.Status.ErrorBrush;
        }
        // Re-selects the mode from _access rather than from the saved file, so a mode whose save
        // failed never appears as active.
        SelectAccess(_access);
        RebuildClientPicker();
        _loading = false;
    }

    /// <summary>Reads the access mode and picked client out of the saved preferences.</summary>
    private void LoadSavedChoices()
    {
        var preferences = McpPreferences.Load(McpPreferences.DefaultPath);
        _access = preferences.ExternalAccess;
        // An unrecognised or missing saved client becomes "claude".
        _selectedId = McpClientSetup.NormalizeClientId(preferences.SelectedClient) ?? "claude";
    }

    /// <summary>
    /// Writes a UI preference, reporting rather than throwing — the preferences store is on
    /// no critical path, and the only failure worth showing is a disk that won't take it.
    /// Returns false (with <paramref name="error"/> set) so the caller can say so.
    /// </summary>
    private static bool TrySavePreferences(Action<McpPreferences> change, out string? error)
    {
        try
        {
            var prefs = McpPreferences.LoadOrCreate();
            change(prefs);
            McpPreferences.Save(prefs);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The three modes, least to most capable. Stable order is the item order; the selection
    /// is looked up by tag, so reordering the list can't rebind a saved choice to the
    /// wrong mode.
    /// </summary>
    private static readonly McpExternalAccess[] AccessModes =
    {
        McpExternalAccess.ReadOnly,
        McpExternalAccess.Ask,
        McpExternalAccess.Trusted,
    };

    private void BuildAccessPicker()
    {
        AccessPicker.Items.Clear();
        foreach (var mode in AccessModes)
        {
            var label = McpExternalAccessPolicy.Label(mode);
            var item = new ComboBoxItem
            {
                Content = label,
                Tag = mode,
            };
            // The explanation is the honest part of this control — give it to both the
            // tooltip and assistive tech, not just the closed combobox's name.
            AutomationProperties.SetName(item, label);
            ToolTipService.SetToolTip(item, McpExternalAccessPolicy.Explanation(mode));
            AccessPicker.Items.Add(item);
        }
    }

    private void SelectAccess(McpExternalAccess mode)
    {
        foreach (var item in AccessPicker.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is McpExternalAccess m && m == mode)
            {
                if (AccessPicker.SelectedItem != item)
                {
                    AccessPicker.SelectedItem = item;
                }
                break;
            }
        }
        AccessExplanation.Text = McpExternalAccessPolicy.Explanation(mode);
    }

    private void AccessPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mode equal to _access covers both the revert below and an unchanged selection, so
        // neither one writes to the preferences again.
        if (_loading || AccessPicker.SelectedItem is not ComboBoxItem { Tag: McpExternalAccess mode } || mode == _access)
        {
            return;
        }
        // Only a mode the app accepted becomes current, so a failed save can't show one mode
        // as active while the preferences still hold the old one.
        if (TrySavePreferences(prefs => prefs.ExternalAccess = mode, out var saveError))
        {
            _access = mode;
            AccessError.Visibility = Visibility.Collapsed;
            // Re-read the text: SelectAccess() may have restored the reverted mode on a prior
            // failure, and the live explanation must track what is actually in effect.
            AccessExplanation.Text = McpExternalAccessPolicy.Explanation(mode);
            return;
        }
        // The mode in effect did not change, so restore the combobox to it and say so.
        AccessError.Text = $"Could not save the access mode ({saveError}). " +
            $"\"{McpExternalAccessPolicy.Label(_access)}\" stays in effect. " +
            $"Close anything using Dalrenor's settings folder and try again.";
        AccessError.Visibility = Visibility.Visible;
        // Deferred rather than done inline because the combobox is still raising this
        // SelectionChanged; the guard keeps the programmatic revert from re-entering this handler.
        DispatcherQueue.TryEnqueue(() =>
        {
            _loading = true;
            SelectAccess(_access);
            _loading = false;
        });
    }

    // ---------- Client snippets --------------------------------------------------------

    private IReadOnlyList<McpClientSnippet> _snippets = Array.Empty<McpClientSnippet>();

    /// <summary>The picked client's id; new installs start on Claude.</summary>
    private string _selectedId = "claude";

    private void RebuildClientPicker()
    {
        // Regenerated rather than cached: the snippets embed the token, and the token
        // rotates — a stale copy would configure clients that can't authenticate.
        _snippets = McpClientSetup.ForCurrent(App.McpAuthToken);
        ClientPicker.Items.Clear();
        foreach (var snippet in _snippets)
        {
            ClientPicker.Items.Add(new ComboBoxItem { Content = snippet.Name, Tag = snippet.Id });
        }

        // With no snippets, the picker is disabled and the text box shows a placeholder instead of
        // any config.
        if (_snippets.Count == 0)
        {
            ClientPicker.IsEnabled = false;
            SnippetIntro.Text = "";
            SnippetBox.Text = "Waiting for a token…";
            return;
        }

        ClientPicker.IsEnabled = true;
        // Falls back to the Claude entry when the saved id is not among the current snippets, and
        // to index 0 when Claude is missing too.
        var index = -1;
        var claude = 0;
        for (var i = 0; i < _snippets.Count; i++)
        {
            if (_snippets[i].Id == _selectedId)
            {
                index = i;
            }
            if (_snippets[i].Id == "claude")
            {
                claude = i;
            }
        }
        if (index < 0)
        {
            index = claude;
        }
        // Writes the resolved id back, so a saved id that no longer exists is replaced by the one
        // actually shown.
        _selectedId = _snippets[index].Id;
        ClientPicker.SelectedIndex = index;
        UpdateSnippetView();
    }

    private McpClientSnippet? SelectedSnippet()
    {
        foreach (var s in _snippets)
        {
            if (s.Id == _selectedId)
            {
                return s;
            }
        }
        return null;
    }

    private void ClientPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The id is stored even while loading, so a selection made by RebuildClientPicker keeps
        // _selectedId in step with the combobox.
        if (ClientPicker.SelectedItem is ComboBoxItem { Tag: string id })
        {
            _selectedId = id;
        }
        if (_loading)
        {
            return;
        }
        UpdateSnippetView();
        // Remembered for next launch — but a failed write stays silent: the picker already
        // shows this page's truth, and fabricating a second failure notice for a tab click is
        // noise. The access picker keeps its own honest error, because IT is enforcement.
        var chosen = _selectedId;
        TrySavePreferences(prefs => prefs.SelectedClient = chosen, out _);
    }

    private void UpdateSnippetView()
    {
        var snippet = SelectedSnippet();
        if (snippet is null)
        {
            return;
        }
        SnippetIntro.Text = snippet.Value.Intro;
        var body = snippet.Value.Body;
        if (App.McpAuthToken is { } token && !_revealed)
        {
            // Only the embedded token is masked — the URL alongside it stays readable,
            // because "where does this connect" is exactly what someone tailing a screen
            // capture can usefully see.
            body = body.Replace(token, Mask(token));
        }
        SnippetBox.Text = body;
    }

    private void CopySnippet_Click(object sender, RoutedEventArgs e)
    {
        // Always the full body — a shoulder-surf-proof clipboard defeats the control.
        if (SelectedSnippet() is { } snippet)
        {
            Copy(snippet.Body);
        }
    }

    /// <summary>
    /// The clipboard is the right (probably only) way to hand a client its config — there is
    /// no file Dalrenor can write into another app's settings, and silently opening one would be
    /// worse than asking.
    /// </summary>
    private void Copy(string? text)
    {
        // Null, empty or whitespace text leaves the clipboard as it is and shows no status.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ShowCopied("Copied");
    }

    private void ShowCopied(string message)
    {
        CopyStatus.Text = message;
        CopyStatus.Visibility = Visibility.Visible;
    }
}
