/*
 * Drives the account settings surface: Google sign-in, the credit balance, plan and credit-pack
 * purchases through Stripe, and a one-time email-updates prompt after a fresh sign-in. Render
 * redraws everything from AccountSessionService.Current plus this control's billing fields, and it
 * hands off to RenderBilling, RenderTopUp and RenderFirstSignInUpdates. Billing data arrives
 * through LoadBillingAsync and QuietRefreshAsync. Each async billing step captures
 * _billingGeneration, so a reload or ResetBilling (on sign-out or unload) makes late answers drop.
 * A checkout or portal visit sets _awaitingReturn. Window activation and credit pushes then start
 * or hurry WatchGrantAsync, which keeps reading until ShowCheckoutUpdate reports the result or its
 * schedule runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Controls.Shared;
using Dalrenor.App.Services;
using Dalrenor.App.Theme;
using Dalrenor.Core.Account;
using Dalrenor.Core.Generation;
using Dalrenor.Environments;

namespace Dalrenor.App.Controls;

/// <summary>
/// The Settings → Account surface: sign in with Google; generation spends
/// Dalrenor credits on the hosted backend.
/// </summary>
public sealed partial class AccountControl : UserControl
{
    /// <summary>
    /// Whether the heading is shown.
    /// </summary>
    public bool ShowHeading
    {
        // No backing field: the getter reads HeadingText's current visibility, so it reflects
        // whatever state the element is in, not only what this setter last wrote.
        get => HeadingText.Visibility == Visibility.Visible;
        set => HeadingText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Busy feedback waits before it draws: a request that resolves in a
    /// moment must not flash a spinner over the whole control.
    /// </summary>
    private DispatcherQueueTimer? _busyDelay;

    /// <summary>
    /// True while a foreground request runs. The purchase and join handlers refuse to start a
    /// second request while it is set, and FillPlanCards folds it into its stamp so the card
    /// buttons rebuild when it flips.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Keeps StartBillingLoad from launching a second load. It is cleared when a load cannot start
    /// for lack of a token, on ResetBilling, and just before a forced reload.
    /// </summary>
    private bool _billingStarted;
    /// <summary>
    /// Set once a load's result has been applied for the current generation. Until then the plan
    /// line reads "Loading your plan…", the top-up pane stays hidden, and OnSessionChanged may
    /// start a load.
    /// </summary>
    private bool _billingKnown;
    /// <summary>
    /// Set only by ChoosePlan_Click, so the plan cards stay hidden until the user asks for them. It
    /// is cleared again after an already_subscribed answer.
    /// </summary>
    private bool _plansShown;

    /// <summary>A checkout or the portal is out in the browser.</summary>
    private bool _awaitingReturn;

    /// <summary>The window deactivated while the return is awaited — we are away.</summary>
    private bool _leftForBilling;

    /// <summary>
    /// A plan checkout, not a credit pack, is out in the browser. ShowCheckoutUpdate only compares
    /// the subscription and balance against _balanceBeforeGrant while this is set.
    /// </summary>
    private bool _checkoutPending;

    /// <summary>
    /// HookWindow only adds or removes the Activated handler when this flag disagrees with the
    /// request, so repeated Loaded/Unloaded pairs never stack handlers.
    /// </summary>
    private bool _windowHooked;

    /// <summary>
    /// Bumped whenever billing state is reset or reloaded, so answers that
    /// arrive for an earlier session are dropped.
    /// </summary>
    private int _billingGeneration;

    /// <summary>
    /// Plays the role of _billingGeneration for the email-updates prompt. It is bumped by each
    /// status check, each join and each reset, and replies carrying an older value are dropped.
    /// </summary>
    private int _updatesGeneration;
    private bool _updatesBusy;
    private bool _firstSignInPromptVisible;
    private string? _firstSignInNotice;
    private bool _firstSignInNoticeError;
    /// <summary>
    /// Balance total captured when a checkout opens. It is the baseline HasCheckoutUpdate compares
    /// against, and it is null when the balance was unknown then or after a portal visit.
    /// </summary>
    private long? _balanceBeforeGrant;
    /// <summary>
    /// Last billing result code; null means no problem to show. It decides the notice, the retry
    /// button and whether plan cards may show. "reused" marks a reopened checkout, and
    /// "already_subscribed" and "billing_not_active" get special handling.
    /// </summary>
    private string? _billingCode;
    /// <summary>
    /// Credit-pack offer from the catalog; while null the top-up pane stays collapsed.
    /// </summary>
    private CreditPackOffer? _topUp;
    /// <summary>
    /// The offer bought in an outstanding top-up checkout. While set, the watch looks for a new
    /// grant rather than a subscription change.
    /// </summary>
    private CreditPackOffer? _pendingPack;
    /// <summary>
    /// The offer the quantity ComboBox was last filled for. FillTopUpAmounts compares against it
    /// with != to skip rebuilding the items.
    /// </summary>
    private CreditPackOffer? _topUpItemsFor;
    /// <summary>
    /// Raised while code changes the ComboBox items or selection, so TopUpAmount_SelectionChanged
    /// does not treat those changes as user choices.
    /// </summary>
    private bool _fillingTopUpAmounts;
    /// <summary>
    /// Whether the pre-purchase read of recent grants succeeded. Without it, QuietRefreshAsync
    /// skips reading recent grants altogether.
    /// </summary>
    private bool _topUpBeforeKnown;
    /// <summary>
    /// Newest top-up grant seen before the purchase; null when there was none or it was not read.
    /// </summary>
    private TopUpGrantMark? _topUpBefore;
    /// <summary>
    /// Credits the purchase should grant: offer.Credits times the quantity bought.
    /// </summary>
    private long _topUpAmount;
    private AccountSubscription? _subscription;
    /// <summary>
    /// Subscription snapshot taken when the portal or a top-up opens. After each read, the watch
    /// ends a portal visit once _subscription compares != to it.
    /// </summary>
    private AccountSubscription? _subscriptionBeforeReturn;
    /// <summary>
    /// Source for the running grant watch, or null when none runs. Cancelling it ends that watch at
    /// its next await or check.
    /// </summary>
    private CancellationTokenSource? _grantWatch;
    /// <summary>
    /// Source whose cancellation cuts the watch's current delay short. It is non-null only while
    /// the watch is actually waiting.
    /// </summary>
    private CancellationTokenSource? _tickleWait;
    /// <summary>
    /// A credit push or window return arrived since the watch's last read. The next loop turn then
    /// skips its wait, which covers tickles that land while no delay is running.
    /// </summary>
    private bool _tickledSinceRead;

    private readonly BillingClient _billing = new((HttpClient?)null);
    private readonly EmailUpdatesClient _emailUpdatesClient = new((HttpClient?)null);
    private readonly FileEmailUpdatesPromptStore _emailUpdatesPrompts = new((string?)null);
    /// <summary>
    /// Signature of the last built plan cards; an empty value forces the next FillPlanCards to
    /// rebuild.
    /// </summary>
    private string _planStamp = "";
    private IReadOnlyList<BillingPlanOffer> _plans = [];
    /// <summary>
    /// Selected pack count, counting from 1. It is clamped into 1..MaxQuantity wherever it is used,
    /// because it can outlive the offer it was chosen for.
    /// </summary>
    private int _topUpQuantity = 1;
    /// <summary>
    /// Recent top-up grants read during the watch. CreditPackOffer.ArrivedGrant compares them with
    /// _topUpBefore.
    /// </summary>
    private IReadOnlyList<TopUpGrantMark> _topUpRecent = [];

    public AccountControl()
    {
        // Render runs here, before Loaded, so the panes match the session from the first frame.
        // Session and window handlers are attached only once the control is in the tree.
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        Render();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the removals in OnUnloaded, so a control that has left the tree stops
        // reacting to the shared session.
        AccountSessionService.Current.Changed += OnSessionChanged;
        AccountSessionService.Current.AccountTickled += OnAccountTickled;
        HookWindow(on: true);
        // StartBillingLoad refuses when a load has already started, so a reload from
        // OnSessionChanged or a second Loaded does not start a parallel load.
        if (AccountSessionService.Current.IsSignedIn)
            StartBillingLoad();
        Render();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AccountSessionService.Current.Changed -= OnSessionChanged;
        AccountSessionService.Current.AccountTickled -= OnAccountTickled;
        HookWindow(on: false);
        // The reset bumps the billing generation and cancels any grant watch, so nothing keeps
        // polling after the control leaves; the next Loaded starts over.
        ResetBilling();
        ResetFirstSignInUpdates();
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // On sign-out, billing and the prompt are reset inline. Billing is reloaded only while no
        // result has been applied yet.
        if (!AccountSessionService.Current.IsSignedIn)
        {
            ResetBilling();
            ResetFirstSignInUpdates();
        }
        else if (!_billingKnown)
        {
            StartBillingLoad();
        }
        // Render is queued on the control's dispatcher rather than called directly.
        DispatcherQueue.TryEnqueue(Render);
    }

    /// <summary>A credit push: the grant watch reads now instead of waiting out its gap.</summary>
    private void OnAccountTickled(object? sender, AccountEventsTickle tickle)
    {
        // Only credit changes matter to the grant watch.
        if (!tickle.Credits)
            return;
        // The flag covers a tickle that lands while the watch is reading and has no _tickleWait to
        // cancel. The next loop turn sees the flag and reads without waiting.
        _tickledSinceRead = true;
        _tickleWait?.Cancel();
    }

    // --- Checkout return --------------------------------------------------
    // Taking a plan is a round trip out to the browser and back. The grant
    // watch starts once the window has been left and is active again (or at
    // once while the push channel is live), and reads until the update shows.

    private void HookWindow(bool on)
    {
        // With no main window nothing is hooked and _windowHooked stays false, so a later Loaded
        // tries again.
        var window = App.MainAppWindow;
        if (window is null)
            return;
        if (on && !_windowHooked)
        {
            window.Activated += OnWindowActivated;
            _windowHooked = true;
            return;
        }
        if (!on && _windowHooked)
        {
            window.Activated -= OnWindowActivated;
            _windowHooked = false;
        }
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        // Activation only matters while a checkout or the portal is out in the browser.
        if (!_awaitingReturn)
            return;

        // Losing focus is taken as the user going to the browser. With push live the watch starts
        // now, since pushes will cut its waits short. Without push, any running watch stops and
        // polling waits until the user comes back.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            _leftForBilling = true;
            if (AccountSessionService.Current.PushLive)
            {
                if (_grantWatch is null)
                    BeginGrantWatch();
                return;
            }
            _grantWatch?.Cancel();
            _grantWatch = null;
            return;
        }

        // First return after leaving: start the watch, whose first read happens at once. For
        // example, after ManageBilling_Click, deactivation sets _leftForBilling with push off;
        // reactivation then lands here.
        if (_leftForBilling && _grantWatch is null)
        {
            BeginGrantWatch();
            return;
        }

        // A later return while a watch runs acts like a push: the current wait ends and the
        // subscription and balance are read now.
        if (_grantWatch is not null)
        {
            _tickledSinceRead = true;
            _tickleWait?.Cancel();
        }
    }

    /// <summary>
    /// Recomputes every visible piece from the session and this control's fields, so callers run it
    /// after any change instead of patching single elements.
    /// </summary>
    private void Render()
    {
        var session = AccountSessionService.Current;
        bool signedIn = session.IsSignedIn;
        SignedOutPane.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPane.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        CancelSignInButton.Visibility = session.SignInInProgress ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.IsEnabled = !session.SignInInProgress && !_busy;
        ProfileAvatar.Update(session.UserId, session.DisplayName, session.Email, session.AvatarUrl);
        // Missing name or email fall back to generic labels only while signed in; signed out, both
        // lines are emptied.
        DisplayNameText.Text = signedIn ? session.DisplayName ?? "Google account" : "";
        IdentityText.Text = signedIn ? session.Email ?? "Signed in" : "";

        var backend = HostedEndpoints.Current;
        // The backend line appears only for the Development environment. The Supabase host is
        // appended when auth is configured and the URL parses as absolute.
        if (backend.Environment == DalrenorEnvironment.Development)
        {
            EnvironmentText.Text = backend.AuthConfigured && Uri.TryCreate(backend.SupabaseUrl, UriKind.Absolute, out var uri)
                ? "Development backend · " + uri.Host
                : "Development backend";
            EnvironmentText.Visibility = Visibility.Visible;
        }
        else
        {
            EnvironmentText.Visibility = Visibility.Collapsed;
        }

        SignedOutHint.Text = backend.AuthConfigured
            ? "Sign in to use your Dalrenor credits and generate media."
            : HostedEndpoints.NotConfiguredMessage;

        if (signedIn)
        {
            // Precedence for the balance line: suspension, then a loaded balance, then a balance
            // error, then the not-loaded hint.
            if (session.AccountSuspended)
            {
                BalanceText.Text = "This account is suspended. Hosted generation is off.";
                BalanceText.Foreground = AppTheme.Status.ErrorBrush;
            }
            else if (session.Balance is { } balance)
            {
                BalanceText.Text = balance.OwnerTesting
                    ? "Owner testing · development credits are supplied automatically."
                    : $"Available {balance.Available} credits · reserved {balance.Reserved} · total {balance.Total}.";
                BalanceText.Foreground = AppTheme.Text.SecondaryBrush;
            }
            else if (!string.IsNullOrWhiteSpace(session.BalanceError))
            {
                BalanceText.Text = session.BalanceError;
                // Errors mentioning a credit account, matched case-insensitively, are shown in
                // secondary text rather than error red.
                BalanceText.Foreground = session.BalanceError.Contains("credit account", StringComparison.OrdinalIgnoreCase)
                    ? AppTheme.Text.SecondaryBrush
                    : AppTheme.Status.ErrorBrush;
            }
            else
            {
                BalanceText.Text = "Balance not loaded yet.";
                BalanceText.Foreground = AppTheme.Text.TertiaryBrush;
            }

            var grant = session.SignupGrant;
            // A null note hides the grant line, and only the "applied" grant state gets the
            // success color.
            var grantNote = GoogleSignInFlow.GrantNote(grant);
            SignupGrantText.Text = grantNote ?? "";
            SignupGrantText.Foreground = grant == "applied" ? AppTheme.Status.SuccessBrush : AppTheme.Text.SecondaryBrush;
            SignupGrantText.Visibility = grantNote is null ? Visibility.Collapsed : Visibility.Visible;
            RenderBilling();
            RenderFirstSignInUpdates();
        }

        if (!session.SignInInProgress && !_busy && string.IsNullOrWhiteSpace(StatusText.Text))
            StatusText.Text = "";
    }

    private void RenderBilling()
    {
        // The server's already_subscribed answer counts as subscribed even when no current
        // subscription has been read, so the Choose button hides in both cases.
        bool subscribed = (_subscription?.IsCurrent ?? false) || _billingCode == "already_subscribed";

        if (!_billingKnown)
        {
            PlanText.Text = "Loading your plan…";
        }
        else if (_subscription is { } current)
        {
            // The offer is matched by tier key and is null when the catalog lacks that tier;
            // Summary receives it either way.
            var offer = _plans.FirstOrDefault(plan => plan.TierKey == current.TierKey);
            PlanText.Text = current.Summary(offer);
        }
        else
        {
            PlanText.Text = "No plan yet.";
        }
        PlanText.Foreground = AppTheme.Text.SecondaryBrush;

        ChoosePlanButton.Visibility = subscribed ? Visibility.Collapsed : Visibility.Visible;
        var accent = Application.Current.Resources["AccentButtonStyle"] as Style;
        // The accent style moves between the two buttons: subscribers get an accented Manage
        // button, others an accented Choose button. A null Style falls back to the default look.
        ChoosePlanButton.Style = subscribed ? null : accent;
        ManageBillingButton.Style = subscribed ? accent : null;
        SetEnabled(ChoosePlanButton, !_busy);
        SetEnabled(ManageBillingButton, !_busy);
        SetEnabled(RetryPlansButton, !_busy);

        // With no code the notice is left as is, so calm waiting or success text set through
        // ShowBilling survives later renders.
        if (!string.IsNullOrEmpty(_billingCode))
        {
            BillingNotice.Text = BillingSurfaceCopy.For(_billingCode);
            BillingNotice.Foreground = BrushFor(_billingCode);
            BillingNotice.Visibility = Visibility.Visible;
        }

        // Retry is offered for network codes and for billing_not_active.
        RetryPlansButton.Visibility = BillingSurfaceCopy.IsNetwork(_billingCode) || _billingCode == "billing_not_active"
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Plan cards need the user's request, no subscription and no billing code. The empty-state
        // line appears only when those hold and the loaded catalog had no plans.
        bool showPlans = _plansShown && !subscribed && _billingCode is null;
        PlanList.Visibility = showPlans ? Visibility.Visible : Visibility.Collapsed;
        PlansEmpty.Visibility = showPlans && _plans.Count == 0 && _billingKnown && _billingCode is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (showPlans)
            FillPlanCards();

        RenderTopUp();
    }

    private void RenderTopUp()
    {
        // Hidden until billing is known and a pack is offered. It is also hidden when the server
        // reports already_subscribed but no subscription was read, because entitlement cannot be
        // judged then.
        if (!_billingKnown
            || _topUp is not { } offer
            || (_subscription is null && _billingCode == "already_subscribed"))
        {
            TopUpPane.Visibility = Visibility.Collapsed;
            return;
        }

        // Entitled users see the price and the buy row. Others get text that differs between
        // having no plan and having a plan that does not qualify.
        bool entitled = CreditPackOffer.IsEntitled(_subscription);
        TopUpPane.Visibility = Visibility.Visible;
        TopUpBuyRow.Visibility = entitled ? Visibility.Visible : Visibility.Collapsed;
        if (entitled)
        {
            TopUpText.Text = offer.PriceLine();
            FillTopUpAmounts(offer);
            LabelBuyCredits(offer);
        }
        else
        {
            TopUpText.Text = _subscription is null
                ? "Credit packs are for subscribers. Choose a plan to buy extra credits."
                : "Credit packs need an active plan. Manage billing to bring yours up to date.";
        }
        SetEnabled(BuyCreditsButton, !_busy);
        SetEnabled(TopUpAmountBox, !_busy);
    }

    private void FillTopUpAmounts(CreditPackOffer offer)
    {
        // For example, a quantity of 8 left from an earlier offer with MaxQuantity 5 becomes 5,
        // which selects index 4 below.
        _topUpQuantity = Math.Clamp(_topUpQuantity, 1, offer.MaxQuantity);
        // Items are rebuilt only for a different offer. Item i goes at index i-1 with Tag i, which
        // is why the selection index is quantity minus one.
        if (offer != _topUpItemsFor)
        {
            _fillingTopUpAmounts = true;
            try
            {
                TopUpAmountBox.Items.Clear();
                for (int quantity = 1; quantity <= offer.MaxQuantity; quantity++)
                {
                    TopUpAmountBox.Items.Add(new ComboBoxItem
                    {
                        Content = offer.AmountLabel(quantity),
                        Tag = quantity,
                    });
                }
                _topUpItemsFor = offer;
            }
            finally
            {
                // The flag is lowered in finally so a throwing item build cannot leave selection
                // changes suppressed for good.
                _fillingTopUpAmounts = false;
            }
        }

        // The selection is only written when it differs, and the flag keeps the handler from
        // reacting to this write.
        if (TopUpAmountBox.SelectedIndex != _topUpQuantity - 1)
        {
            _fillingTopUpAmounts = true;
            TopUpAmountBox.SelectedIndex = _topUpQuantity - 1;
            _fillingTopUpAmounts = false;
        }
    }

    private void LabelBuyCredits(CreditPackOffer offer)
    {
        var label = offer.ActionLabel(_topUpQuantity);
        BuyCreditsButton.Content = label;
        // The automation name follows the visible label so screen readers announce the current
        // amount.
        AutomationProperties.SetName(BuyCreditsButton, label);
    }

    private void TopUpAmount_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores code-driven changes, items without an int tag, and the case where the offer
        // vanished.
        if (_fillingTopUpAmounts
            || TopUpAmountBox.SelectedItem is not ComboBoxItem { Tag: int quantity }
            || _topUp is not { } offer)
            return;
        _topUpQuantity = quantity;
        LabelBuyCredits(offer);
    }

    private void FillPlanCards()
    {
        // For example, plans basic at 500 and pro at 1500 while idle give
        // "basic:500|pro:1500:False". _busy is part of it because the Subscribe buttons' enabled
        // state is fixed when the cards are built.
        string stamp = string.Join("|", _plans.Select(plan => plan.TierKey + ":" + plan.UnitAmount)) + ":" + _busy;
        // The child-count check also rebuilds when the list was emptied while the stamp stayed the
        // same.
        if (stamp == _planStamp && PlanList.Children.Count == _plans.Count)
            return;

        _planStamp = stamp;
        PlanList.Children.Clear();
        foreach (var plan in _plans)
        {
            var card = new StackPanel { Spacing = Space("AppTheme.Spacing.Xs") };
            card.Children.Add(new TextBlock
            {
                Text = plan.DisplayName,
                FontSize = Font("AppTheme.FontSize.MdLg"),
                FontWeight = FontWeights.SemiBold,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            card.Children.Add(new TextBlock
            {
                Text = plan.PriceLine(),
                FontSize = Font("AppTheme.FontSize.SmMd"),
                Foreground = AppTheme.Text.SecondaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
            card.Children.Add(new TextBlock
            {
                Text = plan.CreditsLine(),
                FontSize = Font("AppTheme.FontSize.SmMd"),
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });

            var subscribe = new Button
            {
                Content = "Subscribe",
                FontSize = Font("AppTheme.FontSize.SmMd"),
                Style = Application.Current.Resources["AccentButtonStyle"] as Style,
                Tag = plan.TierKey,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Rebuilding clears the old cards, so handlers only ever sit on the current buttons.
            subscribe.Click += Subscribe_Click;
            ToolTipService.SetToolTip(subscribe, "Open Stripe checkout for " + plan.DisplayName);
            AutomationProperties.SetName(subscribe, "Subscribe to " + plan.DisplayName);
            SetEnabled(subscribe, !_busy);
            card.Children.Add(subscribe);

            PlanList.Children.Add(new Border
            {
                Background = AppTheme.Background.RaisedBrush,
                BorderBrush = AppTheme.Border.SubtleBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = Radius("AppTheme.CornerRadius.Md"),
                Padding = Pad("AppTheme.Padding.MdLgMd"),
                Child = card,
            });
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        bool freshSignIn = false;
        // Any earlier prompt check or join is superseded before this sign-in attempt starts.
        ResetFirstSignInUpdates();
        SetBusy(true, "Waiting for Google…");
        StatusText.Foreground = AppTheme.Text.TertiaryBrush;
        StatusText.Text = "Waiting for Google in the browser…";

        try
        {
            var outcome = await AccountSessionService.Current.SignInWithGoogleAsync(null);
            // Only a completed code exchange counts as a fresh sign-in; cancellations and failures
            // never trigger the email-updates offer.
            if (outcome.Kind == SignInOutcomeKind.Exchanged)
                freshSignIn = true;
            StatusText.Text = outcome.Kind switch
            {
                SignInOutcomeKind.Exchanged => "Signed in.",
                SignInOutcomeKind.Cancelled => "Sign-in cancelled.",
                _ => outcome.Detail ?? "Sign-in did not complete.",
            };
            StatusText.Foreground = outcome.Kind == SignInOutcomeKind.Exchanged
                ? AppTheme.Status.SuccessBrush
                : AppTheme.Status.ErrorBrush;
        }
        catch (Exception ex)
        {
            StatusText.Text = HostedApiErrors.Describe(ex);
            StatusText.Foreground = AppTheme.Status.ErrorBrush;
        }
        finally
        {
            SetBusy(false);
            // Billing starts whenever a session exists after the attempt, even if this attempt
            // failed but an older session is still signed in.
            if (AccountSessionService.Current.IsSignedIn)
            {
                StartBillingLoad();
                if (freshSignIn)
                    _ = CheckAndOfferFirstSignInUpdatesAsync();
            }
            Render();
        }
    }

    private void CancelSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Busy ends at once without waiting for the pending SignIn_Click. That handler's finally
        // still runs later and renders again.
        AccountSessionService.Current.CancelSignIn();
        StatusText.Text = "Sign-in cancelled.";
        StatusText.Foreground = AppTheme.Text.TertiaryBrush;
        SetBusy(false);
        Render();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Refreshing balance…");
        try
        {
            // Refreshes the balance and subscription with the same read the grant watch uses.
            // ShowCheckoutUpdate can then conclude a pending checkout from a manual refresh too.
            await QuietRefreshAsync(CancellationToken.None);
            EmailUpdatesControl.NotifyStateChanged(null);
            ShowCheckoutUpdate();
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = HostedApiErrors.Describe(ex);
            StatusText.Foreground = AppTheme.Status.ErrorBrush;
        }
        finally
        {
            SetBusy(false);
            Render();
        }
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Signing out…");
        try
        {
            // Billing and the prompt are reset only after the service finishes signing out.
            await AccountSessionService.Current.SignOutAsync();
            ResetBilling();
            ResetFirstSignInUpdates();
            StatusText.Text = "Signed out.";
            StatusText.Foreground = AppTheme.Text.TertiaryBrush;
        }
        finally
        {
            SetBusy(false);
            Render();
        }
    }

    private async void ChoosePlan_Click(object sender, RoutedEventArgs e)
    {
        // When billing is not active the notice is simply shown again, with no reload.
        if (_billingCode == "billing_not_active")
        {
            ShowBilling(_billingCode);
            return;
        }

        // With no plans yet or a previous error, billing is reloaded first. Clearing both flags
        // makes the plan line read "Loading your plan…" again. The reload also bumps the
        // generation, which ends any running grant watch at its next check.
        if (_plans.Count == 0 || _billingCode is not null)
        {
            _billingKnown = false;
            _billingStarted = false;
            await LoadBillingAsync();
        }

        // The reload may have just learned that billing is not active, in which case the plan list
        // stays closed.
        if (_billingCode == "billing_not_active")
            return;

        _plansShown = true;
        Render();
        // The fade runs only when RenderBilling actually made the list visible, for example not
        // when the reload produced another billing code.
        if (PlanList.Visibility == Visibility.Visible)
        {
            PlanList.Opacity = 0;
            Motion.FadeIn(PlanList);
        }
    }

    private async void RetryPlans_Click(object sender, RoutedEventArgs e)
    {
        _billingKnown = false;
        _billingStarted = false;
        _billingCode = null;
        await LoadBillingAsync();
    }

    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons built by FillPlanCards carry a string tier in Tag; anything else is
        // ignored.
        if (sender is not Button { Tag: string tier })
            return;
        await StartCheckoutAsync(tier);
    }

    private async Task StartCheckoutAsync(string tier)
    {
        if (_busy) return;

        // Captured before any await. Every continuation compares it and bails if billing was reset
        // or reloaded meanwhile. For example, signing out mid-request bumps the generation, so no
        // browser opens and busy is left to ResetBilling.
        int generation = _billingGeneration;
        var session = AccountSessionService.Current;
        var token = session.AccessToken;
        var target = HostedEndpoints.Current.AccountsUrl;
        if (string.IsNullOrEmpty(token) || !HostedEndpoints.Current.AccountsConfigured)
        {
            // Missing token and unconfigured accounts map to billing codes, so the usual copy and
            // colors apply.
            ShowBilling(string.IsNullOrEmpty(token) ? "unauthorized" : "accounts_not_configured");
            return;
        }

        SetBusy(true, "Opening checkout…");

        try
        {
            var start = await _billing.StartCheckoutAsync(target, token, tier);
            if (generation != _billingGeneration) return;

            // The baseline total is taken before the browser opens, so the watch can tell whether
            // plan credits were added.
            _balanceBeforeGrant = session.Balance?.Total;
            _checkoutPending = true;
            _pendingPack = null;
            _awaitingReturn = true;
            _leftForBilling = false;
            // A reused checkout gets code "reused", which BrushFor colors as quiet text and the
            // watch treats as no problem.
            ShowBilling(
                start.Reused ? "reused" : null,
                start.Reused
                    ? "This checkout was already open, so the same page was opened again."
                    : "Waiting for plan credits. They show up here once Stripe confirms the payment.",
                calm: true);
            // A URL that fails the Stripe check throws HostedApiException with
            // invalid_billing_url, which the catch below turns into that notice.
            OpenStripe(start.Url);
        }
        catch (HostedApiException ex)
        {
            if (generation != _billingGeneration) return;
            ShowBilling(ex.Code);
            // An already_subscribed answer closes the plan list; RenderBilling then also hides
            // Choose.
            if (ex.Code == "already_subscribed")
                _plansShown = false;
        }
        catch (Exception ex)
        {
            // Failures without a code show the described error with no code, which ShowBilling
            // colors as an error.
            ShowBilling(null, HostedApiErrors.Describe(ex));
        }
        finally
        {
            if (generation == _billingGeneration)
            {
                SetBusy(false);
                Render();
            }
        }
    }

    /// <summary>
    /// Opens Stripe's hosted manage-billing page.
    /// </summary>
    private async void ManageBilling_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        int generation = _billingGeneration;
        var token = AccountSessionService.Current.AccessToken;
        if (string.IsNullOrEmpty(token) || !HostedEndpoints.Current.AccountsConfigured)
        {
            ShowBilling(string.IsNullOrEmpty(token)
                ? "unauthorized"
                : "accounts_not_configured");
            Render();
            return;
        }

        SetBusy(true, "Opening billing…");

        try
        {
            var url = await _billing.StartPortalAsync(
                HostedEndpoints.Current.AccountsUrl, token);
            if (generation != _billingGeneration) return;

            // A portal visit ends on a subscription change, not on a pending
            // checkout or credit pack.
            _checkoutPending = false;
            // A portal visit has no baseline balance. The watch instead ends when the subscription
            // read after the return differs from the snapshot taken here.
            _pendingPack = null;
            _balanceBeforeGrant = null;
            _subscriptionBeforeReturn = _subscription;
            _awaitingReturn = true;
            _leftForBilling = false;
            // Empty text with no code collapses the notice, clearing any earlier message before
            // the browser opens.
            ShowBilling(null, "");
            OpenStripe(url);
        }
        catch (HostedApiException ex)
        {
            if (generation != _billingGeneration) return;
            ShowBilling(ex.Code);
        }
        catch (Exception ex)
        {
            ShowBilling(null, HostedApiErrors.Describe(ex));
        }
        finally
        {
            if (generation == _billingGeneration)
            {
                SetBusy(false);
                Render();
            }
        }
    }

    // --- Top-up (extra credits) ------------------------------------------
    //
    // Extra credits are a one-time Stripe Checkout (no subscription):
    // completion is detected by a new credit grant of the bought amount
    // appearing, not a subscription change. Only offered while entitled.

    /// <summary>Buys the selected number of credit packs through Stripe Checkout.</summary>
    private async void BuyCredits_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while busy or when no pack is offered.
        if (_busy || _topUp is not { } offer) return;

        int generation = _billingGeneration;
        var session = AccountSessionService.Current;
        var token = session.AccessToken;
        if (string.IsNullOrEmpty(token) || !HostedEndpoints.Current.AccountsConfigured)
        {
            ShowBilling(string.IsNullOrEmpty(token)
                ? "unauthorized"
                : "accounts_not_configured");
            Render();
            return;
        }

        SetBusy(true, "Opening checkout…");

        try
        {
            // The latest grant before the purchase is the baseline the
            // arrival check compares against.
            var endpoints = HostedEndpoints.Current;
            TopUpGrantMark? before = null;
            bool beforeKnown = false;
            if (endpoints.AuthConfigured)
            {
                // The filter lets cancellation escape; any other failure leaves beforeKnown false.
                // QuietRefreshAsync then skips reading recent grants and ArrivedGrant receives
                // false.
                try
                {
                    var recent = await _billing.ReadRecentTopUpGrantsAsync(
                        endpoints.SupabaseUrl, endpoints.AnonKey, token);
                    before = recent.FirstOrDefault();
                    beforeKnown = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // No baseline; the purchase still goes ahead.
                }
            }

            // Clamped again because the stored quantity may come from an earlier offer with a
            // higher maximum.
            int quantity = Math.Clamp(_topUpQuantity, 1, offer.MaxQuantity);
            var start = await _billing.StartTopUpAsync(
                endpoints.AccountsUrl, token, quantity);
            if (generation != _billingGeneration) return;

            _balanceBeforeGrant = session.Balance?.Total;
            _checkoutPending = false;
            _pendingPack = offer;
            _topUpBefore = before;
            _topUpBeforeKnown = beforeKnown;
            // Cleared so a grant list read for an earlier purchase cannot match this one.
            _topUpRecent = [];
            // For example, a 500-credit pack bought three times expects a grant of 1500.
            _topUpAmount = offer.Credits * quantity;
            _subscriptionBeforeReturn = _subscription;
            _awaitingReturn = true;
            _leftForBilling = false;
            ShowBilling(
                start.Reused ? "reused" : null,
                start.Reused
                    ? "This checkout was already open, so the same page was opened again."
                    : "Waiting for the credits. They show up here once Stripe confirms the payment.",
                calm: true);
            OpenStripe(start.Url);
        }
        catch (HostedApiException ex)
        {
            if (generation != _billingGeneration) return;
            ShowBilling(ex.Code);
        }
        catch (Exception ex)
        {
            ShowBilling(null, HostedApiErrors.Describe(ex));
        }
        finally
        {
            if (generation == _billingGeneration)
            {
                SetBusy(false);
                Render();
            }
        }
    }

    /// <summary>
    /// Starts a fresh watch for the Stripe result, replacing any running one.
    /// </summary>
    private void BeginGrantWatch()
    {
        // Cancelling the old source makes its loop stop at the next await. Its finally disposes
        // that source, and it leaves _grantWatch alone because the field no longer points to it.
        _grantWatch?.Cancel();
        var watch = new CancellationTokenSource();
        _grantWatch = watch;
        // The generation is captured now, so a reset or reload after this point stops the watch at
        // its next check.
        _ = WatchGrantAsync(watch, _billingGeneration);
    }

    /// <summary>
    /// Reads the balance and subscription on the checkout schedule until the
    /// plan or credit update shows up, the schedule or its budget runs out,
    /// or the billing state moves on. A push or the window's return cuts the
    /// current wait short.
    /// </summary>
    private async Task WatchGrantAsync(
        CancellationTokenSource watch,
        int generation)
    {
        // The first pass reads at once. Later passes wait for a gap: PushGap while push is live,
        // otherwise the schedule entry for that attempt. Past the end of the schedule the gap is
        // zero and the loop ends.
        var token = watch.Token;
        try
        {
            var waited = TimeSpan.Zero;
            int attempt = 0;
            while (true)
            {
                if (attempt > 0)
                {
                    var gaps = CheckoutWatchSchedule.Gaps();
                    var gap = AccountSessionService.Current.PushLive
                        ? CheckoutWatchSchedule.PushGap
                        : attempt - 1 < gaps.Count ? gaps[attempt - 1] : TimeSpan.Zero;
                    // Budget caps the total time actually waited. For example, if the gaps were 2,
                    // 5 and 10 seconds, attempt 4 finds no entry, gets a zero gap and stops.
                    if (gap <= TimeSpan.Zero || waited >= CheckoutWatchSchedule.Budget)
                        break;

                    var started = DateTimeOffset.UtcNow;
                    // A tickle since the last read skips the wait entirely.
                    if (!_tickledSinceRead)
                    {
                        using var tickle = new CancellationTokenSource();
                        // The linked token ends the delay when either the watch is cancelled or a
                        // tickle arrives. _tickleWait exposes only the tickle side to the
                        // handlers.
                        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token, tickle.Token);
                        _tickleWait = tickle;
                        try
                        {
                            await Task.Delay(gap, wait.Token);
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested)
                        {
                            // Tickled: read now.
                        }
                        finally
                        {
                            // Cleared only if it still points to this wait's source, which is
                            // disposed when the using block ends.
                            if (_tickleWait == tickle)
                                _tickleWait = null;
                        }
                    }
                    // Counts real elapsed time, so a 10-second gap cut short after 3 seconds adds
                    // only 3 seconds to the budget.
                    waited += DateTimeOffset.UtcNow - started;
                }

                // Cleared before reading, so a tickle arriving during the read makes the next turn
                // read without waiting.
                _tickledSinceRead = false;
                token.ThrowIfCancellationRequested();
                // Stops quietly after a sign-out or once billing has been reset or reloaded.
                if (!AccountSessionService.Current.IsSignedIn || generation != _billingGeneration)
                    return;

                try
                {
                    await QuietRefreshAsync(token);
                    token.ThrowIfCancellationRequested();
                    if (generation != _billingGeneration)
                        return;

                    // Done when ShowCheckoutUpdate reports a result, or when a portal visit, with
                    // no checkout or pack pending, sees the subscription change.
                    if (ShowCheckoutUpdate()
                        || (!_checkoutPending && _pendingPack is null && _subscription != _subscriptionBeforeReturn))
                    {
                        _awaitingReturn = false;
                        Render();
                        return;
                    }

                    // While there is no real error, the waiting text is restored. This also
                    // replaces a network error left by a failed earlier read once a read succeeds;
                    // other codes stay.
                    if (_billingCode is null or "reused" || BillingSurfaceCopy.IsNetwork(_billingCode))
                    {
                        if (_checkoutPending)
                            ShowBilling(null, "Waiting for plan credits. They show up here once Stripe confirms the payment.", calm: true);
                        else if (_pendingPack is not null)
                            ShowBilling(null, "Waiting for the credits. They show up here once Stripe confirms the payment.", calm: true);
                        else
                            ShowBilling(null, "");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    if (generation != _billingGeneration)
                        return;
                    // A failed read shows a network error and the loop carries on to its next
                    // attempt.
                    ShowBilling("network_error");
                }

                Render();
                attempt++;
            }

            // The schedule or budget ran out without a result: stop awaiting the return and leave
            // the last notice in place.
            _awaitingReturn = false;
        }
        catch (OperationCanceledException)
        {
            // expected when the checkout is superseded
        }
        finally
        {
            // Cleared only if no newer watch has taken the field; this watch always disposes its
            // own source.
            if (_grantWatch == watch)
                _grantWatch = null;
            watch.Dispose();
        }
    }

    private bool ShowCheckoutUpdate()
    {
        var balance = AccountSessionService.Current.Balance;
        // The pack path is checked first. ArrivedGrant looks for a grant of the expected amount
        // against the baseline and the recent list, and needs a loaded balance to report the new
        // total.
        if (_pendingPack is not null && balance is { } current)
        {
            var arrived = CreditPackOffer.ArrivedGrant(_topUpBeforeKnown, _topUpBefore, _topUpRecent, _topUpAmount);
            if (arrived is not null)
            {
                _pendingPack = null;
                _awaitingReturn = false;
                _balanceBeforeGrant = null;
                _topUpBefore = null;
                _topUpRecent = [];
                _topUpBeforeKnown = false;
                ShowBilling(null, BillingSurfaceCopy.TopUpArrived(arrived.Amount, current.Available), calm: true, success: true);
                return true;
            }
        }

        // The plan path applies only while a plan checkout is pending, and only when the
        // subscription reports an update relative to the baseline balance.
        if (!_checkoutPending || _subscription?.HasCheckoutUpdate(_balanceBeforeGrant, balance) != true)
            return false;

        _checkoutPending = false;
        _awaitingReturn = false;
        _balanceBeforeGrant = null;
        ShowBilling(null, BillingSurfaceCopy.CheckoutUpdated(balance!.Available), calm: true, success: true);
        return true;
    }

    private async Task QuietRefreshAsync(CancellationToken cancellationToken)
    {
        // Captured before the awaits, so a reset meanwhile leaves _subscription and _topUpRecent
        // untouched.
        int generation = _billingGeneration;
        // The balance refresh comes first. Without a token or auth config, the method returns
        // after it with the subscription not read.
        await AccountSessionService.Current.RefreshBalanceAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var session = AccountSessionService.Current;
        var token = session.AccessToken;
        var backend = HostedEndpoints.Current;
        if (string.IsNullOrEmpty(token) || !backend.AuthConfigured || generation != _billingGeneration)
            return;

        var subscription = await _billing.ReadSubscriptionAsync(backend.SupabaseUrl, backend.AnonKey, token, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (generation == _billingGeneration)
            _subscription = subscription;

        // Recent grants are only needed while a pack is pending and a baseline was read; otherwise
        // they would have nothing to compare with.
        if (_pendingPack is null || !_topUpBeforeKnown)
            return;

        var recent = await _billing.ReadRecentTopUpGrantsAsync(backend.SupabaseUrl, backend.AnonKey, token, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (generation == _billingGeneration)
            _topUpRecent = recent;
    }

    private void StartBillingLoad()
    {
        if (_billingStarted || !AccountSessionService.Current.IsSignedIn)
            return;
        _billingStarted = true;
        _ = LoadBillingAsync();
    }

    private async Task LoadBillingAsync()
    {
        // Bumping the generation invalidates earlier loads, in-flight checkout starts and any
        // running grant watch.
        int generation = ++_billingGeneration;
        var session = AccountSessionService.Current;
        var token = session.AccessToken;
        var backend = HostedEndpoints.Current;
        if (string.IsNullOrEmpty(token))
        {
            // No token: release the start flag so a later session change can try again. Busy was
            // not set yet, so there is nothing to undo.
            _billingStarted = false;
            return;
        }

        SetBusy(true, "Loading your plan…");
        string? code = null;
        AccountSubscription? subscription = null;
        bool subscriptionRead = false;
        BillingCatalog? catalog = null;
        try
        {
            // Unconfigured accounts still let the subscription be read when auth is configured,
            // but the catalog is skipped.
            if (!backend.AccountsConfigured)
                code = "accounts_not_configured";

            if (backend.AuthConfigured)
            {
                try
                {
                    subscription = await _billing.ReadSubscriptionAsync(backend.SupabaseUrl, backend.AnonKey, token);
                    subscriptionRead = true;
                }
                catch (HostedApiException ex)
                {
                    // ??= keeps an earlier accounts_not_configured over a subscription error, and
                    // a missing error code becomes network_error.
                    code ??= ex.Code ?? "network_error";
                }
            }

            // The catalog is only requested while no earlier problem was recorded.
            if (backend.AccountsConfigured && code is null)
            {
                try
                {
                    catalog = await _billing.ListCatalogAsync(backend.AccountsUrl, token);
                }
                catch (HostedApiException ex)
                {
                    code = ex.Code ?? "network_error";
                }
            }
        }
        finally
        {
            // Results apply only to the current generation. A subscription that was not read and a
            // catalog that failed keep their previous values.
            if (generation == _billingGeneration)
            {
                if (subscriptionRead)
                    _subscription = subscription;
                if (catalog is not null)
                {
                    _plans = catalog.Plans;
                    _topUp = catalog.TopUp;
                }
                _billingCode = code;
                _billingKnown = true;
                if (code is not null)
                {
                    ShowBilling(code);
                }
                else if (!_awaitingReturn)
                {
                    BillingNotice.Text = "";
                    BillingNotice.Tag = null;
                    BillingNotice.Visibility = Visibility.Collapsed;
                }
                SetBusy(false);
                Render();
            }
        }
    }

    private void ResetBilling()
    {
        // Bumped first, so every in-flight load, checkout start, refresh and watch sees itself as
        // stale.
        _billingGeneration++;
        _grantWatch?.Cancel();
        _grantWatch = null;
        _awaitingReturn = false;
        _leftForBilling = false;
        _checkoutPending = false;
        _pendingPack = null;
        _topUpBefore = null;
        _topUpRecent = [];
        _topUpBeforeKnown = false;
        _subscriptionBeforeReturn = null;
        _balanceBeforeGrant = null;
        SetBusy(false);
        _billingStarted = false;
        _billingKnown = false;
        _plansShown = false;
        _billingCode = null;
        _planStamp = "";
        _plans = [];
        _topUp = null;
        _subscription = null;
        BillingNotice.Text = "";
        BillingNotice.Tag = null;
        BillingNotice.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Colors: success wins. A null code without calm means a plain failure and shows red.
    /// Otherwise BrushFor decides, for example "reused" with calm gives tertiary text. Empty text
    /// collapses the notice.
    /// </summary>
    private void ShowBilling(string? code, string? text = null, bool calm = false, bool success = false)
    {
        _billingCode = code;
        // The code is also kept on the notice's Tag.
        BillingNotice.Tag = code;
        BillingNotice.Text = text ?? (code is null ? "" : BillingSurfaceCopy.For(code));
        BillingNotice.Foreground = success
            ? AppTheme.Status.SuccessBrush
            : code is null && !calm
                ? AppTheme.Status.ErrorBrush
                : BrushFor(code);
        BillingNotice.Visibility = string.IsNullOrEmpty(BillingNotice.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static SolidColorBrush BrushFor(string? code)
    {
        if (BillingSurfaceCopy.IsNetwork(code))
            return AppTheme.Status.ErrorBrush;
        if (code == "already_subscribed")
            return AppTheme.Text.SecondaryBrush;
        return AppTheme.Text.TertiaryBrush;
    }

    private static void OpenStripe(string url)
    {
        // The URL is checked with BillingClient.IsStripeUrl before it goes to the shell, which
        // with UseShellExecute opens it in the default handler for the link.
        if (!BillingClient.IsStripeUrl(url))
            throw new HostedApiException(BillingSurfaceCopy.For("invalid_billing_url"), null, "invalid_billing_url");
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    // --- First sign-in email updates ---------------------------------------

    private void RenderFirstSignInUpdates()
    {
        // The prompt buttons are disabled while either the control or the email request is busy.
        bool ready = !_busy && !_updatesBusy;
        FirstSignInUpdatesCard.Visibility = _firstSignInPromptVisible ? Visibility.Visible : Visibility.Collapsed;
        if (_firstSignInPromptVisible)
        {
            SetEnabled(FirstSignInUpdatesJoinButton, ready);
            SetEnabled(FirstSignInUpdatesDismissButton, ready);
        }

        // The notice shows only after the prompt card has gone, so card and notice never appear
        // together.
        if (!_firstSignInPromptVisible && !string.IsNullOrEmpty(_firstSignInNotice))
        {
            FirstSignInUpdatesNotice.Text = _firstSignInNotice;
            FirstSignInUpdatesNotice.Foreground = _firstSignInNoticeError
                ? AppTheme.Status.ErrorBrush
                : AppTheme.Text.SecondaryBrush;
            FirstSignInUpdatesNotice.Visibility = Visibility.Visible;
            return;
        }

        FirstSignInUpdatesNotice.Text = "";
        FirstSignInUpdatesNotice.Visibility = Visibility.Collapsed;
    }

    private async Task CheckAndOfferFirstSignInUpdatesAsync()
    {
        // Bumped before the checks, so an earlier check still in flight loses.
        int generation = ++_updatesGeneration;
        var session = AccountSessionService.Current;
        var backend = HostedEndpoints.Current;
        var token = session.AccessToken;
        if (!session.IsSignedIn || string.IsNullOrEmpty(token) || !backend.AuthConfigured || !backend.AccountsConfigured)
            return;

        // Offering is tracked per backend URL and user id, so the prompt is not shown again once
        // marked.
        if (_emailUpdatesPrompts.WasOffered(backend.SupabaseUrl, session.UserId))
            return;

        AccountEmailUpdatesState state;
        try
        {
            state = await _emailUpdatesClient.GetStatusAsync(backend.AccountsUrl, token);
        }
        catch (Exception)
        {
            // A failed status read is dropped without marking, so the prompt is not offered now
            // but a later fresh sign-in can try again.
            return;
        }

        // Dropped when a newer check, a join or a reset has run, or when the session ended during
        // the await.
        if (generation != _updatesGeneration || !AccountSessionService.Current.IsSignedIn)
            return;

        EmailUpdatesControl.NotifyStateChanged(state);
        // Some states retire the prompt without showing it; they are marked as offered so it does
        // not come back.
        if (EmailUpdatesPromptRules.ShouldRetireWithoutShowing(state))
        {
            _emailUpdatesPrompts.MarkOffered(backend.SupabaseUrl, session.UserId);
            return;
        }

        if (EmailUpdatesPromptRules.ShouldOfferAfterSignIn(state, backend.SupabaseUrl, session.UserId, _emailUpdatesPrompts))
        {
            // Marked before it is shown, so dismissing or ignoring the card still counts as
            // offered.
            _emailUpdatesPrompts.MarkOffered(backend.SupabaseUrl, session.UserId);
            _firstSignInPromptVisible = true;
            _firstSignInNotice = null;
            _firstSignInNoticeError = false;
            RenderFirstSignInUpdates();
            FirstSignInUpdatesCard.Opacity = 0;
            Motion.FadeIn(FirstSignInUpdatesCard);
        }
    }

    private async void FirstSignInUpdatesJoin_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _updatesBusy)
            return;

        int generation = ++_updatesGeneration;
        var token = AccountSessionService.Current.AccessToken;
        var backend = HostedEndpoints.Current;
        // The card hides at once; the result or error comes back as a notice.
        _firstSignInPromptVisible = false;
        if (string.IsNullOrEmpty(token) || !backend.AccountsConfigured)
        {
            _firstSignInNotice = EmailUpdatesSurfaceCopy.ForError(string.IsNullOrEmpty(token) ? "unauthorized" : "accounts_not_configured");
            _firstSignInNoticeError = true;
            RenderFirstSignInUpdates();
            return;
        }

        _updatesBusy = true;
        SetBusy(true, "Sending confirmation email…");
        try
        {
            var state = await _emailUpdatesClient.SetSubscribedAsync(backend.AccountsUrl, token, true);
            if (generation != _updatesGeneration)
                return;

            EmailUpdatesControl.NotifyStateChanged(state);
            _firstSignInNoticeError = false;
            // Statuses outside these three leave no notice, so nothing is shown once the card
            // hides.
            _firstSignInNotice = state.Status switch
            {
                AccountEmailUpdatesStatus.ConfirmationPending => state.ConfirmationSent
                    ? "Confirmation email sent. Open the link in your inbox to finish subscribing. Manage anytime in Settings → Privacy."
                    : "A confirmation email was sent recently. Check your inbox to confirm. Manage anytime in Settings → Privacy.",
                AccountEmailUpdatesStatus.Subscribed => "Subscribed. Uncheck anytime to stop; account emails are not affected.",
                AccountEmailUpdatesStatus.Suppressed => "Email updates can't be sent to this address. Contact support@vendor.example to restore them.",
                _ => null,
            };
        }
        catch (HostedApiException ex)
        {
            if (generation != _updatesGeneration)
                return;
            var code = ex.Code ?? "network_error";
            _firstSignInNotice = EmailUpdatesSurfaceCopy.ForError(code);
            // Calm codes are shown in secondary text rather than error red.
            _firstSignInNoticeError = !EmailUpdatesSurfaceCopy.IsCalm(code);
        }
        catch (Exception)
        {
            if (generation != _updatesGeneration)
                return;
            _firstSignInNotice = "Email update status could not be loaded. Check the connection and try again.";
            _firstSignInNoticeError = true;
        }
        finally
        {
            // Only the current request clears busy. A superseded one leaves its state to whatever
            // replaced it.
            if (generation == _updatesGeneration)
            {
                _updatesBusy = false;
                SetBusy(false);
                RenderFirstSignInUpdates();
            }
        }
    }

    private void FirstSignInUpdatesDismiss_Click(object sender, RoutedEventArgs e)
    {
        // Dismissal only hides the card; the store was already marked when the card was offered.
        _firstSignInPromptVisible = false;
        _firstSignInNotice = null;
        _firstSignInNoticeError = false;
        RenderFirstSignInUpdates();
    }

    private void ResetFirstSignInUpdates()
    {
        // Bumped so an in-flight status check or join drops its reply.
        _updatesGeneration++;
        _updatesBusy = false;
        _firstSignInPromptVisible = false;
        _firstSignInNotice = null;
        _firstSignInNoticeError = false;
        FirstSignInUpdatesCard.Visibility = Visibility.Collapsed;
        FirstSignInUpdatesNotice.Text = "";
        FirstSignInUpdatesNotice.Visibility = Visibility.Collapsed;
    }

    // --- Busy state and resources ------------------------------------------

    private void SetBusy(bool busy, string? label = null)
    {
        _busy = busy;
        // Sign-in stays disabled while the service reports a sign-in in progress, even when not
        // busy.
        SignInButton.IsEnabled = !busy && !AccountSessionService.Current.SignInInProgress;
        SetEnabled(RefreshButton, !busy);
        SetEnabled(SignOutButton, !busy);
        SetEnabled(ChoosePlanButton, !busy);
        SetEnabled(ManageBillingButton, !busy);
        SetEnabled(RetryPlansButton, !busy);
        SetEnabled(BuyCreditsButton, !busy);
        // The prompt buttons depend on _busy, so they are redrawn too.
        if (AccountSessionService.Current.IsSignedIn)
            RenderFirstSignInUpdates();

        // Busy arms the delayed overlay, while idle hides it at once and stops the timer.
        if (busy)
        {
            BusyLabel.Text = label ?? "Waiting…";
            ArmBusy();
            return;
        }
        HideBusy();
    }

    private static void SetEnabled(Control control, bool enabled)
    {
        control.IsEnabled = enabled;
        // Disabled controls are also dimmed to 0.55 opacity.
        control.Opacity = enabled ? 1 : 0.55;
    }

    private static double Font(string key) => (double)Application.Current.Resources[key];

    private static double Space(string key) => (double)Application.Current.Resources[key];

    private static Thickness Pad(string key) => (Thickness)Application.Current.Resources[key];

    private static CornerRadius Radius(string key) => (CornerRadius)Application.Current.Resources[key];

    private void ArmBusy()
    {
        // Created on first use and reused. Removing the handler before adding it keeps exactly one
        // handler across repeated calls, and Start restarts the one-shot 200 ms wait.
        _busyDelay ??= DispatcherQueue.CreateTimer();
        _busyDelay.Interval = TimeSpan.FromMilliseconds(200);
        _busyDelay.IsRepeating = false;
        _busyDelay.Tick -= OnBusyTick;
        _busyDelay.Tick += OnBusyTick;
        _busyDelay.Start();
    }

    private void OnBusyTick(DispatcherQueueTimer sender, object args)
    {
        // A request that finished within the 200 ms has already cleared _busy, so the overlay
        // never draws.
        if (!_busy)
            return;
        BusyOverlay.Visibility = Visibility.Visible;
        BusyRing.IsActive = true;
    }

    private void HideBusy()
    {
        _busyDelay?.Stop();
        BusyOverlay.Visibility = Visibility.Collapsed;
        BusyRing.IsActive = false;
    }
}
