using System.Buffers.Binary;
using System.Text;

namespace Pelmeto.MarkDownTools.Windows.Edge;

/// <summary>One record written to or read from LevelDB's storage.</summary>
/// <remarks>
/// A <see cref="Value"/> of null is a deletion, which LevelDB writes as a record
/// rather than forgetting the key.
/// </remarks>
public sealed record LevelDbEntry(ulong Sequence, string Key, string? Value);

/// <summary>
/// Writes and reads the record format LevelDB uses, so that an extension's stored
/// settings can be changed from outside Edge.
/// </summary>
/// <remarks>
/// The protocol is two pieces: a batch of key/value records, and that batch wrapped
/// into blocks of at most <see cref="BlockSize"/> bytes with <see cref="HeaderSize"/>
/// bytes of framing each, so that no record crosses a block boundary.
/// Layout per the LevelDB log format specification.
/// </remarks>
public static class LevelDbLog
{
    /// <summary>Size of one block of the log.</summary>
    public const int BlockSize = 32 * 1024;

    /// <summary>crc(4) + length(2) + type(1).</summary>
    public const int HeaderSize = 7;

    // Record types. TYPE_NONE (0) only ever appears as block padding.
    private const byte Full = 1, First = 2, Middle = 3, Last = 4;

    // CRC-32C, reflected. BuildTable derives the table from the polynomial.
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint b = 0; b < 256; b++)
        {
            var c = b;
            for (var i = 0; i < 8; i++)
                c = (c & 1) != 0 ? (c >> 1) ^ 0x82F6_3B78u : c >> 1;
            table[b] = c;
        }
        return table;
    }

    public static uint Crc32C(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and inverts at the end, so that leading zero bytes still change the
        // result.
        var crc = uint.MaxValue;
        foreach (var b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    /// <summary>LevelDB stores a masked crc rather than the raw one.</summary>
    public static uint Mask(uint crc) => ((crc >> 15) | (crc << 17)) + 0xA282_EAD8u;

    /// <summary>
    /// One sequence number, a 32-bit count, then per entry a kind byte, a length-prefixed
    /// key and - for a put - a length-prefixed value.
    /// </summary>
    public static byte[] BuildBatch(ulong sequence, IReadOnlyList<KeyValuePair<string, string>> entries)
    {
        var b = new List<byte>();
        Span<byte> seq = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(seq, sequence);
        b.AddRange(seq.ToArray());
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)entries.Count);
        b.AddRange(count.ToArray());
        foreach (var (k, v) in entries)
        {
            // Every entry is written as a put; this builder never emits a deletion.
            b.Add(kTypeValue);
            PutSlice(b, Encoding.UTF8.GetBytes(k));
            PutSlice(b, Encoding.UTF8.GetBytes(v));
        }
        return b.ToArray();
    }

    /// <summary>
    /// Appends one logical record, which becomes one physical record when it fits in the
    /// current block and one framed record per block otherwise.
    /// </summary>
    /// <remarks>
    /// The file is opened exclusively, so this fails while Edge holds it open.
    /// </remarks>
    public static void AppendRecord(string path, byte[] payload)
    {
        // Opened without sharing, so a log Edge still holds throws here instead of being
        // interleaved with Edge's own writes.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        stream.Seek(0, SeekOrigin.End);
        // Position inside the current block, assuming the file so far consists only of whole
        // blocks: a 40000-byte file is 7232 bytes into its second block.
        var blockPos = (int)(stream.Length % BlockSize);
        var offset = 0;
        var remaining = payload.Length;
        var first = true;
        do
        {
            var room = BlockSize - blockPos;
            // Fewer than 7 bytes cannot hold a header, so they are zero-filled and the record
            // starts at the next block.
            if (room < HeaderSize)
            {
                if (room > 0)
                    stream.Write(new byte[room]);
                blockPos = 0;
                room = BlockSize;
            }
            // With 100 bytes left in the block a 500-byte payload gets a 93-byte First fragment
            // here, then the rest in the next block.
            var fragment = Math.Min(remaining, room - HeaderSize);
            var last = fragment == remaining;
            var type = first && last ? Full : first ? First : last ? Last : Middle;
            var record = new byte[HeaderSize + fragment];
            record[6] = type;
            Buffer.BlockCopy(payload, offset, record, HeaderSize, fragment);
            // The checksum covers the type byte and the fragment, not the length bytes, and is
            // stored masked.
            BinaryPrimitives.WriteUInt32LittleEndian(record, Mask(Crc32C(record.AsSpan(6, 1 + fragment))));
            record[4] = (byte)(fragment & 0xFF);
            record[5] = (byte)(fragment >> 8);
            stream.Write(record);
            blockPos += record.Length;
            offset += fragment;
            remaining -= fragment;
            first = false;
        } while (remaining > 0);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Every complete batch in one log file, in order.</summary>
    /// <remarks>
    /// Damaged or half-written records are skipped rather than thrown: this reads a
    /// file that Edge may still be writing, and a torn tail is normal rather than an
    /// error.
    /// </remarks>
    public static IReadOnlyList<LevelDbEntry> Read(string path)
    {
        byte[] data;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            data = new byte[f.Length];
            f.ReadExactly(data);
        }
        var result = new List<LevelDbEntry>();
        // Accumulates the fragments of one record that was torn across blocks.
        var pending = new List<byte>();
        var inRecord = false;
        var pos = 0;
        while (pos < data.Length)
        {
            // Mirrors the writer: a block tail under 7 bytes is padding and is skipped without
            // being read.
            var room = BlockSize - (pos % BlockSize);
            if (room < HeaderSize)
            {
                pos += room;
                continue;
            }
            if (pos + HeaderSize > data.Length)
                break;
            var stored = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
            var length = data[pos + 4] | (data[pos + 5] << 8);
            var type = data[pos + 6];
            // A zero header is padding written out to the end of a block.
            if (type == 0 && length == 0)
            {
                // Zero padding at the end of a block - nothing here, go to the next block.
                pos += room;
                continue;
            }
            // A record running past the file end or its block is the torn tail, so reading stops
            // and everything parsed before it is kept.
            if (pos + HeaderSize + length > data.Length || HeaderSize + length > room)
                break;
            var payload = data.AsSpan(pos + HeaderSize, length);
            var ok = Mask(Crc32C(data.AsSpan(pos + 6, 1 + length))) == stored;
            pos += HeaderSize + length;
            // A failed checksum drops any half-assembled record as well, so fragments from either
            // side of damage are never joined.
            if (!ok)
            {
                pending.Clear();
                inRecord = false;
                continue;
            }
            switch (type)
            {
                case Full:
                    pending.Clear();
                    inRecord = false;
                    ParseBatch(payload, result);
                    break;
                case First:
                    pending.Clear();
                    pending.AddRange(payload.ToArray());
                    inRecord = true;
                    break;
                // Middle or Last with no First before it falls through to default and is
                // discarded.
                case Middle when inRecord:
                    pending.AddRange(payload.ToArray());
                    break;
                case Last when inRecord:
                    pending.AddRange(payload.ToArray());
                    ParseBatch(pending.ToArray(), result);
                    pending.Clear();
                    inRecord = false;
                    break;
                default:
                    pending.Clear();
                    inRecord = false;
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// The current value of every key across the whole folder - extensions.settings spans
    /// several log files and sequence numbers order them.
    /// </summary>
    public static IReadOnlyDictionary<string, LevelDbEntry> ReadLatest(string folder)
    {
        var latest = new Dictionary<string, LevelDbEntry>(StringComparer.Ordinal);
        // Files are read lowest number first; the sequence check below, not file order, decides
        // which value wins.
        foreach (var file in Directory.EnumerateFiles(folder, "*.log").OrderBy(LogNumber))
        {
            foreach (var e in Read(file))
            {
                // The comparison is >=, so on an equal sequence the entry read later replaces the
                // earlier one.
                if (!latest.TryGetValue(e.Key, out var seen) || e.Sequence >= seen.Sequence)
                    latest[e.Key] = e;
            }
        }
        return latest;
    }

    /// <summary>The log Edge is writing to - the one with the highest number.</summary>
    public static string? NewestLog(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.log").OrderBy(LogNumber).LastOrDefault()
            : null;

    /// <summary>
    /// A name that is not a number sorts first with -1 and is never treated as the newest log.
    /// </summary>
    private static long LogNumber(string path) =>
        long.TryParse(Path.GetFileNameWithoutExtension(path), out var n) ? n : -1;

    private static void ParseBatch(ReadOnlySpan<byte> batch, List<LevelDbEntry> result)
    {
        // Anything shorter than the 8-byte sequence plus 4-byte count holds no entries.
        if (batch.Length < 12)
            return;
        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(batch);
        var count = BinaryPrimitives.ReadUInt32LittleEndian(batch[8..]);
        var pos = 12;
        // The stop at the end of the buffer guards against a count larger than the entries
        // actually present.
        for (uint i = 0; i < count && pos < batch.Length; i++)
        {
            var kind = batch[pos++];
            if (!TryGetSlice(batch, ref pos, out var key))
                return;
            string? value = null;
            if (kind == kTypeValue && !TryGetSlice(batch, ref pos, out value))
                return;
            if (kind is not (kTypeDeletion or kTypeValue))
                return;
            // Each entry of a batch takes the next number after the batch sequence: a batch at 100
            // with three entries yields 100, 101 and 102.
            result.Add(new LevelDbEntry(sequence + i, key!, value));
        }
    }

    // LevelDB's own slice encoding: a varint length, then bytes.
    private static bool TryGetSlice(ReadOnlySpan<byte> data, ref int pos, out string? text)
    {
        text = null;
        uint len = 0;
        // At most five bytes are read; a length still continuing after shift 28 is rejected.
        for (var shift = 0; shift <= 28; shift += 7)
        {
            if (pos >= data.Length)
                return false;
            var b = data[pos++];
            len |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                // The check is made before the slice is taken, so a truncated batch stops parsing
                // instead of throwing.
                if (pos + len > data.Length)
                    return false;
                text = Encoding.UTF8.GetString(data.Slice(pos, (int)len));
                pos += (int)len;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Seven bits per byte, low bits first, high bit set on every byte but the last: 300 becomes
    /// 0xAC 0x02.
    /// </summary>
    private static void PutVarint32(List<byte> b, uint v)
    {
        while (v >= 0x80)
        {
            b.Add((byte)(v | 0x80));
            v >>= 7;
        }
        b.Add((byte)v);
    }

    private static void PutSlice(List<byte> b, byte[] s)
    {
        PutVarint32(b, (uint)s.Length);
        b.AddRange(s);
    }

    // Kinds of an entry in a batch, as LevelDB names them.
    private const byte kTypeDeletion = 0, kTypeValue = 1;
}
