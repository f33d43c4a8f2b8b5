/*
 * Turns text and a TextStyle into a canvas-sized BGRA raster with straight alpha. Rasterize first
 * offers the job to GdiTextRasterizer and draws with Skia only when that reports no result. The
 * Skia path clears a premultiplied bitmap, has Draw lay out and paint the text, then converts the
 * bytes with Unpremultiply. Draw sizes the font, has Wrap split the text into lines whose offsets
 * index the whole string, and has Segments cut each line at word-run edges so each piece can take
 * its run's colour, opacity and highlight. StyleFromClip reads a clip's stored style, falling back
 * to the default.
 */
using System.Text.Json;
using Dalrenor.Core.Captions;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;
using SkiaSharp;

namespace Dalrenor.Media.Text;

/// <summary>
/// The text path off Windows: lays caption and title text out in a wrapping box around a normalized centre and draws
/// it with Skia into a transparent canvas-sized raster (straight-alpha BGRA): background box, shadow, outline, then the
/// fill, with per-word colour, opacity and highlight when word runs are given. On Windows GDI+ draws it instead.
/// </summary>
public sealed class CpuTextRasterizer : ITextRasterizer
{
    /// <summary>The clip's stored text style; a missing or unreadable one is the default style.</summary>
    public static TextStyle StyleFromClip(Clip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // Anything but a JSON object, including an absent or null value, gives the default style
        // without trying to deserialize.
        if (clip.TextStyle is not { ValueKind: JsonValueKind.Object } element) return new TextStyle();
        try
        {
            // Malformed JSON and a value that deserializes to null both end in the default style,
            // so every path returns a non-null style.
            return element.Deserialize<TextStyle>(JsonOptions.ForProject) ?? new TextStyle();
        }
        catch (JsonException)
        {
            return new TextStyle();
        }
    }

    /// <summary>The font families the text path can draw with, in the font manager's order.</summary>
    public static IReadOnlyList<string> ListFamilyNames() => SKFontManager.Default.FontFamilies.ToList();

    /// <summary>
    /// Centres the text on the canvas with a full-width, full-height box and no word runs.
    /// </summary>
    public TextRasterization Rasterize(string text, TextStyle style, int canvasWidth, int canvasHeight)
        => Rasterize(text, style, canvasWidth, canvasHeight, 0.5, 0.5, 1.0, 1.0, null);

