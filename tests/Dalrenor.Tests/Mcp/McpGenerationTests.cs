using Xunit;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.Mcp;

/// <summary>Generation tools on the project's own fake generation client.</summary>
[Collection("ProjectHub")]
public sealed class McpGenerationTests
{
    [Fact]
    public void Fake_generation_lands_its_result_in_the_project()
    {
        Environment.SetEnvironmentVariable("DALRENOR_USE_FAKE_GENERATION", "true");
        try
        {
            NewProjectWith();
            string id = Run("generate_audio", new { prompt = "a short chime" })["mediaRef"]!.GetValue<string>();
            var session = ProjectHub.ActiveSession!;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string? status = "preparing";
            while (DateTime.UtcNow < deadline)
            {
                lock (session) status = session.Manifest.Entries.First(e => e.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase)).GenerationStatus;
                if (status is ToolExecutor.DemoGenerationStatus or "failed") break;
                Thread.Sleep(200);
            }
            var entry = session.Manifest.Entries.First(e => e.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase));
            Assert.Equal(ToolExecutor.DemoGenerationStatus, status);
            Assert.True(File.Exists(Path.Combine(session.PackagePath!, ((MediaSource.ProjectSource)entry.Source).RelativePath)));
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
            var models = Run("list_models")["models"]!.Deserialize<List<CatalogEntry>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var model = models.First(m => m.Kind == GenerationKind.Image);
            var (method, body) = GenerationComposerSubmission.BuildLegacySubmit(GenerationKind.Image, model.Id, "  a red kite ",
                new JsonObject { ["aspect_ratio"] = "16:9" }, [], null);

            var result = ToolExecutor.ExecuteGenerationForProject(session, method, body, "");
            Assert.False(result.IsError, result.Content[0].Text);
            Assert.Contains(session.Manifest.Entries, e => e.GenerationInput?.Prompt == "a red kite");

            // The AI edit panel's cancel stops a generation still in flight.
            string shortId = JsonNode.Parse(result.Content[0].Text!)!["mediaRef"]!.GetValue<string>();
            string placeholder = session.Manifest.Entries.First(e => e.Id.StartsWith(shortId, StringComparison.OrdinalIgnoreCase)).Id;
            Assert.True(ToolExecutor.CancelInFlightGeneration(placeholder));
            var deadline = DateTime.UtcNow.AddSeconds(20);
            string? status = null;
            while (DateTime.UtcNow < deadline && ToolExecutor.CancelInFlightGeneration(placeholder)) Thread.Sleep(100);
            lock (session) status = session.Manifest.Entries.First(e => e.Id == placeholder).GenerationStatus;
            Assert.NotEqual(ToolExecutor.DemoGenerationStatus, status);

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
        using var server = new GenerationServer.StandInServer(FreePort(), Path.Combine(Root, "generation-server"));
        server.Start();
        Environment.SetEnvironmentVariable("DALRENOR_API_BASE_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("DALRENOR_API_KEY", "key");
        try
        {
            Assert.Equal("key", new Dalrenor.Core.IO.UserPreferences().ResolveGenerationApiKey());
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
}
