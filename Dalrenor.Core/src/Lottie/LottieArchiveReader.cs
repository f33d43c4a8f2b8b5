/*
 * Loads a Lottie animation either from a plain JSON file or from a zip-based .lottie archive,
 * returning the animation bytes with any UTF-8 BOM removed plus a case-insensitive map of embedded
 * images. For archives, Read first picks the animation entry through FindPrimaryAnimationEntry,
 * then walks every entry and keeps image files that fit per-file and total size caps. Each archive
 * entry is read through ReadEntryBounded, which enforces its byte limit while streaming instead of
 * relying on the declared length alone. IO and access errors are rewrapped as InvalidDataException
 * with a "media validation failed" prefix.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Lottie;

/// <summary>Reads .json Lottie or .lottie archives (dotLottie) with image assets.</summary>
public static class LottieArchiveReader
{
    private static readonly string[] SignatureKeys = ["layers", "w", "h", "op", "fr"];

    /// <summary>
    /// Size limits in bytes: 100 MiB is 104,857,600 and 32 MiB is 33,554,432.
    /// </summary>
    public const long MaxAnimationJsonBytes = 100 * 1024 * 1024;
    public const long MaxEmbeddedAssetBytes = 32 * 1024 * 1024;
    public const long MaxTotalEmbeddedAssetsBytes = 100 * 1024 * 1024;
    private const int JsonSniffByteLimit = 256 * 1024;

    /// <summary>
    /// The archive branch is chosen only by a case-insensitive ".lottie" extension; any other path
    /// is read as raw JSON, and the boolean passed to LottieLoadedSource records which branch ran.
    /// </summary>
    public static LottieLoadedSource Read(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new InvalidDataException("media validation failed: Lottie path is empty");
        }

        try
        {
            if (string.Equals(Path.GetExtension(sourcePath), ".lottie", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = ZipFile.OpenRead(sourcePath);
                var primary = FindPrimaryAnimationEntry(archive)
                    ?? throw new InvalidDataException("media validation failed: .lottie archive has no animation JSON");

                var jsonBytes = JsonOptions.StripUtf8BomMemory(ReadEntryBounded(primary, MaxAnimationJsonBytes, "Lottie animation JSON exceeds the 100 MiB limit")).ToArray();

                var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                long totalEmbedded = 0;
                foreach (var entry in archive.Entries)
                {
                    // Normalizing first makes "images\img_0.png" and "/images/img_0.png" share the
                    // key "images/img_0.png".
                    var name = NormalizeZipPath(entry.FullName);
                    if (string.IsNullOrEmpty(name) || name.EndsWith('/'))
                    {
                        continue;
                    }

                    if (ReferenceEquals(entry, primary))
                    {
                        continue;
                    }

                    if (name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!IsImageEntry(name))
                    {
                        continue;
                    }

                    // Oversized images are skipped silently rather than failing the load, unlike
                    // the primary JSON, which throws.
                    if (entry.Length > MaxEmbeddedAssetBytes)
                    {
                        continue;
                    }

                    // This pre-check uses the declared length, so with 90 MiB stored a 20 MiB
                    // entry is skipped, yet a later 5 MiB entry can still be taken.
                    if (totalEmbedded + entry.Length > MaxTotalEmbeddedAssetsBytes)
                    {
                        continue;
                    }

                    var assetBytes = ReadEntryBounded(entry, MaxEmbeddedAssetBytes, "Embedded Lottie image exceeds size limit");
                    totalEmbedded += assetBytes.Length;
                    // The bytes actually read can exceed the declared length; once the running
                    // total passes the cap, this asset is dropped and scanning stops.
                    if (totalEmbedded > MaxTotalEmbeddedAssetsBytes)
                    {
                        break;
                    }

                    // Each image is stored under its full path and under its bare file name;
                    // TryAdd keeps the first entry seen for a given file name, so "a/x.png" and
                    // "b/x.png" both map "x.png" to the bytes of whichever came first.
                    assets[name] = assetBytes;
                    var baseName = Path.GetFileName(name);
                    if (!string.IsNullOrEmpty(baseName))
                    {
                        assets.TryAdd(baseName, assetBytes);
                    }
                }

                return new LottieLoadedSource(jsonBytes, true, assets);
            }

            // For plain JSON, existence and size are checked before the whole file is loaded into
            // memory.
            var info = new FileInfo(sourcePath);
            if (!info.Exists)
            {
                throw new FileNotFoundException("Lottie file not found.", sourcePath);
            }

            if (info.Length > MaxAnimationJsonBytes)
            {
                throw new InvalidDataException("media validation failed: Lottie JSON exceeds the 100 MiB limit");
            }

            var raw = File.ReadAllBytes(sourcePath);
            var stripped = JsonOptions.StripUtf8BomMemory(raw);
            return new LottieLoadedSource(stripped.ToArray(), false, new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            // Already carries the validation prefix, so it passes through unchanged.
            throw;
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so without this clause the next
            // handler would wrap it.
            throw;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Exceptions of any other type, such as ArgumentException for an invalid path,
            // propagate unwrapped.
            throw new InvalidDataException($"media validation failed: invalid Lottie file ({ex.Message})", ex);
        }
    }

    /// <summary>
    /// Lookup order is the manifest's first animation id, then the first .json under "animations/"
    /// or "a/", then any .json other than the root manifest; returns null when nothing matches. For
    /// id "intro" the tried names are "animations/intro.json", "a/intro.json", "intro.json" and
    /// "intro".
    /// </summary>
    private static ZipArchiveEntry? FindPrimaryAnimationEntry(ZipArchive archive)
    {
        var manifest = archive.Entries.FirstOrDefault(e =>
            NormalizeZipPath(e.FullName).Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
        // A manifest larger than 1 MiB is ignored and lookup falls back to the directory scan.
        if (manifest is not null && manifest.Length <= 1024 * 1024)
        {
            // Any failure reading or parsing the manifest is swallowed, so a broken manifest also
            // falls back to scanning.
            try
            {
                var text = JsonOptions.StripUtf8BomMemory(ReadEntryBounded(manifest, 1024 * 1024, "manifest too large"));
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("animations", out var animations)
                    && animations.ValueKind == JsonValueKind.Array
                    && animations.GetArrayLength() > 0)
                {
                    var first = animations[0];
                    if (first.ValueKind == JsonValueKind.Object
                        && first.TryGetProperty("id", out var idProp)
                        && idProp.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(idProp.GetString()))
                    {
                        var id = idProp.GetString()!;
                        var candidates = new[]
                        {
                            $"animations/{id}.json",
                            $"a/{id}.json",
                            $"{id}.json",
                            id
                        };
                        foreach (var cand in candidates)
                        {
                            var match = archive.Entries.FirstOrDefault(e =>
                                NormalizeZipPath(e.FullName).Equals(cand, StringComparison.OrdinalIgnoreCase));
                            if (match is not null)
                            {
                                return match;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // Takes the first match in the archive's entry order; entries are not sorted.
        var animDir = archive.Entries.FirstOrDefault(e =>
        {
            var n = NormalizeZipPath(e.FullName);
            return (n.StartsWith("animations/", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("a/", StringComparison.OrdinalIgnoreCase))
                   && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        });
        if (animDir is not null)
        {
            return animDir;
        }

        // Matches JSON in any folder, such as "data/x.json"; only the root "manifest.json" is
        // excluded, not a nested one.
        return archive.Entries.FirstOrDefault(e =>
        {
            var n = NormalizeZipPath(e.FullName);
            return n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                   && !n.Equals("manifest.json", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Rejects an entry whose declared length exceeds maxBytes before opening it, then counts the
    /// decompressed bytes and throws as soon as they pass maxBytes, since the declared length may
    /// not match the real content.
    /// </summary>
    private static byte[] ReadEntryBounded(ZipArchiveEntry entry, long maxBytes, string tooLargeMessage)
    {
        if (entry.Length > maxBytes)
        {
            throw new InvalidDataException($"media validation failed: {tooLargeMessage}");
        }

        using var inStream = entry.Open();
        // Initial capacity is the declared length capped at maxBytes, or 4096 when the length is
        // 0; the int cast holds because callers pass at most 100 MiB.
        using var ms = new MemoryStream((int)Math.Min(entry.Length > 0 ? entry.Length : 4096, maxBytes));
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = inStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > maxBytes)
            {
                throw new InvalidDataException($"media validation failed: {tooLargeMessage}");
            }

            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Converts backslashes to slashes and strips leading slashes, so "\images\a.png" becomes
    /// "images/a.png".
    /// </summary>
    private static string NormalizeZipPath(string fullName) =>
        fullName.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Decides by extension alone; the bytes are not inspected.
    /// </summary>
    private static bool IsImageEntry(string normalized)
    {
        var ext = Path.GetExtension(normalized);
        return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".svg", StringComparison.OrdinalIgnoreCase);
    }
}
