using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Account;

public enum AccountEmailUpdatesStatus { Unsubscribed, ConfirmationPending, Subscribed, Suppressed }

/// <summary>The account's product-email preference as the accounts server reports it.</summary>
public sealed record AccountEmailUpdatesState(AccountEmailUpdatesStatus Status, bool Available, bool ConfirmationSent = false)
{
    public bool IsConfirmed => Status == AccountEmailUpdatesStatus.Subscribed;

    public bool IsPending => Status == AccountEmailUpdatesStatus.ConfirmationPending;

    /// <summary>The box shows what the user asked for: ticked once subscribing, even before the link is opened.</summary>
    public bool IsChecked => IsConfirmed || IsPending;

    public bool CanSubscribe => Available && Status is AccountEmailUpdatesStatus.Unsubscribed or AccountEmailUpdatesStatus.ConfirmationPending;

    public bool CanUnsubscribe => Available && Status is AccountEmailUpdatesStatus.Subscribed or AccountEmailUpdatesStatus.ConfirmationPending;
}

/// <summary>
/// Reads and changes the signed-in account's email-updates preference on the accounts server
/// (<c>/api/email-updates</c>). A subscription needs the confirmation link the server mails;
/// failures arrive as <see cref="HostedApiException"/> with the server's code.
/// </summary>
public sealed class EmailUpdatesClient(HttpClient? http)
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _http = http ?? SharedHttp;

    public Task<AccountEmailUpdatesState> GetStatusAsync(string accountsUrl, string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, accountsUrl, accessToken, null, cancellationToken);

    public Task<AccountEmailUpdatesState> SetSubscribedAsync(string accountsUrl, string accessToken, bool subscribed, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, accountsUrl, accessToken, JsonContent.Create(new { subscribed }), cancellationToken);

    private async Task<AccountEmailUpdatesState> SendAsync(HttpMethod method, string accountsUrl, string accessToken,
        HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, accountsUrl.TrimEnd('/') + "/api/email-updates") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new HostedApiException("Email updates could not be reached.", code: "network_error");
        }
        using (response)
        {
            await HostedApiErrors.ThrowIfUnsuccessfulAsync(response, cancellationToken).ConfigureAwait(false);
            return Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    internal static AccountEmailUpdatesState Parse(string json)
    {
        JsonObject? row;
        try { row = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { row = null; }
        var status = (string?)row?["status"] switch
        {
            "subscribed" => AccountEmailUpdatesStatus.Subscribed,
            "confirmation_pending" or "pending" => AccountEmailUpdatesStatus.ConfirmationPending,
            "suppressed" => AccountEmailUpdatesStatus.Suppressed,
            "unsubscribed" => AccountEmailUpdatesStatus.Unsubscribed,
            _ => throw new HostedApiException("Email updates answered in an unexpected shape.", code: "email_updates_unavailable"),
        };
        return new AccountEmailUpdatesState(status, (bool?)row!["available"] ?? true, (bool?)row["confirmation_sent"] ?? false);
    }
}

/// <summary>The words the email-updates surfaces show for a failure code.</summary>
public static class EmailUpdatesSurfaceCopy
{
    public static string ForError(string code) => code switch
    {
        "network_error" => "Email updates could not be reached. Check the connection and try again.",
        "unauthorized" => "Sign in again to change email updates.",
        "accounts_not_configured" => "Email updates are not available in this build.",
        "email_updates_unavailable" => "Email updates are not available right now. Try again later.",
        "rate_limited" => "Too many requests. Try again in a minute.",
        _ => "Email updates could not be changed.",
    };

    /// <summary>Codes that are a state of the service rather than the user's mistake, shown muted.</summary>
    public static bool IsCalm(string code) => code is "accounts_not_configured" or "email_updates_unavailable";
}

/// <summary>Whether the one-time offer of email updates after a first sign-in is shown.</summary>
public static class EmailUpdatesPromptRules
{
    /// <summary>Nothing to offer: the account already chose, or the address can't be mailed.</summary>
    public static bool ShouldRetireWithoutShowing(AccountEmailUpdatesState state) =>
        state.Available && state.Status != AccountEmailUpdatesStatus.Unsubscribed;

    public static bool ShouldOfferAfterSignIn(AccountEmailUpdatesState state, string projectUrl, string? userId,
        FileEmailUpdatesPromptStore store) =>
        state.CanSubscribe && state.Status == AccountEmailUpdatesStatus.Unsubscribed
        && !string.IsNullOrEmpty(userId) && !store.WasOffered(projectUrl, userId);
}

/// <summary>The accounts (per project and user) that have been offered email updates, in a small JSON file.</summary>
public sealed class FileEmailUpdatesPromptStore(string? path)
{
    private readonly string _path = path ?? Path.Combine(UserDataRoots.LocalAppDataRoot, "email-updates-offered.json");
    private readonly object _gate = new();

    public bool WasOffered(string projectUrl, string? userId)
    {
        lock (_gate) return Read().Contains(Key(projectUrl, userId));
    }

    public void MarkOffered(string projectUrl, string? userId)
    {
        lock (_gate)
        {
            var keys = Read();
            if (!keys.Add(Key(projectUrl, userId))) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(keys));
        }
    }

    private static string Key(string projectUrl, string? userId) => (AccountStoreKey.Origin(projectUrl) ?? projectUrl) + "|" + userId;

    private HashSet<string> Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(_path)) ?? [] : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
