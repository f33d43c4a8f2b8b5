using Dalrenor.Core.Models;
using Dalrenor.Core.Ui;

namespace Dalrenor.Core.Session;

/// <summary>
/// Keeps in-flight generations across undo and redo: a restored manifest is older than the jobs
/// still running, so their entries are carried over from the manifest being replaced.
/// </summary>
public static class GenerationEntryGuard
{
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
