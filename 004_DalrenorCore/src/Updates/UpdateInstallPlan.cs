namespace Dalrenor.Core.Updates;

/// <summary>
/// Where the package an update check found comes from: an https download, or a file on this PC
/// when the feed itself was read from this PC.
/// </summary>
public sealed class UpdateInstallPlan
{
    private UpdateInstallPlan(Uri source, string? localPath)
    {
        Source = source;
        LocalPath = localPath;
    }

    public Uri Source { get; }

    /// <summary>The package file on this PC, or null for a download.</summary>
    public string? LocalPath { get; }

    /// <summary>
    /// A plan for a found update's package, or the reason there is none: no package URL, a
    /// network share, a local package named by an online feed, a link other than https, or a
    /// file other than one .msix.
    /// </summary>
    public static bool TryCreate(UpdateCheckResult result, out UpdateInstallPlan? plan, out string? problem)
    {
        plan = null;
        if (string.IsNullOrWhiteSpace(result.AppInstallerUrl)
            || !Uri.TryCreate(result.AppInstallerUrl.Trim(), UriKind.Absolute, out var source))
        {
            problem = UpdateChannelCopy.NoPackageUrl;
            return false;
        }
        if (source.IsUnc)
        {
            problem = UpdateChannelCopy.NetworkShare;
            return false;
        }
        if (source.IsFile && !result.FeedIsLocal)
        {
            problem = UpdateChannelCopy.OnlineFeedLocalPackage;
            return false;
        }
        if (!source.IsFile && source.Scheme != Uri.UriSchemeHttps)
        {
            problem = UpdateChannelCopy.HttpsOnly;
            return false;
        }
        if (!source.AbsolutePath.EndsWith(".msix", StringComparison.OrdinalIgnoreCase))
        {
            problem = UpdateChannelCopy.MsixOnly;
            return false;
        }
        plan = new UpdateInstallPlan(source, source.IsFile ? source.LocalPath : null);
        problem = null;
        return true;
    }
}
