using Dalrenor.App.Services;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Xunit;

namespace Dalrenor.Tests.App;

/// <summary>The editor shell's jobs through the calls they end in: the layout controller's presets, saved layout and
/// window fitting, and the editor page's Save As and Close (AppSession's calls, made here the way it makes them).</summary>
[Collection("ProjectHub")]
public sealed class EditorShellJobsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dalrenor-shell-").FullName;
    private readonly string? _registryBefore = Environment.GetEnvironmentVariable("DALRENOR_REGISTRY_PATH");

    public EditorShellJobsTests() =>
        Environment.SetEnvironmentVariable("DALRENOR_REGISTRY_PATH", Path.Combine(_root, "project-registry.json"));

    public void Dispose()
    {
        ProjectHub.ActiveSession = null;
        Environment.SetEnvironmentVariable("DALRENOR_REGISTRY_PATH", _registryBefore);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void LayoutPresetIsSavedWithLiveSizesAndLoadsBack()
    {
        var path = Path.Combine(_root, "editor-layout.json");
        var vertical = EditorLayoutPreferences.ForPreset(EditorLayoutPreset.Vertical);
        Assert.Equal((false, true, true), (vertical.AgentVisible, vertical.MediaVisible, vertical.InspectorVisible));

        // The agent panel is collapsed (live width 0) and the inspector was dragged past the largest panel.
        EditorLayoutStore.Save(EditorLayoutPreferences.MergeLiveSizes(vertical, 0, 500, 5000, 300, false, true, true), path);
        var loaded = EditorLayoutStore.Load(path);

        Assert.Equal(EditorLayoutPreset.Vertical, loaded.ParsedPreset);
        Assert.Equal((344, 500, 960, 300), (loaded.AgentWidth, loaded.MediaWidth, loaded.InspectorWidth, loaded.TimelineHeight));
        File.WriteAllText(path, "{ not json");
        Assert.Equal(EditorLayoutPreset.Media, EditorLayoutStore.Load(path).ParsedPreset);
    }

    [Fact]
    public void NarrowWindowSqueezesSideColumnsAndTimelineFitsItsTracks()
    {
        // 1200 wide with a 500-wide preview floor: 60 too much, taken from the sides in proportion to their slack
        // above their minimums (100 and 70).
        var (media, inspector, applied) = ResponsiveShell.FitSideColumns(1200, 400, 350, 300, 280, 500, 5);
        Assert.True(applied);
        Assert.Equal((365, 325), (media, inspector));
        Assert.False(ResponsiveShell.FitSideColumns(2000, 400, 350, 300, 280, 500, 5).Applied);

        // Few tracks keep the default height; many grow only to the room the picture leaves; no window gives the default.
        Assert.Equal(220, PreviewPictureBudget.TimelineHeight(1000, 900, 80, 54, 220, 100));
        Assert.Equal(318, PreviewPictureBudget.TimelineHeight(1000, 900, 2000, 54, 220, 100));
        Assert.Equal(220, PreviewPictureBudget.TimelineHeight(0, 900, 2000, 54, 220, 100));
    }

    [Fact]
    public void SaveAsWritesANewPackageWithTheMediaAndListsIt()
    {
        var first = ProjectConstants.AllocateUniquePackagePath(_root, "Cut");
        var session = ProjectSession.CreateNew();
        session.Save(first);
        File.WriteAllBytes(Path.Combine(first, "media", "still.png"), [1, 2, 3]);
        Assert.True(EditCommands.AddMarker(session, 12, "beat").Ok);

        var copy = ProjectConstants.AllocateUniquePackagePath(_root, "Cut");
        session.Save(copy);
        ProjectRegistry.Register(copy);

        Assert.NotEqual(first, copy);
        Assert.Equal(copy, session.PackagePath);
        Assert.False(session.IsDirty);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(copy, "media", "still.png")));
        Assert.Single(ProjectSession.Open(copy).ActiveTimeline.Markers);
        Assert.Empty(ProjectSession.Open(first).ActiveTimeline.Markers);
        Assert.Equal(copy, ProjectRegistry.ResolveEntryPath(Assert.Single(ProjectRegistry.Load())));
    }

    [Fact]
    public void CloseSavesTheProjectAndTellsTheEditorItIsGone()
    {
        var path = ProjectConstants.AllocateUniquePackagePath(_root, "Open");
        ProjectSession.CreateNew().Save(path);
        ProjectHub.ActiveSession = ProjectSession.Open(path);
        Assert.True(EditCommands.AddMarker(ProjectHub.ActiveSession!, 5).Ok);
        var changes = 0;
        EventHandler counted = (_, _) => changes++;
        ProjectHub.ActiveSessionChanged += counted;
        try
        {
            ProjectHub.ActiveSession!.Save((string?)null);
            ProjectHub.ActiveSession = null;
        }
        finally
        {
            ProjectHub.ActiveSessionChanged -= counted;
        }

        Assert.Equal(1, changes);
        Assert.Single(ProjectSession.Open(path).ActiveTimeline.Markers);
    }
}
