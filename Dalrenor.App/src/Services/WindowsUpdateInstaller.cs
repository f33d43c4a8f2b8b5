using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Dalrenor.Core.Account;
using Dalrenor.Core.Updates;
using WinRtPackage = Windows.ApplicationModel.Package;

namespace Dalrenor.App.Services;

/// <summary>
/// Installs a verified <c>.msix</c> over the user's existing Dalrenor package from the
/// still-running previous run. The artifact is checked in-process against the installed
/// identity. The replacement itself runs in a detached PowerShell process, which can
/// finish the swap after this process exits and then relaunch the app through its AUMID.
/// </summary>
public static class WindowsUpdateInstaller
{
    /// <summary>
    /// Win32 return codes for GetCurrentApplicationUserModelId: success, and the buffer-too-small
    /// answer to a size probe.
    /// </summary>
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentApplicationUserModelId(
        ref uint applicationUserModelIdLength,
        [Out] char[]? applicationUserModelId);

    /// <summary>
    /// Replaces the running package with the downloaded artifact. <paramref name="feedVersion"/>
    /// is the feed's version string, used for the user-facing copy.
    /// <para>
    /// The artifact is verified before any platform work: the detached installer process
    /// is never launched at a file this process has not finished checking.
    /// </para>
    /// <para>
    /// <paramref name="deletePackageAfterInstall"/> is not executed inside this process;
    /// the request is handed to the detached installer.
    /// </para>
    /// </summary>
    public static async Task<UpdateInstallOutcome> InstallAsync(
        string packagePath,
        string feedVersion,
        IProgress<UpdateInstallProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool deletePackageAfterInstall = false,
        bool packageWasDownloaded = false)
    {
        // Only official builds may self-update; any other build is refused before the package path
        // is even looked at.
        if (!Dalrenor.Environments.BuildProvenance.Current.IsOfficial)
        {
            return new UpdateInstallOutcome(
                false,
                UpdateChannelCopy.SourceBuildRelease(feedVersion),
                RelaunchScheduled: false);
        }

        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            return new UpdateInstallOutcome(
                false,
                "The update package file was not found.",
                RelaunchScheduled: false);
        }

        // A build without package identity, or registered from a folder, has no
        // install path here, so it is refused before the signature is even read.
        var expected = InstalledIdentity();
        if (expected is null || RegisteredFromFolder())
        {
            return new UpdateInstallOutcome(
                false,
                UpdateChannelCopy.FolderBuildRelease(feedVersion),
                RelaunchScheduled: false);
        }

        // Every refusal above happens before this report, so a caller that sees Verifying knows
        // identity and build checks have passed.
        progress?.Report(UpdateInstallProgress.Verifying(packageWasDownloaded));
        var check = await Task.Run(() => UpdatePackageSignature.Verify(
                packagePath,
                expected,
                feedVersion),
            cancellationToken).ConfigureAwait(false);
        // A refused artifact never reaches the installer process; the refusal reason and detail
        // are passed on to the user-facing copy.
        if (!check.Accepted)
        {
            return new UpdateInstallOutcome(
                false,
                UpdateChannelCopy.Refused(
                    check.Refusal,
                    HostedEndpoints.BuildEnvironment,
                    check.Detail),
                RelaunchScheduled: false);
        }

        // The AUMID lets the detached installer relaunch the app once the package has
        // been replaced; without it the update installs but no relaunch is scheduled.
        var hostAumid = InstalledAppUserModelId();
        // The relaunch promise is decided once here and reused by every progress report and by the
        // outcome, so they cannot disagree.
        var willRelaunch = hostAumid is not null;
        progress?.Report(UpdateInstallProgress.Installing(packageWasDownloaded, null, willRelaunch));

