using Dalrenor.Core.Transcription;

namespace Dalrenor.Media.Transcription;

/// <summary>
/// Chooses the transcription provider the tools use: the demo provider when <see cref="UseFakeProvider"/> is on,
/// else on-device Whisper (whose model <c>WhisperModelStore</c> fetches on first use).
/// </summary>
public static class TranscriptionServices
{
    /// <summary>Demo mode: canned transcripts instead of a model.</summary>
    public static bool UseFakeProvider { get; set; }

    public static ITranscriptionProvider Resolve() =>
        UseFakeProvider ? new FakeTranscriptionProvider() : new WhisperNetTranscriptionProvider();
}
