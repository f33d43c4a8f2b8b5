using System.Net;
using System.Text;
using Dalrenor.Core.Account;
using Dalrenor.Core.IO;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>These tests point the process-wide development backend file elsewhere, so they run alone.</summary>
[CollectionDefinition("DevelopmentBuild", DisableParallelization = true)]
public sealed class DevelopmentBuildCollection;

/// <summary>A development build and its backend file.</summary>
[Collection("DevelopmentBuild")]
public class DevelopmentBuildTests
{
    private static void WithBackendFile(string json, Action run)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalrenor-dev-backend-").FullName, DevelopmentBackendFile.FileName);
        File.WriteAllText(path, json);
        DevelopmentBackendFile.SetPathForTests(path);
        try { run(); }
        finally { DevelopmentBackendFile.SetPathForTests(null); }
    }

    [Fact]
    public void RestoredSessionGetsItsNameAndPictureBackFromTheAuthServer()
    {
        var port = Dalrenor.Tests.Mcp.McpTools.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("{\"id\":\"u1\",\"user_metadata\":{\"full_name\":\"Ann\",\"avatar_url\":\"https://lh3.googleusercontent.com/a/pic\"}}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], context.Request.Headers["apikey"]);
        });

        WithBackendFile($$"""{"environment":"development","supabaseUrl":"http://127.0.0.1:{{port}}","supabaseAnonKey":"anon"}""", () =>
        {
            // The profile read AccountSessionService.RestoreAsync makes once the stored session is refreshed.
            var profile = AccountIdentity.RestoreAsync(new AccountTokenBundle { UserId = "u1" }, "at", HttpProfileSource.Shared, default)
                .GetAwaiter().GetResult();

            Assert.Equal(new AccountProfile("u1", "Ann", "https://lh3.googleusercontent.com/a/pic"), profile);
        });
        Assert.Equal(("/auth/v1/user", "Bearer at", "anon"), served.GetAwaiter().GetResult());
    }
}
