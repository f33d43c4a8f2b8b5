namespace Dalrenor.Mcp;

/// <summary>What each external-access mode lets an MCP client do, and how Settings names it.</summary>
public static class McpExternalAccessPolicy
{
    /// <summary>A tool the registry marks read-only: it neither changes the project nor works outside it.</summary>
    public static bool IsReadOnlyTool(string name) =>
        McpToolRegistry.Tools.Any(t => t.Name == name && t.Annotations?.ReadOnlyHint == true);

    public static string Label(McpExternalAccess mode) => mode switch
    {
        McpExternalAccess.Trusted => "Trusted",
        McpExternalAccess.ReadOnly => "Read only",
        _ => "Ask first",
    };

    public static string Explanation(McpExternalAccess mode) => mode switch
    {
        McpExternalAccess.Trusted => "Connected agents run every tool without asking.",
        McpExternalAccess.ReadOnly => "Connected agents can only read the project; tools that change it or work outside it are refused.",
        _ => "Connected agents edit the project freely, and Dalrenor asks you before a tool that spends money or works outside the project.",
    };
}
