/*
 * Builds a PNG image in memory. It parses the hex colour, builds one scanline of that colour, and
 * compresses height copies of it with zlib. It then writes the signature and the IHDR, IDAT and
 * IEND chunks through WriteChunk, which adds each chunk's length and its CRC from Crc32.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;

namespace Dalrenor.Core.Session;

/// <summary>Encodes a one-color PNG (8-bit RGB) for solid mattes.</summary>
public static class SolidMattePng
{
    /// <summary>False when <paramref name="hex"/> is not #RGB or #RRGGBB (the # optional) or the size is empty.</summary>
    public static bool TryCreate(string hex, (int width, int height) size, out byte[] png)
    {
        // On any rejected input, png is left as an empty array.
        png = [];
        var digits = (hex ?? "").Trim().TrimStart('#');
        // Shorthand doubles each digit, so "f80" becomes "ff8800" before parsing.
        if (digits.Length == 3) digits = string.Concat(digits.Select(c => new string(c, 2)));
        if (digits.Length != 6 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            || size.width <= 0 || size.height <= 0)
            return false;

        // Each scanline is filter byte 0 followed by the pixels.
        var row = new byte[1 + size.width * 3];
        for (int x = 0; x < size.width; x++)
        {
            // The top byte is red, then green, then blue. For 0xFF8800 these are FF, 88 and 00.
            row[1 + x * 3] = (byte)(rgb >> 16);
            row[2 + x * 3] = (byte)(rgb >> 8);
            row[3 + x * 3] = (byte)rgb;
        }
        using var pixels = new MemoryStream();
        // The zlib stream is disposed at the end of this using statement, which flushes the
        // compressed data before pixels is read. leaveOpen keeps the MemoryStream usable
        // afterwards.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < size.height; y++) zlib.Write(row);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, size.width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size.height);
        // Header bytes 10 to 12 stay zero, meaning the default compression and filter methods and
        // no interlacing.
        header[8] = 8; // bit depth
        header[9] = 2; // color type RGB

        using var output = new MemoryStream();
        output.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(output, "IHDR", header);
        WriteChunk(output, "IDAT", pixels.ToArray());
        WriteChunk(output, "IEND", []);
        png = output.ToArray();
        return true;
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        // The length field counts only the data bytes, not the type or the CRC.
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(typeBytes, data));
        output.Write(word);
    }

    private static uint Crc32(byte[] type, byte[] data)
    {
        // This is the reflected CRC-32 that PNG requires. It starts from all ones, covers the type
        // and data bytes, and inverts the result at the end.
        uint crc = 0xFFFFFFFF;
        foreach (var b in type.Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
