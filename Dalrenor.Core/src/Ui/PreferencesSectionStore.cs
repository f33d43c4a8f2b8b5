/*
 * Keeps inspector section expand states in UserPreferences: each read loads the preferences and
 * looks up the section's flag, and each write loads them, sets that one entry and saves them.
 * Blank ids have no stored state.
 */
using Dalrenor.Core.IO;

namespace Dalrenor.Core.Ui;

/// <summary>Persists <see cref="SectionExpandState"/> through UserPreferences.</summary>
public sealed class PreferencesSectionStore : SectionExpandState.IStore
{
    public bool? Get(string sectionId)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            return null;
        }

        var prefs = UserPreferences.Load();
        // An unsaved section returns null, so SectionExpandState.IsExpanded uses its fallback.
        return prefs.EditorSections.TryGetValue(sectionId, out var expanded)
            ? expanded
            : null;
    }

    public void Set(string sectionId, bool expanded)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            return;
        }

        var prefs = UserPreferences.Load();
        prefs.EditorSections[sectionId] = expanded;
        UserPreferences.Save(prefs);
    }
}
