/*
 * Checks that a thumbnail cache misses before creation, writes a frame at the asked height, then
 * finds that same path again but misses at another time.
 */
using Dalrenor.Media.Cache;
using Xunit;

namespace Dalrenor.Tests.Media;

public class ThumbnailCacheTests
{
    [Fact]
    public async Task AFrameThumbnailIsMadeOnceAtTheAskedHeightAndFoundAgain()
    {
        // A two-second clip, so both 1.0 and 1.5 seconds fall inside it.
        string video = TestMedia.Make("thumb-source.mp4", "-f lavfi -i testsrc=size=320x180:rate=25:duration=2 -pix_fmt yuv420p");
        var cache = new ThumbnailCache(new MediaCachePaths(TestMedia.TempPath("thumb-cache")));

        Assert.False(cache.TryGet(video, 1.0, 80, out _));
        string path = await cache.GetOrCreateAsync(video, 1.0, 80);

        using (var image = SkiaSharp.SKBitmap.Decode(path))
            Assert.Equal(80, image.Height);
        Assert.True(cache.TryGet(video, 1.0, 80, out var again));
        Assert.Equal(path, again);
        Assert.False(cache.TryGet(video, 1.5, 80, out _));
    }
}
