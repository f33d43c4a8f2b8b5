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

    /// <summary>
    /// An AUMID as Windows forms it for a packaged app: the package family name (name, "_", the
    /// 13-character publisher id) and the application id, joined by "!". Nothing else may reach
    /// the installer's environment or the shell's AppsFolder link.
    /// </summary>
    public static bool IsValidAppUserModelId(string? value) =>
        value is { Length: <= 256 }
        && System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z0-9.\-]{3,50}_[a-z0-9]{13}![A-Za-z][A-Za-z0-9.]{0,63}$");

    /// <summary>
    /// The detached installer's PowerShell script. Its text is fixed: the package path, AUMID,
    /// parent process id and delete request come from the DALRENOR_UPDATE_* environment variables,
    /// so no value is ever part of the script. It writes PROGRESS:n lines when asked, then
    /// INSTALLED, or FAILED: and the reason; with <paramref name="relaunch"/> it waits for the app
    /// to exit and starts it again through its AUMID.
    /// </summary>
    public static string BuildInstallScript(bool reportProgress, bool relaunch)
    {
        var progress = reportProgress ? "[Console]::Out.WriteLine('PROGRESS:{0}'); [Console]::Out.Flush()" : "";
        var script = new System.Text.StringBuilder()
            .AppendLine("$ErrorActionPreference = 'Stop'")
            .AppendLine("$ProgressPreference = 'SilentlyContinue'")
            .AppendLine("$package = $env:DALRENOR_UPDATE_PACKAGE")
            .AppendLine("try {")
            .AppendLine("  " + string.Format(progress, 0))
            .AppendLine("  Add-AppxPackage -LiteralPath $package -ForceApplicationShutdown -ForceUpdateFromAnyVersion")
            .AppendLine("  " + string.Format(progress, 100))
            .AppendLine("  [Console]::Out.WriteLine('INSTALLED'); [Console]::Out.Flush()")
            .AppendLine("} catch {")
            .AppendLine("  [Console]::Out.WriteLine('FAILED: ' + $_.Exception.Message); [Console]::Out.Flush()")
            .AppendLine("  exit 1")
            .AppendLine("} finally {")
            .AppendLine("  if ($env:DALRENOR_UPDATE_DELETE_PACKAGE -eq '1') { Remove-Item -LiteralPath $package -ErrorAction SilentlyContinue }")
            .AppendLine("}");
        if (relaunch)
        {
            script.AppendLine("Wait-Process -Id ([int]$env:DALRENOR_UPDATE_PARENT_PID) -Timeout 60 -ErrorAction SilentlyContinue")
                .AppendLine("Start-Process -FilePath 'explorer.exe' -ArgumentList ('shell:AppsFolder\\' + $env:DALRENOR_UPDATE_AUMID)");
        }
        return script.AppendLine("exit 0").ToString();
    }
}
