namespace Dalrenor.Core.Account;

/// <summary>The account's credits as the balance read returns them.</summary>
public sealed record CreditBalance(long Total, long Reserved, long Available)
{
    /// <summary>True for an owner's testing account.</summary>
    public bool OwnerTesting { get; init; }

    /// <summary>The next batch of credits to expire, or null when none will.</summary>
    public CreditExpiry? NextExpiry { get; init; }

    /// <summary>Whether the credits available now pay for a price.</summary>
    public bool CanCover(long credits) => Available >= credits;
}

/// <summary>A number of credits that expire at a given time.</summary>
public sealed record CreditExpiry(long Credits, DateTimeOffset At);

/// <summary>A plan on sale: its tier, the name shown and the credits it grants each period.</summary>
public sealed record BillingPlanOffer(string TierKey, string DisplayName, long Credits)
{
    /// <summary>The price per period in the currency's minor unit (cents), as the catalog states it.</summary>
    public long UnitAmount { get; init; }

    public string Currency { get; init; } = "usd";

    public string CreditsLine() => $"{FormatCredits(Credits)} credits";

    public string PriceLine() => $"{CreditPackOffer.Price(UnitAmount, Currency)} a month";

    public static string FormatCredits(long credits) => HostedApiErrors.Credits(credits);
}

/// <summary>The one-off credit pack on sale, bought one or more at a time by subscribers.</summary>
public sealed record CreditPackOffer(long Credits)
{
    /// <summary>The price of one pack in the currency's minor unit (cents).</summary>
    public long UnitAmount { get; init; }

    public string Currency { get; init; } = "usd";

    public int MaxQuantity { get; init; } = 1;

    /// <summary>Packs are sold only on top of a current plan.</summary>
    public static bool IsEntitled(AccountSubscription? subscription) => subscription?.IsCurrent == true;

    public string PriceLine() => $"{BillingPlanOffer.FormatCredits(Credits)} credits for {Price(UnitAmount, Currency)}.";

    public string AmountLabel(int quantity) => $"{BillingPlanOffer.FormatCredits(Credits * quantity)} credits";

    public string ActionLabel(int quantity) => $"Buy {AmountLabel(quantity)} · {Price(UnitAmount * quantity, Currency)}";

    /// <summary>
    /// The grant of exactly <paramref name="amount"/> that is newer than the baseline grant read
    /// before the purchase; null while none has come, or when there was no baseline to tell a new
    /// grant from an old one.
    /// </summary>
    public static TopUpGrantMark? ArrivedGrant(bool beforeKnown, TopUpGrantMark? before, IReadOnlyList<TopUpGrantMark> recent, long amount)
    {
        if (!beforeKnown) return null;
        foreach (var grant in recent)
        {
            if (before is not null && grant.Id == before.Id) return null;
            if (grant.Amount == amount) return grant;
        }
        return null;
    }

    internal static string Price(long minorUnits, string currency) =>
        string.Equals(currency, "usd", StringComparison.OrdinalIgnoreCase)
            ? (minorUnits / 100m).ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture)
            : (minorUnits / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + currency.ToUpperInvariant();
}
