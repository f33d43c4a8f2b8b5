/*
 * Contract that prepares a PCM WAV from a media path, asynchronously.
 */
namespace Dalrenor.Core.Transcription;

public interface IPcmWavPreparer
{
    Task<PreparedPcmWav> PrepareAsync(string mediaPath, CancellationToken cancellationToken = default);
}
