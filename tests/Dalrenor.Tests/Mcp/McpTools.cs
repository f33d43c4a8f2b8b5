using Xunit;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;

namespace Dalrenor.Tests.Mcp;

/// <summary>Runs MCP tools the way the listener and the in-app runner do, and what the tests need around them.</summary>
internal static class McpTools
{
    public static readonly string Root = Directory.CreateTempSubdirectory("dalrenor-mcp-tests-").FullName;

    static McpTools()
    {
        // New projects and the project registry stay inside the test folder.
        Environment.SetEnvironmentVariable("DALRENOR_PROJECTS_DIR", Path.Combine(Root, "projects"));
        Environment.SetEnvironmentVariable("DALRENOR_REGISTRY_PATH", Path.Combine(Root, "project-registry.json"));
    }

    /// <summary>Runs a tool through ToolExecutor; returns its first content item parsed as JSON.</summary>
    public static JsonNode Run(string tool, object? args = null)
    {
        var result = ToolExecutor.Execute(tool, Args(args));
        string text = result.Content.FirstOrDefault()?.Text ?? "";
        Assert.False(result.IsError, $"{tool}: {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>Runs a tool that must fail, returning its message.</summary>
    public static string Fail(string tool, object? args = null)
    {
        var result = ToolExecutor.Execute(tool, Args(args));
        Assert.True(result.IsError, $"{tool} should have failed");
        return result.Content[0].Text!;
    }

    public static JsonObject Args(object? args) =>
        args is null ? new JsonObject() : (JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(args)) as JsonObject)!;

    /// <summary>A fresh active project holding the given clips, imported through import_media.</summary>
    public static List<string> NewProjectWith(params string[] media)
    {
        ProjectHub.ActiveSession = null;
        Run("new_project", new { name = "Test " + Guid.NewGuid().ToString("N")[..8] });
        return media.Select(path => Run("import_media", new { source = new { path } })["mediaRef"]!.GetValue<string>()).ToList();
    }

    /// <summary>A clip of testsrc (or a solid colour) with a tone, made once.</summary>
    public static string Clip(string name, string video, double seconds)
    {
        string path = Path.Combine(Root, name);
        lock (Root)
        {
            if (!File.Exists(path))
                Ffmpeg($"-f lavfi -i {video}:size=320x240:rate=30 -f lavfi -i sine=frequency=440:sample_rate=48000 " +
                       $"-t {seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{path}\"");
        }
        return path;
    }

    public static void Ffmpeg(string arguments) => Assert.Equal(0, RunProcess("ffmpeg", "-hide_banner -loglevel error -y " + arguments).ExitCode);

    public static (int ExitCode, string Output) RunProcess(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>POSTs a JSON-RPC request to the listener; returns the status and the parsed body.</summary>
    public static (HttpStatusCode Status, JsonNode? Body) Post(int port, string? token, string method, object? parameters = null, bool notification = false)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/mcp");
        if (token is not null) request.Headers.Add("X-Dalrenor-Mcp-Token", token);
        var body = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (!notification) body["id"] = 1;
        if (parameters is not null) body["params"] = Args(parameters);
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var response = http.Send(request);
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return (response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }
}
