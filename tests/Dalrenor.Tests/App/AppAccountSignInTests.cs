using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
using Xunit;

namespace Dalrenor.Tests.App;

public class AppAccountSignInTests
{
    private sealed class AuthServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
    }

    private static SupabaseAuthClient Client(Func<HttpRequestMessage, string, HttpResponseMessage> answer) =>
        new("https://project.example", "anon", new HttpClient(new AuthServer(answer)));

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task BrowserCallbackIsTradedOnceForASession()
    {
        var flow = new GoogleSignInFlow();
        using var loopback = new LoopbackCallbackServer(0);
        var redirect = $"http://127.0.0.1:{loopback.Port}/callback";
        var intent = flow.Begin(redirect, GoogleSignInFlow.Lifetime);
        var client = Client((request, body) =>
        {
            var sent = JsonNode.Parse(body)!;
            Assert.Equal("https://project.example/auth/v1/token?grant_type=pkce", request.RequestUri!.ToString());
            Assert.Equal("the-code", (string?)sent["auth_code"]);
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes((string)sent["code_verifier"]!)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(intent.Challenge, challenge);
            return Json(HttpStatusCode.OK, """{"access_token":"at","refresh_token":"rt","expires_in":3600,"user":{"id":"u1","email":"a@b.c","user_metadata":{"full_name":"Ann"}}}""");
        });
        Assert.Contains($"code_challenge={intent.Challenge}", client.AuthorizeUrl(intent.Challenge, redirect, "email profile"));

        var wait = loopback.WaitAsync("/callback", TimeSpan.FromSeconds(10), CancellationToken.None);
        using (var browser = new HttpClient())
        {
            Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"http://127.0.0.1:{loopback.Port}/favicon.ico")).StatusCode);
            var page = await browser.GetStringAsync($"{redirect}?code=the-code");
            Assert.Contains("signed in", page);
        }
        var callback = await wait;
        var outcome = await flow.CompleteAsync(callback, client, CancellationToken.None);

        Assert.Equal(SignInOutcomeKind.Exchanged, outcome.Kind);
        Assert.Equal(("u1", "at", "rt", "Ann"), (outcome.Session!.UserId, outcome.Session.AccessToken, outcome.Session.RefreshToken, outcome.Session.DisplayName));
        Assert.True(outcome.Session.AccessExpiresAt > DateTimeOffset.UtcNow.AddMinutes(59));
        Assert.Equal(SignInOutcomeKind.Replay, (await flow.CompleteAsync(callback, client, CancellationToken.None)).Kind);
    }

    [Fact]
    public async Task CallbacksThatCannotSignInSayWhyWithoutCallingTheServer()
    {
        var client = Client((_, _) => throw new InvalidOperationException("no exchange expected"));
        var flow = new GoogleSignInFlow();
        Assert.Equal("no_intent", (await flow.CompleteAsync(new("c", null, null), client, default)).Detail);

        flow.Begin("http://127.0.0.1/callback", GoogleSignInFlow.Lifetime);
        Assert.Equal((SignInOutcomeKind.Rejected, "provider_error"), Kind(await flow.CompleteAsync(new(null, "access_denied", null), client, default)));
        Assert.Equal((SignInOutcomeKind.Rejected, "missing_code"), Kind(await flow.CompleteAsync(new(null, null, null), client, default)));
        Assert.Equal((SignInOutcomeKind.Expired, "expired"), Kind(await flow.CompleteAsync(new(null, null, null, TimedOut: true), client, default)));
        flow.Cancel();
        Assert.Equal((SignInOutcomeKind.Cancelled, "cancelled"), Kind(await flow.CompleteAsync(new("c", null, null), client, default)));

        flow.Begin("http://127.0.0.1/callback", TimeSpan.FromMilliseconds(-1));
        Assert.Equal(SignInOutcomeKind.Expired, (await flow.CompleteAsync(new("c", null, null), client, default)).Kind);
    }

    private static (SignInOutcomeKind, string?) Kind(SignInOutcome outcome) => (outcome.Kind, outcome.Detail);

    [Fact]
    public async Task RefreshOnlyDropsTheSessionWhenTheServerRefusesIt()
    {
        Assert.Equal((SignInOutcomeKind.Rejected, "auth_code_rejected"),
            Kind(await Client((_, _) => Json(HttpStatusCode.BadRequest, "{}")).RefreshAsync("rt", default)));
        Assert.Equal((SignInOutcomeKind.Rejected, "no_session"),
            Kind(await Client((_, _) => Json(HttpStatusCode.OK, """{"access_token":"at"}""")).RefreshAsync("rt", default)));
        Assert.Equal((SignInOutcomeKind.Unknown, "auth_unavailable"),
            Kind(await Client((_, _) => Json(HttpStatusCode.ServiceUnavailable, "")).RefreshAsync("rt", default)));
        Assert.Equal((SignInOutcomeKind.Unknown, "auth_transport_lost"),
            Kind(await Client((_, _) => throw new HttpRequestException("down")).RefreshAsync("rt", default)));
    }

    [Fact]
    public void VaultEntriesAndSignupVerifiersStayWithTheirProjectAndUser()
    {
        Assert.True(AccountStoreKey.SameProject("https://Project.example/", "https://project.example/auth/v1"));
        Assert.False(AccountStoreKey.SameProject("https://project.example", "https://other.example"));
        Assert.False(AccountStoreKey.SameProject(null, null));
        Assert.Null(AccountStoreKey.Origin("file:///tmp/x"));

        var now = DateTimeOffset.UtcNow;
        var pending = new PendingSignupVerifier("u1", "https://project.example", "v", now.AddHours(-1));
        Assert.True(SignupVerifierRules.Belongs(pending, "u1", "https://project.example", now));
        Assert.False(SignupVerifierRules.Belongs(pending, "u2", "https://project.example", now));
        Assert.False(SignupVerifierRules.Belongs(pending, "u1", "https://project.example", now.AddDays(2)));
        Assert.False(SignupVerifierRules.Retrying(pending, now));

        Assert.True(SignupVerifierRules.MayAnswerLater(new HostedApiException("could not be read", code: "balance_unavailable")));
        Assert.False(SignupVerifierRules.MayAnswerLater(new HostedApiException("refused", 403, "signup_verifier_rejected")));
        Assert.True(SignupVerifierRules.MayAnswerLater(new HttpRequestException("down")));
        Assert.True(SignupVerifierRules.MayAnswerLater(new HttpRequestException("busy", null, HttpStatusCode.TooManyRequests)));
        Assert.False(SignupVerifierRules.MayAnswerLater(new HttpRequestException("no", null, HttpStatusCode.Forbidden)));
    }
}
