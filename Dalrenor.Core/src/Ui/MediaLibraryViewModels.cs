/*
 * Immutable records that carry one media library entry's display and status data, and the item
 * list a library query returns along with its filter counts and project total.
 */
using System;
using System.Collections.Generic;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

public sealed record MediaLibraryItemSnapshot(MediaManifestEntry Entry,
    string DisplayName,
    string FolderPath,
    int ManifestOrder,
    DateTimeOffset? DateAdded,
    bool IsAiGenerated,
    bool IsOffline,
    bool IsBlocked,
    bool IsPendingGeneration,
    string ResolvedPath,
    IReadOnlyList<MediaClipUsage> Usages,
    IReadOnlyList<string> MatchedTags)
{
    /// <summary>
    /// Both counts come from Usages, so an empty list gives zero and IsInTimeline false.
    /// </summary>
    public int UsageCount => Usages.Count;
    public bool IsInTimeline => Usages.Count > 0;
}

public sealed record MediaLibraryQueryResult(IReadOnlyList<MediaLibraryItemSnapshot> Items,
    MediaFilterCounts Counts,
    int TotalProjectMediaCount,
    bool IsFilteredAcrossProject);
