using Dalrenor.Core.Models;

namespace Dalrenor.Media.Search;

/// <summary>One local visual search: the assets to index under a cache scope and the query to run over them.</summary>
public sealed record VisualSearchRequest(
    string CacheScope,
    IReadOnlyList<VisualSearchAsset> Assets,
    string Query,
    string? MediaRef = null,
    int Limit = 20,
    int FramesPerAsset = 5);

/// <summary>A media item offered for indexing; a null SourcePath means it is offline.</summary>
public sealed record VisualSearchAsset(string MediaRef, string Name, ClipType Type, string? SourcePath, double DurationSeconds)
{
    public bool IsVisual => Type is ClipType.video or ClipType.image;
}

/// <summary>A parsed visual query (see <see cref="VisualSearchQueryParser"/>).</summary>
public sealed class VisualSearchQuery
{
    public VisualQueryKind Kind { get; init; }
    public string? TextQuery { get; init; }
    public string? ReferenceMediaRef { get; init; }
    public VisualColor? TargetColor { get; init; }
    public double? TargetLuminance { get; init; }
    public double? TargetContrast { get; init; }
}

/// <summary>One matching sampled frame.</summary>
public sealed record VisualSearchHit(string MediaRef, string Name, double TimestampSeconds, double Score, string MeanColorHex);

/// <summary>The outcome of a search, with the indexing counters.</summary>
public sealed class VisualSearchResponse
{
    public string Status { get; init; } = "ok";
    public string Message { get; set; } = "";
    public string QueryKind { get; init; } = "";
    public IReadOnlyList<VisualSearchHit> Results { get; init; } = Array.Empty<VisualSearchHit>();
    public int IndexedAssets { get; init; }
    public int CachedAssets { get; init; }
    public int InvalidatedAssets { get; init; }
    public int SkippedOffline { get; init; }
    public int SkippedNonVisual { get; init; }
    public int SkippedUnreadable { get; init; }
    public bool CachePersisted { get; init; }
    public string? IndexMode { get; init; }
    public string? IndexStatus { get; init; }
    public string? EmbedderModelId { get; init; }
}
