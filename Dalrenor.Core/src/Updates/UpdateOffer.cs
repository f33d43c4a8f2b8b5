/*
 * Turns an update check result, plus how this build receives updates, into the prompt's status
 * text, button visibility and title. DeliveryFor picks the delivery mode, and Status,
 * ShowsInstall, ShowsDownload and Name branch on it; the package path also requires
 * UpdateInstallPlan.TryCreate to succeed.
 */
namespace Dalrenor.Core.Updates;

using System;

/// <summary>Wording and shape shared by the hosted update prompt and Settings.</summary>
public static class UpdateOffer
{
    /// <summary>
    /// Non-official builds get MergesSource whatever their packaging; for example officialBuild
    /// true and installedFromPackage false gives DownloadsRelease.
    /// </summary>
    public static UpdateDelivery DeliveryFor(bool officialBuild, bool installedFromPackage) =>
        !officialBuild ? UpdateDelivery.MergesSource : installedFromPackage ? UpdateDelivery.InstallsPackage : UpdateDelivery.DownloadsRelease;

    public static string Status(UpdateCheckResult result, UpdateDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Kind is UpdateCheckKind.Unconfigured)
        {
            return "No hosted update channel configured.";
        }
        // Every other kind except UpdateAvailable returns the result's own message as it is.
        if (result.Kind is not UpdateCheckKind.UpdateAvailable)
        {
            return result.Message;
        }

        if (delivery is UpdateDelivery.MergesSource)
        {
            return UpdateChannelCopy.SourceBuildRelease(result.FeedVersion);
        }

        if (delivery is UpdateDelivery.DownloadsRelease)
        {
            return UpdateChannelCopy.FolderBuildRelease(result.FeedVersion);
        }

        // Only InstallsPackage reaches this point; when no plan can be built, the plan's problem
        // or a fallback sentence is added on a new line.
        if (!UpdateInstallPlan.TryCreate(result, out _, out var planProblem))
        {
            return result.Message + "\n" + (planProblem ?? "This feed has no package URL, so Dalrenor cannot install an update from it.");
        }

        return result.Message;
    }

    /// <summary>
    /// The null-conditional makes a null result read as false here, whereas Status and Name throw
    /// on null.
    /// </summary>
    public static bool ShowsInstall(UpdateCheckResult result, UpdateDelivery delivery) =>
        delivery is UpdateDelivery.InstallsPackage &&
        result?.Kind is UpdateCheckKind.UpdateAvailable &&
        UpdateInstallPlan.TryCreate(result, out _, out _);

    public static bool ShowsDownload(UpdateCheckResult result, UpdateDelivery delivery) =>
        delivery is UpdateDelivery.DownloadsRelease &&
        result?.Kind is UpdateCheckKind.UpdateAvailable;

    public static string Name(UpdateCheckResult result, UpdateDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A null or whitespace-only version becomes empty, which selects the versionless wording
        // below.
        var version = string.IsNullOrWhiteSpace(result.FeedVersion) ? "" : result.FeedVersion.Trim();
        if (delivery is UpdateDelivery.InstallsPackage)
        {
            return version.Length > 0 ? $"Install update {version}" : "Install update";
        }

        return version.Length > 0 ? $"Dalrenor {version} is out" : "A new Dalrenor release is out";
    }
}
