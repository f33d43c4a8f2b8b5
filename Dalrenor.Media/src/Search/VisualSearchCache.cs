using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.IO;

namespace Dalrenor.Media.Search;

/// <summary>Size and write time of an indexed source; a change means its frames are sampled again.</summary>
public sealed class VisualSourceFingerprint
{
    public string Path { get; init; } = "";
    public long Length { get; init; }
    public long LastWriteTimeUtcTicks { get; init; }

    public static VisualSourceFingerprint FromFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Media file not found.", path);
        return new VisualSourceFingerprint { Path = info.FullName, Length = info.Length, LastWriteTimeUtcTicks = info.LastWriteTimeUtc.Ticks };
    }

    public bool Matches(VisualSourceFingerprint other) =>
        string.Equals(Path, other.Path, StringComparison.Ordinal) && Length == other.Length && LastWriteTimeUtcTicks == other.LastWriteTimeUtcTicks;
}

/// <summary>One sampled frame of an indexed asset.</summary>
public sealed class VisualIndexedFrame
{
    public double TimestampSeconds { get; init; }
    public VisualSignature Signature { get; init; } = new();
    public float[]? Embedding { get; init; }
}

/// <summary>The sampled frames of one asset.</summary>
public sealed class VisualMediaIndexEntry
{
    public string MediaRef { get; init; } = "";
    public VisualSourceFingerprint? Fingerprint { get; init; }
    public List<VisualIndexedFrame> Frames { get; init; } = new();
}

/// <summary>The persisted index of one cache scope, valid for one embedder model.</summary>
public sealed class VisualSearchIndex
{
    public string? ModelId { get; set; }
    public Dictionary<string, VisualMediaIndexEntry> Entries { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>The on-disk visual search index: one JSON file per cache scope.</summary>
public sealed class VisualSearchCache
{
    public const string FolderName = "visual-search";

    public VisualSearchCache(string? rootDirectory = null) =>
        RootDirectory = rootDirectory ?? System.IO.Path.Combine(UserDataRoots.LocalAppDataRoot, FolderName);

    public string RootDirectory { get; }

    /// <summary>The scope's index; a missing, unreadable or other-model index loads empty.</summary>
    public VisualSearchIndex Load(string scope, string modelId)
    {
        try
        {
            var path = PathFor(scope);
            if (File.Exists(path)
                && JsonSerializer.Deserialize<VisualSearchIndex>(File.ReadAllText(path)) is { } index
                && string.Equals(index.ModelId, modelId, StringComparison.Ordinal))
                return index;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new VisualSearchIndex { ModelId = modelId };
    }

    /// <summary>Writes the scope's index through a temp file, so a failed write leaves the old one.</summary>
    public void Save(string scope, VisualSearchIndex index)
    {
        Directory.CreateDirectory(RootDirectory);
        var path = PathFor(scope);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(index));
        File.Move(temp, path, overwrite: true);
    }

    public long MeasureBytes()
    {
        if (!Directory.Exists(RootDirectory)) return 0;
        long total = 0;
        foreach (var file in new DirectoryInfo(RootDirectory).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            try { total += file.Length; }
            catch (IOException) { }
        }
        return total;
    }

    public static string FormatSize(long bytes)
    {
        var c = CultureInfo.InvariantCulture;
        if (bytes < 1024) return bytes.ToString(c) + " bytes";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#", c) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#", c) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", c) + " GB";
    }

    private string PathFor(string scope) =>
        System.IO.Path.Combine(RootDirectory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))).ToLowerInvariant() + ".json");
}
