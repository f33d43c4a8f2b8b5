/*
 * Maps ExportQuality to and from lowercase JSON strings. The converter delegates to
 * ExportQualityParsing, which trims and lower-cases input so "  High " reads as High. Unknown text
 * or a JSON null makes the converter throw JsonException. Parse returns the caller's default only
 * for null or blank input and throws InvalidOperationException for anything unrecognised.
 * ToWireValue emits exactly the spellings TryParse accepts, so values round-trip. DisplayLabel
 * gives the capitalised form for display, and an undefined enum value throws in both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

public sealed class ExportQualityConverter : JsonConverter<ExportQuality>
{
    public override ExportQuality Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        if (ExportQualityParsing.TryParse(raw, out var quality)) return quality;
        throw new JsonException($"Unknown export quality: {raw}");
    }

    public override void Write(
        Utf8JsonWriter writer,
        ExportQuality value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(ExportQualityParsing.ToWireValue(value));
}

public static class ExportQualityParsing
{
    public static bool TryParse(string? raw, out ExportQuality quality)
    {
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "standard":
                quality = ExportQuality.Standard;
                return true;
            case "high":
                quality = ExportQuality.High;
                return true;
            case "maximum":
                quality = ExportQuality.Maximum;
                return true;
            // The out value is Standard on failure, so only the return value says whether parsing
            // worked.
            default:
                quality = ExportQuality.Standard;
                return false;
        }
    }

    public static ExportQuality Parse(
        string? raw,
        ExportQuality defaultValue = ExportQuality.Standard)
    {
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;
        if (TryParse(raw, out var result)) return result;
        throw new InvalidOperationException(
            $"Unknown quality '{raw}'. Use standard, high, or maximum.");
    }

    public static string ToWireValue(ExportQuality quality) => quality switch
    {
        ExportQuality.Standard => "standard",
        ExportQuality.High => "high",
        ExportQuality.Maximum => "maximum",
        _ => throw new ArgumentOutOfRangeException(nameof(quality)),
    };

    public static string DisplayLabel(ExportQuality quality) => quality switch
    {
        ExportQuality.Standard => "Standard",
        ExportQuality.High => "High",
        ExportQuality.Maximum => "Maximum",
        _ => throw new ArgumentOutOfRangeException(nameof(quality)),
    };
}
