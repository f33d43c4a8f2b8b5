/*
 * Edits keyframes on a clip's opacity, volume, rotation, scale, position and crop tracks, and
 * exposes those tracks to a graph editor as scalar channels. Session-level commands normalize the
 * property or channel name, then run inside WithUndo, which records an undo snapshot, finds the
 * clip with FindEditableClip, changes the track and marks the session dirty, rolling the snapshot
 * back if the edit fails. The InPlace and Write*InPlace methods change a Clip directly with no
 * undo record, so their callers own undo. Keyframe frames are clip-local offsets (timeline frame
 * minus StartFrame), and scale (width/height) and position (top-left) pairs are split into ".a"
 * and ".b" graph channels.
 */
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// Keyframe operations on clips. Session-level edits snapshot the timeline for undo, so the
/// Properties panel, graph editor, and scripting API share identical behavior.
/// </summary>
public static class KeyframeCommands
{
    /// <summary>Graph channels match the Properties fields / scripting property names.</summary>
    public sealed record ScalarKey(
        int Offset,
        double Value,
        Interpolation InterpolationOut);

    /// <summary>
    /// The six base property names that Normalize accepts unchanged; ".a"/".b" suffixed names are
    /// also accepted by Normalize but collapse to these.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedProperties =
    [
        "opacity", "volume", "rotation", "scale", "position", "crop",
    ];

    /// <summary>
    /// Each Stamp* wrapper fixes the property name and defers to Stamp, so all six properties share
    /// the same lookup, undo and dirty handling.
    /// </summary>
    public static EditResult StampOpacity(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "opacity", timelineFrame);

    public static EditResult StampVolume(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "volume", timelineFrame);

    public static EditResult StampRotation(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "rotation", timelineFrame);

    public static EditResult StampScale(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "scale", timelineFrame);

    public static EditResult StampPosition(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "position", timelineFrame);

    public static EditResult StampCrop(ProjectSession session, string clipId, int timelineFrame)
        => Stamp(session, clipId, "crop", timelineFrame);

    /// <summary>
    /// Each ToggleStamp* wrapper defers to ToggleStamp, which decides between removing and stamping
    /// from the keyframe currently at the frame.
    /// </summary>
    public static EditResult ToggleStampOpacity(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "opacity", timelineFrame);

    public static EditResult ToggleStampVolume(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "volume", timelineFrame);

    public static EditResult ToggleStampRotation(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "rotation", timelineFrame);

    public static EditResult ToggleStampScale(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "scale", timelineFrame);

    public static EditResult ToggleStampPosition(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "position", timelineFrame);

    public static EditResult ToggleStampCrop(ProjectSession session, string clipId, int timelineFrame)
        => ToggleStamp(session, clipId, "crop", timelineFrame);

