using System.Text.Json;

namespace Dalrenor.Mcp;

/// <summary>One agent client's ready-to-paste configuration for the local MCP listener.</summary>
public readonly record struct McpClientSnippet(string Id, string Name, string Intro, string Body);

/// <summary>
/// The configuration Settings → MCP offers for the common agent clients: each one points the client
/// at <see cref="McpDefaults.Endpoint"/> and sends the token as the X-Dalrenor-Mcp-Token header.
/// </summary>
public static class McpClientSetup
{
    private const string ServerName = "dalrenor";
    private const string TokenHeader = "X-Dalrenor-Mcp-Token";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The client ids, in the order the picker lists them.</summary>
    public static IReadOnlyList<string> ClientIds { get; } = ["claude", "cursor", "vscode"];

    /// <summary>The known id for <paramref name="id"/> (case and spaces ignored), or null when it names none.</summary>
    public static string? NormalizeClientId(string? id)
    {
        var trimmed = id?.Trim().ToLowerInvariant();
        return ClientIds.FirstOrDefault(known => known == trimmed);
    }

    /// <summary>The snippets for the current token; none while there is no token yet.</summary>
    public static IReadOnlyList<McpClientSnippet> ForCurrent(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return [];
        var endpoint = McpDefaults.Endpoint;
        var headers = new Dictionary<string, string> { [TokenHeader] = token };
        return
        [
            new("claude", "Claude Code",
                "Run this once in a terminal; Claude Code then reaches Dalrenor while it is open.",
                $"claude mcp add --transport http {ServerName} {endpoint} --header \"{TokenHeader}: {token}\""),
            new("cursor", "Cursor",
                "Add this to ~/.cursor/mcp.json (or merge it into the servers already there).",
                JsonSerializer.Serialize(new { mcpServers = new Dictionary<string, object> { [ServerName] = new { url = endpoint, headers } } }, Indented)),
            new("vscode", "VS Code",
                "Add this to .vscode/mcp.json in your workspace, or to your user MCP configuration.",
                JsonSerializer.Serialize(new { servers = new Dictionary<string, object> { [ServerName] = new { type = "http", url = endpoint, headers } } }, Indented)),
        ];
    }
}
