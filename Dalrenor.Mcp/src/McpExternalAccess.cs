/*
 * Declares the three-valued McpExternalAccess setting, and Ask is its default because it is the
 * zero value.
 */
namespace Dalrenor.Mcp
{
    public enum McpExternalAccess
    {
        Ask,
        Trusted,
        ReadOnly
    }
}
