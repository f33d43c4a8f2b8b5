/*
 * Builds the browser authorize URL for a PKCE sign-in and makes the auth server's token and logout
 * calls, each through one HttpClient (injected or shared) with the anon key header added by
 * Request. Code exchange and refresh both go through TokenAsync, which sorts every answer into an
 * outcome: rate limiting, server errors and lost transport become Unknown, other refusals become
 * Rejected, and only a readable session becomes Exchanged. ReadSession turns the token JSON into
 * an AccountTokenBundle and returns null instead of throwing on malformed or incomplete answers.
 * Logout, unlike the token calls, lets failures escape as exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Account;

/// <summary>
/// The auth server's REST calls the app makes: the browser authorize URL for a PKCE sign-in, the
/// code exchange, refresh and logout. Every answer is an outcome; only a session the server issued
/// is <see cref="SignInOutcomeKind.Exchanged"/>.
/// </summary>
public sealed class SupabaseAuthClient
{
    /// <summary>
    /// Used by every instance that is given no client; its 30-second timeout shows up as a
    /// TaskCanceledException, which TokenAsync maps to an Unknown outcome.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _baseUrl;
    private readonly string _anonKey;
    private readonly HttpClient _http;

    public SupabaseAuthClient(string baseUrl, string anonKey, HttpClient? http = null)
    {
        // Trimming the trailing slash keeps the paths appended by Request, which all begin with
        // "/", from producing a doubled slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _anonKey = anonKey;
        _http = http ?? SharedHttp;
    }

    /// <summary>Where the browser starts a Google sign-in that returns a code to <paramref name="redirect"/>.</summary>
    public string AuthorizeUrl(string challenge, string redirect, string scopes) =>
        $"{_baseUrl}/auth/v1/authorize?provider=google&redirect_to={Uri.EscapeDataString(redirect)}" +
        $"&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=s256&scopes={Uri.EscapeDataString(scopes)}";

    /// <summary>Trades the callback's code, with the verifier that made its challenge, for a session.</summary>
    public Task<SignInOutcome> ExchangeCodeAsync(string code, string verifier, CancellationToken cancellationToken) =>
        TokenAsync("pkce", new JsonObject { ["auth_code"] = code, ["code_verifier"] = verifier }, cancellationToken);

    public Task<SignInOutcome> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        TokenAsync("refresh_token", new JsonObject { ["refresh_token"] = refreshToken }, cancellationToken);

    /// <summary>Revokes the session the access token belongs to.</summary>
    public async Task LogoutAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, "/auth/v1/logout");
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A failed logout throws here, so the caller decides whether a revoke that did not happen
        // matters.
        response.EnsureSuccessStatusCode();
    }

    private async Task<SignInOutcome> TokenAsync(string grant, JsonObject body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = Request(HttpMethod.Post, $"/auth/v1/token?grant_type={grant}");
            request.Content = JsonContent.Create(body);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A 429 or any 5xx means the server may still accept the same grant later, so it is
            // Unknown rather than Rejected; for example, a 503 gives "auth_unavailable" while a
            // 400 gives "auth_code_rejected".
            if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
                return new(SignInOutcomeKind.Unknown, null, "auth_unavailable");
            if (!response.IsSuccessStatusCode)
                return new(SignInOutcomeKind.Rejected, null, "auth_code_rejected");
            var session = ReadSession(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return session is null
                ? new(SignInOutcomeKind.Rejected, null, "no_session")
                : new(SignInOutcomeKind.Exchanged, session, null);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only transport failures and timeouts land here; a cancellation the caller asked for
            // is not caught and propagates.
            return new(SignInOutcomeKind.Unknown, null, "auth_transport_lost");
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Add("apikey", _anonKey);
        return request;
    }

    /// <summary>The session in a token answer, or null when it lacks a token or a user.</summary>
    internal static AccountTokenBundle? ReadSession(string json)
    {
        JsonNode? root;
        // Malformed JSON yields null, which TokenAsync reports as a "no_session" rejection.
        try { root = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException) { return null; }
        var access = (string?)root?["access_token"];
        var user = root?["user"];
        var userId = (string?)user?["id"];
        // Passing this check means root and user are both non-null, which the null-forgiving
        // operators below rely on.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(userId)) return null;

        // An absolute expires_at wins over a relative expires_in; with only expires_in of 3600 the
        // expiry is one hour from now, and with neither it stays null.
        DateTimeOffset? expires = root!["expires_at"] is JsonValue at && at.TryGetValue(out long unix)
            ? DateTimeOffset.FromUnixTimeSeconds(unix)
            : root["expires_in"] is JsonValue inValue && inValue.TryGetValue(out long seconds)
                ? DateTimeOffset.UtcNow.AddSeconds(seconds)
                : null;
        // Name and picture each fall back across two metadata keys, so either spelling fills the
        // bundle.
        var metadata = user!["user_metadata"];
        return new AccountTokenBundle
        {
            AccessToken = access,
            RefreshToken = (string?)root["refresh_token"],
            AccessExpiresAt = expires,
            UserId = userId,
            Email = (string?)user["email"],
            DisplayName = (string?)metadata?["full_name"] ?? (string?)metadata?["name"],
            AvatarUrl = (string?)metadata?["avatar_url"] ?? (string?)metadata?["picture"],
        };
    }
}
