using Microsoft.UI.Dispatching;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Account;
using Dalrenor.Core.Generation;
using Dalrenor.Environments;

namespace Dalrenor.App.Services;

/// <summary>
/// The signed-in account within this process: restores from the DPAPI vault on launch,
/// keeps the access token fresh, holds the live balance. UI reads it; nothing else
/// touches tokens.
///
/// Threading rule: the loopback callback arrives on a background thread, but
/// <see cref="Changed"/> is raised on the UI dispatcher — subscribers may touch XAML
/// without marshalling. <see cref="CancelSignIn"/> is deliberately callable from any
/// thread (ESC is handled on the UI thread anyway, but sign-in teardown must not depend
/// on which one).
/// </summary>
public sealed class AccountSessionService : IAccountSessionSource
{
    private const string ProjectChangedDuringSignInMessage =
        "The development backend changed during sign-in, so the session was not kept. Sign in again.";

    public static AccountSessionService Current { get; } = new();

    private readonly IAccountTokenStore _store;
    private readonly ISignupVerifierStore _pendingVerifier;
    private readonly object _gate = new();
    private readonly GoogleSignInFlow _flow = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private DispatcherQueue? _dispatcher;
    private DispatcherQueueTimer? _refreshTimer;

    // _gate.
    private AccountTokenBundle? _bundle;
    private string? _bundleOrigin;
    private CreditBalance? _balance;
    private string? _balanceError;
    private CancellationTokenSource? _signInCts;
    private LoopbackCallbackServer? _loopback;
    private string? _signupVerifier;
    private string? _signupGrant;
    private CancellationTokenSource? _bootstrapRetry;
    private string? _bootstrapRetryUser;

    // Hosted event tickles. Everything here runs on the UI dispatcher.
    private AccountEventsClient? _events;
    private string? _eventsKey;     // user id + events URL; the socket is rebuilt when this changes.
    private string? _eventsToken;
    private bool _stopped;
    // _gate. True once the connection signalled a terminal failure.
    private bool _accountSuspended;
    private bool _tickleRefreshRunning;
    private bool _tickleRefreshQueued;

    public AccountSessionService(IAccountTokenStore? store = null, ISignupVerifierStore? pendingVerifier = null)
    {
        // Both vaults are keyed on the project currently configured.
        _store = store ?? new DpapiAccountStore(() =>
        {
            var backend = HostedEndpoints.Current;
            return backend.AuthConfigured ? backend.SupabaseUrl : null;
        }, null);
        _pendingVerifier = pendingVerifier ?? new DpapiSignupVerifierStore(() => ProjectUrl(HostedEndpoints.Current));
    }

    public bool IsSignedIn
    {
        get { lock (_gate) return _bundle is { AccessToken.Length: > 0, UserId.Length: > 0 }; }
    }

    public string? UserId { get { lock (_gate) return _bundle?.UserId; } }
    public string? Email { get { lock (_gate) return _bundle?.Email; } }

    /// <summary>The current login token, or null when signed out.</summary>
    public string? AccessToken =>
        BundleFor(HostedEndpoints.Current)?.AccessToken;

    /// <summary>
    /// Display name from Google. Never identity — two Google accounts can present the
    /// same name — and never sent to the gateway.
    /// </summary>
    public string? DisplayName { get { lock (_gate) return _bundle?.DisplayName; } }

    /// <summary>Picture URL from Google. Untrusted.</summary>
    public string? AvatarUrl { get { lock (_gate) return _bundle?.AvatarUrl; } }

    public CreditBalance? Balance { get { lock (_gate) return _balance; } }
    public string? BalanceError { get { lock (_gate) return _balanceError; } }
    public bool SignInInProgress { get; private set; }

    /// <summary>The first credit-account creation's grant, once known.</summary>
    public string? SignupGrant { get { lock (_gate) return _signupGrant; } }

    /// <summary>Whether the authenticated event connection is up.</summary>
    public bool PushLive
    {
        get
        {
            var state = _events?.State;

            return state is AccountEventsState.Live;
        }
    }

    /// <summary>A terminal account condition has been reported by the event tickle connection.</summary>
    public bool AccountSuspended
    {
        get { lock (_gate) return _accountSuspended; }
    }

