namespace Dalrenor.Media.Cache;

/// <summary>Where the preview proxy of one source stands, at the selector's current preview size.</summary>
public sealed record ProxyStatus(string SourcePath, ProxyState State, string? ProxyPath = null, string? Error = null);
