namespace Dalrenor.Core.Account;

/// <summary>
/// The signed-in account as the rest of the process sees it. The app sets <see cref="Session"/>
/// when its account service starts; until then nobody is signed in.
/// </summary>
public static class HostedRuntime
{
    public static IAccountSessionSource? Session { get; set; }

    public static bool IsSignedIn => Session?.IsSignedIn == true;

    public static string? AccessToken => Session?.AccessToken;
}

/// <summary>The account session the app keeps: who is signed in, their token and cached balance.</summary>
public interface IAccountSessionSource
{
    bool IsSignedIn { get; }
    string? UserId { get; }
    string? AccessToken { get; }
    CreditBalance? Balance { get; }
    string? BalanceError { get; }
    Task RefreshBalanceAsync(CancellationToken cancellationToken = default);
}
