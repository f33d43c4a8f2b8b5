/*
 * Contract for reading a file's audio at a chosen rate, channel count and time window.
 */
namespace Dalrenor.Media.Audio;

public interface IAudioSource
{
    Task<AudioBuffer> ReadAudioAsync(
        string path,
        int sampleRate,
        int channelCount,
        double startSeconds = 0,
        double? durationSeconds = null,
        CancellationToken cancellationToken = default);
}
