using System.Buffers.Binary;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>One COLRv0 layer: a glyph in the ink of a palette entry as ARGB (null = the text brush).</summary>
public readonly record struct ColorLayer(ushort Glyph, uint? Argb);

/// <summary>Minimal COLRv0 + CPAL reader, just enough to turn colour glyphs into layered glyph runs:
/// no variations, paints or clips.</summary>
public sealed class ColorFontTable
{
    private readonly Dictionary<ushort, ColorLayer[]> _layers;

    private ColorFontTable(Dictionary<ushort, ColorLayer[]> layers) => _layers = layers;

    /// <summary>How many glyphs have a colour recipe.</summary>
    public int Count => _layers.Count;

    /// <summary>The glyph's layer recipe, or null for monochrome glyphs.</summary>
    public IReadOnlyList<ColorLayer>? Layers(ushort glyph) => _layers.GetValueOrDefault(glyph);

    /// <summary>Null when the font has no usable COLRv0/CPAL pair.</summary>
    public static ColorFontTable? Read(byte[] fontFile)
    {
        try
        {
            var data = fontFile.AsSpan();
            int offset = 0;
            // A collection starts with "ttcf"; the offset at byte 12 points at the first face's
            // table directory.
            if (data.Length >= 16 && data[..4].SequenceEqual("ttcf"u8))
                offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[12..]); // first face of a collection

            int? colr = null, cpal = null;
            // numTables sits 4 bytes into the face header, and table records of 16 bytes start at
            // byte 12.
            int tables = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 4)..]);
            for (int i = 0; i < tables; i++)
            {
                var record = data.Slice(offset + 12 + 16 * i, 16);
                // Bytes 8 to 11 of a table record hold the table's offset from the start of the
                // file.
                int at = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                if (record[..4].SequenceEqual("COLR"u8)) colr = at;
                else if (record[..4].SequenceEqual("CPAL"u8)) cpal = at;
            }
            // Both tables are required: layers name palette indices and CPAL supplies the colours.
            if (colr is not int c || cpal is not int p)
                return null;

            int numColorRecords = BinaryPrimitives.ReadUInt16BigEndian(data[(p + 6)..]);
            int colorRecordsOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(p + 8)..]);
            // Only palette 0 is used: the first palette's start index into the colour records is
            // read at byte 12.
            int firstColor = BinaryPrimitives.ReadUInt16BigEndian(data[(p + 12)..]);
            int numPaletteEntries = BinaryPrimitives.ReadUInt16BigEndian(data[(p + 2)..]);
            uint? Color(int index)
            {
                // 0xFFFF means "use the text colour"; out-of-range indices are treated the same
                // rather than failing.
                if (index == 0xFFFF || index >= numPaletteEntries || firstColor + index >= numColorRecords)
                    return null;
                var bgra = fontFile.AsSpan(p + colorRecordsOffset + 4 * (firstColor + index), 4);
                // CPAL stores colours as B, G, R, A, so bytes are reordered into ARGB: bytes 10 20
                // 30 FF give 0xFF302010.
                return (uint)bgra[3] << 24 | (uint)bgra[2] << 16 | (uint)bgra[1] << 8 | bgra[0];
            }

            // Base glyph and layer record offsets are relative to the COLR table start, not the
            // file.
            int baseCount = BinaryPrimitives.ReadUInt16BigEndian(data[(c + 2)..]);
            int baseOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(c + 4)..]);
            int layerOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(c + 8)..]);
            int layerCount = BinaryPrimitives.ReadUInt16BigEndian(data[(c + 12)..]);

            var layers = new Dictionary<ushort, ColorLayer[]>(baseCount);
            for (int i = 0; i < baseCount; i++)
            {
                var record = data.Slice(c + baseOffset + 6 * i, 6);
                ushort glyph = BinaryPrimitives.ReadUInt16BigEndian(record);
                int firstLayer = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
                int layerRecordCount = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
                // The layer range must fit inside the layer table; a base record pointing past it
                // is skipped instead of aborting the whole font.
                if (layerRecordCount == 0 || firstLayer + layerRecordCount > layerCount)
                    continue; // truncated or nonsense table: treat that glyph as monochrome
                var recipe = new ColorLayer[layerRecordCount];
                for (int l = 0; l < layerRecordCount; l++)
                {
                    var layer = data.Slice(c + layerOffset + 4 * (firstLayer + l), 4);
                    recipe[l] = new ColorLayer(BinaryPrimitives.ReadUInt16BigEndian(layer),
                                               Color(BinaryPrimitives.ReadUInt16BigEndian(layer[2..])));
                }
                // A glyph listed twice keeps its last recipe.
                layers[glyph] = recipe;
            }
            // A font with no usable recipes returns null, just like one without the tables.
            return layers.Count == 0 ? null : new ColorFontTable(layers);
        }
        catch (ArgumentOutOfRangeException) // table ran off the end of the file
        {
            // Span slicing past the array throws this exception, so any truncated offset ends the
            // read as "no colour font".
            return null;
        }
    }
}
