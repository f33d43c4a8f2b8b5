/*
 * Caches id-to-Timeline lookups per ProjectSession and rebuilds them whenever the session's
 * Revision changes. For attaches one lookup to each session and hands out its Find method as a
 * delegate. Find calls Current, which reuses the cached snapshot while the revision matches.
 * Otherwise it rebuilds the map inside ProjectHub.RunUnderGate and publishes the new snapshot.
 */
using System.Runtime.CompilerServices;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// id→Timeline 解決を revision で失効するキャッシュに包む。
/// </summary>
public sealed class SessionTimelineLookup
{
    /// <summary>
    /// Weak keys tie each lookup's lifetime to its session, and GetValue returns the same instance
    /// on repeated calls.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectSession, SessionTimelineLookup> Instances = new();

    private readonly ProjectSession _session;
    private Snapshot? _snapshot;

    private SessionTimelineLookup(ProjectSession session) => _session = session;

    /// <summary>
    /// セッションの解決デリゲート。返却デリゲートは revision が更新されるたび
    /// 最新のプロジェクトタイムラインを参照する（編集のたびに改名／削除が反映される）。
    /// </summary>
    public static Func<string, Timeline?> For(ProjectSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return Instances.GetValue(session, static s => new SessionTimelineLookup(s)).Find;
    }

    public Timeline? Find(string mediaRef)
    {
        // A null or empty id returns null without touching the cache.
        if (string.IsNullOrEmpty(mediaRef)) return null;
        var snapshot = Current();
        return snapshot.ById.GetValueOrDefault(mediaRef);
    }

    private Snapshot Current()
    {
        var snapshot = Volatile.Read(ref _snapshot);
        // The revision is read before the map is built, so an edit made during the build leaves an
        // older revision in the snapshot and forces a rebuild on the next call.
        var revision = _session.Revision;
        if (snapshot is not null && snapshot.Revision == revision) return snapshot;
        var fresh = new Snapshot(
            revision,
            ProjectHub.RunUnderGate(() =>
            {
                var map = new Dictionary<string, Timeline>(StringComparer.Ordinal);
                foreach (var timeline in _session.ProjectFile.Timelines)
                {
                    // Timelines with an empty id are skipped, and for duplicate ids TryAdd keeps
                    // the first one in list order.
                    if (!string.IsNullOrEmpty(timeline.Id)) map.TryAdd(timeline.Id, timeline);
                }
                return map;
            })
        );
        // Concurrent callers may each build a snapshot; the last write wins, and each snapshot is
        // consistent with its own revision.
        Volatile.Write(ref _snapshot, fresh);
        return fresh;
    }

    private sealed record Snapshot(int Revision, Dictionary<string, Timeline> ById);
}
