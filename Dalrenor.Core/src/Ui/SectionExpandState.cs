namespace Dalrenor.Core.Ui;

/// <summary>
/// Expand / collapse persistence for labelled inspector sections.
///
/// Keyed by section id, not by control instance, so the state survives
/// host recreation and shell rebuilds.
/// </summary>
public static class SectionExpandState
{
    /// <summary>
    /// Starts in memory so state works before any persistent backend is installed.
    /// </summary>
    private static IStore _store = new MemoryStore();

    /// <summary>
    /// Swap the persistence backend, for example to a
    /// <see cref="PreferencesSectionStore"/>.
    /// </summary>
    public static IStore Store
    {
        get => _store;
        // Null is rejected so _store is never null for the static accessors.
        set => _store = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>True when the section should render expanded (default true).</summary>
    public static bool IsExpanded(string sectionId, bool fallback = true)
    {
        // A blank id has no key to look up, so the caller's fallback decides.
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            return fallback;
        }

        // A null from the store means no saved choice yet, so the fallback applies.
        return _store.Get(sectionId) ?? fallback;
    }

    /// <summary>Persist the user's expand or collapse choice.</summary>
    public static void SetExpanded(string sectionId, bool expanded)
    {
        if (string.IsNullOrWhiteSpace(sectionId))
        {
            return;
        }

        _store.Set(sectionId, expanded);
    }

    /// <summary>Restore a fresh in-memory store.</summary>
    public static void Reset()
    {
        // Replaces any installed backend, including a preferences store, dropping all in-memory
        // choices.
        _store = new MemoryStore();
    }

    public interface IStore
    {
        /// <summary>Persisted value, or null when the section has no override yet.</summary>
        bool? Get(string sectionId);

        /// <summary>Write the expand state for <paramref name="sectionId"/>.</summary>
        void Set(string sectionId, bool expanded);
    }

    private sealed class MemoryStore : IStore
    {
        /// <summary>
        /// Ordinal keys: ids differing only in case are separate sections.
        /// </summary>
        private readonly Dictionary<string, bool> _values = new(StringComparer.Ordinal);

        public bool? Get(string sectionId) =>
            _values.TryGetValue(sectionId, out var expanded) ? expanded : null;

        public void Set(string sectionId, bool expanded)
        {
            _values[sectionId] = expanded;
        }
    }
}
