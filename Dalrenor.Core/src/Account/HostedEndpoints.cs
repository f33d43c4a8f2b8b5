using System.Collections.Generic;
using System.Reflection;

using Dalrenor.Core.IO;
using Dalrenor.Environments;

namespace Dalrenor.Core.Account;

/// <summary>
/// The hosted backend this build uses.
/// </summary>
/// <remarks>
/// <para>
/// A release build is compiled for <c>production</c>; its supabase.co host, gateway host, accounts
/// host and feed root are compiled in, and none of them is configurable at runtime.
/// </para>
/// <para>
/// A development build is compiled for <c>development</c> and reads its backend from
/// %LOCALAPPDATA%\Dalrenor-Dev\development-backend.json, with environment variables overriding any
/// member. When that file and those variables name nothing, the build has no backend and hosted
/// sign-in stays off. It never falls back to production.
/// </para>
/// </remarks>
public static class HostedEndpoints
{
    /// <summary>The redirect URI used for the installed-app auth flow (OAuth loopback).</summary>
    public const string DefaultRedirectUri = "http://127.0.0.1:17321/callback";

    /// <summary>Loopback port the browser sign-in callback listens on.</summary>
    public const int CallbackPort = 17321;

    /// <summary>Loopback callback path.</summary>
    public const string CallbackPath = "/callback";

    /// <summary>OAuth scopes requested when signing in with Google.</summary>
    public const string DefaultScopes = "email profile";

    /// <summary>
    /// The assembly attribute that states which environment the build is for: an MSBuild item
    /// named <c>AssemblyMetadata</c> with <c>Key="DalrenorEnvironment"</c> and
    /// <c>Value="production"/"development"</c>. An attribute naming anything other than
    /// <c>production</c> is read as development.
    /// </summary>
    public const string BuildEnvironmentMetadataKey = "DalrenorEnvironment";

    /// <summary>Shown when a production build has no compiled-in backend.</summary>
    public const string ProductionNotConfiguredMessage =
        "This build has no production backend yet. Sign-in and hosted features are off.";

    /// <summary>Shown when a development build has no developer backend in scope.</summary>
    public const string DevelopmentNotConfiguredMessage =
        "Development backend not configured. Add %LOCALAPPDATA%\\Dalrenor-Dev\\development-backend.json or set the DALRENOR_* variables.";

    /// <summary>
    /// The environment a build is compiled for, read from its assembly metadata. Absent or naming
    /// neither value means <see cref="DalrenorEnvironment.Development"/>, so a mis-built binary gets
    /// the developer backend and is loudly not a release rather than wearing production's host.
    /// </summary>
    public static DalrenorEnvironment ReadBuildEnvironment(System.Reflection.Assembly assembly)
    {
        System.ArgumentNullException.ThrowIfNull(assembly);
        foreach (
            System.Reflection.AssemblyMetadataAttribute attr in assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        )
        {
            if (string.Equals(attr.Key, BuildEnvironmentMetadataKey, System.StringComparison.Ordinal))
            {
                // The value must be exactly "production", compared case-sensitively. "Production"
                // or " production" therefore reads as development.
                return string.Equals(attr.Value, "production", System.StringComparison.Ordinal)
                    ? DalrenorEnvironment.Production
                    : DalrenorEnvironment.Development;
            }
        }
        // This is reached when the attribute is absent. Only the first attribute with the key
        // counts, even if a later one differs.
        return DalrenorEnvironment.Development;
    }

    /// <summary>
    /// The environment this build is compiled for.
    /// </summary>
    public static DalrenorEnvironment BuildEnvironment { get; } = ReadBuildEnvironment(typeof(HostedEndpoints).Assembly);

    /// <summary>
    /// This build's hosted backend, resolved from the build environment, the developer file and the
    /// environment variables on each read.
    /// </summary>
    public static HostedBackend Current =>
        Resolve(BuildEnvironment, EnvironmentIdentity.Production, EnvCompat.Get, DevelopmentBackendFile.ReadText);

    /// <summary>The hosted project URL, or the empty string when not configured.</summary>
    public static string ResolveSupabaseUrl() => Current.SupabaseUrl;

