namespace Dalrenor.Core.Transcription;

/// <summary>
/// A single word in a transcript mapped onto the timeline.
/// </summary>
public readonly record struct MappedWord(
    string Text,
    int StartFrame,
    int EndFrame,
    double SourceStart,
    double SourceEnd,
    string Speaker);
