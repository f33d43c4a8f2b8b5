using System.Diagnostics;

namespace Dalrenor.Mcp;

/// <summary>Trace lines for MCP calls, under the "mcp" category.</summary>
public static class McpCategoryLog
{
    public static void UnknownArguments(string tool, List<string> unknown) =>
        Trace.WriteLine($"{tool}: unknown argument(s) {string.Join(", ", unknown)}", "mcp");
}
