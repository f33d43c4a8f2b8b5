using Dalrenor.Media.Search;

namespace Dalrenor.Mcp;

/// <summary>
/// Request payload for the visual similarity search MCP tool. The example is a
/// still image (<see cref="ExampleImagePath"/>) or a frame at
/// <see cref="ExampleTimeSeconds"/> of a video (<see cref="ExampleMediaPath"/>);
/// <see cref="Assets"/> lists what to search.
/// </summary>
public sealed record VisualSimilarityMcpRequest(
    IReadOnlyList<VisualSearchAsset> Assets,
    string? ExampleImagePath,
    string? ExampleMediaPath,
    double ExampleTimeSeconds,
    double? MinScore,
    double SampleFps,
    int? MaxResults,
    string? CacheScope);
