/*
 * Implements three editing tools: one proposes a centered crop for an aspect ratio, one turns a
 * denoise effect on or off for audio clips, and one ducks a background track under a voice track.
 * Each handler reads its JsonObject arguments, resolves the current session with GetSession and
 * reports bad input by throwing InvalidOperationException. Before the mutating paths edit, they
 * take a snapshot of the active timeline and pass it to GetMutationResult with the ids they
 * changed. Denoise and ducking bracket their edits with RecordBeforeEdit and RollbackLastRecord,
 * so each call yields one undo record or no change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Audio;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // -- Suggestion / enhancement tools ------------------------------------

    private static object? SuggestCrop(JsonObject args)
    {
        var session = GetSession();
        var clipId = args["clipId"]?.GetValue<string>()
            ?? throw new InvalidOperationException("suggest_crop: clipId is required");
        var clip = FindClip(session, clipId)
            ?? throw new InvalidOperationException($"Clip not found: {clipId}");

        // Without targetAspect the timeline's own width/height ratio is used, and 16:9 if the
        // timeline height is zero.
        double target = args["targetAspect"]?.GetValue<double>()
            ?? (session.ActiveTimeline.Height > 0
                ? (double)session.ActiveTimeline.Width / session.ActiveTimeline.Height
                : 16.0 / 9.0);
        if (target <= 0)
            throw new InvalidOperationException("suggest_crop: targetAspect must be > 0");

        // The crop is normalized (0-1); the source aspect sizes the crop window.
        var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == clip.MediaRef);
        // The 16:9 fallback applies when the clip has no manifest entry or its source width or
        // height is missing or not positive.
        double source = 16.0 / 9.0;
        if (entry?.SourceWidth is int w && entry.SourceHeight is int h && w > 0 && h > 0)
            source = (double)w / h;

        // Largest centered window of exactly targetAspect that fits in the
        // source rectangle. Wider-than-target source crops left/right;
        // taller-than-target sources crop top/bottom.
        var crop = new Crop();
        // Example: a 16:9 source (about 1.778) cropped to a square target of 1 gives visibleW = 1
        // / 1.778 = 0.5625, so each side is inset by (1 - 0.5625) / 2 = 0.21875. When the two
        // aspects are equal, neither branch runs and no inset is set.
        if (source > target)
        {
            double visibleW = target / source;
            double inset = (1 - visibleW) / 2;
            crop.Left = inset;
            crop.Right = inset;
        }
        else if (source < target)
        {
            // Example: a 9:16 source (0.5625) with a 16:9 target gives visibleH = 0.5625 / 1.778 ≈
            // 0.316, so top and bottom are each inset by about 0.342.
            double visibleH = source / target;
            double inset = (1 - visibleH) / 2;
            crop.Top = inset;
            crop.Bottom = inset;
        }

        // Apply defaults to false, so the tool only reports the proposed crop and leaves the clip
        // untouched.
        bool apply = args["apply"]?.GetValue<bool>() ?? false;
        if (apply)
        {
            var snap = TakeTimelineSnapshot(session.ActiveTimeline);
            // Only the crop is passed by name. A failed result is turned into an exception, and
            // its Error text is used when present.
            var result = Dalrenor.Core.Session.EditCommands.SetClipProperties(
                session, new[] { clipId }, null, null, null, null, null, null, null, null,
                crop: crop);
            if (!result.Ok)
                throw new InvalidOperationException(result.Error ?? "suggest_crop apply failed");
            return GetMutationResult(session, snap, new List<string> { clipId },
                new Dictionary<string, object?>
                {
                    ["crop"] = new { left = crop.Left, top = crop.Top, right = crop.Right, bottom = crop.Bottom },
                    ["targetAspect"] = target,
                    ["applied"] = true,
                }, null);
        }

        return new { status = "success", clipId, targetAspect = target, applied = false,
            crop = new { left = crop.Left, top = crop.Top, right = crop.Right, bottom = crop.Bottom },
            note = "Pass apply:true to write crop on the clip." };
    }

    private static object? DenoiseAudio(JsonObject args)
    {
        var session = GetSession();
        // An empty or absent clipIds list is refused before any undo record is opened.
        var clipIds = ParseStringArray(args["clipIds"]);
        if (clipIds.Count == 0)
            throw new InvalidOperationException("denoise_audio: clipIds is required");

        bool enabled = args["enabled"]?.GetValue<bool>() ?? true;
        double strength = args["strength"]?.GetValue<double>() ?? 0.6;
        // Strength is clamped to the 0-1 range, so 1.5 becomes 1 and -0.2 becomes 0. The clamped
        // value is both stored and reported.
        strength = Math.Clamp(strength, 0, 1);

        var snap = TakeTimelineSnapshot(session.ActiveTimeline);
        var processed = new List<string>();
        var notes = enabled
            ? new List<string>
            {
                "Denoise is applied by the shared Windows decoded-audio path for preview and export. " +
                "It uses deterministic 48 kHz PCM noise-floor reduction, not the optional macOS speech model."
            }
            : new List<string> { "Denoise is disabled; preview and export use dry decoded audio." };

        // One undo record per call; a failure on any clip rolls it back.
        session.RecordBeforeEdit();
        try
        {
            foreach (var clipId in clipIds)
            {
                var clip = FindClip(session, clipId)
                    ?? throw new InvalidOperationException($"Clip not found: {clipId}");
                // Clip lookup and the type check run inside the loop, so a missing or non-audio
                // clip later in the list also undoes the edits already made to earlier clips.
                if (clip.MediaType != ClipType.audio)
                    throw new InvalidOperationException(
                        $"Clip {clipId} is a {clip.MediaType} clip; denoise_audio needs an audio clip.");

                // A clip with null Effects gets a fresh list, but that list is attached to the
                // clip only when a denoise effect is actually added.
                var effects = clip.Effects ?? new List<Effect>();
                // Only the first audio.denoise entry is looked at, so repeated calls update it in
                // place instead of adding duplicates.
                var existing = effects.FirstOrDefault(e => e.Type == "audio.denoise");
                if (enabled)
                {
                    if (existing == null)
                    {
                        effects.Add(new Effect
                        {
                            Type = "audio.denoise",
                            Enabled = true,
                            Params = new Dictionary<string, EffectParam>
                            {
                                ["amount"] = new EffectParam { Value = strength }
                            }
                        });
                        clip.Effects = effects;
                    }
                    else
                    {
                        existing.Enabled = true;
                        // Re-enabling overwrites the stored amount with the new strength.
                        existing.Params["amount"] = new EffectParam { Value = strength };
                    }
                }
                else
                {
                    // Disabling keeps the effect and its amount and only clears Enabled, so a clip
                    // without the effect is left unchanged but still counted as processed.
                    if (existing != null)
                        existing.Enabled = false;
                }
                processed.Add(clipId);
            }

            // The session is marked dirty only after every clip has succeeded.
            session.MarkDirty();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }

        return GetMutationResult(session, snap, processed,
            new Dictionary<string, object?>
            {
                ["enabled"] = enabled,
                ["strength"] = strength,
                ["clips"] = processed.Count
            }, notes);
    }

    private static object? DuckAudio(JsonObject args)
    {
        var session = GetSession();
        var timeline = session.ActiveTimeline;
        int voiceTrack = (args["voiceTrack"] ?? throw new InvalidOperationException("duck_audio: voiceTrack is required")).GetValue<int>();
        int bgTrack = (args["bgTrack"] ?? throw new InvalidOperationException("duck_audio: bgTrack is required")).GetValue<int>();

        // reductionDb is required and read as a magnitude, so -12 and 12 both duck by 12 dB; attack
        // and release fall back to 0.12 s and 0.30 s. Checking their ranges is left to CreatePlan.
        double reductionDb = Math.Abs(Num(args["reductionDb"]) ?? throw new InvalidOperationException("duck_audio: reductionDb is required"));
        double attack = Num(args["attack"]) ?? AudioDuckEnvelope.DefaultAttackSeconds;
        double release = Num(args["release"]) ?? AudioDuckEnvelope.DefaultReleaseSeconds;
        var source = args["source"]?.GetValue<string>() ?? "auto";
        // Both track indices must fall within the active timeline's track list and must name
        // different tracks.
        if (voiceTrack < 0 || voiceTrack >= timeline.Tracks.Count)
            throw new InvalidOperationException($"duck_audio: voiceTrack {voiceTrack} out of range");
        if (bgTrack < 0 || bgTrack >= timeline.Tracks.Count)
            throw new InvalidOperationException($"duck_audio: bgTrack {bgTrack} out of range");
        if (voiceTrack == bgTrack)
            throw new InvalidOperationException("duck_audio: voiceTrack and bgTrack must differ");
        // The source comparison ignores case, so "AUTO" is accepted.
        if (!string.Equals(source, "auto", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"duck_audio: source '{source}' is unavailable on Windows; only 'auto' (audible voice-clip coverage) is supported.");

        AudioDuckPlan plan;
        try
        {
            // Argument and state errors from CreatePlan are rethrown as InvalidOperationException
            // with the tool prefix, so callers see one exception type. Other exception types pass
            // through unchanged.
            plan = AudioDuckEnvelope.CreatePlan(timeline, voiceTrack, bgTrack, reductionDb, attack, release);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            throw new InvalidOperationException("duck_audio: " + e.Message);
        }

        // Keyframes target every background clip with a nonzero duration.
        var bgClips = timeline.Tracks[bgTrack].Clips.Where(c => c.DurationFrames > 0).ToList();
        // This check and all validation above run before the snapshot and undo record are taken,
        // so a rejected call leaves nothing to roll back.
        if (bgClips.Count == 0)
            throw new InvalidOperationException("duck_audio: background track has no clips");

        var snap = TakeTimelineSnapshot(timeline);
        var ducked = new List<string>();
        session.RecordBeforeEdit();
        try
        {
            foreach (var clip in bgClips)
            {
                // ApplyToClip reports whether it wrote keyframes, and only the clips it changed
                // are listed as ducked.
                if (AudioDuckEnvelope.ApplyToClip(clip, plan))
                    ducked.Add(clip.Id);
            }
            // Finding nothing to duck counts as a failure, and the throw makes the catch below
            // discard the undo record.
            if (ducked.Count == 0)
                throw new InvalidOperationException("duck_audio: no background clip overlaps the voice coverage.");

            session.MarkDirty();
        }
        catch
        {
            session.RollbackLastRecord();
            throw;
        }
        // The notes and the result dictionary report plan.ReductionDb, the value the plan carries,
        // alongside the attack and release that were passed in.
        var notes = new List<string>
        {
            "Ducking wrote Mac-compatible volumeTrack dB keyframes from audible voice-clip coverage.",
            $"reductionDb={plan.ReductionDb:0.###}, attack={attack:0.###}s, release={release:0.###}s"
        };

        return GetMutationResult(session, snap, ducked,
            new Dictionary<string, object?>
            {
                ["voiceTrack"] = voiceTrack,
                ["bgTrack"] = bgTrack,
                ["reductionDb"] = plan.ReductionDb,
                ["attack"] = attack,
                ["release"] = release,
                ["source"] = "clip_coverage",
                ["voiceIntervals"] = plan.Intervals.Count,
                ["clipsDucked"] = ducked.Count
            }, notes);
    }
}
