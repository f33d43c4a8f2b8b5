using Dalrenor.Core.Models;

namespace Dalrenor.Core.Ui;

/// <summary>
/// One candidate file found for relinking a missing media source.
/// </summary>
public sealed record RelinkCandidate(
    string FullPath,
    string ProjectRelativePath,
    bool IsPortable,
    long FileSizeBytes,
    int? Width,
    int? Height,
    string SourceKind,
    string Reason,
    string SuggestedDisplayName);

/// <summary>
/// Describes a media source that can no longer be resolved, for the Media panel's offline-media
/// relink flow.
/// </summary>
public sealed record OfflineMediaEntry(
    string MediaRef,
    string Name,
    ClipType Type,
    string MissingDisplayPath,
    string ExpectedFileName,
    bool IsProjectSource,
    bool IsBlocked,
    int TimelineClipCount,
    int? SourceWidth,
    int? SourceHeight,
    RelinkCandidate? SuggestedMatch);
