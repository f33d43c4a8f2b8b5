/*
 * Checks the caption preset cells built from the gallery lists: their order, their Per line and
 * Per word groups, and ShouldAnimate. ShouldAnimate is false for a cell that is selected but not
 * live, and turns true once that cell is also live, raising PropertyChanged as it does. The none
 * cell stays false even when it is both live and selected.
 */
using Dalrenor.App.ViewModels;
using Xunit;

namespace Dalrenor.Tests.App;

public class CaptionPresetGalleryTests
{
    [Fact]
    public void GalleryCellsFollowTheGalleryListsAndAnimateOnlyWhenLiveAndInFocus()
    {
        var items = CaptionPresetItem.FromGalleryLists();

        Assert.Equal(["none", "popIn", "slideUp", "typewriter", "wordReveal", "wordSlide", "highlightPop", "highlightBlock"],
            items.Select(i => i.Preset));
        Assert.Equal("Per line", items[0].Group);
        Assert.Equal("Per word", items[^1].Group);

        var pop = items[1];
        var changed = new List<string?>();
        pop.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        pop.IsSelected = true;
        Assert.False(pop.ShouldAnimate); // not live: the gallery is off screen
        pop.IsLive = true;
        Assert.True(pop.ShouldAnimate);
        Assert.Contains(nameof(CaptionPresetItem.ShouldAnimate), changed);

        var none = items[0];
        none.IsLive = none.IsSelected = true;
        Assert.False(none.ShouldAnimate); // the animation-off cell never animates
    }
}
