using Dalrenor.Media.Analysis;
using Dalrenor.Media.Audio;
using Dalrenor.Media.Search;

namespace Dalrenor.Mcp;

/// <summary>
/// The on-device <see cref="IMomentDetectionBackend"/>: Media's shot-cut, audio-moment and visual
/// similarity detectors, their results turned into <see cref="MomentDetectionOutput"/>.
/// </summary>
public sealed class MediaMomentDetectionBackend : IMomentDetectionBackend
{
    private readonly ShotCutDetector _shotCuts = new();
    private readonly AudioMomentDetector _audioMoments = new();
    private readonly VisualSimilarityDetector _visual = new();

    public async Task<MomentDetectionOutput> DetectShotCutsAsync(ShotCutMcpRequest request, CancellationToken cancellationToken = default)
    {
        var options = new ShotCutDetectionOptions
        {
            Sensitivity = request.Sensitivity,
            Threshold = request.Threshold,
            IncludeFades = request.IncludeFades,
            MinScore = request.MinScore,
            MaxResults = request.MaxResults,
        };
        var result = request.MediaPath is { } path
            ? await _shotCuts.DetectAsync(path, request.MediaRef, options, null, cancellationToken).ConfigureAwait(false)
            : await _shotCuts.DetectTimelineAsync(request.Timeline ?? throw new ArgumentException("No media or timeline to analyze."),
                request.ResolvePath ?? (p => p), options, null, cancellationToken).ConfigureAwait(false);
        return ToOutput(result, request.MediaPath is null ? null : request.MediaRef);
    }

    public async Task<MomentDetectionOutput> DetectAudioMomentsAsync(AudioMomentMcpRequest request, CancellationToken cancellationToken = default)
    {
        var options = new AudioMomentDetectionOptions
        {
            MinScore = request.MinScore,
            MinDurationSeconds = request.MinDurationSeconds,
            MergeGapSeconds = request.MergeGapSeconds,
            MaxResults = request.MaxResults,
            PerTrack = request.PerTrack,
            TrackIndex = request.TrackIndex,
        };
        var result = request.MediaPath is { } path
            ? await _audioMoments.DetectAsync(path, request.MediaRef, options, null, cancellationToken).ConfigureAwait(false)
            : await _audioMoments.DetectTimelineAsync(request.Timeline ?? throw new ArgumentException("No media or timeline to analyze."),
                request.ResolvePath ?? (p => p), options, request.TimelineLookup, null, cancellationToken).ConfigureAwait(false);
        return ToOutput(result, request.MediaPath is null ? null : request.MediaRef);
    }

    public async Task<MomentDetectionOutput> FindSimilarFramesAsync(VisualSimilarityMcpRequest request, CancellationToken cancellationToken = default)
    {
        var example = request.ExampleImagePath is { } image
            ? VisualSimilarityExample.FromImagePath(image)
            : VisualSimilarityExample.FromMediaTimestamp(request.ExampleMediaPath ?? throw new ArgumentException("No example image or media."),
                request.ExampleTimeSeconds);
        var options = new VisualSimilarityOptions { MinScore = request.MinScore, SampleFps = request.SampleFps, MaxResults = request.MaxResults };
        if (request.CacheScope is { } scope) options = options with { CacheScope = scope };
        var result = await _visual.FindSimilarFramesAsync(request.Assets, example, options, null, cancellationToken).ConfigureAwait(false);
        var moments = result.Matches
            .Select(m => new MomentDetectionItem(m.StartSeconds, m.EndSeconds, m.PeakSeconds, m.Score, "visual_match", "match", MediaRef: m.MediaRef))
            .ToList();
        return new MomentDetectionOutput(result.FromCache, result.DetectorVersion, moments, result.Backend, result.ModelId, result.Notes);
    }

    private static MomentDetectionOutput ToOutput(MomentDetectionResult result, string? mediaRef) =>
        new(result.FromCache, result.DetectorVersion,
            result.Moments.Select(m => new MomentDetectionItem(m.StartSeconds, m.EndSeconds, m.PeakSeconds, m.Score,
                m.Kind == MomentKind.ShotCut ? "shot_cut" : m.Kind == MomentKind.Audio ? "audio_moment" : "visual_match",
                m.SubKind, m.TrackIndex, mediaRef, m.Label)).ToList(),
            Notes: result.Notes);
}
