/*
 * Implements the multicam tool handlers (create, ungroup, switch angles, read back) and a
 * read-only timeline check. Each handler reads the current session through GetSession and parses
 * its JSON arguments, rejecting bad input with an InvalidOperationException whose message names
 * the offending index. Each then delegates the real work to MulticamCommands. The mutating
 * handlers snapshot the active timeline before calling MulticamCommands and pass that snapshot to
 * GetMutationResult together with a payload describing the change. Create first aligns its members
 * against a chosen master and only then builds the group, while ValidateTimeline only collects
 * errors and warnings and changes nothing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Audio;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Validates every member against the manifest, picks a master, aligns members to it, then
    /// builds the group; alignment failures do not stop creation and are reported as needsAttention
    /// instead.
    /// </summary>
    private static object ManageMulticamCreate(JsonObject args)
    {
        var session = GetSession();
        var mode = args["mode"]?.GetValue<string>() ?? "cut";
        _ = mode;
        // A missing value, a non-array or a one-element array all fail here, so a group always
        // starts with at least two members.
        if (args["members"] is not JsonArray mems || mems.Count < 2)
        {
            throw new InvalidOperationException("create.members requires at least two entries (cameras and mics).");
        }

        var specs = new List<MulticamCommands.MemberSpec>();
        // Ordinal comparison makes the duplicate check case-sensitive, so "A" and "a" count as
        // different media references.
        var seenRefs = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < mems.Count; i++)
        {
            if (mems[i] is not JsonObject m)
            {
                throw new InvalidOperationException($"create.members[{i}] must be an object.");
            }

            var mediaRef = (m["mediaRef"]?.GetValue<string>() ?? throw new InvalidOperationException($"create.members[{i}]: mediaRef is required"));
            if (!seenRefs.Add(mediaRef))
            {
                throw new InvalidOperationException($"create.members[{i}]: duplicate mediaRef {mediaRef}");
            }

            // An absent kind defaults to angle, and parsing ignores case, so "MIC" or "Both" are
            // accepted.
            if (!Enum.TryParse<MulticamMemberKind>(m["kind"]?.GetValue<string>() ?? "angle", ignoreCase: true, out var kind))
            {
                throw new InvalidOperationException($"create.members[{i}]: kind must be angle, mic, or both.");
            }

            var asset = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef) ?? throw new InvalidOperationException($"create.members[{i}]: media not found: {mediaRef}");
            // Angle members must be video. Mic members may be an audio asset or any asset flagged
            // HasAudio, with a null flag counted as no audio. Both members must be video and also
            // flagged HasAudio.
            switch (kind)
            {
                case MulticamMemberKind.angle:
                    if (asset.Type != ClipType.video)
                    {
                        throw new InvalidOperationException($"create.members[{i}]: angle members must be video.");
                    }
                    break;
                case MulticamMemberKind.mic:
                    if (asset.Type != ClipType.audio && !(asset.HasAudio ?? false))
                    {
                        throw new InvalidOperationException($"create.members[{i}]: mic members need audio.");
                    }
                    break;
                case MulticamMemberKind.both:
                    if (asset.Type != ClipType.video || !(asset.HasAudio ?? false))
                    {
                        throw new InvalidOperationException($"create.members[{i}]: 'both' members must be video with audio.");
                    }
                    break;
            }

            // The optional per-member offsetSeconds travels twice: on the spec here and in the
            // pinned list handed to the sync step below.
            specs.Add(new MulticamCommands.MemberSpec
            {
                MediaRef = mediaRef,
                Kind = kind,
                AngleLabel = m["angleLabel"]?.GetValue<string>(),
                PinnedOffsetSeconds = Num(m["offsetSeconds"]),
            });
        }

        // Master precedence is the explicit master argument, then the first angle or both member,
        // then the first member. For members [mic A, angle B, both C] with no master given, B is
        // chosen.
        var master = args["master"]?.GetValue<string>()
                     ?? specs.FirstOrDefault(s => s.Kind == MulticamMemberKind.angle || s.Kind == MulticamMemberKind.both)?.MediaRef
                     ?? specs[0].MediaRef;
        // When searchWindowSeconds is not supplied, 240 seconds is passed to the sync step.
        var searchWindowSeconds = Num(args["searchWindowSeconds"]) ?? 240.0;
        var pinned = specs
            .Select(s => (MediaRef: s.MediaRef, OffsetSeconds: s.PinnedOffsetSeconds))
            .ToList();
        MulticamMemberSync.Outcome sync;
        // The asynchronous sync is blocked on with GetAwaiter().GetResult(), so the handler stays
        // synchronous and any exception surfaces unwrapped rather than as an AggregateException.
        // The resolver returns null for a reference missing from the manifest.
        sync = MulticamMemberSync.SyncAsync(master, pinned, (mediaRef) =>
        {
            var asset = session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
            return asset == null ? null : ResolveAssetPath(session, asset);
        }, searchWindowSeconds, 0.5).GetAwaiter().GetResult();

        // ToDictionary throws if the manifest holds two entries with the same Id.
        var durations = session.Manifest.Entries.ToDictionary(e => e.Id, e => e.Duration, StringComparer.Ordinal);
        var types = session.Manifest.Entries.ToDictionary(e => e.Id, e => e.Type, StringComparer.Ordinal);
        // The snapshot must be taken before CreateGroup so the mutation result is built against
        // the pre-change timeline.
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = MulticamCommands.CreateGroup(session, specs, sync.Maps, master, durations, types, args["name"]?.GetValue<string>(), args["startFrame"]?.GetValue<int>(), out var createRes);
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Error ?? "manage_multicam.create failed");
        }

        // Sync failures are merged only after CreateGroup succeeds; if creation fails, the
        // exception above is thrown and they are never reported.
        foreach ((var failedRef, var failReason) in sync.Failures)
        {
            createRes.NeedsAttention.Add((failedRef, failReason));
        }

        var payload = new Dictionary<string, object>
        {
            ["created"] = new
            {
                groupId = createRes.GroupId,
                clipIds = createRes.ClipIds,
                members = MemberRows(session, createRes.GroupId),
                needsAttention = createRes.NeedsAttention.Select(n => new { mediaRef = n.Item1, reason = n.Item2 }).ToList(),
            }
        };
        return GetMutationResult(session, before, createRes.ClipIds, payload);
    }

    /// <summary>
    /// Requires an explicit groupId, unlike the other multicam handlers, which can fall back to
    /// clipId or a sole group.
    /// </summary>
    private static object ManageMulticamUngroup(JsonObject args)
    {
        var session = GetSession();
        var groupId = args["groupId"]?.GetValue<string>() ?? throw new InvalidOperationException("ungroup.groupId is required");
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var result = MulticamCommands.Ungroup(session, groupId);
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Error ?? "ungroup failed");
        }

        return GetMutationResult(session, before, null, new Dictionary<string, object>
        {
            ["ungrouped"] = groupId,
        });
    }

    /// <summary>
    /// Applies each entry in order through MulticamCommands.ChangeCam and sums its counters.
    /// Because entries are handled one at a time, an invalid later entry throws after earlier
    /// entries have already been applied.
    /// </summary>
    private static object ChangeCam(JsonObject args)
    {
        var session = GetSession();
        var groupId = ResolveMulticamGroupId(session, args);
        if (args["entries"] is not JsonArray entriesNode || entriesNode.Count == 0)
        {
            throw new InvalidOperationException("change_cam: entries requires at least one {range, angle} or {range, layout, angles} entry.");
        }

        var durations = session.Manifest.Entries.ToDictionary(e => e.Id, e => e.Duration, StringComparer.Ordinal);
        // Assets without recorded source dimensions are passed as 0 by 0.
        var srcDims = session.Manifest.Entries.ToDictionary(e => e.Id, e => (Width: e.SourceWidth ?? 0.0, Height: e.SourceHeight ?? 0.0), StringComparer.Ordinal);
        var before = TakeTimelineSnapshot(session.ActiveTimeline);
        var switched = 0;
        var merged = 0;
        var overlayClipIds = new List<string>();
        var applied = new List<object>();
        var clamped = new List<object>();
        var skipped = new List<object>();
        // These track the smallest start and largest end over all applied ranges. Applied [10,20)
        // then [5,12) gives lo 5 and hi 20, which bounds the program readback.
        int? programLo = null;
        int? programHi = null;
        // Declared outside the loop because ChangeCam assigns it through an out parameter on every
        // entry.
        MulticamCommands.SwitchResult res = default;
        foreach ((var i, var node) in entriesNode.Select((n, i) => (i, n)))
        {
            if (node is not JsonObject obj)
            {
                throw new InvalidOperationException($"entries[{i}] must be an object.");
            }

            // A range is exactly two frame numbers, read as half-open [start, end).
            if (obj["range"] is not JsonArray r || r.Count != 2)
            {
                throw new InvalidOperationException($"entries[{i}]: range must be [startFrame, endFrame).");
            }

            var start = (r[0] ?? throw new InvalidOperationException($"entries[{i}]: bad range")).GetValue<int>();
            var end = (r[1] ?? throw new InvalidOperationException($"entries[{i}]: bad range")).GetValue<int>();
            // An empty range such as [30,30) is rejected along with reversed ones.
            if (start >= end)
            {
                throw new InvalidOperationException($"entries[{i}]: range must be [startFrame, endFrame) with start < end.");
            }

            List<string>? extras = null;
            LayoutKind kind = LayoutKind.Full;
            string angle;
            var layoutName = obj["layout"]?.GetValue<string>();
            // A non-empty layout selects the split-screen path; an empty string is treated the
            // same as no layout and falls through to the full-frame angle path.
            if (layoutName != null && layoutName.Length > 0)
            {
                if (obj["angle"] != null)
                {
                    throw new InvalidOperationException($"entries[{i}]: pass angle for a full-frame switch OR layout + angles, not both.");
                }

                try
                {
                    kind = LayoutEngine.ParseKind(layoutName);
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidOperationException($"entries[{i}]: {ex.Message}");
                }

                // If the name parses to Full, it is rejected here, because full-frame switches
                // must use angle rather than layout.
                if (kind == LayoutKind.Full)
                {
                    var valid = string.Join(", ", LayoutEngine.AllKinds.Where(k => k != LayoutKind.Full).Select(LayoutEngine.RawValue));
                    throw new InvalidOperationException($"entries[{i}]: unknown layout '{layoutName}'. Valid: {valid}. For full frame, pass angle instead.");
                }

                if (obj["angles"] is not JsonArray anglesArr || anglesArr.Count == 0)
                {
                    var slots = string.Join(", ", LayoutEngine.SlotNames(kind));
                    throw new InvalidOperationException($"entries[{i}]: layout needs angles — angleLabels in slot order ({slots}); fewer than slots leaves cells empty.");
                }

                var labels = new List<string>();
                for (var a = 0; a < anglesArr.Count; a++)
                {
                    if (anglesArr[a]?.GetValue<string>() is not { } s)
                    {
                        throw new InvalidOperationException($"entries[{i}].angles[{a}] must be a string.");
                    }

                    labels.Add(s);
                }

                // The first label becomes the primary angle and the rest become extras in slot
                // order; with a single label extras stays null.
                angle = labels[0];
                if (labels.Count > 1)
                {
                    extras = labels.Skip(1).ToList();
                }
            }
            else
            {
                angle = obj["angle"]?.GetValue<string>()
                        ?? throw new InvalidOperationException($"entries[{i}]: angle is required for full-frame switch.");
            }

            var result = MulticamCommands.ChangeCam(session, groupId, start, end, angle, extras, kind, durations, srcDims, out res);
            if (!result.Ok)
            {
                throw new InvalidOperationException(result.Error ?? "change_cam failed");
            }

            switched += res.Switched;
            merged += res.Merged;
            overlayClipIds.AddRange(res.OverlayClipIds);
            // Applied ranges can differ from the requested one; requested-versus-effective pairs
            // are reported separately under clamped.
            foreach ((var from, var to) in res.Applied)
            {
                applied.Add(new int[]
                {
                    from,
                    to,
                });
                programLo = !programLo.HasValue ? from : Math.Min(programLo.Value, from);
                programHi = !programHi.HasValue ? to : Math.Max(programHi.Value, to);
            }

            // Each clamp is reported with the requested range, the range actually used and the
            // reason.
            foreach ((var req1, var req2, var eff1, var eff2, var reason) in res.Clamped)
            {
                clamped.Add(new
                {
                    requested = new int[]
                    {
                        req1,
                        req2,
                    },
                    effective = new int[]
                    {
                        eff1,
                        eff2,
                    },
                    reason = reason,
                });
            }

            // Skipped ranges were not applied and carry the error that prevented them.
            foreach ((var skip1, var skip2, var why) in res.Skipped)
            {
                skipped.Add(new
                {
                    range = new int[]
                    {
                        skip1,
                        skip2,
                    },
                    error = why,
                });
            }
        }

        // Only groupId and switched are always present; the other keys are added just when they
        // have content.
        var cam = new Dictionary<string, object>
        {
            ["groupId"] = groupId,
            ["switched"] = switched,
        };
        if (merged > 0)
        {
            cam["cutsMerged"] = merged;
        }

        if (overlayClipIds.Count > 0)
        {
            cam["overlayClipIds"] = overlayClipIds;
        }

        // Program rows are returned only when at least one range was applied, limited to the lo to
        // hi span.
        if (programLo is int lo && programHi is int hi)
        {
            cam["program"] = MulticamCommands.ProgramRows(session, groupId, lo, hi);
        }

        if (clamped.Count > 0)
        {
            cam["clamped"] = clamped;
        }

        if (skipped.Count > 0)
        {
            cam["skipped"] = skipped;
        }

        return GetMutationResult(session, before, null, cam);
    }

    /// <summary>
    /// Returns the group's members, program rows and track indexes. Either frame bound may be
    /// omitted; the ordering check runs only when both are given.
    /// </summary>
    private static object GetMulticam(JsonObject args)
    {
        var session = GetSession();
        var groupId = ResolveMulticamGroupId(session, args);
        var group = MulticamCommands.FindGroup(session, groupId) ?? throw new InvalidOperationException("No multicam group '" + groupId + "'.");
        var startFrame = args["startFrame"]?.GetValue<int>();
        var endFrame = args["endFrame"]?.GetValue<int>();
        if (startFrame != null && endFrame != null && startFrame.Value >= endFrame.Value)
        {
            throw new InvalidOperationException("startFrame must be less than endFrame");
        }

        return new
        {
            groupId = groupId,
            name = group.Name,
            members = MemberRows(session, groupId),
            program = MulticamCommands.ProgramRows(session, groupId, startFrame, endFrame),
            tracks = MulticamCommands.TrackIndexes(session, groupId),
        };
    }

    /// <summary>
    /// Resolution order is explicit groupId, then the group owning clipId, then the project's
    /// single group. An explicit id is checked for existence before it is returned.
    /// </summary>
    private static string ResolveMulticamGroupId(Dalrenor.Core.Session.ProjectSession session, JsonObject args)
    {
        var explicitId = args["groupId"]?.GetValue<string>();
        if (explicitId != null && explicitId.Length > 0)
        {
            _ = MulticamCommands.FindGroup(session, explicitId) ?? throw new InvalidOperationException("No multicam group '" + explicitId + "'.");
            return explicitId;
        }

        var clipId = args["clipId"]?.GetValue<string>();
        if (clipId != null && clipId.Length > 0)
        {
            return (MulticamCommands.FindGroupOfClip(session, clipId) ?? throw new InvalidOperationException("Clip '" + clipId + "' is not part of a multicam group.")).Id;
        }

        // With neither, the project's only multicam group is meant.
        if (session.ProjectFile.MulticamGroups is { Count: 1 } groups)
            return groups[0].Id;
        // Reached when neither id was given and the project has zero groups or more than one.
        throw new InvalidOperationException("Pass groupId or clipId.");
    }

    /// <summary>
    /// Returns an empty list for an unknown group instead of throwing, so callers need not check
    /// first.
    /// </summary>
    private static List<object> MemberRows(Dalrenor.Core.Session.ProjectSession session, string groupId)
    {
        var group = MulticamCommands.FindGroup(session, groupId);
        if (group == null)
        {
            return new List<object>();
        }

        // isMaster is true only for the member whose Id equals the group's MasterMemberId.
        return group.Members.Select(m => (object)new
        {
            id = m.Id,
            mediaRef = m.MediaRef,
            kind = m.Kind.ToString(),
            angleLabel = m.AngleLabel,
            offsetSeconds = m.Sync.OffsetSeconds,
            confidence = m.Sync.Confidence,
            locked = m.Sync.Locked,
            isMaster = m.Id == group.MasterMemberId,
        }).ToList();
    }

    /// <summary>
    /// Walks every clip of the active timeline and collects problems without changing anything.
    /// Errors make the status failed; warnings alone leave it ok.
    /// </summary>
    private static object ValidateTimeline(JsonObject args)
    {
        var session = GetSession();
        var timeline = session.ActiveTimeline;
        var errors = new List<object>();
        var warnings = new List<object>();
        // A timeline with no tracks gets both this error and the no-clips warning below.
        if (timeline.Tracks.Count == 0)
        {
            errors.Add(Issue("error", "timeline", "Timeline has no tracks."));
        }

        if (!timeline.Tracks.SelectMany(t => t.Clips).Any())
        {
            warnings.Add(Issue("warning", "timeline", "Timeline has no clips."));
        }

        var assets = session.Manifest.Entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        foreach (var track in timeline.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                // The duration check runs before the type-specific checks, so a text or sequence
                // clip can report this error as well.
                if (clip.DurationFrames <= 0)
                {
                    errors.Add(Issue("error", clip.Id, "Clip has non-positive duration."));
                }

                // Text clips have no media, so after the content check they skip all media
                // lookups.
                if (clip.MediaType == ClipType.text)
                {
                    if (string.IsNullOrWhiteSpace(clip.TextContent))
                    {
                        warnings.Add(Issue("warning", clip.Id, "Text clip has empty content."));
                    }
                    continue;
                }

                // A clip with no media reference cannot be checked further, so it moves straight
                // to the next clip.
                if (string.IsNullOrEmpty(clip.MediaRef))
                {
                    errors.Add(Issue("error", clip.Id, "Clip has empty mediaRef."));
                    continue;
                }

                // Nested sequences are looked up by id among the project's timelines rather than
                // in the media manifest.
                if (clip.MediaType == ClipType.sequence || clip.SourceClipType == ClipType.sequence)
                {
                    var nested = session.ProjectFile.Timelines.FirstOrDefault(t => t.Id == clip.MediaRef);
                    if (nested == null)
                    {
                        errors.Add(Issue("error", clip.Id, "Nested timeline not found: " + clip.MediaRef));
                    }
                    else if (nested.TotalFrames == 0)
                    {
                        warnings.Add(Issue("warning", clip.Id, "Nested timeline \"" + nested.Name + "\" is empty; this clip shows and plays nothing."));
                    }
                    continue;
                }

                if (!assets.TryGetValue(clip.MediaRef, out var asset))
                {
                    errors.Add(Issue("error", clip.Id, "Media asset not found: " + clip.MediaRef));
                    continue;
                }

                var resolved = ResolveAssetPath(session, asset);
                // Media counts as offline when no path can be resolved or the resolved file does
                // not exist on disk.
                if (resolved == null || !File.Exists(resolved))
                {
                    errors.Add(Issue("error", clip.Id, "Offline media: " + asset.Name));
                }
            }
        }

        var presetId = args["exportPresetId"]?.GetValue<string>();
        // An unknown export preset is only a warning and does not fail validation.
        if (presetId != null && presetId.Length > 0 && PresetStore.Shared.GetExportPreset(presetId) == null)
        {
            warnings.Add(Issue("warning", "exportPreset", "Export preset not found: " + presetId));
        }

        // Status is failed whenever any error was recorded; the timeline block reports the active
        // timeline's rate and size for context.
        return new
        {
            status = errors.Count == 0 ? "ok" : "failed",
            errorCount = errors.Count,
            warningCount = warnings.Count,
            errors = errors,
            warnings = warnings,
            timeline = new
            {
                frameCount = timeline.TotalFrames,
                fps = timeline.Fps,
                rateNumerator = timeline.Rate.Numerator,
                rateDenominator = timeline.Rate.Denominator,
                dropFrame = timeline.UsesDropFrame,
                width = timeline.Width,
                height = timeline.Height,
            }
        };
    }

    /// <summary>
    /// Builds the anonymous issue object used in both the errors and warnings lists.
    /// </summary>
    private static object Issue(string severity, string subject, string message)
    {
        return new { severity = severity, subject = subject, message = message };
    }
}
