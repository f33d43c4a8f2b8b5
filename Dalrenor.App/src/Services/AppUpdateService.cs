using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Account;
using Dalrenor.Core.IO;
using Dalrenor.Core.Updates;
using Dalrenor.Environments;

namespace Dalrenor.App.Services;

/// <summary>
/// The app's one view of updates: checks the feed the user's settings name (through <see cref="UpdateChecker"/>),
/// keeps the last result for the home tile, title bar and Settings, and installs a found package through
/// <see cref="WindowsUpdateInstaller"/>. How an update reaches this copy depends on the build: only an official
/// packaged install installs packages itself.
/// </summary>
public sealed class AppUpdateService
{
    /// <summary>Activation checks again only when the last check is older than this.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(6);

    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public static AppUpdateService Current { get; } = new();

    /// <summary>Raised after every check, on the thread that ran it.</summary>
    public event EventHandler? Changed;

    public UpdateCheckResult? LastResult { get; private set; }

    public static UpdateDelivery Delivery =>
        UpdateOffer.DeliveryFor(BuildProvenance.Current.IsOfficial, WindowsUpdateInstaller.InstalledFromPackage());

    public static bool InstallsPackages => Delivery == UpdateDelivery.InstallsPackage;

    public static string FormatStatus(UpdateCheckResult result) => UpdateOffer.Status(result, Delivery);

    /// <summary>The package version when installed from one, else the assembly's version.</summary>
    public static string InstalledVersion() =>
        (WindowsUpdateInstaller.InstalledIdentity()?.InstalledVersion ?? typeof(AppUpdateService).Assembly.GetName().Version ?? new Version(0, 0))
        .ToString();

    public static string VersionLine() =>
        $"Version {InstalledVersion()} · {DalrenorEnvironments.Name(HostedEndpoints.BuildEnvironment)}" +
        (BuildProvenance.Current.IsOfficial ? "" : " · built from source");

    public static void OpenDownloadPage() =>
        Process.Start(new ProcessStartInfo(UpdateChannelCopy.DownloadPageUrl) { UseShellExecute = true });

    /// <summary>Reads the feed now, one check at a time. A failed read becomes an Error result; a failed automatic
    /// check keeps the last good result, so a passing network fault doesn't hide a found update.</summary>
    public async Task<UpdateCheckResult> CheckAsync(bool manual)
    {
        await _checkGate.WaitAsync();
        try
        {
            UpdateCheckResult result;
            try
            {
                result = await UpdateChecker.CheckAsync(UserPreferences.Load(), Version.Parse(InstalledVersion()));
            }
            catch (Exception ex)
            {
                result = new UpdateCheckResult { Kind = UpdateCheckKind.Error, Message = ex.Message };
            }

            _lastCheck = DateTimeOffset.UtcNow;
            if (!manual && result.Kind == UpdateCheckKind.Error && LastResult is not null)
                return LastResult;
            LastResult = result;
            Changed?.Invoke(this, EventArgs.Empty);
            return result;
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>Checks quietly when no check ran within <see cref="StaleAfter"/>.</summary>
    public Task CheckIfStaleAsync() =>
        DateTimeOffset.UtcNow - _lastCheck < StaleAfter ? Task.CompletedTask : CheckAsync(manual: false);

    /// <summary>Offers the found update: install for a packaged install, the download page for a folder install,
    /// the merge instructions for a source build.</summary>
    public async Task PromptInstallAsync(XamlRoot xamlRoot)
    {
        var result = LastResult;
        if (result?.Kind != UpdateCheckKind.UpdateAvailable)
            result = await CheckAsync(manual: true);
        var dialog = AppDialog.Create(xamlRoot);
        dialog.Title = UpdateOffer.Name(result, Delivery);
        dialog.Content = new TextBlock { Text = FormatStatus(result), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        dialog.CloseButtonText = "Not now";
        if (UpdateOffer.ShowsInstall(result, Delivery))
            dialog.PrimaryButtonText = "Install";
        else if (UpdateOffer.ShowsDownload(result, Delivery))
            dialog.PrimaryButtonText = UpdateChannelCopy.DownloadPageLabel;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        if (!InstallsPackages)
        {
            OpenDownloadPage();
            return;
        }

        var outcome = await DownloadAndInstallAsync(null, null);
        if (outcome.Installed && outcome.RelaunchScheduled)
            return;
        var done = AppDialog.Create(xamlRoot);
        done.Title = outcome.Installed ? "Update installed" : "Update not installed";
        done.Content = new TextBlock { Text = outcome.Message, TextWrapping = TextWrapping.Wrap };
        done.CloseButtonText = "OK";
        await done.ShowAsync();
    }

    /// <summary>Installs <paramref name="packagePath"/>, or, when null, the package the last check found, downloaded
    /// first when it isn't on this PC.</summary>
    public async Task<UpdateInstallOutcome> DownloadAndInstallAsync(string? packagePath, IProgress<UpdateInstallProgress>? progress)
    {
        var result = LastResult;
        if (result is null || result.Kind != UpdateCheckKind.UpdateAvailable)
            return new UpdateInstallOutcome(false, result is null ? "Check for updates first." : FormatStatus(result));
        var downloaded = false;
        if (packagePath is null)
        {
            if (!UpdateInstallPlan.TryCreate(result, out var plan, out var problem))
                return new UpdateInstallOutcome(false, problem ?? UpdateChannelCopy.NoPackageUrl);
            try
            {
                packagePath = await new UpdatePackageFetcher().MaterializeAsync(plan!,
                    Path.Combine(UserDataRoots.LocalAppDataRoot, "updates"), progress: progress);
                downloaded = plan!.LocalPath is null;
            }
            catch (Exception ex)
            {
                return new UpdateInstallOutcome(false, ex.Message);
            }
        }

        return await WindowsUpdateInstaller.InstallAsync(packagePath, result.FeedVersion ?? "", progress,
            deletePackageAfterInstall: downloaded, packageWasDownloaded: downloaded);
    }
}
