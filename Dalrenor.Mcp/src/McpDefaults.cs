namespace Dalrenor.Mcp;

/// <summary>Where the local MCP listener binds by default, and the endpoint clients are given.</summary>
public static class McpDefaults
{
    public const int Port = 8765;

    public static string Endpoint => $"http://127.0.0.1:{Port}/mcp";
}
