namespace Dalrenor.Core.Account;

/// <summary>
/// The verifier of a sign-in that may create the credit account, kept until the account's first
/// bootstrap has answered, so a crash in between can finish it on the next launch.
/// </summary>
public sealed record PendingSignupVerifier(string UserId, string Origin, string Verifier, DateTimeOffset CreatedAt);

/// <summary>Where the pending signup verifier is kept between runs.</summary>
public interface ISignupVerifierStore
{
    PendingSignupVerifier? Load();
    void Save(PendingSignupVerifier verifier);
    void Clear();
}

/// <summary>When a pending signup verifier may still be presented, and how its bootstrap is retried.</summary>
public static class SignupVerifierRules
{
    /// <summary>How long a verifier stays presentable after its sign-in.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    /// <summary>How long the background bootstrap retries keep going after the sign-in.</summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromMinutes(30);

    /// <summary>The bootstrap call's own timeout, shorter than an ordinary read's.</summary>
    public static readonly TimeSpan BootstrapTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The verifier is this user's, for this project, and not too old.</summary>
    public static bool Belongs(PendingSignupVerifier pending, string? userId, string? origin, DateTimeOffset now) =>
        string.Equals(pending.UserId, userId, StringComparison.Ordinal)
        && AccountStoreKey.SameProject(pending.Origin, origin)
        && now >= pending.CreatedAt && now - pending.CreatedAt <= MaxAge;

    public static bool Retrying(PendingSignupVerifier pending, DateTimeOffset now) =>
        now - pending.CreatedAt <= RetryWindow;

    /// <summary>The wait before retry <paramref name="attempt"/> (from 0): 5 s doubling, at most 5 minutes.</summary>
    public static TimeSpan RetryGap(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Clamp(attempt, 0, 10))));

    /// <summary>
    /// A failure that a later try may get past: no answer at all, a timeout, or the server being
    /// busy or down. A refusal (a 4xx other than 408 and 429) ends the signup attempt.
    /// </summary>
    public static bool MayAnswerLater(Exception failure) => failure switch
    {
        HostedApiException { StatusCode: null } => true,
        HostedApiException { StatusCode: { } code } => code is 408 or 429 or >= 500,
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: { } status } => (int)status is 408 or 429 or >= 500,
        TimeoutException or TaskCanceledException => true,
        _ => false,
    };
}
