/*
 * Renders a caption string into a transparent, canvas-sized BGRA byte buffer. DirectWrite lays out
 * the text and Direct2D draws it onto a WIC bitmap. TryRasterize calls RasterizeWindows, which
 * wraps the text in a box placed around a normalized centre point. It then draws the background,
 * shadow, eight-way border and fill text (or per-word runs through DrawPerWord), and converts the
 * premultiplied pixels to straight alpha. EnsureFactories creates the three shared factories
 * lazily, once, and the Gate lock covers their creation, each rasterization and each font listing.
 */
using System.Drawing;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Linq;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.WIC;
namespace Dalrenor.Media.Text;
/// <summary>
/// Caption rasterization through Direct2D/DirectWrite.
///
/// Draw order: background box, shadow, border, then the text itself
/// (or per-word runs when they are given).
/// </summary>
internal static class DirectWriteTextRasterizer
{
    /// <summary>
    /// Serializes factory initialization, rasterization and font enumeration, so the shared static
    /// factories are used by one thread at a time within this class.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set on the first EnsureFactories call whether or not it succeeds, so a failed creation is
    /// not retried and later calls return false at once.
    /// </summary>
    private static bool _initAttempted;
    /// <summary>
    /// True only after all three factories were created in the same attempt.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Factories are kept in static fields and are not disposed anywhere in this class.
    /// </summary>
    private static ID2D1Factory? _d2d;
    private static IDWriteFactory? _dwrite;
    private static IWICImagingFactory? _wic;
    /// <summary>
    /// Returns false with a null result off Windows, or when anything in rasterization throws
    /// (including unavailable factories), letting the caller choose another renderer; centre and
    /// width arguments are fractions of the canvas.
    /// </summary>
    public static bool TryRasterize(
        string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight,
        double layoutCenterX,
        double layoutCenterY,
        double boxWidthNorm,
        double boxHeightNorm,
        IReadOnlyList<TextWordRun>? wordRuns,
        out TextRasterization? result)
    {
        result = null;
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            result = RasterizeWindows(
                text, style, canvasWidth, canvasHeight,
                layoutCenterX, layoutCenterY, boxWidthNorm, boxHeightNorm,
                wordRuns);
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Installed system fonts via DirectWrite enumeration.
    /// </summary>
    public static IReadOnlyList<string> ListFamilyNames()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        if (!EnsureFactories() || _dwrite is null) return Array.Empty<string>();
        lock (Gate)
        {
            try
            {
                return ListFamilyNamesCore();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
    /// <summary>
    /// Throws on any failure; TryRasterize turns every exception from here into a false result.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static TextRasterization RasterizeWindows(
        string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight,
        double layoutCenterX,
        double layoutCenterY,
        double boxWidthNorm,
        double boxHeightNorm,
        IReadOnlyList<TextWordRun>? wordRuns)
    {
        if (!EnsureFactories() || _d2d is null || _dwrite is null || _wic is null)
        {
            throw new InvalidOperationException("DirectWrite is unavailable.");
        }
        lock (Gate)
        {
            // Font size is relative to a 1080-pixel-high canvas, with FontScale floored at 0.05
            // and the result floored at 8 px; e.g. FontSize 48, FontScale 1 on a 720-high canvas
            // gives 48 × 0.667 = 32 px.
            float fontPx = (float)Math.Max(8,
                style.FontSize * Math.Max(0.05, style.FontScale) * (canvasHeight / 1080.0));
            // Wrap width is boxWidthNorm clamped to 5–100% of the canvas width, at least 8 px;
            // e.g. 0.8 on a 1920-wide canvas gives 1536 px.
            float boxW = (float)Math.Max(8, canvasWidth * Math.Clamp(boxWidthNorm, 0.05, 1));
            // This height only bounds the layout; the drawn height comes from the measured metrics
            // below.
            float boxH = (float)Math.Max(fontPx * 2, canvasHeight);

            using var format = CreateFormat(_dwrite, style, fontPx);
            format.WordWrapping = WordWrapping.Wrap;
            // Left maps to Leading, Right to Trailing, and any other value centres the lines
            // within the box.
            format.TextAlignment = style.Alignment switch
            {
                Dalrenor.Core.Models.TextAlignment.Left => Vortice.DirectWrite.TextAlignment.Leading,
                Dalrenor.Core.Models.TextAlignment.Right => Vortice.DirectWrite.TextAlignment.Trailing,
                _ => Vortice.DirectWrite.TextAlignment.Center,
            };
            // Near puts the first line at the top of the layout box, so y below is the top of the
            // measured text block.
            format.ParagraphAlignment = ParagraphAlignment.Near;
            using var layout = _dwrite.CreateTextLayout(text ?? "", format, boxW, boxH);
            var m = layout.Metrics;
            float layoutH = Math.Max(1, m.Height);
            // The box is centred horizontally on its full width and vertically on the measured
            // text height; e.g. centre (0.5, 0.9) on 1920×1080 with a 1536 box and 80 px of text
            // gives x = 960 − 768 = 192, y = 972 − 40 = 932.
            float cx = (float)(Math.Clamp(layoutCenterX, 0, 1) * canvasWidth);
            float cy = (float)(Math.Clamp(layoutCenterY, 0, 1) * canvasHeight);
            float x = cx - boxW / 2f;
            float y = cy - layoutH / 2f;
            // The bitmap covers the whole canvas in premultiplied BGRA, matching the render
            // target's pixel format.
            using var wic = _wic.CreateBitmap(
                (uint)canvasWidth,
                (uint)canvasHeight,
                Vortice.WIC.PixelFormat.Format32bppPBGRA,
                BitmapCreateCacheOption.CacheOnLoad);
            // 96 DPI makes one Direct2D unit one pixel, so the pixel sizes computed above apply
            // unchanged.
            var rtProps = new RenderTargetProperties
            {
                Type = RenderTargetType.Default,
                PixelFormat = new Vortice.DCommon.PixelFormat(
                    Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    Vortice.DCommon.AlphaMode.Premultiplied),
                DpiX = 96,
                DpiY = 96,
                Usage = RenderTargetUsage.None,
                MinLevel = FeatureLevel.Default,
            };
            using var rt = _d2d.CreateWicBitmapRenderTarget(wic, rtProps);
            // Grayscale text antialiasing stores coverage in alpha, which a transparent canvas
            // needs.
            rt.TextAntialiasMode = TextAntialiasMode.Grayscale;
            rt.AntialiasMode = AntialiasMode.PerPrimitive;
            rt.BeginDraw();
            // Everything not drawn afterwards stays fully transparent.
            rt.Clear(new Color4(0, 0, 0, 0));
            if (style.Background.Enabled)
            {
                // Padding is 18% of the font size, at least 4 px; the rectangle spans the full box
                // width, not just the text lines.
                float bgPad = Math.Max(4f, fontPx * 0.18f);
                using var fill = rt.CreateSolidColorBrush(ToColor4(style.Background.Color));
                rt.FillRectangle(
                    new Rect(x - bgPad, y - bgPad, boxW + bgPad * 2, layoutH + bgPad * 2),
                    fill);
            }
            if (style.Shadow.Enabled)
            {
                // Shadow offsets are in 1080p units scaled to the canvas, and OffsetY is
                // subtracted so positive values move the shadow up; e.g. offsets (4, 4) at 720
                // high shift it 2.67 px right and 2.67 px up.
                float scale = (float)(canvasHeight / 1080.0);
                float sx = x + (float)style.Shadow.OffsetX * scale;
                float sy = y - (float)style.Shadow.OffsetY * scale;
                using var shadow = rt.CreateSolidColorBrush(ToColor4(style.Shadow.Color));
                rt.DrawTextLayout(new Vector2(sx, sy), layout, shadow);
            }
            if (style.Border.Enabled)
            {
                using var border = rt.CreateSolidColorBrush(ToColor4(style.Border.Color));
                // The outline is produced by drawing the layout eight times in the border colour,
                // shifted by t (5% of the font size, at least 1 px) along both axes and diagonals,
                // before the fill covers the middle.
                float t = Math.Max(1f, fontPx * 0.05f);
                ReadOnlySpan<(float dx, float dy)> offsets =
                [
                    (t, 0), (-t, 0), (0, t), (0, -t),
                    (t, t), (t, -t), (-t, t), (-t, -t),
                ];
                foreach (var (dx, dy) in offsets) rt.DrawTextLayout(new Vector2(x + dx, y + dy), layout, border);
            }
            // When runs are given, the whole layout is not drawn in style.Color; only run
            // substrings get fill, so characters outside every run show just their shadow and
            // border, if enabled.
            if (wordRuns is not null && wordRuns.Count > 0)
            {
                DrawPerWord(rt, layout, style, text ?? "", wordRuns, x, y, fontPx);
            }
            else
            {
                using var brush = rt.CreateSolidColorBrush(ToColor4(style.Color));
                rt.DrawTextLayout(new Vector2(x, y), layout, brush);
            }
            // Drawing must be ended before the pixels are read back from the WIC bitmap.
            rt.EndDraw();
            byte[] pixels = CopyStraightBgra(wic, canvasWidth, canvasHeight);
            return new TextRasterization(canvasWidth, canvasHeight, pixels);
        }
    }
    /// <summary>
    /// Draws each run at the position the main layout gave its characters, so runs follow the
    /// wrapped lines; each run gets its own vertical offset, scale about its centre, optional
    /// rounded highlight, colour and opacity.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void DrawPerWord(
        ID2D1RenderTarget rt,
        IDWriteTextLayout layout,
        TextStyle style,
        string text,
        IReadOnlyList<TextWordRun> runs,
        float originX,
        float originY,
        float fontPx)
    {
        // Leading, no-wrap format keeps each substring on one line starting at its hit-test
        // position.
        using var baseFormat = CreateFormat(_dwrite!, style, fontPx);
        baseFormat.TextAlignment = Vortice.DirectWrite.TextAlignment.Leading;
        baseFormat.ParagraphAlignment = ParagraphAlignment.Near;
        baseFormat.WordWrapping = WordWrapping.NoWrap;
        // Each run overwrites rt.Transform, so the caller's transform is saved here and restored
        // after the loop.
        var originalTransform = rt.Transform;
        foreach (var run in runs)
        {
            // Runs with a negative start, non-positive length or an end past the text are skipped
            // silently.
            if (run.Start < 0 || run.Length <= 0 || run.Start + run.Length > text.Length)
                continue;
            // Passing the origin makes the returned rectangles canvas coordinates; one rectangle
            // comes back per line fragment, and only the first is used for placement.
            HitTestMetrics[]? metrics = layout.HitTestTextRange((uint)run.Start, (uint)run.Length, originX, originY);
            if (metrics is null || metrics.Length == 0) continue;
            var m = metrics[0];
            if (m.Width <= 0 || m.Height <= 0) continue;
            // OffsetY is in multiples of the font size; e.g. −0.1 at 40 px lifts the word 4 px.
            float glyphOffsetY = (float)(run.OffsetY * fontPx);
            float cx = m.Left + m.Width / 2f;
            float cy = m.Top + m.Height / 2f;
            float s = (float)Math.Clamp(run.Scale, 0.05, 8.0);
            // With System.Numerics row vectors, the translation applies first and then the scale
            // about the fragment centre, so the vertical offset is also multiplied by s.
            rt.Transform =
                Matrix3x2.CreateTranslation(0, glyphOffsetY) *
                Matrix3x2.CreateScale(s, s, new Vector2(cx, cy)) *
                originalTransform;
            var bg = run.Background;
            // The highlight is drawn under the same transform, so it shifts and scales with the
            // word; alpha at or below 0.001 skips it.
            if (bg is not null && bg.A > 0.001)
            {
                float padX = fontPx * 0.18f;
                float padY = fontPx * 0.10f;
                float radius = fontPx * 0.12f;
                using var bgBrush = rt.CreateSolidColorBrush(ToColor4(bg));
                rt.FillRoundedRectangle(new RoundedRectangle
                {
                    Rect = new Rect(m.Left - padX, m.Top - padY, m.Width + padX * 2, m.Height + padY * 2),
                    RadiusX = radius,
                    RadiusY = radius,
                }, bgBrush);
            }
            // The box is the fragment size plus one font size on each axis, leaving room for the
            // substring on one line.
            using var format = _dwrite!.CreateTextLayout(
                text.Substring(run.Start, run.Length),
                baseFormat,
                m.Width + fontPx,
                m.Height + fontPx);
            using var brush = rt.CreateSolidColorBrush(ToColor4(run.Color));
            // Brush opacity multiplies with the colour's own alpha.
            brush.Opacity = (float)Math.Clamp(run.Opacity, 0, 1);
            rt.DrawTextLayout(new Vector2(m.Left, m.Top), format, brush);
        }
        rt.Transform = originalTransform;
    }
    /// <summary>
    /// Weight is bold when IsBold is set or the font name contains "Bold"; candidate families are
    /// tried in order, the first successful format is returned, and if all throw, the last
    /// exception is rethrown.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IDWriteTextFormat CreateFormat(IDWriteFactory factory, TextStyle style, float fontPx)
    {
        var weight = style.IsBold || FontNameMap.ContainsBold(style.FontName)
            ? FontWeight.Bold
            : FontWeight.Normal;
        var styleFlags = style.IsItalic ? Vortice.DirectWrite.FontStyle.Italic : Vortice.DirectWrite.FontStyle.Normal;
        Exception? last = null;
        foreach (var family in FontNameMap.CandidateFamilies(style.FontName))
        {
            try
            {
                return factory.CreateTextFormat(family, weight, styleFlags, FontStretch.Normal, fontPx);
            }
            catch (Exception e)
            {
                last = e;
            }
        }
        throw last ?? new InvalidOperationException("No DirectWrite font family available.");
    }
    /// <summary>
    /// Collects one name per system family without checking for font updates; the case-insensitive
    /// sorted set drops duplicates and orders the result.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<string> ListFamilyNamesCore()
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using var collection = _dwrite!.GetSystemFontCollection(false);
        uint count = collection.FontFamilyCount;
        for (uint i = 0; i < count; i++)
        {
            using var family = collection.GetFontFamily(i);
            using var familyNames = family.FamilyNames;
            // Falls back to the first localized name when no en-us name exists; families with no
            // names are skipped.
            if (!familyNames.FindLocaleName("en-us", out uint l) && familyNames.Count > 0)
                l = 0;
            if (familyNames.Count == 0) continue;
            string name = familyNames.GetString(l);
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
        }
        return names.ToList();
    }
    /// <summary>
    /// One-shot initialization under Gate: multithreaded Direct2D factory, shared DirectWrite
    /// factory and WIC factory; any exception leaves _ready false for good.
    /// </summary>
    private static bool EnsureFactories()
    {
        lock (Gate)
        {
            if (_ready) return true;
            if (_initAttempted) return false;
            _initAttempted = true;
            try
            {
                _d2d = D2D1.D2D1CreateFactory<ID2D1Factory>(Vortice.Direct2D1.FactoryType.MultiThreaded);
                _dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
                _wic = new IWICImagingFactory();
                _ready = _d2d is not null && _dwrite is not null && _wic is not null;
                return _ready;
            }
            catch
            {
                _ready = false;
                return false;
            }
        }
    }
    /// <summary>
    /// Each channel is clamped to 0–1 before building the Direct2D colour.
    /// </summary>
    private static Color4 ToColor4(TextStyle.RGBA c) => new(
        (float)Math.Clamp(c.R, 0, 1),
        (float)Math.Clamp(c.G, 0, 1),
        (float)Math.Clamp(c.B, 0, 1),
        (float)Math.Clamp(c.A, 0, 1));
    /// <summary>
    /// Rows are packed at width × 4 bytes; the checked multiplications throw OverflowException for
    /// huge canvases, which TryRasterize reports as false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] CopyStraightBgra(IWICBitmap bitmap, int width, int height)
    {
        int stride = checked(width * 4);
        var result = new byte[checked(stride * height)];
        bitmap.CopyPixels((uint)stride, result);
        // WIC premultiplied BGRA → straight alpha for downstream compositing.
        for (int i = 0; i < result.Length; i += 4)
        {
            // Each channel becomes channel × 255 / alpha, capped at 255; e.g. alpha 128 with
            // premultiplied blue 64 gives 127. Alpha 0 zeroes the colour, and alpha 255 is left
            // unchanged.
            byte a = result[i + 3];
            if (a == 0)
            {
                result[i] = 0;
                result[i + 1] = 0;
                result[i + 2] = 0;
            }
            else if (a != 255)
            {
                result[i] = (byte)Math.Min(255, result[i] * 255 / a);
                result[i + 1] = (byte)Math.Min(255, result[i + 1] * 255 / a);
                result[i + 2] = (byte)Math.Min(255, result[i + 2] * 255 / a);
            }
        }
        return result;
    }
}
