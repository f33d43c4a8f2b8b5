/*
 * Runs the core editing commands end to end on sessions created through ProjectHub. The commands
 * cover adding, trimming, splitting, moving and deleting clips, the undo history, markers,
 * transitions and keyframes. They also cover saving and reopening packages, resolving media,
 * mattes, multicam groups and export checks. Each edit returns a result whose Ok flag the tests
 * assert, and a refused edit is expected to leave the spans as they were. The static helpers
 * OpenNew, Image and Spans are shared with TimelineEditingTests through a using static import.
 * Tests that write to disk use a fresh temporary folder and delete it in finally.
 */
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>The editor's jobs, run on the session ProjectHub hands out, as the app and the MCP tools do.</summary>
[Collection("ProjectHub")]
public class ProjectEditingTests
{
    /// <summary>
    /// Replaces ProjectHub's active session, so this class sits in the ProjectHub collection and
    /// does not run alongside the others in it.
    /// </summary>
    internal static ProjectSession OpenNew()
    {
        ProjectHub.ActiveSession = ProjectSession.CreateNew();
        return ProjectHub.ActiveSession!;
    }

    /// <summary>
    /// An image clip is placed without any media file. StartFrame and DurationFrames fix its span.
    /// </summary>
    internal static Clip Image(int start, int duration) => new()
    {
        MediaRef = "still", MediaType = ClipType.image, SourceClipType = ClipType.image,
        StartFrame = start, DurationFrames = duration,
    };

    /// <summary>
    /// Lists each clip's start and end frames on one track, in the track's clip order, so
    /// assertions can compare plain spans.
    /// </summary>
    internal static List<(int Start, int End)> Spans(ProjectSession session, int track = 0) =>
        session.ActiveTimeline.Tracks[track].Clips.Select(c => (c.StartFrame, c.EndFrame)).ToList();

