using System;
using System.IO;

namespace Dalrenor.Generation;

/// <summary>
/// Reads pixel dimensions from an image's own encoded headers — no
/// decoding, so no decode-bomb exposure.
/// </summary>
public static class ImageDimensions
{
    public static bool TryRead(string path, out int width, out int height)
    {
        width = height = 0;
        try
        {
            using var stream = File.OpenRead(path);
            return TryRead(stream, out width, out height);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool TryRead(Stream stream, out int width, out int height)
    {
        width = height = 0;
        // A 32-byte prefix is enough to recognize all three formats; anything past it is read from
        // the stream.
        Span<byte> header = stackalloc byte[32];
        int read = 0;
        while (read < header.Length)
        {
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full or the stream ends.
            int chunk = stream.Read(header[read..]);
            if (chunk == 0) break;
            read += chunk;
        }

        // At least 12 bytes are needed for the WebP check, which reads up to index 11.
        if (read < 12) return false;

        // The JPEG path seeks back to the start on its own, so it does not reuse the buffered
        // prefix.
        return IsPng(header) ? TryReadPng(stream, header, read, out width, out height)
            : IsJpeg(header) ? TryReadJpeg(stream, out width, out height)
            : IsRiffWebp(header) && TryReadWebp(stream, header, read, out width, out height);
    }

    // PNG: 8-byte signature, then an IHDR chunk whose first data bytes are
    // width and height (big-endian) — always the first chunk, always present.
    private static bool IsPng(ReadOnlySpan<byte> h) =>
        h.Length >= 8
        && h[0] == 0x89 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G'
        && h[4] == 0x0D && h[5] == 0x0A && h[6] == 0x1A && h[7] == 0x0A;

    private static bool TryReadPng(
        Stream stream, ReadOnlySpan<byte> header, int headerBytes,
        out int width, out int height)
    {
        width = height = 0;
        Span<byte> ihdr = stackalloc byte[24];
        // The buffered prefix is reused, and the rest is read from the stream's current position,
        // which lies past that prefix.
        int read = Math.Min(headerBytes, ihdr.Length);
        header[..read].CopyTo(ihdr);
        while (read < ihdr.Length)
        {
            int chunk = stream.Read(ihdr[read..]);
            if (chunk == 0) return false;
            read += chunk;
        }

        // Bytes 12..16 must be "IHDR" (bytes 8..12 are the chunk length).
        if (ihdr[12] != 'I' || ihdr[13] != 'H' || ihdr[14] != 'D' || ihdr[15] != 'R')
            return false;

        // The top bit becomes the sign of int, so any value of 2^31 or more comes out negative and
        // is rejected by the positive check below.
        width = (ihdr[16] << 24) | (ihdr[17] << 16) | (ihdr[18] << 8) | ihdr[19];
        height = (ihdr[20] << 24) | (ihdr[21] << 16) | (ihdr[22] << 8) | ihdr[23];
        return width > 0 && height > 0;
    }

    // JPEG: walk segments from the start of the stream to the first
    // start-of-frame marker, which carries height then width (big-endian).
    // Bounded walk: a malformed stream cannot spin it indefinitely.
    private static bool IsJpeg(ReadOnlySpan<byte> h) =>
        h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF;

    private static bool TryReadJpeg(Stream stream, out int width, out int height)
    {
        width = height = 0;
        // The segment walk needs Seek, so non-seekable streams always fail here, even for valid
        // JPEGs.
        if (!stream.CanSeek) return false;

        stream.Seek(2, SeekOrigin.Begin); // past the SOI marker
        Span<byte> two = stackalloc byte[2];
        Span<byte> sof = stackalloc byte[5];
        // This caps the walk at 256 markers, so a file with many segments before its frame returns
        // false.
        for (int guard = 0; guard < 256; guard++)
        {
            if (!Fill(stream, two) || two[0] != 0xFF) return false;
            // Standalone markers carry no length field.
            byte marker = two[1];
            // 0x01 is TEM; SOI, EOI and TEM carry no length field and are skipped.
            if (marker == 0xD8 || marker == 0xD9 || marker == 0x01) continue;
            if (marker >= 0xD0 && marker <= 0xD7) continue; // RST markers

            if (!Fill(stream, two)) return false;
            int segmentLength = (two[0] << 8) | two[1];
            // The length includes its own two bytes, so any value under 2 is malformed.
            if (segmentLength < 2) return false;

            // SOF0..SOF15 except the DHT (C4), JPG (C8), DAC (CC) markers.
            bool isFrame = marker >= 0xC0 && marker <= 0xCF
                           && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
            if (isFrame)
            {
                if (!Fill(stream, sof)) return false; // precision + height + width
                height = (sof[1] << 8) | sof[2];
                width = (sof[3] << 8) | sof[4];
                return width > 0 && height > 0;
            }

            // segmentLength minus the 2 length bytes already read; e.g. a length of 16 skips 14
            // more bytes.
            stream.Seek(segmentLength - 2, SeekOrigin.Current);
        }

        return false;
    }

    // WebP: "RIFF" <size> "WEBP" followed by a VP8/VP8L/VP8X chunk, each
    // carrying dimensions in a different layout.
    private static bool IsRiffWebp(ReadOnlySpan<byte> h) =>
        h.Length >= 12
        && h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F'
        && h[8] == 'W' && h[9] == 'E' && h[10] == 'B' && h[11] == 'P';

    private static bool TryReadWebp(
        Stream stream, ReadOnlySpan<byte> header, int headerBytes,
        out int width, out int height)
    {
        width = height = 0;
        // 30 bytes run through the VP8 dimension fields at indices 26 to 29, the furthest any case
        // reads.
        Span<byte> chunk = stackalloc byte[30];
        int read = Math.Min(headerBytes, chunk.Length);
        header[..read].CopyTo(chunk);
        while (read < chunk.Length)
        {
            int more = stream.Read(chunk[read..]);
            if (more == 0) break;
            read += more;
        }

        // 21 bytes cover the fourCC at 12 to 15 and the first bytes of chunk data; each case then
        // applies its own larger minimum.
        if (read < 21) return false;

        string fourCc = string.Concat(
            (char)chunk[12], (char)chunk[13], (char)chunk[14], (char)chunk[15]);
        switch (fourCc)
        {
            // The 14-bit mask drops the top two bits of each 16-bit field, which hold scaling bits
            // rather than size.
            case "VP8 " when read >= 30:
            {
                // Lossy: frame tag + start code (0x9D012A), then 14-bit
                // little-endian width and height.
                width = chunk[26] | (chunk[27] << 8);
                height = chunk[28] | (chunk[29] << 8);
                width &= 0x3FFF;
                height &= 0x3FFF;
                return width > 0 && height > 0;
            }
            case "VP8L" when read >= 25:
            {
                // Lossless: signature byte 0x2F, then 14-bit width-1 and
                // height-1 packed in the next 32 bits.
                uint packed = (uint)(chunk[21] | (chunk[22] << 8) | (chunk[23] << 16) | (chunk[24] << 24));
                // Stored values are the size minus one, so a stored 0 means a size of 1, and this
                // branch always succeeds.
                width = (int)(packed & 0x3FFF) + 1;
                height = (int)((packed >> 14) & 0x3FFF) + 1;
                return true;
            }
            case "VP8X" when read >= 30:
            {
                // Extended: 24-bit little-endian width-1 and height-1.
                width = (chunk[24] | (chunk[25] << 8) | (chunk[26] << 16)) + 1;
                // 24-bit width-1, e.g. bytes FF 03 00 give 1023 + 1 = 1024.
                height = (chunk[27] | (chunk[28] << 8) | (chunk[29] << 16)) + 1;
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Fills <paramref name="buffer"/> exactly, or fails.</summary>
    private static bool Fill(Stream stream, Span<byte> buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int chunk = stream.Read(buffer[read..]);
            if (chunk == 0) return false;
            read += chunk;
        }

        return true;
    }
}
