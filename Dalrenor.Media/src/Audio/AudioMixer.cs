/*
 * Builds interleaved PCM for a frame range by summing every enabled clip segment that overlaps it,
 * then optionally clamping to [-1, 1]. Gain comes from each clip's volume at frame boundaries and
 * is interpolated linearly across the samples in between.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>Mixes decoded clip audio over timeline frame ranges at PCM sample offsets.</summary>
public static class AudioMixer
{
    /// <summary>Sample offset for a frame begins at that frame's start (inclusive boundary).</summary>
    public static long SampleOffsetForFrame(int frame, FrameRate fps, int sampleRate) => fps.SampleOffset(frame, sampleRate);

    /// <summary>Mix segments over [startFrame, startFrame+frameCount) frame range into interleaved float PCM.</summary>
    public static float[] Mix(
        IReadOnlyList<AudioClipSegment> segments, int startFrame, int frameCount, FrameRate fps, int sampleRate, int channelCount, bool clampOutput = true)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount), "Channel count must be positive.");
        if (frameCount < 0) throw new ArgumentOutOfRangeException(nameof(frameCount), "Frame count cannot be negative.");

        long rangeStart = SampleOffsetForFrame(startFrame, fps, sampleRate);
        long rangeEnd = SampleOffsetForFrame(startFrame + frameCount, fps, sampleRate);
        // Sized from the sample offsets of the range's start and end frames, so the result lines
        // up with the same frame-to-sample mapping used elsewhere.
        var output = new float[(rangeEnd - rangeStart) * channelCount];
        if (output.Length == 0) return output;

        foreach (AudioClipSegment segment in segments) MixSegment(segment, output, rangeStart, rangeEnd, fps, sampleRate, channelCount);
        if (clampOutput) for (int i = 0; i < output.Length; i++) output[i] = Math.Clamp(output[i], -1f, 1f);
        return output;
    }

    /// <summary>
    /// Adds overlapping spans and linearly ramps across the destination range.
    /// </summary>
    static void MixSegment(AudioClipSegment segment, float[] output, long rangeStart, long rangeEnd, FrameRate fps, int sampleRate, int channelCount)
    {
        Clip clip = segment.Clip;
        if (!clip.Enabled || clip.DurationFrames <= 0) return;

        long clipStart = SampleOffsetForFrame(segment.StartFrame, fps, sampleRate);
        long nextClipStart = SampleOffsetForFrame(segment.EndFrame, fps, sampleRate);
        int segmentFrames = segment.Samples.Length / channelCount;
        // Audio stops at whichever comes first, the segment's end frame or the end of its decoded
        // samples.
        long dataEnd = Math.Min(nextClipStart, clipStart + segmentFrames);
        long overlapStart = Math.Max(clipStart, rangeStart);
        long overlapEnd = Math.Min(dataEnd, rangeEnd);
        if (overlapEnd <= overlapStart) return;

        int leftFrame = segment.StartFrame;
        long leftOffset = clipStart;
        // Advances from the segment's first frame to the frame whose span contains overlapStart.
        while (SampleOffsetForFrame(leftFrame + 1, fps, sampleRate) <= overlapStart)
        {
            leftFrame++;
            leftOffset = SampleOffsetForFrame(leftFrame, fps, sampleRate);
        }

        while (leftOffset < overlapEnd)
        {
            long rightOffset = SampleOffsetForFrame(leftFrame + 1, fps, sampleRate);
            // Volume frames are clamped into the clip's frame range, so placements outside it
            // reuse the edge volume.
            double leftVolume = clip.VolumeAt(Math.Clamp(leftFrame, clip.StartFrame, clip.EndFrame));
            double rightVolume = clip.VolumeAt(Math.Clamp(leftFrame + 1, clip.StartFrame, clip.EndFrame));
            double denominator = rightOffset - leftOffset;
            long startOffset = Math.Max(leftOffset, overlapStart);
            for (long outputOffset = startOffset, endOffset = Math.Min(rightOffset, overlapEnd); outputOffset < endOffset; outputOffset++)
            {
                // Position within the frame: if a frame covers offsets 0 to 1920, offset 960 gets
                // 0.5 and a gain halfway between the two boundary volumes.
                double position = denominator > 0 ? (outputOffset - leftOffset) / denominator : 0;
                float gain = (float)(leftVolume + (rightVolume - leftVolume) * position);
                long sourceBase = (outputOffset - clipStart) * channelCount;
                long destinationBase = (outputOffset - rangeStart) * channelCount;
                for (int channel = 0; channel < channelCount; channel++)
                    output[destinationBase + channel] += segment.Samples[sourceBase + channel] * gain;
            }
            leftFrame++;
            leftOffset = rightOffset;
        }
    }
}
