/*
 * Reads the naming strings from an OpenType or TrueType font file for the system font index. The
 * table directory is scanned for the name table, and for each wanted name ID the value from the
 * best-ranked platform seen so far is kept. The result is false when no wanted name was found or
 * when reading the file fails.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dalrenor.Media.Lottie;

public sealed partial class SystemFontIndex
{
    /// <summary>
    /// Reads the naming table of a .ttf/.otf file: family (1), subfamily (2), full name (4), PostScript name (6) and the
    /// typographic family and subfamily (16, 17). Windows Unicode records win, English first, then Macintosh Roman ones.
    /// False when the file has no readable naming table.
    /// </summary>
    private static bool TryReadOpenTypeNames(string file, out OpenTypeNames names)
    {
        names = default;
        try
        {
            byte[] data = File.ReadAllBytes(file);
            ReadOnlySpan<byte> span = data;
            // The table count sits at byte 4 of the font header; directory records start at byte
            // 12 and are 16 bytes each, holding a tag, a checksum, an offset and a length.
            int tables = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
            int nameOffset = -1;
            for (int i = 0; i < tables; i++)
            {
                var record = span.Slice(12 + i * 16, 16);
                if (record[..4].SequenceEqual("name"u8))
                {
                    nameOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                    break;
                }
            }
            if (nameOffset < 0) return false;
            // The name table header holds a format, a record count and the offset of its string
            // storage; each name record that follows is 12 bytes.
            var table = span[nameOffset..];
            int count = BinaryPrimitives.ReadUInt16BigEndian(table[2..]);
            int strings = BinaryPrimitives.ReadUInt16BigEndian(table[4..]);
            var found = new Dictionary<int, (int Rank, string Value)>();
            for (int i = 0; i < count; i++)
            {
                var record = table.Slice(6 + i * 12, 12);
                int platform = BinaryPrimitives.ReadUInt16BigEndian(record);
                int language = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
                int nameId = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
                int length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
                int offset = BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
                if (nameId is not (1 or 2 or 4 or 6 or 16 or 17)) continue;
                // A lower rank wins: Windows US English (0x409) 0, other Windows languages 1,
                // Unicode 2, Macintosh English 3, other Macintosh languages 4; any other platform
                // is skipped.
                int rank = platform switch
                {
                    3 => language == 0x409 ? 0 : 1,
                    0 => 2,
                    1 => language == 0 ? 3 : 4,
                    _ => -1,
                };
                // When two records have equal rank, the first one read is kept.
                if (rank < 0 || (found.TryGetValue(nameId, out var known) && known.Rank <= rank)) continue;
                var bytes = table.Slice(strings + offset, length);
                // Macintosh Roman strings are read one byte per character as Latin-1; Windows and
                // Unicode strings are read as UTF-16 big-endian.
                string value = platform == 1 ? Encoding.Latin1.GetString(bytes) : Encoding.BigEndianUnicode.GetString(bytes);
                found[nameId] = (rank, value.Trim());
            }
            string Name(int id) => found.TryGetValue(id, out var entry) ? entry.Value : null!;
            names = new OpenTypeNames(Name(1), Name(2), Name(4), Name(6), Name(16), Name(17));
            return found.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // A truncated or corrupt file whose offsets point past the data makes a slice throw
            // ArgumentOutOfRangeException, which ends up here as false.
            return false;
        }
    }
}