    /// <summary>The project's publishable key, or the empty string when not configured.</summary>
    public static string ResolveAnonKey() => Current.AnonKey;

    /// <summary>The hosted gateway URL, or the empty string when not configured.</summary>
    public static string ResolveGatewayUrl() => Current.GatewayUrl;

    /// <summary>The hosted accounts URL, or the empty string when not configured.</summary>
    public static string ResolveAccountsUrl() => Current.AccountsUrl;

    /// <summary>The auth redirect URI, or <see cref="DefaultRedirectUri"/>.</summary>
    public static string ResolveRedirectUri() => Current.RedirectUri;

    /// <summary>Whether the account gateway is configured for this build.</summary>
    public static bool GatewayConfigured() => Current.GatewayConfigured;

    /// <summary>Whether the auth provider is configured for this build.</summary>
    public static bool AuthConfigured() => Current.AuthConfigured;

    /// <summary>Whether the hosted accounts service is configured for this build.</summary>
    public static bool AccountsConfigured() => Current.AccountsConfigured;

    /// <summary>The private release channel's feed URL, or the empty string when none is configured.</summary>
    public static string ResolveUpdateFeedUrl() => Current.UpdateFeedUrl;

    /// <summary>Message to show when a hosted feature needs a backend that is not configured.</summary>
    public static string NotConfiguredMessage => Current.Problem ?? "Account sign-in is not configured in this build.";

