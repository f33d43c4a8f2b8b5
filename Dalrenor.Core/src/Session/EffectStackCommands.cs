/*
 * Edits the effect list of one clip on the session's active timeline. Each public entry point
 * either runs through WithUndo, which takes an undo snapshot first and rolls it back if the edit
 * fails, or edits directly and leaves the snapshot to the caller. Every path finds the clip
 * through FindEditableClip, which also refuses clips on locked tracks. Per-effect edits share
 * Edit, which looks the effect up by id, applies a delegate and marks the session dirty only when
 * it succeeds.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Edits one clip's effect stack, as the inspector does. The plain methods record one undo step
/// each; the *InPlace methods leave the undo record to the caller (live edits and batched commits).
/// </summary>
public static class EffectStackCommands
{
    /// <summary>Adds a registry effect with its defaults where the registry places that type.</summary>
    public static EditResult AddEffect(ProjectSession session, string clipId, string type) =>
        WithUndo(session, () => AddEffectInPlace(session, clipId, type));

    /// <summary>
    /// A missing clip, locked track or unknown effect id fails inside Edit, so WithUndo discards
    /// the snapshot it took.
    /// </summary>
    public static EditResult SetEffectEnabled(ProjectSession session, string clipId, string effectId, bool enabled) =>
        WithUndo(session, () => Edit(session, clipId, effectId, (_, effect) => effect.Enabled = enabled));

    /// <summary>Moves an effect to <paramref name="destinationIndex"/> in the clip's stack.</summary>
    public static EditResult MoveEffect(ProjectSession session, string clipId, string effectId, int destinationIndex) =>
        WithUndo(session, () =>
        {
            var clip = FindEditableClip(session, clipId, out var error);
            if (clip is null) return EditResult.Fail(error!);
            // A null stack becomes an empty list here, so the FindIndex below returns -1 and the
            // move reports the effect as not found.
            var stack = clip.Effects ?? [];
            int from = stack.FindIndex(e => e.Id == effectId);
            if (from < 0) return EditResult.Fail("Effect not found: " + effectId);
            // The range is checked against the full stack, before the effect is removed. For
            // [A,B,C], moving A to 2 removes it to give [B,C], and inserting at 2 gives [B,C,A].
            if (destinationIndex < 0 || destinationIndex >= stack.Count)
                return EditResult.Fail($"Position {destinationIndex} is out of range (0..{stack.Count - 1}).");
            var effect = stack[from];
            stack.RemoveAt(from);
            stack.Insert(destinationIndex, effect);
            session.MarkDirty();
            return EditResult.Success();
        });

    public static EditResult RemoveEffect(ProjectSession session, string clipId, string effectId) =>
        WithUndo(session, () => RemoveEffectInPlace(session, clipId, effectId));

    /// <summary>
    /// Both failure checks run before any change, so a failed add leaves the stack and the dirty
    /// flag untouched.
    /// </summary>
    public static EditResult AddEffectInPlace(ProjectSession session, string clipId, string type)
    {
        var clip = FindEditableClip(session, clipId, out var error);
        if (clip is null) return EditResult.Fail(error!);
        if (EffectRegistry.GetDescriptor(type) is not { } descriptor)
            return EditResult.Fail($"Unknown effect '{type}'.");
        // The stack is written back so that a clip whose stack was null ends up with the new list.
        // The registry picks the insert position for the type.
        var stack = clip.Effects ?? [];
        stack.Insert(EffectRegistry.GetInsertIndex(stack, type), descriptor.MakeEffect());
        clip.Effects = stack;
        session.MarkDirty();
        return EditResult.Success();
    }

    /// <summary>Removes the effect; an emptied stack is stored as null.</summary>
    public static EditResult RemoveEffectInPlace(ProjectSession session, string clipId, string effectId) =>
        Edit(session, clipId, effectId, (clip, effect) =>
        {
            // Edit found the effect inside Effects, so the list is non-null here.
            clip.Effects!.Remove(effect);
            if (clip.Effects.Count == 0) clip.Effects = null;
        });

    public static EditResult SetEffectStringParamInPlace(
        ProjectSession session, string clipId, string effectId, string key, string value) =>
        Edit(session, clipId, effectId, (_, effect) => Param(effect, key).String = value);

    public static EditResult SetEffectNumericParamsInPlace(
        ProjectSession session, string clipId, string effectId, IReadOnlyDictionary<string, double> values) =>
        Edit(session, clipId, effectId, (_, effect) =>
        {
            // A key the effect lacks is created by Param, not rejected.
            foreach (var (key, value) in values) Param(effect, key).Value = value;
        });

    /// <summary>
    /// Sets numeric params on the clip's first effect of <paramref name="type"/>, adding that effect
    /// first when the clip has none.
    /// </summary>
    public static EditResult ApplyNumericEffectInPlace(
        ProjectSession session, string clipId, string type, IReadOnlyDictionary<string, double> values, out Effect? effect)
    {
        // Any lookup error is ignored here. If the clip is missing or locked, the effect stays
        // null and AddEffectInPlace reports the same error.
        effect = FindEditableClip(session, clipId, out _)?.Effects?.FirstOrDefault(e => e.Type == type);
        if (effect is null)
        {
            var added = AddEffectInPlace(session, clipId, type);
            if (!added.Ok) return added;
            // The first lookup found no effect of this type, so First can only return the one just
            // added.
            effect = FindEditableClip(session, clipId, out _)!.Effects!.First(e => e.Type == type);
        }
        return SetEffectNumericParamsInPlace(session, clipId, effect.Id, values);
    }

    private static EffectParam Param(Effect effect, string key)
    {
        // This gets the param or creates it, so setters never fail on an unknown key.
        if (!effect.Params.TryGetValue(key, out var param))
            effect.Params[key] = param = new EffectParam();
        return param;
    }

    private static EditResult Edit(ProjectSession session, string clipId, string effectId, Action<Clip, Effect> change)
    {
        var clip = FindEditableClip(session, clipId, out var error);
        if (clip is null) return EditResult.Fail(error!);
        var effect = clip.Effects?.FirstOrDefault(e => e.Id == effectId);
        if (effect is null) return EditResult.Fail("Effect not found: " + effectId);
        change(clip, effect);
        session.MarkDirty();
        return EditResult.Success();
    }

    private static Clip? FindEditableClip(ProjectSession session, string clipId, out string? error)
    {
        // The first track holding the id decides. A locked track ends the search with the lock
        // error instead of looking further.
        foreach (var track in session.ActiveTimeline.Tracks)
        {
            var clip = track.Clips.FirstOrDefault(c => c.Id == clipId);
            if (clip is null) continue;
            error = track.Locked ? EditCommands.TrackLockedError : null;
            return track.Locked ? null : clip;
        }
        error = "Clip not found: " + clipId;
        return null;
    }

    private static EditResult WithUndo(ProjectSession session, Func<EditResult> action)
    {
        // The snapshot must be taken before the action mutates anything. On failure it is removed,
        // so a failed command leaves no undo step.
        session.RecordBeforeEdit();
        var result = action();
        if (!result.Ok) session.RollbackLastRecord();
        return result;
    }
}
