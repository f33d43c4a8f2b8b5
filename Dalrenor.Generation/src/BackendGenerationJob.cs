/*
 * Converts backend job records from JSON and back. The converter turns the wire status string into
 * BackendGenerationStatus without regard to case, and writes it back in lowercase.
 * BackendGenerationJob binds the backend field names, including "_id", to its properties and
 * applies the converter to Status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Generation;

public class BackendGenerationStatusConverter : JsonConverter<BackendGenerationStatus>
{
    public override BackendGenerationStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Lowercasing lets "Running" and "RUNNING" both match. A JSON null yields null here, which
        // falls to the default arm and throws JsonException.
        var status = reader.GetString()?.ToLowerInvariant();
        return status switch
        {
            "queued" => BackendGenerationStatus.Queued,
            "running" => BackendGenerationStatus.Running,
            "succeeded" => BackendGenerationStatus.Succeeded,
            "failed" => BackendGenerationStatus.Failed,
            _ => throw new JsonException($"Unknown status: {status}"),
        };
    }

    public override void Write(Utf8JsonWriter writer, BackendGenerationStatus value, JsonSerializerOptions options)
    {
        // The enum member name is lowercased, so Succeeded becomes "succeeded" and reads back as
        // the same value.
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
    }
}

public class BackendGenerationJob
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("status")]
    [JsonConverter(typeof(BackendGenerationStatusConverter))]
    public BackendGenerationStatus Status { get; set; }

    [JsonPropertyName("resultUrls")]
    public List<string>? ResultUrls { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("costCredits")]
    public int? CostCredits { get; set; }

    [JsonPropertyName("completedAt")]
    public double? CompletedAt { get; set; }
}
