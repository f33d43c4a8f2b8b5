using Dalrenor.Core.Export;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Computes per-member sync offsets for a multicam clip.
///
/// For each member this is a headless task: no GPU, no pixels, no engine tick,
/// no playhead coupling. Audio-dominant first (the member's audio envelope is
/// correlated against the master's) with a timecode fallback for anything with
/// no usable audio. Locked members keep their pinned offset and are never
/// re-analysed.
/// </summary>
public static class MulticamMemberSync
{
    /// <summary>One member's result: the map to commit, plus failure reasons.</summary>
    public sealed class Outcome
    {
        /// <summary>ref → map. Failed members keep a zero map (never drop a member).</summary>
        public Dictionary<string, MulticamSyncMap> Maps { get; } =
            new Dictionary<string, MulticamSyncMap>(StringComparer.Ordinal);

        /// <summary>ref → user-facing reason, for the badge tooltip.</summary>
        public List<(string Ref, string Reason)> Failures { get; } = new List<(string Ref, string Reason)>();
    }

    /// <summary>
    /// Sync every member against the master.
    /// <paramref name="members"/> may contain locked members (kept at their
    /// pinned offset) and <c>masterMediaRef</c> itself (offset 0); every other
    /// member is analysed.
    /// </summary>
    public static async Task<Outcome> SyncAsync(
        string masterMediaRef,
        IReadOnlyList<(string Ref, double? LockedOffsetSeconds)> members,
        Func<string, string?> resolvePath,
        double searchWindowSeconds = 240.0,
        double minConfidence = 0.5,
        IAudioSource? audioSource = null,
        Func<string, CancellationToken, Task<SourceTimecode?>>? readTimecode = null,
        CancellationToken cancellationToken = default)
    {
        Outcome outcome = new Outcome();
        IAudioSource source = audioSource ?? new FfmpegAudioSource();
        readTimecode ??= (path, ct) => FfmpegSourceTimecodeReader.ReadAsync(path, ct);

        // Locked members and the master (offset 0) are already resolved.
        List<string> pending = new List<string>();
        foreach ((string refId, double? locked) in members)
        {
            // A pinned offset wins, even when this ref is the master itself.
            if (locked.HasValue)
            {
                outcome.Maps[refId] = new MulticamSyncMap { OffsetSeconds = locked.Value, Confidence = 1.0, Locked = true };
            }
            else if (refId == masterMediaRef)
            {
                outcome.Maps[refId] = new MulticamSyncMap { OffsetSeconds = 0.0, Confidence = 1.0 };
            }
            else
            {
                pending.Add(refId);
            }
        }
        if (pending.Count == 0)
        {
            return Rebase(outcome);
        }

        string? masterPath = resolvePath(masterMediaRef);
        // Without a master path nothing can be analysed, so every pending member gets a zero map.
        // This branch returns before Rebase, so locked offsets stay exactly as pinned.
        if (string.IsNullOrEmpty(masterPath) || !File.Exists(masterPath))
        {
            outcome.Failures.Add((masterMediaRef, "Master has no readable path."));
            foreach (string refId in pending)
            {
                outcome.Maps[refId] = new MulticamSyncMap();
            }
            return outcome;
        }

        AudioEnvelope? masterEnv = null;
        try
        {
            // Only the first searchWindowSeconds + 300 s are decoded, which is 540 s by default.
            // Any decode error, or an empty envelope, is treated as having no audio.
            masterEnv = await AudioEnvelopeExtractor.ExtractFromFileAsync(
                masterPath!, 0.0, searchWindowSeconds + 300.0, source, cancellationToken)
                .ConfigureAwait(false);
            if (masterEnv.Samples.Length == 0)
            {
                masterEnv = null;
            }
        }
        catch
        {
            masterEnv = null;
        }

        // Without master audio, audio matching is skipped for every member and only timecode is
        // tried.
        if (masterEnv == null)
        {
            // Master has no decodable audio — timecode for everyone, else fail.
            await ResolvePendingViaTimecodeAsync(
                outcome, masterMediaRef, masterPath!, pending, resolvePath, readTimecode,
                "No audio to sync with and no shared timecode.", cancellationToken).ConfigureAwait(false);
            return Rebase(outcome);
        }

        const double hop = AudioEnvelopeExtractor.HopSeconds;
        // If the master is locked, every computed offset is relative to its pinned value rather
        // than 0.
        double masterOffset = outcome.Maps.TryGetValue(masterMediaRef, out MulticamSyncMap? masterMap)
            ? masterMap!.OffsetSeconds
            : 0.0;

        // The master's timecode is read lazily, and only when a member needs
        // the timecode fallback.
        SourceTimecode? masterTcCache = null;
        async Task<SourceTimecode?> MasterTcAsync()
        {
            // A null result is not cached, so when the master has no timecode it is read again for
            // each member that falls back.
            masterTcCache ??= await readTimecode!(masterPath!, cancellationToken).ConfigureAwait(false);
            return masterTcCache;
        }

        foreach (string refId in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? path = resolvePath(refId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                outcome.Maps[refId] = new MulticamSyncMap();
                outcome.Failures.Add((refId, "No readable path to sync with."));
                continue;
            }

            AudioEnvelope? env = null;
            try
            {
                env = await AudioEnvelopeExtractor.ExtractFromFileAsync(
                    path!, 0.0, searchWindowSeconds + 300.0, source, cancellationToken).ConfigureAwait(false);
                if (env.Samples.Length == 0)
                {
                    env = null;
                }
            }
            catch
            {
                env = null;
            }

            if (env != null)
            {
                // The default 240 s window is 24000 hops. It is cut to half the shorter envelope,
                // so a 10000-hop envelope searches ±5000 hops.
                int maxLag = MulticamMaxLagHops(searchWindowSeconds, hop, masterEnv.Samples.Length, env.Samples.Length);
                // At least 300 hops (3 s) must overlap for a match to count.
                int minOverlap = Math.Max(AudioSyncCorrelator.MinOverlapHops, (int)Math.Round(ClipSyncEngine.MinOverlapSeconds / hop)); // floor at ~3 s
                // For short clips the 3 s floor drops to a third of the shorter envelope, but
                // never below 16 hops. For example, envelopes of 600 and 900 hops need 200 hops of
                // overlap.
                minOverlap = Math.Min(minOverlap, Math.Max(AudioSyncCorrelator.MinOverlapHops, Math.Min(masterEnv.Samples.Length, env.Samples.Length) / 3));
                AudioSyncCorrelator.Result? audioResult = AudioSyncCorrelator.SeededCorrelate(
                    masterEnv.Samples, env.Samples, null, maxLag, maxLag, minOverlap, minConfidence);
                if (audioResult.HasValue)
                {
                    // Envelope lag convention: target hop + lag = master hop, so the target starts lag hops later.
                    double offsetSeconds = masterOffset + audioResult.Value.LagHops * hop;
                    outcome.Maps[refId] = new MulticamSyncMap
                    {
                        OffsetSeconds = Math.Round(offsetSeconds, 3),
                        Confidence = Math.Round(audioResult.Value.Confidence, 3)
                    };
                    continue;
                }
            }

            // Audio alignment failed (no audio, too short, or low confidence):
            // shared-timecode fallback.
            SourceTimecode? masterTc = await MasterTcAsync().ConfigureAwait(false);
            SourceTimecode? targetTc = await readTimecode!(path!, cancellationToken).ConfigureAwait(false);
            if (masterTc.HasValue && targetTc.HasValue)
            {
                // The offset is the timecode difference. A member starting at 10:00:05 against a
                // master at 10:00:00 gets +5 s on top of the master's offset.
                double offsetSeconds = masterOffset + targetTc.Value.Seconds - masterTc.Value.Seconds;
                outcome.Maps[refId] = new MulticamSyncMap
                {
                    OffsetSeconds = Math.Round(offsetSeconds, 3),
                    Confidence = 1.0
                };
                continue;
            }

            outcome.Maps[refId] = new MulticamSyncMap();
            // The reason tells apart members with no usable audio from members whose audio matched
            // below minConfidence.
            outcome.Failures.Add((refId,
                env == null
                    ? "No readable audio to sync with and no shared timecode."
                    : "No confident audio alignment and no shared timecode — pin an offset or re-sync."));
        }

        return Rebase(outcome);
    }

