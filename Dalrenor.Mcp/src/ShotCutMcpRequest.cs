using Dalrenor.Core.Models;

namespace Dalrenor.Mcp;

/// <summary>
/// Request payload for the shot-cut detection MCP tool. The media to scan is
/// given as a <see cref="MediaPath"/>, a <see cref="MediaRef"/> or a
/// <see cref="Timeline"/> together with <see cref="ResolvePath"/>.
/// </summary>
public sealed record ShotCutMcpRequest(
    string? MediaPath,
    string? MediaRef,
    Timeline? Timeline,
    Func<string, string>? ResolvePath,
    double Sensitivity,
    double? Threshold,
    bool IncludeFades,
    double MinScore,
    int? MaxResults);
