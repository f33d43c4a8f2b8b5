using System.Runtime.CompilerServices;
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Media.Audio;

/// <summary>
/// Moves clips on the active timeline so their audio lines up with a
/// reference clip. Two methods, chosen per pair:
/// <list type="bullet">
/// <item><c>audio</c> — cross-correlates the two audio envelopes
///   (production sound + a camera scratch track).</item>
/// <item><c>timecode</c> — anchors each source at its embedded start
///   timecode, for clips that share no audio.</item>
/// </list>
/// </summary>
public sealed class ClipSyncEngine
{
    /// <summary>How to estimate alignment.</summary>
    public enum SyncMethod
    {
        audio,
        timecode,
    }

    /// <summary>Per-call sync mode.</summary>
    public enum SyncMode
    {
        auto,
        audio,
        timecode,
    }

    public const double DefaultSearchWindowSeconds = 30.0;
    public const double DefaultMinConfidence = 0.5;

    /// <summary>
    /// A lag whose overlap with the reference is shorter than this is junk,
    /// not a match. Without the floor, two unrelated clips still correlate at
    /// one or two hops of accidental overlap.
    /// </summary>
    public const double MinOverlapSeconds = 3.0;

    public const double MinSpeed = 0.0001;

    private readonly IAudioSource _audioSource;
    private readonly Func<string, string> _resolvePath;
    private readonly Func<string, CancellationToken, Task<SourceTimecode?>> _readTimecode;

    public ClipSyncEngine(
        Func<string, string> resolvePath,
        IAudioSource? audioSource = null,
        Func<string, CancellationToken, Task<SourceTimecode?>>? readTimecode = null)
    {
        _resolvePath = resolvePath ?? throw new ArgumentNullException(nameof(resolvePath));
        _audioSource = audioSource ?? new FfmpegAudioSource();
        _readTimecode = readTimecode ?? ((path, ct) => FfmpegSourceTimecodeReader.ReadAsync(path, ct));
    }

    // ---------------------------------------------------------------- pure math

    /// <summary>
    /// Where the target clip's start should land so it sits in sync with the
    /// reference, anchored on embedded source timecode. All inputs are whole
    /// frames at <paramref name="fps"/>.
    /// </summary>
    public static int TimecodeAlignedStart(
        int refStartFrame,
        int refTrimStartFrame,
        double refSpeed,
        SourceTimecode refTimecode,
        int targetTrimStartFrame,
        SourceTimecode targetTimecode,
        double fps)
    {
        // Clamps fps so a zero or negative rate cannot divide by zero; the result is then
        // meaningless but finite.
        fps = Math.Max(1e-9, fps);
        // Sample value shown by the reference clip at its timeline start.
        double refAtClipStart = refTimecode.Seconds + refTrimStartFrame / fps;
        // Desired source offset (past the target's own trim-in point), in target frames.
        double offsetFrames = (targetTimecode.Seconds
            + targetTrimStartFrame / fps
            - refAtClipStart) * fps / Math.Max(refSpeed, MinSpeed);
        // Example at 25 fps, reference speed 1: the reference shows 10:00:00 at its start (trim
        // 0), the target source starts at 10:00:02 with no trim, so offset = 2 s × 25 = 50 and the
        // target lands 50 frames after the reference start.
        return (int)Math.Round(refStartFrame + offsetFrames);
    }

    // ---------------------------------------------------------------- orchestration

    public sealed class SyncHit
    {
        public required string ClipId { get; init; }
        /// <summary>Signed timeline frames the clip's start moved.</summary>
        public int OffsetFrames { get; init; }
        /// <summary>Correlation confidence in [0, 1]; 1 for timecode sync.</summary>
        public double Confidence { get; init; }
        public required string Method { get; init; }
    }

    public sealed class SyncFailure
    {
        public required string ClipId { get; init; }
        public required string Reason { get; init; }
    }

    public sealed class SyncBatchReport
    {
        public List<SyncHit> Synced { get; } = new();
        public List<SyncFailure> Failures { get; } = new();
        /// <summary>
        /// Frames the synced clips were pushed right because part of a sync
        /// would have gone before frame 0. Syncing to an earlier take on your
        /// own clips has to be able to shift them later.
        /// </summary>
        public int ShiftedFrames { get; set; }
    }

