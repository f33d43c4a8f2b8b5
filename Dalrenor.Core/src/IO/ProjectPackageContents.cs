using Dalrenor.Core.Models;
namespace Dalrenor.Core.IO;

public sealed class ProjectPackageContents
{
    /// <summary>Logical package project.</summary>
    public required Dalrenor.Core.Models.ProjectFile ProjectFile { get; init; }

    public MediaManifest? Manifest { get; init; }
    /// <summary>
    /// Exact manifest payload as found in the package.
    /// </summary>
    public byte[]? RawManifestBytes { get; init; }

    /// <summary>
    /// Set when the package contains a manifest that could not be parsed.
    /// </summary>
    public bool ManifestUnreadable { get; init; }
    public byte[]? GenerationLogBytes { get; init; }
}
