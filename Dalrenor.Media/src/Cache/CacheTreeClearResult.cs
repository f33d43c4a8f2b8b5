namespace Dalrenor.Media.Cache;

/// <summary>What <see cref="DiskCache.ClearTree"/> removed from a cache tree and what it left.</summary>
public sealed record CacheTreeClearResult(long BytesRemoved, int FilesDeleted, int FilesSkipped, bool RootExisted, bool RootRemoved)
{
    /// <summary>The tree was not there: nothing removed, nothing left.</summary>
    public static CacheTreeClearResult Missing { get; } = new(0, 0, 0, false, false);

    /// <summary>The totals of two cleared trees.</summary>
    public static CacheTreeClearResult Combine(CacheTreeClearResult first, CacheTreeClearResult second) => new(
        first.BytesRemoved + second.BytesRemoved,
        first.FilesDeleted + second.FilesDeleted,
        first.FilesSkipped + second.FilesSkipped,
        first.RootExisted || second.RootExisted,
        first.RootRemoved && second.RootRemoved);

    public string Describe()
    {
        string text = FilesDeleted == 0
            ? "The cache is already empty."
            : $"Cleared {Search.VisualSearchCache.FormatSize(BytesRemoved)} ({FilesDeleted} {(FilesDeleted == 1 ? "file" : "files")}).";
        if (FilesSkipped > 0)
            text += $" {FilesSkipped} {(FilesSkipped == 1 ? "file is" : "files are")} in use and could not be removed.";
        return text;
    }
}
