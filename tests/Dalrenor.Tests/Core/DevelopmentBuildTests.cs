/*
 * Covers a development build's two process-wide inputs: the development backend file and the data
 * root under XDG_DATA_HOME. WithBackendFile writes JSON to a temp backend file and points
 * DevelopmentBackendFile at it for one action; WithDataRoot does the same for XDG_DATA_HOME and
 * restores the earlier value. The tests check that the update check and the profile restore take
 * their URLs and key from that file, and that UserDataMigration copies data into the root once,
 * never overwriting files already there. The collection definition keeps these tests from running
 * in parallel.
 */
using System.Net;
using System.Text;
using Dalrenor.App.Services;
using Dalrenor.Core.Account;
using Dalrenor.Core.IO;
using Dalrenor.Core.Updates;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>These tests point the process-wide development backend file or data root elsewhere, so they run alone.</summary>
[CollectionDefinition("DevelopmentBuild", DisableParallelization = true)]
public sealed class DevelopmentBuildCollection;

/// <summary>A development build: its backend file and its own local data root.</summary>
[Collection("DevelopmentBuild")]
public class DevelopmentBuildTests
{
    private static void WithBackendFile(string json, Action run)
    {
        // The file is created under the name DevelopmentBackendFile expects.
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalrenor-dev-backend-").FullName, DevelopmentBackendFile.FileName);
        File.WriteAllText(path, json);
        DevelopmentBackendFile.SetPathForTests(path);
        // The override is reset in finally so later tests see the default path even if run throws.
        try { run(); }
        finally { DevelopmentBackendFile.SetPathForTests(null); }
    }

    /// <summary>
    /// Answers every request with version 2.1.0 and records the URL it was asked for.
    /// </summary>
    private sealed class Feed : HttpMessageHandler
    {
        public Uri? Seen { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"version\":\"2.1.0\",\"appInstallerUrl\":\"https://download.example/Dalrenor_2.1.0.msix\"}"),
            });
        }
    }

    [Fact]
    public void UpdateFeedFallsBackToTheBackendFilesWhenTheSettingIsBlank() =>
        WithBackendFile("""{"environment":"development","updateFeedUrl":"https://updates.example/windows/stable.json"}""", () =>
        {
            var feed = new Feed();
            // A fresh UserPreferences sets no feed URL, so resolution falls back to the backend
            // file's updateFeedUrl.
            var prefs = new UserPreferences();
            // Running 2.0.3 against the feed's 2.1.0 gives UpdateAvailable.
            var result = UpdateChecker.CheckAsync(prefs, new Version(2, 0, 3), new HttpClient(feed)).GetAwaiter().GetResult();

            Assert.Equal("https://updates.example/windows/stable.json", prefs.ResolveUpdateFeedUrl());
            Assert.Equal(UpdateCheckKind.UpdateAvailable, result.Kind);
            Assert.Equal("https://updates.example/windows/stable.json", feed.Seen!.ToString());
        });

    [Fact]
    public void RestoredSessionGetsItsNameAndPictureBackFromTheAuthServer()
    {
        using var listener = Loopback.Listen(out var port);
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"id\":\"u1\",\"user_metadata\":{\"full_name\":\"Ann\",\"avatar_url\":\"https://lh3.googleusercontent.com/a/pic\"}}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], context.Request.Headers["apikey"]);
        });

        // The $$ raw string keeps single braces as literal JSON while {{port}} inserts the
        // listener's port.
        WithBackendFile($$"""{"environment":"development","supabaseUrl":"http://127.0.0.1:{{port}}","supabaseAnonKey":"anon"}""", () =>
        {
            // The profile read AccountSessionService.RestoreAsync makes once the stored session is refreshed.
            var profile = AccountIdentity.RestoreAsync(new AccountTokenBundle { UserId = "u1" }, "at", HttpProfileSource.Shared, default)
                .GetAwaiter().GetResult();

            Assert.Equal(new AccountProfile("u1", "Ann", "https://lh3.googleusercontent.com/a/pic"), profile);
        });
        // The server saw the user route, the access token as a Bearer header and the file's anon
        // key as apikey.
        Assert.Equal(("/auth/v1/user", "Bearer at", "anon"), served.GetAwaiter().GetResult());
    }

    private static void WithDataRoot(Action<string> run)
    {
        // Saved so finally can restore it, null included.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var data = Directory.CreateTempSubdirectory("dalrenor-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { run(data); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }

    [Fact]
    public void DevelopmentRootIsSeededOnceFromTheReleaseRootAndNotOnAFreshInstall() =>
        WithDataRoot(data =>
        {
            var dev = UserDataRoots.LocalAppDataRoot;
            // Under the overridden root the development data lives in Dalrenor-Dev.
            Assert.Equal(Path.Combine(data, "Dalrenor-Dev"), dev);
            UserDataMigration.EnsureDevelopmentRootSeeded();
            // With nothing in the release root, seeding creates no development root.
            Assert.False(Directory.Exists(dev));

            Directory.CreateDirectory(Path.Combine(data, "Dalrenor", "transcripts"));
            File.WriteAllText(Path.Combine(data, "Dalrenor", "mcp.json"), "release");
            File.WriteAllText(Path.Combine(data, "Dalrenor", "transcripts", "a.json"), "words");
            File.WriteAllText(Path.Combine(data, "Dalrenor", "instance.pid"), "1");
            // The single-instance claim writes into the development root before the seed runs.
            Directory.CreateDirectory(dev);
            File.WriteAllText(Path.Combine(dev, "instance.pid"), "2");
            UserDataMigration.EnsureDevelopmentRootSeeded();

            // mcp.json and the transcript are copied, but the development root's own instance.pid
            // keeps 2 instead of the release's 1.
            Assert.Equal(("release", "words", "2"), (File.ReadAllText(Path.Combine(dev, "mcp.json")),
                File.ReadAllText(Path.Combine(dev, "transcripts", "a.json")), File.ReadAllText(Path.Combine(dev, "instance.pid"))));
            File.Delete(Path.Combine(dev, "mcp.json"));
            // Seeding again after deleting mcp.json does not bring it back, so it copies only
            // once.
            UserDataMigration.EnsureDevelopmentRootSeeded();
            Assert.False(File.Exists(Path.Combine(dev, "mcp.json")));
        });

    [Fact]
    public void EarlierNamesLocalDataIsBroughtOnceIntoTheRootTheSingleInstanceClaimMade() =>
        WithDataRoot(data =>
        {
            var root = UserDataRoots.LocalAppDataRoot;
            // Data in a folder named Palmier is what EnsureMigrated brings into the root.
            Directory.CreateDirectory(Path.Combine(data, "Palmier"));
            File.WriteAllText(Path.Combine(data, "Palmier", "preferences.json"), "old");
            File.WriteAllText(Path.Combine(data, "Palmier", "instance.pid"), "1");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "instance.pid"), "2");
            File.WriteAllText(Path.Combine(root, "instance.json"), "{}");
            UserDataMigration.EnsureMigrated();

            // preferences.json is copied, but the root's own instance.pid keeps 2.
            Assert.Equal(("old", "2"),
                (File.ReadAllText(Path.Combine(root, "preferences.json")), File.ReadAllText(Path.Combine(root, "instance.pid"))));
            File.Delete(Path.Combine(root, "preferences.json"));
            // A second run after deleting the file copies nothing.
            UserDataMigration.EnsureMigrated();
            Assert.False(File.Exists(Path.Combine(root, "preferences.json")));
        });
}
