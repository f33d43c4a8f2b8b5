namespace Dalrenor.Mcp;

/// <summary>
/// External MCP access policy.
/// </summary>
public enum McpExternalAccess { Ask, Trusted, ReadOnly }
