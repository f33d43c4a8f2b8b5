/*
 * Gives each project session one shared lookup and hands out that lookup's Find method as a
 * delegate. Find resolves a timeline by its id from a cached dictionary, which is rebuilt only
 * when the session's revision differs from the cached one.
 */
using System.Runtime.CompilerServices;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Revisioned media-ref to timeline index.
/// </summary>
public sealed class SessionTimelineLookup
{
    /// <summary>
    /// Weakly keyed, so a session's lookup lives only as long as the session and never keeps the
    /// session alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectSession, SessionTimelineLookup> Instances = new();
    private readonly ProjectSession _session;
    private Snapshot? _snapshot;

    private SessionTimelineLookup(ProjectSession session)
    {
        _session = session;
    }

    public static Func<string, Timeline?> For(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var lookup = Instances.GetValue(session, static s => new SessionTimelineLookup(s));
        return lookup.Find;
    }

    public Timeline? Find(string mediaRef)
    {
        if (string.IsNullOrEmpty(mediaRef))
            return null;
        return Current().ById.GetValueOrDefault(mediaRef);
    }

    private Snapshot Current()
    {
        var snap = Volatile.Read(ref _snapshot);
        // The revision is read before the rebuild, so a change made during the build leaves the
        // snapshot tagged with the older number and the next call rebuilds again.
        int rev = _session.Revision;
        if (snap != null && snap.Revision == rev)
            return snap;
        var built = new Snapshot(
            rev,
            ProjectHub.RunUnderGate(() =>
            {
                var by = new Dictionary<string, Timeline>(StringComparer.Ordinal);
                foreach (Timeline t in _session.ProjectFile.Timelines)
                {
                    if (!string.IsNullOrEmpty(t.Id))
                        by.TryAdd(t.Id, t);
                }
                return by;
            }));
        Volatile.Write(ref _snapshot, built);
        return built;
    }

    private sealed record Snapshot(int Revision, Dictionary<string, Timeline> ById);
}
