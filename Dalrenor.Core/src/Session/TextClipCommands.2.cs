/*
 * Adds and edits text clips on the session's active timeline. Each public edit checks all of its
 * input first, then calls RecordBeforeEdit, changes the clips and calls MarkDirty. If an exception
 * is thrown after recording, it calls RollbackLastRecord and rethrows. AddTexts sizes new clips
 * with FitTransform. UpdateText and UpdateTextEntries gather their target clips and pass each one
 * to ApplyPatchInPlace, which can refit the clip's size around its current centre and move its
 * position and scale keyframes to match. Style and animation are kept on the clip as JsonElement
 * and converted with JsonOptions.ForProject; the hex helpers convert colours to and from strings.
 */
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static class TextClipCommands
{
    /// <summary>
    /// Input errors found in the first loop return Fail before anything is recorded. createdClipIds
    /// is always a fresh list and is filled only as clips are added.
    /// </summary>
    public static EditResult AddTexts(
        ProjectSession session, IReadOnlyList<TextClipSpec> specs,
        out List<string>? createdClipIds)
    {
        ArgumentNullException.ThrowIfNull(session);
        createdClipIds = new List<string>();
        // A null list gets the same failure as an empty one.
        if (specs is null || specs.Count == 0) return EditResult.Fail("Missing or empty 'entries' array");
        var timeline = session.ActiveTimeline;

        // ── Validate every spec before touching state ───────────────────────
        for (int i = 0; i < specs.Count; i++)
        {
            var s = specs[i];
            if (s.StartFrame < 0) return EditResult.Fail($"entries[{i}]: startFrame must be >= 0 (got {s.StartFrame})");
            if (s.EndFrame <= s.StartFrame)
                return EditResult.Fail($"entries[{i}]: endFrame ({s.EndFrame}) must be greater than startFrame ({s.StartFrame})");
            // Only entries with an explicit track index are checked against the current tracks
            // here. The locked-track message does not name the entry.
            if (s.TrackIndex is int t)
            {
                if (t < 0 || t >= timeline.Tracks.Count)
                    return EditResult.Fail($"entries[{i}]: track index {t} out of range (0..{timeline.Tracks.Count - 1})");
                if (timeline.Tracks[t].Type != ClipType.video)
                    return EditResult.Fail($"entries[{i}]: track {t} is an audio track; text requires a video track");
                if (timeline.Tracks[t].Locked) return EditResult.Fail("Track is locked — unlock it before editing.");
            }
        }
        // The batch must be all-or-nothing on trackIndex. For example, 3 specs with 1 missing its
        // index fail with "1 of 3".
        int omitted = specs.Count(s => s.TrackIndex is null);
        if (omitted != 0 && omitted != specs.Count)
            return EditResult.Fail($"Mixed trackIndex: {omitted} of {specs.Count} entries omitted trackIndex. Either set it on every entry or omit it on every entry (to auto-create a shared new track).");

        // The record is taken before the shared track is inserted, so the overlap failures below,
        // which call RollbackLastRecord, pair with this record.
        session.RecordBeforeEdit();
        try
        {
            bool autoCreate = omitted == specs.Count;
            // The new track goes in at index 0, which shifts every existing track index up by one.
            // That is harmless here because auto-create only happens when no spec carries an
            // index.
            if (autoCreate) timeline.Tracks.Insert(0, new Track { Type = ClipType.video });

            // This is a deferred query, so it is evaluated twice, once for the checks and once for
            // the inserts. Index keeps each spec's input position for error messages. GroupBy
            // keeps the order in which each track first appears.
            var byTrack = specs.Select((s, i) => (Spec: s, Index: i, Track: autoCreate ? 0 : s.TrackIndex!.Value))
                               .GroupBy(x => x.Track);

            // ── Per-track checks: within-batch overlap + overlap with existing clips ─
            foreach (var group in byTrack)
            {
                var track = timeline.Tracks[group.Key];
                // Sorting by start frame means only neighbouring spans need comparing. With
                // half-open ranges, [0,10) and [5,12) fail because 5 < 10, while [0,10) and
                // [10,20) only touch and pass.
                var spans = group.Select(x => (x.Index, x.Spec.StartFrame, x.Spec.EndFrame))
                                 .OrderBy(x => x.StartFrame).ToList();
                for (int i = 1; i < spans.Count; i++)
                    if (spans[i].StartFrame < spans[i - 1].EndFrame)
                    {
                        session.RollbackLastRecord();
                        return EditResult.Fail($"entries[{spans[i].Index}]: overlaps entries[{spans[i - 1].Index}] on track {group.Key}");
                    }
                foreach (var span in spans)
                    if (track.Clips.Any(c => c.StartFrame < span.EndFrame && span.StartFrame < c.EndFrame))
                    {
                        session.RollbackLastRecord();
                        return EditResult.Fail($"entries[{span.Index}]: overlaps an existing clip on track {group.Key}");
                    }
            }

            // Both sizes are clamped to at least 1, so FitTransform never divides by zero.
            int canvasW = Math.Max(1, timeline.Width), canvasH = Math.Max(1, timeline.Height);
            foreach (var group in byTrack)
            {
                var track = timeline.Tracks[group.Key];
                foreach (var (spec, _, _) in group)
                {
                    // Duration is end minus start, so 30..90 gives 60 frames. Without an explicit
                    // transform, the clip is fitted around centre (0.5, 0.5).
                    var clip = new Clip
                    {
                        MediaRef = "", MediaType = ClipType.text, SourceClipType = ClipType.text,
                        StartFrame = spec.StartFrame, DurationFrames = spec.EndFrame - spec.StartFrame,
                        TextContent = spec.Content,
                        TextStyle = JsonSerializer.SerializeToElement(spec.Style, JsonOptions.ForProject),
                        Transform = spec.Transform ?? FitTransform(spec.Content, spec.Style, canvasW, canvasH, 0.5, 0.5),
                    };
                    if (spec.Animation is not null)
                        clip.TextAnimation = JsonSerializer.SerializeToElement(spec.Animation, JsonOptions.ForProject);
                    track.Clips.Add(clip);
                    // Re-sorting after each add keeps the track's clip list ordered by start
                    // frame.
                    track.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
                    // Ids are collected group by group. With an auto-created track, there is one
                    // group, so they follow input order.
                    createdClipIds.Add(clip.Id);
                }
            }
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            // A failure partway through inserting undoes the record and passes the exception on.
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>
    /// Applies one patch to every clip named in clipIds and/or in the caption group. touchedClipIds
    /// and notes are always fresh lists.
    /// </summary>
    public static EditResult UpdateText(
        ProjectSession session, IReadOnlyList<string>? clipIds, string? captionGroupId, TextPatch patch,
        out List<string>? touchedClipIds, out List<string>? notes)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(patch);
        touchedClipIds = new List<string>();
        notes = new List<string>();
        var timeline = session.ActiveTimeline;

        // Copies the ids so that appending group ids never changes the caller's list.
        var ids = new List<string>(clipIds ?? []);
        if (!string.IsNullOrWhiteSpace(captionGroupId))
        {
            // The group lookup covers every track. Lock and media-type checks happen later, once
            // per id.
            var groupIds = timeline.Tracks.SelectMany(t => t.Clips)
                .Where(c => c.CaptionGroupId == captionGroupId).Select(c => c.Id).ToList();
            if (groupIds.Count == 0) return EditResult.Fail("No caption clips found for captionGroupId: " + captionGroupId);
            var seen = new HashSet<string>(ids);
            // seen.Add acts as a filter: it adds only the group ids that are not already in the
            // list, including repeats within the group itself.
            ids.AddRange(groupIds.Where(seen.Add));
        }
        if (ids.Count == 0) return EditResult.Fail("Provide a non-empty 'clipIds' array or a 'captionGroupId'");
        if (!patch.HasAny) return EditResult.Fail("update_text needs at least one text property to apply");
        // Non-finite numbers are rejected before any clip is looked up.
        if (ValidatePatchNumbers(patch, "patch") is { } numberBad) return EditResult.Fail(numberBad);

        var targets = new List<Clip>(ids.Count);
        foreach (var id in ids)
        {
            // Each id is a linear scan over all tracks, and the first matching clip wins.
            Track? owner = null;
            Clip? found = null;
            foreach (var track in timeline.Tracks)
            {
                found = track.Clips.FirstOrDefault(c => c.Id == id);
                if (found is not null) { owner = track; break; }
            }
            if (found is null) return EditResult.Fail("Clip not found: " + id);
            if (owner!.Locked) return EditResult.Fail("Track is locked — unlock it before editing.");
            if (found.MediaType != ClipType.text)
                return EditResult.Fail($"update_text only applies to text clips: {id} is {found.MediaType}");
            targets.Add(found);
        }

        if (patch.HasContent)
        {
            // Counts clips whose text will actually change and that have word timings. This
            // matches the condition under which ApplyPatchInPlace clears them, and it is measured
            // before the edit.
            int torn = targets.Count(c => c.WordTimings is not null && c.TextContent != patch.Content);
            if (torn > 0) notes.Add($"Content change cleared word timings on {torn} clip{(torn == 1 ? "" : "s")} — karaoke highlighting falls back to plain text there.");
        }

        // The canvas size is clamped to at least 1 for FitTransform during refits.
        int cw = Math.Max(1, timeline.Width), ch = Math.Max(1, timeline.Height);
        // Recording only after validation means a rejected request leaves no undo entry.
        session.RecordBeforeEdit();
        try
        {
            foreach (var clip in targets)
            {
                ApplyPatchInPlace(clip, patch, cw, ch);
                touchedClipIds.Add(clip.Id);
            }
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>
    /// Each entry carries its own patch, so different clips can receive different edits in one
    /// recorded step.
    /// </summary>
    public static EditResult UpdateTextEntries(
        ProjectSession session, IReadOnlyList<TextUpdateEntry>? entries,
        out List<string>? touchedClipIds, out List<string>? notes)
    {
        ArgumentNullException.ThrowIfNull(session);
        touchedClipIds = new List<string>();
        notes = new List<string>();
        if (entries is null || entries.Count == 0) return EditResult.Fail("Missing or empty 'entries' array");
        var timeline = session.ActiveTimeline;

        // clipId → (clip, owning track), one lookup pass over the timeline
        var index = new Dictionary<string, (Clip Clip, Track Track)>(StringComparer.Ordinal);
        // If the same id appears on more than one track, TryAdd keeps the first one in track
        // order, as UpdateText's scan does.
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
                index.TryAdd(clip.Id, (clip, track));

        // ── Validate every entry before touching state ──────────────────────
        var targets = new List<(Clip Clip, TextPatch Patch)>(entries.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int torn = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry is null || entry.Patch is null) return EditResult.Fail($"entries[{i}]: entry and patch are required");
            if (string.IsNullOrWhiteSpace(entry.ClipId)) return EditResult.Fail($"entries[{i}]: clipId is required");
            // A clip may appear only once, so that two patches never compete for the same clip.
            if (!seen.Add(entry.ClipId)) return EditResult.Fail($"entries[{i}]: duplicate clipId '{entry.ClipId}'");
            if (!entry.Patch.HasAny) return EditResult.Fail($"entries[{i}]: needs at least one text property to apply");
            // The path prefix places the error, e.g. "entries[2].fontSize must be a positive
            // finite number".
            if (ValidatePatchNumbers(entry.Patch, $"entries[{i}]") is { } numberBad) return EditResult.Fail(numberBad);
            if (!index.TryGetValue(entry.ClipId, out var found)) return EditResult.Fail($"entries[{i}]: Clip not found: {entry.ClipId}");
            if (found.Track.Locked) return EditResult.Fail("Track is locked — unlock it before editing.");
            if (found.Clip.MediaType != ClipType.text)
                return EditResult.Fail($"entries[{i}]: update_text only applies to text clips: {entry.ClipId} is {found.Clip.MediaType}");
            // The torn count uses the same condition as the word-timing reset in
            // ApplyPatchInPlace, checked against each clip's current text.
            if (entry.Patch.HasContent && found.Clip.WordTimings is not null && found.Clip.TextContent != entry.Patch.Content) torn++;
            targets.Add((found.Clip, entry.Patch));
        }
        if (torn > 0) notes.Add($"Content change cleared word timings on {torn} clip{(torn == 1 ? "" : "s")} — karaoke highlighting falls back to plain text there.");

        // As in UpdateText, every entry is validated before the record is taken.
        int cw = Math.Max(1, timeline.Width), ch = Math.Max(1, timeline.Height);
        session.RecordBeforeEdit();
        try
        {
            foreach (var (clip, patch) in targets)
            {
                ApplyPatchInPlace(clip, patch, cw, ch);
                touchedClipIds.Add(clip.Id);
            }
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>Finite / positive check on every numeric a patch can carry. NaN must never reach a transform or style.</summary>
    private static string? ValidatePatchNumbers(TextPatch patch, string path)
    {
        // Returns the first failing field's message, or null when every present number passes.
        // Width, height and fontSize must be above zero; shadowBlur may be zero; centres and
        // offsets only need to be finite.
        if (patch.CenterX is { } cx && !double.IsFinite(cx)) return path + ".transform.centerX must be a finite number";
        if (patch.CenterY is { } cy && !double.IsFinite(cy)) return path + ".transform.centerY must be a finite number";
        if (patch.Width is { } w && (!double.IsFinite(w) || w <= 0)) return path + ".transform.width must be a positive finite number";
        if (patch.Height is { } hh && (!double.IsFinite(hh) || hh <= 0)) return path + ".transform.height must be a positive finite number";
        if (patch.Style.FontSize is { } fs && (!double.IsFinite(fs) || fs <= 0)) return path + ".fontSize must be a positive finite number";
        if (patch.Style.ShadowBlur is { } sb && (!double.IsFinite(sb) || sb < 0)) return path + ".shadowBlur must be >= 0";
        if (patch.Style.ShadowOffsetX is { } sox && !double.IsFinite(sox)) return path + ".shadowOffsetX must be a finite number";
        if (patch.Style.ShadowOffsetY is { } soy && !double.IsFinite(soy)) return path + ".shadowOffsetY must be a finite number";
        return null;
    }

    /// <summary>
    /// Steps run in a fixed order: content, style, explicit transform, animation, highlight, then
    /// refit. The refit reads the style resolved earlier and the already updated text.
    /// </summary>
    private static void ApplyPatchInPlace(Clip clip, TextPatch patch, int canvasW, int canvasH)
    {
        // Content and layout-affecting style edits behave as centre-preserving refits: the author
        // isn't moving the clip, so only the size adapts. An explicit transform in the patch wins and
        // keeps the fit out of the way.
        bool refit = !patch.HasTransform && (patch.HasContent || patch.Style.AffectsLayout);

        // For example, changing the text or a layout-affecting style without giving a transform
        // triggers a refit. A patch that also sets width makes refit false, even though only one
        // field is given.
        if (patch.HasContent)
        {
            // Stale word timings no longer match the new string — drop them rather than let the
            // renderer index out of step.
            if (clip.TextContent != patch.Content) clip.WordTimings = null;
            clip.TextContent = patch.Content;
        }

        // The style is parsed when the patch changes it or a refit needs its font metrics. If the
        // stored JSON is missing or unreadable, defaults are used, and a style edit then saves
        // defaults plus the patch.
        TextStyle? tstyle = null;
        if (patch.Style.HasAnyField || refit)
        {
            tstyle = DeserializeStyle(clip) ?? new TextStyle();
            if (patch.Style.HasAnyField)
            {
                patch.Style.ApplyTo(tstyle);
                clip.TextStyle = JsonSerializer.SerializeToElement(tstyle, JsonOptions.ForProject);
            }
        }

        // Explicit fields override the current transform one by one. Rotation and flips are always
        // carried over.
        if (patch.HasTransform)
        {
            var cur = clip.Transform;
            clip.Transform = new Transform
            {
                CenterX = patch.CenterX ?? cur.CenterX, CenterY = patch.CenterY ?? cur.CenterY,
                Width = patch.Width ?? cur.Width, Height = patch.Height ?? cur.Height,
                Rotation = cur.Rotation, FlipHorizontal = cur.FlipHorizontal, FlipVertical = cur.FlipVertical,
            };
        }

        // With SetAnimation and a null Animation, the animation is removed. Otherwise Preset is
        // always overwritten, PerWordFrames only when positive, and Highlight only when given.
        if (patch.SetAnimation)
        {
            if (patch.Animation is { } op)
            {
                var an = DeserializeAnimation(clip) ?? new TextAnimation();
                an.Preset = op.Preset;
                if (op.PerWordFrames > 0) an.PerWordFrames = op.PerWordFrames;
                if (op.Highlight is not null) an.Highlight = op.Highlight;
                clip.TextAnimation = JsonSerializer.SerializeToElement(an, JsonOptions.ForProject);
            }
            else clip.TextAnimation = null;
        }

        // Highlight-only edit: merged into the existing animation through the same TextAnimation
        // round-trip so the model stays the single writer.
        if (patch.HighlightOnly is not null)
        {
            // This runs after the SetAnimation step, so a HighlightOnly value overrides any
            // highlight set by the same patch.
            var an = DeserializeAnimation(clip) ?? new TextAnimation();
            an.Highlight = patch.HighlightOnly;
            clip.TextAnimation = JsonSerializer.SerializeToElement(an, JsonOptions.ForProject);
        }

        // ── Refit ───────────────────────────────────────────────────────────
        // Capture keyframe centres BEFORE the new fit: position keys are stored as top-left corners
        // (position = centre − size/2), so every key must be re-anchored against the new size; scale
        // keys hold ratios against the old rest box, so they rescale too.
        if (refit)
        {
            // The old size is captured before the transform is replaced; the scale ratios below
            // need it.
            double oldW = clip.Transform.Width, oldH = clip.Transform.Height;

            var posDes = new List<(int Frame, double PX, double PY)>();
            var posTrack = clip.PositionTrack;
            if (posTrack is { IsActive: true })
                foreach (var k in posTrack.Keyframes)
                {
                    // Key frames are relative to the clip start, so the size is read at the
                    // absolute frame. Turning the stored top-left into a centre: A = 100 with
                    // width 200 gives centre 200.
                    var (kw, kh) = clip.SizeAt(clip.StartFrame + k.Frame);
                    posDes.Add((k.Frame, k.Value.A + kw / 2.0, k.Value.B + kh / 2.0));
                }

            // Despite its name, this holds the clip's text, with null treated as empty.
            var fitStyle = clip.TextContent ?? "";
            // Fits around the current centre, so the clip stays where it is and only its size
            // changes.
            var newT = FitTransform(fitStyle, tstyle ?? new TextStyle(), canvasW, canvasH, clip.Transform.CenterX, clip.Transform.CenterY);
            newT.Rotation = clip.Transform.Rotation;
            newT.FlipHorizontal = clip.Transform.FlipHorizontal;
            newT.FlipVertical = clip.Transform.FlipVertical;
            clip.Transform = newT;

            // Scale keyframe ratios describe proportions of the OLD rest box; rescale onto the new one.
            var scaleTrack = clip.ScaleTrack;
            // Skipped when the old size is effectively zero, since the ratio would blow up.
            if (scaleTrack is { IsActive: true } && oldW > 1e-6 && oldH > 1e-6)
            {
                // Example: old width 0.2 and new width 0.3 give sx = 1.5, so a scale key of 1.0
                // becomes 1.5.
                double sx = newT.Width / oldW, sy = newT.Height / oldH;
                foreach (var k in clip.ScaleTrack.Keyframes)
                    k.Value = new AnimPair(k.Value.A * sx, k.Value.B * sy);
            }

            // This runs after the scale keys are rescaled, so SizeAt reflects both the new rest
            // box and the new ratios. Keys and saved centres are paired by position in the same
            // list.
            if (posTrack is { IsActive: true })
                for (int i = 0; i < posTrack.Keyframes.Count && i < posDes.Count; i++)
                {
                    var k = posTrack.Keyframes[i];
                    var (_, dx, dy) = posDes[i];
                    var (kw, kh) = clip.SizeAt(clip.StartFrame + k.Frame);
                    // Example: a saved centre of 200 with a new width of 300 gives A = 50.
                    k.Value = new AnimPair(dx - kw / 2.0, dy - kh / 2.0);
                }
        }
    }

    /// <summary>Parses "#RRGGBB", "#RRGGBBAA", or 3-char shorthand into a normalised RGBA. Throws FormatException on a malformed string.</summary>
    public static TextStyle.RGBA? ParseHexColor(string? hex)
    {
        // Null or blank input returns null instead of throwing. Three-digit input is doubled, so
        // "abc" becomes "aabbcc"; four-digit input is not expanded and fails the length test.
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var s = hex.Trim().TrimStart('#');
        if (s.Length == 3) s = string.Concat(s.Select(c => new string(c, 2))); // #RGB shorthand
        if ((s.Length is not (6 or 8) || !s.All(Uri.IsHexDigit)))
            throw new FormatException("'" + hex + "' is not a valid hex color (#RGB, #RRGGBB, or #RRGGBBAA)");
        // Each two-digit pair becomes a fraction: "FF" gives 1.0, "80" gives 128/255 ≈ 0.502.
        // Alpha defaults to 1.0 for six-digit input.
        double Channel(int offset) => Convert.ToInt32(s.Substring(offset, 2), 16) / 255.0;
        return new TextStyle.RGBA { R = Channel(0), G = Channel(2), B = Channel(4), A = s.Length == 8 ? Channel(6) : 1.0 };
    }

    /// <summary>Serialises an RGBA back to "#RRGGBBAA" (alpha omitted when fully opaque).</summary>
    public static string ToHexColor(TextStyle.RGBA? color)
    {
        // A null colour gives an empty string, not a colour.
        if (color is null) return "";
        // Rounds half away from zero and then clamps, so out-of-range channels saturate. 0.502
        // becomes 128.01, rounds to 128, and is written "80".
        int Channel(double v) => Math.Clamp((int)Math.Round(v * 255.0, MidpointRounding.AwayFromZero), 0, 255);
        var rgb = $"#{Channel(color.R):X2}{Channel(color.G):X2}{Channel(color.B):X2}";
        // Alpha is written only when it rounds below 255, so opaque colours come back as six
        // digits.
        return Channel(color.A) == 255 ? rgb : rgb + $"{Channel(color.A):X2}";
    }

    /// <summary>
    /// Estimated clip rect that fits <paramref name="content"/> on the canvas: character width and line
    /// height scale with the style's font size and the resolution proxy (canvas height / 1080), clamped
    /// to keep the text clip inside the canvas. Deterministic (no font metrics) and slightly generous so
    /// wrapped text stays inside.
    /// </summary>
    public static Transform FitTransform(string content, TextStyle style, double canvasW, double canvasH, double centerX, double centerY)
    {
        // A 2160-pixel-high canvas gives scale 2.0. A non-positive height falls back to 1.0.
        double scale = canvasH > 0 ? canvasH / 1080.0 : 1.0;
        // A FontScale of zero or less is treated as 1. Font size 48 at scale 2.0 gives 96 px.
        double fontPx = Math.Max(1, style.FontSize * (style.FontScale <= 0 ? 1 : style.FontScale) * scale);
        // At 96 px, a regular character is 49.92 px wide and a bold one 53.76 px.
        double charW = fontPx * (style.IsBold ? 0.56 : 0.52);

        // On a 3840-wide canvas, maxW is 3456 and wrapAt is 69 characters.
        double maxW = canvasW * 0.9;
        int wrapAt = Math.Max(1, (int)(maxW / charW));
        var lines = new List<string>();
        foreach (var raw in (content ?? "").Split('\n'))
        {
            // Lines within the limit are kept as they are. Longer lines are wrapped greedily at
            // spaces, and a single word longer than wrapAt stays on its own line unbroken.
            if (raw.Length <= wrapAt) { lines.Add(raw); continue; }
            var cur = "";
            foreach (var word in raw.Split(' '))
            {
                var trial = cur.Length == 0 ? word : cur + " " + word;
                if (trial.Length > wrapAt && cur.Length > 0) { lines.Add(cur); cur = word; }
                else cur = trial;
            }
            lines.Add(cur);
        }
        if (lines.Count == 0) lines.Add("");

        // Width comes from the longest line, at least one character wide and at most maxW. Height
        // uses a 1.25 line spacing, so 3 lines at 96 px give 360 px.
        double textW = Math.Min(maxW, Math.Max(charW, lines.Max(l => l.Length) * charW));
        double textH = Math.Max(fontPx * 1.25, lines.Count * fontPx * 1.25);
        return new Transform
        {
            CenterX = centerX, CenterY = centerY,
            Width = Math.Clamp(textW / canvasW, 0.01, 1.0),
            Height = Math.Clamp(textH / canvasH, 0.01, 1.0),
        };
    }

    /// <summary>
    /// Returns null when there is no stored object or it fails to parse, so callers fall back to a
    /// default TextStyle.
    /// </summary>
    private static TextStyle? DeserializeStyle(Clip clip)
    {
        if (clip.TextStyle is not { ValueKind: JsonValueKind.Object } el) return null;
        try { return JsonSerializer.Deserialize<TextStyle>(el, JsonOptions.ForProject); }
        catch (JsonException) { return null; }
    }

    private static TextAnimation? DeserializeAnimation(Clip clip)
    {
        // Same fallback as for styles: callers start from a new TextAnimation and overwrite the
        // stored one.
        if (clip.TextAnimation is not { ValueKind: JsonValueKind.Object } el) return null;
        try { return JsonSerializer.Deserialize<TextAnimation>(el, JsonOptions.ForProject); }
        catch (JsonException) { return null; }
    }
}
