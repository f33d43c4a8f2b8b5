using Dalrenor.Core.Project;

namespace Dalrenor.App.Services;

/// <summary>The shell's next step after the unlisted-projects decision.</summary>
/// <param name="Action">The action chosen.</param>
/// <param name="Selected">The found projects that were selected.</param>
public sealed record UnlistedProjectsDialogResult(
    UnlistedProjectsAction Action,
    IReadOnlyList<DiscoveredProject> Selected);

/// <summary>What is about to be deleted.</summary>
public sealed record DeleteTargetSummary(
    string Name,
    string Path,
    bool IsAccessible,
    long? SizeBytes);
