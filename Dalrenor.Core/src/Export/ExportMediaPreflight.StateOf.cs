using Dalrenor.Core.IO;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Export;

public static partial class ExportMediaPreflight
{
    /// <summary>
    /// The standing of one referenced file: generation first, then the outside-media grant, then
    /// where it lives (network paths are not probed), then whether the file is there.
    /// </summary>
    private static ExportMediaState StateOf(ExportMediaCandidate candidate, string? packageRoot,
        MediaResolver resolver, bool projectIsSaved, Func<string, bool> fileExists)
    {
        var entry = candidate.Entry;
        if (MediaGenerationPresentation.IsGenerating(entry)) return ExportMediaState.GenerationPending;
        if (MediaGenerationPresentation.IsFailed(entry)) return ExportMediaState.GenerationFailed;
        if (entry is not null && resolver.ExternalState(entry) != ExternalMediaState.Allowed)
            return ExportMediaState.NotAllowed;
        if (IsNetworkSource(entry, packageRoot, candidate.Reference)) return ExportMediaState.NetworkUnchecked;

        // Without a manifest entry only a rooted reference names a file.
        var path = entry is not null ? resolver.ResolvePath(entry)
            : IsRooted(candidate.Reference) ? candidate.Reference : null;
        if (path is null || !TryExists(path, fileExists, out var exists)) return Unresolved(projectIsSaved);
        return exists ? ExportMediaState.Available : ExportMediaState.Missing;
    }
}