    /// <summary>
    /// Fires for every state change: sign-in progress, tokens, balance. Subscribers must
    /// detach when they unload — this object outlives every window.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Hosted credit or job activity was tickled. Fires on the UI dispatcher.
    /// </summary>
    public event EventHandler<AccountEventsTickle>? AccountTickled;

    /// <summary>
    /// Adopts whatever the vault holds and starts the background refresh. Runs on the
    /// UI thread: <see cref="Changed"/> is raised from here, and the UI dispatcher is
    /// resolved now.
    /// </summary>
    public void Start()
    {
        // Publish the hosted HTTP door first: generation reads it before the restore
        // below finishes, and a null door would misclassify a restored account as
        // local-only.
        HostedRuntime.Session = this;
        // Captured on the first call only, so Start must run on the UI thread for Changed and
        // SyncEvents to marshal correctly.
        _dispatcher ??= DispatcherQueue.GetForCurrentThread();

        _ = RestoreAsync();

        // The timer is created once. Each tick also resyncs the socket in case the configured
        // backend changed without any state change.
        if (_refreshTimer is null && _dispatcher is { } dispatcher)
        {
            _refreshTimer = dispatcher.CreateTimer();
            _refreshTimer.Interval = TimeSpan.FromSeconds(30);
            _refreshTimer.Tick += async (_, _) =>
            {
                try { await RefreshIfNeededAsync(_lifetime.Token); }
                catch (Exception) { /* A refresh that failed is surfaced where it is about to be needed. */ }
                SyncEvents();
            };
            _refreshTimer.Start();
        }
    }

    public void Stop()
    {
        _refreshTimer?.Stop();
        lock (_gate)
        {
            _stopped = true;
            StopBootstrapRetryLocked();
        }
        // Cancelling the lifetime token ends any pending refresh or tickle read. SyncEvents then
        // closes the socket because _stopped is set.
        _lifetime.Cancel();
        CancelSignIn();
        SyncEvents();
    }

    /// <summary>Load the stored bundle, refresh it if needed, then warm the balance.</summary>
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        // The project the bundle beneath us belongs to.
        var project = AccountStoreKey.Origin(ProjectUrl(HostedEndpoints.Current));
        AccountTokenBundle? stored;
        // The load happens under _gate so it cannot interleave with a save or clear from a
        // concurrent sign-in or refresh.
        lock (_gate) stored = _store.Load();

        // No bundle, or a configuration we cannot prove; no refresh will run either.
        if (stored is null || project == null)
        {
            RaiseChanged();
            return;
        }

        // The bundle is adopted before the refresh, so the UI shows a signed-in state at once. The
        // refresh then replaces or drops it.
        Apply(stored, project);

        await RefreshIfNeededAsync(cancellationToken).ConfigureAwait(true);
        await RestoreProfileAsync(cancellationToken).ConfigureAwait(true);
        await RefreshBalanceAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Name and picture are loaded independently: a credits-only grant or account
    /// creation supplies no profile, and those must still restore.
    /// </summary>
    private async Task RestoreProfileAsync(CancellationToken cancellationToken)
    {
        var bundle = BundleFor(HostedEndpoints.Current);
        if (bundle is null) return;

        // Only an existing account's profile comes back.
        var profile = await AccountIdentity.RestoreAsync(bundle, AccessToken, HttpProfileSource.Shared, cancellationToken).ConfigureAwait(true);
        if (profile is not { } identity) return;

        lock (_gate)
        {
            // Discard a profile that belongs to a signed-out or different account.
            if (!ReferenceEquals(_bundle, bundle) || !string.Equals(_bundle?.UserId, bundle.UserId, StringComparison.Ordinal))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(identity.DisplayName))
            {
                bundle.DisplayName = identity.DisplayName;
            }
            if (!string.IsNullOrWhiteSpace(identity.AvatarUrl))
            {
                bundle.AvatarUrl = identity.AvatarUrl;
            }
        }

