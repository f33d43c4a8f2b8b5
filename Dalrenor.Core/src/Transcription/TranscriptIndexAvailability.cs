/*
 * Three states of a transcript index: no speech media, uncached speech, cached.
 */
namespace Dalrenor.Core.Transcription;

public enum TranscriptIndexAvailability
{
    NoSpeechMedia,
    UncachedSpeech,
    Cached,
}