    private static async Task ResolvePendingViaTimecodeAsync(
        Outcome outcome,
        string masterMediaRef,
        string masterPath,
        List<string> pending,
        Func<string, string?> resolvePath,
        Func<string, CancellationToken, Task<SourceTimecode?>> readTimecode,
        string audioFailReason,
        CancellationToken cancellationToken)
    {
        double masterOffset = outcome.Maps.TryGetValue(masterMediaRef, out MulticamSyncMap? masterMap)
            ? masterMap!.OffsetSeconds
            : 0.0;
        // The master's timecode is read once here. Without it, every pending member fails with the
        // audio reason passed in.
        SourceTimecode? masterTc = await readTimecode(masterPath, cancellationToken).ConfigureAwait(false);
        if (!masterTc.HasValue)
        {
            outcome.Failures.Add((masterMediaRef, "Master has no readable audio and no source timecode."));
            foreach (string refId in pending)
            {
                outcome.Maps[refId] = new MulticamSyncMap();
                outcome.Failures.Add((refId, audioFailReason));
            }
            return;
        }

        foreach (string refId in pending)
        {
            string? path = resolvePath(refId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                outcome.Maps[refId] = new MulticamSyncMap();
                outcome.Failures.Add((refId, audioFailReason));
                continue;
            }
            SourceTimecode? tc = await readTimecode(path!, cancellationToken).ConfigureAwait(false);
            if (tc.HasValue)
            {
                outcome.Maps[refId] = new MulticamSyncMap
                {
                    OffsetSeconds = Math.Round(masterOffset + tc.Value.Seconds - masterTc.Value.Seconds, 3),
                    Confidence = 1.0
                };
            }
            else
            {
                outcome.Maps[refId] = new MulticamSyncMap();
                outcome.Failures.Add((refId, audioFailReason));
            }
        }
    }

