/*
 * Creates and edits text clips on the active timeline of a ProjectSession. Each public batch
 * method checks every input first (frame ranges, track type and lock, clip existence, number
 * ranges, overlaps), then wraps the change in RecordBeforeEdit and MarkDirty, and calls
 * RollbackLastRecord on any failure or exception raised after recording. Every patch path goes
 * through ApplyPatchInPlace, which merges sparse style, transform and animation changes, clears
 * word timings when the content changes, and re-fits the box with FitTransform while rescaling
 * scale and position keyframes. ApplyTextPatchInPlace leaves undo and dirty marking to the caller.
 * A CaptureContentTimings snapshot taken before such edits lets RestoreUnchangedWordTimings
 * afterwards put timings back on clips whose content ended unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Intent-level text clip edits — create/update text clips without re-sending full JSON.
/// </summary>
public static class TextClipCommands
{
    /// <summary>
    /// Create multiple text clips in one mutation. Records one undo entry, marks dirty once.
    /// Returns created ids. Validates all entries before mutating.
    /// </summary>
    public static EditResult AddTexts(
        ProjectSession session,
        IReadOnlyList<TextClipSpec> specs,
        out List<string> createdClipIds)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The out list is assigned before any check, so callers get an empty list on every
        // failure. Nothing is added to it until all validation and overlap checks have passed.
        createdClipIds = new List<string>();
        // Null and empty are both rejected before the session is touched, so no undo entry is
        // recorded.
        if (specs == null || specs.Count == 0)
            return EditResult.Fail("Missing or empty 'entries' array");
        var tl = session.ActiveTimeline;
        // This pass changes no state, and the first bad entry fails the whole call. Lock and type
        // checks run only for entries with an explicit index, because the auto-created track is
        // always a fresh video track.
        for (int i = 0; i < specs.Count; i++)
        {
            var s = specs[i];
            if (s.StartFrame < 0)
                return EditResult.Fail($"entries[{i}]: startFrame must be >= 0 (got {s.StartFrame})");
            // Zero-length ranges are rejected: startFrame 10 with endFrame 10 fails. endFrame is
            // exclusive, since DurationFrames is computed below as end minus start.
            if (s.EndFrame <= s.StartFrame)
                return EditResult.Fail($"entries[{i}]: endFrame ({s.EndFrame}) must be greater than startFrame ({s.StartFrame})");
            if (s.TrackIndex is int ti)
            {
                // With three tracks the message reads "0..2". With no tracks it reads "0..-1", and
                // every explicit index fails.
                if (ti < 0 || ti >= tl.Tracks.Count)
                    return EditResult.Fail($"entries[{i}]: track index {ti} out of range (0..{tl.Tracks.Count - 1})");
                // Any type other than video is rejected here, whatever the message text says.
                if (tl.Tracks[ti].Type != ClipType.video)
                    return EditResult.Fail($"entries[{i}]: track {ti} is an audio track; text requires a video track");
                if (tl.Tracks[ti].Locked)
                    return EditResult.Fail("Track is locked — unlock it before editing.");
            }
        }

        // Either every entry names a track or none does. With 3 entries, 0 or 3 missing indexes
        // pass and 1 or 2 fail.
        int withoutTrack = specs.Count(s => s.TrackIndex == null);
        if (withoutTrack != 0 && withoutTrack != specs.Count)
        {
            return EditResult.Fail(
                $"Mixed trackIndex: {withoutTrack} of {specs.Count} entries omitted trackIndex. Either set it on every entry or omit it on every entry (to auto-create a shared new track).");
        }

        // Recording happens only after the per-entry checks. It must still come before the overlap
        // pass, because the auto track insert below already changes the timeline.
        session.RecordBeforeEdit();
        try
        {
            bool autoCreateTrack = withoutTrack == specs.Count;
            if (autoCreateTrack)
            {
                // The new track goes in at index 0 and shifts every existing track up by one.
                // Because mixed entries were rejected, no explicit index can be invalidated by
                // this shift.
                tl.Tracks.Insert(0, new Track { Type = ClipType.video });
            }

            // GroupBy is deferred, so both foreach loops below enumerate it again and regroup.
            // Groups come out in order of each track's first appearance, and entries keep their
            // original order inside a group.
            var byTrack = specs
                .Select((s, i) => (spec: s, index: i, trackIdx: autoCreateTrack ? 0 : s.TrackIndex!.Value))
                .GroupBy(x => x.trackIdx);

            foreach (var group in byTrack)
            {
                var track = tl.Tracks[group.Key];
                var ordered = group
                    .Select(x => (x.index, x.spec.StartFrame, x.spec.EndFrame))
                    .OrderBy(x => x.StartFrame)
                    .ToList();
                // After sorting by start, comparing neighbours is enough. If entry A overlaps a
                // later entry C, the entry B between them starts before A ends, so the A and B
                // pair already shows the overlap.
                for (int i = 1; i < ordered.Count; i++)
                {
                    // Ranges are half-open. [0,30) followed by [30,60) passes, while [0,30)
                    // followed by [29,60) fails.
                    if (ordered[i].StartFrame < ordered[i - 1].EndFrame)
                    {
                        // This failure comes after RecordBeforeEdit and possibly after the track
                        // insert, so the recorded entry is rolled back before returning.
                        session.RollbackLastRecord();
                        return EditResult.Fail(
                            $"entries[{ordered[i].index}]: overlaps entries[{ordered[i - 1].index}] on track {group.Key}");
                    }
                }
                foreach (var (idx, a, b) in ordered)
                {
                    // Half-open intersection test against clips already on the track. On an
                    // auto-created track there are none. No new clip has been added yet, because
                    // every group passes this check before the adding loop starts.
                    if (track.Clips.Any(c => c.StartFrame < b && a < c.EndFrame))
                    {
                        session.RollbackLastRecord();
                        return EditResult.Fail($"entries[{idx}]: overlaps an existing clip on track {group.Key}");
                    }
                }
            }

            // Clamping to at least 1 keeps FitTransform from dividing by a zero canvas size.
            int canvasW = Math.Max(1, tl.Width);
            int canvasH = Math.Max(1, tl.Height);

            foreach (var group in byTrack)
            {
                foreach (var (spec, _, _) in group)
                {
                    var style = spec.Style;
                    // An explicit transform is used unchanged. Otherwise the box is sized to the
                    // content and centred at 0.5, 0.5.
                    var transform = spec.Transform
                        ?? FitTransform(spec.Content, style, canvasW, canvasH, 0.5, 0.5);
                    var clip = new Clip
                    {
                        MediaRef = "",
                        MediaType = ClipType.text,
                        SourceClipType = ClipType.text,
                        StartFrame = spec.StartFrame,
                        DurationFrames = spec.EndFrame - spec.StartFrame,
                        TextContent = spec.Content,
                        TextStyle = JsonSerializer.SerializeToElement(style, JsonOptions.ForProject),
                        Transform = transform
                    };
                    if (spec.Animation != null)
                    {
                        // Blank presets become "none" and a non-positive perWordFrames becomes 6
                        // before the animation is stored.
                        var normalized = NormalizeNewAnimation(spec.Animation);
                        clip.TextAnimation = JsonSerializer.SerializeToElement(normalized, JsonOptions.ForProject);
                    }
                    var dest = tl.Tracks[group.Key];
                    dest.Clips.Add(clip);
                    // Re-sorting after each add keeps the track's clips ordered by StartFrame,
                    // which the overlap test relies on for existing clips.
                    dest.Clips.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
                    // Ids are appended in group order, so for a multi-track batch they are grouped
                    // by track rather than strictly in entry order.
                    createdClipIds.Add(clip.Id);
                }
            }

            // The session is marked dirty only when every clip was added.
            session.MarkDirty();
            return EditResult.Success();
        }
        catch
        {
            // Any exception after recording discards the undo entry and is then rethrown
            // unchanged.
            session.RollbackLastRecord();
            throw;
        }
    }

    /// <summary>
    /// Apply one patch to the text clips named by <paramref name="clipIds"/> and/or
    /// <paramref name="captionGroupId"/> as a single undo entry. Writes the patched ids into
    /// <paramref name="touchedClipIds"/> and adds a user-facing note to <paramref name="notes"/>
    /// when a content change clears word timings.
    /// </summary>
    public static EditResult UpdateText(
        ProjectSession session,
        IReadOnlyList<string>? clipIds,
        string? captionGroupId,
        TextPatch patch,
        out List<string> touchedClipIds,
        out List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(patch);
        touchedClipIds = new List<string>();
        notes = new List<string>();

        var timeline = session.ActiveTimeline;

        // Copied so appending caption-group matches never modifies the caller's list. A null list
        // becomes empty.
        var ids = new List<string>(clipIds ?? Array.Empty<string>());

        // A blank or whitespace group id is ignored, and only clipIds count.
        if (!string.IsNullOrWhiteSpace(captionGroupId))
        {
            // An empty group set is an error. Ids already in the list come first; newly
            // matched ids append, deduplicated.
            var matched = timeline.Tracks
                .SelectMany(t => t.Clips)
                .Where(c => c.CaptionGroupId == captionGroupId)
                .Select(c => c.Id)
                .ToList();
            if (matched.Count == 0)
                return EditResult.Fail("No caption clips found for captionGroupId: " + captionGroupId);
            // seen starts with the explicit ids, and seen.Add returns false for ids already
            // present. The filter therefore drops matches already listed and repeated matches
            // alike. For example, explicit [a] plus matches [a, b] gives [a, b].
            var seen = new HashSet<string>(ids);
            ids.AddRange(matched.Where(seen.Add));
        }

        // This check runs after the group merge, so a valid captionGroupId alone is enough.
        if (ids.Count == 0)
            return EditResult.Fail("Provide a non-empty 'clipIds' array or a 'captionGroupId'");

        // Patch checks run only after the id checks, so a missing-id error is reported before a
        // bad-number error.
        if (!patch.HasAny)
            return EditResult.Fail("update_text needs at least one text property to apply");
        var numberError = ValidatePatchNumbers(patch, "update_text");
        if (numberError != null)
            return EditResult.Fail(numberError);

        // Every id is resolved before anything is mutated. The first missing, locked or non-text
        // clip fails the whole call with the timeline untouched.
        var resolved = new List<Clip>(ids.Count);
        foreach (var id in ids)
        {
            Track? parent = null;
            Clip? found = null;
            // Linear scan per id, and the first track holding the id wins.
            foreach (var t in timeline.Tracks)
            {
                found = t.Clips.FirstOrDefault(c => c.Id == id);
                if (found != null) { parent = t; break; }
            }
            if (found == null)
                return EditResult.Fail("Clip not found: " + id);
            // parent is always set whenever found is non-null, because both are assigned together
            // in the loop.
            if (parent!.Locked) return EditResult.Fail("Track is locked — unlock it before editing.");
            if (found.MediaType != ClipType.text)
                return EditResult.Fail($"update_text only applies to text clips: {id} is {found.MediaType}");
            resolved.Add(found);
        }

        // A content change on a clip that carries word timings clears them.
        if (patch.HasContent)
        {
            // Mirrors the clearing rule in ApplyPatchInPlace, but counts only clips that actually
            // have timings. For 3 clips where 2 have timings and one of those already equals the
            // new content, affected is 1 and the note says "1 clip".
            int affected = resolved.Count(c =>
                c.WordTimings != null && c.TextContent != patch.Content);
            if (affected > 0)
            {
                notes.Add($"Content change cleared word timings on {affected} clip"
                    + $"{(affected == 1 ? "" : "s")} — karaoke highlighting falls back to plain text there.");
            }
        }

        // Clamping to at least 1 keeps the re-fit math in ApplyPatchInPlace away from zero
        // division.
        int canvasW = Math.Max(1, timeline.Width);
        int canvasH = Math.Max(1, timeline.Height);

        session.RecordBeforeEdit();
        try
        {
            foreach (var clip in resolved)
            {
                // The same patch goes to every clip, but any re-fit uses that clip's own content,
                // stored style and centre.
                ApplyPatchInPlace(clip, patch, canvasW, canvasH);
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
    /// Validate and apply a patch to existing, unlocked text clips. No undo wrapper and no
    /// dirty marking: the caller owns both.
    /// </summary>
    public static EditResult ApplyTextPatchInPlace(
        ProjectSession session,
        IReadOnlyList<string> clipIds,
        TextPatch patch)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (clipIds == null || clipIds.Count == 0)
            return EditResult.Fail("Provide a non-empty 'clipIds' array");
        // Unlike UpdateText, a null patch returns a failure here instead of throwing.
        if (patch == null || !patch.HasAny)
            return EditResult.Fail("update_text needs at least one text property to apply");
        var numberError = ValidatePatchNumbers(patch, "update_text");
        if (numberError != null)
            return EditResult.Fail(numberError);

        var timeline = session.ActiveTimeline;
        var resolved = new List<Clip>(clipIds.Count);
        // The same resolve-before-mutate pass as UpdateText, so a bad id fails with no clip
        // changed. There is no caption-group lookup and no word-timing note.
        foreach (var id in clipIds)
        {
            Track? parent = null;
            Clip? found = null;
            foreach (var t in timeline.Tracks)
            {
                found = t.Clips.FirstOrDefault(c => c.Id == id);
                if (found != null) { parent = t; break; }
            }
            if (found == null)
                return EditResult.Fail("Clip not found: " + id);
            if (parent!.Locked) return EditResult.Fail("Track is locked — unlock it before editing.");
            if (found.MediaType != ClipType.text)
                return EditResult.Fail($"update_text only applies to text clips: {id} is {found.MediaType}");
            resolved.Add(found);
        }

        int canvasW = Math.Max(1, timeline.Width);
        int canvasH = Math.Max(1, timeline.Height);
        // No RecordBeforeEdit or MarkDirty here. The caller must wrap this in its own undo entry
        // and mark the session dirty.
        foreach (var clip in resolved)
            ApplyPatchInPlace(clip, patch, canvasW, canvasH);
        return EditResult.Success();
    }

    /// <summary>
    /// {content, wordTimings} snapshot per text clip id. Missing ids are omitted; each caller
    /// owns the lookup-failure policy.
    /// </summary>
    public static Dictionary<string, (string Content, List<WordTiming>? Timings)> CaptureContentTimings(
        ProjectSession session, IReadOnlyList<string> clipIds)
    {
        // Keys are compared ordinally, matching the lookup in RestoreUnchangedWordTimings.
        var baselines = new Dictionary<string, (string Content, List<WordTiming>? Timings)>(StringComparer.Ordinal);
        foreach (var id in clipIds)
        {
            // Scans all tracks for each id, and the first matching clip wins.
            var clip = session.ActiveTimeline.Tracks
                .SelectMany(t => t.Clips)
                .FirstOrDefault(c => c.Id == id);
            // Missing ids and non-text clips get no entry. A repeated id rewrites the same entry.
            if (clip != null && clip.MediaType == ClipType.text)
                baselines[clip.Id] = (clip.TextContent, clip.WordTimings?.Select(w => w.Clone()).ToList());
        }
        return baselines;
    }

    /// <summary>
    /// Compare each clip's pre-edit content to its final content and restore the snapshotted
    /// word timings when the content is unchanged.
    /// </summary>
    public static void RestoreUnchangedWordTimings(
        ProjectSession session,
        IReadOnlyDictionary<string, (string Content, List<WordTiming>? Timings)> baselines)
    {
        // An empty snapshot skips the full timeline scan.
        if (baselines.Count == 0)
            return;
        foreach (var clip in session.ActiveTimeline.Tracks.SelectMany(t => t.Clips))
        {
            // Timings are restored only when a snapshot exists, it had timings, and the final text
            // matches the snapshot exactly. For example, content edited from "Hi" to "Bye" and
            // back to "Hi" gets its timings back. A snapshot without timings never overwrites the
            // clip.
            if (baselines.TryGetValue(clip.Id, out var baseline)
                && baseline.Timings != null
                && string.Equals(clip.TextContent, baseline.Content, StringComparison.Ordinal))
            {
                // A fresh list of clones is built on each restore, so the clip never shares the
                // snapshot's list.
                clip.WordTimings = baseline.Timings.Select(w => w.Clone()).ToList();
            }
        }
    }

    /// <summary>
    /// Batch of independent per-entry patches. Every entry is validated before any mutation;
    /// the whole batch is one undo entry, rolled back on any failure.
    /// </summary>
    public static EditResult UpdateTextEntries(
        ProjectSession session,
        IReadOnlyList<TextUpdateEntry>? entries,
        out List<string> touchedClipIds,
        out List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(session);
        touchedClipIds = new List<string>();
        notes = new List<string>();

        if (entries == null || entries.Count == 0)
            return EditResult.Fail("Missing or empty 'entries' array");

        var timeline = session.ActiveTimeline;

        // Index every clip once.
        var index = new Dictionary<string, (Clip Clip, Track Track)>(StringComparer.Ordinal);
        // Indexing once makes each entry lookup a dictionary hit instead of a scan over all
        // tracks. TryAdd keeps the first track's clip if an id appears twice.
        foreach (var track in timeline.Tracks)
            foreach (var clip in track.Clips)
                index.TryAdd(clip.Id, (clip, track));

        var resolved = new List<(Clip Clip, TextPatch Patch)>(entries.Count);
        // Two entries for the same clip would apply patches in sequence within one batch, so the
        // second occurrence fails.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int contentTimingsAffected = 0;
        // The checks run in a fixed order per entry, and the first failing entry fails the batch
        // before any clip changes.
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry == null || entry.Patch == null)
                return EditResult.Fail($"entries[{i}]: entry and patch are required");
            if (string.IsNullOrWhiteSpace(entry.ClipId))
                return EditResult.Fail($"entries[{i}]: clipId is required");
            if (!seen.Add(entry.ClipId))
                return EditResult.Fail($"entries[{i}]: duplicate clipId '{entry.ClipId}'");
            if (!entry.Patch.HasAny)
                return EditResult.Fail($"entries[{i}]: needs at least one text property to apply");
            // The path prefix puts the entry index into number errors, for example
            // "entries[2].fontSize must be a positive finite number".
            var numberError = ValidatePatchNumbers(entry.Patch, $"entries[{i}]");
            if (numberError != null)
                return EditResult.Fail(numberError);

            if (!index.TryGetValue(entry.ClipId, out var found))
                return EditResult.Fail($"entries[{i}]: Clip not found: {entry.ClipId}");
            // The locked-track message carries no entry index.
            if (found.Track.Locked)
                return EditResult.Fail("Track is locked — unlock it before editing.");
            if (found.Clip.MediaType != ClipType.text)
                return EditResult.Fail(
                    $"entries[{i}]: update_text only applies to text clips: {entry.ClipId} is {found.Clip.MediaType}");

            // Counted with the same rule as UpdateText: the clip has timings and its current text
            // differs from the patch content.
            if (entry.Patch.HasContent
                && found.Clip.WordTimings != null
                && found.Clip.TextContent != entry.Patch.Content)
                contentTimingsAffected++;

            resolved.Add((found.Clip, entry.Patch));
        }

        if (contentTimingsAffected > 0)
        {
            notes.Add($"Content change cleared word timings on {contentTimingsAffected} clip"
                + $"{(contentTimingsAffected == 1 ? "" : "s")} — karaoke highlighting falls back to plain text there.");
        }

        // Clamped to at least 1 so re-fits never divide by zero.
        int canvasW = Math.Max(1, timeline.Width);
        int canvasH = Math.Max(1, timeline.Height);

        // One undo entry for the whole batch; rolled back on any mid-batch exception.
        session.RecordBeforeEdit();
        try
        {
            foreach (var (clip, patch) in resolved)
            {
                // Each clip gets its own patch. Order follows the entries because duplicates were
                // rejected.
                ApplyPatchInPlace(clip, patch, canvasW, canvasH);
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

    /// <summary>Every patched number finite + layout in range; null when fine.</summary>
    private static string? ValidatePatchNumbers(TextPatch patch, string path)
    {
        // Checks return the first error, so their order decides which problem is reported.
        // IsFinite rejects NaN and both infinities. Centres may be any finite value, including
        // negative or above 1.
        if (patch.CenterX is double cx && !double.IsFinite(cx))
            return path + ".transform.centerX must be a finite number";
        if (patch.CenterY is double cy && !double.IsFinite(cy))
            return path + ".transform.centerY must be a finite number";
        // Width and height must be strictly positive, so 0 fails here while 0.001 passes.
        if (patch.Width is double w && (!double.IsFinite(w) || w <= 0))
            return path + ".transform.width must be a positive finite number";
        if (patch.Height is double h && (!double.IsFinite(h) || h <= 0))
            return path + ".transform.height must be a positive finite number";
        if (patch.Style.FontSize is double fs && (!double.IsFinite(fs) || fs <= 0))
            return path + ".fontSize must be a positive finite number";
        // Blur and outline allow exactly 0. Shadow offsets may be negative as long as they are
        // finite.
        if (patch.Style.ShadowBlur is double sb && (!double.IsFinite(sb) || sb < 0))
            return path + ".shadowBlur must be >= 0";
        if (patch.Style.ShadowOffsetX is double sx && !double.IsFinite(sx))
            return path + ".shadowOffsetX must be a finite number";
        if (patch.Style.ShadowOffsetY is double sy && !double.IsFinite(sy))
            return path + ".shadowOffsetY must be a finite number";
        if (patch.Style.OutlineWidth is double ow && (!double.IsFinite(ow) || ow < 0))
            return path + ".outlineWidth must be >= 0";
        // A null BackgroundLook passes, because ValidateBoxLook returns null for null.
        var lookError = ValidateBoxLook(patch.Style.BackgroundLook, path + ".backgroundLook");
        if (lookError != null)
            return lookError;
        // Both paths into HighlightLook: full-replace payload and patch.highlightLook.
        var highlightLookError = ValidateBoxLook(patch.Animation?.HighlightLook, path + ".highlightLook");
        if (highlightLookError != null)
            return highlightLookError;
        // The last check's result is returned as is: null when that look is absent or valid.
        return ValidateBoxLook(patch.AnimationPatch?.HighlightLook, path + ".highlightLook");
    }

    /// <summary>Box look ranges: roundness [0,1], padding [0,2]; null when fine.</summary>
    private static string? ValidateBoxLook(BoxLook? look, string path)
    {
        if (look == null)
            return null;
        // Bounds are inclusive. Roundness 1 passes and 1.01 fails. Padding 2 passes, and NaN fails
        // because of the IsFinite test.
        if (look.Roundness is double r && (!double.IsFinite(r) || r < 0 || r > 1))
            return path + ".roundness must be between 0 and 1";
        if (look.Padding is double p && (!double.IsFinite(p) || p < 0 || p > 2))
            return path + ".padding must be between 0 and 2";
        return null;
    }

    // ── Patch application ──────────────────────────────────────────────────────────

    /// <summary>
    /// Apply a sparse patch in place.
    /// </summary>
    private static void ApplyPatchInPlace(Clip clip, TextPatch patch, int canvasW, int canvasH)
    {
        // Content or layout-affecting style changes re-fit the box unless a transform is given.
        bool layoutChanged = !patch.HasTransform && (patch.HasContent || patch.Style.AffectsLayout);

        // Setting content equal to the current text keeps word timings. Only an actual change
        // clears them.
        if (patch.HasContent)
        {
            // Content change clears word timings.
            if (clip.TextContent != patch.Content)
                clip.WordTimings = null;
            clip.TextContent = patch.Content;
        }

        TextStyle? workStyle = null;
        // The stored style is also loaded when only content changed, so the re-fit measures with
        // the clip's real font size and weight instead of defaults.
        if (patch.Style.HasAnyField || layoutChanged)
        {
            // An unreadable stored style falls back to defaults.
            workStyle = DeserializeStyle(clip) ?? new TextStyle();
            if (patch.Style.HasAnyField)
            {
                // Style fields are merged into the loaded style. The clip's stored style is
                // rewritten only when the patch carried style fields.
                patch.Style.ApplyTo(workStyle);
                clip.TextStyle = JsonSerializer.SerializeToElement(workStyle, JsonOptions.ForProject);
            }
        }

        if (patch.HasTransform)
        {
            var current = clip.Transform;
            // A new Transform is built from the patch with fallbacks. A patch with only CenterX
            // 0.3 keeps the current CenterY, Width and Height.
            clip.Transform = new Transform
            {
                // Null fields keep the current value.
                CenterX = patch.CenterX ?? current.CenterX,
                CenterY = patch.CenterY ?? current.CenterY,
                Width = patch.Width ?? current.Width,
                Height = patch.Height ?? current.Height,
                // Rotation and flips are kept.
                Rotation = current.Rotation,
                FlipHorizontal = current.FlipHorizontal,
                FlipVertical = current.FlipVertical
            };
        }

        if (patch.SetAnimation)
        {
            // A full payload always replaces Preset. PerWordFrames and Highlight change only when
            // positive or non-null, so a payload with perWordFrames 0 keeps the stored value.
            if (patch.Animation is TextAnimation animFull)
            {
                var existing = DeserializeAnimation(clip) ?? new TextAnimation();
                existing.Preset = animFull.Preset;
                if (animFull.PerWordFrames > 0)
                    existing.PerWordFrames = animFull.PerWordFrames;
                if (animFull.Highlight != null)
                    existing.Highlight = animFull.Highlight;
                MergeHighlightOptions(existing, animFull);
                clip.TextAnimation = JsonSerializer.SerializeToElement(existing, JsonOptions.ForProject);
            }
            else
            {
                // SetAnimation with no Animation removes the clip's animation entirely.
                clip.TextAnimation = null;
            }
        }
        // This runs after the SetAnimation branch and re-reads clip.TextAnimation. When both are
        // present, this patch layers on top of the replaced animation. It never changes Preset.
        if (patch.AnimationPatch is { } animPatch)
        {
            var existing = DeserializeAnimation(clip) ?? new TextAnimation();
            if (animPatch.PerWordFrames > 0)
                existing.PerWordFrames = animPatch.PerWordFrames;
            if (animPatch.Highlight != null)
                existing.Highlight = animPatch.Highlight;
            MergeHighlightOptions(existing, animPatch);
            clip.TextAnimation = JsonSerializer.SerializeToElement(existing, JsonOptions.ForProject);
        }
        // Runs last, so this highlight overrides any highlight set by the two branches above.
        if (patch.HighlightOnly is { } hl)
        {
            // Highlight-only branch: keep the clip's animation, replace just the highlight color.
            var existing = DeserializeAnimation(clip) ?? new TextAnimation();
            existing.Highlight = hl;
            clip.TextAnimation = JsonSerializer.SerializeToElement(existing, JsonOptions.ForProject);
        }

        if (layoutChanged)
        {
            // Re-fit side effects: scale keys scale by new/old size (guarded > 1e-6), position
            // keys keep the centers they had before the re-fit.
            double oldWidth = clip.Transform.Width;
            // Sizes are read before the re-fit. HasTransform is false on this path, so they are
            // the clip's own values.
            double oldHeight = clip.Transform.Height;

            List<(int Frame, double Cx, double Cy)>? oldCenters = null;
            if (clip.PositionTrack is { IsActive: true } posTrack)
            {
                oldCenters = new List<(int, double, double)>(posTrack.Keyframes.Count);
                foreach (var k in posTrack.Keyframes)
                {
                    var (oldW, oldH) = clip.SizeAt(clip.StartFrame + k.Frame);
                    // Each position key is treated as the box's top-left corner, and adding half
                    // the size gives the centre at that keyframe's absolute frame.
                    oldCenters.Add((k.Frame, k.Value.A + oldW / 2, k.Value.B + oldH / 2));
                }
            }

            // The re-fit keeps the current centre. Null content is measured as an empty string.
            var newTransform = FitTransform(
                clip.TextContent ?? "",
                workStyle ?? new TextStyle(),
                canvasW,
                canvasH,
                clip.Transform.CenterX,
                clip.Transform.CenterY);
            // FitTransform sets only centre and size, so rotation and flips are copied back from
            // the old transform.
            newTransform.Rotation = clip.Transform.Rotation;
            newTransform.FlipHorizontal = clip.Transform.FlipHorizontal;
            newTransform.FlipVertical = clip.Transform.FlipVertical;
            clip.Transform = newTransform;

            // Scale keys are multiplied by the new-to-old size ratio. With old width 0.2 and new
            // width 0.3, a key A of 1.0 becomes 1.5. The guard skips near-zero old sizes.
            if (clip.ScaleTrack is { IsActive: true } scaleTrack && oldWidth > 1e-6 && oldHeight > 1e-6)
            {
                double newW = newTransform.Width;
                double newH = newTransform.Height;
                foreach (var key in clip.ScaleTrack.Keyframes)
                {
                    key.Value = new AnimPair(
                        key.Value.A * (newW / oldWidth),
                        key.Value.B * (newH / oldHeight));
                }
            }

            // Keys are paired with the saved centres by list position. Each key is rebuilt from
            // the new size so that its centre stays where it was.
            if (oldCenters != null && clip.PositionTrack is { IsActive: true } newPosTrack)
            {
                for (int i = 0; i < newPosTrack.Keyframes.Count && i < oldCenters.Count; i++)
                {
                    var key = newPosTrack.Keyframes[i];
                    var (_, oldCx, oldCy) = oldCenters[i];
                    var (newW, newH) = clip.SizeAt(clip.StartFrame + key.Frame);
                    // For example, a saved centre of 0.5 with a new width of 0.3 gives A = 0.5 -
                    // 0.15 = 0.35.
                    key.Value = new AnimPair(oldCx - newW / 2, oldCy - newH / 2);
                }
            }
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Parse 3, 6 or 8 hex digits with an optional leading '#'; every char must be a hex
    /// digit, anything else throws.
    /// </summary>
    public static TextStyle.RGBA? ParseHexColor(string? hex)
    {
        // Null or blank input returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        // Surrounding whitespace is trimmed, then every leading '#' is stripped.
        var raw = hex!.Trim().TrimStart('#');

        // Exact 3-digit shorthand (already '#'-stripped): each digit doubles (AABBCC).
        if (raw.Length == 3)
            raw = string.Concat(raw.Select(c => new string(c, 2)));

        // Two digits are read as base 16 and scaled to 0–1. "80" gives 128 / 255, about 0.502.
        static double Channel(string s, int offset) =>
            Convert.ToInt32(s.Substring(offset, 2), 16) / 255.0;

        // Only 6 or 8 hex digits are accepted, in either case. Lengths such as 4, 5 or 7 fall
        // through to the throw.
        if (raw.Length is 6 or 8 && raw.All(Uri.IsHexDigit))
        {
            return new TextStyle.RGBA
            {
                R = Channel(raw, 0),
                G = Channel(raw, 2),
                B = Channel(raw, 4),
                A = raw.Length == 8 ? Channel(raw, 6) : 1.0
            };
        }
        throw new FormatException($"'{hex}' is not a valid hex color (#RGB, #RRGGBB, or #RRGGBBAA)");
    }

    /// <summary>
    /// Format a color as hex: channels clamp to 0–255 and convert with round-half-away-from-zero;
    /// a 255 alpha drops the alpha pair, else #RRGGBBAA. Null gives "".
    /// </summary>
    public static string ToHexColor(TextStyle.RGBA? color)
    {
        // Example: 0.5 × 255 = 127.5, which rounds away from zero to 128. Values outside 0–1 clamp
        // to 0 or 255.
        static int Channel(double v) =>
            Math.Clamp((int)Math.Round(v * 255.0, MidpointRounding.AwayFromZero), 0, 255);
        if (color == null)
            return "";
        short r = (short)Channel(color.R), g = (short)Channel(color.G), b = (short)Channel(color.B), a = (short)Channel(color.A);
        var baseHex = $"#{r:X2}{g:X2}{b:X2}";
        // R = 1, G = 0.5, B = 0 with alpha 1 gives "#FF8000". With alpha 0.5 it gives "#FF800080".
        // Digits are always uppercase.
        return a == 255 ? baseHex : $"{baseHex}{a:X2}";
    }

    /// <summary>
    /// FitTransform — size the text box to the content. The font is scaled by canvas height / 1080,
    /// lines wrap at 90% of the canvas width, and the size is clamped to (0.01..1).
    /// </summary>
    public static Transform FitTransform(
        string content,
        TextStyle style,
        double canvasW,
        double canvasH,
        double centerX,
        double centerY)
    {
        // A 1080-pixel-high canvas gives scale 1 and a 2160-pixel one gives 2. A non-positive
        // height falls back to 1.
        double scale = canvasH > 0 ? canvasH / 1080.0 : 1.0;
        // A non-positive FontScale counts as 1, and the result is never below 1 pixel.
        double fontPx = Math.Max(1, style.FontSize * (style.FontScale <= 0 ? 1.0 : style.FontScale) * scale);
        double charW = fontPx * (style.IsBold ? 0.56 : 0.52);
        double boxPxW = canvasW * 0.9;
        // Example with a 1920×1080 canvas, font size 60, not bold: charW = 31.2, box width 1728,
        // and (int)(1728 / 31.2) gives 55 characters per line.
        int charsPerLine = Math.Max(1, (int)(boxPxW / charW));

        // Estimate wrapped line count for the vertical extent.
        var segments = (content ?? "").Split('\n');
        var lines = new List<string>();
        foreach (var seg in segments)
        {
            // Segments that fit are kept whole, without splitting into words.
            if (seg.Length <= charsPerLine)
            {
                lines.Add(seg);
                continue;
            }
            string cur = "";
            // Greedy wrap on spaces. A single word longer than the limit is never cut and stays
            // alone on an over-long line.
            foreach (var word in seg.Split(' '))
            {
                string candidate = cur.Length == 0 ? word : cur + " " + word;
                if (candidate.Length > charsPerLine && cur.Length > 0)
                {
                    lines.Add(cur);
                    cur = word;
                }
                else
                {
                    cur = candidate;
                }
            }
            lines.Add(cur);
        }
        // Keeps at least one line so that lines.Max below always has an element.
        if (lines.Count == 0) lines.Add("");

        // Width is the longest line times charW, at least one character and at most the wrap box.
        // "Hello world" gives 11 × 31.2 = 343.2 pixels.
        double widthPx = Math.Min(boxPxW, Math.Max(charW, lines.Max(l => l.Length) * charW));
        // Each line counts 1.25 × fontPx, with at least one line. In the example that is 75
        // pixels.
        double heightPx = Math.Max(fontPx * 1.25, lines.Count * fontPx * 1.25);

        // Sizes become canvas fractions clamped to 0.01–1. The example yields width 343.2 / 1920 ≈
        // 0.179 and height 75 / 1080 ≈ 0.069.
        return new Transform
        {
            CenterX = centerX,
            CenterY = centerY,
            Width = Math.Clamp(widthPx / canvasW, 0.01, 1.0),
            Height = Math.Clamp(heightPx / canvasH, 0.01, 1.0)
        };
    }

    /// <summary>
    /// Returns null for a missing or non-object style or for JSON that fails to bind. Callers then
    /// fall back to a default TextStyle.
    /// </summary>
    private static TextStyle? DeserializeStyle(Clip clip)
    {
        if (clip.TextStyle is not { ValueKind: JsonValueKind.Object } el)
            return null;
        try
        {
            return JsonSerializer.Deserialize<TextStyle>(el, JsonOptions.ForProject);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a missing or non-object animation or for JSON that fails to bind, so merges
    /// start from a new TextAnimation.
    /// </summary>
    private static TextAnimation? DeserializeAnimation(Clip clip)
    {
        if (clip.TextAnimation is not { ValueKind: JsonValueKind.Object } el)
            return null;
        try
        {
            return JsonSerializer.Deserialize<TextAnimation>(el, JsonOptions.ForProject);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Normalize an add_texts animation payload: bad preset → "none", perWordFrames <= 0 → 6,
    /// highlight and extension data copied, and the highlight options merged in.
    /// </summary>
    public static TextAnimation NormalizeNewAnimation(TextAnimation source)
    {
        // Only a null or blank preset becomes "none", and any other string passes through.
        // Highlight and ExtensionData go into new instances, so the result shares neither with the
        // source.
        var result = new TextAnimation
        {
            Preset = string.IsNullOrWhiteSpace(source.Preset) ? "none" : source.Preset,
            PerWordFrames = source.PerWordFrames > 0 ? source.PerWordFrames : 6,
            Highlight = source.Highlight is { } h
                ? new TextStyle.RGBA { R = h.R, G = h.G, B = h.B, A = h.A }
                : null,
            ExtensionData = source.ExtensionData == null
                ? null
                : new Dictionary<string, JsonElement>(source.ExtensionData)
        };
        // Merged last, so motion, look and active-text options pass through the same normalisation
        // as patch merges.
        MergeHighlightOptions(result, source);
        return result;
    }

    /// <summary>
    /// Merge the highlight preset options — motion/look/activeText/activeTextColor — from a
    /// source animation into the working one: null means "leave unchanged".
    /// </summary>
    private static void MergeHighlightOptions(TextAnimation current, TextAnimation source)
    {
        // Whatever NormalizeMotion returns, only "slide" is stored, and every other value clears
        // the field to null.
        if (source.HighlightMotion is { } motion)
            current.HighlightMotion = TextAnimation.NormalizeMotion(motion) == "slide" ? "slide" : null;
        // The incoming look is merged onto the stored one through BoxLook.MergeWith rather than
        // replacing it.
        if (source.HighlightLook is { } look)
            current.HighlightLook = BoxLook.MergeWith(current.HighlightLook, look);
        // A normalised value of "base" is stored as null. Any other normalised value is stored as
        // is.
        if (source.ActiveText is { } activeText)
            current.ActiveText = TextAnimation.NormalizeActiveText(activeText) == "base"
                ? null
                : TextAnimation.NormalizeActiveText(activeText);
        // The colour is copied into a new RGBA, so later edits to the source do not reach the
        // clip.
        if (source.ActiveTextColor is { } activeTextColor)
            current.ActiveTextColor = new TextStyle.RGBA
            {
                R = activeTextColor.R,
                G = activeTextColor.G,
                B = activeTextColor.B,
                A = activeTextColor.A
            };
    }
}
