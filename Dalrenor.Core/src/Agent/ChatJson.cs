/*
 * Supplies the one shared serializer setup for chat sessions: camel-case names matched
 * case-insensitively, indented output, nulls omitted, and existing collections filled in place.
 * Dates go through a converter that writes whole-second UTC, and enums are read only as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace Dalrenor.Core.Agent;

public static class ChatJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
        };
        options.Converters.Add(new InvariantDateTimeOffsetJsonConverter());
        // Numeric enum values fail on read instead of mapping to a member.
        options.Converters.Add(new JsonStringEnumConverter(null, allowIntegerValues: false));
        return options;
    }
}

internal sealed class InvariantDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null throws here rather than yielding a default date.
        string value = reader.GetString() ?? throw new JsonException("Chat session date was null.");
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var result)
            ? result
            : throw new JsonException("Invalid ISO-8601 date: " + value);
    }
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
}
