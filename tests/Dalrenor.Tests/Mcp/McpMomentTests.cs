/*
 * Runs the three moment detectors end to end on synthetic media. Each test starts a fresh project
 * with NewProjectWith, imports a file made by ffmpeg, and calls a detector through Run. It then
 * checks the moments returned and, when writeMarkers is set, the markers that list_markers
 * reports. Video comes from Joined, which strings two-second lavfi test patterns together at 30
 * fps, so every change of picture falls on a known whole second. The class is in the ProjectHub
 * collection, so xUnit runs it one test at a time with the other tests that replace the active
 * session.
 */
using Xunit;
using Dalrenor.Core.Session;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.Mcp;

/// <summary>detect_shot_cuts, detect_audio_moments and find_similar_frames through ToolExecutor, on media made with ffmpeg.</summary>
[Collection("ProjectHub")]
public sealed class McpMomentTests
{
    /// <summary>Still sources of two seconds each, joined in the given order.</summary>
    private static string Joined(string name, params string[] sources)
    {
        string path = Path.Combine(Root, name);
        // Each source becomes its own 320x240, 30 fps, two-second lavfi input, so input i covers
        // seconds 2i to 2i+2 of the joined file. With two sources the join is at 2 s, which is
        // frame 60.
        string inputs = string.Join(" ", sources.Select(s => $"-f lavfi -i {s}=size=320x240:rate=30:duration=2"));
        // The pads list the inputs in order, for example [0][1][2] for three sources. The concat
        // filter joins them as video only (a=0), so the output has no audio stream.
        string pads = string.Concat(sources.Select((_, i) => $"[{i}]"));
        // Ffmpeg passes -y, so a second Joined call with the same name rewrites the file instead
        // of reusing it.
        Ffmpeg($"{inputs} -filter_complex \"{pads}concat=n={sources.Length}:v=1:a=0\" -c:v libx264 -pix_fmt yuv420p \"{path}\"");
        return path;
    }

    [Fact]
    public void Shot_cuts_are_found_and_written_as_scored_markers()
    {
        // smptebars followed by rgbtestsrc gives exactly one change of picture, at 2 s.
        var refs = NewProjectWith(Joined("cut.mp4", "smptebars", "rgbtestsrc"));
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 0 } } });
        // The manual marker is placed first so the test can check that detector markers are added
        // beside it rather than replacing it.
        Run("add_marker", new { frame = 10, name = "Mine" });

        var result = Run("detect_shot_cuts", new { mediaRef = refs[0], writeMarkers = true });
        var cut = Assert.Single(result["moments"]!.AsArray())!;
        // The 0.2 s window around the 2 s join lets the reported peak land a few frames either
        // side.
        Assert.InRange(cut["peakSeconds"]!.GetValue<double>(), 1.8, 2.2);
        Assert.Equal(1, result["markersWritten"]!.GetValue<int>());

        var marker = Assert.Single(Run("list_markers", new { kind = "shot_cut", minScore = 0 })["markers"]!.AsArray())!;
        // At 30 fps the join is frame 60, and 54 to 66 is the same 0.2 s tolerance counted in
        // frames (0.2 × 30 = 6).
        Assert.InRange(marker["frame"]!.GetValue<int>(), 54, 66);
        Assert.Equal("Mine", Assert.Single(Run("list_markers", new { kind = "manual" })["markers"]!.AsArray())!["name"]!.GetValue<string>());
        // With no kind filter, list_markers returns both the manual marker and the shot_cut
        // marker.
        Assert.Equal(2, Run("list_markers")["markers"]!.AsArray().Count);
    }

    [Fact]
    public void A_loud_burst_is_an_audio_moment_with_a_range_marker()
    {
        string path = Path.Combine(Root, "burst.wav");
        // A 10 s, 440 Hz tone plays at 0.05 gain and rises to full gain between 6 s and 7.5 s.
        // eval=frame makes ffmpeg evaluate the volume expression for every frame rather than once.
        Ffmpeg($"-f lavfi -i sine=frequency=440:sample_rate=48000:duration=10 -af \"volume='if(between(t,6,7.5),1,0.05)':eval=frame\" \"{path}\"");
        var refs = NewProjectWith(path);
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 0 } } });

        var result = Run("detect_audio_moments", new { mediaRef = refs[0], writeMarkers = true });
        var moment = Assert.Single(result["moments"]!.AsArray())!;
        // The burst begins at 6 s; the range allows the detected start to sit up to 0.5 s either
        // side of it.
        Assert.InRange(moment["startSeconds"]!.GetValue<double>(), 5.5, 6.5);

        var marker = Assert.Single(Run("list_markers", new { kind = "audio_moment" })["markers"]!.AsArray())!;
        // A range marker carries an endFrame that lies after its frame.
        Assert.True(marker["endFrame"]!.GetValue<int>() > marker["frame"]!.GetValue<int>());
    }

    [Fact]
    public void Frames_like_the_example_are_found_where_the_picture_repeats()
    {
        // Three patterns give smptebars at 0 to 2 s and again at 4 to 6 s, with rgbtestsrc in
        // between.
        var refs = NewProjectWith(Joined("repeat.mp4", "smptebars", "rgbtestsrc", "smptebars"));
        // The example frame is taken from the same media at 0.5 s, inside the first smptebars
        // span. Matches are therefore expected in both smptebars spans and none in the middle one.
        var result = Run("find_similar_frames", new { mediaRef = refs[0], exampleMediaRef = refs[0], exampleTimeSeconds = 0.5 });
        var peaks = result["moments"]!.AsArray().Select(m => m!["peakSeconds"]!.GetValue<double>()).Order().ToList();
        Assert.Equal(2, peaks.Count);
        // One peak must fall before 2 s and the other at or after 4 s. The peaks are joined into
        // the failure message.
        Assert.True(peaks[0] < 2 && peaks[1] >= 4, string.Join(", ", peaks));
    }

    [Fact]
    public void On_the_timeline_similar_frames_are_answered_at_their_clips_positions()
    {
        var refs = NewProjectWith(Joined("repeat.mp4", "smptebars", "rgbtestsrc", "smptebars"));
        // Starting the clip at frame 60 moves it 2 s later on the 30 fps timeline. Source spans 0
        // to 2 s and 4 to 6 s become timeline spans 2 to 4 s and 6 to 8 s.
        Run("add_clips", new { entries = new[] { new { mediaRef = refs[0], startFrame = 60 } } });
        var result = Run("find_similar_frames", new { timeline = true, exampleMediaRef = refs[0], exampleTimeSeconds = 0.5, writeMarkers = true });
        Assert.Equal("timeline", result["target"]!.GetValue<string>());
        var peaks = result["moments"]!.AsArray().Select(m => m!["peakSeconds"]!.GetValue<double>()).Order().ToList();
        Assert.True(peaks.Count == 2 && peaks[0] >= 2 && peaks[0] < 4 && peaks[1] >= 6, string.Join(", ", peaks));
        var frames = Run("list_markers", new { kind = "visual_match" })["markers"]!.AsArray().Select(m => m!["frame"]!.GetValue<int>()).Order();
        // Each visual_match marker must sit at its peak in seconds times 30, rounded; a peak at
        // 2.5 s, for example, gives frame 75.
        Assert.Equal(peaks.Select(p => (int)Math.Round(p * 30)), frames);
    }
}
