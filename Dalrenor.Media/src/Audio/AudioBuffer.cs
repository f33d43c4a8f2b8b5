/*
 * Stores interleaved float PCM together with its positive sample rate and channel count. The frame
 * count divides the array length by the channel count, so a trailing partial frame is not counted.
 */
namespace Dalrenor.Media.Audio;

/// <summary>Interleaved float PCM paired with its source sample rate and channel count.</summary>
public sealed class AudioBuffer
{
    public AudioBuffer(float[] samples, int sampleRate, int channelCount)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be positive.");
        if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount), "Channel count must be positive.");

        Samples = samples;
        SampleRate = sampleRate;
        ChannelCount = channelCount;
    }

    public float[] Samples { get; }
    public int SampleRate { get; }
    public int ChannelCount { get; }
    public int SampleFrameCount => Samples.Length / ChannelCount;
}
