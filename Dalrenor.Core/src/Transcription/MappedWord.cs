/*
 * A transcribed word with its timeline frames, source times and speaker.
 */
namespace Dalrenor.Core.Transcription;

public readonly record struct MappedWord(
    string Text,
    int StartFrame,
    int EndFrame,
    double SourceStart,
    double SourceEnd,
    string Speaker);
