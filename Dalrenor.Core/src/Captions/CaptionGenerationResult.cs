/*
 * Holds the outcome of a caption run: the ids of created clips, the skipped transcript entries,
 * and a transcription source that starts as an empty string.
 */
namespace Dalrenor.Core.Captions;

using Dalrenor.Core.Transcription;

public sealed class CaptionGenerationResult
{
    public List<string> CreatedClipIds { get; } = [];

    public List<TranscriptSkip> Skipped { get; } = [];

    public string? TranscriptionSource { get; set; } = "";
}
