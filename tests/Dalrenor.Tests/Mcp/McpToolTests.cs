/*
 * Runs the MCP tool groups in process, with no listener involved. Each test resets the project
 * with NewProjectWith, calls tools by name through Run, which fails the test on an error result,
 * or through Fail, which requires one. It then reads state back through get_timeline, the list_*
 * tools or ProjectHub.ActiveSession directly. Red and Blue are 3 s and 2 s ffmpeg clips at 30 fps,
 * made once and shared, so they span 90 and 60 timeline frames. Tests that change a static hook,
 * such as a ToolExecutor override or threshold or SkillLibrary.Current, put it back in a finally
 * block.
 */
using Xunit;
using System.Text.Json.Nodes;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Mcp;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.Mcp;

/// <summary>Each tool group end to end through ToolExecutor, on clips made with ffmpeg.</summary>
[Collection("ProjectHub")]
public sealed class McpToolTests
{
    /// <summary>
    /// Static fields are built when the class is first used. Clip skips ffmpeg when the file
    /// already exists in Root, so every test reuses these two files.
    /// </summary>
    private static readonly string Red = Clip("red.mp4", "color=c=red", 3);
    private static readonly string Blue = Clip("blue.mp4", "color=c=blue", 2);

    private static JsonArray Tracks() => Run("get_timeline")["tracks"]!.AsArray();

    /// <summary>
    /// Video tracks without a clips member count as empty. Each clip's frames array is [start,
    /// end], and the start orders the result, so tests can pick clips by their position in time.
    /// </summary>
    private static List<JsonNode> VideoClips() => Tracks()
        .Where(t => t!["type"]!.GetValue<string>() == "video")
        .SelectMany(t => t!["clips"]?.AsArray() ?? new JsonArray())
        .Select(c => c!).OrderBy(c => c["frames"]![0]!.GetValue<int>()).ToList();

    private static int[] Frames(JsonNode clip) => clip["frames"]!.AsArray().Select(f => f!.GetValue<int>()).ToArray();

    [Fact]
    public void Projects_are_created_saved_as_templates_and_reopened_from_them()
    {
        NewProjectWith(Red);
        // The template should carry this fps of 25 and the imported Red into the next project
        // created from it.
        Run("set_project_settings", new { fps = 25 });
        string template = "tpl-" + Guid.NewGuid().ToString("N")[..8];
        Run("save_project_template", new { name = template });
        Assert.Contains(Run("list_project_templates")["templates"]!.AsArray(), t => t!["name"]!.GetValue<string>() == template);

        // With no active session, new_project opens the template as a fresh project. It reports
        // fps 25, and its single manifest entry is the Red media the template carried.
        ProjectHub.ActiveSession = null;
        Assert.Equal(25, Run("new_project", new { name = "From " + template, template })["fps"]!.GetValue<int>());
        Assert.Single(ProjectHub.ActiveSession!.Manifest.Entries);
        Assert.Contains("template not found", Fail("new_project", new { name = "Nope", template = template + "-missing" }));
        // Removes the template this test saved; templates are stored apart from any one project.
        Run("remove_project_template", new { name = template });
    }

