/*
 * CheckAsync resolves the feed location from preferences, reads a JSON object from disk or over
 * HTTP, takes its version and package link, and compares that version with the installed one.
 * TryParseNumericVersion admits only plain digit groups, and Canonical zeroes missing parts so
 * versions of different lengths compare by value. Read and parse failures of the caught kinds
 * return an Error result; a cancellation the caller requested propagates.
 */
using System.Text.Json;
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Updates;

/// <summary>
/// Reads the update feed the user's settings name (else the one the build's hosted backend names)
/// and says whether it offers a newer version.
/// The feed is a JSON object with the announced "version" and the "appInstallerUrl" of its
/// package; it is fetched over HTTP, or read from disk when the setting is a local path.
/// </summary>
public static class UpdateChecker
{
    public static async Task<UpdateCheckResult> CheckAsync(UserPreferences prefs, Version installedVersion,
        HttpClient? http = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prefs);
        var feedUrl = prefs.ResolveUpdateFeedUrl();
        // A null, empty or whitespace-only setting returns Unconfigured before any IO.
        if (string.IsNullOrWhiteSpace(feedUrl))
            return new UpdateCheckResult { Kind = UpdateCheckKind.Unconfigured, Message = "No hosted update channel configured." };

        // A file URI, or text that is not an absolute URI such as a relative path, is read from
        // disk; any other absolute URI goes to HTTP.
        var local = !Uri.TryCreate(feedUrl, UriKind.Absolute, out var uri) || uri.IsFile;
        string? version, packageUrl;
        try
        {
            // When TryCreate failed, uri is null and the raw setting serves as the path; a
            // passed-in HttpClient takes precedence over the shared one.
            var json = local
                ? await File.ReadAllTextAsync(uri?.LocalPath ?? feedUrl, cancellationToken).ConfigureAwait(false)
                : await (http ?? Shared).GetStringAsync(uri, cancellationToken).ConfigureAwait(false);
            using var feed = JsonDocument.Parse(json);
            version = Read(feed.RootElement, "version");
            packageUrl = Read(feed.RootElement, "appInstallerUrl");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            or UnauthorizedAccessException or InvalidOperationException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A timeout raises TaskCanceledException without caller cancellation and is caught
            // here.
            return new UpdateCheckResult { Kind = UpdateCheckKind.Error, FeedIsLocal = local,
                Message = "Dalrenor couldn't read its update feed: " + ex.Message };
        }

        // A missing or non-string version becomes "" and fails parsing; the package link is not
        // checked and may be null.
        if (!TryParseNumericVersion(version ?? "", out var offered))
            return new UpdateCheckResult { Kind = UpdateCheckKind.Error, FeedIsLocal = local,
                Message = "The update feed names no version Dalrenor can read." };

        return Canonical(offered) > Canonical(installedVersion)
            ? new UpdateCheckResult { Kind = UpdateCheckKind.UpdateAvailable, FeedVersion = version, AppInstallerUrl = packageUrl,
                FeedIsLocal = local, Message = $"Dalrenor {version} is available." }
            : new UpdateCheckResult { Kind = UpdateCheckKind.UpToDate, FeedVersion = version, AppInstallerUrl = packageUrl,
                FeedIsLocal = local, Message = "Dalrenor is up to date." };
    }

    /// <summary>One to four dot-separated numbers, such as "1.4" or "1.4.0.12"; nothing else.</summary>
    public static bool TryParseNumericVersion(string text, out Version version)
    {
        version = new Version(0, 0);
        var parts = text.Trim().Split('.');
        // After trimming, rejects empty groups and non-digits, so "1..2", "1.4-beta" and "v2"
        // fail.
        if (parts.Length is < 1 or > 4 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit)))
            return false;
        // Version.TryParse needs at least two parts, so "3" becomes "3.0".
        if (parts.Length == 1) parts = [parts[0], "0"];
        // Still fails when a group overflows int, such as "99999999999.0".
        return Version.TryParse(string.Join('.', parts), out version!);
    }

    /// <summary>The version with missing parts as zero, so 1.4 and 1.4.0.0 compare equal.</summary>
    public static Version Canonical(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>
    /// Kept for the process lifetime; its 30-second timeout applies only when no client is passed.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Null unless the root is an object and the property is a JSON string, so an unquoted 1.4 is
    /// not read.
    /// </summary>
    private static string? Read(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

public enum UpdateCheckKind
{
    Unconfigured,
    UpToDate,
    UpdateAvailable,
    Error,
}

public enum UpdateDelivery
{
    InstallsPackage,
    DownloadsRelease,
    MergesSource,
}

public enum UpdateInstallStage
{
    Checking,
    Downloading,
    Verifying,
    Installing,
    Restarting,
}

public enum UpdateRefusal
{
    None,
    NotAPackage,
    WrongApp,
    WrongPublisher,
    VersionMismatch,
    NotNewer,
    Unsigned,
    Tampered,
    Untrusted,
}

public enum UpdateTrustVerdict
{
    Trusted,
    Unsigned,
    Tampered,
    Untrusted,
    Unavailable,
}
