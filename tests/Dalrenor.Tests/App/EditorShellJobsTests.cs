using Dalrenor.App.Services;
using Dalrenor.Core.Session;
using Dalrenor.Core.Ui;
using Xunit;

namespace Dalrenor.Tests.App;

/// <summary>The editor shell's layout jobs through the calls they end in: the layout controller's presets and saved
/// layout, and its fitting of the side columns and the timeline to the window.</summary>
public sealed class EditorShellJobsTests
{
    [Fact]
    public void LayoutPresetIsSavedWithLiveSizesAndLoadsBack()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dalrenor-layout-{Guid.NewGuid():N}.json");
        var vertical = EditorLayoutPreferences.ForPreset(EditorLayoutPreset.Vertical);
        Assert.Equal((false, true, true), (vertical.AgentVisible, vertical.MediaVisible, vertical.InspectorVisible));

        // The agent panel is collapsed (live width 0) and the inspector was dragged past the largest panel.
        EditorLayoutStore.Save(EditorLayoutPreferences.MergeLiveSizes(vertical, 0, 500, 5000, 300, false, true, true), path);
        var loaded = EditorLayoutStore.Load(path);

        Assert.Equal(EditorLayoutPreset.Vertical, loaded.ParsedPreset);
        Assert.Equal((344, 500, 960, 300), (loaded.AgentWidth, loaded.MediaWidth, loaded.InspectorWidth, loaded.TimelineHeight));
        File.WriteAllText(path, "{ not json");
        Assert.Equal(EditorLayoutPreset.Media, EditorLayoutStore.Load(path).ParsedPreset);
        File.Delete(path);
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
}
