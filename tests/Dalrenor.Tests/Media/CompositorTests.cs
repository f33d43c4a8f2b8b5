using Dalrenor.Media;
using Dalrenor.Media.Compositing;
using Xunit;

namespace Dalrenor.Tests.Media;

public class CompositorTests
{
    private static VideoFrame Solid(int width, int height, byte r, byte g, byte b, byte a = 255)
    {
        var data = new byte[width * height * 4];
        for (int i = 0; i < data.Length; i += 4) (data[i], data[i + 1], data[i + 2], data[i + 3]) = (r, g, b, a);
        return new VideoFrame(width, height, data, "rgba");
    }

    [Fact]
    public void OpacityBlendsOverTheCanvasAndSurvivesOnATransparentOne()
    {
        var layer = new CompositorLayer(Solid(4, 4, 255, 0, 0), opacity: 0.5);

        using var opaque = new CpuCompositor().Render([layer], 4, 4);
        using var transparent = new CpuCompositor(transparent: true).Render([layer], 4, 4);

        Assert.Equal(new byte[] { 127, 0, 0, 255 }, opaque.Data[..4]);
        Assert.Equal(new byte[] { 255, 0, 0, 127 }, transparent.Data[..4]);
    }

    [Fact]
    public void ShrinkingAveragesTheSourceInsteadOfSkippingPixels()
    {
        // One white column in four, shrunk four times: each output pixel covers one white column and three black ones,
        // where a bilinear pick between neighbouring columns would see only black.
        var stripes = Solid(8, 8, 0, 0, 0);
        for (int i = 0; i < stripes.Data.Length; i += 16) (stripes.Data[i], stripes.Data[i + 1], stripes.Data[i + 2]) = (255, 255, 255);

        using var result = new CpuCompositor().Render([new CompositorLayer(stripes, placementIsFinal: true)], 2, 2);

        Assert.All(Enumerable.Range(0, 4), p => Assert.InRange(result.Data[p * 4], 58, 68));
    }
}
