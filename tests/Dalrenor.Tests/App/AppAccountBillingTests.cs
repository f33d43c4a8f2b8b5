/*
 * Tests for the account email-updates, offer-once and billing clients, run against a fake
 * HttpMessageHandler instead of a network. Each test wires a lambda that checks the outgoing
 * request and returns a canned JSON reply, then asserts how the client turns that reply into state
 * or a HostedApiException.
 */
using System.Net;
using System.Text;
using Dalrenor.Core.Account;
using Xunit;

namespace Dalrenor.Tests.App;

public class AppAccountBillingTests
{
    /// <summary>
    /// Reads the request body before calling answer, so a lambda can assert on the sent JSON. A
    /// request with no content is passed as an empty string rather than null.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
    }

    private static HttpClient Http(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => new(new Server(answer));

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task SubscribingToEmailUpdatesWaitsForTheConfirmationLink()
    {
        var client = new EmailUpdatesClient(Http((request, body) =>
        {
            Assert.Equal("https://accounts.example/api/email-updates", request.RequestUri!.ToString());
            Assert.Equal("Bearer at", request.Headers.Authorization!.ToString());
            Assert.Contains("\"subscribed\":true", body);
            return Json(HttpStatusCode.OK, """{"status":"confirmation_pending","available":true,"confirmation_sent":true}""");
        }));

        // The base URL is given with a trailing slash, while the check above expects a single
        // slash before "api", so the client is expected to join the two without doubling it.
        var state = await client.SetSubscribedAsync("https://accounts.example/", "at", true);

        Assert.Equal((AccountEmailUpdatesStatus.ConfirmationPending, true, false), (state.Status, state.IsChecked, state.IsConfirmed));
        Assert.True(state.ConfirmationSent && state.CanSubscribe && state.CanUnsubscribe);
        Assert.True(EmailUpdatesPromptRules.ShouldRetireWithoutShowing(state));

        var refused = new EmailUpdatesClient(Http((_, _) => Json(HttpStatusCode.TooManyRequests, """{"error":"rate_limited"}""")));
        // A 429 whose body carries "error":"rate_limited" is expected to surface as
        // HostedApiException with that value as its Code.
        Assert.Equal("rate_limited", (await Assert.ThrowsAsync<HostedApiException>(() => refused.GetStatusAsync("https://accounts.example", "at"))).Code);
    }

    [Fact]
    public void TheFirstSignInOfferIsMadeOncePerAccountAndProject()
    {
        // A fresh GUID folder per run keeps earlier runs' offer records from leaking into this
        // test.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "offered.json");
        var store = new FileEmailUpdatesPromptStore(path);
        var open = new AccountEmailUpdatesState(AccountEmailUpdatesStatus.Unsubscribed, Available: true);

        Assert.True(EmailUpdatesPromptRules.ShouldOfferAfterSignIn(open, "https://project.example", "u1", store));
        // The offer is marked with a trailing slash but checked without one, so the store must
        // treat both forms of the project URL as the same.
        store.MarkOffered("https://project.example/", "u1");
        // A new store on the same path must still see the mark, which proves the mark is persisted
        // to the file rather than held in memory.
        Assert.False(EmailUpdatesPromptRules.ShouldOfferAfterSignIn(open, "https://project.example", "u1", new FileEmailUpdatesPromptStore(path)));
        Assert.True(EmailUpdatesPromptRules.ShouldOfferAfterSignIn(open, "https://project.example", "u2", store));
        Assert.False(EmailUpdatesPromptRules.ShouldOfferAfterSignIn(open with { Available = false }, "https://project.example", "u2", store));
    }

    [Fact]
    public async Task CheckoutOpensOnlyAStripePageAndThePlanIsWhatTheRowSays()
    {
        var billing = new BillingClient(Http((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/billing/checkout" when body.Contains("\"tier\":\"pro\"") => Json(HttpStatusCode.OK, """{"url":"https://checkout.stripe.com/c/1","reused":true}"""),
            "/api/billing/top-up" => Json(HttpStatusCode.OK, """{"url":"https://pay.example/phish"}"""),
            "/rest/v1/subscriptions" => Json(HttpStatusCode.OK, "[]"),
            _ => Json(HttpStatusCode.NotFound, "{}"),
        }));

        Assert.Equal(new CheckoutStart("https://checkout.stripe.com/c/1", true), await billing.StartCheckoutAsync("https://accounts.example", "at", "pro"));
        Assert.Equal("invalid_billing_url", (await Assert.ThrowsAsync<HostedApiException>(() => billing.StartTopUpAsync("https://accounts.example", "at", 2))).Code);
        // An empty subscriptions array is expected to read as no subscription, returned as null.
        Assert.Null(await billing.ReadSubscriptionAsync("https://project.example", "anon", "at"));
        Assert.False(BillingClient.IsStripeUrl("http://checkout.stripe.com/c/1"));
        // A Stripe-looking host that ends in another domain must not pass, and neither must plain
        // http.
        Assert.False(BillingClient.IsStripeUrl("https://stripe.com.evil.example/"));
    }

    [Fact]
    public void ACreditPackHasArrivedOnlyWhenANewGrantOfItsAmountShowsUp()
    {
        var old = new TopUpGrantMark(Guid.NewGuid(), 1500, DateTimeOffset.UtcNow.AddDays(-1));
        var fresh = new TopUpGrantMark(Guid.NewGuid(), 1500, DateTimeOffset.UtcNow);

        Assert.Equal(fresh, CreditPackOffer.ArrivedGrant(true, old, [fresh, old], 1500));
        // The only grant present is the one already known, so nothing counts as newly arrived.
        Assert.Null(CreditPackOffer.ArrivedGrant(true, old, [old], 1500));
        // A new grant of a different amount does not count as the pack arriving.
        Assert.Null(CreditPackOffer.ArrivedGrant(true, null, [fresh with { Amount = 500 }], 1500));
        Assert.Null(CreditPackOffer.ArrivedGrant(false, null, [fresh], 1500));
        Assert.False(CreditPackOffer.IsEntitled(new AccountSubscription("pro", "canceled", false, null)));
        // A count of 3 with both values set to 500 is expected to give a label of 3 × 500 = 1,500
        // credits, with the price in dollars to two decimals.
        Assert.Equal("Buy 1,500 credits · $15.00", new CreditPackOffer(500) { UnitAmount = 500 }.ActionLabel(3));
    }
}