    public async Task<SyncBatchReport> SyncAsync(
        ProjectSession session,
        string referenceClipId,
        IReadOnlyList<string> targetClipIds,
        SyncMode mode = SyncMode.auto,
        double searchWindowSeconds = DefaultSearchWindowSeconds,
        double minConfidence = DefaultMinConfidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(targetClipIds);

        var report = new SyncBatchReport();
        var timeline = session.ActiveTimeline;
        var fps = timeline.Rate.FramesPerSecond;

        // When the reference cannot be found, every distinct target other than the reference gets
        // a failure and nothing moves.
        if (!TryFind(session, referenceClipId, out var refClip, out _) || refClip is null)
        {
            foreach (var id in targetClipIds.Where(t => t != referenceClipId).Distinct())
                report.Failures.Add(new SyncFailure { ClipId = id, Reason = "Reference clip unavailable." });
            return report;
        }

        // Auto mode falls through to audio correlation; only an explicit timecode mode takes the
        // timecode path.
        if (mode == SyncMode.timecode)
            return await SyncByTimecodeAsync(session, referenceClipId, refClip, targetClipIds, report, fps, cancellationToken).ConfigureAwait(false);

        // "Clip" here is a sync unit: a linked group counts as one unit, since
        // its audio and video move together and a correlator pass per member
        // would be wasted work. Grouped clips sync by their audio bearer.
        var refUnitKey = refClip.LinkGroupId ?? refClip.Id;

        // The envelope hop length in seconds. Lags and the overlap floor are counted in these
        // hops, so this value has to match the hop of the extracted envelopes.
        const double hop = AudioEnvelopeExtractor.HopSeconds;
        // Converts the search window to envelope hops. The default 30 s gives 3000 hops, and at
        // least one lag is always searched.
        var maxLag = Math.Max(1, (int)Math.Round(searchWindowSeconds / hop));

        AudioEnvelope refEnv;
        try { refEnv = await EnvelopeForClipAsync(refClip, fps, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            foreach (var id in targetClipIds.Where(t => t != referenceClipId).Distinct())
                report.Failures.Add(new SyncFailure { ClipId = id, Reason = "Reference clip has no audio: " + ex.Message });
            return report;
        }
        // Reference has no audio at all.
        if (refEnv.Samples.Length == 0)
        {
            foreach (var id in targetClipIds.Where(t => t != referenceClipId).Distinct())
                report.Failures.Add(new SyncFailure { ClipId = id, Reason = "Reference clip has no audio." });
            return report;
        }

        var seenUnits = new HashSet<string>(StringComparer.Ordinal);
        var placements = new List<(string TargetClipId, int StartFrame, double Confidence, int OldStart, int Track)>();

        foreach (var targetId in targetClipIds.Distinct(StringComparer.Ordinal))
        {
            if (targetId == referenceClipId) continue;
            if (!TryFind(session, targetId, out var tClip, out var tTrack) || tClip is null)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Clip not found." });
                continue;
            }

            var unitKey = tClip.LinkGroupId ?? tClip.Id;
            // Targets in the reference's own link group are refused: moving them would move the
            // reference too.
            if (unitKey == refUnitKey)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Clip is linked to the reference — they already move together." });
                continue;
            }
            // Only one sync unit per unit: if up to now we've either synced this
            // linked group already, or refused to sync it from one member, skip
            // duplicates from (e.g.) a picker listing both video and audio.
            if (!seenUnits.Add(unitKey))
                continue;

            // Sync by the clip that carries audio; move its whole group.
            var bearer = ResolveAudioBearer(session, tClip);
            if (bearer is null)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Clip has no audio." });
                continue;
            }
            AudioEnvelope tEnv;
            try { tEnv = await EnvelopeForClipAsync(bearer, fps, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                report.Failures.Add(new SyncFailure { ClipId = bearer.Id, Reason = "Clip has no audio: " + ex.Message });
                continue;
            }
            if (tEnv.Samples.Length == 0)
            {
                report.Failures.Add(new SyncFailure { ClipId = bearer.Id, Reason = "Clip has no audio." });
                continue;
            }

            // At least 3 s of overlap, and never under 16 hops. It is then capped at a third of
            // the shorter envelope, so short clips can still match; a 900-hop clip allows at most
            // 300 hops.
            var overlapHops = Math.Max(AudioSyncCorrelator.MinOverlapHops, (int)Math.Round(MinOverlapSeconds / hop));
            var minOverlap = Math.Min(refEnv.Samples.Length, tEnv.Samples.Length);
            overlapHops = Math.Min(overlapHops, Math.Max(AudioSyncCorrelator.MinOverlapHops, minOverlap / 3));

            var correlation = AudioSyncCorrelator.SeededCorrelate(
                refEnv.Samples, tEnv.Samples,
                seedHops: null,
                maxLagHops: maxLag,
                seedWindowHops: maxLag,
                minOverlapHops: overlapHops,
                minConfidence: minConfidence);

            if (correlation is null)
            {
                report.Failures.Add(new SyncFailure { ClipId = bearer.Id, Reason = "No confident alignment — clips may not overlap." });
                continue;
            }

            // lag > 0: reference content occurs earlier in the target envelope
            // than in the reference envelope — shift the target clip right.
            var result = correlation.Value;
            var lagSeconds = result.LagHops * hop;
            // Lag is measured in reference source seconds, so dividing by the reference speed
            // turns it into timeline frames. Example: 120 hops × 0.01 = 1.2 s, at 24 fps and speed
            // 2 that is 14.4, which rounds to 14 frames.
            var lagFrames = lagSeconds * fps / Math.Max(refClip.Speed, MinSpeed);
            // The result may be negative; the shift-right pass below lifts the whole batch so no
            // start falls before frame 0.
            var newStart = (int)Math.Round(refClip.StartFrame + lagFrames);

            // Looks the bearer up again only for its track index. The bearer came from the live
            // timeline, so the lookup is expected to find it.
            TryFind(session, bearer.Id, out var bClip, out var bTrack);
            placements.Add((bearer.Id, newStart, result.Confidence, bearer.StartFrame, bTrack));
        }

