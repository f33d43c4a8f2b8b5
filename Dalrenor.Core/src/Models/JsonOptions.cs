/*
 * Builds the project's System.Text.Json settings: declared property names, case-sensitive
 * matching, nulls omitted on write, indented output, comments and trailing commas tolerated, and
 * enums as names with integers rejected. ForProject is one shared instance, while Create gives a
 * new one per call. Converters are consulted in list order, so the transition converter precedes
 * the general enum converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public static class JsonOptions
{
    public static JsonSerializerOptions ForProject { get; } = Create();

    /// <summary>
    /// Fresh options instance.
    /// </summary>
    public static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters =
        {
            new TransitionTypeJsonConverter(),
            new JsonStringEnumConverter(null, false),
            new MediaSourceJsonConverter(),
        },
    };

    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Strips a leading UTF-8 BOM for path-based loads.
    /// </summary>
    public static ReadOnlySpan<byte> StripUtf8Bom(ReadOnlySpan<byte> utf8Json) =>
        utf8Json.StartsWith(Utf8Bom) ? utf8Json[Utf8Bom.Length..] : utf8Json;

    /// <summary>
    /// Zero-copy companion to <see cref="StripUtf8Bom"/> for byte arrays.
    /// </summary>
    public static ReadOnlyMemory<byte> StripUtf8BomMemory(byte[] utf8Json)
    {
        ArgumentNullException.ThrowIfNull(utf8Json);
        // With a BOM this returns a slice over the same array without copying; without one the
        // whole array is wrapped.
        return utf8Json.AsSpan().StartsWith(Utf8Bom)
            ? new ReadOnlyMemory<byte>(utf8Json, Utf8Bom.Length, utf8Json.Length - Utf8Bom.Length)
            : utf8Json;
    }
}
