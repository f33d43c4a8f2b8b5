namespace Dalrenor.Core.Account;

/// <summary>One signed-in session as the auth server issued it, kept in the account vault.</summary>
public sealed class AccountTokenBundle
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public DateTimeOffset? AccessExpiresAt { get; set; }
    public string UserId { get; set; } = "";
    public string? Email { get; set; }
    /// <summary>From the sign-in provider; shown, never used as identity.</summary>
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>How a sign-in, or a refresh of one, ended; <see cref="Session"/> is set only on success.</summary>
public sealed record SignInOutcome(SignInOutcomeKind Kind, AccountTokenBundle? Session, string? Detail);

/// <summary>Where the signed-in session is kept between runs.</summary>
public interface IAccountTokenStore
{
    AccountTokenBundle? Load();
    void Save(AccountTokenBundle bundle);
    void Clear();
}

/// <summary>
/// The project a vault entry belongs to: the auth server's origin. A session is only ever used
/// against the project that issued it.
/// </summary>
public static class AccountStoreKey
{
    /// <summary>scheme://host[:port] in lower case, or null when <paramref name="url"/> is no absolute http(s) URL.</summary>
    public static string? Origin(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
        {
            return null;
        }
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>Both name a project, and the same one.</summary>
    public static bool SameProject(string? a, string? b) =>
        Origin(a) is { } left && string.Equals(left, Origin(b), StringComparison.Ordinal);
}