        if (placements.Count == 0)
            return report;

        // Each placed clip moves individually; its linked partners follow it
        // by the same delta.
        var shiftedMoves = new Dictionary<string, (int track, int newStart, double conf, int oldStart)>(StringComparer.Ordinal);
        // Partners of a placed clip get the same delta as the clip. A partner that is itself a
        // later placement overwrites the earlier entry, so the last write wins.
        foreach (var (clipId, startFrame, confidence, oldStart, track) in placements)
        {
            shiftedMoves[clipId] = (track, startFrame, confidence, oldStart);
            if (!TryFind(session, clipId, out var pClip, out _) || pClip is null) continue;

            var delta = startFrame - oldStart;
            foreach (var partner in LinkedPartners(session, pClip))
            {
                if (partner.Id == clipId) continue;
                if (!TryFind(session, partner.Id, out var pAudio, out var pTrack) || pAudio is null) continue;
                shiftedMoves[partner.Id] = (pTrack, pAudio.StartFrame + delta, confidence, pAudio.StartFrame);
            }
        }

        // No timeline frame is ever negative, but syncing to a take earlier on
        // the timeline can want to move partner content before frame 0.
        // Shift the moved units and the reference right by the deficit
        // instead, so their relative positions stay intact.
        var minStart = shiftedMoves.Values.Min(v => v.newStart);
        var shiftRight = Math.Max(0, -minStart);
        report.ShiftedFrames = shiftRight;
        if (shiftRight > 0)
        {
            // The reference and its partners are unsynced, so they aren't in
            // the moves — but they must ride along.
            if (TryFind(session, referenceClipId, out var refClipForPartners, out _) && refClipForPartners is not null)
            {
                foreach (var partner in LinkedPartners(session, refClipForPartners))
                {
                    if (!TryFind(session, partner.Id, out var pAudio, out var pTrack) || pAudio is null) continue;
                    // The reference group enters the moves at its current start so that the
                    // +shiftRight below moves it as well. Without the shift these entries are
                    // filtered out as no-ops.
                    shiftedMoves[partner.Id] = (pTrack, pAudio.StartFrame, 1.0, pAudio.StartFrame);
                }
            }
            foreach (var key in shiftedMoves.Keys.ToList())
            {
                var v = shiftedMoves[key];
                shiftedMoves[key] = (v.track, v.newStart + shiftRight, v.conf, v.oldStart);
            }
        }

        // Clips already at their target start are dropped, so a batch with no real change issues
        // no move command.
        var moves = shiftedMoves
            .Where(kv => TryFind(session, kv.Key, out var mClip, out _) && mClip!.StartFrame != kv.Value.newStart)
            .Select(kv => new ClipMove(kv.Key, kv.Value.track, kv.Value.newStart))
            .ToList();

