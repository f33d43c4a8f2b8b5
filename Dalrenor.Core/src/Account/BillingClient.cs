using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Account;

/// <summary>
/// The billing calls of the account pane: plans and the credit pack on sale, checkout, top-up and
/// the billing portal (each opens a Stripe page the accounts server makes), and the reads of the
/// account's plan and recent top-up grants. Nothing here decides that anything was paid: the plan
/// and the grants are only what the server's rows say.
/// </summary>
public sealed class BillingClient(HttpClient? http)
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _http = http ?? SharedHttp;

    /// <summary>Only Stripe's own https pages are opened from a billing answer.</summary>
    public static bool IsStripeUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host == "stripe.com" || uri.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase));

    public async Task<BillingCatalog> ListCatalogAsync(string accountsUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, accountsUrl, "/api/billing/catalog", accessToken, null, null, cancellationToken).ConfigureAwait(false);
        var plans = (root?["plans"] as JsonArray ?? [])
            .Select(p => new BillingPlanOffer((string?)p?["tierKey"] ?? "", (string?)p?["displayName"] ?? "", (long?)p?["credits"] ?? 0)
            {
                UnitAmount = (long?)p?["unitAmount"] ?? 0,
                Currency = (string?)p?["currency"] ?? "usd",
            })
            .Where(p => p.TierKey.Length > 0)
            .ToList();
        var pack = root?["topUp"];
        return new BillingCatalog(plans, new CreditPackOffer((long?)pack?["credits"] ?? 0)
        {
            UnitAmount = (long?)pack?["unitAmount"] ?? 0,
            Currency = (string?)pack?["currency"] ?? "usd",
            MaxQuantity = Math.Max(1, (int?)pack?["maxQuantity"] ?? 1),
        });
    }

    public Task<CheckoutStart> StartCheckoutAsync(string accountsUrl, string accessToken, string tier, CancellationToken cancellationToken = default) =>
        StartAsync(accountsUrl, "/api/billing/checkout", accessToken, new JsonObject { ["tier"] = tier }, cancellationToken);

    public Task<CheckoutStart> StartTopUpAsync(string accountsUrl, string accessToken, int quantity, CancellationToken cancellationToken = default) =>
        StartAsync(accountsUrl, "/api/billing/top-up", accessToken, new JsonObject { ["quantity"] = quantity }, cancellationToken);

    public async Task<string> StartPortalAsync(string accountsUrl, string accessToken, CancellationToken cancellationToken = default) =>
        (await StartAsync(accountsUrl, "/api/billing/portal", accessToken, new JsonObject(), cancellationToken).ConfigureAwait(false)).Url;

    /// <summary>The account's plan row, or null when it has none.</summary>
    public async Task<AccountSubscription?> ReadSubscriptionAsync(string supabaseUrl, string anonKey, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var rows = await SendAsync(HttpMethod.Get, supabaseUrl,
            "/rest/v1/subscriptions?select=tier_key,status,cancel_at_period_end,current_period_end&order=created_at.desc&limit=1",
            accessToken, anonKey, null, cancellationToken).ConfigureAwait(false);
        return rows is JsonArray { Count: > 0 } array && array[0] is JsonObject row
            ? new AccountSubscription((string?)row["tier_key"] ?? "", (string?)row["status"] ?? "",
                (bool?)row["cancel_at_period_end"] ?? false, Time(row["current_period_end"]))
            : null;
    }

    /// <summary>The account's latest top-up grants, newest first.</summary>
    public async Task<IReadOnlyList<TopUpGrantMark>> ReadRecentTopUpGrantsAsync(string supabaseUrl, string anonKey, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var rows = await SendAsync(HttpMethod.Get, supabaseUrl,
            "/rest/v1/credit_grants?select=id,amount,created_at&source=eq.top_up&order=created_at.desc&limit=10",
            accessToken, anonKey, null, cancellationToken).ConfigureAwait(false);
        return (rows as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(row => Guid.TryParse((string?)row["id"], out _))
            .Select(row => new TopUpGrantMark(Guid.Parse((string)row["id"]!), (long?)row["amount"] ?? 0, Time(row["created_at"])))
            .ToList();
    }

    private async Task<CheckoutStart> StartAsync(string accountsUrl, string path, string accessToken, JsonObject body,
        CancellationToken cancellationToken)
    {
        var root = await SendAsync(HttpMethod.Post, accountsUrl, path, accessToken, null, JsonContent.Create(body), cancellationToken).ConfigureAwait(false);
        var url = (string?)root?["url"];
        if (!IsStripeUrl(url))
            throw new HostedApiException(BillingSurfaceCopy.For("invalid_billing_url"), null, "invalid_billing_url");
        return new CheckoutStart(url!, (bool?)root!["reused"] ?? false);
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string baseUrl, string path, string accessToken, string? anonKey,
        HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (anonKey is not null) request.Headers.Add("apikey", anonKey);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new HostedApiException(BillingSurfaceCopy.NetworkError, null, "network_error");
        }
        using (response)
        {
            await HostedApiErrors.ThrowIfUnsuccessfulAsync(response, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { throw new HostedApiException(BillingSurfaceCopy.NetworkError, null, "network_error"); }
        }
    }

    private static DateTimeOffset? Time(JsonNode? node) =>
        DateTimeOffset.TryParse((string?)node, out var at) ? at : null;
}

/// <summary>
/// How often the account pane re-reads after a checkout opens, until the credits show up: quick at
/// first, then slower, within a budget. While the account's push connection is live a tickle ends
/// each wait, so one slow gap is enough.
/// </summary>
public static class CheckoutWatchSchedule
{
    public static readonly TimeSpan PushGap = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(15);

    public static IReadOnlyList<TimeSpan> Gaps() =>
    [
        .. Enumerable.Repeat(TimeSpan.FromSeconds(3), 10),
        .. Enumerable.Repeat(TimeSpan.FromSeconds(10), 12),
        .. Enumerable.Repeat(TimeSpan.FromSeconds(30), 24),
    ];
}
