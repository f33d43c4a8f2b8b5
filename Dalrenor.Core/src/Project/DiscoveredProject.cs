namespace Dalrenor.Core.Project;

/// <summary>A project folder found on disk, with its size in bytes.</summary>
public sealed record DiscoveredProject(
    string Name,
    string Path,
    DateTimeOffset LastModified,
    long SizeBytes);