        // Script text is fixed apart from the relaunch flag. Base64 of UTF-16LE is the form
        // -EncodedCommand expects, so no quoting of the script is needed.
        var source = UpdateInstallPlan.BuildInstallScript(true, hostAumid is not null);
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(source));
        var powerShell = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");

        // The package path and AUMID ride in through the environment, where PowerShell
        // reads them as inert data: no value is ever interpolated into the script text
        // or the command line.
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DALRENOR_UPDATE_PACKAGE"] = packagePath,
            ["DALRENOR_UPDATE_AUMID"] = hostAumid!,
            ["DALRENOR_UPDATE_PARENT_PID"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            ["DALRENOR_UPDATE_DELETE_PACKAGE"] = deletePackageAfterInstall ? "1" : "0",
        };

        // Breakaway puts the child in its own Job: the installer is not in the Job
        // this app's exit is about to tear down (see ProcessJobBreakaway).
        using var powerShellProcess = BreakawayProcess.Start(
            powerShell,
            $"-NoProfile -NonInteractive -EncodedCommand {encoded}",
            Environment.SystemDirectory,
            environment);

        // Only lines that are not progress are kept, so the failure detail built later is never
        // drowned in percentages.
        var stdoutLines = new List<string>();
        var installed = false;
        // Drain stderr concurrently so a chatty subprocess cannot fill the pipe
        // while the app is blocked reading stdout.
        var stderrTask = powerShellProcess.StandardError.ReadToEndAsync(cancellationToken);

        // Stdout is read to end of stream, not to process exit, so INSTALLED can be acted on while
        // the installer is still running.
        while (true)
        {
            var line = await powerShellProcess.StandardOutput
                .ReadLineAsync(cancellationToken)
                .ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            if (UpdateInstallProgress.TryParseInstallerProgress(line, out var percent))
            {
                progress?.Report(
                    UpdateInstallProgress.Installing(packageWasDownloaded, percent, willRelaunch));
            }
            else
            {
                stdoutLines.Add(line);
                // Success returns at once without waiting for exit: the installer may be about to
                // stop this process, and waiting could mean never reporting success.
                if (string.Equals(line.Trim(), "INSTALLED", StringComparison.Ordinal))
                {
                    installed = true;
                    if (willRelaunch)
                    {
                        progress?.Report(UpdateInstallProgress.Restarting());
                    }

                    // The installer keeps running after this process returns; a fault
                    // on its stderr read is observed so it never surfaces as unobserved.
                    stderrTask.ContinueWith(
                        t => t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                    return new UpdateInstallOutcome(
                        true,
                        $"Installed {(string.IsNullOrWhiteSpace(feedVersion) ? "the update" : feedVersion.Trim())}.",
                        willRelaunch);
                }
            }
        }

        // Reached only when stdout closed without an INSTALLED line; both the stderr drain and the
        // exit are awaited before the exit code is read.
        var exited = Task.WhenAll(stderrTask, powerShellProcess.WaitForExitAsync(cancellationToken));
        await exited.ConfigureAwait(false);

        var exitCode = powerShellProcess.GetExitCode();
        var stdout = string.Join(Environment.NewLine, stdoutLines).Trim();
        var stderr = (await stderrTask.ConfigureAwait(false)).Trim();

        // A late INSTALLED, with its line padded or joined to other text, still counts as success,
        // but only alongside exit code 0.
        if (exitCode == 0 && stdout.Contains("INSTALLED", StringComparison.Ordinal))
        {
            if (willRelaunch)
            {
                progress?.Report(UpdateInstallProgress.Restarting());
            }

            return new UpdateInstallOutcome(
                true,
                $"Installed {(string.IsNullOrWhiteSpace(feedVersion) ? "the update" : feedVersion.Trim())}.",
                willRelaunch);
        }

        // A FAILED: prefix holds the installer's own message; otherwise stderr is preferred, cut
        // to 600 characters.
        var detail = stdout.StartsWith("FAILED:", StringComparison.Ordinal)
            ? stdout["FAILED:".Length..].Trim()
            : FirstDetail(stderr, stdout);
        // CLIXML is PowerShell's serialized error stream, which is unreadable as a message, so the
        // exit code is shown instead.
        if (string.IsNullOrWhiteSpace(detail) || detail.Contains("CLIXML", StringComparison.Ordinal))
        {
            detail = "Windows did not install the package (exit " + exitCode + ").";
        }

        // A trust failure is a dead end for the sideload path, not a prompt to try
        // harder: say so, and say what has to happen instead of repeating ourselves.
        if (LooksLikeTrustFailure(detail))
        {
            var honesty = UpdateChannelCopy.SideloadHonestyFor(HostedEndpoints.BuildEnvironment);
            // An empty honesty string adds nothing, so no stray newline is appended.
            if (honesty.Length > 0)
            {
                detail += "\n" + honesty;
            }
        }

        return new UpdateInstallOutcome(
            false,
            UpdateChannelCopy.InstallFailedFor(HostedEndpoints.BuildEnvironment, detail),
            RelaunchScheduled: false);
    }

    /// <summary>
    /// The AUMID of the currently installed Dalrenor package, or null when this process
    /// runs unpackaged.
    /// </summary>
    public static string? InstalledAppUserModelId()
    {
        var length = 0u;
        // First call asks for the size only. The length must be above 1, because a length of 1
        // would be just the terminator.
        if (GetCurrentApplicationUserModelId(ref length, null) == ErrorInsufficientBuffer
            && length > 1)
        {
            var buffer = new char[length];
            if (GetCurrentApplicationUserModelId(ref length, buffer) == ErrorSuccess && length > 1)
            {
                // The returned length includes the terminating null.
                var value = new string(buffer, 0, (int)length - 1).TrimEnd('\0');
                // A value from the OS is still checked, so a malformed AUMID never reaches the
                // installer environment.
                if (UpdateInstallPlan.IsValidAppUserModelId(value))
                {
                    return value;
                }
            }
        }

        // Fall back to the package's own identity: the AUMID is the package family
        // name and the application id "App", joined by "!".
        try
        {
            // WinRtPackage.Current throws InvalidOperationException when the process has no
            // package identity; that case yields null.
            var family = WinRtPackage.Current.Id.FamilyName;
            if (!string.IsNullOrWhiteSpace(family))
            {
                var derived = family + "!App";
                if (UpdateInstallPlan.IsValidAppUserModelId(derived))
                {
                    return derived;
                }
            }
        }
        catch (InvalidOperationException)
        {
        }

        return null;
    }

    /// <summary>
    /// The running package's identity — name, publisher, version — or null when this
    /// process runs outside packaged identity.
    /// </summary>
    public static UpdateExpectation? InstalledIdentity()
    {
        try
        {
            var id = WinRtPackage.Current.Id;
            var version = id.Version;
            // A missing name or publisher leaves nothing to match the signature against, so it
            // counts as no identity.
            if (string.IsNullOrEmpty(id.Name) || string.IsNullOrEmpty(id.Publisher))
            {
                return null;
            }

            return new UpdateExpectation(
                id.Name,
                id.Publisher,
                new Version(version.Major, version.Minor, version.Build, version.Revision));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// True only when this process runs inside a package that is not a development
    /// (folder) registration.
    /// </summary>
    public static bool InstalledFromPackage() =>
        InstalledIdentity() is not null && !RegisteredFromFolder();

    private static bool RegisteredFromFolder()
    {
        try
        {
            return WinRtPackage.Current.IsDevelopmentMode;
        }
        catch (InvalidOperationException)
        {
            // An unpackaged process is not a folder registration; InstallAsync has already refused
            // it through the null identity.
            return false;
        }
    }

    private static string FirstDetail(string stderr, string stdout)
    {
        var text = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        text = text.Trim();
        // Example: a 900-character stderr becomes its first 600 characters followed by "…".
        return text.Length > 600 ? text[..600] + "…" : text;
    }

    /// <summary>
    /// Windows has no dedicated exit code for a trust rejection, so the diagnostic
    /// text is searched for the signs of one.
    /// </summary>
    private static bool LooksLikeTrustFailure(string text) =>
        text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
        || text.Contains("0x800B0109", StringComparison.OrdinalIgnoreCase) // CERT_E_UNTRUSTEDROOT
        || text.Contains("not trusted", StringComparison.OrdinalIgnoreCase)
        || text.Contains("SmartScreen", StringComparison.OrdinalIgnoreCase);
}
