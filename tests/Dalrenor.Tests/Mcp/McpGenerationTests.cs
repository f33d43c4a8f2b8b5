/*
 * Runs the MCP generation tools end to end in the shared ProjectHub collection. They run against
 * the fake client enabled by DALRENOR_USE_FAKE_GENERATION, against environment fallbacks for the
 * endpoint and key, and against a hosted image gateway served by an HttpListener on loopback. Each
 * test changes process-wide state: environment variables, HostedRuntime.Session and
 * ToolExecutor.GenerationServiceOverride. It restores that state in finally and calls
 * ToolExecutor.ResetGenerationService. Background results are awaited by polling the manifest
 * entry until its GenerationStatus settles or a deadline passes.
 */
using Xunit;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
using Dalrenor.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.Mcp;

/// <summary>Generation tools on the project's own fake generation client and on a loopback hosted gateway.</summary>
[Collection("ProjectHub")]
public sealed class McpGenerationTests
{
    [Fact]
    public void Fake_generation_lands_its_result_in_the_project()
    {
        // The finally block clears this variable and resets the generation service, so later tests
        // are not left on the fake client.
        Environment.SetEnvironmentVariable("DALRENOR_USE_FAKE_GENERATION", "true");
        try
        {
            NewProjectWith();
            // mediaRef is a short id; entries are found by a case-insensitive prefix match on
            // their full id.
            string id = Run("generate_audio", new { prompt = "a short chime" })["mediaRef"]!.GetValue<string>();
            var session = ProjectHub.ActiveSession!;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string? status = "preparing";
            while (DateTime.UtcNow < deadline)
            {
                // The status is read under the session lock while the generation runs in the
                // background.
                lock (session) status = session.Manifest.Entries.First(e => e.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase)).GenerationStatus;
                // The loop stops on the fake's finished status or on "failed", and otherwise gives
                // up after the 30 s deadline.
                if (status is ToolExecutor.DemoGenerationStatus or "failed") break;
                Thread.Sleep(200);
            }
            var entry = session.Manifest.Entries.First(e => e.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(ToolExecutor.DemoGenerationStatus, status);
            // The result file sits in the package folder, and the entry's source holds the path
            // relative to it.
            Assert.True(File.Exists(Path.Combine(session.PackagePath!, ((MediaSource.ProjectSource)entry.Source).RelativePath)));

            // A project with no package folder refuses an upscale or a generation before it adds a placeholder.
            var unsaved = ProjectHub.ActiveSession = ProjectSession.CreateNew();
            // The source is a 3-second red video made by the Clip helper.
            unsaved.Manifest.Entries.Add(new MediaManifestEntry { Id = "SRC", Type = ClipType.video, Source = MediaSource.External(Clip("red.mp4", "color=c=red", 3)) });
            Fail("upscale_media", new { mediaRef = "SRC" });
            Fail("generate_audio", new { prompt = "a short chime" });
            // Still one entry, which shows that neither refused call added a placeholder.
            Assert.Single(unsaved.Manifest.Entries);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALRENOR_USE_FAKE_GENERATION", null);
            ToolExecutor.ResetGenerationService();
        }
    }

    [Fact]
    public void The_generate_panel_submits_for_its_own_project_and_the_ai_edit_panel_cancels_the_job()
    {
        Environment.SetEnvironmentVariable("DALRENOR_USE_FAKE_GENERATION", "true");
        try
        {
            NewProjectWith();
            var session = ProjectHub.ActiveSession!;
            // Web defaults bind the catalog's camelCase JSON to CatalogEntry ignoring case.
            var models = Run("list_models")["models"]!.Deserialize<List<CatalogEntry>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var model = models.First(m => m.Kind == GenerationKind.Image);
            // The prompt's surrounding spaces are gone by the time it reaches GenerationInput, as
            // the check below expects.
            var (method, body) = GenerationComposerSubmission.BuildLegacySubmit(GenerationKind.Image, model.Id, "  a red kite ",
                new JsonObject { ["aspect_ratio"] = "16:9" }, [], null);

            var result = ToolExecutor.ExecuteGenerationForProject(session, method, body, "");
            Assert.False(result.IsError, result.Content[0].Text);
            Assert.Contains(session.Manifest.Entries, e => e.GenerationInput?.Prompt == "a red kite");

            // The AI edit panel's cancel stops a generation still in flight.
            string shortId = JsonNode.Parse(result.Content[0].Text!)!["mediaRef"]!.GetValue<string>();
            string placeholder = session.Manifest.Entries.First(e => e.Id.StartsWith(shortId, StringComparison.OrdinalIgnoreCase)).Id;
            // The first cancel returns true; the loop keeps cancelling until it returns false,
            // when nothing for the placeholder is still in flight.
            Assert.True(ToolExecutor.CancelInFlightGeneration(placeholder));
            var deadline = DateTime.UtcNow.AddSeconds(20);
            string? status = null;
            while (DateTime.UtcNow < deadline && ToolExecutor.CancelInFlightGeneration(placeholder)) Thread.Sleep(100);
            lock (session) status = session.Manifest.Entries.First(e => e.Id == placeholder).GenerationStatus;
            // After the cancel, the entry never reaches the fake's finished status.
            Assert.NotEqual(ToolExecutor.DemoGenerationStatus, status);

            // Once a new project is active, submitting for the earlier session is refused.
            NewProjectWith();
            var refused = ToolExecutor.ExecuteGenerationForProject(session, method, body, "");
            Assert.True(refused.IsError);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALRENOR_USE_FAKE_GENERATION", null);
            ToolExecutor.ResetGenerationService();
        }
    }

