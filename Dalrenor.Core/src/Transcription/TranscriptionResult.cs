using System.Text.Json.Serialization;

namespace Dalrenor.Core.Transcription;

/// <summary>
/// A single word from a transcription, with absolute timestamps in seconds.
/// Timestamps are optional because providers may omit them.
/// </summary>
public sealed class TranscriptionWord
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    /// <summary>
    /// Null start or end means the provider gave no timing for this word; null is kept through
    /// offsetting.
    /// </summary>
    [JsonPropertyName("start")] public double? Start { get; set; }
    [JsonPropertyName("end")] public double? End { get; set; }
    [JsonPropertyName("speaker")] public string? Speaker { get; set; }
}

/// <summary>
/// One line/segment of the transcript. Carries segment-level timestamps,
/// used when word-level granularity isn't available.
/// </summary>
public sealed class TranscriptionSegment
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }
    [JsonPropertyName("speaker")] public string? Speaker { get; set; }
}

/// <summary>Result of a transcription call.</summary>
public sealed class TranscriptionResult
{
    /// <summary>Whole transcript as plain text (used for captions / TXT export).</summary>
    [JsonPropertyName("text")] public string Text { get; set; } = "";

    /// <summary>Word-level timestamps in seconds (may be empty).</summary>
    [JsonPropertyName("words")] public List<TranscriptionWord> Words { get; set; } = new();

    /// <summary>Sentence/segment-level timestamps when available.</summary>
    [JsonPropertyName("segments")] public List<TranscriptionSegment> Segments { get; set; } = new();

    /// <summary>Detected or requested language code (ISO 639-1).</summary>
    [JsonPropertyName("language")] public string? Language { get; set; }

    /// <summary>Shift every timestamp by a constant.</summary>
    public TranscriptionResult Offsetting(double offset)
    {
        // A zero offset returns this same instance rather than a copy, so callers must not assume
        // a new object.
        if (offset == 0) return this;
        return new TranscriptionResult
        {
            Text = Text,
            Language = Language,
            Words = Words.Select(w => new TranscriptionWord
            {
                Text = w.Text,
                Start = w.Start is { } s ? s + offset : null,
                End = w.End is { } e ? e + offset : null,
                Speaker = w.Speaker,
            }).ToList(),
            Segments = Segments.Select(s => new TranscriptionSegment
            {
                Text = s.Text,
                Start = s.Start + offset,
                End = s.End + offset,
                Speaker = s.Speaker,
            }).ToList(),
        };
    }
}
