namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Parsed form of one `refs`/`itemRefs` entry.
    /// </summary>
    private readonly record struct OrganizeTarget(OrganizeItemKind Kind, string Id, string RawRef);
}
