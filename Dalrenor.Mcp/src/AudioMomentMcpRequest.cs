using Dalrenor.Core.Models;

namespace Dalrenor.Mcp;

/// <summary>
/// Request payload for the audio-moment detection MCP tool. The media to scan
/// is given as a <see cref="MediaPath"/>, a <see cref="MediaRef"/> or a
/// <see cref="Timeline"/> together with <see cref="ResolvePath"/>.
/// </summary>
public sealed record AudioMomentMcpRequest(
    string? MediaPath,
    string? MediaRef,
    Timeline? Timeline,
    Func<string, string>? ResolvePath,
    Func<string, Timeline?>? TimelineLookup,
    int? TrackIndex,
    bool PerTrack,
    double MinScore,
    double MinDurationSeconds,
    double MergeGapSeconds,
    int? MaxResults);
