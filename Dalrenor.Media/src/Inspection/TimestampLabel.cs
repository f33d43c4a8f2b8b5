/*
 * Burns a small time label into an RGB frame buffer, three bytes per pixel in row-major order.
 * Format turns seconds into digits and colons, and TextWidth measures that string in pixels. Draw
 * darkens a box at the cell's top-left and plots each glyph in white through Plot, which clips to
 * the canvas and to the box's right edge.
 */
namespace Dalrenor.Media.Inspection;

internal static class TimestampLabel
{
    public const int GlyphHeight = 7;
    public const int Padding = 2;
    public const int BoxHeight = GlyphHeight + Padding * 2;
    /// <summary>
    /// One 7-byte bitmap per digit, indexed by digit value. Each byte is one row; its low five bits
    /// are the columns, with bit 4 as the leftmost.
    /// </summary>
    private static readonly byte[][] Digits =
    {
        new byte[] { 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E }, // 0
        new byte[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E }, // 1
        new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F }, // 2
        new byte[] { 0x1F, 0x02, 0x04, 0x02, 0x01, 0x11, 0x0E }, // 3
        new byte[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 }, // 4
        new byte[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E }, // 5
        new byte[] { 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E }, // 6
        new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 }, // 7
        new byte[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E }, // 8
        new byte[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C }, // 9
    };

    /// <summary>Colon is two dots, each two pixels tall, in a single column.</summary>
    private static readonly bool[] ColonRows = { false, true, true, false, true, true, false };

    /// <summary>Rounded <c>M:SS</c> or <c>H:MM:SS</c> from timeline seconds.</summary>
    public static string Format(double seconds)
    {
        // Negative input clamps to 0 and halves round up, so 59.5 becomes 60, shown as "1:00".
        // 3725.4 becomes 3725, which is 1 h 2 min 5 s, shown as "1:02:05".
        long total = (long)Math.Round(Math.Max(0.0, seconds), MidpointRounding.AwayFromZero);
        if (total < 3600)
        {
            return $"{total / 60}:{total % 60:00}";
        }

        return $"{total / 3600}:{(total % 3600) / 60:00}:{total % 60:00}";
    }

    public static int TextWidth(string text)
    {
        int width = 0;
        foreach (char c in text)
        {
            // Digits are 5 pixels wide and colons 1, with a 1-pixel gap before every character but
            // the first. "1:02" measures 5 + 2 + 6 + 6 = 19.
            width += (width != 0 ? 1 : 0) + (c == ':' ? 1 : 5);
        }

        return width;
    }

    /// <summary>Top-left corner of the cell, darkened box clipped to <paramref name="cellWidth"/>.</summary>
    public static void Draw(
        byte[] rgb,
        int canvasWidth,
        int canvasHeight,
        int cellX,
        int cellY,
        int cellWidth,
        string text)
    {
        int textWidth = TextWidth(text);
        int pad = 2;
        // Text width plus 2 pixels of padding on each side and 2 more, capped by the cell, so
        // "1:02" gets a 25-pixel box. The height is 11 unless the canvas ends sooner.
        int w = Math.Min(cellWidth, textWidth + pad * 2 + 2);
        int h = Math.Min(BoxHeight, canvasHeight - cellY);

        for (int yy = cellY; yy < cellY + h; yy++)
        {
            for (int xx = cellX; xx < Math.Min(canvasWidth, cellX + w); xx++)
            {
                int i = (yy * canvasWidth + xx) * 3;
                // Scales each channel to 35% with integer division, so 200 becomes 70.
                rgb[i] = (byte)(rgb[i] * 35 / 100);
                rgb[i + 1] = (byte)(rgb[i + 1] * 35 / 100);
                rgb[i + 2] = (byte)(rgb[i + 2] * 35 / 100);
            }
        }

        int textX = cellX + pad + 1;
        int textY = cellY + pad;
        foreach (char c in text)
        {
            if (c == ':')
            {
                for (int y = 0; y < GlyphHeight; y++)
                {
                    if (!ColonRows[y])
                    {
                        continue;
                    }

                    // Colon dots sit in the single column textX. The 2-pixel advance matches its
                    // 1-pixel width plus gap in TextWidth.
                    Plot(rgb, canvasWidth, canvasHeight, cellX + w, textX, textY + y);
                }

                textX += 2;
                continue;
            }

            if (c < '0' || c > '9')
            {
                // Other characters draw nothing and do not move textX.
                continue; // only digits and ':' matter here
            }

            byte[] glyph = Digits[c - '0'];
            for (int y = 0; y < GlyphHeight; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    if ((glyph[y] & (1 << (5 - 1 - x))) == 0)
                    {
                        continue;
                    }

                    Plot(rgb, canvasWidth, canvasHeight, cellX + w, textX + x, textY + y);
                }
            }

            // A 5-pixel digit plus a 1-pixel gap, matching TextWidth.
            textX += 6;
        }
    }

    private static void Plot(byte[] rgb, int canvasWidth, int canvasHeight, int clipRight, int x, int y)
    {
        // clipRight is the box's right edge, so glyphs are cut off there when the cell is narrower
        // than the text.
        if (x < 0 || y < 0 || x >= canvasWidth || x >= clipRight || y >= canvasHeight)
        {
            return;
        }

        int i = (y * canvasWidth + x) * 3;
        rgb[i] = rgb[i + 1] = rgb[i + 2] = 255;
    }
}