        foreach (var (clipId, startFrame, confidence, oldStart, track) in placements)
        {
            // The reported offset includes any shift right, so it matches the clip's final
            // position rather than the raw correlation result.
            var actual = shiftedMoves.TryGetValue(clipId, out var sm) ? sm.newStart : startFrame;
            report.Synced.Add(new SyncHit
            {
                ClipId = clipId,
                OffsetFrames = actual - oldStart,
                Confidence = Math.Round(confidence, 3),
                Method = SyncMethod.audio.ToString(),
            });
        }

        if (moves.Count > 0)
        {
            // All moves go out as one command without ripple. If it fails, the synced list is
            // cleared so the report claims no placement that did not happen.
            var moveResult = EditCommands.MoveClips(session, moves);
            if (!moveResult.Ok)
            {
                report.Failures.Add(new SyncFailure { ClipId = referenceClipId, Reason = moveResult.Error ?? "Move clips failed." });
                report.Synced.Clear();
            }
        }

        return report;
    }

    private async Task<SyncBatchReport> SyncByTimecodeAsync(
        ProjectSession session,
        string referenceClipId,
        Clip refClip,
        IReadOnlyList<string> targetClipIds,
        SyncBatchReport report,
        double fps,
        CancellationToken cancellationToken)
    {
        var refResolved = _resolvePath(refClip.MediaRef);
        if (string.IsNullOrEmpty(refResolved))
        {
            foreach (var id in targetClipIds.Where(t => t != referenceClipId).Distinct())
                report.Failures.Add(new SyncFailure { ClipId = id, Reason = "Reference media has no readable path." });
            return report;
        }

        var refTc = await _readTimecode(refResolved, cancellationToken).ConfigureAwait(false);
        if (refTc is null)
        {
            foreach (var id in targetClipIds.Where(t => t != referenceClipId).Distinct())
                report.Failures.Add(new SyncFailure { ClipId = id, Reason = "Reference has no source timecode; use mode audio or auto." });
            return report;
        }

        var refUnitKey = refClip.LinkGroupId ?? refClip.Id;
        var seenUnits = new HashSet<string>(StringComparer.Ordinal);
        // Same placement, partner-follow and shift-right steps as the audio path. Confidence is
        // fixed at 1 because timecode gives an exact anchor.
        var placements = new List<(string TargetClipId, int StartFrame, double Confidence, int OldStart, int Track)>();

        foreach (var targetId in targetClipIds.Distinct(StringComparer.Ordinal))
        {
            if (targetId == referenceClipId) continue;
            if (!TryFind(session, targetId, out var tClip, out var tTrack) || tClip is null)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Clip not found." });
                continue;
            }

            var unitKey = tClip.LinkGroupId ?? tClip.Id;
            if (unitKey == refUnitKey)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Clip is linked to the reference — they already move together." });
                continue;
            }
            if (!seenUnits.Add(unitKey))
                continue;

            var tResolved = _resolvePath(tClip.MediaRef);
            if (string.IsNullOrEmpty(tResolved))
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Media offline or unresolved." });
                continue;
            }

            var tTc = await _readTimecode(tResolved, cancellationToken).ConfigureAwait(false);
            if (tTc is null)
            {
                report.Failures.Add(new SyncFailure { ClipId = targetId, Reason = "Source timecode unavailable for this media." });
                continue;
            }

            // The target's own speed is not used; only the reference speed scales the offset.
            var newStart = TimecodeAlignedStart(
                refClip.StartFrame, refClip.TrimStartFrame, refClip.Speed, refTc.Value,
                tClip.TrimStartFrame, tTc.Value, fps);

            placements.Add((tClip.Id, newStart, Confidence: 1.0, tClip.StartFrame, tTrack));
        }

        if (placements.Count == 0)
            return report;

        var shifted = new Dictionary<string, (int track, int newStart, double conf, int oldStart)>(StringComparer.Ordinal);
        foreach (var (clipId, startFrame, confidence, oldStart, track) in placements)
        {
            shifted[clipId] = (track, startFrame, confidence, oldStart);
            if (!TryFind(session, clipId, out var pClip, out _) || pClip is null) continue;
            var delta = startFrame - oldStart;
            foreach (var partner in LinkedPartners(session, pClip))
            {
                if (partner.Id == clipId) continue;
                if (!TryFind(session, partner.Id, out var pAudio, out var pTrack) || pAudio is null) continue;
                shifted[partner.Id] = (pTrack, pAudio.StartFrame + delta, confidence, pAudio.StartFrame);
            }
        }

        var minStart = shifted.Values.Min(v => v.newStart);
        var shiftRight = Math.Max(0, -minStart);
        report.ShiftedFrames = shiftRight;
        if (shiftRight > 0)
        {
            if (TryFind(session, referenceClipId, out var refClipForPartners, out _) && refClipForPartners is not null)
            {
                foreach (var partner in LinkedPartners(session, refClipForPartners))
                {
                    if (!TryFind(session, partner.Id, out var pAudio, out var pTrack) || pAudio is null) continue;
                    shifted[partner.Id] = (pTrack, pAudio.StartFrame, 1.0, pAudio.StartFrame);
                }
            }
            foreach (var key in shifted.Keys.ToList())
            {
                var v = shifted[key];
                shifted[key] = (v.track, v.newStart + shiftRight, v.conf, v.oldStart);
            }
        }

        var moves = shifted
            .Where(kv => TryFind(session, kv.Key, out var mClip, out _) && mClip!.StartFrame != kv.Value.newStart)
            .Select(kv => new ClipMove(kv.Key, kv.Value.track, kv.Value.newStart))
            .ToList();

        foreach (var (clipId, startFrame, confidence, oldStart, track) in placements)
        {
            var actual = shifted.TryGetValue(clipId, out var sm) ? sm.newStart : startFrame;
            report.Synced.Add(new SyncHit
            {
                ClipId = clipId,
                OffsetFrames = actual - oldStart,
                Confidence = confidence,
                Method = SyncMethod.timecode.ToString(),
            });
        }

        if (moves.Count > 0)
        {
            var moveResult = EditCommands.MoveClips(session, moves);
            if (!moveResult.Ok)
            {
                report.Failures.Add(new SyncFailure { ClipId = referenceClipId, Reason = moveResult.Error ?? "Move clips failed." });
                report.Synced.Clear();
            }
        }

        return report;
    }

    private async Task<AudioEnvelope> EnvelopeForClipAsync(Clip clip, double fps, CancellationToken ct)
    {
        var resolved = _resolvePath(clip.MediaRef);
        if (resolved is null)
            throw new InvalidOperationException("Media offline or unresolved.");

        var inSeconds = clip.TrimStartFrame / fps;
        // Source seconds covered by the clip: timeline frames × speed ÷ fps. For example, 48
        // frames at speed 2 and 24 fps read 4 s of source.
        var durationSeconds = clip.DurationFrames * Math.Max(clip.Speed, MinSpeed) / fps;
        // A zero-length clip still asks for 0.1 s so that the extractor gets a positive duration.
        if (durationSeconds <= 0) durationSeconds = 0.1;

        return await AudioEnvelopeExtractor.ExtractFromFileAsync(
            resolved, inSeconds, durationSeconds, _audioSource, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The clip that should be measured by the correlator and moved — the audio
    /// bearer in the target's link group (an audio clip, else a video clip,
    /// else the first member).
    /// </summary>
    private static Clip? ResolveAudioBearer(ProjectSession session, Clip target)
    {
        var members = LinkedPartners(session, target);
        // Prefers an audio member, then video, then any member. A clip with no link group is its
        // own only member.
        return members.FirstOrDefault(c => c.MediaType == ClipType.audio)
            ?? members.FirstOrDefault(c => c.MediaType == ClipType.video)
            ?? members.FirstOrDefault();
    }

    private static List<Clip> LinkedPartners(ProjectSession session, Clip clip)
    {
        if (string.IsNullOrEmpty(clip.LinkGroupId))
            return new List<Clip> { clip };

        return session.ActiveTimeline.Tracks
            .SelectMany(t => t.Clips)
            .Where(c => c.LinkGroupId == clip.LinkGroupId)
            .ToList();
    }

    /// <summary>
    /// Searches tracks in order and returns the first match. The track index is -1 and the result
    /// is false when the id is absent.
    /// </summary>
    private static bool TryFind(ProjectSession session, string clipId, out Clip? clip, out int trackIndex)
    {
        clip = null;
        trackIndex = -1;
        var tracks = session.ActiveTimeline.Tracks;
        for (var t = 0; t < tracks.Count; t++)
        {
            var c = tracks[t].Clips.FirstOrDefault(x => x.Id == clipId);
            if (c is not null)
            {
                clip = c;
                trackIndex = t;
                return true;
            }
        }
        return false;
    }
}
