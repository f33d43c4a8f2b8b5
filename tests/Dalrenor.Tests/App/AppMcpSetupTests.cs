/*
 * Tests the MCP listener's token check and the setup snippets offered for pasting into clients.
 * One test starts an McpServer on a free loopback port, then restarts it on the same port with a
 * fresh token, and expects the old token to get 401. Another test checks that ForCurrent builds
 * one snippet per known client id, each carrying the endpoint and the current token, and builds
 * nothing when there is no token. A theory covers how saved client ids are trimmed and lowercased,
 * or dropped when unknown.
 */
using System.Net;
using System.Text.Json;
using Dalrenor.Mcp;
using Dalrenor.Tests.Mcp;
using Xunit;

namespace Dalrenor.Tests.App;

[Collection("ProjectHub")]
public class AppMcpSetupTests
{
    [Fact]
    public void RotatingTheTokenCutsOffClientsThatStillSendTheOldOne()
    {
        var port = Loopback.FreePort();
        var before = McpPreferences.NewAuthToken();
        var server = new McpServer("127.0.0.1", port, before);
        server.Start();
        Assert.Equal(HttpStatusCode.OK, McpTools.Post(port, before, "initialize").Status);

        // What App.RotateMcpAuthToken does: a new token, and the listener restarted with it.
        var after = McpPreferences.NewAuthToken();
        server.Stop();
        server = new McpServer("127.0.0.1", port, after);
        // The freed port can be taken for a moment by another test's outgoing connection.
        for (int attempt = 0; ; attempt++)
        {
            try { server.Start(); break; }
            catch (HttpListenerException) when (attempt < 50) { Thread.Sleep(100); }
        }
        // Stop runs in finally so that a failed assertion does not leave the port bound.
        try
        {
            Assert.Equal(HttpStatusCode.Unauthorized, McpTools.Post(port, before, "initialize").Status);
            Assert.Equal(HttpStatusCode.OK, McpTools.Post(port, after, "initialize").Status);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void EachClientSnippetPointsAtTheListenerWithTheCurrentToken()
    {
        var token = McpPreferences.NewAuthToken();
        var snippets = McpClientSetup.ForCurrent(token);

        Assert.Equal(McpClientSetup.ClientIds, snippets.Select(s => s.Id));
        Assert.All(snippets, s => Assert.Contains(token, s.Body));
        // The first snippet is a command line that passes the token as a header.
        Assert.Contains($"{McpDefaults.Endpoint} --header \"X-Dalrenor-Mcp-Token: {token}\"", snippets[0].Body);
        var server = JsonDocument.Parse(snippets.Single(s => s.Id == "vscode").Body).RootElement.GetProperty("servers").GetProperty("dalrenor");
        Assert.Equal(McpDefaults.Endpoint, server.GetProperty("url").GetString());
        Assert.Equal(token, server.GetProperty("headers").GetProperty("X-Dalrenor-Mcp-Token").GetString());

        // Until a token exists there is nothing to paste; a rotated token gives new bodies.
        Assert.Empty(McpClientSetup.ForCurrent(null));
        // Snippet 1 is built for a newer token, so the earlier token must not appear in it.
        Assert.DoesNotContain(token, McpClientSetup.ForCurrent(McpPreferences.NewAuthToken())[1].Body);
    }

    [Theory]
    [InlineData(" Cursor ", "cursor")]
    [InlineData("zed", null)]
    [InlineData(null, null)]
    public void SavedClientIdsAreNormalizedOrDropped(string? saved, string? expected) =>
        Assert.Equal(expected, McpClientSetup.NormalizeClientId(saved));
}
