/*
 * Drives a running McpServer over loopback HTTP with JSON-RPC POSTs. xUnit creates a new instance
 * for each test, so every test gets its own listener on a free port with a fixed token, started in
 * the constructor and stopped in Dispose. The server reads its access mode through a callback that
 * returns the _mode field, so a test switches between Trusted, ReadOnly and Ask just by assigning
 * the field. Call wraps tools/call and returns the JSON-RPC result object, which reports failures
 * through isError and content rather than through an HTTP status.
 */
using Xunit;
using System.Net;
using System.Text.Json.Nodes;
using Dalrenor.Core.Agent;
using Dalrenor.Core.Session;
using Dalrenor.Mcp;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.Mcp;

/// <summary>The listener as MCP clients reach it: token, JSON-RPC methods, and the external-access rules.</summary>
[Collection("ProjectHub")]
public sealed class McpServerTests : IDisposable
{
    private const string Token = "test-token-0123456789";
    private readonly int _port = Loopback.FreePort();
    private readonly McpServer _server;
    /// <summary>
    /// The server does not copy this value at start; it calls the AccessMode lambda, so an
    /// assignment in a test applies to that test's later requests.
    /// </summary>
    private McpExternalAccess _mode = McpExternalAccess.Trusted;

    public McpServerTests()
    {
        _server = new McpServer("127.0.0.1", _port, Token) { AccessMode = () => _mode };
        _server.Start();
    }

    public void Dispose() => _server.Stop();

    /// <summary>
    /// Arguments default to an empty object, so every tools/call carries an arguments member.
    /// </summary>
    private JsonNode Call(string tool, object? arguments = null) =>
        Post(_port, Token, "tools/call", new { name = tool, arguments = arguments ?? new { } }).Body!["result"]!;

    [Fact]
    public void Listener_answers_with_the_token_and_refuses_without_it()
    {
        // Both a missing header and a token that differs from Token are answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Post(_port, null, "initialize").Status);
        Assert.Equal(HttpStatusCode.Unauthorized, Post(_port, "wrong-token-0123456789", "initialize").Status);

        var init = Post(_port, Token, "initialize", new { clientInfo = new { name = "tests" } });
        Assert.Equal(HttpStatusCode.OK, init.Status);
        Assert.Equal("2024-11-05", init.Body!["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Equal("dalrenor", init.Body["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        // The clientInfo name sent with initialize is recorded as the client of the last
        // McpActivity entry.
        Assert.Equal("tests", McpActivity.Last!.Client);

        var tools = Post(_port, Token, "tools/list").Body!["result"]!["tools"]!.AsArray();
        var addClips = tools.Single(t => t!["name"]!.GetValue<string>() == "add_clips")!;
        Assert.Equal("object", addClips["inputSchema"]!["type"]!.GetValue<string>());
        // add_clips changes the project, so its readOnlyHint annotation is false.
        Assert.False(addClips["annotations"]!["readOnlyHint"]!.GetValue<bool>());

        var resources = Post(_port, Token, "resources/list").Body!["result"]!["resources"]!.AsArray();
        Assert.Contains(resources, r => r!["uri"]!.GetValue<string>() == "dalrenor://effects");
        var effects = Post(_port, Token, "resources/read", new { uri = "dalrenor://effects" }).Body!["result"]!["contents"]![0]!;
        // The resource text is itself a JSON document and is parsed a second time to reach its
        // effects array.
        Assert.NotEmpty(JsonNode.Parse(effects["text"]!.GetValue<string>())!["effects"]!.AsArray());

        // A request without an id is a JSON-RPC notification. It is answered with 204 and an empty
        // body, for which Post returns a null body.
        Assert.Equal(HttpStatusCode.NoContent, Post(_port, Token, "notifications/initialized", notification: true).Status);
        // -32601 is the JSON-RPC "method not found" code.
        Assert.Equal(-32601, Post(_port, Token, "tools/missing").Body!["error"]!["code"]!.GetValue<int>());
    }

    [Fact]
    public void Read_only_mode_lists_and_runs_only_tools_that_read()
    {
        _mode = McpExternalAccess.ReadOnly;
        var names = Post(_port, Token, "tools/list").Body!["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).ToList();
        Assert.Contains("get_timeline", names);
        Assert.DoesNotContain("add_marker", names);

        // A tool hidden from tools/list can still be called by name, but in ReadOnly mode the call
        // comes back as an error result that starts with "Not run:".
        var refused = Call("add_marker", new { frame = 0 });
        Assert.True(refused["isError"]!.GetValue<bool>());
        Assert.StartsWith("Not run:", refused["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public void Ask_mode_runs_project_tools_and_asks_before_an_export()
    {
        _mode = McpExternalAccess.Ask;
        // Clearing the active session makes new_project start from no open project; in Ask mode it
        // runs without asking.
        ProjectHub.ActiveSession = null;
        Assert.False(Call("new_project", new { name = "Ask " + Guid.NewGuid().ToString("N")[..8] })["isError"]!.GetValue<bool>());

        string output = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".png");
        // With no ExternalConsent set, an export in Ask mode is refused with a message saying it
        // needs the user's approval.
        var unasked = Call("export_frame", new { frame = 0, outputPath = output });
        Assert.Contains("needs the user's approval", unasked["content"]![0]!["text"]!.GetValue<string>());

        // The stub approves every request and keeps the last one, so after each call Asked names
        // the tool that asked for consent.
        var consent = new ApprovingConsent();
        _server.ExternalConsent = consent;
        var imported = Call("import_media", new { source = new { path = Clip("red.mp4", "color=c=red", 3) } });
        // import_media also goes through consent in Ask mode, even though it only adds to the
        // project.
        Assert.Equal("import_media", consent.Asked!.ToolName);
        string mediaRef = JsonNode.Parse(imported["content"]![0]!["text"]!.GetValue<string>())!["mediaRef"]!.GetValue<string>();
        Call("add_clips", new { entries = new[] { new { mediaRef, startFrame = 0 } } });
        var approved = Call("export_frame", new { frame = 0, outputPath = output });
        Assert.Equal("export_frame", consent.Asked!.ToolName);
        Assert.False(approved["isError"]!.GetValue<bool>(), approved.ToJsonString());
        // The file exists only because the approved call wrote it.
        Assert.True(File.Exists(output));
    }

    [Fact]
    public void Unknown_arguments_are_refused_before_the_tool_runs()
    {
        ProjectHub.ActiveSession = null;
        // nmae is a misspelling of name. The refusal names the unknown argument, and new_project
        // never runs, so no session is created.
        var result = Call("new_project", new { nmae = "Typo" });
        Assert.True(result["isError"]!.GetValue<bool>());
        Assert.Contains("unknown argument(s) nmae", result["content"]![0]!["text"]!.GetValue<string>());
        Assert.Null(ProjectHub.ActiveSession);
    }

    /// <summary>
    /// Approves every request by returning an approval that carries the request's own id.
    /// </summary>
    private sealed class ApprovingConsent : IAgentToolConsent
    {
        public AgentToolConsentRequest? Asked { get; private set; }

        public Task<AgentToolApproval> AskAsync(AgentToolConsentRequest request, CancellationToken cancellationToken)
        {
            Asked = request;
            return Task.FromResult(new AgentToolApproval(request.Id));
        }
    }
}
