namespace Dalrenor.Core.Account;

/// <summary>The account's credits as the balance read returns them.</summary>
public sealed record CreditBalance(long Total, long Reserved, long Available)
{
    /// <summary>True for an owner's testing account.</summary>
    public bool OwnerTesting { get; init; }

    /// <summary>The next batch of credits to expire, or null when none will.</summary>
    public CreditExpiry? NextExpiry { get; init; }
}

/// <summary>A number of credits that expire at a given time.</summary>
public sealed record CreditExpiry(long Credits, DateTimeOffset At);

/// <summary>A plan on sale: its tier, the name shown and the credits it grants each period.</summary>
public sealed record BillingPlanOffer(string TierKey, string DisplayName, long Credits)
{
    public string CreditsLine() => $"{FormatCredits(Credits)} credits";

    public static string FormatCredits(long credits) => HostedApiErrors.Credits(credits);
}

/// <summary>The one-off credit pack on sale.</summary>
public sealed record CreditPackOffer(long Credits);