    [Fact]
    public void Imported_clips_are_placed_trimmed_split_moved_and_undone()
    {
        var refs = NewProjectWith(Red, Blue);
        // Red (90 frames) starts at 0 and Blue (60 frames) at 90, so the two clips abut at frame
        // 90.
        Run("add_clips", new { entries = new object[] { new { mediaRef = refs[0], startFrame = 0 }, new { mediaRef = refs[1], startFrame = 90 } } });
        var clips = VideoClips();
        Assert.Equal(new[] { 0, 90 }, Frames(clips[0]));
        Assert.Equal(new[] { 90, 150 }, Frames(clips[1]));

        // Trimming Blue's end to 140 leaves it at 90 to 140, 50 frames long.
        Run("trim_clips", new { trims = new[] { new { clipId = clips[1]["id"]!.GetValue<string>(), edge = "end", toFrame = 140 } } });
        // Splitting Red at 45 gives 0 to 45 and 45 to 90; the original id keeps one half.
        Run("split_clips", new { splits = new[] { new { clipId = clips[0]["id"]!.GetValue<string>(), atFrame = 45 } } });
        // Moving the trimmed Blue to 100 keeps its 50 frames, giving 100 to 150.
        Run("move_clips", new { moves = new[] { new { clipId = clips[1]["id"]!.GetValue<string>(), toFrame = 100 } } });
        Assert.Equal(new[] { new[] { 0, 45 }, new[] { 45, 90 }, new[] { 100, 150 } }, VideoClips().Select(Frames));

        // Undo reverts only the last step, the move, so the third clip returns to 90 to 140. Redo
        // applies the move again.
        Run("undo");
        Assert.Equal(new[] { 90, 140 }, Frames(VideoClips()[2]));
        Run("redo");
        Assert.Equal(new[] { 100, 150 }, Frames(VideoClips()[2]));
    }

    [Fact]
    public void Large_imports_are_queued_and_land_in_the_projects_media_folder()
    {
        NewProjectWith();
        // A threshold of one byte sends Red's import down the queued copy path instead of an
        // immediate copy.
        ToolExecutor.QueuedCopyThresholdBytes = 1;
        try
        {
            var queued = Run("import_media", new { source = new { path = Red } });
            Assert.Equal(ToolExecutor.ImportDownloadingStatus, queued["status"]!.GetValue<string>());
            var session = ProjectHub.ActiveSession!;
            var entry = session.Manifest.Entries.Single();
            // Polls up to 150 times at 100 ms, about 15 s, for GenerationStatus to clear. It reads
            // the status through ProjectHub.RunSerialized rather than reading the entry directly.
            for (int i = 0; i < 150 && ProjectHub.RunSerialized(() => entry.GenerationStatus) is not null; i++) Thread.Sleep(100);
            Assert.Null(entry.GenerationStatus);
            // The finished copy sits in the package folder at the entry's project-relative path.
            Assert.True(File.Exists(Path.Combine(session.PackagePath!, ((MediaSource.ProjectSource)entry.Source).RelativePath)));
        }
        finally { ToolExecutor.QueuedCopyThresholdBytes = ToolExecutor.DefaultQueuedCopyThresholdBytes; }
    }

    [Fact]
    public void A_ripple_reports_each_shift_amount_as_its_own_run()
    {
        NewProjectWith();
        // Six 10-frame texts on track 0, starting at 10, 20, 30, 50, 60 and 70.
        Run("add_texts", new { entries = new[] { 10, 20, 30, 50, 60, 70 }.Select(s => new { startFrame = s, endFrame = s + 10, content = "t" }) });
        var shifted = Run("ripple_delete_ranges", new { trackIndex = 0, ranges = new[] { new[] { 0, 10 }, new[] { 40, 50 } } })["shifted"]!;
        // Deleting 0 to 10 moves every later text back 10 frames. Deleting 40 to 50 moves the
        // texts after it back a further 10, 20 in all, so the response reports two runs, with by
        // -10 and by -20.
        Assert.Equal(new[] { -10, -20 }, shifted.AsArray().Select(run => run!["by"]!.GetValue<int>()));
    }

