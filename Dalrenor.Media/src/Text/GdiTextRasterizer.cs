/*
 * Renders a caption into a canvas-sized byte buffer with GDI+, using the same font sizing,
 * placement and draw order as the DirectWrite path but without per-word runs. TryRasterize returns
 * false off Windows or on any exception. The text is measured for wrapping, centred on the
 * normalized point, then drawn as background, shadow, eight-way border and fill. The rows are then
 * copied out as packed 32-bit ARGB, which is B, G, R, A in memory with straight alpha.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
namespace Dalrenor.Media.Text;
/// <summary>
/// GDI+ fallback when DirectWrite is unavailable.
/// </summary>
internal static class GdiTextRasterizer
{
    /// <summary>
    /// Returns false with a null result off Windows or when any step throws.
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
        out TextRasterization? result)
    {
        result = null;
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            result = RasterizeWindows(
                text, style, canvasWidth, canvasHeight,
                layoutCenterX, layoutCenterY, boxWidthNorm, boxHeightNorm);
            return true;
        }
        catch
        {
            return false;
        }
    }
    [SupportedOSPlatform("windows")]
    private static TextRasterization RasterizeWindows(
        string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight,
        double layoutCenterX,
        double layoutCenterY,
        double boxWidthNorm,
        double boxHeightNorm)
    {
        using var bitmap = new Bitmap(canvasWidth, canvasHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Same 1080-relative formula as the DirectWrite path; GraphicsUnit.Pixel below makes this
        // value pixels, not points.
        double pointSize = Math.Max(8, style.FontSize * Math.Max(0.05, style.FontScale) * (canvasHeight / 1080.0));
        using var family = ResolveFamily(style.FontName);
        var gdiStyle = FontStyle.Regular;
        if (style.IsBold || FontNameMap.ContainsBold(style.FontName)) gdiStyle |= FontStyle.Bold;
        if (style.IsItalic) gdiStyle |= FontStyle.Italic;
        using var font = new Font(family, (float)pointSize, gdiStyle, GraphicsUnit.Pixel);
        // Lines are centred vertically in the rectangle, LineLimit shows only whole lines, and
        // overflow is trimmed at a word boundary.
        using var format = new StringFormat
        {
            Alignment = style.Alignment switch
            {
                TextAlignment.Left => StringAlignment.Near,
                TextAlignment.Right => StringAlignment.Far,
                _ => StringAlignment.Center,
            },
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.LineLimit,
            Trimming = StringTrimming.Word,
        };
        // Wrap width is boxWidthNorm clamped to 5–100% of the canvas width, rounded, at least 8
        // px.
        int boxWidthPx = Math.Max(8, (int)Math.Round(canvasWidth * Math.Clamp(boxWidthNorm, 0.05, 1)));
        // Measuring with the width limit wraps at boxWidthPx and returns the block's size; here x
        // centres the measured width, e.g. 600 px of text at centre 960 gives x = 660.
        var measure = graphics.MeasureString(text, font, boxWidthPx, format);
        float layoutW = Math.Max(1, measure.Width);
        float layoutH = Math.Max(1, measure.Height);
        double cx = Math.Clamp(layoutCenterX, 0, 1) * canvasWidth;
        double cy = Math.Clamp(layoutCenterY, 0, 1) * canvasHeight;
        float x = (float)(cx - layoutW / 2.0);
        float y = (float)(cy - layoutH / 2.0);
        var rect = new RectangleF(x, y, layoutW, layoutH);
        if (style.Background.Enabled)
        {
            // Same padding rule as the DirectWrite path, but the rectangle hugs the measured
            // block.
            float pad = Math.Max(4, (float)(pointSize * 0.18));
            using var fill = new SolidBrush(ToColor(style.Background.Color));
            graphics.FillRectangle(fill, x - pad, y - pad, layoutW + pad * 2, layoutH + pad * 2);
        }
        if (style.Shadow.Enabled)
        {
            // Offsets are in 1080p units; subtracting OffsetY moves the shadow up for positive
            // values.
            float scale = (float)(canvasHeight / 1080.0);
            float sx = x + (float)style.Shadow.OffsetX * scale;
            float sy = y - (float)style.Shadow.OffsetY * scale;
            using var shadow = new SolidBrush(ToColor(style.Shadow.Color));
            graphics.DrawString(text, font, shadow, new RectangleF(sx, sy, layoutW, layoutH), format);
        }
        if (style.Border.Enabled)
        {
            using var borderBrush = new SolidBrush(ToColor(style.Border.Color));
            // Border is faked by eight offset draws at 5% of the font size, at least 1 px.
            float t = Math.Max(1, (float)(pointSize * 0.05));
            (float dx, float dy)[] offsets =
            [
                (t, 0), (-t, 0), (0, t), (0, -t),
                (t, t), (t, -t), (-t, t), (-t, -t),
            ];
            foreach (var (dx, dy) in offsets)
            {
                graphics.DrawString(text, font, borderBrush, new RectangleF(x + dx, y + dy, layoutW, layoutH), format);
            }
        }
        // Fill is drawn last so it covers the middle of the border copies.
        using (var brush = new SolidBrush(ToColor(style.Color)))
        {
            graphics.DrawString(text, font, brush, rect, format);
        }
        byte[] pixels = CopyBgra(bitmap);
        return new TextRasterization(canvasWidth, canvasHeight, pixels);
    }
    /// <summary>
    /// Returns the first candidate the FontFamily constructor accepts, skipping those that throw
    /// ArgumentException, else the generic sans-serif family.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static FontFamily ResolveFamily(string fontName)
    {
        foreach (var candidate in FontNameMap.CandidateFamilies(fontName))
        {
            try
            {
                return new FontFamily(candidate);
            }
            catch (ArgumentException)
            {
            }
        }
        return FontFamily.GenericSansSerif;
    }
    private static Color ToColor(TextStyle.RGBA c)
    {
        // Maps 0–1 to 0–255 with rounding; e.g. 0.5 gives 127.5, which rounds to 128.
        static byte B(double v) => (byte)Math.Clamp((int)Math.Round(Math.Clamp(v, 0, 1) * 255), 0, 255);
        return Color.FromArgb(B(c.A), B(c.R), B(c.G), B(c.B));
    }
    /// <summary>
    /// Copies row by row because the stride may include padding or be negative; Math.Abs gives the
    /// row length, and Scan0 + y × Stride steps in the right direction, producing tightly packed
    /// width × 4 rows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] CopyBgra(Bitmap bmp)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int stride = Math.Abs(data.Stride);
            var bytes = new byte[checked(bmp.Width * bmp.Height * 4)];
            var row = new byte[stride];
            for (int y = 0; y < bmp.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, stride);
                System.Buffer.BlockCopy(row, 0, bytes, y * bmp.Width * 4, bmp.Width * 4);
            }
            return bytes;
        }
        finally
        {
            // Unlocking in finally releases the bitmap even if copying throws.
            bmp.UnlockBits(data);
        }
    }
}
