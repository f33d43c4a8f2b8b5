namespace Dalrenor.Core.Session;

/// <summary>
/// Vendor-agnostic media relink request: which MediaPoolItem to point at
/// a new file, and whether to also rename <c>MediaPoolItem.DisplayName</c>
/// to match.
/// </summary>
public readonly record struct RelinkMediaRequest(
    string MediaRef,
    string TargetPath,
    bool UpdateDisplayName = false);