    [Fact]
    public void Generation_endpoint_and_key_come_from_the_environment_when_the_settings_leave_them_blank()
    {
        // A generation server on a free loopback port, keeping its files under Root.
        using var server = new GenerationServer.StandInServer(Loopback.FreePort(), Path.Combine(Root, "generation-server"));
        server.Start();
        Environment.SetEnvironmentVariable("DALRENOR_API_BASE_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("DALRENOR_API_KEY", "key");
        try
        {
            // With the settings blank, the key comes from DALRENOR_API_KEY.
            Assert.Equal("key", new Dalrenor.Core.IO.UserPreferences().ResolveGenerationApiKey());
            // list_models reaching the loopback server shows that the base URL came from
            // DALRENOR_API_BASE_URL.
            var models = Run("list_models")["models"]!.Deserialize<List<CatalogEntry>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.Contains(models, m => m.Kind == GenerationKind.Image);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALRENOR_API_BASE_URL", null);
            Environment.SetEnvironmentVariable("DALRENOR_API_KEY", null);
            ToolExecutor.ResetGenerationService();
        }
    }

    [Fact]
    public void A_hosted_image_edit_is_quoted_spent_and_lands_its_images() => WithImageGateway((session, source, seen) =>
    {
        // The composer's quote and submit, with the arguments GenerationComposer sends.
        var quote = Answer(ToolExecutor.ExecuteGenerationForProject(session, "quote_image", Args(new
        {
            model = "img-1", operation = "edit_image", prompt = "make it blue", settings = new { }, referenceMediaRefs = new[] { source },
        }), ""));
        string quoteId = quote["quoteId"]!.GetValue<string>();
        // The gateway quotes every request at 4 credits, and expiresAt must parse as a timestamp.
        Assert.Equal(4, quote["credits"]!.GetValue<int>());
        Assert.True(DateTimeOffset.TryParse(quote["expiresAt"]!.GetValue<string>(), out _));
        // maxCredits equals the quoted 4 credits, so the submit stays within the accepted cap.
        string shortId = Answer(ToolExecutor.ExecuteGenerationForProject(session, "edit_image",
            Args(new { quoteId, maxCredits = 4, model = "img-1", prompt = "make it blue" }), ""))["mediaRef"]!.GetValue<string>();

        var entry = session.Manifest.Entries.First(e => e.Id.StartsWith(shortId, StringComparison.OrdinalIgnoreCase));
        // GenerationStatus turns null once the images have landed.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && entry.GenerationStatus is not null;) Thread.Sleep(100);
        Assert.Null(entry.GenerationStatus);
        // 64×48 comes from the downloaded result, which is the same PNG as the source.
        Assert.Equal((64, 48), (entry.SourceWidth, entry.SourceHeight));
        Assert.StartsWith(source, entry.GenerationInput!.SourceAssetIds!.Single(), StringComparison.OrdinalIgnoreCase);
        Assert.True(File.Exists(session.Resolver.ResolvePath(entry)));
        // The two result URLs give two entries for job j1: the placeholder and one more.
        Assert.Equal(2, session.Manifest.Entries.Count(e => e.GenerationInput?.BackendJobId == "j1"));
        // The quote body sends the source image in the reference_image role.
        Assert.Contains(seen, s => s.StartsWith("POST /v1/images/quotes") && s.Contains("\"role\":\"reference_image\""));
        Assert.Contains(seen, s => s.StartsWith("POST /v1/images/jobs") && s.Contains(quoteId));
    });

    [Fact]
    public void A_hosted_image_quote_is_spent_only_as_it_was_accepted() => WithImageGateway((session, source, seen) =>
    {
        // One quote is taken, and every later call differs from it in one way.
        string quoteId = Run("quote_image", new { model = "img-1", operation = "edit_image", prompt = "p", referenceMediaRefs = new[] { source } })["quoteId"]!.GetValue<string>();

        // Each mismatch is refused: wrong operation, a cap below the quoted 4 credits, another
        // prompt, or other references.
        Assert.Contains("is for edit_image", Fail("generate_image", new { quoteId }));
        Assert.Contains("above the accepted cap", Fail("edit_image", new { quoteId, maxCredits = 3 }));
        Assert.Contains("prompt differs", Fail("edit_image", new { quoteId, prompt = "q" }));
        Assert.Contains("differ from the accepted quote", Fail("edit_image", new { quoteId, referenceMediaRefs = Array.Empty<string>() }));
        // Appending bytes changes the source file, so the quote no longer matches the asset.
        File.AppendAllText(session.Resolver.ResolvePath(session.Manifest.Entries.First(e => e.Id.StartsWith(source, StringComparison.OrdinalIgnoreCase)))!, "changed");
        Assert.Contains("changed since the quote", Fail("edit_image", new { quoteId }));
        // None of the refusals sent a job request to the gateway.
        Assert.DoesNotContain(seen, s => s.StartsWith("POST /v1/images/jobs"));
    });

    /// <summary>
    /// Fails with the tool's own text as the assertion message; otherwise parses that text as JSON.
    /// </summary>
    private static JsonNode Answer(ToolCallResult result)
    {
        Assert.False(result.IsError, result.Content[0].Text);
        return JsonNode.Parse(result.Content[0].Text!)!;
    }

    /// <summary>A signed-in account, as the app's account service hands it to HostedRuntime.</summary>
    private sealed class SignedIn : IAccountSessionSource
    {
        /// <summary>
        /// A fixed user and token with no balance, which is all HostedRuntime reads from the
        /// session here.
        /// </summary>
        public bool IsSignedIn => true;
        public string? UserId => "user-1";
        public string? AccessToken => "token-1";
        public CreditBalance? Balance => null;
        public string? BalanceError => null;
        public Task RefreshBalanceAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>Serves the same image for every result address, standing in for the gateway's file host.</summary>
    private sealed class ResultImages(byte[] png) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every address gets the same bytes, so each result image has the source's 64×48 size.
            var content = new ByteArrayContent(png);
            content.Headers.ContentType = new("image/png");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content, RequestMessage = request });
        }
    }

    /// <summary>
    /// Runs a test signed in against a hosted image gateway on loopback (DALRENOR_GATEWAY_URL): one edit model,
    /// uploads, quotes of 4 credits, and job j1 that finishes with two images. Hands over a new project holding
    /// a 64×48 source image, and each request the gateway saw (route and body).
    /// </summary>
    private static void WithImageGateway(Action<ProjectSession, string, List<string>> test)
    {
        // Reset first, so a service built by an earlier test is not reused against this gateway.
        ToolExecutor.ResetGenerationService();
        using var gateway = Loopback.Listen(out int port);
        var seen = new List<string>();
        // Serves requests one at a time until the listener stops; GetContextAsync then throws, and
        // the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (gateway.IsListening)
            {
                HttpListenerContext context;
                try { context = await gateway.GetContextAsync(); } catch (Exception) { return; }
                string route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath;
                // Each request is recorded under a lock, since this loop runs on its own task.
                lock (seen) seen.Add(route + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                // Answers go by route alone, and any unlisted route, such as the job status GET,
                // gets finished job j1 with two result URLs.
                string answer = route switch
                {
                    "GET /v1/images/catalog" => """{"configured":true,"acceptJobs":true,"qualificationOwner":true,"models":[{"id":"img-1","displayName":"Image One","operations":[{"operation":"edit_image","available":true,"minInputs":1,"maxInputs":1}]}]}""",
                    "POST /v1/images/uploads" => $$"""{"asset":{"id":"{{Guid.NewGuid()}}"},"expiresAt":"{{DateTimeOffset.UtcNow.AddHours(1):O}}"}""",
                    "POST /v1/images/quotes" => $$"""{"quoteId":"q-{{Guid.NewGuid():N}}","model":"img-1","operation":"edit_image","credits":4,"expiresAt":"{{DateTimeOffset.UtcNow.AddMinutes(10):O}}"}""",
                    "POST /v1/images/jobs" => """{"id":"j1","status":"queued"}""",
                    _ => """{"id":"j1","status":"succeeded","costCredits":4,"resultUrls":["https://cdn.example/a.png","https://cdn.example/b.png"]}""",
                };
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
        string png = Path.Combine(Root, "edit-source.png");
        // ffmpeg renders a single 64×48 red frame to a PNG through its lavfi color source.
        Ffmpeg($"-f lavfi -i color=red:size=64x48 -frames:v 1 \"{png}\"");
        Environment.SetEnvironmentVariable("DALRENOR_GATEWAY_URL", $"http://127.0.0.1:{port}");
        // A signed-in session supplies the bearer token for the gateway calls.
        HostedRuntime.Session = new SignedIn();
        // Results come from public HTTPS addresses; this download client answers them here.
        ToolExecutor.GenerationServiceOverride = new GenerationService(new FakeGenerationClient(),
            new HttpClient(new ResultImages(File.ReadAllBytes(png))),
            remoteImportResolver: (_, _) => Task.FromResult(new[] { IPAddress.Parse("93.184.216.34") }));
        try
        {
            // The first id returned is the source image's mediaRef.
            string source = NewProjectWith(png)[0];
            test(ProjectHub.ActiveSession!, source, seen);
        }
        finally
        {
            // Stopping the listener ends the server loop before the shared state is restored.
            gateway.Stop();
            Environment.SetEnvironmentVariable("DALRENOR_GATEWAY_URL", null);
            HostedRuntime.Session = null;
            ToolExecutor.GenerationServiceOverride = null;
            ToolExecutor.ResetGenerationService();
        }
    }
}
