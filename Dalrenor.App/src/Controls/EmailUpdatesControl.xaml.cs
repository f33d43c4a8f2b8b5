/*
 * Shows and changes the signed-in account's email-updates subscription. It loads the status
 * through EmailUpdatesClient, lets the user subscribe, unsubscribe, cancel a pending confirmation
 * or retry, and mirrors the result in a checkbox, a status line and action buttons. Every async
 * path writes instance fields and then calls Render, which reads only those fields and the
 * session. A generation counter drops late results from requests that were superseded. Instances
 * share results through a static event and refetch quietly when the session changes or the main
 * window is reactivated; Loaded attaches these handlers and Unloaded detaches them and clears
 * state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;

namespace Dalrenor.App.Controls;

public sealed partial class EmailUpdatesControl : UserControl
{
    // Shared across instances.
    static event Action<AccountEmailUpdatesState>? SharedStateChanged;

    readonly EmailUpdatesClient _client = new(null);
    bool _windowHooked;
    /// <summary>
    /// Set when the main window loses activation, so only a return from deactivation triggers a
    /// quiet refetch, not repeated activations.
    /// </summary>
    bool _windowDeactivated;
    /// <summary>
    /// Bumped by LoadAsync, UpdateAsync and Reset; each async call keeps its own copy and applies
    /// its result only if the counter has not moved, e.g. a load holding 3 is ignored once a click
    /// starts update 4.
    /// </summary>
    int _generation;
    /// <summary>
    /// True once a full load has been launched in this session, so StartLoad and Refresh do not
    /// launch another.
    /// </summary>
    bool _started;
    /// <summary>
    /// True after a load or update has finished, with a state or an error code; until then Render
    /// shows the checking text and keeps the checkbox disabled.
    /// </summary>
    bool _known;
    /// <summary>
    /// True while a full load or update is in flight; disables all controls and blocks clicks and
    /// quiet refetches.
    /// </summary>
    bool _busy;
    AccountEmailUpdatesState? _state;
    string? _errorCode;
    /// <summary>
    /// Message that replaces the default status text while busy, when pending, and in the
    /// unsubscribed branch; _noticeSuccess switches the subscribed text to the success brush.
    /// </summary>
    string? _notice;
    bool _noticeSuccess;

    public EmailUpdatesControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Renders once before Loaded so the signed-out and signed-in panes already match the
        // session.
        Render();
    }

    /// <summary>
    /// Reaches every loaded instance; a null state makes each of them refetch quietly instead of
    /// adopting a value.
    /// </summary>
    internal static void NotifyStateChanged(AccountEmailUpdatesState? state)
    {
        SharedStateChanged?.Invoke(state!);
    }

    public void Refresh()
    {
        if (!AccountSessionService.Current.IsSignedIn)
        {
            Reset();
            Render();
            return;
        }
        // The first call in a session starts the visible load; later calls only refetch quietly,
        // and only when nothing is in flight.
        if (!_started)
        {
            StartLoad();
            return;
        }
        if (!_busy) _ = RefreshQuietlyAsync();
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Handlers are added here and removed in OnUnloaded, so an unloaded control is not updated
        // through the session, the static event or the window.
        AccountSessionService.Current.Changed += OnSessionChanged;
        SharedStateChanged += OnSharedStateChanged;
        HookWindow(true);
        if (AccountSessionService.Current.IsSignedIn) StartLoad();
        Render();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AccountSessionService.Current.Changed -= OnSessionChanged;
        SharedStateChanged -= OnSharedStateChanged;
        HookWindow(false);
        // Reset bumps the generation, so requests still running when the control unloads are
        // discarded when they finish.
        Reset();
    }

    void OnSessionChanged(object? sender, EventArgs e)
    {
        // Signing out clears state; signing in starts a load only if no result is held yet. Render
        // is queued on the control's dispatcher rather than called directly.
        if (!AccountSessionService.Current.IsSignedIn) Reset();
        else if (!_known) StartLoad();
        DispatcherQueue.TryEnqueue(Render);
    }

    void OnSharedStateChanged(AccountEmailUpdatesState? updated)
    {
        // Runs on the dispatcher, so the field updates and Render happen on the control's UI
        // thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!AccountSessionService.Current.IsSignedIn) return;
            if (updated is null)
            {
                if (!_busy) _ = RefreshQuietlyAsync();
                return;
            }
            // Must run before _state is overwritten, because it compares the old status with the
            // new one.
            ApplyTransition(_state, updated);
            _state = updated;
            _errorCode = null;
            _known = true;
            _started = true;
            // A pending state always gets an explicit notice, worded by whether a new confirmation
            // email was just sent.
            if (updated.IsPending)
            {
                _notice = updated.ConfirmationSent
                    ? "Confirmation email sent. Open the link in your inbox to finish subscribing."
                    : "A confirmation email was sent recently. Check your inbox to confirm.";
                _noticeSuccess = false;
            }
            Render();
        });
    }

    void HookWindow(bool on)
    {
        // Without a main window nothing is hooked; _windowHooked keeps repeated Loaded or Unloaded
        // calls from adding or removing the handler twice.
        if (App.MainAppWindow is not { } window) return;
        if (on && !_windowHooked)
        {
            window.Activated += OnWindowActivated;
            _windowHooked = true;
        }
        else if (!on && _windowHooked)
        {
            window.Activated -= OnWindowActivated;
            _windowHooked = false;
        }
    }

    void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            _windowDeactivated = true;
            return;
        }
        if (!_windowDeactivated) return;
        _windowDeactivated = false;
        // Requiring _known keeps this from racing the first load, and _busy keeps it from racing a
        // load or update.
        if (AccountSessionService.Current.IsSignedIn && _known && !_busy)
            _ = RefreshQuietlyAsync();
    }

    void Render()
    {
        var signedIn = AccountSessionService.Current.IsSignedIn;
        SignedOutText.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPane.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // When signed out only the pane visibility changes; the inner controls keep what they last
        // showed.
        if (!signedIn) return;

        var controlsEnabled = !_busy;
        EmailUpdatesCheckBox.IsChecked = _state?.IsChecked ?? false;
        // The checkbox is usable only with a result in hand, nothing in flight, and a state that
        // either allows subscribing or is confirmed and can be unchecked.
        SetEnabled(EmailUpdatesCheckBox, _known && controlsEnabled && (_state?.CanSubscribe == true || _state?.IsConfirmed == true));
        var pending = _state?.IsPending == true;
        var canCancel = _state?.IsPending == true;
        var showRetry = false;
        // Status text precedence: not yet known, then busy, then an error code, then the state
        // itself.
        if (!_known)
        {
            EmailUpdatesStatusText.Text = "Checking email update preference…";
            EmailUpdatesStatusText.Foreground = AppTheme.Text.TertiaryBrush;
            EmailUpdatesStatusText.Visibility = Visibility.Visible;
        }
        else if (_busy)
        {
            // While busy, the caller's notice, such as the sending or unsubscribing message,
            // replaces the generic checking text.
            EmailUpdatesStatusText.Text = _notice ?? "Checking email update preference…";
            EmailUpdatesStatusText.Foreground = AppTheme.Text.TertiaryBrush;
            EmailUpdatesStatusText.Visibility = Visibility.Visible;
        }
        else if (_errorCode is not null)
        {
            EmailUpdatesStatusText.Text = EmailUpdatesSurfaceCopy.ForError(_errorCode);
            EmailUpdatesStatusText.Foreground = EmailUpdatesSurfaceCopy.IsCalm(_errorCode)
                ? AppTheme.Text.TertiaryBrush
                : AppTheme.Status.ErrorBrush;
            EmailUpdatesStatusText.Visibility = Visibility.Visible;
            // Retry appears when there is no state to fall back on or the code is one of these
            // two; otherwise the last state still drives the checkbox.
            showRetry = _state is null || _errorCode is "network_error" or "email_updates_unavailable";
        }
        else if (_state is { } state)
        {
            switch (state.Status)
            {
                case AccountEmailUpdatesStatus.Subscribed:
                    EmailUpdatesStatusText.Text = "Subscribed. Uncheck anytime to stop; account emails are not affected.";
                    // Success brush only right after a pending confirmation became subscribed, as
                    // set in ApplyTransition.
                    EmailUpdatesStatusText.Foreground = _noticeSuccess ? AppTheme.Status.SuccessBrush : AppTheme.Text.SecondaryBrush;
                    EmailUpdatesStatusText.Visibility = Visibility.Visible;
                    break;
                case AccountEmailUpdatesStatus.ConfirmationPending:
                    EmailUpdatesStatusText.Text = _notice ?? "Confirmation pending. Open the link in your inbox to finish subscribing.";
                    EmailUpdatesStatusText.Foreground = AppTheme.Text.SecondaryBrush;
                    EmailUpdatesStatusText.Visibility = Visibility.Visible;
                    break;
                case AccountEmailUpdatesStatus.Suppressed:
                    EmailUpdatesStatusText.Text = "Email updates can't be sent to this address. Contact support@vendor-help.example to restore them.";
                    EmailUpdatesStatusText.Foreground = AppTheme.Text.TertiaryBrush;
                    EmailUpdatesStatusText.Visibility = Visibility.Visible;
                    break;
                default:
                    // Unsubscribed and any other status land here.
                    if (!state.Available)
                    {
                        EmailUpdatesStatusText.Text = "Email updates are not available right now.";
                        EmailUpdatesStatusText.Foreground = AppTheme.Text.TertiaryBrush;
                    }
                    else if (!string.IsNullOrEmpty(_notice))
                    {
                        EmailUpdatesStatusText.Text = _notice;
                        EmailUpdatesStatusText.Foreground = AppTheme.Text.SecondaryBrush;
                    }
                    else
                    {
                        EmailUpdatesStatusText.Text = "Account emails are not affected.";
                        EmailUpdatesStatusText.Foreground = AppTheme.Text.TertiaryBrush;
                    }
                    EmailUpdatesStatusText.Visibility = Visibility.Visible;
                    break;
            }
        }

        // Refresh and Cancel show only for a pending confirmation; the whole row collapses when
        // none of its buttons would show.
        RefreshEmailUpdatesButton.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        CancelEmailUpdatesButton.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
        RetryEmailUpdatesButton.Visibility = showRetry ? Visibility.Visible : Visibility.Collapsed;
        EmailUpdatesActionRow.Visibility = pending || canCancel || showRetry
            ? Visibility.Visible : Visibility.Collapsed;
        SetEnabled(RefreshEmailUpdatesButton, controlsEnabled);
        SetEnabled(CancelEmailUpdatesButton, controlsEnabled);
        SetEnabled(RetryEmailUpdatesButton, controlsEnabled);
    }

    async void EmailUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox is put back to the state's value at once, so a click never leaves it
        // toggled; it changes only when a new state arrives and Render runs.
        EmailUpdatesCheckBox.IsChecked = _state?.IsChecked ?? false;
        if (_busy || _state is not { } state) return;
        // A confirmed subscription is unsubscribed; any other state, pending included, subscribes,
        // provided the state allows that direction.
        var subscribe = !state.IsConfirmed;
        if (subscribe ? !state.CanSubscribe : !state.CanUnsubscribe) return;
        await UpdateAsync(subscribe);
    }

    async void RefreshEmailUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) await LoadAsync();
    }

    async void CancelEmailUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) await UpdateAsync(false);
    }

    async void RetryEmailUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Clearing _known and _started makes Render show the checking text again, as on first
        // load.
        _known = false;
        _started = false;
        _errorCode = null;
        await LoadAsync();
    }

    void StartLoad()
    {
        if (_started || !AccountSessionService.Current.IsSignedIn) return;
        _started = true;
        _ = LoadAsync();
    }

    async Task LoadAsync()
    {
        // Taking a new generation supersedes any load or update already running.
        var generation = ++_generation;
        var accessToken = AccountSessionService.Current.AccessToken;
        var backend = HostedEndpoints.Current;
        if (string.IsNullOrEmpty(accessToken))
        {
            // With no token, _started is cleared so a later Refresh or session change can try
            // again.
            _started = false;
            return;
        }
        _busy = true;
        _notice = "Checking email update preference…";
        Render();
        var previous = _state;
        AccountEmailUpdatesState? loaded = null;
        string? errorCode = null;
        try
        {
            // This return still runs the finally block, which records the error code.
            if (!backend.AccountsConfigured) { errorCode = "accounts_not_configured"; return; }
            loaded = await _client.GetStatusAsync(backend.AccountsUrl, accessToken);
        }
        catch (HostedApiException ex) { errorCode = ex.Code ?? "network_error"; }
        catch { errorCode = "network_error"; }
        finally
        {
            // Only the newest request clears _busy and publishes; a superseded one leaves the
            // fields to its successor.
            if (generation == _generation)
            {
                _busy = false;
                if (loaded is not null)
                {
                    ApplyTransition(previous, loaded);
                    _state = loaded;
                    _errorCode = null;
                }
                else
                {
                    _errorCode = errorCode;
                    _notice = null;
                }
                // _known is set even on failure, so Render moves from the checking text to the
                // error text.
                _known = true;
                Render();
            }
        }
    }

    async Task RefreshQuietlyAsync()
    {
        if (_busy || !AccountSessionService.Current.IsSignedIn) return;
        // Reads the generation without bumping it, so any load, update or Reset started meanwhile
        // makes this result stale; _busy is left alone and failures keep the current display.
        var generation = _generation;
        var accessToken = AccountSessionService.Current.AccessToken;
        var backend = HostedEndpoints.Current;
        if (string.IsNullOrEmpty(accessToken) || !backend.AccountsConfigured) return;
        var previous = _state;
        try
        {
            var next = await _client.GetStatusAsync(backend.AccountsUrl, accessToken);
            // The session can end while the request is out; in that case the result is dropped
            // too.
            if (generation != _generation || !AccountSessionService.Current.IsSignedIn) return;
            ApplyTransition(previous, next);
            _state = next;
            _errorCode = null;
            _known = true;
            Render();
        }
        catch { }
    }

    async Task UpdateAsync(bool subscribe)
    {
        var generation = ++_generation;
        var accessToken = AccountSessionService.Current.AccessToken;
        var backend = HostedEndpoints.Current;
        if (string.IsNullOrEmpty(accessToken) || !backend.AccountsConfigured)
        {
            // Reported as an error code without setting _busy, so the controls stay enabled.
            _errorCode = string.IsNullOrEmpty(accessToken) ? "unauthorized" : "accounts_not_configured";
            _known = true;
            Render();
            return;
        }
        _busy = true;
        _notice = subscribe ? "Sending confirmation email…" : "Unsubscribing from email updates…";
        Render();
        try
        {
            var state = await _client.SetSubscribedAsync(backend.AccountsUrl, accessToken, subscribe);
            // A newer request or Reset has taken over; its own finally block will clear _busy and
            // render.
            if (generation != _generation) return;
            _state = state;
            _errorCode = null;
            _known = true;
            _noticeSuccess = false;
            // The notice follows the server's resulting status; a subscribed result clears it.
            _notice = state.Status switch
            {
                AccountEmailUpdatesStatus.Unsubscribed => "Unsubscribed. Account emails are not affected.",
                AccountEmailUpdatesStatus.ConfirmationPending => state.ConfirmationSent
                    ? "Confirmation email sent. Open the link in your inbox to finish subscribing."
                    : "A confirmation email was sent recently. Check your inbox to confirm.",
                _ => null,
            };
        }
        catch (HostedApiException ex)
        {
            if (generation != _generation) return;
            _errorCode = ex.Code ?? "network_error";
            _notice = null;
        }
        catch
        {
            if (generation != _generation) return;
            _errorCode = "network_error";
            _notice = null;
        }
        finally
        {
            // _busy is cleared only by the request that still owns the current generation.
            if (generation == _generation) { _busy = false; Render(); }
        }
    }

    /// <summary>
    /// Sets _notice and _noticeSuccess from the change between two states; a first load, where
    /// previous is null, falls through to clearing both.
    /// </summary>
    void ApplyTransition(AccountEmailUpdatesState? previous, AccountEmailUpdatesState current)
    {
        // Same status: only the checking placeholder is removed, so a message such as the
        // confirmation notice stays visible.
        if (previous is not null && previous.Status == current.Status)
        {
            if (_notice == "Checking email update preference…") _notice = null;
            return;
        }
        if (previous?.Status == AccountEmailUpdatesStatus.ConfirmationPending &&
            current.Status == AccountEmailUpdatesStatus.Subscribed)
        {
            _notice = null;
            _noticeSuccess = true;
            return;
        }
        // Leaving a subscribed or pending state for unsubscribed shows the same message
        // UpdateAsync uses, so an unsubscribe made elsewhere reads alike.
        if (previous?.Status is AccountEmailUpdatesStatus.Subscribed or AccountEmailUpdatesStatus.ConfirmationPending &&
            current.Status == AccountEmailUpdatesStatus.Unsubscribed)
        {
            _notice = "Unsubscribed. Account emails are not affected.";
            _noticeSuccess = false;
            return;
        }
        _notice = null;
        _noticeSuccess = false;
    }

    void Reset()
    {
        // Bumping the generation makes every request already running drop its result.
        _generation++;
        _started = false;
        _known = false;
        _busy = false;
        _windowDeactivated = false;
        _state = null;
        _errorCode = null;
        _notice = null;
        _noticeSuccess = false;
        // Reset does not render; the checkbox is cleared here, and callers render afterwards when
        // they need the rest of the view updated.
        EmailUpdatesCheckBox.IsChecked = false;
    }

    static void SetEnabled(Control control, bool enabled)
    {
        // Disabled controls are also dimmed to 0.55 opacity, and restored to full opacity when
        // enabled.
        control.IsEnabled = enabled;
        control.Opacity = enabled ? 1 : 0.55;
    }
}
