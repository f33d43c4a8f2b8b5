/*
 * Checks that PreviewGuideStore round-trips a chosen guide state through a JSON file, that Hidden
 * turns AnyVisible off, and how Load treats bad input: out-of-range values fall back field by
 * field, and unparsable text gives PreviewGuideState.Default.
 */
using Dalrenor.App.ViewModels;
using Xunit;

namespace Dalrenor.Tests.App;

/// <summary>The preview's guides (grid, safe zones, format reference) as the guide menu saves and the control loads them.</summary>
public class PreviewGuideTests
{
    [Fact]
    public void GuidesChosenInTheMenuComeBackAfterARestartAndUnknownValuesAreDropped()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("dalrenor-guides-").FullName, "preview-guides.json");
        var chosen = new PreviewGuideState(PreviewGridMode.Grid3, PreviewSafeZones.Action | PreviewSafeZones.Title, PreviewFormatReference.Scope);
        PreviewGuideStore.Save(chosen, path);
        Assert.Equal(chosen, PreviewGuideStore.Load(path));
        Assert.True(chosen.AnyVisible);
        Assert.False((chosen with { Hidden = true }).AnyVisible);

        File.WriteAllText(path, "{\"Grid\":7,\"SafeZones\":12,\"Format\":9}");
        // Grid 7 and Format 9 fall back to their defaults, while SafeZones 12 loads as Center
        // alone.
        Assert.Equal(new PreviewGuideState(SafeZones: PreviewSafeZones.Center), PreviewGuideStore.Load(path));
        File.WriteAllText(path, "not json");
        Assert.Equal(PreviewGuideState.Default, PreviewGuideStore.Load(path));
    }
}