    [Fact]
    public void Texts_markers_and_transitions_land_on_the_timeline()
    {
        var refs = NewProjectWith(Red, Blue);
        Run("add_clips", new { entries = new object[] { new { mediaRef = refs[0], startFrame = 0 }, new { mediaRef = refs[1], startFrame = 90 } } });
        var clips = VideoClips();
        // A 10-frame transition across the cut between Red and Blue at frame 90.
        Run("add_transition", new { clipIdA = clips[0]["id"]!.GetValue<string>(), clipIdB = clips[1]["id"]!.GetValue<string>(), durationFrames = 10 });
        Run("add_texts", new { entries = new[] { new { startFrame = 0, endFrame = 60, content = "Hello" } } });
        var marker = Run("add_marker", new { frame = 30, name = "Beat" });

        // The text clip is looked for across all tracks by its textContent, without assuming which
        // track holds it.
        Assert.Contains(Tracks().SelectMany(t => t!["clips"]?.AsArray() ?? new JsonArray()), c => c!["textContent"]?.GetValue<string>() == "Hello");
        // This is the only marker, so it is listed first, and its id matches the one add_marker
        // returned.
        Assert.Equal(marker["markerId"]!.GetValue<string>(), Run("list_markers")["markers"]![0]!["markerId"]!.GetValue<string>());
        Assert.Single(Run("list_transitions")["transitions"]!.AsArray());
    }

    [Fact]
    public void Detector_marker_fields_are_kept_edited_and_cleared_by_kind()
    {
        NewProjectWith();
        // A marker of a detector kind can carry a score and an end frame.
        string id = Run("add_marker", new { frame = 10, kind = "shot_cut", score = 0.8, endFrame = 20 })["markerId"]!.GetValue<string>();
        var cut = Assert.Single(Run("list_markers", new { kind = "shot_cut" })["markers"]!.AsArray())!;
        Assert.Equal((0.8, 20), (cut["score"]!.GetValue<double>(), cut["endFrame"]!.GetValue<int>()));

        // update_marker changes the kind and the endFrame of the same marker in place.
        Run("update_marker", new { markerId = id, kind = "manual", endFrame = 25 });
        Assert.Equal(25, Assert.Single(Run("list_markers", new { kind = "manual" })["markers"]!.AsArray())!["endFrame"]!.GetValue<int>());
        Run("add_marker", new { frame = 40, kind = "audio_moment" });
        // remove_marker with a kind removes every marker of that kind. Here that is only the
        // edited marker, which leaves the audio_moment marker.
        Assert.Equal(1, Run("remove_marker", new { kind = "manual" })["removedCount"]!.GetValue<int>());
        Assert.Equal("audio_moment", Assert.Single(Run("list_markers")["markers"]!.AsArray())!["kind"]!.GetValue<string>());
    }

    [Fact]
    public void The_only_multicam_group_is_the_default_and_two_need_naming()
    {
        var refs = NewProjectWith(Red, Blue);
        // Builds a create request with one member per imported ref: the first is "both" with label
        // A, the others are "angle" with label B, all at offset 0.
        object Create(string name) => new { create = new { name, members = refs.Select((r, i) => new { mediaRef = r, kind = i == 0 ? "both" : "angle", offsetSeconds = 0.0, angleLabel = i == 0 ? "A" : "B" }) } };
        string group = Run("manage_multicam", Create("One"))["created"]!["groupId"]!.GetValue<string>();
        // While only one group exists, get_multicam and change_cam both find it without being
        // given a groupId.
        Assert.Equal(group, Run("get_multicam")["groupId"]!.GetValue<string>());
        Assert.Equal(group, Run("change_cam", new { entries = new[] { new { range = new[] { 30, 60 }, angle = "B" } } })["groupId"]!.GetValue<string>());

        Run("manage_multicam", Create("Two"));
        // Once a second group exists, get_multicam with no arguments fails and asks for a groupId
        // or clipId.
        Assert.Contains("Pass groupId or clipId", Fail("get_multicam"));
    }

