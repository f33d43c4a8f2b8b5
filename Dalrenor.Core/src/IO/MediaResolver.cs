using Dalrenor.Core.Models;

namespace Dalrenor.Core.IO;

/// <summary>
/// Finds the file behind a manifest entry: inside the open package for project media, or the
/// outside path when the session's external media access allows it.
/// </summary>
public sealed class MediaResolver
{
    private readonly Func<MediaManifest> _manifest;
    private readonly Func<string?> _packagePath;
    private readonly ExternalMediaAccess _access;
    private readonly bool _forTransfer;

    public MediaResolver(Func<MediaManifest> manifest, Func<string?> packagePath, ExternalMediaAccess access)
        : this(manifest, packagePath, access, forTransfer: false)
    {
    }

    private MediaResolver(Func<MediaManifest> manifest, Func<string?> packagePath, ExternalMediaAccess access, bool forTransfer)
    {
        _manifest = manifest;
        _packagePath = packagePath;
        _access = access;
        _forTransfer = forTransfer;
    }

    /// <summary>
    /// A resolver for reads that hand a path on (export, analysis): outside media also need their
    /// target unchanged since the grant.
    /// </summary>
    public MediaResolver ForTransfer() => new(_manifest, _packagePath, _access, forTransfer: true);

    public MediaManifestEntry? Entry(string? mediaRef) =>
        mediaRef is null ? null : _manifest().Entries.FirstOrDefault(e => e.Id == mediaRef);

    /// <summary>Allowed for project media; for outside media what the access grants.</summary>
    public ExternalMediaState ExternalState(MediaManifestEntry entry) =>
        entry.Source is MediaSource.ExternalSource external
            ? _access.StateForTransfer(external.AbsolutePath)
            : ExternalMediaState.Allowed;

    /// <summary>Whether the entry is outside media this resolver refuses.</summary>
    public bool IsBlocked(MediaManifestEntry? entry) =>
        entry?.Source is MediaSource.ExternalSource external
        && (_forTransfer
            ? _access.StateForTransfer(external.AbsolutePath) != ExternalMediaState.Allowed
            : !_access.IsAllowed(external.AbsolutePath));

    public string? ResolvePath(string? mediaRef) => ResolvePath(Entry(mediaRef));

    public string? ResolvePath(MediaManifestEntry? entry) => entry?.Source switch
    {
        MediaSource.ProjectSource project when _packagePath() is { } package => ResolveProjectPath(package, project.RelativePath),
        MediaSource.ExternalSource external when !IsBlocked(entry) => external.AbsolutePath,
        _ => null,
    };

    public string? ResolvePathForTransfer(MediaManifestEntry entry) => ForTransfer().ResolvePath(entry);

    /// <summary>A package-relative path (either separator) under the package folder.</summary>
    public static string ResolveProjectPath(string packagePath, string relativePath) =>
        Path.Combine(packagePath, relativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
}