    [Fact]
    public void SavedProjectOpensTheSame()
    {
        var session = OpenNew();
        var clip = Image(0, 90);
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        Assert.True(EditCommands.AddClip(session, 0, Image(90, 30)).Ok);
        Assert.True(EditCommands.AddMarker(session, 45, "beat").Ok);
        // Stamping at frame 10 adds an opacity key, so the saved file carries animation, a marker
        // and two clips.
        Assert.True(KeyframeCommands.StampOpacity(session, clip.Id, 10).Ok);
        session.Manifest.Entries.Add(new MediaManifestEntry
        {
            Id = "still", Name = "still.png", Type = ClipType.image, Source = MediaSource.External("/media/still.png"),
        });
        // A unique folder name ending in .dalrenor. Save creates the package there, and finally
        // removes it with everything inside.
        var dir = Path.Combine(Path.GetTempPath(), "dalrenor-test-" + Guid.NewGuid().ToString("N") + ".dalrenor");
        try
        {
            var revision = session.Revision;
            // Saving clears the dirty flag and moves Revision forward.
            session.Save(dir);
            Assert.False(session.IsDirty);
            Assert.True(session.Revision > revision);

            var reopened = ProjectSession.Open(dir);
            // Comparing the encoded forms checks the whole project and manifest at once rather
            // than field by field.
            Assert.Equal(session.ProjectFile.Encode(), reopened.ProjectFile.Encode());
            Assert.Equal(session.Manifest.Encode(), reopened.Manifest.Encode());
            var source = Assert.IsType<MediaSource.ExternalSource>(reopened.Manifest.Entries[0].Source);
            // An external source keeps its absolute path across the round trip.
            Assert.Equal("/media/still.png", source.AbsolutePath);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void ClipEditsAddTrimSplitMoveAndRippleDelete()
    {
        var session = OpenNew();
        var a = Image(0, 100);
        var b = Image(100, 50);
        Assert.True(EditCommands.AddClip(session, 0, a).Ok);
        Assert.True(EditCommands.AddClip(session, 0, b).Ok);

        // Moving a's right edge from 100 to 80 opens a 20-frame gap before b.
        Assert.True(EditCommands.TrimClipEdge(session, a.Id, leftEdge: false, edgeFrame: 80).Ok);
        Assert.Equal([(0, 80), (100, 150)], Spans(session));

        // Splitting at 30 leaves a as the left piece and adds a right piece from 30 to 80.
        Assert.True(EditCommands.SplitClip(session, a.Id, 30).Ok);
        Assert.Equal([(0, 30), (30, 80), (100, 150)], Spans(session));

        Assert.True(EditCommands.MoveClip(session, b.Id, 0, 200).Ok);
        Assert.Equal([(0, 30), (30, 80), (200, 250)], Spans(session));

        // The middle clip is the right piece from that split.
        var middle = session.ActiveTimeline.Tracks[0].Clips[1].Id;
        // Ripple delete closes the gap: removing 30 to 80 pulls the clip at 200 left by those 50
        // frames, to 150.
        Assert.True(EditCommands.RemoveClips(session, [middle], ripple: true).Ok);
        Assert.Equal([(0, 30), (150, 200)], Spans(session));

        // An insert inside a clip cuts it there and pushes its tail past the inserted clip.
        Assert.True(EditCommands.InsertClips(session, 0, 160, [Image(0, 20)]).Ok);
        Assert.Equal([(0, 30), (150, 160), (160, 180), (180, 220)], Spans(session));
    }

    [Fact]
    public void OverwriteSplitsTheClipItLandsInside()
    {
        var session = OpenNew();
        Assert.True(EditCommands.AddClip(session, 0, Image(0, 100)).Ok);
        // Overwriting 40 to 60 inside a clip from 0 to 100 leaves its head and tail on either side
        // of the new clip, and nothing is pushed later.
        Assert.True(EditCommands.AddClip(session, 0, Image(40, 20), overwrite: true).Ok);
        Assert.Equal([(0, 40), (40, 60), (60, 100)], Spans(session));
    }

    [Fact]
    public void UndoAndRedoWalkTheHistory()
    {
        var session = OpenNew();
        var clip = Image(0, 60);
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        Assert.True(EditCommands.MoveClip(session, clip.Id, 0, 30).Ok);

        // Each Undo takes back one edit: first the move, then the add.
        session.Undo();
        Assert.Equal([(0, 60)], Spans(session));
        session.Undo();
        Assert.Empty(Spans(session));
        // After every edit is undone, the new session counts as unchanged again.
        Assert.False(session.IsDirty);

        session.Redo();
        session.Redo();
        Assert.Equal([(30, 90)], Spans(session));
        // Two Redo calls replay both edits, leaving nothing more to redo.
        Assert.False(session.CanRedo());
    }

    [Fact]
    public void MarkersAreAddedMovedAndRemoved()
    {
        var session = OpenNew();
        Assert.True(EditCommands.AddMarker(session, 12, "intro").Ok);
        var marker = Assert.Single(session.ActiveTimeline.Markers);

        // The null name keeps intro, while the frame and colour change.
        Assert.True(EditCommands.UpdateMarker(session, marker.Id, 48, null, "red", null).Ok);
        marker = Assert.Single(session.ActiveTimeline.Markers);
        Assert.Equal((48, "intro", "red"), (marker.Frame, marker.Name, marker.Color));

        Assert.True(EditCommands.RemoveMarker(session, marker.Id).Ok);
        Assert.Empty(session.ActiveTimeline.Markers);
        // Removing a marker is itself undoable, and Undo brings it back.
        session.Undo();
        Assert.Single(session.ActiveTimeline.Markers);
    }

    [Fact]
    public void TransitionJoinsTouchingClipsOnly()
    {
        var session = OpenNew();
        var a = Image(0, 60);
        var b = Image(60, 60);
        var c = Image(200, 60);
        foreach (var clip in new[] { a, b, c }) Assert.True(EditCommands.AddClip(session, 0, clip).Ok);

        // A 500-frame request between two 60-frame clips comes out as 60.
        Assert.True(EditCommands.AddTransition(session, a.Id, b.Id, null, 500).Ok);
        Assert.Equal(60, Assert.Single(session.ActiveTimeline.Transitions).DurationFrames);
        // Adding again on the same pair still leaves one resolved transition, ordered a then b.
        Assert.True(EditCommands.AddTransition(session, a.Id, b.Id, null, 20).Ok);
        var resolved = Assert.Single(session.ActiveTimeline.ResolvedTransitions);
        Assert.Equal((a.Id, b.Id), (resolved.ClipA.Id, resolved.ClipB.Id));
        // b ends at 120 and c starts at 200, so they do not touch and the call fails.
        Assert.False(EditCommands.AddTransition(session, b.Id, c.Id, null, 20).Ok);

        Assert.True(EditCommands.RemoveTransition(session, session.ActiveTimeline.Transitions[0].Id).Ok);
        Assert.Empty(session.ActiveTimeline.Transitions);
    }

    [Fact]
    public void KeyframesInterpolateBetweenStamps()
    {
        var session = OpenNew();
        var clip = Image(100, 100);
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        // Stamping at the clip's first frame, 100, keys the current opacity of 1.0.
        // UpsertScalarKey below takes an offset within the clip instead, so 50 there is timeline
        // frame 150.
        Assert.True(KeyframeCommands.StampOpacity(session, clip.Id, 100).Ok);
        // Key index 0 gets linear interpolation toward the key added next.
        Assert.True(KeyframeCommands.SetInterpolation(session, clip.Id, "opacity", 0, Interpolation.linear).Ok);
        Assert.True(KeyframeCommands.UpsertScalarKey(session, clip.Id, "opacity", 50, 0.0).Ok);
        clip = session.ActiveTimeline.Tracks[0].Clips[0];

        Assert.Equal(2, KeyframeCommands.KeyframeCount(clip, "opacity"));
        Assert.Equal(1.0, clip.OpacityAt(100), 6);
        // 125 is halfway from 100 to 150, so linear blending gives 0.5. After the last key at 150,
        // the value stays at 0.0.
        Assert.Equal(0.5, clip.OpacityAt(125), 6);
        Assert.Equal(0.0, clip.OpacityAt(180), 6);
    }

    [Fact]
    public void EditsRefuseLockedTracksAndOverlaps()
    {
        var session = OpenNew();
        var a = Image(0, 50);
        var b = Image(60, 50);
        Assert.True(EditCommands.AddClip(session, 0, a).Ok);
        Assert.True(EditCommands.AddClip(session, 0, b).Ok);

        // Extending a to 80 would overlap b, which starts at 60, so the trim is refused.
        Assert.False(EditCommands.TrimClipEdge(session, a.Id, leftEdge: false, edgeFrame: 80).Ok);
        var track = session.ActiveTimeline.Tracks[0];
        // The true in the last list locks the track. After that, moving and adding on it are
        // refused and the spans stay as they were.
        Assert.True(EditCommands.ApplyTrackEdits(session, null, null, null, [(track.Id, true)]).Ok);
        Assert.False(EditCommands.MoveClip(session, a.Id, 0, 200).Ok);
        Assert.False(EditCommands.AddClip(session, 0, Image(300, 10)).Ok);
        Assert.Equal([(0, 50), (60, 110)], Spans(session));
    }

    [Fact]
    public void AgentUndoTakesBackTheWholeCall()
    {
        var session = OpenNew();
        var clip = Image(0, 40);
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        // Edits made inside the scope form one agent call; the AddClip before the scope is outside
        // it.
        using (ProjectSession.AgentEditScope("edit"))
        {
            Assert.True(EditCommands.MoveClip(session, clip.Id, 0, 100).Ok);
            Assert.True(EditCommands.AddMarker(session, 5).Ok);
        }

        // UndoAgentEdit reverts both the move and the marker, and the earlier AddClip stays. With
        // no agent call left, it returns null.
        Assert.NotNull(session.UndoAgentEdit());
        Assert.Equal([(0, 40)], Spans(session));
        Assert.Empty(session.ActiveTimeline.Markers);
        Assert.Null(session.UndoAgentEdit());
    }

    [Fact]
    public void OpenedPackageReadsOutsideMediaOnlyOnceAllowed()
    {
        // The folder holds both the package and a one-byte file outside it.
        var dir = Path.Combine(Path.GetTempPath(), "dalrenor-test-" + Guid.NewGuid().ToString("N"));
        var outside = Path.Combine(dir, "outside.png");
        var package = Path.Combine(dir, "p.dalrenor");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(outside, [1]);
        try
        {
            var created = ProjectSession.CreateNew();
            created.Manifest.Entries.Add(new MediaManifestEntry
            {
                Id = "m", Name = "outside.png", Type = ClipType.image, Source = MediaSource.External(outside),
            });
            created.Manifest.Entries.Add(new MediaManifestEntry
            {
                Id = "p", Name = "inside.png", Type = ClipType.image, Source = MediaSource.Project("media/inside.png"),
            });
            created.Save(package);

            var opened = ProjectSession.Open(package);
            // On open, a media entry that points outside the package resolves to null. An entry
            // stored inside resolves under the package's media folder.
            Assert.Null(opened.Resolver.ResolvePath("m"));
            Assert.Equal(Path.Combine(package, "media", "inside.png"), opened.Resolver.ResolvePath("p"));
            // Allowing the outside path returns 1, for the one entry it covers, and makes that
            // entry resolve.
            Assert.Equal(1, opened.AllowExternalMedia([outside]));
            Assert.Equal(outside, opened.Resolver.ResolvePath("m"));

            // A second Open of the same package, with no save in between, also resolves it, so the
            // allowance outlives this session object.
            Assert.Equal(outside, ProjectSession.Open(package).Resolver.ResolvePath("m"));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void UnreadableManifestIsWrittenBackUntouched()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalrenor-test-" + Guid.NewGuid().ToString("N") + ".dalrenor");
        try
        {
            ProjectSession.CreateNew().Save(dir);
            // UTF-8 bytes that are not valid JSON replace the saved manifest.
            var broken = "{ not json"u8.ToArray();
            File.WriteAllBytes(Path.Combine(dir, "media.json"), broken);

            var session = ProjectSession.Open(dir);
            Assert.True(session.ManifestUnreadable);
            Assert.True(EditCommands.AddMarker(session, 3).Ok);
            // Saving after an edit keeps media.json byte for byte as it was, and the marker comes
            // back on reopen.
            session.Save();

            Assert.Equal(broken, File.ReadAllBytes(Path.Combine(dir, "media.json")));
            Assert.Single(ProjectSession.Open(dir).ActiveTimeline.Markers);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void MatteIsAPngOfTheAspectInThePackage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dalrenor-test-" + Guid.NewGuid().ToString("N") + ".dalrenor");
        try
        {
            var session = OpenNew();
            session.Save(dir);
            // A colour with non-hex digits is refused.
            Assert.False(MediaLibraryCommands.CreateMatte(session, "#zz0000", "9:16", null, null, out _).Ok);
            Assert.True(MediaLibraryCommands.CreateMatte(session, "#ff8000", "9:16", null, null, out var entry).Ok);

            var path = session.Resolver.ResolvePath(entry)!;
            var png = File.ReadAllBytes(path);
            // The first four bytes are the PNG signature. The IHDR width and height are big-endian
            // integers at offsets 16 and 20, and 9:16 gives 1080 by 1920.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
            Assert.Equal((1080, 1920), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
            Assert.Equal(ClipType.image, entry!.Type);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void MulticamCutsEachAngleAtItsSyncOffset()
    {
        var session = OpenNew();
        var specs = new[]
        {
            new MulticamCommands.MemberSpec { MediaRef = "camA", Kind = MulticamMemberKind.angle },
            new MulticamCommands.MemberSpec { MediaRef = "camB", Kind = MulticamMemberKind.both },
        };
        var sync = new Dictionary<string, MulticamSyncMap>
        {
            ["camA"] = new() { OffsetSeconds = 0, Confidence = 1 },
            ["camB"] = new() { OffsetSeconds = 2, Confidence = 1 },
        };
        var durations = new Dictionary<string, double> { ["camA"] = 4, ["camB"] = 4 };
        var types = new Dictionary<string, ClipType> { ["camA"] = ClipType.video, ["camB"] = ClipType.video };

        // Here 2 seconds of offset equal 60 frames and 4 seconds equal 120, so the timeline runs
        // at 30 frames a second. camA covers group frames 0 to 120, and camB, starting 2 seconds
        // later, covers 60 to 180.
        Assert.True(MulticamCommands.CreateGroup(session, specs, sync, "camA", durations, types, "Shoot", 0, out var created).Ok);

        var program = session.ActiveTimeline.Tracks[0].Clips;
        // The program cuts at camA's end. camB takes over at 120 with 60 source frames trimmed,
        // because its recording began at frame 60.
        Assert.Equal([("camA", 0, 120, 0), ("camB", 120, 180, 60)],
            program.Select(c => (c.MediaRef, c.StartFrame, c.EndFrame, c.TrimStartFrame)).ToList());
        var group = Assert.Single(session.ProjectFile.MulticamGroups!);
        Assert.Equal(created.GroupId, group.Id);
        // Only camB, whose kind is both, is listed as a mic.
        Assert.Equal("camB", Assert.Single(group.Mics).MediaRef);

        // Side by side over camA's stretch, camB shows only from when it starts recording.
        Assert.True(MulticamCommands.ChangeCam(session, group.Id, 0, 120, group.Members[0].AngleLabel,
            [group.Members[1].AngleLabel], LayoutKind.SideBySide, durations, null, out var layout).Ok);
        var overlay = session.ActiveTimeline.Tracks.SelectMany(t => t.Clips).Single(c => c.Id == Assert.Single(layout.OverlayClipIds));
        // The overlay starts at 60 with no trim, because camB has no picture before its own start.
        Assert.Equal((60, 120, 0), (overlay.StartFrame, overlay.EndFrame, overlay.TrimStartFrame));
    }

    [Fact]
    public void ExportPreflightNamesMissingAndGeneratingMedia()
    {
        var session = OpenNew();
        var present = Path.GetTempFileName();
        try
        {
            session.Manifest.Entries.Add(new MediaManifestEntry { Id = "here", Name = "here", Type = ClipType.image, Source = MediaSource.External(present) });
            session.Manifest.Entries.Add(new MediaManifestEntry { Id = "gone", Name = "gone", Type = ClipType.image, Source = MediaSource.External(present + ".gone") });
            session.Manifest.Entries.Add(new MediaManifestEntry
            {
                Id = "gen", Name = "gen", Type = ClipType.image, Source = MediaSource.Project("media/gen.png"),
                GenerationStatus = "generating", GenerationInput = new GenerationInput(),
            });
            // Three 10-frame clips in a row, one for each manifest entry.
            int start = 0;
            foreach (var id in new[] { "here", "gone", "gen" })
            {
                var clip = Image(start, 10);
                clip.MediaRef = id;
                Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
                start += 10;
            }

            // An existing file is reported as Available, a path with no file as Missing, and an
            // entry still generating as GenerationPending.
            var report = Dalrenor.Core.Export.ExportMediaPreflight.Inspect(session.ActiveTimeline, session.Manifest, session.Resolver);
            Assert.Equal(
                [("here", Dalrenor.Core.Export.ExportMediaState.Available), ("gone", Dalrenor.Core.Export.ExportMediaState.Missing),
                 ("gen", Dalrenor.Core.Export.ExportMediaState.GenerationPending)],
                report.Items.Select(i => (i.Reference, i.State)).ToList());
        }
        finally
        {
            File.Delete(present);
        }
    }

    [Fact]
    public void StillExportRefusesPackagesFoldersAndLinks()
    {
        // A dangling symbolic link, pointing to a file that does not exist, is enough to count as
        // a link.
        var dir = Directory.CreateTempSubdirectory("dalrenor-test-").FullName;
        try
        {
            var link = Path.Combine(dir, "link.png");
            File.CreateSymbolicLink(link, Path.Combine(dir, "missing.png"));
            // A non-null result is a refusal. A file inside a .dalrenor package, the folder itself
            // and the link all fail, and only the plain new file path passes.
            Assert.NotNull(Dalrenor.Core.Export.StillFrameExport.ValidateFileDestination(Path.Combine(dir, "p.dalrenor", "still.png")));
            Assert.NotNull(Dalrenor.Core.Export.StillFrameExport.ValidateFileDestination(dir));
            Assert.NotNull(Dalrenor.Core.Export.StillFrameExport.ValidateFileDestination(link));
            Assert.Null(Dalrenor.Core.Export.StillFrameExport.ValidateFileDestination(Path.Combine(dir, "still.png")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void DetectedMarkersReplaceTheirKindOnTheGivenTimelineAndClear()
    {
        var session = OpenNew();
        var timeline = session.ActiveTimeline;
        Assert.True(EditCommands.AddMarker(session, 5, "manual").Ok);
        // Each input is a moment at the given frame; only the frame varies here.
        MomentMarkerInput Cut(int frame) => new(frame, "cut", null, null, 0.9, null);
        Assert.True(EditCommands.ReplaceMomentMarkers(session, "shot_cut", [Cut(10), Cut(20)], detected: true, timeline.Id).Ok);
        // The second replace of the shot_cut kind drops the 10 and 20 from the first, while the
        // manual marker at 5 stays.
        Assert.True(EditCommands.ReplaceMomentMarkers(session, "shot_cut", [Cut(30)], detected: true, timeline.Id).Ok);
        Assert.Equal([5, 30], timeline.Markers.Select(m => m.Frame).Order());
        // An unknown timeline id is refused.
        Assert.False(EditCommands.ReplaceMomentMarkers(session, "shot_cut", [Cut(40)], detected: true, "gone").Ok);

        // Clearing the kind removes the one detected marker left, at 30, and keeps the manual one.
        Assert.True(EditCommands.ClearMarkersByKind(session, "shot_cut", out var removed, null).Ok);
        Assert.Equal(1, removed);
        Assert.Equal("manual", session.ActiveTimeline.Markers.Single().Name);
    }
}