    /// <summary>
    /// The lag window for a ref pair: <c>windowSeconds</c> of hops, clamped to
    /// half the shorter envelope and never below one hop.
    /// </summary>
    public static int MulticamMaxLagHops(double windowSeconds, double hopSeconds, int referenceCount, int targetCount)
    {
        int windowHops = (int)Math.Round(windowSeconds / hopSeconds);
        // The result is never below 1, even for empty envelopes, so the correlator always receives
        // a positive lag range.
        return Math.Max(1, Math.Min(windowHops, Math.Min(referenceCount, targetCount) / 2));
    }

    /// <summary>
    /// Normalises once at the end: the earliest offset among resolved members
    /// (confident or locked) becomes 0, and every resolved member shifts by the
    /// same constant, so relative alignment is unchanged. Locked members shift
    /// along with the rest; failed members keep their zero map.
    /// </summary>
    private static Outcome Rebase(Outcome outcome)
    {
        // Only resolved maps count toward the earliest offset. Failed members carry a zero map
        // with zero confidence, and if they were included they would pin the minimum at 0.
        List<double> offsets = outcome.Maps.Values
            .Where(m => m.Confidence > 0.0 || m.Locked)
            .Select(m => m.OffsetSeconds)
            .ToList();
        if (offsets.Count == 0)
        {
            return outcome;
        }
        // The earliest resolved offset becomes the new zero. For example, offsets 2.5, -1.2 and 0
        // give a shift of -1.2, so they become 3.7, 0 and 1.2. A shift within 1e-9 of zero leaves
        // the maps untouched.
        double shift = offsets.Min();
        if (Math.Abs(shift) < 1e-9)
        {
            return outcome;
        }
        // The keys are copied first so the loop can assign into the dictionary while it iterates.
        foreach (string refId in outcome.Maps.Keys.ToList())
        {
            MulticamSyncMap map = outcome.Maps[refId];
            // This uses the same test as the filter above, so failed members stay at their zero
            // map and are not moved to a negative offset.
            if (map.Confidence <= 0.0 && !map.Locked)
            {
                continue;
            }
            map.OffsetSeconds = Math.Round(map.OffsetSeconds - shift, 3);
            // The map is written back, so the new offset is stored whether MulticamSyncMap is a
            // reference or a value type.
            outcome.Maps[refId] = map;
        }
        return outcome;
    }
}