    public static EditResult Stamp(ProjectSession session, string clipId, string property, int timelineFrame)
    {
        // Normalizing before WithUndo means an unknown property fails without recording an undo
        // snapshot at all.
        var prop = Normalize(property);
        if (prop is null)
            return EditResult.Fail($"Unknown keyframe property: {property}");

        return WithUndo(session, () =>
        {
            // A locked track or a missing clip returns a failed result here, and WithUndo then
            // discards the snapshot it just took.
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;
            // StampInPlace normalizes again and checks the playhead; a playhead outside the clip
            // fails and rolls back the snapshot.
            var stamp = StampInPlace(clip!, prop, timelineFrame);
            if (!stamp.Ok) return stamp;
            // Only reached when the keyframe was actually written, so a failed stamp leaves the
            // dirty flag untouched.
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Adds or replaces a keyframe at <paramref name="timelineFrame"/> using the clip's
    /// current static value (or sample). Caller owns undo.
    /// </summary>
    public static EditResult StampInPlace(Clip clip, string property, int timelineFrame)
    {
        // Throws on a null clip rather than returning a failed result, unlike the session commands
        // that report a missing clip as a failure.
        ArgumentNullException.ThrowIfNull(clip);

        var prop = Normalize(property);
        if (prop is null)
            return EditResult.Fail($"Unknown keyframe property: {property}");
        // Offsets are valid only in [0, DurationFrames): with StartFrame 100 and DurationFrames
        // 50, frame 149 maps to offset 49, while frame 150 fails.
        if (!TryOffset(clip, timelineFrame, out int offset))
            return EditResult.Fail("Playhead is outside the clip.");

        switch (prop)
        {
            case "opacity":
            {
                // The value written is whatever the clip currently shows at this frame, so
                // stamping freezes the live value without changing what plays.
                UpsertDouble(clip, "opacity", offset, clip.RawOpacityAt(timelineFrame));
                break;
            }
            case "volume":
            {
                // Volume keys are in dB; with no active volume track the stamped value is 0 dB
                // rather than a value derived from clip.Volume.
                double db = clip.VolumeTrack is { IsActive: true }
                    ? KeyframeMath.Sample(clip.VolumeTrack, offset, 0)
                    : 0;
                UpsertDouble(clip, "volume", offset, db);
                break;
            }
            case "rotation":
            {
                UpsertDouble(clip, "rotation", offset, clip.RotationAt(timelineFrame));
                break;
            }
            case "scale":
            {
                // Scale keys store the box size at this frame as a width/height pair.
                var (sw, sh) = clip.SizeAt(timelineFrame);
                UpsertPair(clip, "scale", offset, new AnimPair(sw, sh));
                break;
            }
            case "position":
            {
                // Position keys store the top-left corner, not the center, which is why the
                // center-based writers below convert with the current size.
                var (tx, ty) = clip.TopLeftAt(timelineFrame);
                UpsertPair(clip, "position", offset, new AnimPair(tx, ty));
                break;
            }
            case "crop":
                // CloneCrop gives the keyframe its own Crop object, so later edits to the keyframe
                // don't touch the object CropAt returned.
                UpsertCrop(clip, offset, CloneCrop(clip.CropAt(timelineFrame)));
                break;
        }

        return EditResult.Success();
    }

    /// <summary>Stamp if no keyframe at this frame; remove if one exists.</summary>
    public static EditResult ToggleStampInPlace(Clip clip, string property, int timelineFrame)
    {
        // Like StampInPlace, the caller owns undo and marking the session dirty.
        ArgumentNullException.ThrowIfNull(clip);

        var prop = Normalize(property);
        if (prop is null)
            return EditResult.Fail($"Unknown keyframe property: {property}");
        if (!TryOffset(clip, timelineFrame, out int offset))
            return EditResult.Fail("Playhead is outside the clip.");

        // HasKeyframeAt consults GetOffsets, which ignores keys outside [0, DurationFrames), so an
        // out-of-range key is never removed here and a new one is stamped instead.
        if (HasKeyframeAt(clip, prop, timelineFrame))
        {
            switch (prop)
            {
                case "opacity":
                case "volume":
                case "rotation":
                    // The three scalar properties live on double tracks, so one remover handles
                    // them by name.
                    RemoveDoubleAt(clip, prop, offset);
                    break;
                case "scale":
                case "position":
                    RemovePairAt(clip, prop, offset);
                    break;
                case "crop":
                    RemoveCropAt(clip, offset);
                    break;
            }

            return EditResult.Success();
        }

        return StampInPlace(clip, prop, timelineFrame);
    }

    /// <summary>Stamp if no keyframe at this frame; remove if one exists.</summary>
    public static EditResult ToggleStamp(ProjectSession session, string clipId, string property, int timelineFrame)
    {
        // The clip lookup here runs before any undo snapshot; both branches below take their own
        // snapshot inside RemoveAt or Stamp.
        var find = FindEditableClip(session, clipId, out var clip);
        if (!find.Ok) return find;

        // An unknown property gives no offsets, so HasKeyframeAt is false and Stamp then fails
        // with the unknown-property message without recording undo.
        if (HasKeyframeAt(clip!, property, timelineFrame))
            return RemoveAt(session, clipId, property, timelineFrame);

        return Stamp(session, clipId, property, timelineFrame);
    }

    /// <summary>
    /// Removes the keyframe at <paramref name="timelineFrame"/>, if there is one.
    /// </summary>
    public static EditResult RemoveAt(ProjectSession session, string clipId, string property, int timelineFrame)
    {
        var prop = Normalize(property);
        if (prop is null)
            return EditResult.Fail($"Unknown keyframe property: {property}");

        return WithUndo(session, () =>
        {
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;
            if (!TryOffset(clip!, timelineFrame, out int offset))
                return EditResult.Fail("Playhead is outside the clip.");

            // Each remover returns how many keys matched the offset, and 0 when the property has
            // no track.
            int changed = prop switch
            {
                "opacity" or "volume" or "rotation" => RemoveDoubleAt(clip!, prop, offset),
                "crop" => RemoveCropAt(clip!, offset),
                "scale" or "position" => RemovePairAt(clip!, prop, offset),
                _ => 0,
            };

            // Removing nothing still succeeds and leaves the session clean, but the snapshot taken
            // by WithUndo stays recorded because the result is Ok.
            if (changed == 0) return EditResult.Success();
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>Nearest keyframe frame before <paramref name="timelineFrame"/>, or null.</summary>
    public static int? PreviousTimelineFrame(Clip clip, string property, int timelineFrame)
    {
        // Offsets come back sorted and limited to [0, DurationFrames), so the -1 default below can
        // never be confused with a real key.
        var offsets = GetOffsets(clip, property);
        if (offsets.Count == 0)
            return null;
        int timelineOffset = timelineFrame - clip.StartFrame;
        // Example: StartFrame 100, offsets [0, 10, 25], timelineFrame 120 gives offset 20, the
        // largest smaller key is 10, and the result is frame 110; timelineFrame 100 finds no
        // smaller key and returns null.
        int prev = offsets.Where(f => f < timelineOffset).DefaultIfEmpty(-1).Max();
        return prev >= 0 ? clip.StartFrame + prev : null;
    }

    /// <summary>Nearest keyframe frame after <paramref name="timelineFrame"/>, or null.</summary>
    public static int? NextTimelineFrame(Clip clip, string property, int timelineFrame)
    {
        var offsets = GetOffsets(clip, property);
        if (offsets.Count == 0)
            return null;
        int timelineOffset = timelineFrame - clip.StartFrame;
        // With the same keys, timelineFrame 120 picks 25 and returns frame 125; int.MaxValue
        // serves as the "none found" marker since no offset can reach it.
        int next = offsets.Where(f => f > timelineOffset).DefaultIfEmpty(int.MaxValue).Min();
        return next != int.MaxValue ? clip.StartFrame + next : null;
    }

    /// <summary>
    /// A frame outside the clip is reported as having no keyframe instead of failing.
    /// </summary>
    public static bool HasKeyframeAt(Clip clip, string property, int timelineFrame)
    {
        if (!TryOffset(clip, timelineFrame, out int offset))
            return false;
        return GetOffsets(clip, property).Contains(offset);
    }

    /// <summary>
    /// Counts only keys inside the clip's current duration, because GetOffsets filters out the
    /// rest.
    /// </summary>
    public static int KeyframeCount(Clip clip, string property) => GetOffsets(clip, property).Count;

    /// <summary>Moves a keyframe from one timeline frame to another on the same clip.</summary>
    public static EditResult MoveKeyframe(
        ProjectSession session,
        string clipId,
        string property,
        int fromTimelineFrame,
        int toTimelineFrame)
    {
        // Normalizing before WithUndo keeps unknown properties from recording a snapshot;
        // ".a"/".b" names move the whole pair keyframe.
        var prop = Normalize(property);
        if (prop is null)
            return EditResult.Fail($"Unknown keyframe property: {property}");

        return WithUndo(session, () =>
        {
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;
            if (!TryOffset(clip!, fromTimelineFrame, out int fromOff))
                return EditResult.Fail("Source keyframe is outside the clip.");
            if (!TryOffset(clip!, toTimelineFrame, out int toOff))
                return EditResult.Fail("Destination is outside the clip.");
            // Moving onto the same offset is a no-op success, so it never reaches the removal
            // below and can't delete the key it was asked to move.
            if (fromOff == toOff)
                return EditResult.Success();

            switch (prop)
            {
                case "opacity" or "volume" or "rotation":
                {
                    var track = GetDoubleTrack(clip!, prop);
                    if (track is null) return EditResult.Fail("No keyframe track.");
                    // The keyframe object itself is moved: it is taken out, any key already at the
                    // destination is deleted so the move overwrites it, and then its Frame is
                    // rewritten before it goes back in through Upsert.
                    int i = track.Keyframes.FindIndex(k => k.Frame == fromOff);
                    if (i < 0) return EditResult.Fail("Keyframe not found.");
                    var kf = track.Keyframes[i];
                    track.Keyframes.RemoveAt(i);
                    track.Keyframes.RemoveAll(k => k.Frame == toOff);
                    kf.Frame = toOff;
                    track.Upsert(kf);
                    // Writing the track back keeps the clip pointing at the edited track object.
                    SetDoubleTrack(clip!, prop, track);
                    break;
                }
                case "scale" or "position":
                {
                    // Same steps as the scalar branch, but the pair key carries both components,
                    // so width and height (or X and Y) move together.
                    var track = GetPairTrack(clip!, prop);
                    if (track is null) return EditResult.Fail("No keyframe track.");
                    int i = track.Keyframes.FindIndex(k => k.Frame == fromOff);
                    if (i < 0) return EditResult.Fail("Keyframe not found.");
                    var kf = track.Keyframes[i];
                    track.Keyframes.RemoveAt(i);
                    track.Keyframes.RemoveAll(k => k.Frame == toOff);
                    kf.Frame = toOff;
                    track.Upsert(kf);
                    SetPairTrack(clip!, prop, track);
                    break;
                }
                case "crop":
                {
                    // Crop has its own track property rather than a Get/Set helper, so it is read
                    // and written directly.
                    var track = clip!.CropTrack;
                    if (track is null) return EditResult.Fail("No keyframe track.");
                    int i = track.Keyframes.FindIndex(k => k.Frame == fromOff);
                    if (i < 0) return EditResult.Fail("Keyframe not found.");
                    var kf = track.Keyframes[i];
                    track.Keyframes.RemoveAt(i);
                    track.Keyframes.RemoveAll(k => k.Frame == toOff);
                    kf.Frame = toOff;
                    track.Upsert(kf);
                    clip!.CropTrack = track;
                    break;
                }
            }

            // Reached only after one of the three branches moved a key; every failure path above
            // returns before this.
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>Clip-local offsets of keyframes for a Properties track.</summary>
    public static IReadOnlyList<int> GetOffsets(Clip clip, string property)
    {
        var prop = Normalize(property);
        // A clip with no frames has no valid offsets, so it reports no keys regardless of its
        // tracks.
        if (prop is null || clip.DurationFrames <= 0)
            return Array.Empty<int>();

        IEnumerable<int>? raw = prop switch
        {
            "opacity" => clip.OpacityTrack?.Keyframes.Select(k => k.Frame),
            "volume" => clip.VolumeTrack?.Keyframes.Select(k => k.Frame),
            "rotation" => clip.RotationTrack?.Keyframes.Select(k => k.Frame),
            "scale.a" or "scale.b" or "scale" => clip.ScaleTrack?.Keyframes.Select(k => k.Frame),
            "position" or "position.a" or "position.b" => clip.PositionTrack?.Keyframes.Select(k => k.Frame),
            "crop" => clip.CropTrack?.Keyframes.Select(k => k.Frame),
            _ => null,
        };

        if (raw is null)
            return Array.Empty<int>();

        // Keys at negative offsets or at or beyond DurationFrames are hidden, and the rest are
        // sorted ascending and copied into a new list.
        return raw.Where(f => f >= 0 && f < clip.DurationFrames).OrderBy(f => f).ToList();
    }

    /// <summary>All scalar curves expose keys in graph channel coordinates for one channel.</summary>
    public static IReadOnlyList<ScalarKey> GetScalarKeys(Clip clip, string channel)
    {
        // Channel aliases resolve here: "scale", "position" and "crop" become their first
        // component channel.
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return Array.Empty<ScalarKey>();

        // Unlike GetOffsets, these lists are sorted but not filtered by the clip's duration, so
        // out-of-range keys still appear.
        return ch switch
        {
            "opacity" => ToScalarList(clip.OpacityTrack),
            "volume" => ToScalarList(clip.VolumeTrack),
            "rotation" => ToScalarList(clip.RotationTrack),
            "scale.a" => ToPairScalarList(clip.ScaleTrack, first: true),
            "scale.b" => ToPairScalarList(clip.ScaleTrack, first: false),
            "position.a" => ToPairScalarList(clip.PositionTrack, first: true),
            "position.b" => ToPairScalarList(clip.PositionTrack, first: false),
            "crop.left" => ToCropScalarList(clip.CropTrack, c => c.Left),
            "crop.top" => ToCropScalarList(clip.CropTrack, c => c.Top),
            "crop.right" => ToCropScalarList(clip.CropTrack, c => c.Right),
            "crop.bottom" => ToCropScalarList(clip.CropTrack, c => c.Bottom),
            _ => new List<ScalarKey>(),
        };
    }

    /// <summary>True when any animatable track has keys.</summary>
    public static bool HasAnyActiveTrack(Clip clip) =>
        clip.OpacityTrack is { IsActive: true }
        || clip.PositionTrack is { IsActive: true }
        || clip.ScaleTrack is { IsActive: true }
        || clip.RotationTrack is { IsActive: true }
        || clip.CropTrack is { IsActive: true }
        || clip.VolumeTrack is { IsActive: true };

    /// <summary>Live volume curve value in dB, or null when no volume keyframes.</summary>
    public static double? LiveVolumeKfDb(Clip clip, int timelineFrame)
    {
        // Returns null both for frames outside the clip and when no volume track is active, which
        // WriteVolumeDbInPlace uses to choose between a keyframe write and a static write.
        if (!clip.Contains(timelineFrame) || clip.VolumeTrack is not { IsActive: true })
            return null;
        // The fallback of 0 dB is what the sample yields where the track gives no value of its
        // own.
        return KeyframeMath.Sample(clip.VolumeTrack, timelineFrame - clip.StartFrame, 0);
    }

    /// <summary>
    /// Pins a timeline frame to the nearest valid offset: with StartFrame 100 and DurationFrames
    /// 50, frame 160 gives 49 and frame 90 gives 0; a zero-length clip gives 0.
    /// </summary>
    private static int ClampedOffset(Clip clip, int timelineFrame) =>
        Math.Clamp(timelineFrame - clip.StartFrame, 0, Math.Max(0, clip.DurationFrames - 1));

    /// <summary>
    /// Writes opacity during playback or a graph scrub, in place without touching undo.
    /// Updates the active keyframe at <paramref name="timelineFrame"/> when the opacity
    /// track is active; otherwise writes the static clip opacity.
    /// </summary>
    public static bool WriteOpacityInPlace(Clip clip, int timelineFrame, double opacity)
    {
        // The clamp to [0, 1] applies to both the keyframe write and the static write.
        var value = Math.Clamp(opacity, 0d, 1d);
        // Returns true when a keyframe was written, false when only the static opacity changed;
        // the other Write*InPlace methods follow the same convention.
        if (clip.OpacityTrack is { IsActive: true })
        {
            // Writing through ClampedOffset means a frame past either end of the clip updates the
            // first or last frame's key instead of being rejected.
            UpsertDouble(clip, "opacity", ClampedOffset(clip, timelineFrame), value);
            return true;
        }

        clip.Opacity = value;
        return false;
    }

    /// <summary>Writes rotation during playback/graph scrub; see <see cref="WriteOpacityInPlace"/>.</summary>
    public static bool WriteRotationInPlace(Clip clip, int timelineFrame, double rotationDeg)
    {
        // Rotation is not clamped, so values beyond a full turn are stored as given.
        if (clip.RotationTrack is { IsActive: true })
        {
            UpsertDouble(clip, "rotation", ClampedOffset(clip, timelineFrame), rotationDeg);
            return true;
        }

        clip.Transform.Rotation = rotationDeg;
        return false;
    }

    /// <summary>
    /// Writes the transform center during playback/graph scrub; see
    /// <see cref="WriteOpacityInPlace"/>.
    /// </summary>
    public static bool WritePositionCenterInPlace(Clip clip, int timelineFrame, double? centerX, double? centerY)
    {
        if (clip.PositionTrack is { IsActive: true })
        {
            // The current center and size are read before writing so that a null coordinate keeps
            // its present value.
            var transform = clip.TransformAt(timelineFrame);
            var (width, height) = clip.SizeAt(timelineFrame);
            var cx = centerX ?? transform.CenterX;
            var cy = centerY ?? transform.CenterY;
            // Position keys hold the top-left corner, so the center is converted using the current
            // size: center (0.5, 0.5) with size (0.4, 0.2) stores top-left (0.3, 0.4).
            UpsertPair(clip, "position", ClampedOffset(clip, timelineFrame), new AnimPair(cx - width / 2d, cy - height / 2d));
            return true;
        }

        // With no active position track only the supplied coordinates are changed; a null leaves
        // that axis of the static center alone.
        if (centerX is { } x)
            clip.Transform.CenterX = x;
        if (centerY is { } y)
            clip.Transform.CenterY = y;
        return false;
    }

    /// <summary>
    /// Writes the scale box size during playback/graph scrub; see
    /// <see cref="WriteOpacityInPlace"/>.
    /// </summary>
    public static bool WriteScaleSizeInPlace(Clip clip, int timelineFrame, double width, double height)
    {
        // Both dimensions are kept in [0.0001, 16], so a zero or negative size never reaches the
        // clip.
        width = Math.Clamp(width, 0.0001, 16);
        height = Math.Clamp(height, 0.0001, 16);
        if (clip.ScaleTrack is { IsActive: true })
        {
            int offset = ClampedOffset(clip, timelineFrame);
            // The center must be read before the scale key changes, because TransformAt afterwards
            // would reflect the new size.
            var oldCenter = clip.PositionTrack is { IsActive: true }
                ? clip.TransformAt(timelineFrame).Center
                : (0d, 0d);
            UpsertPair(clip, "scale", offset, new AnimPair(width, height));
            if (clip.PositionTrack is { IsActive: true })
            {
                // Rewriting the position key with the new half-size keeps the visual center where
                // it was; without this the box would grow from its top-left corner.
                UpsertPair(
                    clip,
                    "position",
                    offset,
                    new AnimPair(oldCenter.Item1 - width / 2d, oldCenter.Item2 - height / 2d));
            }

            return true;
        }

        // The static path records the old size so the size change can be turned into a position
        // shift below.
        double oldWidth = clip.Transform.Width;
        double oldHeight = clip.Transform.Height;
        clip.Transform.Width = width;
        clip.Transform.Height = height;
        if (clip.PositionTrack is { IsActive: true })
        {
            // Shift every position keyframe so the center stays put after the size change.
            double dx = (width - oldWidth) / 2d;
            // Example: width going from 0.4 to 0.6 gives dx = 0.1, so every position key's A drops
            // by 0.1 and the center stays put; returning true here reports that keyframes changed
            // even though the size itself was written statically.
            double dy = (height - oldHeight) / 2d;
            foreach (var kf in clip.PositionTrack.Keyframes)
                kf.Value = new AnimPair(kf.Value.A - dx, kf.Value.B - dy);
            return true;
        }

        // No keyframes were touched: only the static width and height changed.
        return false;
    }

    /// <summary>
    /// Writes crop rectangle during playback/canvas drag; see
    /// <see cref="WriteOpacityInPlace"/>.
    /// </summary>
    public static bool WriteCropInPlace(
        Clip clip,
        int timelineFrame,
        double? left = null,
        double? top = null,
        double? right = null,
        double? bottom = null)
    {
        if (clip.CropTrack is { IsActive: true })
        {
            // Starts from a copy of the crop shown at this frame, so components left null keep
            // their current animated values.
            var crop = CloneCrop(clip.CropAt(timelineFrame));
            if (left is { } l)
                crop.Left = Math.Clamp(l, 0d, 1d);
            if (top is { } t)
                crop.Top = Math.Clamp(t, 0d, 1d);
            if (right is { } r)
                crop.Right = Math.Clamp(r, 0d, 1d);
            if (bottom is { } b)
                crop.Bottom = Math.Clamp(b, 0d, 1d);

            // Each supplied edge is clamped to [0, 1] before the keyframe is written; the
            // rectangle as a whole is not otherwise checked.
            UpsertCrop(clip, ClampedOffset(clip, timelineFrame), crop);
            return true;
        }

        // The static path edits clip.Crop directly, clamping each supplied edge the same way.
        if (left is { } l0)
            clip.Crop.Left = Math.Clamp(l0, 0d, 1d);
        if (top is { } t0)
            clip.Crop.Top = Math.Clamp(t0, 0d, 1d);
        if (right is { } r0)
            clip.Crop.Right = Math.Clamp(r0, 0d, 1d);
        if (bottom is { } b0)
            clip.Crop.Bottom = Math.Clamp(b0, 0d, 1d);
        return false;
    }

    /// <summary>Writes clip volume in dB during playback/graph scrub.</summary>
    public static bool WriteVolumeDbInPlace(Clip clip, int timelineFrame, double valueDb)
    {
        // The dB clamp matches the volume entry in ScalarRange.
        double db = Math.Clamp(valueDb, -60d, 15d);
        // A non-null live value means the frame lies inside the clip and a volume track is active.
        if (LiveVolumeKfDb(clip, timelineFrame) is not null)
        {
            // The raw offset is used instead of ClampedOffset because LiveVolumeKfDb has already
            // confirmed the frame lies inside the clip.
            UpsertDouble(clip, "volume", timelineFrame - clip.StartFrame, db);
            return true;
        }

        // The static path stores volume as a linear gain converted from dB, unlike keyframes,
        // which keep dB.
        clip.Volume = VolumeScale.LinearFromDb(db);
        return false;
    }

    /// <summary>Sample a scalar channel at a clip-local offset (live value for graph UI).</summary>
    public static double SampleScalarAtClip(Clip clip, string channel, int clipOffset)
    {
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return 0;

        // Scale and position read the clip's live size and top-left at this timeline frame, while
        // the other channels sample their track with the static value as the fallback.
        int timeline = clip.StartFrame + clipOffset;
        return ch switch
        {
            "opacity" => KeyframeMath.Sample(clip.OpacityTrack, clipOffset, clip.Opacity),
            "volume" => KeyframeMath.Sample(clip.VolumeTrack, clipOffset, 0),
            "rotation" => KeyframeMath.Sample(clip.RotationTrack, clipOffset, clip.Transform.Rotation),
            "scale.a" => clip.SizeAt(timeline).Width,
            "scale.b" => clip.SizeAt(timeline).Height,
            "position.a" => clip.TopLeftAt(timeline).X,
            "position.b" => clip.TopLeftAt(timeline).Y,
            "crop.left" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Left,
            "crop.top" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Top,
            "crop.right" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Right,
            "crop.bottom" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Bottom,
            _ => 0,
        };
    }

    /// <summary>Sample a scalar channel at a clip-local offset.</summary>
    public static double SampleScalar(Clip clip, string channel, int clipOffset, double fallback)
    {
        // Unlike SampleScalarAtClip, the caller's fallback is used for every channel except crop,
        // where the clip's static crop fills in.
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return fallback;

        return ch switch
        {
            "opacity" => KeyframeMath.Sample(clip.OpacityTrack, clipOffset, fallback),
            "volume" => KeyframeMath.Sample(clip.VolumeTrack, clipOffset, fallback),
            "rotation" => KeyframeMath.Sample(clip.RotationTrack, clipOffset, fallback),
            "scale.a" => KeyframeMath.Sample(clip.ScaleTrack, clipOffset, new AnimPair(fallback, fallback)).A,
            "scale.b" => KeyframeMath.Sample(clip.ScaleTrack, clipOffset, new AnimPair(fallback, fallback)).B,
            "position.a" => KeyframeMath.Sample(clip.PositionTrack, clipOffset, new AnimPair(fallback, fallback)).A,
            "position.b" => KeyframeMath.Sample(clip.PositionTrack, clipOffset, new AnimPair(fallback, fallback)).B,
            "crop.left" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Left,
            "crop.top" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Top,
            "crop.right" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Right,
            "crop.bottom" => KeyframeMath.Sample(clip.CropTrack, clipOffset, clip.Crop).Bottom,
            _ => fallback,
        };
    }

    /// <summary>Vertical domain for a graph channel (display / clamp range).</summary>
    public static (double Min, double Max) ScalarRange(string channel)
    {
        // An unknown channel gets (0, 1), the same range as opacity and crop.
        return NormalizeChannel(channel) switch
        {
            "opacity" => (0, 1),
            "volume" => (-60, 15),
            "rotation" => (-360, 360),
            "scale.a" or "scale.b" => (0.05, 4),
            "position.a" or "position.b" => (-1, 2),
            "crop.left" or "crop.top" or "crop.right" or "crop.bottom" => (0, 1),
            _ => (0, 1),
        };
    }

    /// <summary>
    /// Graph-editor vertical domain for the loaded media and current keys. Bounds only
    /// expand when the content needs it, so empty text boxes keep their visible grid.
    /// </summary>
    public static (double Min, double Max) DisplayRange(Clip? clip, string channel)
    {
        // The fixed ScalarRange is both the fallback and, for most channels, the final answer;
        // only scale, rotation and position can change it.
        var ch = NormalizeChannel(channel);
        var (fallbackMin, fallbackMax) = ScalarRange(channel);
        if (ch is null || clip is null)
            return (fallbackMin, fallbackMax);

        // Starting at the infinities means they survive only when nothing finite was observed,
        // which is tested below.
        double minObs = double.PositiveInfinity;
        double maxObs = double.NegativeInfinity;
        void Observe(double v)
        {
            if (!double.IsFinite(v))
                return;
            if (v < minObs) minObs = v;
            if (v > maxObs) maxObs = v;
        }

        // Only keys inside the clip count, so a key left beyond a shortened clip can't stretch the
        // range.
        foreach (var key in GetScalarKeys(clip, ch))
        {
            if (key.Offset >= 0 && key.Offset < clip.DurationFrames)
                Observe(key.Value);
        }

        // The live values at the first and last frame are included so a channel with no keys still
        // shapes the range.
        Observe(SampleScalarAtClip(clip, ch, 0));
        if (clip.DurationFrames > 1)
            Observe(SampleScalarAtClip(clip, ch, clip.DurationFrames - 1));

        if (!double.IsFinite(minObs) || !double.IsFinite(maxObs))
            return (fallbackMin, fallbackMax);

        switch (ch)
        {
            case "scale.a":
            case "scale.b":
            {
                double displayMax;
                // Small content (text clips, or peaks under 0.5) gets a tight range: a peak of
                // 0.25 gives ceil(0.25 × 1.5 × 20) / 20 = 0.4, and a peak of 0.1 rises to the 0.25
                // floor.
                if (clip.MediaType == ClipType.text || maxObs < 0.5)
                {
                    displayMax = Math.Max(0.25, Math.Ceiling(maxObs * 1.5 * 20) / 20);
                    displayMax = Math.Min(16, displayMax);
                }
                else
                {
                    // Larger content rounds up from 1.25 × the peak with a floor of 4: a peak of 1
                    // gives 4, a peak of 6 gives ceil(7.5) = 8, and nothing exceeds 16.
                    displayMax = Math.Min(16, Math.Max(4, Math.Ceiling(maxObs * 1.25)));
                }

                // Scale always starts at 0 and its top can end up below the fixed 4, so this range
                // may shrink as well as grow.
                double displayMin = 0;
                return (displayMin, Math.Max(0.1, displayMax));
            }
            case "rotation":
            {
                // Rotation grows past ±360 only in steps of 90: a minimum of -400 gives
                // floor(-4.44) × 90 = -450.
                double displayMin = minObs < fallbackMin
                    ? Math.Floor(minObs / 90) * 90
                    : fallbackMin;
                double displayMax = maxObs > fallbackMax
                    ? Math.Ceiling(maxObs / 90) * 90
                    : fallbackMax;
                return (displayMin, displayMax);
            }
            case "position.a":
            case "position.b":
            {
                // Position grows past [-1, 2] to the next whole number plus half a unit: a minimum
                // of -1.3 gives -2.5 and a maximum of 2.2 gives 3.5.
                double displayMin = minObs < fallbackMin
                    ? Math.Floor(minObs) - 0.5
                    : fallbackMin;
                double displayMax = maxObs > fallbackMax
                    ? Math.Ceiling(maxObs) + 0.5
                    : fallbackMax;
                return (displayMin, displayMax);
            }
            default:
                return (fallbackMin, fallbackMax);
        }
    }

    /// <summary>
    /// Writes one component of one key at a clip-local offset, creating the track if needed, and is
    /// the graph editor's add/edit command.
    /// </summary>
    public static EditResult UpsertScalarKey(
        ProjectSession session,
        string clipId,
        string channel,
        int offset,
        double value,
        Interpolation? interpolationOut = null)
    {
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return EditResult.Fail($"Unknown graph channel: {channel}");

        return WithUndo(session, () =>
        {
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;
            // The offset must lie in [0, DurationFrames); no timeline conversion is done here.
            if (offset < 0 || offset >= clip!.DurationFrames)
                return EditResult.Fail("Offset outside clip.");

            // When no interpolation is given the key becomes smooth even if it already had another
            // setting, unlike UpsertDouble's own null handling.
            var interp = interpolationOut ?? Interpolation.smooth;

            switch (ch)
            {
                case "opacity":
                    // Opacity and volume are clamped to their ScalarRange limits; rotation is
                    // stored unclamped.
                    UpsertDouble(clip, "opacity", offset, Math.Clamp(value, 0, 1), interp);
                    break;
                case "volume":
                    UpsertDouble(clip, "volume", offset, Math.Clamp(value, -60, 15), interp);
                    break;
                case "rotation":
                    UpsertDouble(clip, "rotation", offset, value, interp);
                    break;
                case "scale.a":
                case "scale.b":
                {
                    var track = clip.ScaleTrack ?? new KeyframeTrack<AnimPair>();
                    // The other component comes from the key already at this offset, or else from
                    // the sampled curve with the static size as the fallback, so editing width
                    // leaves height as it appears at that frame.
                    var existing = track.Keyframes.FirstOrDefault(k => k.Frame == offset)?.Value
                        ?? KeyframeMath.Sample(clip.ScaleTrack, offset, new AnimPair(clip.Transform.Width, clip.Transform.Height));
                    existing = ch == "scale.a"
                        ? new AnimPair(Math.Clamp(value, 0.0001, 16), existing.B)
                        : new AnimPair(existing.A, Math.Clamp(value, 0.0001, 16));

                    track.Upsert(new Keyframe<AnimPair> { Frame = offset, Value = existing, InterpolationOut = interp });
                    clip.ScaleTrack = track;
                    break;
                }
                case "position.a":
                case "position.b":
                {
                    var track = clip.PositionTrack ?? new KeyframeTrack<AnimPair>();
                    var existingKf = track.Keyframes.FirstOrDefault(k => k.Frame == offset);
                    var tlf = clip.StartFrame + offset;
                    // Same approach for position: an existing key wins, otherwise the curve is
                    // sampled with the clip's live top-left at this frame as the fallback.
                    var fallback = existingKf?.Value ?? KeyframeMath.Sample(
                        clip.PositionTrack,
                        offset,
                        new AnimPair(clip.TopLeftAt(tlf).X, clip.TopLeftAt(tlf).Y));
                    fallback = ch == "position.a"
                        ? new AnimPair(value, fallback.B)
                        : new AnimPair(fallback.A, value);
                    track.Upsert(new Keyframe<AnimPair> { Frame = offset, Value = fallback, InterpolationOut = interp });
                    clip.PositionTrack = track;
                    break;
                }
                case "crop.left":
                case "crop.top":
                case "crop.right":
                case "crop.bottom":
                {
                    var track = clip.CropTrack ?? new KeyframeTrack<Crop>();
                    // The crop is cloned before changing one edge, so the key already at this
                    // offset or the clip's static crop is not edited through a shared reference.
                    var existing = CloneCrop(
                        track.Keyframes.FirstOrDefault(k => k.Frame == offset)?.Value
                        ?? KeyframeMath.Sample(clip.CropTrack, offset, clip.Crop));

                    // SetCropComponent clamps the edge to [0, 1].
                    SetCropComponent(existing, ch, value);
                    track.Upsert(new Keyframe<Crop> { Frame = offset, Value = existing, InterpolationOut = interp });
                    clip.CropTrack = track;
                    break;
                }
            }

            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Moves a graph key to another offset and sets its value for this channel in the same step.
    /// </summary>
    public static EditResult MoveScalarKey(
        ProjectSession session,
        string clipId,
        string channel,
        int fromOffset,
        int toOffset,
        double value,
        Interpolation? interpolationOut = null)
    {
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return EditResult.Fail($"Unknown graph channel: {channel}");

        return WithUndo(session, () =>
        {
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;
            // Both offsets must lie inside the clip before any key is looked up.
            if (fromOffset < 0 || fromOffset >= clip!.DurationFrames)
                return EditResult.Fail("Source outside clip.");
            if (toOffset < 0 || toOffset >= clip.DurationFrames)
                return EditResult.Fail("Destination outside clip.");

            var keys = GetScalarKeys(clip, ch);
            var src = keys.FirstOrDefault(k => k.Offset == fromOffset);
            if (src is null)
                return EditResult.Fail("Keyframe not found.");
            // Landing on another key is refused instead of overwriting it, unlike MoveKeyframe,
            // which replaces the destination key.
            if (fromOffset != toOffset && keys.Any(k => k.Offset == toOffset))
                return EditResult.Fail("A keyframe already exists at the destination frame.");

            // Without an explicit interpolation the moved key keeps its source setting.
            var interp = interpolationOut ?? src.InterpolationOut;
            EditResult res;
            if (ch is "scale.a" or "scale.b")
            {
                res = MovePairScalarKey(clip, "scale", ch, fromOffset, toOffset, value, interp);
            }
            else if (ch is "position.a" or "position.b")
            {
                res = MovePairScalarKey(clip, "position", ch, fromOffset, toOffset, value, interp);
            }
            else if (ch.StartsWith("crop.", StringComparison.Ordinal))
            {
                res = MoveCropScalarKey(clip, ch, fromOffset, toOffset, value, interp);
            }
            else
            {
                // Scalar channels delete the source key and write a fresh one; if that removed the
                // track's last key, the upsert below creates a new track.
                if (fromOffset != toOffset)
                    RemoveDoubleAt(clip, ch, fromOffset);
                res = UpsertScalarKeyNoUndo(clip, ch, toOffset, value, interp);
            }

            if (!res.Ok) return res;
            session.MarkDirty();
            return EditResult.Success();
        });
    }

    /// <summary>
    /// Changes a key's outgoing interpolation while keeping its value by rewriting the key with the
    /// same value.
    /// </summary>
    public static EditResult SetInterpolation(
        ProjectSession session,
        string clipId,
        string channel,
        int offset,
        Interpolation interpolation)
    {
        var ch = NormalizeChannel(channel);
        if (ch is null)
            return EditResult.Fail($"Unknown graph channel: {channel}");

        return WithUndo(session, () =>
        {
            var find = FindEditableClip(session, clipId, out var clip);
            if (!find.Ok) return find;

            // The key is looked up through GetScalarKeys, so for pair and crop channels the whole
            // keyframe is rewritten with the new interpolation.
            var key = GetScalarKeys(clip!, ch).FirstOrDefault(k => k.Offset == offset);
            if (key is null)
                return EditResult.Fail("Keyframe not found.");

            var res = UpsertScalarKeyNoUndo(clip!, ch, offset, key.Value, interpolation);
            if (res.Ok)
                session.MarkDirty();
            return res;
        });
    }

    /// <summary>
    /// Same per-channel writes as UpsertScalarKey, but with no snapshot or dirty flag, and it fails
    /// on unknown channels, so MoveScalarKey and SetInterpolation can use it inside their own undo
    /// scope.
    /// </summary>
    private static EditResult UpsertScalarKeyNoUndo(Clip clip, string ch, int offset, double value, Interpolation interp)
    {
        switch (ch)
        {
            case "opacity":
                UpsertDouble(clip, "opacity", offset, Math.Clamp(value, 0, 1), interp);
                return EditResult.Success();
            case "volume":
                UpsertDouble(clip, "volume", offset, Math.Clamp(value, -60, 15), interp);
                return EditResult.Success();
            case "rotation":
                UpsertDouble(clip, "rotation", offset, value, interp);
                return EditResult.Success();
            case "scale.a":
            case "scale.b":
            {
                var track = clip.ScaleTrack ?? new KeyframeTrack<AnimPair>();
                // The untouched component comes from the key at this offset or the sampled curve,
                // as in UpsertScalarKey.
                var existing = track.Keyframes.FirstOrDefault(k => k.Frame == offset)?.Value
                    ?? KeyframeMath.Sample(clip.ScaleTrack, offset, new AnimPair(clip.Transform.Width, clip.Transform.Height));
                existing = ch == "scale.a"
                    ? new AnimPair(Math.Clamp(value, 0.0001, 16), existing.B)
                    : new AnimPair(existing.A, Math.Clamp(value, 0.0001, 16));
                track.Upsert(new Keyframe<AnimPair> { Frame = offset, Value = existing, InterpolationOut = interp });
                clip.ScaleTrack = track;
                return EditResult.Success();
            }
            case "position.a":
            case "position.b":
            {
                var track = clip.PositionTrack ?? new KeyframeTrack<AnimPair>();
                var existingKf = track.Keyframes.FirstOrDefault(k => k.Frame == offset);
                var tlf = clip.StartFrame + offset;
                // Falls back to the live top-left at the matching timeline frame when there is no
                // key to copy from.
                var fallback = existingKf?.Value ?? KeyframeMath.Sample(
                    clip.PositionTrack,
                    offset,
                    new AnimPair(clip.TopLeftAt(tlf).X, clip.TopLeftAt(tlf).Y));
                fallback = ch == "position.a"
                    ? new AnimPair(value, fallback.B)
                    : new AnimPair(fallback.A, value);
                track.Upsert(new Keyframe<AnimPair> { Frame = offset, Value = fallback, InterpolationOut = interp });
                clip.PositionTrack = track;
                return EditResult.Success();
            }
            case "crop.left":
            case "crop.top":
            case "crop.right":
            case "crop.bottom":
            {
                var track = clip.CropTrack ?? new KeyframeTrack<Crop>();
                // Cloning before SetCropComponent keeps the edit off the existing key's Crop
                // object and off clip.Crop.
                var existing = CloneCrop(
                    track.Keyframes.FirstOrDefault(k => k.Frame == offset)?.Value
                    ?? KeyframeMath.Sample(clip.CropTrack, offset, clip.Crop));
                SetCropComponent(existing, ch, value);
                track.Upsert(new Keyframe<Crop> { Frame = offset, Value = existing, InterpolationOut = interp });
                clip.CropTrack = track;
                return EditResult.Success();
            }
            default:
                return EditResult.Fail("Unsupported channel.");
        }
    }

    /// <summary>
    /// Moves one pair keyframe and replaces one of its components; the other component travels
    /// unchanged.
    /// </summary>
    private static EditResult MovePairScalarKey(
        Clip clip,
        string property,
        string channel,
        int fromOffset,
        int toOffset,
        double value,
        Interpolation interpolation)
    {
        var track = GetPairTrack(clip, property);
        // A null track also gives a null source here, so the later track! uses rely on this check.
        var src = track?.Keyframes.FirstOrDefault(k => k.Frame == fromOffset);
        if (src is null)
            return EditResult.Fail("Keyframe not found.");

        // A new pair is built so the source key's value is not edited through a shared reference.
        var merged = new AnimPair(src.Value.A, src.Value.B);
        // Channels ending in ".a" set the first component and all others the second; only scale is
        // clamped to [0.0001, 16].
        if (channel.EndsWith(".a", StringComparison.Ordinal))
            merged.A = property == "scale" ? Math.Clamp(value, 0.0001, 16) : value;
        else
            merged.B = property == "scale" ? Math.Clamp(value, 0.0001, 16) : value;

        // MoveScalarKey has already refused occupied destinations, so removing the source and
        // upserting at the destination can't replace another key.
        if (fromOffset != toOffset)
            track!.Keyframes.RemoveAll(k => k.Frame == fromOffset);

        track!.Upsert(new Keyframe<AnimPair>
        {
            Frame = toOffset,
            Value = merged,
            InterpolationOut = interpolation,
        });

        SetPairTrack(clip, property, track);
        return EditResult.Success();
    }

    /// <summary>
    /// Crop counterpart of MovePairScalarKey: copies the source rectangle, changes one edge and
    /// writes it at the destination.
    /// </summary>
    private static EditResult MoveCropScalarKey(
        Clip clip,
        string channel,
        int fromOffset,
        int toOffset,
        double value,
        Interpolation interpolation)
    {
        var track = clip.CropTrack;
        var src = track?.Keyframes.FirstOrDefault(k => k.Frame == fromOffset);
        if (src is null)
            return EditResult.Fail("Keyframe not found.");

        // A field-by-field copy so changing one edge doesn't touch the source key's Crop.
        var merged = new Crop
        {
            Left = src.Value.Left,
            Top = src.Value.Top,
            Right = src.Value.Right,
            Bottom = src.Value.Bottom,
        };

        SetCropComponent(merged, channel, value);

        if (fromOffset != toOffset)
            track!.Keyframes.RemoveAll(k => k.Frame == fromOffset);

        track!.Upsert(new Keyframe<Crop>
        {
            Frame = toOffset,
            Value = merged,
            InterpolationOut = interpolation,
        });

        clip.CropTrack = track;
        return EditResult.Success();
    }

    /// <summary>
    /// Clamps to [0, 1] first; a channel that is not one of the four crop edges leaves the crop
    /// unchanged.
    /// </summary>
    private static void SetCropComponent(Crop crop, string channel, double value)
    {
        value = Math.Clamp(value, 0, 1);
        switch (channel)
        {
            case "crop.left":
                crop.Left = value;
                break;
            case "crop.top":
                crop.Top = value;
                break;
            case "crop.right":
                crop.Right = value;
                break;
            case "crop.bottom":
                crop.Bottom = value;
                break;
        }
    }

    /// <summary>
    /// Projects a double track into graph keys sorted by frame; a null track yields an empty list,
    /// and out-of-range keys are kept.
    /// </summary>
    internal static List<ScalarKey> ToScalarList(KeyframeTrack<double>? track) =>
        track?.Keyframes
            .OrderBy(k => k.Frame)
            .Select(k => new ScalarKey(k.Frame, k.Value, k.InterpolationOut))
            .ToList()
        ?? new List<ScalarKey>();

    /// <summary>
    /// Picks the first (width or X) or second (height or Y) component of each pair key.
    /// </summary>
    internal static List<ScalarKey> ToPairScalarList(KeyframeTrack<AnimPair>? track, bool first) =>
        track?.Keyframes
            .OrderBy(k => k.Frame)
            .Select(k => new ScalarKey(k.Frame, first ? k.Value.A : k.Value.B, k.InterpolationOut))
            .ToList()
        ?? new List<ScalarKey>();

    /// <summary>
    /// The selector picks which crop edge becomes the scalar value.
    /// </summary>
    internal static List<ScalarKey> ToCropScalarList(KeyframeTrack<Crop>? track, Func<Crop, double> component) =>
        track?.Keyframes
            .OrderBy(k => k.Frame)
            .Select(k => new ScalarKey(k.Frame, component(k.Value), k.InterpolationOut))
            .ToList()
        ?? new List<ScalarKey>();

    /// <summary>
    /// Trims and lower-cases, then maps each name to a graph channel, where bare "scale",
    /// "position" and "crop" select their first component; anything else gives null.
    /// </summary>
    private static string? NormalizeChannel(string channel) => channel.Trim().ToLowerInvariant() switch
    {
        "opacity" => "opacity",
        "scale.a" or "scale" => "scale.a",
        "scale.b" => "scale.b",
        "volume" => "volume",
        "rotation" => "rotation",
        "crop.left" or "crop" => "crop.left",
        "crop.top" => "crop.top",
        "crop.right" => "crop.right",
        "crop.bottom" => "crop.bottom",
        "position.a" or "position" => "position.a",
        "position.b" => "position.b",
        _ => null,
    };

    /// <summary>
    /// The snapshot is taken before the action runs, so a failed result can undo the record; a
    /// thrown exception skips the rollback.
    /// </summary>
    private static EditResult WithUndo(ProjectSession session, Func<EditResult> action)
    {
        session.RecordBeforeEdit();
        var result = action();
        if (!result.Ok)
            session.RollbackLastRecord();
        return result;
    }

    private static EditResult FindEditableClip(ProjectSession session, string clipId, out Clip? clip)
    {
        clip = null;
        // Tracks are searched in order and the first clip with a matching Id wins.
        foreach (var track in session.ActiveTimeline.Tracks)
        {
            clip = track.Clips.FirstOrDefault(c => c.Id == clipId);
            // On a locked track the clip is still returned through the out parameter, but the
            // result is a failure.
            if (clip is not null)
                return track.Locked
                    ? EditResult.Fail("Track is locked — unlock it before editing.")
                    : EditResult.Success();
        }

        return EditResult.Fail($"Clip not found: {clipId}");
    }

    /// <summary>
    /// Offset is set even when the frame falls outside the clip; only the return value says whether
    /// it is usable.
    /// </summary>
    private static bool TryOffset(Clip clip, int timelineFrame, out int offset)
    {
        offset = timelineFrame - clip.StartFrame;
        return offset >= 0 && offset < clip.DurationFrames;
    }

    private static string? Normalize(string property)
    {
        // Maps names to the six base properties, so ".a"/".b" component names address the whole
        // pair track; anything else gives null.
        var p = property.Trim().ToLowerInvariant();
        return p switch
        {
            "opacity" or "volume" or "rotation" or "position" or "scale" or "crop" => p,
            "scale.a" or "scale.b" => "scale",
            "position.a" or "position.b" => "position",
            _ => null,
        };
    }

    /// <summary>
    /// Inserts or replaces the key at an offset, creating the track when the property has none.
    /// </summary>
    private static void UpsertDouble(
        Clip clip,
        string property,
        int offset,
        double value,
        Interpolation? interp = null)
    {
        // An unknown property name gets a new track that SetDoubleTrack then drops, so nothing is
        // stored.
        var track = GetDoubleTrack(clip, property) ?? new KeyframeTrack<double>();
        var existing = track.Keyframes.FirstOrDefault(k => k.Frame == offset);
        track.Upsert(new Keyframe<double>
        {
            Frame = offset,
            Value = value,
            InterpolationOut = interp ?? existing?.InterpolationOut ?? Interpolation.smooth,
        });
        SetDoubleTrack(clip, property, track);
    }

    private static void UpsertPair(
        Clip clip,
        string property,
        int offset,
        AnimPair value,
        Interpolation? interp = null)
    {
        // Same rules as UpsertDouble for the scale and position pair tracks.
        var track = GetPairTrack(clip, property) ?? new KeyframeTrack<AnimPair>();
        var existing = track.Keyframes.FirstOrDefault(k => k.Frame == offset);
        track.Upsert(new Keyframe<AnimPair>
        {
            Frame = offset,
            Value = value,
            InterpolationOut = interp ?? existing?.InterpolationOut ?? Interpolation.smooth,
        });
        SetPairTrack(clip, property, track);
    }

    private static void UpsertCrop(Clip clip, int offset, Crop value, Interpolation? interp = null)
    {
        // Same rules as UpsertDouble for the crop track.
        var track = clip.CropTrack ?? new KeyframeTrack<Crop>();
        var existing = track.Keyframes.FirstOrDefault(k => k.Frame == offset);
        track.Upsert(new Keyframe<Crop>
        {
            Frame = offset,
            Value = value,
            InterpolationOut = interp ?? existing?.InterpolationOut ?? Interpolation.smooth,
        });
        clip.CropTrack = track;
    }

    /// <summary>
    /// Returns how many keys sat at the offset; 0 means nothing changed and the clip was not
    /// touched.
    /// </summary>
    private static int RemoveDoubleAt(Clip clip, string property, int offset)
    {
        var track = GetDoubleTrack(clip, property);
        if (track is null) return 0;
        int removed = track.Keyframes.RemoveAll(k => k.Frame == offset);
        if (removed == 0) return 0;
        // A track left with no keys is cleared to null instead of staying empty on the clip.
        SetDoubleTrack(clip, property, track.Keyframes.Count == 0 ? null : track);
        return removed;
    }

    private static int RemovePairAt(Clip clip, string property, int offset)
    {
        var track = GetPairTrack(clip, property);
        if (track is null) return 0;
        int removed = track.Keyframes.RemoveAll(k => k.Frame == offset);
        if (removed == 0) return 0;
        // Empty pair tracks are cleared the same way.
        SetPairTrack(clip, property, track.Keyframes.Count == 0 ? null : track);
        return removed;
    }

    private static int RemoveCropAt(Clip clip, int offset)
    {
        var track = clip.CropTrack;
        if (track is null) return 0;
        int removed = track.Keyframes.RemoveAll(k => k.Frame == offset);
        if (removed == 0) return 0;
        // An empty crop track is cleared to null as well.
        clip.CropTrack = track.Keyframes.Count == 0 ? null : track;
        return removed;
    }

    /// <summary>
    /// Any name other than the three scalar properties gives null, which callers treat as having no
    /// track.
    /// </summary>
    private static KeyframeTrack<double>? GetDoubleTrack(Clip clip, string property) =>
        property switch
        {
            "opacity" => clip.OpacityTrack,
            "volume" => clip.VolumeTrack,
            "rotation" => clip.RotationTrack,
            _ => null,
        };

    /// <summary>
    /// Unknown names are ignored, so a write for them has no effect.
    /// </summary>
    private static void SetDoubleTrack(Clip clip, string property, KeyframeTrack<double>? track)
    {
        switch (property)
        {
            case "opacity":
                clip.OpacityTrack = track;
                break;
            case "volume":
                clip.VolumeTrack = track;
                break;
            case "rotation":
                clip.RotationTrack = track;
                break;
        }
    }

    /// <summary>
    /// Only "scale" and "position" map to pair tracks; normalized names must be passed, not
    /// ".a"/".b" ones.
    /// </summary>
    private static KeyframeTrack<AnimPair>? GetPairTrack(Clip clip, string property) =>
        property switch
        {
            "scale" => clip.ScaleTrack,
            "position" => clip.PositionTrack,
            _ => null,
        };

    /// <summary>
    /// Unknown names are ignored here too.
    /// </summary>
    private static void SetPairTrack(Clip clip, string property, KeyframeTrack<AnimPair>? track)
    {
        switch (property)
        {
            case "scale":
                clip.ScaleTrack = track;
                break;
            case "position":
                clip.PositionTrack = track;
                break;
        }
    }

    /// <summary>
    /// A field-by-field copy, so the result shares no object with the source rectangle.
    /// </summary>
    private static Crop CloneCrop(Crop c) =>
        new()
        {
            Left = c.Left,
            Top = c.Top,
            Right = c.Right,
            Bottom = c.Bottom,
        };
}