    /// <summary>
    /// Adds <c>X-Dalrenor-Environment</c> to an outgoing request, naming the environment this build is
    /// compiled for. The backend refuses a request naming the environment it is not running for, so
    /// a binary cannot write to an environment other than its own.
    /// </summary>
    public static void StampEnvironment(System.Net.Http.HttpRequestMessage request)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        // The header is removed before it is added, so a request sent twice, or one that already
        // carried a value, ends with exactly one header naming this build's environment.
        request.Headers.Remove("X-Dalrenor-Environment");
        _ = request.Headers.TryAddWithoutValidation("X-Dalrenor-Environment", DalrenorEnvironments.Name(BuildEnvironment));
    }

    /// <summary>
    /// Resolves the backend. The environment and the production identity are inputs rather than
    /// reads of a compiled constant, so every production-name rule is exercisable in a test.
    /// </summary>
    public static HostedBackend Resolve(
        DalrenorEnvironment environment,
        EnvironmentIdentity production,
        System.Func<string, string?> env,
        System.Func<string?> readDeveloperFile
    )
    {
        System.ArgumentNullException.ThrowIfNull(production);
        System.ArgumentNullException.ThrowIfNull(env);
        System.ArgumentNullException.ThrowIfNull(readDeveloperFile);

        // Anything other than Production takes the development path, including values outside the
        // enum.
        return environment == DalrenorEnvironment.Production
            ? ResolveProduction(production)
            : ResolveDevelopment(production, env, readDeveloperFile);
    }

    /// <summary>
    /// A production build uses only what was compiled into it, and nothing the developer's machine
    /// says. If it compiled none, the backend is off.
    /// </summary>
    private static HostedBackend ResolveProduction(EnvironmentIdentity production)
    {
        string supabaseUrl = production.SupabaseUrl;
        // Only the key is trimmed here. The three URLs are compared for emptiness exactly as
        // compiled, so a value holding only whitespace counts as present.
        string anonKey = production.SupabaseAnonKey.Trim();
        string gatewayUrl = production.GatewayUrl;
        string accountsUrl = production.AccountsUrl;

        // A build with no compiled backend at all is a state the build allows, not an error. It
        // still keeps its feed URL, so a build without accounts can still find updates.
        if (supabaseUrl.Length == 0 && anonKey.Length == 0 && gatewayUrl.Length == 0 && accountsUrl.Length == 0)
        {
            return HostedBackend.Off(DalrenorEnvironment.Production, ProductionNotConfiguredMessage) with
            {
                UpdateFeedUrl = production.UpdateFeedUrl,
            };
        }

        // When only some values were compiled in, the backend is still returned with what it has.
        // The missing names go into Problem, so the features that do have their values keep
        // working.
        string? missing = Missing(supabaseUrl, anonKey, gatewayUrl, accountsUrl, "project", "publishable key", "gateway host", "accounts host");
        string? problem =
            missing is null ? null : $"This build's production backend has no {missing}. Hosted features that need it are off.";
        return new HostedBackend(
            DalrenorEnvironment.Production,
            supabaseUrl,
            anonKey,
            gatewayUrl,
            accountsUrl,
            DefaultRedirectUri,
            problem,
            production.EventsUrl,
            production.UpdateFeedUrl
        );
    }

    /// <summary>
    /// A development build reads its own backend and nothing else. Production values are not a
    /// fallback. They are refused.
    /// </summary>
    private static HostedBackend ResolveDevelopment(EnvironmentIdentity production, System.Func<string, string?> env, System.Func<string?> readDeveloperFile)
    {
        // Starts with every member null, so when no file exists (contents is null) every Pick
        // falls through to the environment variable alone.
        DevelopmentBackendValues fromFile = new(null, null, null, null, null, null);
        string? contents;
        try
        {
            contents = readDeveloperFile();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return HostedBackend.Off(
                DalrenorEnvironment.Development,
                "%LOCALAPPDATA%\\Dalrenor-Dev\\development-backend.json could not be read. Hosted features are off."
            );
        }

        // A file that exists but does not parse turns everything off, even if the environment
        // variables would have been complete. A broken file is never silently ignored.
        if (contents is not null && !DevelopmentBackendFile.TryParse(contents, out fromFile, out string? fileProblem))
        {
            return HostedBackend.Off(DalrenorEnvironment.Development, fileProblem);
        }

        Sourced supabase = Pick(env, "DALRENOR_SUPABASE_URL", fromFile.SupabaseUrl, "supabaseUrl");
        Sourced anon = Pick(env, "DALRENOR_SUPABASE_ANON_KEY", fromFile.SupabaseAnonKey, "supabaseAnonKey");
        Sourced gateway = Pick(env, "DALRENOR_GATEWAY_URL", fromFile.GatewayUrl, "gatewayUrl");
        Sourced accounts = Pick(env, "DALRENOR_ACCOUNTS_URL", fromFile.AccountsUrl, "accountsUrl");
        Sourced events = Pick(env, "DALRENOR_EVENTS_URL", fromFile.EventsUrl, "eventsUrl");
        // The redirect URI has no file member. It comes only from the variable, else the loopback
        // default.
        string redirect = FirstNonEmpty(env("DALRENOR_AUTH_REDIRECT_URI"), DefaultRedirectUri);
        // The feed has no environment variable, so its only source is the file.
        Sourced feed = new(fromFile.UpdateFeedUrl?.Trim() ?? "", "\"updateFeedUrl\" in %LOCALAPPDATA%\\Dalrenor-Dev\\development-backend.json");

        // The feed is checked before the empty-backend test. A bad or production feed switches the
        // build off even when no service URL is set.
        string? feedProblem = UpdateFeedProblem(feed, production);
        if (feedProblem is not null)
        {
            return HostedBackend.Off(DalrenorEnvironment.Development, feedProblem, redirect);
        }

        // This test ignores events. An events URL alone still counts as "not configured", and it
        // is then dropped, because Off leaves EventsUrl empty.
        if (supabase.Value.Length == 0 && anon.Value.Length == 0 && gateway.Value.Length == 0 && accounts.Value.Length == 0)
        {
            return HostedBackend.Off(DalrenorEnvironment.Development, DevelopmentNotConfiguredMessage, redirect) with { UpdateFeedUrl = feed.Value };
        }

        // The anon key is not a URL, so it is left out of this loop and checked on its own below.
        // Empty members are skipped here and reported later by Missing.
        Sourced[] chosen = [supabase, gateway, accounts, events];
        foreach (Sourced endpoint in chosen)
        {
            if (endpoint.Value.Length == 0)
            {
                continue;
            }

            if (!IsServiceUrl(endpoint.Value))
            {
                return HostedBackend.Off(
                    DalrenorEnvironment.Development,
                    $"{endpoint.Source} must be an absolute https URL (http only on this computer). Hosted features are off.",
                    redirect
                );
            }

            // Two checks run here: a match on a production host, and a match on the production
            // Supabase project. Either one alone refuses the value, so a different URL form for
            // the same project still counts as production.
            if (production.NamesHostOf(endpoint.Value) || production.NamesSupabaseProject(endpoint.Value))
            {
                return HostedBackend.Off(
                    DalrenorEnvironment.Development,
                    $"{endpoint.Source} points at production. "
                        + "A development build never uses production, so hosted features are off.",
                    redirect
                );
            }
        }

        // The production key is trimmed here, the same way ResolveProduction trims it. An empty
        // production key never matches, so an unset release key cannot refuse every developer key.
        if (anon.Value.Length > 0 && production.SupabaseAnonKey.Length > 0 && string.Equals(anon.Value, production.SupabaseAnonKey.Trim(), System.StringComparison.Ordinal))
        {
            return HostedBackend.Off(
                DalrenorEnvironment.Development,
                $"{anon.Source} is production's publishable key. "
                    + "A development build never uses production, so hosted features are off.",
                redirect
            );
        }

        string? missing = Missing(supabase.Value, anon.Value, gateway.Value, accounts.Value, "supabaseUrl", "supabaseAnonKey", "gatewayUrl", "accountsUrl");
        string? problem =
            missing is null
                ? null
                : $"Development backend is missing {missing}. Add it to %LOCALAPPDATA%\\Dalrenor-Dev\\development-backend.json or set the DALRENOR_* variables.";
        return new HostedBackend(
            DalrenorEnvironment.Development,
            supabase.Value.TrimEnd('/'),
            anon.Value,
            gateway.Value.TrimEnd('/'),
            accounts.Value.TrimEnd('/'),
            redirect,
            problem,
            events.Value.TrimEnd('/'),
            feed.Value
        );
    }

    /// <summary>
    /// The private release channel's feed must be an absolute https URL with no user-info or
    /// fragment, and must not point at a production host.
    /// </summary>
    private static string? UpdateFeedProblem(Sourced feed, EnvironmentIdentity production)
    {
        if (feed.Value.Length == 0)
        {
            return null;
        }

        // Unlike IsServiceUrl, this check allows a query and never allows http, not even on
        // loopback. Only the host is compared against production, not the Supabase project.
        if (!System.Uri.TryCreate(feed.Value, System.UriKind.Absolute, out System.Uri? uri)
            || uri.Scheme != System.Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || uri.Fragment.Length > 0)
        {
            return $"{feed.Source} must be an absolute https URL. Hosted features are off.";
        }

        return production.NamesHostOf(feed.Value)
            ? $"{feed.Source} points at production. A development build never uses production, so hosted features are off."
            : null;
    }

    /// <summary>
    /// Whether an URL is a usable service root: absolute, https, or http on loopback for a service
    /// running on this computer, with no user-info, query or fragment. A bare host cannot be joined
    /// to an endpoint path, and plain internet http is unacceptable because the account token rides
    /// every request.
    /// </summary>
    public static bool IsServiceUrl(string url)
    {
        // Loopback http is allowed so a developer can run the services locally. Any other http
        // host fails.
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out System.Uri? uri)
            && (uri.Scheme == System.Uri.UriSchemeHttps || (uri.Scheme == System.Uri.UriSchemeHttp && uri.IsLoopback))
            && uri.UserInfo.Length == 0
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0;
    }

    /// <summary>
    /// Splits a loopback redirect URI into the parts the callback listener needs. Auth providers
    /// compare scheme, host, port and path exactly, so the listener and the request come from the
    /// same URI rather than from two hard-coded numbers that can drift apart.
    /// </summary>
    public static bool TryParseLoopbackRedirect(string redirectUri, out int port, out string path)
    {
        // The outs are set to the defaults first, so on a false return they still hold 17321 and
        // "/callback".
        port = CallbackPort;
        path = CallbackPath;
        if (!System.Uri.TryCreate(redirectUri, System.UriKind.Absolute, out System.Uri? uri))
        {
            return false;
        }

        if (
            !string.Equals(uri.Scheme, System.Uri.UriSchemeHttp, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "127.0.0.1", System.StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
        )
        {
            return false;
        }

        port = uri.IsDefaultPort ? 80 : uri.Port;
        // Uri gives "/" as the path for a bare authority, so the CallbackPath fallback only
        // applies when AbsolutePath is empty.
        path = string.IsNullOrEmpty(uri.AbsolutePath) ? CallbackPath : uri.AbsolutePath;
        return true;
    }

    /// <summary>
    /// One member's value: the variable's if set, else the file's, and with where each came from so a
    /// refused value can name exactly the place to change it.
    /// </summary>
    private static Sourced Pick(System.Func<string, string?> env, string variable, string? fileValue, string member)
    {
        string? fromEnvironment = env(variable);
        // A variable holding only whitespace counts as unset, so the file value is used instead of
        // a blank override.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return new Sourced(fromEnvironment.Trim(), variable);
        }

        // The source of an empty result names the variable, so a message about a missing or empty
        // value points the developer at the variable.
        return string.IsNullOrWhiteSpace(fileValue)
            ? new Sourced("", variable)
            : new Sourced(fileValue!.Trim(), "\"" + member + "\" in %LOCALAPPDATA%\\Dalrenor-Dev\\development-backend.json");
    }

    /// <summary>
    /// Which of the backend's values are absent, each named in a form the developer can act on,
    /// joined for one sentence.
    /// </summary>
    private static string? Missing(string supabase, string anon, string gateway, string accounts, string supabaseName, string anonName, string gatewayName, string accountsName)
    {
        List<string> missing = new(4);
        if (supabase.Length == 0)
        {
            missing.Add(supabaseName);
        }
        if (anon.Length == 0)
        {
            missing.Add(anonName);
        }
        if (gateway.Length == 0)
        {
            missing.Add(gatewayName);
        }
        if (accounts.Length == 0)
        {
            missing.Add(accountsName);
        }

        // For example, if the key and gateway are absent, this returns "publishable key, gateway
        // host" in production or "supabaseAnonKey, gatewayUrl" in development. It returns null
        // when nothing is missing.
        return missing.Count == 0 ? null : string.Join(", ", missing);
    }

    /// <summary>
    /// Skips null and whitespace-only entries and returns the first remaining one, trimmed. It
    /// returns "" only when every entry is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Value is always trimmed or empty. Source is the exact variable name or file member to quote
    /// back to the developer.
    /// </summary>
    private readonly record struct Sourced(string Value, string Source);
}

