/*
 * Runs the media panel's jobs straight against the library calls on a ProjectSession. These cover
 * folders, labels, tags and search through MediaLibraryCommands and MediaLibraryQuery, and file
 * and folder import through ToolExecutor. They also cover relinking offline entries, caption
 * generation with a fake transcriber, and silence removal on a tone-gap-tone clip. WithEntries
 * builds a new session whose entries point at files under /missing/, so they start offline, and
 * installs it as ProjectHub.ActiveSession. That shared static is why the class sits in the
 * ProjectHub collection.
 */
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Core.Transcription;
using Dalrenor.Core.Ui;
using Dalrenor.Media.Audio;
using Dalrenor.Mcp;
using Dalrenor.Tests.Media;
using Xunit;
using static Dalrenor.Tests.Mcp.McpTools;

namespace Dalrenor.Tests.App;

/// <summary>The media panel's jobs (library, relink, captions, remove silence) through the library calls they end in.</summary>
[Collection("ProjectHub")]
public class AppMediaPanelTests
{
    private static ProjectSession WithEntries(params (string Id, string Name, ClipType Type)[] entries)
    {
        var session = ProjectSession.CreateNew();
        foreach (var (id, name, type) in entries)
            session.Manifest.Entries.Add(new MediaManifestEntry { Id = id, Name = name, Type = type, Source = MediaSource.External("/missing/" + name) });
        ProjectHub.ActiveSession = session;
        return session;
    }

    /// <summary>
    /// Returns only the entry ids, in the query's order. A null folderId means the top level of the
    /// library.
    /// </summary>
    private static List<string> Ids(ProjectSession session, string? folderId, MediaLibraryViewState view, MediaLibraryFilter? filter = null) =>
        MediaLibraryQuery.Execute(session, folderId, view, filter).Items.Select(row => row.Entry.Id).ToList();

    [Fact]
    public void LibraryFoldersFiltersLabelsAndTagsNarrowWhatTheTabShows()
    {
        var session = WithEntries(("beach", "Beach.mp4", ClipType.video), ("theme", "Theme.wav", ClipType.audio), ("logo", "Logo.png", ClipType.image));
        // CreateFolder hands the new folder's id back through its out parameter.
        Assert.True(MediaLibraryCommands.CreateFolder(session, "Footage", null, out var folderId).Ok);
        Assert.True(MediaLibraryCommands.MoveAssets(session, ["beach"], folderId).Ok);
        Assert.True(MediaLibraryCommands.SetMediaLabel(session, ["logo"], "blue").Ok);
        Assert.True(MediaLibraryCommands.UpdateMediaTags(session, ["beach", "logo"], ["sunset"], []).Ok);
        // The removal names Sunset while the stored tag is sunset, and it still removes it,
        // leaving logo with brand only.
        Assert.True(MediaLibraryCommands.UpdateMediaTags(session, ["logo"], ["brand"], ["Sunset"]).Ok);
        var view = MediaLibraryViewState.Default;

        // At the top level, beach is hidden inside Footage, and the rest come back in ascending
        // name order: Logo, then Theme.
        Assert.Equal(["logo", "theme"], Ids(session, null, view));
        Assert.Equal(["beach"], Ids(session, folderId, view));
        // Any filter or search spans every folder.
        var found = MediaLibraryQuery.Execute(session, null, view, new MediaLibraryFilter(SearchText: "SUN")).Items;
        Assert.Equal(["beach"], found.Select(row => row.Entry.Id));
        Assert.Equal(["sunset"], found[0].MatchedTags);
        // The label filter also ignores case: Blue finds the entry labelled blue.
        Assert.Equal(["logo"], Ids(session, null, view, new MediaLibraryFilter(ColorLabel: "Blue")));
        Assert.Equal(["theme"], Ids(session, null, view, new MediaLibraryFilter(Types: new HashSet<ClipType> { ClipType.audio })));
        // Flat mode ignores folders, so beach is listed again, and descending name order puts
        // Theme first.
        Assert.Equal(["theme", "logo", "beach"], Ids(session, null, view with { Mode = MediaLibraryViewMode.Flat, SortAscending = false }));

        // The tag editor's add and remove are one undo step.
        Assert.Equal(["brand"], session.Manifest.Entries.Single(e => e.Id == "logo").Tags);
        // After one Undo, logo is back to the state after the first tag update, when it held only
        // sunset.
        session.Undo();
        Assert.Equal(["sunset"], session.Manifest.Entries.Single(e => e.Id == "logo").Tags);
    }

    [Fact]
    public void ImportLinksAFileInPlaceAndMirrorsAFolderTree()
    {
        NewProjectWith();
        var session = ProjectHub.ActiveSession!;
        // A uniquely named folder holding red.mp4 at its top and blue.mp4 under day2.
        var shoot = Directory.CreateDirectory(Path.Combine(Root, "shoot-" + Guid.NewGuid().ToString("N")[..8]));
        File.Copy(Clip("red.mp4", "color=c=red", 3), Path.Combine(shoot.FullName, "red.mp4"));
        File.Copy(Clip("blue.mp4", "color=c=blue", 2), Path.Combine(shoot.CreateSubdirectory("day2").FullName, "blue.mp4"));

        // With referenceInPlace the file stays where it is, so the entry's source is external.
        var linked = ToolExecutor.ImportMediaFile(session, Clip("red.mp4", "color=c=red", 3), referenceInPlace: true);
        Assert.False(linked.IsError);
        Assert.IsType<MediaSource.ExternalSource>(session.Manifest.Entries.Single().Source);

        var outcome = ToolExecutor.ImportMediaDirectory(session, shoot.FullName);
        // Two assets and two folders: the shoot folder itself and day2, mirrored as library
        // folders.
        Assert.Equal((2, 2), (outcome.AssetCount, outcome.FolderCount));
        var blue = session.Manifest.Entries.Single(e => e.Name.StartsWith("blue"));
        Assert.Equal(shoot.Name + "/day2", MediaLibraryCommands.FolderPathString(session.Manifest, blue.FolderId));
        // Unlike the linked red clip, an asset from the directory import gets a project source.
        Assert.IsType<MediaSource.ProjectSource>(blue.Source);
    }

