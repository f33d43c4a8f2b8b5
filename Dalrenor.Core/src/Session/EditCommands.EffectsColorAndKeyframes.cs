/*
 * Edit commands that change the project session: non-color effects, color grades, keyframe tracks
 * on clips, and renaming or removing media entries. Each command checks its input first and
 * returns EditResult.Fail on the first problem it finds. Clip commands find a clip by scanning the
 * active timeline's tracks in order and refuse clips on locked tracks. Mutating bodies run inside
 * ExecuteWithUndo and call session.MarkDirty after they succeed. Keyframe rows can arrive as
 * lists, JSON arrays or boxed values, and pass through ConvertToReadOnlyList and the ParseInt,
 * ParseDouble and ParseInterpolation helpers.
 */
using System.Globalization;
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Mutating operations on the project session.
/// </summary>
public static partial class EditCommands
{
    /// <summary>
    /// Apply, replace, and remove non-color effects on clips.
    /// Every entry is validated (unknown type, unknown param key, locked track) before any
    /// clip is mutated.
    /// </summary>
    public static EditResult ApplyEffect(
        ProjectSession session,
        IReadOnlyList<string> clipIds,
        IReadOnlyList<EffectEntry> effectsToApply,
        IReadOnlyList<string> removeTypes)
    {
        // The whole batch runs as one ExecuteWithUndo body, and each early return hands its
        // EditResult.Fail back through it.
        return ExecuteWithUndo(session, () =>
        {
            // Null lists become empty lists so that the next check can reject a call that would
            // change nothing.
            effectsToApply ??= [];
            removeTypes ??= [];

            if (effectsToApply.Count == 0 && removeTypes.Count == 0)
                return EditResult.Fail("Provide effects to add/update or remove types to delete.");

            // Validate everything up front — mutating after a failure would half-apply the batch.
            foreach (var entry in effectsToApply)
            {
                // A null descriptor means the registry does not know the type, which lets the
                // second lookup for the same type in the mutation loop use the null-forgiving
                // operator.
                var desc = Editing.EffectRegistry.GetDescriptor(entry.Type);
                if (desc == null)
                    return EditResult.Fail($"Unknown effect '{entry.Type}'. See the apply_effect description for available types.");
                // Types starting with "color." are rejected even when the registry knows them, so
                // grades can only be changed through ApplyColor.
                if (entry.Type.StartsWith("color."))
                    return EditResult.Fail($"'{entry.Type}' is a color grade — use apply_color, not apply_effect.");
                if (entry.Params != null)
                {
                    // Example: the descriptor allows {amount, radius} and the entry sends {radius,
                    // size}, so unknown becomes [size] and the message lists "amount, radius".
                    var allowed = desc.Params.Select(p => p.Key).ToHashSet();
                    var unknown = entry.Params.Keys.Where(k => !allowed.Contains(k)).ToList();
                    if (unknown.Count > 0)
                    {
                        // Both the unknown keys and the allowed keys are sorted, so the message
                        // reads the same whatever the dictionary order.
                        unknown.Sort();
                        return EditResult.Fail(
                            $"{entry.Type}: unknown param(s) '{string.Join("', '", unknown)}'. Allowed: {string.Join(", ", allowed.OrderBy(x => x))}.");
                    }
                }
            }

            var timeline = session.ActiveTimeline;
            var clips = new List<Clip>();
            // Each id is matched against every track in order, and the first track that holds it
            // becomes its owner.
            foreach (string clipId in clipIds)
            {
                Clip? clip = null;
                Track? owner = null;
                foreach (var t in timeline.Tracks)
                {
                    clip = t.Clips.FirstOrDefault(c => c.Id == clipId);
                    if (clip != null) { owner = t; break; }
                }
                if (clip == null)
                    return EditResult.Fail("Clip not found: " + clipId);
                // owner is set in the same step that finds the clip, so it is non-null here.
                if (owner!.Locked)
                    return EditResult.Fail(TrackLockedError);
                // Only video and image clips take effects, and one clip of another type fails the
                // whole call before anything is changed.
                if (clip.MediaType != ClipType.video && clip.MediaType != ClipType.image)
                    return EditResult.Fail($"Clip {clipId} is a {clip.MediaType} clip; apply_effect needs a video or image clip.");
                clips.Add(clip);
            }

            // Mutation starts only after every clip has passed the lookup, lock and media-type
            // checks.
            foreach (var clip in clips)
            {
                // A clip without effects starts from a new list, which is written back to
                // clip.Effects at the end of the loop.
                var stack = clip.Effects ?? new List<Effect>();

                // Removals run before additions, so a type that is both removed and listed in
                // effectsToApply is rebuilt from MakeEffect defaults and the entry's fields.
                foreach (string type in removeTypes)
                    stack.RemoveAll(e => e.Type == type);

                foreach (var entry in effectsToApply)
                {
                    var desc = Editing.EffectRegistry.GetDescriptor(entry.Type)!;
                    // existing holds more than one effect only if the stack already had duplicates
                    // of this type.
                    var existing = stack.Where(e => e.Type == entry.Type).ToList();

                    if (existing.Count == 0)
                    {
                        var effect = desc.MakeEffect();
                        ApplyEffectFields(effect, entry, desc);

                        int insertAt;
                        // A new effect may be placed at stack.Count, which appends it. Example: a
                        // stack of 2 accepts positions 0, 1 or 2.
                        if (entry.Position is { } pos)
                        {
                            if (pos < 0 || pos > stack.Count)
                                return EditResult.Fail($"'{entry.Type}' position {pos} is out of range (0..{stack.Count}).");
                            insertAt = pos;
                        }
                        else
                        {
                            // When no position is given, the registry chooses the index from the
                            // current stack and the effect type.
                            insertAt = Editing.EffectRegistry.GetInsertIndex(stack, entry.Type);
                        }
                        stack.Insert(insertAt, effect);
                    }
                    else
                    {
                        // The first instance keeps its place and takes the entry's fields, and any
                        // later instances of the type are deleted.
                        var first = existing[0];
                        ApplyEffectFields(first, entry, desc);

                        // Collapse any duplicates of this type down to the first.
                        for (int i = stack.Count - 1; i >= 0; i--)
                        {
                            // The loop walks backward so that RemoveAt does not shift elements it
                            // has not checked yet.
                            if (stack[i].Type == entry.Type && !ReferenceEquals(stack[i], first))
                                stack.RemoveAt(i);
                        }

                        // Moving an existing effect does not grow the list, so the upper bound is
                        // Count-1. Example: a stack of 3 accepts positions 0 to 2.
                        if (entry.Position is { } pos)
                        {
                            if (pos < 0 || pos >= stack.Count)
                                return EditResult.Fail($"'{entry.Type}' position {pos} is out of range (0..{stack.Count - 1}).");
                            // Example: the stack is [A,B,C], first is A and pos is 2. RemoveAt(0)
                            // gives [B,C], then Insert(2) gives [B,C,A], so A ends at index 2.
                            int fromIndex = stack.IndexOf(first);
                            if (fromIndex != pos)
                            {
                                stack.RemoveAt(fromIndex);
                                stack.Insert(pos, first);
                            }
                        }
                    }
                }

                // An empty stack is stored as null, not as an empty list.
                clip.Effects = stack.Count == 0 ? null : stack;
            }

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Author a color grade on video/image clips.
    /// - `color` pastes a complete grade (other knobs are rejected).
    /// - Otherwise the provided knobs are merged into the clip's existing grade, so
    ///   repeated calls accumulate (raise contrast AFTER lowering highlights and the
    ///   highlights stay lowered). `reset` starts the grade over from neutral.
    /// All-or-nothing: invalid knobs reject the call before any clip is mutated.
    /// </summary>
    public static EditResult ApplyColor(ProjectSession session, IReadOnlyList<string> clipIds, ColorArgs args)
    {
        // Validation and mutation both run inside one ExecuteWithUndo body.
        return ExecuteWithUndo(session, () =>
        {
            if (clipIds == null || clipIds.Count == 0)
                return EditResult.Fail("clipIds is empty.");

            // anyKnob is true when any single grade field is set. An empty HueCurves list does not
            // count.
            bool anyKnob = args.Exposure != null || args.Contrast != null || args.Saturation != null || args.Vibrance != null ||
                           args.Temperature != null || args.Tint != null ||
                           args.Highlights != null || args.Shadows != null || args.Blacks != null || args.Whites != null ||
                           args.ShadowsHue != null || args.ShadowsAmount != null || args.ShadowsLum != null ||
                           args.MidsHue != null || args.MidsAmount != null || args.MidsGamma != null ||
                           args.HighsHue != null || args.HighsAmount != null || args.HighsGain != null ||
                           args.MasterCurve != null || args.RedCurve != null || args.GreenCurve != null || args.BlueCurve != null ||
                           (args.HueCurves != null && args.HueCurves.Count > 0) || args.Lut != null;

            // Three call shapes are valid: Color alone, knobs with or without Reset, or Reset
            // alone. Example: Color with Reset=true fails, and Reset=true alone rebuilds a neutral
            // grade.
            if (args.Color != null && (anyKnob || args.Reset == true))
                return EditResult.Fail("'color' pastes a complete grade — don't combine it with individual knobs or reset.");
            if (args.Color == null && !anyKnob && args.Reset != true)
                return EditResult.Fail("No grade parameters provided.");

            // The clip lookup and checks work as in ApplyEffect: first matching track wins, and
            // locked tracks and non-video/image clips fail the call.
            var timeline = session.ActiveTimeline;
            var clips = new List<Clip>();
            foreach (string clipId in clipIds)
            {
                Clip? clip = null;
                Track? owner = null;
                foreach (var t in timeline.Tracks)
                {
                    clip = t.Clips.FirstOrDefault(c => c.Id == clipId);
                    if (clip != null) { owner = t; break; }
                }
                if (clip == null)
                    return EditResult.Fail("Clip not found: " + clipId);
                if (owner!.Locked)
                    return EditResult.Fail(TrackLockedError);
                if (clip.MediaType != ClipType.video && clip.MediaType != ClipType.image)
                    return EditResult.Fail($"Clip {clipId} is a {clip.MediaType} clip; apply_color needs a video or image clip.");
                clips.Add(clip);
            }

            // The pasted stack is built once as a template, and each clip gets its own copies of
            // it further down.
            List<Effect>? paste = null;
            if (args.Color != null)
            {
                var state = new GradeState(args.Color);
                // The pasted LUT intensity is clamped to [0,1]. Example: 1.4 becomes 1 and -0.2
                // becomes 0.
                if (state.LutIntensity != null)
                    state.LutIntensity = Math.Min(1, Math.Max(0, (double)state.LutIntensity));
                paste = state.BuildStack();
            }

            // Only an explicit true counts as a reset. Null means false.
            bool reset = args.Reset == true;
            foreach (var clip in clips)
            {
                // Non-color effects are untouched.
                var keep = (clip.Effects ?? new List<Effect>()).Where(e => !e.Type.StartsWith("color.")).ToList();
                // In paste mode every existing color effect is dropped, and the pasted grade is
                // appended after the kept non-color effects.
                if (paste != null)
                {
                    var replaced = keep;
                    // Each Effect and EffectParam is copied, so no two clips and no clip and the
                    // template share mutable parameter objects.
                    replaced.AddRange(paste.Select(e => new Effect
                    {
                        Type = e.Type,
                        Enabled = e.Enabled,
                        Params = e.Params.ToDictionary(kv => kv.Key, kv => new EffectParam { Value = kv.Value.Value, String = kv.Value.String })
                    }));
                    // As in ApplyEffect, an empty result is stored as null.
                    clip.Effects = replaced.Count == 0 ? null : replaced;
                }
                else
                {
                    // Color effects the user had disabled are remembered by type, so rebuilding
                    // the grade does not enable them again. A reset forgets them.
                    var previouslyDisabledColorTypes = reset
                        ? new HashSet<string>()
                        : (clip.Effects ?? [])
                            .Where(e => e.Type.StartsWith("color.") && !e.Enabled)
                            .Select(e => e.Type)
                            .ToHashSet();
                    // Unless this is a reset, GradeState is seeded from the clip's current
                    // effects, so the new knobs merge into the existing grade instead of replacing
                    // it.
                    var state = new GradeState(reset ? null : clip.Effects);
                    state.Apply(args);
                    var stack = state.BuildStack();
                    // Example: if color.curves was disabled before and is still in the rebuilt
                    // stack, it is disabled again. A type missing from the new stack is simply
                    // dropped.
                    foreach (var effect in stack.Where(e => previouslyDisabledColorTypes.Contains(e.Type)))
                        effect.Enabled = false;
                    // Color effects always end up after the clip's non-color effects.
                    var replaced = keep;
                    replaced.AddRange(stack);
                    clip.Effects = replaced.Count == 0 ? null : replaced;
                }
            }

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Set or clear the animation track of one clip property. A null/empty batch clears the
    /// track. Rows are [frame, value, interpolation] for scalars (volume/opacity/rotation),
    /// [frame, a, b, interpolation] for pair tracks (position/scale) and
    /// [frame, top, right, bottom, left, interpolation] for crop.
    /// </summary>
    public static EditResult SetKeyframes(ProjectSession session, string clipId, string property, IReadOnlyList<object>? keyframeRows)
    {
        // Lookup, clearing and parsing all run inside one ExecuteWithUndo body.
        return ExecuteWithUndo(session, () =>
        {
            var timeline = session.ActiveTimeline;
            Clip? clip = null;
            Track? track = null;
            // The first track that holds the clip id is the one checked for a lock.
            foreach (var t in timeline.Tracks)
            {
                clip = t.Clips.FirstOrDefault(c => c.Id == clipId);
                if (clip != null) { track = t; break; }
            }
            if (clip == null)
                return EditResult.Fail("Clip not found: " + clipId);
            if (track!.Locked)
                return EditResult.Fail(TrackLockedError);

            // A null or empty batch clears the property's track, and an unknown property name
            // still fails.
            if (keyframeRows == null || keyframeRows.Count == 0)
            {
                // Absent/empty batch clears the track.
                switch (property.ToLowerInvariant())
                {
                    case "volume": clip.VolumeTrack = null; break;
                    case "opacity": clip.OpacityTrack = null; break;
                    case "rotation": clip.RotationTrack = null; break;
                    case "position": clip.PositionTrack = null; break;
                    case "scale": clip.ScaleTrack = null; break;
                    case "crop": clip.CropTrack = null; break;
                    default: return EditResult.Fail("Unknown keyframe property: " + property);
                }
                session.MarkDirty();
                return EditResult.Success();
            }

            // The property name is matched case-insensitively. Example: "Opacity" selects the
            // opacity track.
            switch (property.ToLowerInvariant())
            {
                case "volume":
                    // Rows too short to parse are skipped. A batch made only of such rows gives an
                    // empty track, which is stored as null just like clearing.
                    var volumeTrack = ParseScalarTrack(keyframeRows);
                    clip.VolumeTrack = volumeTrack.Keyframes.Count == 0 ? null : volumeTrack;
                    break;
                case "opacity":
                    var opacityTrack = ParseScalarTrack(keyframeRows);
                    clip.OpacityTrack = opacityTrack.Keyframes.Count == 0 ? null : opacityTrack;
                    break;
                case "rotation":
                    var rotationTrack = ParseScalarTrack(keyframeRows);
                    clip.RotationTrack = rotationTrack.Keyframes.Count == 0 ? null : rotationTrack;
                    break;
                case "position":
                    // Position and scale share the two-value row format [frame, a, b,
                    // interpolation].
                    var positionTrack = ParsePairTrack(keyframeRows);
                    clip.PositionTrack = positionTrack.Keyframes.Count == 0 ? null : positionTrack;
                    break;
                case "scale":
                    var scaleTrack = ParsePairTrack(keyframeRows);
                    clip.ScaleTrack = scaleTrack.Keyframes.Count == 0 ? null : scaleTrack;
                    break;
                case "crop":
                    // Crop rows need four edge values after the frame.
                    var cropTrack = ParseCropTrack(keyframeRows);
                    clip.CropTrack = cropTrack.Keyframes.Count == 0 ? null : cropTrack;
                    break;
                default:
                    return EditResult.Fail("Unknown keyframe property: " + property);
            }

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Accepts boxed int, long, double, float, numeric strings and JsonElement numbers or strings.
    /// Anything else goes to Convert.ToInt32, which may throw.
    /// </summary>
    private static int ParseInt(object raw)
    {
        if (raw is int i) return i;
        if (raw is long l) return (int)l;
        // Math.Round uses banker's rounding by default. Example: 2.5 gives 2 and 3.5 gives 4.
        if (raw is double d) return (int)Math.Round(d);
        if (raw is float f) return (int)Math.Round(f);
        // A string that does not parse as an int falls through to Convert.ToInt32 at the end.
        if (raw is string s && int.TryParse(s, out var parsed)) return parsed;
        if (raw is JsonElement json)
        {
            // JsonElement.GetInt32 throws for a JSON number with a fraction, such as 12.5.
            if (json.ValueKind == JsonValueKind.Number)
                return json.GetInt32();
            if (json.ValueKind == JsonValueKind.String && int.TryParse(json.GetString(), out parsed))
                return parsed;
        }
        return Convert.ToInt32(raw);
    }

    private static double ParseDouble(object raw)
    {
        if (raw is double d) return d;
        if (raw is float f) return f;
        if (raw is int i) return i;
        if (raw is long l) return l;
        // Strings are parsed with the invariant culture, so a dot is the decimal separator
        // whatever the machine's locale.
        if (raw is string s && double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        if (raw is JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.Number)
                return json.GetDouble();
            if (json.ValueKind == JsonValueKind.String && double.TryParse(json.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed))
                return parsed;
        }
        return Convert.ToDouble(raw);
    }

    /// <summary>
    /// Null, and any text other than "linear" or "hold" in any letter case, gives smooth. Example:
    /// "Hold" gives hold and "ease" gives smooth.
    /// </summary>
    private static Interpolation ParseInterpolation(object? raw)
    {
        if (raw == null) return Interpolation.smooth;
        // ToString lets both plain strings and string-like objects be matched by their text.
        var s = raw.ToString()?.ToLowerInvariant();
        if (s == "linear") return Interpolation.linear;
        if (s == "hold") return Interpolation.hold;
        return Interpolation.smooth;
    }

    /// <summary>
    /// Turns one row into an indexable list, so the track parsers can read cells by position
    /// whatever form the JSON binding produced.
    /// </summary>
    private static IReadOnlyList<object> ConvertToReadOnlyList(object rawRow)
    {
        // A row that is already a list is returned as it is, without copying.
        if (rawRow is IReadOnlyList<object> list) return list;
        // JSON arrays are converted cell by cell so the parse helpers get plain CLR values. Cells
        // that are not numbers, strings or booleans stay as JsonElement.
        if (rawRow is JsonElement json && json.ValueKind == JsonValueKind.Array)
        {
            var result = new List<object>();
            foreach (var el in json.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.Number)
                {
                    // Integers that fit in a long stay integral, and other numbers become double.
                    // Example: 30 gives long 30 and 0.5 gives double 0.5.
                    if (el.TryGetInt64(out long l))
                        result.Add(l);
                    else
                        result.Add(el.GetDouble());
                }
                else if (el.ValueKind == JsonValueKind.String)
                    result.Add(el.GetString() ?? "");
                else if (el.ValueKind == JsonValueKind.True)
                    result.Add(true);
                else if (el.ValueKind == JsonValueKind.False)
                    result.Add(false);
                else
                    result.Add(el);
            }
            return result;
        }
        // Any other enumerable row is copied item by item into a list.
        if (rawRow is System.Collections.IEnumerable enumerable)
        {
            var result = new List<object>();
            foreach (var item in enumerable) result.Add(item);
            return result;
        }
        // This exception is not caught here, so it leaves SetKeyframes through ExecuteWithUndo.
        throw new ArgumentException("Keyframe row must be an array/list");
    }

    /// <summary>
    /// Builds a track from [frame, value, interpolation?] rows. Rows with fewer than two cells are
    /// skipped, and each parsed keyframe goes into the track through Upsert.
    /// </summary>
    private static KeyframeTrack<double> ParseScalarTrack(IReadOnlyList<object> rows)
    {
        var track = new KeyframeTrack<double>();
        foreach (var rawRow in rows)
        {
            var row = ConvertToReadOnlyList(rawRow);
            if (row.Count >= 2)
            {
                int frame = ParseInt(row[0]);
                double value = ParseDouble(row[1]);
                // Example: [30, 0.5] gives frame 30, value 0.5 and smooth interpolation, and [30,
                // 0.5, "linear"] gives linear.
                var interp = ParseInterpolation(row.Count > 2 ? row[2] : null);
                track.Upsert(new Keyframe<double> { Frame = frame, Value = value, InterpolationOut = interp });
            }
        }
        return track;
    }

    /// <summary>
    /// Needs at least three cells per row. Example: [0, 100, 200, "linear"] gives frame 0, the pair
    /// (100, 200) and linear interpolation.
    /// </summary>
    private static KeyframeTrack<AnimPair> ParsePairTrack(IReadOnlyList<object> rows)
    {
        var track = new KeyframeTrack<AnimPair>();
        foreach (var rawRow in rows)
        {
            var row = ConvertToReadOnlyList(rawRow);
            if (row.Count >= 3)
            {
                int frame = ParseInt(row[0]);
                double a = ParseDouble(row[1]);
                double b = ParseDouble(row[2]);
                var interp = ParseInterpolation(row.Count > 3 ? row[3] : null);
                track.Upsert(new Keyframe<AnimPair> { Frame = frame, Value = new AnimPair(a, b), InterpolationOut = interp });
            }
        }
        return track;
    }

    /// <summary>
    /// Needs at least five cells per row, with edges in the order top, right, bottom, left, and an
    /// optional sixth cell for interpolation.
    /// </summary>
    private static KeyframeTrack<Crop> ParseCropTrack(IReadOnlyList<object> rows)
    {
        var track = new KeyframeTrack<Crop>();
        foreach (var rawRow in rows)
        {
            var row = ConvertToReadOnlyList(rawRow);
            if (row.Count >= 5)
            {
                int frame = ParseInt(row[0]);
                double top = ParseDouble(row[1]);
                double right = ParseDouble(row[2]);
                double bottom = ParseDouble(row[3]);
                double left = ParseDouble(row[4]);
                var interp = ParseInterpolation(row.Count > 5 ? row[5] : null);
                track.Upsert(new Keyframe<Crop> { Frame = frame, Value = new Crop { Top = top, Right = right, Bottom = bottom, Left = left }, InterpolationOut = interp });
            }
        }
        return track;
    }

    /// <summary>
    /// Validation and the existence check run before ExecuteWithUndo, so a failed or no-op rename
    /// never enters it.
    /// </summary>
    public static EditResult RenameMediaEntry(ProjectSession session, string mediaRef, string newName)
    {
        if (string.IsNullOrWhiteSpace(mediaRef))
            return EditResult.Fail("mediaRef is required");
        if (string.IsNullOrWhiteSpace(newName))
            return EditResult.Fail("newName is required");

        // Existence check up front so the caller gets a clear error.
        var before = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        if (before == null)
            return EditResult.Fail("media not found: " + mediaRef);
        // The comparison is ordinal and case-sensitive against newName as given. Example: "Clip"
        // and "clip" count as different, so the rename goes ahead.
        if (string.Equals(before.Name, newName, StringComparison.Ordinal))
            return EditResult.Success();

        return ExecuteWithUndo(session, () =>
        {
            // The entry is looked up again inside the undo body instead of reusing the one found
            // earlier.
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            if (entry == null)
                return EditResult.Fail("media not found: " + mediaRef);
            // The name is stored with surrounding whitespace trimmed.
            entry.Name = newName.Trim();
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// With force false, the entry is removed only if no clip in any timeline refers to it.
    /// </summary>
    public static EditResult RemoveMediaEntry(ProjectSession session, string mediaRef, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(mediaRef))
            return EditResult.Fail("mediaRef is required");

        // Existence is checked before the usage scan, so a missing id always gets the "not found"
        // error.
        if (session.Manifest.Entries.All(e => e.Id != mediaRef))
            return EditResult.Fail("media not found: " + mediaRef);

        if (!force)
        {
            // The usage scan covers every timeline in the project file, not only the active one,
            // and matches MediaRef ordinally.
            bool inUse = session.ProjectFile.Timelines
                .SelectMany(t => t.Tracks)
                .SelectMany(tr => tr.Clips)
                .Any(c => string.Equals(c.MediaRef, mediaRef, StringComparison.Ordinal));
            if (inUse)
                return EditResult.Fail("media is used by one or more clips; remove those clips first or pass force");
        }

        // Only the removal runs inside ExecuteWithUndo, after all checks have passed.
        return ExecuteWithUndo(session, () =>
        {
            // RemoveAll deletes every manifest entry carrying this id.
            session.Manifest.Entries.RemoveAll(e => e.Id == mediaRef);
            session.MarkDirty();
            return EditResult.Success();
        });
    }
}