    public TextRasterization Rasterize(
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
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(style);
        // When the GDI path reports success with a non-null raster, that raster is returned as is
        // and Skia draws nothing.
        if (GdiTextRasterizer.TryRasterize(text, style, canvasWidth, canvasHeight, layoutCenterX, layoutCenterY,
                boxWidthNorm, boxHeightNorm, out var gdi) && gdi is not null)
            return gdi;

        // Skia draws premultiplied BGRA, so the bytes go through Unpremultiply before they are
        // returned.
        using var bitmap = new SKBitmap(new SKImageInfo(canvasWidth, canvasHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            Draw(canvas, text, style, canvasWidth, canvasHeight, layoutCenterX, layoutCenterY, boxWidthNorm, wordRuns);
        }
        var pixels = bitmap.Bytes;
        Unpremultiply(pixels);
        return new TextRasterization(canvasWidth, canvasHeight, pixels);
    }

    private static void Draw(SKCanvas canvas, string text, TextStyle style, int canvasWidth, int canvasHeight,
        double layoutCenterX, double layoutCenterY, double boxWidthNorm, IReadOnlyList<TextWordRun>? wordRuns)
    {
        // The same size rule as the Windows paths: the style's size is in 1080p pixels.
        float size = (float)Math.Max(8, style.FontSize * Math.Max(0.05, style.FontScale) * (canvasHeight / 1080.0));
        // The size above scales with canvas height: FontSize 48 at FontScale 1 on a 720-high
        // canvas gives 48 × 720 / 1080 = 32 pixels, never below 8, with FontScale floored at 0.05.
        using var typeface = ResolveTypeface(style);
        using var font = new SKFont(typeface, size);
        // The wrap width is the normalized box width, clamped to 0.05–1, times the canvas width,
        // at least 8 pixels; 0.8 of 1920 gives 1536.
        float boxWidth = Math.Max(8, (float)(canvasWidth * Math.Clamp(boxWidthNorm, 0.05, 1)));
        var lines = Wrap(text, font, boxWidth);
        font.GetFontMetrics(out var metrics);
        // Lines are spaced by the font's recommended spacing, and the block is centred on the
        // normalized point, which is clamped to the canvas.
        float lineHeight = font.Spacing;
        float blockHeight = lineHeight * lines.Count;
        float blockWidth = lines.Count == 0 ? 0 : lines.Max(l => l.Width);
        float cx = (float)(Math.Clamp(layoutCenterX, 0, 1) * canvasWidth);
        float cy = (float)(Math.Clamp(layoutCenterY, 0, 1) * canvasHeight);
        float top = cy - blockHeight / 2;
        float left = cx - blockWidth / 2;

        if (style.Background.Enabled)
        {
            // A 32-pixel font gives a pad of 5.76, used both as the margin around the block and as
            // the corner radius.
            float pad = Math.Max(4, size * 0.18f);
            using var fill = Paint(style.Background.Color, 1);
            canvas.DrawRoundRect(new SKRect(left - pad, top - pad, left + blockWidth + pad, top + blockHeight + pad), pad, pad, fill);
        }

        float scale = canvasHeight / 1080f;
        for (int pass = 0; pass < 3; pass++)
        {
            // Pass 0 draws the shadow, 1 the outline, 2 the fill.
            if (pass == 0 && !style.Shadow.Enabled) continue;
            // The outline width is a fraction of the font size, so it grows with the text; a width
            // of zero or less skips the outline pass.
            float outline = (float)(style.EffectiveOutlineWidth * size);
            if (pass == 1 && (!style.Border.Enabled || outline <= 0)) continue;
            // Shadow offsets are in 1080p units and scale with canvas height like the font.
            float dx = pass == 0 ? (float)style.Shadow.OffsetX * scale : 0;
            // The Y offset is subtracted, as on the Windows paths.
            float dy = pass == 0 ? -(float)style.Shadow.OffsetY * scale : 0;
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                // Lines align within the block: Right ends each line at the block's right edge,
                // and any value other than Left or Right centres it on the layout point.
                float x = style.Alignment switch
                {
                    TextAlignment.Left => left,
                    TextAlignment.Right => left + blockWidth - line.Width,
                    _ => cx - line.Width / 2,
                };
                // Skia's Ascent is negative, so subtracting it puts the baseline one ascent below
                // the line's top.
                float baseline = top + li * lineHeight - metrics.Ascent;
                foreach (var (start, length, run) in Segments(line, wordRuns))
                {
                    string piece = text.Substring(start, length);
                    double opacity = run?.Opacity ?? 1;
                    // Highlights are painted only in the fill pass, after the whole shadow and
                    // outline passes, so a highlight covers the shadow and outline beneath its
                    // piece while the fill text lands on top of it.
                    if (pass == 2 && run is { } highlighted && highlighted.Background.A > 0)
                    {
                        using var back = Paint(highlighted.Background, opacity);
                        float w = font.MeasureText(piece);
                        canvas.DrawRect(new SKRect(x, baseline + metrics.Ascent, x + w, baseline + metrics.Descent), back);
                    }
                    using var paint = pass switch
                    {
                        0 => Paint(style.Shadow.Color, opacity),
                        1 => Paint(style.Border.Color, opacity),
                        _ => Paint(run?.Color ?? style.Color, opacity),
                    };
                    // The blur sigma is half the shadow's Blur in 1080p units; Blur 4 on a
                    // 1080-high canvas gives sigma 2.
                    if (pass == 0 && style.Shadow.Blur > 0)
                        paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)style.Shadow.Blur * scale / 2);
                    if (pass == 1)
                    {
                        paint.Style = SKPaintStyle.Stroke;
                        // Skia centres a stroke on the glyph edge, so doubling puts `outline`
                        // pixels outside it; the fill pass then covers the inner half.
                        paint.StrokeWidth = outline * 2;
                        paint.StrokeJoin = SKStrokeJoin.Round;
                    }
                    canvas.DrawText(piece, x + dx, baseline + dy, font, paint);
                    // Pieces of a line share one baseline, and x advances by each measured piece
                    // so they sit end to end.
                    x += font.MeasureText(piece);
                }
            }
        }
    }

    /// <summary>
    /// Start and Length index the full text, not the paragraph, so word runs can be matched by text
    /// offset.
    /// </summary>
    private readonly record struct Line(int Start, int Length, float Width);

    /// <summary>Greedy word wrap to the box width; explicit newlines always break.</summary>
    private static List<Line> Wrap(string text, SKFont font, float width)
    {
        var lines = new List<Line>();
        // paragraphStart tracks each paragraph's offset in the full text; the +1 below steps over
        // the newline.
        int paragraphStart = 0;
        foreach (var paragraph in text.Split('\n'))
        {
            int lineStart = paragraphStart, lineEnd = paragraphStart;
            int i = 0;
            while (i < paragraph.Length)
            {
                int wordEnd = paragraph.IndexOf(' ', i);
                if (wordEnd < 0) wordEnd = paragraph.Length;
                int candidateEnd = paragraphStart + wordEnd;
                // A word that overflows starts a new line unless the line is still empty, so a
                // single word wider than the box stays whole on its own line; "Hello world" where
                // only "Hello" fits yields lines (0,5) and (6,5).
                if (lineEnd > lineStart && font.MeasureText(text[lineStart..candidateEnd]) > width)
                {
                    // The emitted line ends at the previous word, so the space before the breaking
                    // word is neither kept nor measured.
                    lines.Add(new Line(lineStart, lineEnd - lineStart, font.MeasureText(text[lineStart..lineEnd])));
                    lineStart = paragraphStart + i;
                }
                lineEnd = candidateEnd;
                i = wordEnd + 1;
            }
            // An empty paragraph still adds a zero-length line, so a blank line keeps its height.
            lines.Add(new Line(lineStart, lineEnd - lineStart, font.MeasureText(text[lineStart..lineEnd])));
            paragraphStart += paragraph.Length + 1;
        }
        return lines;
    }

    /// <summary>The line cut at word-run edges; text outside every run keeps the style's own look.</summary>
    private static IEnumerable<(int Start, int Length, TextWordRun? Run)> Segments(Line line, IReadOnlyList<TextWordRun>? runs)
    {
        int position = line.Start, end = line.Start + line.Length;
        if (runs is not null)
        {
            // Runs are taken in start order and clipped to the line and to what is already
            // covered, so where runs overlap the earlier-starting one keeps the shared characters.
            foreach (var run in runs.OrderBy(r => r.Start))
            {
                int runStart = Math.Max(run.Start, position), runEnd = Math.Min(run.Start + run.Length, end);
                if (runEnd <= runStart) continue;
                // A gap before a run comes out as a segment with a null run, drawn in the style's
                // own colour at full opacity.
                if (runStart > position) yield return (position, runStart - position, null);
                yield return (runStart, runEnd - runStart, run);
                position = runEnd;
            }
        }
        if (end > position) yield return (position, end - position, null);
    }

    private static SKTypeface ResolveTypeface(TextStyle style)
    {
        // Bold comes from the style flag or from the font name itself, as FontNameMap.ContainsBold
        // judges it.
        var fontStyle = new SKFontStyle(
            style.IsBold || FontNameMap.ContainsBold(style.FontName) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            style.IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        foreach (var family in FontNameMap.CandidateFamilies(style.FontName))
        {
            var typeface = SKTypeface.FromFamilyName(family, fontStyle);
            // FromFamilyName can return a substitute face, so a candidate counts only if its
            // family name matches; rejected faces are disposed before the next try.
            if (typeface is not null && string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return typeface;
            typeface?.Dispose();
        }
        // The system's default face for the weight and slant.
        return SKTypeface.FromFamilyName(null, fontStyle) ?? SKTypeface.Default;
    }

    private static SKPaint Paint(TextStyle.RGBA color, double opacity)
    {
        // Channels are clamped to 0–1 and rounded to bytes, and alpha also takes the clamped
        // opacity: A 0.8 at opacity 0.5 gives 102.
        static byte B(double v) => (byte)Math.Clamp((int)Math.Round(Math.Clamp(v, 0, 1) * 255), 0, 255);
        return new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(B(color.R), B(color.G), B(color.B), B(color.A * Math.Clamp(opacity, 0, 1))),
        };
    }

    private static void Unpremultiply(byte[] bgra)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int a = bgra[i + 3];
            // Fully transparent and fully opaque pixels read the same in straight alpha, so they
            // are left as they are.
            if (a is 0 or 255) continue;
            // Adding a/2 rounds to nearest and Min caps the result at 255; 64 at alpha 128 gives
            // (16320 + 64) / 128 = 128.
            bgra[i] = (byte)Math.Min(255, (bgra[i] * 255 + a / 2) / a);
            bgra[i + 1] = (byte)Math.Min(255, (bgra[i + 1] * 255 + a / 2) / a);
            bgra[i + 2] = (byte)Math.Min(255, (bgra[i + 2] * 255 + a / 2) / a);
        }
    }
}
