namespace Dalrenor.Environments;

/// <summary>
/// What the running app talks to: its Supabase project, the backend hosts it calls,
/// the Stripe account and the e-mail sender of one environment.
/// </summary>
public sealed record EnvironmentIdentity(
    string SupabaseProjectRef,
    string SupabaseAnonKey,
    string GatewayHost,
    string AccountsHost,
    string StripeAccountId,
    string EmailSender,
    string SupabaseCustomHost = "",
    string EventsHost = "",
    string UpdateHost = "")
{
    /// <summary>
    /// The path an installed copy fetches its update feed from on <see cref="UpdateHost"/>.
    /// </summary>
    public const string UpdateFeedPath = "/windows/stable.json";

    /// <summary>
    /// The production environment's values.
    /// </summary>
    public static EnvironmentIdentity Production { get; } = new(
        SupabaseProjectRef: "your-project-ref",
        SupabaseAnonKey: "YOUR_SUPABASE_PUBLISHABLE_KEY",
        GatewayHost: "gateway.app.example",
        AccountsHost: "accounts.app.example",
        StripeAccountId: "YOUR_STRIPE_ACCOUNT_ID",
        EmailSender: "noreply@auth.app.example",
        SupabaseCustomHost: "auth.app.example",
        EventsHost: "gateway.app.example",
        UpdateHost: "download.app.example");

    /// <summary>The project as the app uses it — its <c>supabase.co</c> address.</summary>
    /// <remarks>Always the <c>supabase.co</c> address, even where
    /// <see cref="SupabaseCustomHost"/> is set.</remarks>
    public string SupabaseUrl => SupabaseProjectRef.Length == 0
        ? ""
        : $"https://{SupabaseProjectRef}.supabase.co";

    /// <summary>Where the gateway can be reached.</summary>
    public string GatewayUrl => GatewayHost.Length == 0 ? "" : $"https://{GatewayHost}";

    /// <summary>Where the account website is served from.</summary>
    public string AccountsUrl => AccountsHost.Length == 0 ? "" : $"https://{AccountsHost}";

    /// <summary>Where usage events are sent.</summary>
    public string EventsUrl => EventsHost.Length == 0 ? "" : $"https://{EventsHost}";

    /// <summary>Where an installed copy reads its update feed, or empty to leave updating off.</summary>
    public string UpdateFeedUrl => UpdateHost.Length == 0 ? "" : $"https://{UpdateHost}{UpdateFeedPath}";

    /// <summary>Every host the app talks to.</summary>
    private IEnumerable<string> Hosts =>
        new[] { GatewayHost, AccountsHost, EventsHost, UpdateHost }.Where(h => h.Length > 0);

    /// <summary>
    /// Whether <paramref name="host"/> is EXACTLY one of this environment's hosts — never a
    /// foreign host that merely contains or suffixes one of ours, and never empty.
    /// </summary>
    public bool NamesHost(string? host)
    {
        // Null, blank and whitespace-only hosts reduce to empty here, so they never match even an
        // environment whose hosts are all empty.
        var bare = BareHost(host);
        // The comparison is exact and case-insensitive: "evil-gateway.app.example" or
        // "gateway.app.example.evil" fails against "gateway.app.example".
        return bare.Length > 0 && Hosts.Any(h => string.Equals(bare, h, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the allow-list <paramref name="entry"/> covers one of this environment's
    /// hosts: an exact host, or a <c>*.</c> wildcard that one of the hosts ends in.
    /// </summary>
    /// <remarks>
    /// Wider than <see cref="NamesHost"/>, which accepts exact hosts only.
    /// </remarks>
    public bool CoversHost(string? entry)
    {
        // An exact host entry, with or without port or trailing dot, is accepted before any
        // wildcard handling.
        if (NamesHost(entry))
        {
            return true;
        }

        var bare = BareHost(entry);
        if (!bare.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // Keeps the leading dot, so "*.app.example" becomes ".app.example" and matches
        // "gateway.app.example" but not "app.example" itself or "myapp.example".
        var suffix = bare[1..];
        return Hosts.Any(h => h.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="url"/> points at one of <b>this environment's</b> hosts.
    /// </summary>
    /// <remarks>
    /// Not a suffix check: the URL is parsed first and its host compared exactly.
    /// </remarks>
    public bool NamesHostOf(string? url)
    {
        // IdnHost gives the punycode form of an international name, so look-alike Unicode hosts
        // compare as their ASCII spelling rather than as ours.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && NamesHost(uri.IdnHost);
    }

    /// <summary>
    /// Whether a project ref or URL names this environment's Supabase project, by project
    /// ref or by its custom host.
    /// </summary>
    public bool NamesSupabaseProject(string? projectRefOrUrl)
    {
        // With no project ref configured, nothing counts as this project, not even an empty input.
        if (SupabaseProjectRef.Length == 0 || string.IsNullOrWhiteSpace(projectRefOrUrl))
        {
            return false;
        }

        var value = projectRefOrUrl.Trim();
        // A value that is not a URL is already the project ref.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // The custom host is checked before the supabase.co suffix because it carries no
            // project ref to compare.
            var host = BareHost(uri.IdnHost);
            if (SupabaseCustomHost.Length > 0
                && string.Equals(host, BareHost(SupabaseCustomHost), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            value = host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase)
                ? host[..^".supabase.co".Length]
                : host;
        }

        return string.Equals(value, SupabaseProjectRef, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when at least one backend host is known.</summary>
    public bool HasHosts => Hosts.Any();

    /// <summary>True for the <c>*</c> entry that stands for any host.</summary>
    public static bool IsAnyHost(string? entry) => BareHost(entry) == "*";

    /// <summary>
    /// Trimmed host with any port and trailing dot removed, for comparison.
    /// </summary>
    /// <remarks>Scheme and path are not handled: callers pass a host or a wildcard entry.</remarks>
    public static string BareHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return "";
        }

        var value = host.Trim();

        // A port is only stripped behind a name: a bare IPv6 address's last colon is
        // part of the address, and a leading colon starts one.
        var colon = value.IndexOf(':');
        // Strips only a single colon followed by digits: "host:8443" becomes "host", while "::1",
        // ":80" and "host:" stay as they are.
        if (colon > 0 && colon == value.LastIndexOf(':') && colon < value.Length - 1
            && value[(colon + 1)..].All(char.IsAsciiDigit))
        {
            value = value[..colon];
        }

        // A fully qualified "gateway.app.example." compares equal to "gateway.app.example".
        return value.TrimEnd('.');
    }

    /// <summary>
    /// Whether the address inside <paramref name="sender"/> is this environment's
    /// e-mail sender.
    /// </summary>
    public bool NamesEmailSender(string? sender)
    {
        // An environment without a sender matches no sender, including an empty one.
        return EmailSender.Length > 0
            && string.Equals(EmailAddressOf(sender), EmailSender, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The address inside a sender string, which may be <c>Name &lt;address&gt;</c> or a
    /// bare address.
    /// </summary>
    public static string EmailAddressOf(string? sender)
    {
        if (string.IsNullOrWhiteSpace(sender))
        {
            return "";
        }

        var value = sender.Trim();
        var open = value.LastIndexOf('<');
        var close = value.LastIndexOf('>');
        // Unmatched or reversed brackets fall back to the whole trimmed string.
        return open >= 0 && close > open
            ? value[(open + 1)..close].Trim()
            : value;
    }
}
