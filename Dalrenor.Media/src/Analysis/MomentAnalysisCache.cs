using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Media.Cache;

namespace Dalrenor.Media.Analysis;

/// <summary>
/// Durable moment-detection results: one JSON file per source fingerprint, detector kind and version, and options hash.
/// A changed source, detector or option set is a different key, so nothing is ever invalidated.
/// </summary>
public sealed class MomentAnalysisCache
{
    public const string SubdirectoryName = "moments";
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly string _directory;

    public MomentAnalysisCache(string? directory) =>
        _directory = directory ?? Path.Combine(MediaCachePaths.Default.Root, SubdirectoryName);

    /// <summary>Full path, size and last write time of a source file.</summary>
    public static string ComputeFileFingerprint(string path)
    {
        var info = new FileInfo(path);
        return Hash($"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>One key for an ordered list of per-source tokens.</summary>
    public static string ComputeCompositeFingerprint(IEnumerable<string> tokens) => Hash(string.Join('\n', tokens));

    public static string ComputeOptionsHash(string canonicalOptionsKey) => Hash(canonicalOptionsKey);

    public bool TryLoad(string fingerprint, MomentKind kind, string detectorVersion, string optionsHash, out MomentDetectionResult? result)
    {
        result = null;
        try
        {
            var path = PathFor(fingerprint, kind, detectorVersion, optionsHash);
            if (!File.Exists(path)) return false;
            result = JsonSerializer.Deserialize<MomentDetectionResult>(File.ReadAllText(path), Json);
            return result is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Stores a result; a cache that cannot be written is skipped, never fatal.</summary>
    public void Save(string fingerprint, MomentKind kind, string detectorVersion, string optionsHash, MomentDetectionResult result)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var path = PathFor(fingerprint, kind, detectorVersion, optionsHash);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(result, Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string PathFor(string fingerprint, MomentKind kind, string detectorVersion, string optionsHash) =>
        Path.Combine(_directory, Hash($"{fingerprint}|{kind}|{detectorVersion}|{optionsHash}") + ".json");

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
