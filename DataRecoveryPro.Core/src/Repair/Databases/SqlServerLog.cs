using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;

using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Databases;

// SQL Server keeps its .ldf in 512-byte sectors grouped into log blocks. The
// first byte of every sector carries the block's status: 0x10 marks a valid
// block and the top two bits hold the sector parity, 01 or 10.
internal static class SqlServerLog
{
    /// <summary>
    /// Running totals for one scan; Records updates them as it yields, so they are only complete
    /// once enumeration has finished.
    /// </summary>
    public sealed class Scan
    {
        public int Blocks;
        public int Overwritten;
        public long Records;
        /// <summary>
        /// Starts at the maximum so the first record's VLF always replaces it; it stays there if no
        /// record is found.
        /// </summary>
        public uint FirstVlf = uint.MaxValue;
        public uint LastVlf;
    }

    private const int Sector = 512;
    private const int HeaderSize = 72;
    private const int FileHeader = 8192;
    private const int MaxBlock = 61440;
    private const int Chunk = 4 * 1024 * 1024;   // read with MaxBlock extra so a block never straddles

    public static IEnumerable<SqlLogRecord> Records(
        ISectorReader reader, RecoverableFile file, Scan scan, CancellationToken cancellation)
    {
        // The 8192-byte file header is never scanned as log blocks.
        long scanned = FileHeader;   // blocks at or below this were parsed in an earlier chunk
        long chunkAt = FileHeader;
        while (chunkAt < file.SizeInBytes)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each read takes MaxBlock bytes past the chunk, so a block that starts near the
            // chunk's end is still whole. For example, 4194304 + 61440 = 4255744 bytes, or fewer
            // at the end of the file.
            int length = (int)Math.Min(Chunk + MaxBlock, file.SizeInBytes - chunkAt);
            byte[] chunk = FileContent.ReadRange(reader, file, chunkAt, length);

            // Skips sectors already used by a block that began in the previous chunk, because that
            // chunk's extra bytes overlap this one.
            int start = (int)Math.Max(0, scanned - chunkAt);
            int end = Math.Min(Chunk, chunk.Length);   // blocks starting past the chunk are read in the next pass
            for (int at = start; at < end; at += Sector)
            {
                bool overwritten = false;
                // At least a full header must be present before Block reads fields up to offset
                // 16.
                byte[]? block = at + HeaderSize <= chunk.Length ? Block(chunk, at, out overwritten) : null;
                if (block is null)
                {
                    if (overwritten) scan.Overwritten++;
                    continue;
                }

                scan.Blocks++;
                foreach (SqlLogRecord record in Parse(block))
                {
                    scan.Records++;
                    if (record.Vlf < scan.FirstVlf) scan.FirstVlf = record.Vlf;
                    if (record.Vlf > scan.LastVlf) scan.LastVlf = record.Vlf;
                    yield return record;
                }

                // Together with the loop's own step, this moves past every sector of the block.
                // For example, a 1536-byte block advances at by 1024 here and by 512 more in the
                // loop.
                at += block.Length - Sector;   // next sector of the same block
                // Recorded as a file offset so the next chunk's start can skip the rest of this
                // block.
                scanned = chunkAt + at + Sector;   // continue after this block in the next chunk
            }

            // Steps by Chunk and not by length, so the extra bytes are read again as the start of
            // the next chunk.
            chunkAt += Chunk;
        }
    }

    // Returns the block with its sector headers restored, or null.
    // Overwritten means the first sector looked valid but a later one does not.
    internal static byte[]? Block(byte[] data, int at, out bool overwritten)
    {
        overwritten = false;
        byte first = data[at];
        int parity = first & 0xC0;

        // The block must be marked valid and carry one of the two parity patterns.
        if ((first & 0x10) == 0 || parity is not (0x40 or 0x80))
            return null;

        // numberOfSectors is the count of slots in the record-end array that is stored backwards
        // from recordEnds.
        int numberOfSectors = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
        int recordEnds = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 4));
        int blockSize = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 6));
        uint activeVlf = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 12));

        if (numberOfSectors == 0 || blockSize < Sector || blockSize > MaxBlock || blockSize % Sector != 0 ||
            activeVlf == 0)
            return null;
        // The record-end array, at two bytes per entry, must leave room for the header and must
        // fit inside both the block and the buffer.
        if (recordEnds > blockSize || recordEnds - 2 * numberOfSectors < HeaderSize || at + blockSize > data.Length)
            return null;

        // The number of 512-byte sectors in the block; these are unrelated to numberOfSectors read
        // above.
        int extra = blockSize / Sector;
        for (int s = 1; s < extra; s++)
        {
            // A sector that held the right pattern but no longer does is a torn write.
            if ((data[at + s * Sector] & 0xC0) != parity || (data[at + s * Sector] & 0x10) != 0)
            {
                overwritten = true;
                return null;
            }
        }

        // Copies the block so that restoring the sector bytes leaves the shared chunk buffer
        // unchanged.
        byte[] block = data.AsSpan(at, blockSize).ToArray();
        for (int s = 1; s < extra; s++)
            block[s * Sector] = block[blockSize - 1 - s];   // original sector bytes are kept at the block's tail

        int previous = 0;
        for (int i = 0; i < numberOfSectors; i++)
        {
            int end = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(recordEnds - 2 - 2 * i));
            // The first record must begin right after the 72-byte header, and each later entry
            // must be strictly higher than the one before.
            if (i == 0 ? end != HeaderSize : end <= previous)
                return null;
            previous = end;
        }
        // The last record must end before the record-end array begins.
        return previous < recordEnds - 2 * numberOfSectors ? block : null;
    }

    private static IEnumerable<SqlLogRecord> Parse(byte[] block)
    {
        int count = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(2));
        int arrayEnd = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4));
        uint vlf = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(12));
        uint start = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(16));

        // Record bytes end where the backwards offset array starts; the last record runs up to
        // this point.
        int limit = arrayEnd - 2 * count;
        for (int i = 0; i < count; i++)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(arrayEnd - 2 - 2 * i));
            int end = i + 1 < count
                ? BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(arrayEnd - 4 - 2 * i))
                : limit;
            // Runs shorter than 24 bytes are skipped because the fields read below reach offset
            // 23.
            if (end - offset < 24)
                continue;

            byte[] raw = block.AsSpan(offset, end - offset).ToArray();
            int length = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(2));
            if (length < 24 || length > raw.Length)
                continue;

            yield return new SqlLogRecord
            {
                Vlf = vlf,
                Block = start,
                Slot = i + 1,
                Bytes = raw,
                Operation = raw[22],
                Context = raw[23],
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(14)),
                Transaction = (long)BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(20)) << 32
                              | BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(16))
            };
        }
    }

    // 4 bytes of 1/300-second ticks within the day, then a day count from 1900.
    public static string? Time(ReadOnlySpan<byte> b)
    {
        if (b.Length < 8)
            return null;
        uint ms = BinaryPrimitives.ReadUInt32LittleEndian(b);
        int days = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
        // Rejects a zero or negative day, more days than the range allows, and any tick count of a
        // full day or more (25920000).
        if (days <= 0 || days > 2958463 || ms >= 300 * 60 * 60 * 24)
            return null;
        // One tick is 10/3 ms. For example, 300 ticks become 1000 ms.
        var when = new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ms * 10u / 3.0));
        return when.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    public static string TransactionId(long id) =>
        string.Create(CultureInfo.InvariantCulture, $"{id >> 32:X4}:{id & 0xFFFFFFFF:X8}");
}