    [Fact]
    public void RelinkPointsAnOfflineEntryAtTheChosenFile()
    {
        var session = WithEntries(("clip", "clip.mp4", ClipType.video));
        // The single entry under /missing/ is the only offline one.
        Assert.Equal(["clip"], MediaRelinkPlanner.FindOfflineEntries(session).Select(o => o.MediaRef));
        var found = TestMedia.TempPath("found-" + Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllBytes(found, [0]);

        // A request naming an entry id that does not exist fails.
        Assert.False(EditCommands.RelinkMediaEntries(session, [new RelinkMediaRequest("gone", found, false)]).Ok);
        Assert.True(EditCommands.RelinkMediaEntries(session, [new RelinkMediaRequest("clip", found, false)]).Ok);

        Assert.Empty(MediaRelinkPlanner.FindOfflineEntries(session));
        // Once relinked, the resolver returns the chosen file for the entry, and nothing is
        // offline any more.
        Assert.Equal(found, session.Resolver.ResolvePath("clip"));
    }

    [Fact]
    public async Task CaptionsBecomePhraseClipsOnANewTopTrack()
    {
        var session = WithEntries(("voice", "voice.wav", ClipType.audio));
        var voice = TestMedia.TempPath("voice-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(voice, [0]);
        session.Manifest.Entries[0].Source = MediaSource.External(voice);
        // The first audio track; the voice clip is placed on it.
        int audioTrack = session.ActiveTimeline.Tracks.FindIndex(t => t.Type == ClipType.audio);
        Assert.True(EditCommands.AddClip(session, audioTrack, new Clip
        {
            MediaRef = "voice", MediaType = ClipType.audio, SourceClipType = ClipType.audio, StartFrame = 0, DurationFrames = 150,
        }).Ok);
        int tracksBefore = session.ActiveTimeline.Tracks.Count;

        // MaxWords 3 caps each caption clip at three words, which the range check below confirms.
        var result = await CaptionGenerator.GenerateAsync(session, new FakeTranscriptionProvider(), new CaptionRequest { MaxWords = 3 });

        // Captions land on one new track at index 0, the top.
        Assert.Equal(tracksBefore + 1, session.ActiveTimeline.Tracks.Count);
        var captions = session.ActiveTimeline.Tracks[0].Clips;
        Assert.Equal(result.CreatedClipIds, captions.Select(c => c.Id));
        // Joined in order, the caption texts rebuild the whole transcript. Each clip ends no later
        // than the next one starts.
        Assert.Equal("the quick brown fox jumps over the lazy dog", string.Join(" ", captions.Select(c => c.TextContent)).ToLowerInvariant());
        Assert.All(captions, c => Assert.InRange(c.TextContent!.Split(' ').Length, 1, 3));
        Assert.True(captions.Zip(captions.Skip(1)).All(p => p.First.EndFrame <= p.Second.StartFrame));

        // An audio clip whose link group has no video partner carries speech of its own.
        session.ActiveTimeline.Tracks[audioTrack + 1].Clips.Single().LinkGroupId = "unpaired";
        Assert.Contains(CaptionGenerator.ListSourceTracks(session), t => t.TrackIndex == audioTrack + 1);
        Assert.NotEmpty((await CaptionGenerator.GenerateAsync(session, new FakeTranscriptionProvider(), new CaptionRequest { MaxWords = 3 })).CreatedClipIds);
    }

    [Fact]
    public void RemoveSilenceCutsTheGapOutOfTheAudioClip()
    {
        // The project is created with a tone, a silent gap and a tone, and [0] is that clip's
        // media ref.
        var mediaRef = NewProjectWith(AudioAnalysisTests.ToneGapTone())[0];
        Run("add_clips", new { entries = new[] { new { mediaRef, startFrame = 0 } } });
        var audio = ProjectHub.ActiveSession!.ActiveTimeline.Tracks.Single(t => t.Clips.Count > 0);
        int before = audio.Clips.Single().DurationFrames;

        // A negative minimum pause is reported as an error, while the default options succeed.
        Assert.True(ToolExecutor.RemoveSilenceForEditor(new SilenceDetectionOptions { MinimumPauseSeconds = -1 }).IsError);
        Assert.False(ToolExecutor.RemoveSilenceForEditor(new SilenceDetectionOptions()).IsError);

        // Cutting the middle gap splits the one clip into two. The frames removed must fall
        // between 15 and 45.
        Assert.Equal(2, audio.Clips.Count);
        Assert.InRange(before - audio.Clips.Sum(c => c.DurationFrames), 15, 45);
    }
}
