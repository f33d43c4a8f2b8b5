/*
 * Contract that analyses the media at a path for beats, asynchronously and cancellably.
 */
namespace Dalrenor.Core.Audio;

public interface IBeatDetector
{
    Task<BeatAnalysis> DetectAsync(string mediaPath, CancellationToken cancellationToken = default);
}
