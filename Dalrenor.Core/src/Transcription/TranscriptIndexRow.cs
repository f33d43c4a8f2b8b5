using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// One entry in a timeline transcript's word index: the span of words it covers
/// (by index), their text, the timeline frames they occupy, the speaker label
/// when the transcript carries one, and the words themselves.
/// </summary>
public sealed record TranscriptIndexRow(
    [property: JsonPropertyName("FirstWordIndex")] int FirstWordIndex,
    [property: JsonPropertyName("LastWordIndex")] int LastWordIndex,
    [property: JsonPropertyName("Text")] string Text,
    [property: JsonPropertyName("StartFrame")] int StartFrame,
    [property: JsonPropertyName("EndFrame")] int EndFrame,
    [property: JsonPropertyName("Speaker"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Speaker,
    [property: JsonPropertyName("Words")]
    IReadOnlyList<TimelineWord> Words);
