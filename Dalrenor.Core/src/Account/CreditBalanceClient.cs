/*
 * Reads a signed-in user's credit balance in one of two ways: from a Supabase RPC endpoint, or
 * from an account gateway's bootstrap endpoint that also reports a signup grant. Both paths build
 * a POST that carries the user's bearer token and pass it to ReadRowAsync. ReadRowAsync turns
 * transport failures, error statuses and malformed or unexpected JSON into HostedApiException, and
 * treats an empty body or a JSON null as no balance. Balance maps the resulting row to a
 * CreditBalance. A separate static class finds, caches and validates a development JSON file of
 * backend values, and its lock-guarded test overrides change which path is read.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Account;

public sealed class CreditBalanceClient
{
    private readonly HttpClient _http;
    private readonly string _supabaseUrl;
    private readonly string _anonKey;

    public CreditBalanceClient(string supabaseUrl, string anonKey, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(supabaseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(anonKey);
        _supabaseUrl = supabaseUrl.TrimEnd('/');
        _anonKey = anonKey;
        // The client created here has a 15-second timeout. A timeout surfaces as
        // TaskCanceledException, which ReadRowAsync reports as balance_unavailable.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<CreditBalance?> ReadAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // The RPC takes no arguments, so the body is an empty object. Which user's balance is read
        // comes from the bearer token set below.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_supabaseUrl}/rest/v1/rpc/my_credit_balance")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        // The anon key goes in the apikey header, while the user's access token goes in
        // Authorization.
        request.Headers.TryAddWithoutValidation("apikey", _anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await ReadResponseAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This shares the gateway call with BootstrapSignInAsync, passes no verifier and discards the
    /// signup grant.
    /// </summary>
    public async Task<CreditBalance?> BootstrapAsync(string gatewayUrl, string accessToken,
        CancellationToken cancellationToken = default)
        => (await BootstrapSignInAsync(gatewayUrl, accessToken, null, cancellationToken)
                .ConfigureAwait(false))
            .Balance;

    /// <param name="signInVerifier">The PKCE verifier for this sign-in.
    /// Null is accepted (the body becomes <c>{}</c>).</param>
    public async Task<AccountBootstrap> BootstrapSignInAsync(string gatewayUrl, string accessToken,
        string? signInVerifier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        if (!Uri.TryCreate(gatewayUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)) ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException(
                "The account gateway must use HTTPS or a local test endpoint.", nameof(gatewayUrl));
        // An object, never a bare string: `{}` tells the gateway "no verifier".
        const string emptyBody = "{}";
        // A non-null verifier is sent as {"signInVerifier":"…"}. The serializer escapes the value.
        var body = signInVerifier is null
            ? emptyBody
            : JsonSerializer.Serialize(new Dictionary<string, string>
                { ["signInVerifier"] = signInVerifier });
        using var request = new HttpRequestMessage(HttpMethod.Post,
            gatewayUrl.TrimEnd('/') + "/v1/account/bootstrap")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        HostedEndpoints.StampEnvironment(request);
        var row = await ReadRowAsync(request, cancellationToken).ConfigureAwait(false);
        // The grant is kept only when it is a JSON string. A missing key, a number or a null row
        // all give null.
        var signupGrant = row?["signupGrant"] is JsonValue grant && grant.TryGetValue<string>(out var grantText)
            ? grantText
            : null;
        // When the row is null, both the balance and the grant are null.
        return new AccountBootstrap(row is null ? null : Balance(row), signupGrant);
    }

    private async Task<CreditBalance?> ReadResponseAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var row = await ReadRowAsync(request, cancellationToken).ConfigureAwait(false);
        return row is null ? null : Balance(row);
    }

    private async Task<JsonObject?> ReadRowAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // Cancelling through the caller's token also raises TaskCanceledException, so a
            // cancellation surfaces here as the same balance_unavailable error as a timeout.
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new HostedApiException("The credit balance could not be read.",
                code: "balance_unavailable");
        }
        using (response)
        {
            // The body is read before the status check so that an error response's text reaches
            // HostedApiErrors.FromHttp.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw HostedApiErrors.FromHttp((int)response.StatusCode, text);
            JsonNode? node;
            try
            {
                // An empty or whitespace-only body is treated as no balance rather than as
                // malformed JSON.
                node = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                throw new HostedApiException("The credit balance read returned malformed JSON.",
                    code: "balance_unavailable");
            }
            if (node is null || (node is JsonValue scalar && scalar.TryGetValue<object?>(out var value) && value is null))
                return null;
            // A set-returning RPC yields an array, of which only the first element is used. An
            // empty array, an array whose first element is not an object, or a number or string
            // all fall through to null and throw below, rather than returning null.
            JsonObject? row = node switch
            {
                JsonArray { Count: > 0 } array => array[0] as JsonObject,
                JsonObject jsonObject => jsonObject,
                _ => null
            };
            return row ?? throw new HostedApiException("The credit balance read returned an unexpected shape.",
                code: "balance_unavailable");
        }
    }

    private static CreditBalance Balance(JsonObject row)
    {
        // Each figure tries the short key, then the *_credits key, then defaults to 0. For
        // example, {"total_credits":50,"reserved":5} gives total 50, reserved 5 and available 0.
        var balance = new CreditBalance(Number(row, "total") ?? Number(row, "total_credits") ?? 0,
            Number(row, "reserved") ?? Number(row, "reserved_credits") ?? 0,
            Number(row, "available") ?? Number(row, "available_credits") ?? 0)
        {
            // A missing key reads as false.
            OwnerTesting = row["ownerTesting"] is JsonValue ownerTesting &&
                ownerTesting.TryGetValue<bool>(out var owner) && owner,
            NextExpiry = Expiry(row["nextExpiry"])
        };
        return balance;
    }

    private static CreditExpiry? Expiry(JsonNode? node)
    {
        // An expiry is reported only for a positive credit count. A row with "credits":0 or a
        // missing count yields null.
        if (node is not JsonObject row || Number(row, "credits") is not long credits || credits <= 0)
            return null;
        // The "at" value must be a string that DateTimeOffset can parse. With DateTimeStyles.None,
        // a timestamp without an offset is read in the machine's local offset.
        if (row["at"] is not JsonValue value || !value.TryGetValue<string>(out var text) ||
            !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return null;
        return new CreditExpiry(credits, at);
    }

    /// <summary>
    /// The method tries a long first and then an int. A fractional number such as 1.5, a numeric
    /// string such as "5" or a non-value node all give null, which the callers treat as a missing
    /// key.
    /// </summary>
    private static long? Number(JsonObject row, string name)
    {
        if (row[name] is not JsonValue value)
            return null;
        if (value.TryGetValue<long>(out var number))
            return number;
        return value.TryGetValue<int>(out var integer) ? integer : null;
    }
}

/// <summary>What the account endpoint returns in one round trip: the balance (Null when
/// it is unavailable, exactly as ReadAsync returns Null) plus the outcome of the signup
/// grant. The grant is kept separate from the balance.</summary>
public readonly record struct AccountBootstrap(CreditBalance? Balance, string? SignupGrant);

/// <summary>The single public I/O path for development account-service values.</summary>
public static class DevelopmentBackendFile
{
    /// <summary>The one file name.</summary>
    public const string FileName = "development-backend.json";

    /// <summary>The per-user file; the shared root is used when only the file there exists.</summary>
    public static string DefaultPath
    {
        get
        {
            // The per-user file wins whenever it exists. The shared root is used only when the
            // per-user file is missing and the shared one exists. Otherwise the missing per-user
            // path is returned, so ReadText reports null.
            var path = Path.Combine(Dalrenor.Core.IO.UserDataRoots.LocalAppDataRoot, FileName);
            if (File.Exists(path))
                return path;
            var shared = Path.Combine(Dalrenor.Core.IO.UserDataRoots.SharedLocalAppDataRoot, FileName);
            return File.Exists(shared) ? shared : path;
        }
    }

    /// <summary>Test hooks. Production never calls these; the overrides are code, not configuration.</summary>
    private static string? _pathOverride;
    private static string? _defaultPathOverride;
    private static CachedText? _cache;
    /// <summary>
    /// The path override takes precedence over the default-path override, which takes precedence
    /// over DefaultPath. Both setters also drop the cache.
    /// </summary>
    public static string EffectivePath { get { lock (Gate) return _pathOverride ?? _defaultPathOverride ?? DefaultPath; } }
    public static void SetPathForTests(string? path) { lock (Gate) { _pathOverride = path; _cache = null; } }
    public static void SetDefaultPathForTests(string? path) { lock (Gate) { _defaultPathOverride = path; _cache = null; } }

    private static readonly object Gate = new();

    /// <summary>The file's text, or null when there is no file. The ONLY read path for hosted
    /// backend values — no resource, no environment variable, no secrets.json.</summary>
    public static string? ReadText()
    {
        // The path is resolved once so that the existence check, the cache comparison and the read
        // all use the same file.
        var path = EffectivePath;
        var info = new FileInfo(path);
        if (!info.Exists)
            return null;
        // A cached text is reused only when the path, the length and the last-write time all match
        // the current file.
        lock (Gate)
            if (_cache is { } cached && cached.Path == path &&
                cached.Length == info.Length && cached.WrittenUtc == info.LastWriteTimeUtc)
                return cached.Text;
        // The file is read outside the lock. Concurrent callers may each read it, and the later
        // one replaces the cache.
        var text = File.ReadAllText(path);
        lock (Gate)
            _cache = new CachedText(path, info.Length, info.LastWriteTimeUtc, text);
        return text;
    }

    /// <summary>The last text read, with the file metadata it was read under.</summary>
    private sealed record CachedText(string Path, long Length, DateTime WrittenUtc, string Text);

    /// <summary>Parses the development file. Anything but a development environment, a
    /// non-string value, or invalid JSON turns hosted features off.</summary>
    public static bool TryParse(string json, out DevelopmentBackendValues values, out string? problem)
    {
        // Values start all null so that every failing return hands back empty values.
        values = new DevelopmentBackendValues(null, null, null, null, null, null);
        problem = null;
        try
        {
            // Trailing commas and comments are tolerated so the file can be hand-edited.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = doc.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                problem = DisplayPath + " must be a JSON object. Hosted features are off.";
                return false;
            }
            // The environment must be a string that DalrenorEnvironments recognises. A recognised
            // non-development name gets its own message below.
            if (!root.TryGetProperty("environment", out var environment) ||
                environment.ValueKind is not JsonValueKind.String ||
                !Dalrenor.Environments.DalrenorEnvironments.TryParse(environment.GetString(), out var _environment))
            {
                problem = DisplayPath + " must say \"environment\": \"development\". Hosted features are off.";
                return false;
            }
            if (_environment != Dalrenor.Environments.DalrenorEnvironment.Development)
            {
                problem = DisplayPath + " says \"environment\": \"" +
                    Dalrenor.Environments.DalrenorEnvironments.Name(_environment) +
                    "\". A development build uses only a development backend, so hosted features are off.";
                return false;
            }
            string? bad = null;
            // A missing or null property reads as null. A non-string records only the first
            // offending name, yet all six properties are still read.
            string? Read(string name)
            {
                if (!root.TryGetProperty(name, out var element) ||
                    element.ValueKind is JsonValueKind.Null)
                    return null;
                if (element.ValueKind is not JsonValueKind.String)
                {
                    bad ??= name;
                    return null;
                }
                return element.GetString();
            }
            values = new DevelopmentBackendValues(
                Read("supabaseUrl"),
                Read("supabaseAnonKey"),
                Read("gatewayUrl"),
                Read("accountsUrl"),
                Read("eventsUrl"),
                Read("updateFeedUrl"));
            // A single non-string discards every value, including valid ones. For example,
            // "gatewayUrl":5 alongside a good supabaseUrl leaves all six null, and the problem
            // names gatewayUrl.
            if (bad is not null)
            {
                values = new DevelopmentBackendValues(null, null, null, null, null, null);
                problem = $"\"{bad}\" in {DisplayPath} must be a string. Hosted features are off.";
                return false;
            }
            // The method succeeds even when all six values are null, because URLs are not
            // validated here.
            return true;
        }
        catch (JsonException)
        {
            problem = $"{DisplayPath} is not valid JSON. Hosted features are off.";
            return false;
        }
    }

    /// <summary>The file's location as shown to the user.</summary>
    public const string DisplayPath = "%LOCALAPPDATA%\\Dalrenor-Dev\\" + FileName;
}

/// <summary>The values read from the development file.</summary>
public sealed record DevelopmentBackendValues(
    string? SupabaseUrl,
    string? SupabaseAnonKey,
    string? GatewayUrl,
    string? AccountsUrl,
    string? EventsUrl = null,
    string? UpdateFeedUrl = null);