        RaiseChanged();
    }

    /// <summary>Loopback Google sign-in through the system browser.</summary>
    public async Task<SignInOutcome> SignInWithGoogleAsync(IProgress<string>? status = null,
        CancellationToken cancellationToken = default)
    {
        // A second press, or sign-in while signed in, replaces the attempt rather than
        // waiting behind it.
        CancelSignIn();

        // Listen before the browser goes out. The redirect target is whatever the
        // backend document names; nothing here invents or owns it.
        var initialBackend = HostedEndpoints.Current;
        // Nothing listens or opens a browser until the backend has a project URL and a loopback
        // redirect that parse.
        if (!initialBackend.AuthConfigured) return new(SignInOutcomeKind.Rejected, null, HostedEndpoints.NotConfiguredMessage);
        var projectUrl = AccountStoreKey.Origin(initialBackend.SupabaseUrl);
        if (projectUrl is null) return new(SignInOutcomeKind.Rejected, null, HostedEndpoints.NotConfiguredMessage);

        var redirect = initialBackend.RedirectUri;
        if (!HostedEndpoints.TryParseLoopbackRedirect(redirect, out var port, out var path))
        {
            return new(SignInOutcomeKind.Rejected, null,
                "The redirect URI must be a query-free http://127.0.0.1 loopback URL.");
        }

        LoopbackCallbackServer loopback;
        try
        {
            loopback = new LoopbackCallbackServer(port);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException)
        {
            return new(SignInOutcomeKind.Unknown, null, $"Could not listen on 127.0.0.1:{port}.");
        }

        // Linked to the caller's token, so either CancelSignIn or the caller can abort the browser
        // wait.
        _signInCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _signInCts.Token;
        _loopback = loopback;
        SignInInProgress = true;
        RaiseChanged();

        try
        {
            var intent = _flow.Begin(redirect, GoogleSignInFlow.Lifetime);
            var client = new SupabaseAuthClient(initialBackend.SupabaseUrl, initialBackend.AnonKey);

            // A configured URL of ours, or the provider's own authorization endpoint.
            // Either way there is nothing of Google's sign-in page in this process.
            var target = initialBackend.AccountsConfigured
                ? GoogleSignInFlow.StartPageUrl(initialBackend.AccountsUrl, intent.Challenge, redirect)
                : null;
            target ??= client.AuthorizeUrl(intent.Challenge, redirect, "email profile");

            status?.Report("Waiting for Google in the browser…");
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });

            var callback = await loopback.WaitAsync(path, GoogleSignInFlow.Lifetime, ct).ConfigureAwait(true);
            var outcome = await _flow.CompleteAsync(callback, client, ct).ConfigureAwait(true);

            if (outcome.Kind == SignInOutcomeKind.Exchanged && outcome.Session is { } session)
            {
                // A session issued by one project is kept only while that project is
                // still the one configured.
                var nowProject = ProjectUrl(HostedEndpoints.Current);
                // The backend can be reconfigured while the browser is open. A session from the
                // old project is then discarded and never reaches the vault.
                if (!AccountStoreKey.SameProject(projectUrl, nowProject))
                {
                    return new(SignInOutcomeKind.Rejected, null,
                        ProjectChangedDuringSignInMessage);
                }

                // The session is saved to the vault before Apply. Apply reads the pending-verifier
                // store, and the next refresh expects the stored bundle.
                _store.Save(session);
                Apply(session, projectUrl, intent.Verifier);
                await RefreshBalanceAsync(ct).ConfigureAwait(true);
            }

            return outcome.Kind == SignInOutcomeKind.Exchanged ? outcome : new(outcome.Kind, null, DescribeSignIn(outcome, callback));
        }
        catch (OperationCanceledException)
        {
            _flow.Cancel();
            return new(SignInOutcomeKind.Cancelled, null, "cancelled");
        }
        finally
        {
            SignInInProgress = false;
            loopback.Dispose();

            // A newer sign-in may already have installed its own listener. Only this attempt's
            // listener is cleared from the field.
            if (ReferenceEquals(_loopback, loopback))
            {
                _loopback = null;
            }

            RaiseChanged();
        }
    }

    /// <summary>ESC, or a fresh sign-in, wants this gone immediately.</summary>
    public void CancelSignIn()
    {
        _flow.Cancel();
        // Cancel can race a concurrent dispose from another sign-in. Any exception is ignored so
        // teardown always completes.
        try { _signInCts?.Cancel(); } catch { }
        _signInCts?.Dispose();
        _signInCts = null;
        _loopback?.Dispose();
        _loopback = null;
        SignInInProgress = false;
        RaiseChanged();
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        CancelSignIn();

        var backend = HostedEndpoints.Current;
        var bundle = BundleFor(backend, out var dropped);
        // If the bundle was just dropped for a project mismatch, there is nothing valid left to
        // revoke or clear.
        if (dropped) return;

        // Revoke with the session token before clearing: once the vault is empty there
        // is nothing left to revoke. Best effort — a clean local sign-out must not
        // hinge on the network being up.
        var access = bundle?.AccessToken;
        if (!string.IsNullOrWhiteSpace(access) && backend.AuthConfigured)
        {
            try
            {
                await new SupabaseAuthClient(backend.SupabaseUrl, backend.AnonKey)
                    .LogoutAsync(access, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* revocation is optional */ }
        }

        // Clear the vaults only while the project this sign-out addressed is still the
        // one configured.
        var project = AccountStoreKey.Origin(ProjectUrl(backend));
        // The backend may change during the logout call. In that case the vaults now belong to
        // another project and are left alone, though memory is still cleared.
        var clearStored = AccountStoreKey.SameProject(project, ProjectUrl(HostedEndpoints.Current));
        lock (_gate)
        {
            if (clearStored)
            {
                _store.Clear();
                _pendingVerifier.Clear();
            }

            DropLocked();
        }

        RaiseChanged();
    }

    public async Task RefreshBalanceAsync(CancellationToken cancellationToken = default)
    {
        await RefreshIfNeededAsync(cancellationToken).ConfigureAwait(true);

        var backend = HostedEndpoints.Current;
        var signedIn = BundleFor(backend);
        var token = signedIn?.AccessToken;

        if (string.IsNullOrWhiteSpace(token))
        {
            lock (_gate) { _balance = null; _balanceError = null; }
            RaiseChanged();
            return;
        }

        // A balance read is a server-side write — it provisions and seeds the account.
        // Gated where it is run, not only where it is scheduled.
        if (!backend.AuthConfigured)
        {
            lock (_gate) { _balance = null; _balanceError = HostedEndpoints.NotConfiguredMessage; }
            RaiseChanged();
            return;
        }

        // The project this read addresses, so the result can be discarded if the
        // backend changes underneath it.
        var origin = AccountStoreKey.Origin(backend.SupabaseUrl);

        CreditBalance? balance = null;
        string? error = null;

        // A verifier belongs to the session that produced it.
        string? verifier = null;
        string? verifierOrigin = null;
        lock (_gate)
        {
            // The in-memory verifier is cleared before any network call. A later balance read for
            // the same session therefore cannot present it twice, even if this one fails.
            if (backend.GatewayConfigured && SameAccount(_bundle, signedIn)
                && _signupVerifier is { } owned)
            {
                // One use either way: it belongs to creation, and a token that comes
                // back later must not present it again.
                _signupVerifier = null;
                var persistedVerifier = _pendingVerifier.Load();
                // The persisted copy must match exactly and still belong to this user and origin.
                // Otherwise both copies are discarded and the read falls through to a plain
                // balance read.
                if (persistedVerifier is { } persisted
                    && string.Equals(persisted.Verifier, owned, StringComparison.Ordinal)
                    && SignupVerifierRules.Belongs(persisted, signedIn!.UserId, _bundleOrigin,
                        DateTimeOffset.UtcNow))
                {
                    verifier = owned;
                    verifierOrigin = _bundleOrigin;
                }
                else
                {
                    ForgetPendingVerifierLocked(owned);
                }
            }
        }

        try
        {
            var client = new CreditBalanceClient(backend.SupabaseUrl, backend.AnonKey);

            if (verifier is not null)
            {
                AccountBootstrap bootstrap;
                try
                {
                    // The bootstrap call gets its own, shorter timeout.
                    var recoveryClient = new CreditBalanceClient(
                        backend.SupabaseUrl,
                        backend.AnonKey,
                        new HttpClient { Timeout = SignupVerifierRules.BootstrapTimeout });

                    bootstrap = await recoveryClient.BootstrapSignInAsync(
                        backend.GatewayUrl, token, verifier, cancellationToken).ConfigureAwait(true);
                }
                catch (Exception recoveryFailure)
                {
                    var keepForRetry = false;
                    lock (_gate)
                    {
                        // Failures that cannot be answered later end the signup attempt for good.
                        // Retryable ones restore the verifier, but only if the account, origin and
                        // persisted copy are all unchanged.
                        if (!SignupVerifierRules.MayAnswerLater(recoveryFailure))
                        {
                            ForgetPendingVerifierLocked(verifier);
                        }
                        else if (SameAccount(_bundle, signedIn)
                            && _signupVerifier is null
                            && string.Equals(_bundleOrigin, verifierOrigin, StringComparison.Ordinal)
                            && string.Equals(_pendingVerifier.Load()?.Verifier, verifier,
                                StringComparison.Ordinal))
                        {
                            _signupVerifier = verifier;
                            keepForRetry = true;
                        }
                    }
                    if (keepForRetry) StartBootstrapRetry(signedIn!);
                    // Rethrown so the outer catch turns the failure into _balanceError, even when
                    // a retry has been scheduled.
                    throw;
                }

                balance = bootstrap.Balance;
                lock (_gate)
                {
                    // The grant is recorded only for the account that started the bootstrap. If
                    // the user switched meanwhile, the persisted verifier is left for its owner.
                    if (SameAccount(_bundle, signedIn))
                    {
                        _signupGrant = bootstrap.SignupGrant;
                        ForgetPendingVerifierLocked(verifier);
                    }
                }
            }
            else
            {
                balance = await client.ReadAsync(token, cancellationToken).ConfigureAwait(true);
                // A missing row with a gateway configured leads to a bootstrap call, which creates
                // the credit account.
                if (balance is null && backend.GatewayConfigured)
                {
                    balance = await client.BootstrapAsync(backend.GatewayUrl, token, cancellationToken).ConfigureAwait(true);
                }
            }

            // The issuer's answer that there is no row. Not an error, and the message
            // is copy rather than an exception class name.
            error = balance is null ? "No hosted credit account yet. Hosted generation is optional." : null;
        }
        catch (Exception ex)
        {
            balance = null;
            error = HostedApiErrors.Describe(ex);
        }

        lock (_gate)
        {
            // Discard it if the account or the backend changed mid-flight — otherwise the
            // balance of a signed-out (or another) account paints over this one.
            if (SameAccount(_bundle, signedIn) && string.Equals(_bundleOrigin, origin, StringComparison.Ordinal))
            {
                _balance = balance;
                _balanceError = error;
            }
        }

        RaiseChanged();
    }

    private async Task RefreshIfNeededAsync(CancellationToken cancellationToken)
    {
        // Serialises refreshes so the single-use refresh token is never spent twice by the timer,
        // restore and balance reads running at once.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try { await RefreshIfNeededCoreAsync(cancellationToken).ConfigureAwait(true); }
        finally { _refreshGate.Release(); }
    }

    private async Task RefreshIfNeededCoreAsync(CancellationToken cancellationToken)
    {
        var backend = HostedEndpoints.Current;

        var bundle = BundleFor(backend);
        if (bundle is null || string.IsNullOrWhiteSpace(bundle.RefreshToken)) return;

        // Refreshes only within 60 seconds of expiry. For example, a token expiring at 12:00:00 is
        // left alone until 11:59:00. A bundle with no expiry is refreshed on every call.
        if (bundle.AccessExpiresAt is { } exp && exp - TimeSpan.FromSeconds(60) > DateTimeOffset.UtcNow) return;
        if (!backend.AuthConfigured) return;

        var project = AccountStoreKey.Origin(backend.SupabaseUrl);
        var outcome = await new SupabaseAuthClient(backend.SupabaseUrl, backend.AnonKey)
            .RefreshAsync(bundle.RefreshToken!, cancellationToken).ConfigureAwait(true);

        // Persist only if the project has not changed underneath us — a token issued by
        // one project is never stored against another.
        var projectNow = ProjectUrl(HostedEndpoints.Current);
        var sameProjectNow = AccountStoreKey.SameProject(project, projectNow);

        var changed = false;
        lock (_gate)
        {
            // Has anything else replaced the bundle while the refresh was in flight?
            // Then this result must not clobber it, nor drop the new one.
            if (!ReferenceEquals(_bundle, bundle)) return;

            // This check comes before the outcome check, so a project switch drops the account
            // even when the refresh itself succeeded.
            if (!sameProjectNow)
            {
                // The credential belongs to the project it was issued by, not this one.
                DropLocked();
                changed = true;
            }
            else if (outcome.Kind == SignInOutcomeKind.Exchanged && outcome.Session is { } fresh)
            {
                _store.Save(fresh);
                _bundle = fresh;
                changed = true;
            }
            else if (outcome.Kind is SignInOutcomeKind.Rejected or SignInOutcomeKind.Expired)
            {
                _store.Clear();
                _pendingVerifier.Clear();
                DropLocked();
                _balanceError = "Sign in again.";
                changed = true;
            }
            // Any other outcome leaves the stored bundle for a later retry; the old
            // access token stays as an optimistic hint.
        }

        if (changed) RaiseChanged();
    }

    // ---- invariants --------------------------------------------------------

    /// <summary>
    /// The identity this process's vault belongs to, or null when there cannot be one.
    /// Every method that reads or writes the vault goes through here.
    /// </summary>
    private static string? ProjectUrl(HostedBackend backend)
        => backend.AuthConfigured ? backend.SupabaseUrl : null;

    private AccountTokenBundle? BundleFor(HostedBackend backend) => BundleFor(backend, out _);

    /// <summary>
    /// The bundle, but only while the project that vouches for it is still the one
    /// configured. Otherwise it is dropped, and the account goes signed out — whether
    /// the project was turned off (<c>ProjectUrl</c> null) or changed to another
    /// (<c>SameProject</c> false). A bundle that outlives its project would otherwise
    /// show a signed-in state whose next refresh unavoidably fails, which is worse than
    /// being signed out.
    /// </summary>
    private AccountTokenBundle? BundleFor(HostedBackend backend, out bool dropped)
    {
        var project = ProjectUrl(backend);
        dropped = false;

        AccountTokenBundle? bundle;
        lock (_gate)
        {
            bundle = _bundle;
            // A bundle is kept only while its recorded origin matches the project configured now.
            // If the project is switched off, ProjectUrl returns null and the bundle is dropped at
            // the next read.
            if (bundle is not null && !AccountStoreKey.SameProject(_bundleOrigin, project))
            {
                DropLocked();
                bundle = null;
                dropped = true;
            }
        }

        // BundleFor can run on a background thread, so the drop is announced through the
        // dispatcher rather than raised inline.
        if (dropped) RaiseChangedOnUi();
        return bundle;
    }

    /// <summary>Both bundles exist and name the same user.</summary>
    private static bool SameAccount(AccountTokenBundle? current, AccountTokenBundle? other)
        => current is not null && other is not null
           && string.Equals(current.UserId, other.UserId, StringComparison.Ordinal);

    private void DropLocked()
    {
        _bundle = null;
        _bundleOrigin = null;
        _balance = null;
        _balanceError = null;
        _signupVerifier = null;
        _signupGrant = null;
        StopBootstrapRetryLocked();
    }

    private void Apply(AccountTokenBundle bundle, string? origin, string? signupVerifier = null)
    {
        lock (_gate)
        {
            _bundle = bundle;
            _bundleOrigin = origin;

            // A fresh bundle is a fresh account state.
            _accountSuspended = false;

            // A supplied verifier is the signup that issued this bundle. Otherwise keep
            // a stored one only while it still belongs to this exact account and project.
            var now = DateTimeOffset.UtcNow;
            // A verifier from this sign-in is persisted immediately, so a crash before the
            // bootstrap completes can resume it at the next launch.
            if (signupVerifier is not null)
            {
                _pendingVerifier.Save(new PendingSignupVerifier(
                    bundle.UserId, origin!, signupVerifier, now));
            }
            else
            {
                var persisted = _pendingVerifier.Load();
                // Only a stored verifier for this same origin that no longer belongs here is
                // cleared. One from another project is left untouched.
                if (persisted is { } p
                    && string.Equals(p.Origin, origin, StringComparison.Ordinal)
                    && !SignupVerifierRules.Belongs(p, bundle.UserId, origin, now))
                {
                    _pendingVerifier.Clear();
                }
            }
            _signupVerifier = signupVerifier
                ?? (_pendingVerifier.Load() is { } matching
                    && SignupVerifierRules.Belongs(matching, bundle.UserId, origin, now)
                        ? matching.Verifier
                        : null);
            _signupGrant = null;
            // A retry loop for a different user is stopped. A loop for the same user survives a
            // token refresh.
            if (_bootstrapRetryUser is not null
                && !string.Equals(_bootstrapRetryUser, bundle.UserId, StringComparison.Ordinal))
            {
                StopBootstrapRetryLocked();
            }
        }

        RaiseChanged();
    }

    private void ForgetPendingVerifierLocked(string verifier)
    {
        if (string.Equals(_pendingVerifier.Load()?.Verifier, verifier, StringComparison.Ordinal))
        {
            _pendingVerifier.Clear();
        }
    }

    private void StartBootstrapRetry(AccountTokenBundle session)
    {
        CancellationTokenSource loop;
        CancellationToken token;
        lock (_gate)
        {
            // A retry is never started after Stop, and never twice for the same user.
            if (_stopped || _lifetime.IsCancellationRequested || !SameAccount(_bundle, session)
                || string.Equals(_bootstrapRetryUser, session.UserId, StringComparison.Ordinal))
            {
                return;
            }
            StopBootstrapRetryLocked();
            loop = new CancellationTokenSource();
            token = loop.Token;
            _bootstrapRetry = loop;
            _bootstrapRetryUser = session.UserId;
        }
        _ = RetryBootstrapAsync(session, loop, token);
    }

    private async Task RetryBootstrapAsync(AccountTokenBundle session, CancellationTokenSource loop,
        CancellationToken token)
    {
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                // The delay comes first, so the first retry waits RetryGap(0) after the failure
                // that scheduled it.
                await Task.Delay(SignupVerifierRules.RetryGap(attempt), token).ConfigureAwait(true);
                lock (_gate)
                {
                    // Each pass rechecks ownership and the retry window, so the loop ends on its
                    // own once the verifier is consumed, expires or changes owner.
                    if (!SameAccount(_bundle, session)
                        || _pendingVerifier.Load() is not { } p
                        || !SignupVerifierRules.Belongs(p, session.UserId, _bundleOrigin,
                            DateTimeOffset.UtcNow)
                        || !SignupVerifierRules.Retrying(p, DateTimeOffset.UtcNow))
                    {
                        return;
                    }
                }
                try { await RefreshBalanceAsync(token).ConfigureAwait(true); }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                {
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_gate)
            {
                // A newer loop may already own the fields. In that case they are left alone, and
                // this loop's source is not disposed here because StopBootstrapRetryLocked already
                // did.
                if (ReferenceEquals(_bootstrapRetry, loop))
                {
                    _bootstrapRetry = null;
                    _bootstrapRetryUser = null;
                }
                else { loop = null!; }
            }
            loop?.Dispose();
        }
    }

    private void StopBootstrapRetryLocked()
    {
        var retry = _bootstrapRetry;
        _bootstrapRetry = null;
        _bootstrapRetryUser = null;
        if (retry is null) return;
        retry.Cancel();
        retry.Dispose();
    }

    private void RaiseChanged()
    {
        // Keep the hosted event connection in step with every state change, including
        // restore, refresh success/failure, sign-out and origin invalidation.
        SyncEvents();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---- hosted events -----------------------------------------------------

    /// <summary>
    /// Brings the background socket in line with the current state. UI thread only, which
    /// is what makes the close-then-open order below enough to keep one instance per user.
    /// </summary>
    private void SyncEvents()
    {
        // Changes can be raised from background threads. The work is re-posted so socket state is
        // touched only on the UI thread.
        if (_dispatcher is { } dispatcher && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(SyncEvents);
            return;
        }

        // HostedEndpoints.Current, not the vault read: the socket must follow the
        // configured backend.
        var backend = HostedEndpoints.Current;

        string? key = null;
        string? token = null;
        lock (_gate)
        {
            if (!_stopped && !_accountSuspended && _bundle is { UserId.Length: > 0 } bundle
                && backend.EventsConfigured
                && AccountStoreKey.SameProject(_bundleOrigin, ProjectUrl(backend)))
            {
                key = bundle.UserId + " " + backend.EventsUrl;
                token = bundle.AccessToken;
            }
        }

        // The key combines user and events URL. A new token alone keeps the socket and is handed
        // to it, while a new user or URL rebuilds it.
        if (key == _eventsKey)
        {
            // Same connection, possibly a fresh token. A token left over from before
            // sign-out must not be what the next reconnect would offer.
            if (_events is { } kept && token != _eventsToken)
            {
                _eventsToken = token;
                kept.TokenChanged();
            }
            return;
        }

        if (_events is { } previous)
        {
            previous.Tickled -= OnTickled;
            previous.StateChanged -= OnEventsState;
            // Not awaited.
            previous.StopAsync();
            // The push flag is cleared with the old socket so job watchers fall back to polling
            // until the new one reports Connected.
            Dalrenor.Core.Generation.HostedJobPush.Live = false;
        }

        _events = null;
        _eventsKey = key;
        _eventsToken = token;

        if (key is null || !Uri.TryCreate(backend.EventsUrl, UriKind.Absolute, out var url)) return;

        var client = new AccountEventsClient(
            url,
            () => AccessToken,
            new ClientWebSocketTransport(DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment)));
        client.Tickled += OnTickled;
        client.StateChanged += OnEventsState;
        _events = client;
        client.Start();
    }

    private void OnTickled(AccountEventsTickle tickle)
    {
        if (tickle.Jobs)
        {
            // Job watchers are woken directly from the socket thread. Balance work and the event
            // are marshalled to the UI.
            HostedWatcherRegistry.Shared.WakeAll();
        }

        _dispatcher?.TryEnqueue(() =>
        {
            if (tickle.Credits) { _ = RefreshBalanceForTickleAsync(); }

            AccountTickled?.Invoke(this, tickle);
        });
    }

    /// <summary>Keeps event completion honest while a quiet connection is rebuilding.</summary>
    private void OnEventsState(AccountEventsState state)
    {
        // The flag is live only when connected and the server has confirmed job events. Polling
        // fallback does not count.
        Dalrenor.Core.Generation.HostedJobPush.Live = state is AccountEventsState.Live
            && _events is { JobEventsLive: true };

        // Suspended is terminal: it marks the account suspended, and the next SyncEvents
        // tears the socket down and keeps it down until a new bundle arrives.
        if (state != AccountEventsState.Suspended) return;

        _dispatcher?.TryEnqueue(() =>
        {
            lock (_gate) _accountSuspended = true;
            RaiseChanged();
        });
    }

    /// <summary>
    /// A tickle can overlap a balance read already under way; tickles arriving meanwhile
    /// are folded into one more read.
    /// </summary>
    private async Task RefreshBalanceForTickleAsync()
    {
        // The flags are safe without a lock because this runs only on the UI dispatcher. Extra
        // tickles during a read collapse into a single follow-up read.
        if (_tickleRefreshRunning)
        {
            _tickleRefreshQueued = true;
            return;
        }

        _tickleRefreshRunning = true;
        try
        {
            var continueRefresh = true;
            while (continueRefresh)
            {
                _tickleRefreshQueued = false;
                try { await RefreshBalanceAsync(_lifetime.Token).ConfigureAwait(true); }
                catch (Exception)
                {
                }
                // Loops again only if a tickle arrived during the read and the service has not
                // been stopped.
                continueRefresh = _tickleRefreshQueued && !_lifetime.IsCancellationRequested;
            }
        }
        finally { _tickleRefreshRunning = false; }
    }

    private void RaiseChangedOnUi()
    {
        // CancelSignIn() is safe off-thread; an invalidation discovered there must not
        // raise Changed off-thread either.
        if (_dispatcher is { } dispatcher && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(RaiseChanged);
        }
        else
        {
            RaiseChanged();
        }
    }

    private static string DescribeSignIn(SignInOutcome outcome, CallbackResult callback)
    {
        // The host's single user sentence wins over anything below — it is the one
        // place that knows which words are safe to show. Known internal codes are
        // translated instead.
        if (!string.IsNullOrWhiteSpace(outcome.Detail) && outcome.Detail is not (
            "no_intent" or "cancelled" or "replay" or "expired" or "auth_code_rejected"
            or "auth_transport_lost" or "auth_unavailable" or "no_session"
            or "missing_code" or "provider_error"))
        {
            return outcome.Detail;
        }

        return outcome.Kind switch
        {
            SignInOutcomeKind.Cancelled    => "Sign-in cancelled.",
            SignInOutcomeKind.Expired     => "Sign-in timed out. The Google redirect URI may not be allowlisted yet.",
            SignInOutcomeKind.Replay     => "That sign-in link was already used.",
            SignInOutcomeKind.Rejected       => "Google sign-in did not complete.",
            _ => "Sign-in did not complete.",
        };
    }
}
