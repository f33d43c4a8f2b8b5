using Dalrenor.Core.IO;

namespace Dalrenor.Media.Cache;

/// <summary>Where the media caches (waveforms, thumbnails, proxies, analysis) live on disk.</summary>
public sealed class MediaCachePaths
{
    public const string FolderName = "cache";

    public MediaCachePaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    /// <summary>The per-user cache tree under the app's local data folder.</summary>
    public static MediaCachePaths Default { get; } = new(Path.Combine(UserDataRoots.LocalAppDataRoot, FolderName));

    public string Root { get; }
}
