/*
 * Validates and applies agent-requested property changes to clips named by id, and turns domain
 * names into typed values for attribute copying. SetClipPropertiesForAgent works in stages: it
 * range-checks each field of the edit, resolves the ids against the active timeline, and runs
 * cross-clip checks covering multicam membership, track kind, combined crop, linked partners and
 * locks. Only then does it apply the change through ExecuteWithUndo: named clips get the whole
 * edit, while link partners get only the timing fields. Notes are collected before and during the
 * apply step and returned with the affected ids. CopyClipAttributes resolves domain names through
 * TryParseClipAttributeDomain and forwards them to the typed overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

public static partial class EditCommands
{
    /// <summary>
    /// Set properties on clips directly, without selecting them first — the
    /// agent-facing clip property editor. Validates every given field up front
    /// (bounds, curves, blend mode) and every named clip before applying.
    /// </summary>
    public static ClipPropertyEditResult SetClipPropertiesForAgent(
        ProjectSession session,
        IReadOnlyList<string> clipIds,
        ClipPropertyEdit edit)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(edit);
        // A null or empty list fails here, but a list holding only blank or repeated ids passes
        // this check and is caught after resolution, when no usable id is left.
        if (clipIds == null || clipIds.Count == 0)
        {
            return ClipPropertyEditResult.Fail(
                "Provide a non-empty 'clipIds' array");
        }

        // An edit that sets nothing is refused before any clip lookup, so the timeline is never
        // searched for it.
        if (!edit.HasAnyProperty)
        {
            return ClipPropertyEditResult.Fail(
                "set_clip_properties needs at least one property to apply");
        }

        // A null field means that property is left unchanged, so only a supplied duration of zero
        // or less is refused.
        if (edit.DurationFrames is { } durationFrames && durationFrames < 1)
        {
            return ClipPropertyEditResult.Fail(
                $"durationFrames must be >= 1 (got {durationFrames})");
        }

        // double.IsFinite is checked first because NaN fails both comparisons and would otherwise
        // pass.
        if (edit.Speed is { } speed
            && (!double.IsFinite(speed) || speed < MinAgentSpeed || speed > MaxAgentSpeed))
        {
            // Formatting with InvariantCulture keeps the decimal point as "." in the message
            // whatever the thread culture, so 0.5 never appears as "0,5".
            return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                $"speed must be between {MinAgentSpeed} and {MaxAgentSpeed} (got {speed})"));
        }

        // The range test is written as a negation so NaN is refused. NaN >= 0 is false, so the
        // negation is true and the call fails. Positive infinity fails too, because it is greater
        // than 1.
        if (edit.Volume is { } volume && !(volume >= 0 && volume <= 1))
        {
            return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                $"volume must be between 0 and 1 (got {volume})"));
        }

        if (edit.Opacity is { } opacity && !(opacity >= 0 && opacity <= 1))
        {
            return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                $"opacity must be between 0 and 1 (got {opacity})"));
        }

        // Only the sign is checked here; nothing in this method tests a trim against the clip's
        // length.
        if (edit.TrimStartFrame is { } trimStart && trimStart < 0)
        {
            return ClipPropertyEditResult.Fail(
                $"trimStartFrame must be >= 0 (got {trimStart})");
        }

        if (edit.TrimEndFrame is { } trimEnd && trimEnd < 0)
        {
            return ClipPropertyEditResult.Fail(
                $"trimEndFrame must be >= 0 (got {trimEnd})");
        }

        // The name must be one of the entries in BlendModes, and the failure message lists all of
        // them.
        if (edit.BlendMode != null && !BlendModes.Contains(edit.BlendMode))
        {
            return ClipPropertyEditResult.Fail(
                $"invalid blendMode '{edit.BlendMode}'. Valid: {string.Join(", ", BlendModes)}");
        }

        if (edit.Transform is { } transform)
        {
            // An empty transform object counts as an error rather than a no-op.
            if (!transform.HasAny)
            {
                return ClipPropertyEditResult.Fail(
                    "transform needs at least one field to set");
            }

            // The transform fields are checked only for finiteness, so a negative width or a
            // rotation beyond 360 is not refused here.
            if (transform.CenterX is { } cx && !double.IsFinite(cx))
            {
                return ClipPropertyEditResult.Fail(
                    "transform.centerX must be a finite number");
            }

            if (transform.CenterY is { } cy && !double.IsFinite(cy))
            {
                return ClipPropertyEditResult.Fail(
                    "transform.centerY must be a finite number");
            }

            if (transform.Width is { } w && !double.IsFinite(w))
            {
                return ClipPropertyEditResult.Fail(
                    "transform.width must be a finite number");
            }

            if (transform.Height is { } h && !double.IsFinite(h))
            {
                return ClipPropertyEditResult.Fail(
                    "transform.height must be a finite number");
            }

            if (transform.Rotation is { } rotation && !double.IsFinite(rotation))
            {
                return ClipPropertyEditResult.Fail(
                    "transform.rotation must be a finite number");
            }
        }

        if (edit.Crop is { } crop)
        {
            // An empty crop object is refused, just as an empty transform is.
            if (!crop.HasAny)
            {
                return ClipPropertyEditResult.Fail(
                    "crop needs at least one side (top, right, bottom, left)");
            }

            // Each side is a fraction from 0 to 1 on its own. The test on opposite sides together
            // is left until the clips are known, because it uses each clip's current crop.
            if (crop.Top is { } top && !(top >= 0 && top <= 1))
            {
                return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"crop.top must be between 0 and 1 (got {top})"));
            }

            if (crop.Right is { } right && !(right >= 0 && right <= 1))
            {
                return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"crop.right must be between 0 and 1 (got {right})"));
            }

            if (crop.Bottom is { } bottom && !(bottom >= 0 && bottom <= 1))
            {
                return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"crop.bottom must be between 0 and 1 (got {bottom})"));
            }

            if (crop.Left is { } left && !(left >= 0 && left <= 1))
            {
                return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"crop.left must be between 0 and 1 (got {left})"));
            }
        }

        if (edit.FadeInFrames is { } fadeIn && fadeIn < 0)
        {
            return ClipPropertyEditResult.Fail(
                $"fadeInFrames must be >= 0 (got {fadeIn})");
        }

        // As with fade-in, a negative length is refused and zero is allowed.
        if (edit.FadeOutFrames is { } fadeOut && fadeOut < 0)
        {
            return ClipPropertyEditResult.Fail(
                $"fadeOutFrames must be >= 0 (got {fadeOut})");
        }

        // Enum.IsDefined refuses any value that is not a declared member of Interpolation.
        if (edit.FadeInCurve is { } fadeInCurve
            && !Enum.IsDefined(typeof(Interpolation), fadeInCurve))
        {
            return ClipPropertyEditResult.Fail(
                $"invalid fadeInCurve '{fadeInCurve}'. Valid: linear, smooth, hold");
        }

        if (edit.FadeOutCurve is { } fadeOutCurve
            && !Enum.IsDefined(typeof(Interpolation), fadeOutCurve))
        {
            return ClipPropertyEditResult.Fail(
                $"invalid fadeOutCurve '{fadeOutCurve}'. Valid: linear, smooth, hold");
        }

        // Only the active timeline is searched, so ids from other timelines are reported as not
        // found.
        var timeline = session.ActiveTimeline;
        var named = new List<(Clip Clip, Track Track)>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in clipIds)
        {
            // Blank ids and repeats are skipped silently. Ordinal comparison means "A" and "a" are
            // different ids.
            if (string.IsNullOrWhiteSpace(id) || !seenIds.Add(id)) continue;
            var track = TrackOfClip(timeline, id);
            var clip = track?.Clips.FirstOrDefault(c => c.Id == id);
            // A single unknown id fails the whole call before anything is changed.
            if (track == null || clip == null)
            {
                return ClipPropertyEditResult.Fail("Clip not found: " + id);
            }

            named.Add((clip, track));
        }

        // This is reached when every id was blank or repeated, for example ["", " "].
        if (named.Count == 0)
        {
            return ClipPropertyEditResult.Fail(
                "Provide a non-empty 'clipIds' array");
        }

        // Validate ALL clips before mutating ANY.
        if (edit.HasTiming && named.Any(n => n.Clip.MulticamGroupId != null))
        {
            // One multicam clip among the named clips blocks a timing edit for the whole batch;
            // nothing has been applied yet.
            return ClipPropertyEditResult.Fail(
                "Timing fields would slip a multicam clip out of sync — switch angles with change_cam; split/delete and property fields (volume, opacity, transform) stay editable.");
        }

        if (edit.BlendMode != null)
        {
            // Offending ids are sorted ordinally so the message is the same whatever order the ids
            // came in.
            var nonVisual = named.Where(n => !n.Track.IsVisual).Select(n => n.Clip.Id)
                .Order(StringComparer.Ordinal).ToList();
            if (nonVisual.Count > 0)
            {
                return ClipPropertyEditResult.Fail(
                    "blendMode only applies to video/image clips: " + string.Join(", ", nonVisual));
            }
        }

        if (edit.Crop is { } cropToCheck)
        {
            var audio = named.Where(n => n.Track.IsAudio).Select(n => n.Clip.Id)
                .Order(StringComparer.Ordinal).ToList();
            if (audio.Count > 0)
            {
                return ClipPropertyEditResult.Fail(
                    "crop does not apply to audio clips: " + string.Join(", ", audio));
            }

            foreach (var (clip, _) in named)
            {
                // ApplyTo combines the requested sides with the clip's current crop, and the sums
                // are tested on that result. If the combined crop has left 0.6 and right 0.5, the
                // sum 1.1 fails. A sum of exactly 1 also fails, because the test is >=.
                var effective = cropToCheck.ApplyTo(clip.Crop);
                if (effective.Left + effective.Right >= 1)
                {
                    return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                        $"crop on {clip.Id}: left + right must be < 1 (got {effective.Left:0.###} + {effective.Right:0.###})"));
                }

                if (effective.Top + effective.Bottom >= 1)
                {
                    return ClipPropertyEditResult.Fail(string.Create(CultureInfo.InvariantCulture,
                        $"crop on {clip.Id}: top + bottom must be < 1 (got {effective.Top:0.###} + {effective.Bottom:0.###})"));
                }
            }
        }

        // Link-group partners of timing edits are collected now so the lock
        // check can gate the whole batch.
        var partners = new List<(Clip Clip, Track Track)>();
        if (edit.HasTiming)
        {
            // Expand is given the deduplicated named ids. Scanning every track then collects the
            // expanded clips that were not named directly.
            var expanded = LinkGroup.Expand(timeline, seenIds);
            foreach (var track in timeline.Tracks)
            {
                foreach (var c in track.Clips)
                {
                    // Named clips are skipped so they are never added a second time as partners.
                    if (!expanded.Contains(c.Id) || seenIds.Contains(c.Id)) continue;
                    if (!string.IsNullOrEmpty(c.MulticamGroupId))
                    {
                        // A multicam partner blocks the batch just as a named multicam clip does,
                        // because the partner would receive the timing fields.
                        return ClipPropertyEditResult.Fail(
                            $"Timing fields would slip multicam clip {c.Id}, a linked partner, out of sync — switch angles with change_cam instead.");
                    }

                    partners.Add((c, track));
                }
            }
        }

        // Partners are part of the lock check, so a locked partner track refuses the edit even
        // when every named clip's track is unlocked.
        if (named.Concat(partners).Any(n => n.Track.Locked))
        {
            return ClipPropertyEditResult.Fail(TrackLockedError);
        }

        var notes = new List<string>();

        // This lists each named clip that has scalar keyframes at this point. It runs before
        // ExecuteWithUndo, so it sees the keyframes as they were before the edit.
        var cleared = named
            .Where(n => BlendMotionCommands.ScalarKeyframePropertiesOf(n.Clip).Count > 0)
            .Select(n => n.Clip.Id).ToList();
        if (cleared.Count > 0)
        {
            notes.Add(
                "Setting a scalar cleared existing keyframes on: "
                + string.Join(", ", cleared) + ".");
        }

        // The local function captures named, partners and notes from this method and runs inside
        // ExecuteWithUndo.
        var result = ExecuteWithUndo(session, () => ApplyClipPropertyEdit(session, timeline, edit));
        if (!result.Ok)
        {
            // If the failed result carries no message, a generic one is used.
            return ClipPropertyEditResult.Fail(result.Error ?? "Failed to set clip properties");
        }

        // The ids come back as named clips in input order after deduplication, followed by
        // partners in track and clip order.
        return new ClipPropertyEditResult(
            result,
            named.Select(n => n.Clip.Id).Concat(partners.Select(p => p.Clip.Id)).ToList(),
            notes);

        // Named clips take the whole edit; link partners follow only its timing.
        EditResult ApplyClipPropertyEdit(ProjectSession session, Timeline timeline, ClipPropertyEdit edit)
        {
            // Each ApplyAgentClipEdit call returns notes, which are added to the shared list after
            // the keyframe note.
            foreach (var (clip, _) in named)
                notes.AddRange(ApplyAgentClipEdit(timeline, clip, edit));
            // The timing-only copy gives partners the duration and trims but none of the visual or
            // audio fields. Partners exist only when HasTiming is true, so otherwise the second
            // loop does nothing.
            var timing = new ClipPropertyEdit
            {
                DurationFrames = edit.DurationFrames,
                TrimStartFrame = edit.TrimStartFrame,
                TrimEndFrame = edit.TrimEndFrame,
            };
            foreach (var (clip, _) in partners)
                notes.AddRange(ApplyAgentClipEdit(timeline, clip, timing));
            // The session is marked dirty once, after every clip has been edited.
            session.MarkDirty();
            return EditResult.Success();
        }
    }

    public static bool TryParseClipAttributeDomain(string? name, out ClipAttributeDomain domain)
    {
        // The name is trimmed and lowercased with the invariant culture, so " Color " and "COLOR"
        // both match. A null name falls through to the default case.
        switch (name?.Trim().ToLowerInvariant())
        {
            case "color":
                domain = ClipAttributeDomain.Color;
                return true;
            case "effects":
                domain = ClipAttributeDomain.Effects;
                return true;
            case "transform":
                domain = ClipAttributeDomain.Transform;
                return true;
            case "crop":
                domain = ClipAttributeDomain.Crop;
                return true;
            case "fades":
                domain = ClipAttributeDomain.Fades;
                return true;
            case "audio":
                domain = ClipAttributeDomain.Audio;
                return true;
            default:
                // An out parameter must be assigned, so Color is written even on failure; callers
                // must ignore it when false is returned.
                domain = ClipAttributeDomain.Color;
                return false;
        }
    }

    /// <summary>
    /// Drain-facing wrapper: resolves domain names (rejecting unknown ones
    /// listing valid options; duplicates collapse) before copying.
    /// </summary>
    public static ClipAttributeCopyResult CopyClipAttributes(
        ProjectSession session,
        string? fromClipId,
        IReadOnlyList<string>? toClipIds,
        IReadOnlyList<string>? domainNames)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A null or empty list fails, and the message lists the valid domain names.
        if (domainNames == null || domainNames.Count == 0)
        {
            return ClipAttributeCopyResult.Fail(
                "Provide a non-empty 'domains' array. Valid: " + string.Join(", ", ClipAttributeDomains));
        }

        // The capacity is an upper bound, because duplicates are dropped.
        var resolved = new List<ClipAttributeDomain>(domainNames.Count);
        foreach (var name in domainNames)
        {
            // The first unknown name ends the call, so no copy happens with only some of the
            // domains.
            if (!TryParseClipAttributeDomain(name, out var domain))
            {
                return ClipAttributeCopyResult.Fail(
                    $"unknown domain '{name}'. Valid: {string.Join(", ", ClipAttributeDomains)}");
            }

            // Duplicates, including different spellings such as "Color" and "color", collapse to
            // one entry, and first-seen order is kept.
            if (!resolved.Contains(domain)) resolved.Add(domain);
        }

        // fromClipId and toClipIds are passed on without checks; only the domain list is resolved
        // here.
        return CopyClipAttributes(session, fromClipId, toClipIds, resolved);
    }
}