    [Fact]
    public void Ducking_takes_a_negative_reduction_as_its_magnitude()
    {
        var refs = NewProjectWith(Red, Blue);
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 0 } } });
        // Separate calls put Red at 0 and Blue at 30. The audio track of each video clip is read
        // back from get_timeline, so Red's track is the background and Blue's is the voice.
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[1], startFrame = 30 } } });
        var audioTracks = VideoClips().Select(c => c["audio"]!["track"]!.GetValue<int>()).ToList();
        // Re-read from the session on every call, so it sees the clip as duck_audio left it.
        Clip Background() => ProjectHub.ActiveSession!.ActiveTimeline.Tracks[audioTracks[0]].Clips.Single();
        // A held volume step before the voice keeps its shape under the duck.
        Run("set_keyframes", new { clipId = Background().Id, property = "volume", keyframes = new object[] { new object[] { 0, -6, "hold" }, new object[] { 20, 0 } } });

        // reductionDb of -12 is echoed back as 12: the sign is dropped and its size is used.
        var ducked = Run("duck_audio", new { voiceTrack = audioTracks[1], bgTrack = audioTracks[0], reductionDb = -12 });
        Assert.Equal(12, ducked["reductionDb"]!.GetValue<double>());
        Assert.Equal(1, ducked["clipsDucked"]!.GetValue<int>());
        // The first keyframe still has hold as its outgoing interpolation after the duck.
        Assert.Equal(Interpolation.hold, Background().VolumeTrack!.Keyframes[0].InterpolationOut);
    }

    [Fact]
    public void Color_effects_and_keyframes_are_reported_by_get_timeline()
    {
        var refs = NewProjectWith(Red);
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 0 } } });
        string clip = VideoClips()[0]["id"]!.GetValue<string>();

        Run("apply_color", new { clipIds = new[] { clip }, color = new { exposure = 0.5 } });
        Run("apply_effect", new { clipIds = new[] { clip }, effects = new[] { new { type = "stylize.vignette" } } });
        // Keyframes are [frame, value] pairs with an optional interpolation as a third element.
        Run("set_keyframes", new { clipId = clip, property = "opacity", keyframes = new object[] { new object[] { 0, 0 }, new object[] { 20, 1, "linear" } } });

        var compact = VideoClips()[0];
        Assert.Equal(0.5, compact["color"]!["exposure"]!.GetValue<double>());
        Assert.Equal("stylize.vignette", compact["effects"]![0]!["type"]!.GetValue<string>());
        // get_timeline returns keyframes in the same compact arrays, with no third element where
        // none was given.
        Assert.Equal("[[0,0],[20,1,\"linear\"]]", compact["keyframes"]!["opacity"]!.ToJsonString());
    }

    [Fact]
    public void Timeline_renders_to_a_png_a_still_and_an_mp4()
    {
        var refs = NewProjectWith(Red, Blue);
        Run("add_clips", new { entries = new object[] { new { mediaRef = refs[0], startFrame = 0 }, new { mediaRef = refs[1], startFrame = 90 } } });

        // Called through ToolExecutor rather than Run because the test needs the image content
        // item, not only the first item that Run parses.
        var inspect = ToolExecutor.Execute("inspect_timeline", Args(new { startFrame = 100 }));
        Assert.False(inspect.IsError, inspect.Content[0].Text);
        var png = Convert.FromBase64String(inspect.Content.Single(c => c.Type == "image").Data!);
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, png[0]);

        string still = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".png");
        // The still comes out 1080 high, not the 240 of the 320x240 sources.
        Assert.Equal(1080, Run("export_frame", new { frame = 10, outputPath = still })["height"]!.GetValue<int>());
        Assert.True(new FileInfo(still).Length > 0);

        string movie = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".mp4");
        Assert.Equal("success", Run("export_project", new { mode = "video", outputPath = movie, resolution = "720p" })["status"]!.GetValue<string>());
        // ffprobe prints one "codec_name,height" line per stream; the video stream's line must
        // read h264,720.
        var (exit, probe) = RunProcess("ffprobe", $"-v error -show_entries stream=codec_name,height -of csv=p=0 \"{movie}\"");
        Assert.Equal(0, exit);
        Assert.Contains("h264,720", probe);
    }

    [Fact]
    public void A_saved_preset_gives_the_export_settings_the_call_leaves_unset()
    {
        var refs = NewProjectWith(Red);
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 0 } } });
        string name = "tiny-" + Guid.NewGuid().ToString("N")[..8];
        // The preset sets only a codec and a custom size.
        Run("save_export_preset", new { name, codec = "H.265", customWidth = 426, customHeight = 240 });
        string movie = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".mp4");

        // The preset is still found when its name is upper-cased. The call sets neither codec nor
        // size, so both come from the preset: the result reports H265 and the file probes as hevc
        // at 240.
        Assert.Equal("H265", Run("export_project", new { mode = "video", outputPath = movie, preset = name.ToUpperInvariant() })["codec"]!.GetValue<string>());
        Assert.Contains("hevc,240", RunProcess("ffprobe", $"-v error -show_entries stream=codec_name,height -of csv=p=0 \"{movie}\"").Output);
        Assert.Contains("preset not found", Fail("export_project", new { mode = "video", outputPath = movie, preset = name + "-missing" }));
        // Here the preset's name is passed as presetId.
        Run("remove_export_preset", new { presetId = name });
    }

    [Fact]
    public void A_package_export_takes_the_package_extension_and_replaces_its_own_package()
    {
        NewProjectWith(Red);
        string stem = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        // In palmier mode the stem gets .dalrenor appended, and the result is a folder holding
        // project.json.
        string package = Run("export_project", new { mode = "palmier", outputPath = stem })["outputPath"]!.GetValue<string>();
        Assert.Equal(stem + ".dalrenor", package);
        Assert.True(File.Exists(Path.Combine(package, "project.json")));
        // A second export with overwrite to the same stem writes to the same package path.
        Assert.Equal(package, Run("export_project", new { mode = "palmier", outputPath = stem, overwrite = true })["outputPath"]!.GetValue<string>());
    }

    [Fact]
    public void A_long_transcript_pages_by_frame_across_overlapping_clips()
    {
        NewProjectWith();
        var session = ProjectHub.ActiveSession!;
        var tracks = session.ActiveTimeline.Tracks;
        // Two audio tracks are appended, so the long clip goes on the second-to-last track and the
        // short clip on the last.
        tracks.Add(new Track { Type = ClipType.audio });
        tracks.Add(new Track { Type = ClipType.audio });
        // A long clip of 10,001 words (one every 3 frames) and, on the next track, a short clip heard inside it.
        foreach (var (track, name, start, duration) in new[] { (tracks.Count - 2, "long.wav", 0, 30_100), (tracks.Count - 1, "short.wav", 30, 30) })
        {
            // The files only need to exist; their text is their own name, and the words come from
            // the fake transcription provider.
            File.WriteAllText(Path.Combine(session.PackagePath!, "media", name), name);
            var entry = new MediaManifestEntry { Name = name, Type = ClipType.audio, HasAudio = true, Source = MediaSource.Project("media/" + name) };
            session.Manifest.Entries.Add(entry);
            tracks[track].Clips.Add(new Clip { MediaRef = entry.Id, MediaType = ClipType.audio, StartFrame = start, DurationFrames = duration });
        }
        ToolExecutor.TranscriptionProviderOverride = new FakeTranscriptionProvider(
            FakeTranscriptionProvider.MakeTranscript(Enumerable.Repeat("word", 10_001).ToList(), 0, 0.1, 0));
        try
        {
            // With no startFrame the first page comes back, along with the frame at which the next
            // page begins.
            var first = Run("get_transcript");
            var next = Run("get_transcript", new { startFrame = first["nextStartFrame"]!.GetValue<int>() });
            int Words(JsonNode page) => page["clips"]!.AsArray().Sum(c => c!["words"]!.AsArray().Count);
            // The two pages together hold every word counted in totalWords, and the second page
            // has no nextStartFrame, so paging ends after it.
            Assert.Equal(first["totalWords"]!.GetValue<int>(), Words(first) + Words(next));
            Assert.Null(next["nextStartFrame"]);
        }
        finally { ToolExecutor.TranscriptionProviderOverride = null; }
    }

    [Fact]
    public void Inspect_media_times_a_transcript_in_source_seconds_or_in_its_clips_project_frames()
    {
        var refs = NewProjectWith(Red);
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 90 } } });
        string clip = VideoClips()[0]["id"]!.GetValue<string>();
        ToolExecutor.TranscriptionProviderOverride = new FakeTranscriptionProvider();
        try
        {
            // Only the window from 1 s to 2 s is transcribed; the transcript starts at its start.
            JsonNode Inspect(string? clipId) => Run("inspect_media", new { mediaRef = refs[0], clipId, startSeconds = 1, endSeconds = 2, maxFrames = 1 })["transcription"]!;
            var plain = Inspect(null);
            // Without a clipId the times stay in source seconds: the transcribed span opens at
            // 1.0, and index 1 of the first segment is 1.0 as well.
            Assert.Equal((1.0, 1.0), (plain["transcribedSpan"]![0]!.GetValue<double>(), plain["segments"]![0]![1]!.GetValue<double>()));
            // With the clip at frame 90, source second 1 maps to project frame 90 + 1 × 30 = 120.
            Assert.Equal(120, Inspect(clip)["transcribedSpan"]![0]!.GetValue<double>());
        }
        finally { ToolExecutor.TranscriptionProviderOverride = null; }
    }

    [Fact]
    public void Inspect_audio_measures_a_source_that_holds_silence()
    {
        string toneThenSilence = Path.Combine(Root, "tone-then-silence.wav");
        // One second of tone, then apad adds two seconds of silence.
        Ffmpeg($"-f lavfi -i sine=frequency=440:sample_rate=48000:duration=1,apad=pad_dur=2 \"{toneThenSilence}\"");
        var refs = NewProjectWith(toneThenSilence);

        // The meter reads nan over the silence; the maximum comes from the tone alone.
        var report = Run("inspect_audio", new { mediaRef = refs[0] });
        Assert.InRange(report["momentaryMaxLufs"]!.GetValue<double>(), -30, -15);
        // The two padded seconds are reported as a single silence span.
        Assert.Single(report["silenceSpans"]!.AsArray());
    }

    [Fact]
    public void The_export_dialog_writes_fcpxml_and_xmeml()
    {
        var refs = NewProjectWith(Red);
        // Red starts at frame 30 and runs 90 frames.
        Run("add_clips", new { entries = new object[] { new { mediaRef = refs[0], startFrame = 30 } } });
        Run("add_marker", new { frame = 10, name = "cue" });
        var session = ProjectHub.ActiveSession!;
        string stem = Path.Combine(Root, Guid.NewGuid().ToString("N"));

        // The exporters are called directly with the session's timeline and resolver, not through
        // a tool.
        var fcp = Dalrenor.Media.Export.FcpXmlExporter.Export(session.ActiveTimeline, session.Resolver, stem + ".fcpxml");
        // Takes the first asset-clip whose lane is not -1.
        var clip = System.Xml.Linq.XDocument.Load(stem + ".fcpxml").Descendants("asset-clip").First(c => c.Attribute("lane")!.Value != "-1");
        // FCPXML times are rational seconds at 30 fps: offset 30/30s is frame 30, and duration
        // 90/30s is Red's 3 s.
        Assert.Equal(("30/30s", "90/30s"), (clip.Attribute("offset")!.Value, clip.Attribute("duration")!.Value));
        // The exporter reports a single omission, of kind markers, for the cue marker.
        Assert.Equal("markers", fcp.Omissions.Single().Kind);
        Dalrenor.Media.Export.XmemlExporter.Export(session.ActiveTimeline, session.Resolver, stem + ".xml");
        var item = System.Xml.Linq.XDocument.Load(stem + ".xml").Descendants("clipitem").First();
        // xmeml start and end are frame numbers: 30 to 120 covers the clip's 90 frames.
        Assert.Equal(("30", "120"), (item.Element("start")!.Value, item.Element("end")!.Value));
    }

    [Fact]
    public void Presets_are_saved_listed_and_removed()
    {
        var refs = NewProjectWith(Red);
        string name = "preset-" + Guid.NewGuid().ToString("N")[..8];
        string id = Run("save_export_preset", new { name, codec = "H.264", resolution = "720p" })["id"]!.GetValue<string>();
        Assert.Contains(Run("list_export_presets")["exportPresets"]!.AsArray(), p => p!["name"]!.GetValue<string>() == name);
        Run("remove_export_preset", new { presetId = id });
        // Removing the same id a second time fails with not found.
        Assert.Contains("not found", Fail("remove_export_preset", new { presetId = id }));
        // The store keeps maxBitDepth on a new preset and on a resave.
        var store = new Dalrenor.Core.IO.PresetStore(Path.Combine(Root, name));
        store.SaveExportPreset(name, VideoCodec.H264, ExportResolution.MatchTimeline, null, maxBitDepth: true);
        // Saving the same name a second time returns a preset that still has MaxBitDepth set.
        Assert.True(store.SaveExportPreset(name, VideoCodec.H264, ExportResolution.MatchTimeline, null, maxBitDepth: true).MaxBitDepth);
        // A new store on the same folder reads the preset back with MaxBitDepth, so the flag
        // survives a reload.
        Assert.True(new Dalrenor.Core.IO.PresetStore(Path.Combine(Root, name)).ExportPresets.Single().MaxBitDepth);

        Run("add_texts", new { entries = new[] { new { startFrame = 0, endFrame = 30, content = "Styled" } } });
        // The styled text is the first clip on any track that has a textContent.
        string text = Tracks().SelectMany(t => t!["clips"]?.AsArray() ?? new JsonArray()).First(c => c!["textContent"] is not null)!["id"]!.GetValue<string>();
        string styleId = Run("save_text_style", new { name, clipIds = new[] { text } })["styleId"]!.GetValue<string>();
        Assert.Contains(Run("list_text_styles")["textStyles"]!.AsArray(), s => s!["id"]!.GetValue<string>() == styleId);
        Run("remove_text_style", new { styleId });
    }

    [Fact]
    public void Media_is_organized_into_folders_and_found_by_colour()
    {
        var refs = NewProjectWith(Red, Blue);
        // A single call creates the nested folder path and moves Blue into it.
        Run("organize_media", new { createFolders = new[] { "Footage/Day 1" }, moves = new[] { new { items = new[] { refs[1] }, into = "Footage/Day 1" } } });
        var blue = Run("get_media")["assets"]!.AsArray().Single(a => a!["id"]!.GetValue<string>() == refs[1])!;
        Assert.Equal("Footage/Day 1", blue["folder"]!.GetValue<string>());

        // A visual search for blue ranks the Blue media first.
        var ranking = Run("search_media", new { query = "blue", scope = "visual" })["ranking"]!.AsArray();
        Assert.Equal(refs[1], ranking[0]!["mediaRef"]!.GetValue<string>());
    }

    [Fact]
    public void Skills_are_read_with_the_note_that_they_grant_nothing()
    {
        string root = Path.Combine(Root, "skills-" + Guid.NewGuid().ToString("N"));
        var store = new SkillStore(Path.Combine(root, "user"), statePath: Path.Combine(root, "state.json"));
        // The skill is a front-matter document, and its name, pacing, is the id that read_skill
        // takes.
        store.Create("---\nname: pacing\ndescription: Keeps cuts short.\n---\n\nCut on the beat.\n");
        var previous = SkillLibrary.Current;
        // The static library is swapped for this store so read_skill finds the new skill, and it
        // is restored in finally.
        SkillLibrary.Current = store;
        try
        {
            var read = Run("read_skill", new { id = "pacing" });
            Assert.Contains("Cut on the beat.", read["content"]!.GetValue<string>());
            Assert.Contains("grants no tool", read["note"]!.GetValue<string>());
            Assert.Contains("not found", Fail("read_skill", new { id = "missing" }));
        }
        finally
        {
            SkillLibrary.Current = previous;
        }
    }
}
