/*
 * Checks update discovery and install planning. One test serves a JSON feed from a loopback
 * listener, points the preferences' feed URL at it and runs the checker against version 2.0.3. It
 * then checks the requested path, the newer version it found and the install plan built from it.
 * The other test drives the reasons an install plan is refused and the numeric version parsing.
 */
using System.Net;
using System.Text;
using Dalrenor.Core.IO;
using Dalrenor.Core.Updates;
using Xunit;

namespace Dalrenor.Tests.Core;

public class UpdateCheckerTests
{
    [Fact]
    public async Task FeedNamedInSettingsOffersANewerPackage()
    {
        using var listener = Loopback.Listen(out var port);
        // The server task answers exactly one request and returns that request's path, which is
        // awaited after the check completes.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"version\":\"2.1.0\",\"appInstallerUrl\":\"https://download.example/Dalrenor_2.1.0.msix\"}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response ends the body, so the checker's read can finish.
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var prefs = new UserPreferences();
        prefs.Updates.FeedUrl = $"http://127.0.0.1:{port}/windows/stable.json";

        // The running version 2.0.3 is lower than the served 2.1.0, so an update is reported.
        var result = await UpdateChecker.CheckAsync(prefs, new Version(2, 0, 3));

        Assert.Equal("/windows/stable.json", await served);
        Assert.Equal(UpdateCheckKind.UpdateAvailable, result.Kind);
        Assert.Equal("2.1.0", result.FeedVersion);
        Assert.True(UpdateOffer.ShowsInstall(result, UpdateDelivery.InstallsPackage));
        Assert.True(UpdateInstallPlan.TryCreate(result, out var plan, out _));
        Assert.Equal("download.example", plan!.Source.Host);
        // The package lives on a remote host, so the plan has no local file path.
        Assert.Null(plan.LocalPath);
    }

    [Fact]
    public void InstallPlanTakesOnlyAnHttpsMsixOrAPackageBesideALocalFeed()
    {
        // Returns null when a plan can be created, and otherwise the problem text TryCreate gave.
        static string? Problem(string? url, bool localFeed)
        {
            var result = new UpdateCheckResult { Kind = UpdateCheckKind.UpdateAvailable, AppInstallerUrl = url, FeedIsLocal = localFeed };
            return UpdateInstallPlan.TryCreate(result, out _, out var problem) ? null : problem;
        }

        Assert.Equal(UpdateChannelCopy.NoPackageUrl, Problem(null, false));
        Assert.Equal(UpdateChannelCopy.HttpsOnly, Problem("http://download.example/a.msix", false));
        Assert.Equal(UpdateChannelCopy.MsixOnly, Problem("https://download.example/a.zip", false));
        // A file URL is refused when the feed is online, but the same URL is accepted when the
        // feed is local.
        Assert.Equal(UpdateChannelCopy.OnlineFeedLocalPackage, Problem("file:///tmp/a.msix", false));
        Assert.Null(Problem("file:///tmp/a.msix", true));
        Assert.True(UpdateChecker.TryParseNumericVersion("1.4", out var short1));
        // "1.4" parses to a version whose canonical form equals that of 1.4.0.0.
        Assert.Equal(UpdateChecker.Canonical(new Version(1, 4, 0, 0)), UpdateChecker.Canonical(short1));
        // A pre-release suffix makes the text non-numeric, so parsing fails.
        Assert.False(UpdateChecker.TryParseNumericVersion("1.4-beta", out _));
    }
}
