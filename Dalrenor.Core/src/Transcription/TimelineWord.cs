namespace Dalrenor.Core.Transcription;

/// <summary>
/// One transcript word laid on the timeline: its place in the transcript, the clip and track it
/// was heard in with that clip's timeline bounds, its own timeline frames and source seconds.
/// </summary>
public sealed record TimelineWord(
    int Index,
    string ClipId,
    int TrackIndex,
    int ClipStartFrame,
    int ClipEndFrame,
    string Text,
    int StartFrame,
    int EndFrame,
    double SourceStart,
    double SourceEnd,
    string? Speaker);

/// <summary>A clip left out of a transcript, and why.</summary>
public sealed record TranscriptSkip(string ClipId, string MediaRef, string Reason);

/// <summary>Audio made ready for transcription: the PCM WAV bytes and their SHA-256 in hex.</summary>
public sealed class PreparedPcmWav(byte[] bytes)
{
    public byte[] Bytes { get; } = bytes;

    public string Sha256 { get; } = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
}
