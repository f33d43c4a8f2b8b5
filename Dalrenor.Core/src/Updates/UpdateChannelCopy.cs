/*
 * Builds the sentences Dalrenor shows about updating, as fixed constants plus methods that pick or
 * assemble text. Several methods take a DalrenorEnvironment and give production shorter text,
 * leaving out the signing advice and the detail Windows reports. Refused turns an UpdateRefusal
 * into a base sentence, then, outside production, adds the unsigned-package advice and any detail.
 * FolderBuildRelease, SourceBuildRelease and SourceBuildMergeCommands each fall back to generic
 * text when the feed version is blank.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dalrenor.Environments;

namespace Dalrenor.Core.Updates;

/// <summary>
/// What Dalrenor says to the user about updating.
/// </summary>
public static class UpdateChannelCopy
{
    public const string NoPackageUrl =
        "This feed has no package URL, so Dalrenor cannot install an update from it.";

    public const string SideloadHonesty =
        "Windows will not install an unsigned package. SmartScreen may still warn for a signed sideload " +
        "from a publisher this PC does not trust. This build has no purchased certificate.";

    public const string UnsignedBlocked =
        "This package is unsigned. Windows will not install it. SmartScreen blocks unsigned sideload. " +
        "Sign it with a certificate this PC trusts. This build has no purchased certificate.";

    public const string HttpsOnly = "Dalrenor only downloads updates over a secure https connection.";

    public const string NetworkShare =
        "Dalrenor doesn't open updates from network shares.";

    public const string OnlineFeedLocalPackage =
        "An online update feed can only point at an https download.";

    public const string MsixOnly = "Dalrenor updates come as a single .msix package.";

    public const string DownloadPageUrl = "https://app.example";

    /// <summary>
    /// The label offered next to the download page.
    /// </summary>
    public const string DownloadPageLabel = "Open app.example";

    public const string SourceRepositoryUrl = "https://github.example/app-org/app";

    /// <summary>Shown when Windows refuses to install the package.</summary>
    public const string InstallFailed =
        "Windows couldn't install this update, so Dalrenor is unchanged.";

    /// <summary>
    /// The release notice for a copy that runs from a folder.
    /// </summary>
    public static string FolderBuildRelease(string? feedVersion)
    {
        // The advice begins with a space so it can be appended straight after the sentence ending
        // "is out.".
        var advice = " This copy runs from a folder, so it doesn't update itself: " +
            "download the new release at app.example and use it instead. Your projects and settings stay where they are.";
        // A blank feed version gives the generic sentence instead of "Dalrenor  is out".
        return string.IsNullOrWhiteSpace(feedVersion)
            ? "A new Dalrenor release is out." + advice
            : "Dalrenor " + feedVersion.Trim() + " is out." + advice;
    }

    /// <summary>
    /// Trims before adding the prefix, so " 1.4.0" becomes "v1.4.0"; SourceBuildMergeCommands
    /// passes the untrimmed feed version and relies on this trim.
    /// </summary>
    public static string ReleaseTag(string version) => "v" + version.Trim();

    /// <summary>
    /// The release notice for a copy built from source.
    /// </summary>
    public static string SourceBuildRelease(string? feedVersion)
    {
        var advice = " This copy was built from source, so it doesn't install Dalrenor's package: " +
            "merge the release into your copy and rebuild.";
        // A blank version gives the generic sentence, so no empty tag such as "v" is ever shown.
        if (string.IsNullOrWhiteSpace(feedVersion))
        {
            return "A new Dalrenor release is out." + advice;
        }

        var version = feedVersion.Trim();
        // For "1.4.0 " this reads "Dalrenor 1.4.0 is out, tagged v1.4.0."
        return $"Dalrenor {version} is out, tagged {ReleaseTag(version)}." + advice;
    }

    /// <summary>
    /// The commands that merge the release into a copy built from source.
    /// </summary>
    public static string SourceBuildMergeCommands(string? feedVersion)
    {
        // With no version there is no tag to name, so the only command fetches every tag and there
        // is no merge step.
        if (string.IsNullOrWhiteSpace(feedVersion))
        {
            return "git fetch " + SourceRepositoryUrl + " --tags";
        }

        // For "1.4.0" this gives two lines split by a newline: a fetch of tag v1.4.0 from
        // SourceRepositoryUrl, then a merge of v1.4.0.
        var tag = ReleaseTag(feedVersion);
        return $"git fetch {SourceRepositoryUrl} tag {tag}\ngit merge {tag}";
    }

    /// <summary>
    /// Production gets an empty string, so nothing about sideloading is shown there.
    /// </summary>
    public static string SideloadHonestyFor(DalrenorEnvironment environment)
        => environment != DalrenorEnvironment.Production ? SideloadHonesty : "";

    /// <summary>
    /// Production swaps the signing advice for a plain sentence that names no cause.
    /// </summary>
    public static string UnsignedBlockedFor(DalrenorEnvironment environment)
        => environment != DalrenorEnvironment.Production ? UnsignedBlocked : "Windows did not install the package.";

    /// <summary>
    /// Outside production, says what the installer refused with Windows' own reason;
    /// in production, only <see cref="InstallFailed"/>.
    /// </summary>
    public static string InstallFailedFor(DalrenorEnvironment environment, string? detail)
        => environment != DalrenorEnvironment.Production && !string.IsNullOrWhiteSpace(detail)
            ? "Could not install the update: " + detail.Trim()
            : InstallFailed;

    /// <summary>
    /// A null, empty or whitespace detail adds nothing; the default of "" takes the same path.
    /// </summary>
    public static string Refused(UpdateRefusal refusal, DalrenorEnvironment environment, string? detail = "")
    {
        // Unsigned and Untrusted share one sentence; any value not listed gives empty text, which
        // is then returned or extended like the others.
        var text = refusal switch
        {
            UpdateRefusal.NotAPackage =>
                "This file isn't a Dalrenor update package, so nothing was installed.",
            UpdateRefusal.WrongApp =>
                "This package is a different app, not a Dalrenor update, so nothing was installed.",
            UpdateRefusal.WrongPublisher =>
                "This update isn't from Dalrenor, so it wasn't installed.",
            UpdateRefusal.VersionMismatch =>
                "This package isn't the version Dalrenor's update feed announced, so it wasn't installed.",
            UpdateRefusal.NotNewer =>
                "This package isn't newer than the Dalrenor you have, so it wasn't installed.",
            UpdateRefusal.Tampered =>
                "This Dalrenor update was changed after it was published, so it wasn't installed.",
            UpdateRefusal.Unsigned or UpdateRefusal.Untrusted =>
                "Dalrenor couldn't confirm this update came from Dalrenor, so it wasn't installed.",
            _ => "",
        };

        // Production returns the base sentence alone, so neither the signing advice nor the detail
        // reaches the user.
        if (environment == DalrenorEnvironment.Production)
        {
            return text;
        }

        // Only Unsigned gets UnsignedBlocked appended; Untrusted keeps just the shared sentence.
        if (refusal == UpdateRefusal.Unsigned)
        {
            text += " " + UnsignedBlocked;
        }

        // Tampered with detail " hash differs " outside production gives the Tampered sentence
        // followed by " (hash differs)", with the detail trimmed inside the brackets.
        return string.IsNullOrWhiteSpace(detail)
            ? text
            : text + " (" + detail.Trim() + ")";
    }
}
