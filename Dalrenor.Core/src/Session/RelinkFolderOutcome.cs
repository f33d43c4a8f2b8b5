namespace Dalrenor.Core.Session;

/// <summary>Result of a folder relink: number of media pool items relinked, plus the original offline-item count for context.</summary>
public readonly record struct RelinkFolderOutcome(
    int RelinkedCount,
    int TotalOfflineCount,
    IReadOnlyList<string> RelinkedMediaRefs);
