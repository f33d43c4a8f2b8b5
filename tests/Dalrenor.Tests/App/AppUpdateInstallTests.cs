/*
 * Checks the text of the update installer script that UpdateInstallPlan builds, and its check on
 * app user model ids. The script reads the package and the app id from a variable and the
 * environment. The relaunch flag alone adds the AppsFolder launch, and the first flag decides
 * whether progress lines are printed.
 */
using Dalrenor.Core.Updates;
using Xunit;

namespace Dalrenor.Tests.App;

public class AppUpdateInstallTests
{
    [Fact]
    public void TheInstallerScriptTakesItsValuesFromTheEnvironmentAndRelaunchesOnlyWhenAsked()
    {
        var withRelaunch = UpdateInstallPlan.BuildInstallScript(true, relaunch: true);
        var without = UpdateInstallPlan.BuildInstallScript(true, relaunch: false);

        Assert.Contains("-LiteralPath $package", withRelaunch);
        Assert.Contains("PROGRESS:100", withRelaunch);
        // INSTALLED is reported before the script waits on a process.
        Assert.True(withRelaunch.IndexOf("'INSTALLED'") < withRelaunch.IndexOf("Wait-Process"));
        Assert.Contains("shell:AppsFolder\\' + $env:DALRENOR_UPDATE_AUMID", withRelaunch);
        Assert.DoesNotContain("AppsFolder", without);
        Assert.DoesNotContain("PROGRESS", UpdateInstallPlan.BuildInstallScript(false, relaunch: false));
    }

    [Theory]
    [InlineData("Vendor.Dalrenor_8wekyb3d8bbwe!App", true)]
    [InlineData("Vendor.Dalrenor_8wekyb3d8bbwe!App' ; calc", false)]
    [InlineData(null, false)]
    public void OnlyAWellFormedAumidReachesTheInstaller(string? aumid, bool valid) =>
        Assert.Equal(valid, UpdateInstallPlan.IsValidAppUserModelId(aumid));
}
