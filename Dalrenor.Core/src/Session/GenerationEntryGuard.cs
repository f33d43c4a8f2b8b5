using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Session;

/// <summary>
/// Keeps in-flight generations across undo and redo: a restored manifest is older than the jobs
/// still running, so their entries are carried over from the manifest being replaced. Also tells
/// where a generation placeholder stands, read from its manifest status.
/// </summary>
public static class GenerationEntryGuard
{
    public sealed record State(string Phase, string? Reason);

    /// <summary>Pending, rendering, recovering or failed (with its reason); null once landed or for plain media.
    /// phaseFor maps a status that has not failed to its phase.</summary>
    public static State? Describe(MediaManifestEntry entry, Func<string?, string> phaseFor)
    {
        if ((entry.GenerationInput is null && entry.ImportInput is null) || string.IsNullOrEmpty(entry.GenerationStatus)) return null;
        if (MediaGenerationPresentation.FailureReason(entry.GenerationStatus) is { } reason) return new State("failed", reason);
        return new State(phaseFor(entry.GenerationStatus), null);
    }

    /// <summary>Stamps a generation that carries no start time, so its progress has an anchor.</summary>
    public static void Touch(MediaManifestEntry entry)
    {
        if (entry.GenerationInput is { CreatedAt: null } input) input.CreatedAt = DateTimeOffset.UtcNow;
    }

    public static void Retain(MediaManifest outgoing, MediaManifest restored)
    {
        foreach (var entry in outgoing.Entries.Where(MediaGenerationPresentation.IsGenerating))
        {
            int index = restored.Entries.FindIndex(e => e.Id == entry.Id);
            if (index >= 0) restored.Entries[index] = entry;
            else restored.Entries.Add(entry);
        }
    }
}