/// <summary>
/// Hosted backend settings for one build. Nothing below names a concrete environment: a
/// development build reads %LOCALAPPDATA%\Dalrenor-Dev\development-backend.json or the DALRENOR_*
/// variables, and a build with neither is <see cref="AuthConfigured"/> false and
/// <see cref="GatewayConfigured"/> false.
/// </summary>
public sealed record HostedBackend(
    DalrenorEnvironment Environment,
    string SupabaseUrl,
    string AnonKey,
    string GatewayUrl,
    string AccountsUrl,
    string RedirectUri,
    string? Problem,
    string EventsUrl = "",
    string UpdateFeedUrl = ""
)
{
    /// <summary>
    /// Both the URL and the key are needed. A URL without a key still leaves sign-in off.
    /// </summary>
    public bool AuthConfigured => SupabaseUrl.Length > 0 && AnonKey.Length > 0;

    public bool GatewayConfigured => GatewayUrl.Length > 0;

    public bool AccountsConfigured => AccountsUrl.Length > 0;

    public bool EventsConfigured => EventsUrl.Length > 0;

    /// <summary>
    /// Off always clears the four service URLs and, through the defaults, events and feed too.
    /// Callers that keep a feed add it back with "with".
    /// </summary>
    internal static HostedBackend Off(
        DalrenorEnvironment environment,
        string? problem,
        string redirectUri = HostedEndpoints.DefaultRedirectUri
    ) => new(environment, "", "", "", "", redirectUri, problem);
}
