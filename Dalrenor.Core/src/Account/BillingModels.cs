using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Dalrenor.Core.Account;

/// <summary>
/// A credit grant from a top-up, by id, amount and creation time.
/// </summary>
public sealed record TopUpGrantMark(Guid Id, long Amount, DateTimeOffset? CreatedAt);

/// <summary>
/// Both tier offers and the one-off pack, everything needed to render the
/// billing surface.
/// </summary>
public sealed record BillingCatalog(
    IReadOnlyList<BillingPlanOffer> Plans,
    CreditPackOffer TopUp);

/// <summary>
/// A checkout link the client is about to hand to the shell to open.
/// `Reused` means the server returned a checkout that was already open, so
/// the UI should say that rather than implying a brand-new page just appeared.
/// </summary>
public readonly record struct CheckoutStart(string Url, bool Reused);

/// <summary>
/// The account's current plan, for display only.
/// </summary>
public sealed record AccountSubscription(
    string TierKey,
    string Status,
    bool CancelAtPeriodEnd,
    DateTimeOffset? PeriodEnd)
{
    /// Statuses under which the subscription still counts as current.
    public bool IsCurrent => Status is "active" or "trialing" or "past_due" or "incomplete";

    /// True when the plan is active and the balance has grown past the total
    /// recorded before the checkout was opened.
    public bool HasCheckoutUpdate(long? totalBeforeCheckout, CreditBalance? balance)
        => Status == "active"
           && totalBeforeCheckout is { } before
           && balance is { } b
           && b.Total > before;

    /// One plain line. The offer supplies the display name and the credits
    /// line; without one the tier key is shown.
    public string Summary(BillingPlanOffer? plan)
    {
        // A null offer or a blank display name falls back to the tier key. The null-forgiving
        // operator holds because a non-blank name implies a non-null offer.
        var name = string.IsNullOrWhiteSpace(plan?.DisplayName) ? TierKey : plan!.DisplayName;
        // The " · " separator and the credits line appear only when an offer is given. Otherwise
        // the summary reads just "name." or "name · cancels…".
        var line = plan is null ? "" : " · " + plan.CreditsLine();

        // A pending cancellation takes precedence over the status, so a past_due plan that is set
        // to cancel shows only the cancellation line.
        if (CancelAtPeriodEnd)
        {
            // The date is converted to local time and written with the current culture's long date
            // pattern. With no period end, the " on …" part is dropped entirely.
            var when = PeriodEnd is { } end
                ? " on " + end.ToLocalTime().ToString("D", CultureInfo.CurrentCulture)
                : "";
            return $"{name}{line} · cancels at the end of the period{when}.";
        }

        // "active", "trialing" and any status not listed here get the plain one-line form.
        return Status switch
        {
            "past_due" => $"{name}{line} · payment past due. Manage billing to keep it.",
            "incomplete" => $"{name}{line} · payment not finished. Manage billing to finish it.",
            _ => $"{name}{line}.",
        };
    }
}

/// <summary>
/// The words the billing surface shows for each code the server answers
/// with — checkout, the Stripe billing portal, and the top-up pack.
/// </summary>
public static class BillingSurfaceCopy
{
    /// <summary>
    /// IsCalm matches codes case-sensitively and without trimming. A padded or differently cased
    /// code gets For's message but is not treated as calm.
    /// </summary>
    public const string BillingNotActive =
        "Subscriptions are not on yet. The editor still works, and any credits you already have stay available.";

    public const string AlreadySubscribed = "You already have a plan. Manage billing to change or cancel it.";

    public const string NetworkError = "Plans could not be loaded. Check the connection and try again.";

    /// <summary>
    /// This is the wording for CheckoutStart.Reused and for the "reused" code.
    /// </summary>
    public const string ReusedCheckout = "This checkout was already open, so the same page was opened again.";

    public const string WaitingForGrant = "Waiting for plan credits. They show up here once Stripe confirms the payment.";

    /// <summary>
    /// For also returns this text for the "subscription_required" code.
    /// </summary>
    public const string TopUpNeedsPlan =
        "Credit packs are for subscribers. Choose a plan to buy extra credits.";

    public const string TopUpNeedsActivePlan =
        "Credit packs need an active plan. Manage billing to bring yours up to date.";

    public const string WaitingForTopUp = "Waiting for the credits. They show up here once Stripe confirms the payment.";

    /// <summary>
    /// Both counts use BillingPlanOffer.FormatCredits, so the amounts match the offer's credits
    /// line.
    /// </summary>
    public static string CheckoutUpdated(long available)
        => $"Your plan is active. Available {BillingPlanOffer.FormatCredits(available)} credits.";

    public static string TopUpArrived(long credits, long available)
        => $"{BillingPlanOffer.FormatCredits(credits)} credits added. Available {BillingPlanOffer.FormatCredits(available)} credits.";

    /// Everything unknown falls back to a calm "could not be reached" rather
    /// than echoing a raw error.
    public static string For(string code)
        => (code ?? "").Trim().ToLowerInvariant() switch
        {
            "billing_not_active" => BillingNotActive,
            "already_subscribed" => AlreadySubscribed,
            "network_error" or "billing_unavailable" or "plans_unavailable" => NetworkError,
            "reused" => ReusedCheckout,
            "open_checkout_for_another_tier" => "A checkout for another plan is still open. Finish it in the browser, or wait for it to expire.",
            "no_billing_customer" => "Choose a plan first. There is no billing account to manage yet.",
            "portal_not_configured" => "Billing management is not available right now.",
            "unknown_tier" => "That plan is not for sale.",
            "tier_unavailable" => "That plan is not available right now.",
            "checkout_unavailable" => "Checkout is not available right now. Try again in a few minutes.",
            "subscription_required" => TopUpNeedsPlan,
            "top_up_unavailable" => "Credit packs are not available right now.",
            "invalid_quantity" => "That amount of credits can't be bought in one purchase.",
            "unauthorized" => "Sign in again to manage billing.",
            "accounts_not_configured" => "Billing is not configured in this build.",
            "invalid_billing_url" => "The billing page address was not a Stripe link.",
            "stripe_account_guard_failed" => "Billing is not available right now.",
            _ => "Billing could not be reached. Try again.",
        };

    /// Whether a code describes a state the user should simply be told,
    /// rather than a request that went wrong.
    public static bool IsCalm(string code)
        => code is "billing_not_active" or "top_up_unavailable" or "accounts_not_configured"
            or "portal_not_configured" or "subscription_required" or "no_billing_customer"
            or "stripe_account_guard_failed";

    /// <summary>
    /// This matches the exact codes that For maps to NetworkError. Unlike For, it does no trimming
    /// or lowercasing, so " Network_Error" returns false here even though For still maps it to
    /// NetworkError.
    /// </summary>
    public static bool IsNetwork(string code)
        => code is "network_error" or "billing_unavailable" or "plans_unavailable";
}
