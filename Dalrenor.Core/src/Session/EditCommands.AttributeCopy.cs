/*
 * Clip editing on a session's active timeline: copying chosen attribute domains from one clip onto
 * others, applying one property edit to a clip, and helpers for duration changes, keyframe
 * clamping and effect parameter values. CopyClipAttributes checks every input and builds a
 * per-target plan of domains before it changes anything. It then runs all changes inside
 * ExecuteWithUndo, which records an undo step first and rolls it back if the action reports
 * failure. Effects fall into three families by type prefix ("color.", "audio." and everything
 * else), and every copied effect gets a fresh id. SetDuration rescales text word timings, drops
 * keyframes past the new end and re-clamps fades.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Typed agent editing ops — clip property edits.
/// Every op records an undo step (dropped when the op fails).
/// </summary>
public static partial class EditCommands
{
    /// <summary>
    /// Replicates selected attribute domains from one source clip to one or more target clips.
    /// Calling this with only incompatible domains yields a no-op failure.
    /// </summary>
    public static ClipAttributeCopyResult CopyClipAttributes(
        ProjectSession session,
        string fromClipId,
        IReadOnlyList<string> toClipIds,
        IReadOnlyList<ClipAttributeDomain> domains)
    {
        // A null session throws, but every other bad input returns a Fail result before the
        // timeline is touched.
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(fromClipId)) return ClipAttributeCopyResult.Fail("fromClipId is required");
        if (toClipIds == null || toClipIds.Count == 0) return ClipAttributeCopyResult.Fail("Provide a non-empty 'toClipIds' array");
        if (domains == null || domains.Count == 0)
            return ClipAttributeCopyResult.Fail("Provide a non-empty 'domains' array. Valid: " + string.Join(", ", ClipAttributeDomains));

        // Domains are de-duplicated in first-seen order, so [Color, Audio, Color] becomes [Color,
        // Audio]. A value that is not a defined enum member fails the whole call.
        var requested = new List<ClipAttributeDomain>(domains.Count);
        foreach (var domain in domains)
        {
            if (!Enum.IsDefined(domain))
                return ClipAttributeCopyResult.Fail($"unknown domain '{domain}'. Valid: {string.Join(", ", ClipAttributeDomains)}");
            if (!requested.Contains(domain)) requested.Add(domain);
        }

        var timeline = session.ActiveTimeline;
        // Only target tracks are checked for a lock, so a clip on a locked track can still serve
        // as the source.
        var sourceTrack = TrackOfClip(timeline, fromClipId);
        var source = sourceTrack?.Clips.FirstOrDefault(c => string.Equals(c.Id, fromClipId, StringComparison.Ordinal));
        if (sourceTrack == null || source == null)
            return ClipAttributeCopyResult.Fail("Source clip not found: " + fromClipId);

        var targets = new List<(Clip Clip, Track Track)>();
        var seenTargets = new HashSet<string>(StringComparer.Ordinal);
        var sourceTargetListed = false;
        foreach (var id in toClipIds)
        {
            // Blank and repeated ids are skipped silently. A missing target, or one on a locked
            // track, fails the whole call before any clip changes.
            if (string.IsNullOrWhiteSpace(id) || !seenTargets.Add(id)) continue;
            if (string.Equals(id, source.Id, StringComparison.Ordinal))
            {
                sourceTargetListed = true;
                continue; // copying a clip onto itself: a warning, not an error
            }

            var track = TrackOfClip(timeline, id);
            var clip = track?.Clips.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
            if (track == null || clip == null) return ClipAttributeCopyResult.Fail("Clip not found: " + id);
            if (track.Locked) return ClipAttributeCopyResult.Fail(TrackLockedError);
            targets.Add((clip, track));
        }
        // The message tells apart a list that held only the source id from one that held only
        // blank ids.
        if (targets.Count == 0)
            return ClipAttributeCopyResult.Fail(sourceTargetListed
                ? "toClipIds must include at least one clip other than fromClipId"
                : "Provide a non-empty 'toClipIds' array");

        var warnings = new List<string>();
        if (sourceTargetListed) warnings.Add($"{source.Id}: skipped (source clip)");
        // Domains that the source's media type does not support are dropped with a warning, and
        // the call fails if none survive.
        var sourceDomains = new List<ClipAttributeDomain>(requested.Count);
        foreach (var domain in requested)
        {
            if (ClipSupportsDomain(source.MediaType, domain)) sourceDomains.Add(domain);
            else warnings.Add($"{DomainName(domain)} skipped (source clip {source.Id} is {source.MediaType})");
        }
        if (sourceDomains.Count == 0)
            return ClipAttributeCopyResult.Fail($"None of the requested domains apply to source clip {source.Id} ({source.MediaType}).");

        // Each target keeps its own subset of the source domains. A target with no applicable
        // domain only gets a warning, is left out of the plan, and so is also missing from the
        // returned id list.
        var plan = new List<(Clip Clip, List<ClipAttributeDomain> Domains)>(targets.Count);
        foreach (var (clip, _) in targets)
        {
            var applicable = new List<ClipAttributeDomain>(sourceDomains.Count);
            var skippedNames = new List<string>();
            foreach (var domain in sourceDomains)
            {
                if (ClipSupportsDomain(clip.MediaType, domain)) applicable.Add(domain);
                else skippedNames.Add(DomainName(domain));
            }
            if (skippedNames.Count > 0)
                warnings.Add($"{clip.Id}: skipped {string.Join(", ", skippedNames)} ({clip.MediaType} clip)");
            if (applicable.Count > 0) plan.Add((clip, applicable));
        }
        if (plan.Count == 0)
            return ClipAttributeCopyResult.Fail("None of the requested domains apply to the target clip(s).");

        var result = ExecuteWithUndo(session, () =>
        {
            // Transition lookup for fade copies; built once per call.
            var transitionIndex =
                sourceDomains.Contains(ClipAttributeDomain.Fades) ? new TransitionIndex(session.ActiveTimeline) : null;
            // A source with a null effect list is treated as having no effects.
            var sourceEffects = source.Effects ?? [];
            foreach (var (clip, domainList) in plan)
            {
                var color = domainList.Contains(ClipAttributeDomain.Color);
                var effects = domainList.Contains(ClipAttributeDomain.Effects);
                var audio = domainList.Contains(ClipAttributeDomain.Audio);
                // Color, Effects and Audio all rewrite the same Effects list, so they are handled
                // together here.
                if (color || effects || audio)
                {
                    // Copying one or both filtered families splices them separately so the target's
                    // unsourced role stays put; copying all three preserves the source's interleaved order exactly.
                    List<Effect> stack;
                    if (color && effects && audio)
                    {
                        stack = sourceEffects.Select(CloneEffectWithNewId).ToList();
                    }
                    else if (color && effects)
                    {
                        // Color plus effects keeps the target's audio effects after the source's
                        // visual clones. Example: source [color.a, blur, audio.x] and target
                        // [audio.y, glow] give [color.a', blur', audio.y].
                        var audioEffects = (clip.Effects ?? new List<Effect>())
                            .Where(IsAudioEffect)
                            .ToList();
                        stack = sourceEffects.Where(e => !IsAudioEffect(e)).Select(CloneEffectWithNewId).ToList();
                        stack.AddRange(audioEffects);
                    }
                    else
                    {
                        // Any other mix splices family by family into the target's own stack:
                        // color first, then other visual effects, then audio.
                        stack = (clip.Effects ?? []).ToList();
                        if (color)
                        {
                            var sourceColor = sourceEffects.Where(IsColorEffect).Select(CloneEffectWithNewId).ToList();
                            // Color clones take the slot of the target's first color effect, or
                            // the front if it has none. Example: target [blur, color.b, audio.y]
                            // gives at=1, becomes [blur, audio.y] after removal, then [blur,
                            // color.a', audio.y].
                            var at = stack.FindIndex(IsColorEffect);
                            if (at < 0) at = 0;
                            stack.RemoveAll(IsColorEffect);
                            stack.InsertRange(Math.Clamp(at, 0, stack.Count), sourceColor);
                        }
                        if (effects)
                        {
                            var sourceFx = sourceEffects.Where(IsVisualNonColorEffect).Select(CloneEffectWithNewId).ToList();
                            // Other visual clones go where the target's first such effect was,
                            // else just before its first audio effect, else at the end. Example:
                            // [color.b, audio.y] gives at=1, so they land before the audio.
                            var at = stack.FindIndex(IsVisualNonColorEffect);
                            if (at < 0)
                            {
                                at = stack.FindIndex(IsAudioEffect);
                                if (at < 0) at = stack.Count;
                            }
                            stack.RemoveAll(IsVisualNonColorEffect);
                            stack.InsertRange(Math.Clamp(at, 0, stack.Count), sourceFx);
                        }
                        if (audio)
                        {
                            // Audio always terminates the editorial stack; clips without a source
                            // audio effect lose any previously appended audio processing.
                            stack.RemoveAll(IsAudioEffect);
                            stack.AddRange(sourceEffects.Where(IsAudioEffect).Select(CloneEffectWithNewId));
                        }
                    }
                    // An empty result is stored as null rather than as an empty list.
                    clip.Effects = stack.Count == 0 ? null : stack;
                }

                if (domainList.Contains(ClipAttributeDomain.Transform))
                {
                    // A source with no keyframe track clears the target's matching track, because
                    // the null-conditional yields null.
                    clip.Transform = source.Transform.Clone();
                    clip.PositionTrack = source.PositionTrack?.Clone(p => p.Clone());
                    clip.ScaleTrack = source.ScaleTrack?.Clone(p => p.Clone());
                    clip.RotationTrack = source.RotationTrack?.Clone(null);
                }
                if (domainList.Contains(ClipAttributeDomain.Crop))
                {
                    // Static crop and crop keyframes are replaced together, as with transform
                    // above.
                    clip.Crop = source.Crop.Clone();
                    clip.CropTrack = source.CropTrack?.Clone(c => c.Clone());
                }
                if (domainList.Contains(ClipAttributeDomain.Fades))
                {
                    // Handles route through ApplyClipFades so each clip clamps against its own
                    // neighbours — the copy never carries an out-of-bounds value over.
                    ApplyClipFades(transitionIndex, clip, source.FadeInFrames, source.FadeOutFrames);
                    // Fade curves are copied unclamped; only the frame counts pass through
                    // ApplyClipFades.
                    clip.FadeInInterpolation = source.FadeInInterpolation;
                    clip.FadeOutInterpolation = source.FadeOutInterpolation;
                }
                if (audio)
                {
                    // Volume and its keyframe track go only to targets whose media type supports
                    // the audio domain.
                    clip.Volume = source.Volume;
                    clip.VolumeTrack = source.VolumeTrack?.Clone(null);
                }
            }
            session.MarkDirty();
            return EditResult.Success();
        });
        if (!result.Ok) return ClipAttributeCopyResult.Fail(result.Error ?? "Failed to copy clip attributes");
        // The list holds the ids of planned clips only, alongside every warning gathered during
        // validation and planning.
        return new ClipAttributeCopyResult(result, plan.Select(p => p.Clip.Id).ToList(), warnings);
    }

    /// <summary>
    /// Decides which domains each media type accepts. Text clips take transform and crop but not
    /// color or effects, fades depend on TransitionBlocks, and any unlisted domain gives false.
    /// </summary>
    private static bool ClipSupportsDomain(ClipType mediaType, ClipAttributeDomain domain) => domain switch
    {
        ClipAttributeDomain.Color or ClipAttributeDomain.Effects =>
            mediaType is ClipType.video or ClipType.image or ClipType.lottie or ClipType.sequence,
        ClipAttributeDomain.Transform or ClipAttributeDomain.Crop =>
            mediaType is ClipType.video or ClipType.text or ClipType.image or ClipType.lottie or ClipType.sequence,
        ClipAttributeDomain.Fades => TransitionBlocks.SupportsFade(mediaType),
        ClipAttributeDomain.Audio => mediaType is ClipType.video or ClipType.audio or ClipType.sequence,
        _ => false,
    };

    /// <summary>
    /// Gives lowercase names for warning text, falling back to the enum's own name for an unlisted
    /// value.
    /// </summary>
    private static string DomainName(ClipAttributeDomain domain) => domain switch
    {
        ClipAttributeDomain.Color => "color",
        ClipAttributeDomain.Effects => "effects",
        ClipAttributeDomain.Transform => "transform",
        ClipAttributeDomain.Crop => "crop",
        ClipAttributeDomain.Fades => "fades",
        ClipAttributeDomain.Audio => "audio",
        _ => domain.ToString(),
    };

    /// <summary>
    /// Families are decided by an ordinal prefix on Type, so each effect belongs to exactly one of
    /// color, audio or other visual.
    /// </summary>
    private static bool IsColorEffect(Effect e) => e.Type.StartsWith("color.", StringComparison.Ordinal);

    private static bool IsAudioEffect(Effect e) => e.Type.StartsWith("audio.", StringComparison.Ordinal);

    private static bool IsVisualNonColorEffect(Effect e) => !IsColorEffect(e) && !IsAudioEffect(e);

    private static Effect CloneEffectWithNewId(Effect effect)
    {
        var copy = effect.Clone();
        // The clone keeps every other field of the source effect.
        copy.Id = Timeline.NewId(); // two clips must never share an effect id
        return copy;
    }

    /// <summary>
    /// Applies each non-null field of the edit in a fixed order and returns warnings for values it
    /// skipped or clamped. Trim frames are assigned as given.
    /// </summary>
    private static List<string> ApplyAgentClipEdit(Timeline timeline, Clip clip, ClipPropertyEdit edit)
    {
        var warnings = new List<string>();

        if (edit.DurationFrames is { } newDuration) SetDuration(clip, newDuration);

        if (edit.TrimStartFrame is { } trimStart) clip.TrimStartFrame = trimStart;
        if (edit.TrimEndFrame is { } trimEnd) clip.TrimEndFrame = trimEnd;

        if (edit.Speed is { } speed)
        {
            if (!clip.SupportsRetiming) warnings.Add("speed skipped (nested timelines don't support retiming)");
            else
            {
                // A speed change alone resizes the clip to the retimed length (honoring an
                // explicit durationFrames above); the source range (trimmed portion) is preserved.
                if (edit.DurationFrames is null)
                {
                    // Example: 100 frames at speed 1 set to speed 2 gives 50 frames, and set to
                    // 0.3 gives 333.33, so 333. A non-finite result, such as a new speed of 0,
                    // keeps the old duration. Every result is at least 1.
                    var retimed = clip.DurationFrames * clip.Speed / speed;
                    SetDuration(clip, double.IsFinite(retimed)
                        ? Math.Max(1, (int)Math.Clamp(Math.Round(retimed, MidpointRounding.AwayFromZero), 1, int.MaxValue))
                        : clip.DurationFrames);
                }
                // Speed is assigned after the resize because the formula needs the old speed.
                clip.Speed = speed;
            }
        }

        // A static value discards the keyframe track, which would otherwise take precedence over
        // it.
        if (edit.Volume is { } volume) { clip.Volume = volume; clip.VolumeTrack = null; }
        if (edit.Opacity is { } opacity) { clip.Opacity = opacity; clip.OpacityTrack = null; }
        // "normal" is stored as null, while any other string is kept as given.
        if (edit.BlendMode is { } blendRaw)
            clip.BlendMode = blendRaw == "normal" ? null : blendRaw;

        if (edit.Transform is { } transformEdit)
        {
            clip.Transform = transformEdit.ApplyTo(clip.Transform);
            if (transformEdit.Rotation is not null) clip.RotationTrack = null; // static drag overrides keyframes
        }
        if (edit.Crop is { } cropEdit)
        {
            clip.Crop = cropEdit.ApplyTo(clip.Crop);
            // The crop track is cleared on any crop edit, even one that changes only some fields.
            clip.CropTrack = null;
        }
        if (edit.FadeInFrames is not null || edit.FadeOutFrames is not null)
        {
            // The warnings compare each requested value with what ApplyClipFades stored. Example:
            // asking for 40 fade-in frames where only 30 fit gives "fadeInFrames clamped from 40
            // to 30".
            ApplyClipFades(new TransitionIndex(timeline), clip, edit.FadeInFrames, edit.FadeOutFrames);
            if (edit.FadeInFrames is { } fi && clip.FadeInFrames != fi) warnings.Add($"fadeInFrames clamped from {fi} to {clip.FadeInFrames}");
            if (edit.FadeOutFrames is { } fo && clip.FadeOutFrames != fo) warnings.Add($"fadeOutFrames clamped from {fo} to {clip.FadeOutFrames}");
        }
        if (edit.FadeInCurve is { } curveIn) clip.FadeInInterpolation = curveIn;
        if (edit.FadeOutCurve is { } curveOut) clip.FadeOutInterpolation = curveOut;
        if (edit.Enabled is { } enabled) clip.Enabled = enabled;

        return warnings;
    }

    /// <summary>Changes a clip duration, rescaling word timings and clamping keyframe tracks.</summary>
    internal static void SetDuration(Clip clip, int newDuration)
    {
        var oldDuration = clip.DurationFrames;
        // The duration never drops below 1, so a requested 0 or a negative value becomes 1.
        clip.DurationFrames = Math.Max(1, newDuration);
        // The old duration is passed because the rescale needs the ratio between the new and old
        // lengths.
        RescaleWordTimings(clip, oldDuration);
        // Keyframes beyond the new end are dropped, and a track left empty becomes null.
        clip.OpacityTrack = ClampedTrack(clip.OpacityTrack, clip.DurationFrames);
        clip.PositionTrack = ClampedTrack(clip.PositionTrack, clip.DurationFrames);
        clip.ScaleTrack = ClampedTrack(clip.ScaleTrack, clip.DurationFrames);
        clip.RotationTrack = ClampedTrack(clip.RotationTrack, clip.DurationFrames);
        clip.CropTrack = ClampedTrack(clip.CropTrack, clip.DurationFrames);
        clip.VolumeTrack = ClampedTrack(clip.VolumeTrack, clip.DurationFrames);
        // Shortening (or stretching) a clip re-validates its fades so they never exceed it.
        clip.ClampFadesToDuration();
    }

    private static void RescaleWordTimings(Clip clip, int oldDuration)
    {
        // Only text clips with word timings are rescaled, and a non-positive old or new duration
        // leaves the timings as they are.
        if (clip.MediaType != ClipType.text || clip.WordTimings is not { } timings ||
            oldDuration <= 0 || clip.DurationFrames <= 0) return;
        var scale = (double)clip.DurationFrames / oldDuration;
        clip.WordTimings = timings.Select(t =>
        {
            // Each word stays inside the clip and lasts at least one frame. Example: 100 to 50
            // frames gives scale 0.5, so [10,20] becomes [5,10], while [99,100] gives start 50
            // capped at 49 and end 50.
            var start = Math.Min(Math.Max(0, (int)Math.Round(t.StartFrame * scale, MidpointRounding.AwayFromZero)), Math.Max(0, clip.DurationFrames - 1));
            var end = Math.Min(Math.Max(start + 1, (int)Math.Round(t.EndFrame * scale, MidpointRounding.AwayFromZero)), clip.DurationFrames);
            return new WordTiming { Text = t.Text, StartFrame = start, EndFrame = end };
        }).ToList();
    }

    private static KeyframeTrack<T>? ClampedTrack<T>(KeyframeTrack<T>? track, int duration)
    {
        if (track == null) return null;
        var kept = new KeyframeTrack<T>();
        foreach (var keyframe in track.Keyframes)
        {
            // Frames from 0 to duration inclusive are kept, and each is added to a fresh track
            // through Upsert.
            if (keyframe.Frame >= 0 && keyframe.Frame <= duration) kept.Upsert(keyframe);
        }
        // The given track is changed in place, so the returned track is the same instance, or null
        // when nothing is left.
        track.Keyframes = kept.Keyframes;
        return track.Keyframes.Count > 0 ? track : null;
    }

    /// <summary>Records an undo step before the action and drops it again if the action fails.</summary>
    private static EditResult ExecuteWithUndo(ProjectSession session, Func<EditResult> action)
    {
        // The snapshot is taken before the action so it holds the pre-edit state, and on failure
        // that same record is removed again.
        session.RecordBeforeEdit();
        var result = action();
        if (!result.Ok) session.RollbackLastRecord();
        return result;
    }

    private static void ApplyEffectFields(Effect effect, EffectEntry entry, EffectDescriptor descriptor)
    {
        // Enabled is applied even when the entry has no parameters.
        if (entry.Enabled is not null) effect.Enabled = entry.Enabled.Value;
        if (entry.Params == null) return;
        effect.Params ??= new();
        // Only parameters listed in the descriptor are written, so unknown keys in the entry are
        // ignored.
        foreach (var spec in descriptor.Params)
        {
            if (!entry.Params.TryGetValue(spec.Key, out var value)) continue;
            var clamped = Math.Max(spec.Min, Math.Min(spec.Max, value));
            // The value is clamped to the descriptor's range, then rounded to three decimals.
            // Example: with Max 1, 1.23456 becomes 1, and 0.12367 becomes 0.124.
            effect.Params[spec.Key] = new EffectParam { Value = Math.Round(clamped * 1000) / 1000 };
        }
    }
}
