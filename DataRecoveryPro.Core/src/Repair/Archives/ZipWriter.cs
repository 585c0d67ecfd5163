/*
 * Writes a repaired ZIP archive into a RepairedFileBuilder, one entry after another in list order.
 * An entry with new content gets a fresh local header and is stored or deflated here. A carried
 * entry is either copied byte for byte or, when cut short, given a rebuilt header, its data up to
 * the cut and its closing tail. Write records each entry's central-directory fields as it goes,
 * then builds the central directory and end records in memory and appends them last. LocalHeader
 * and Deflate are its helpers for new and cut entries.
 */
using System.IO.Compression;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// Assembles a repaired archive. Entries carried from the original are copied as they stand,
/// or, when cut short, behind a fresh local header. Entries with new content are stored or
/// deflated. Sizes and offsets above the 32-bit limits go into the ZIP64 structures that every
/// stock reader understands.
/// </summary>
internal static class ZipWriter
{
    /// <summary>What the central directory records for each written entry.</summary>
    private sealed record Written(byte[] Name, ushort Version, ushort Flags, ushort Method, ushort Time, ushort Date,
        uint Crc, long Compressed, long Uncompressed, long Offset, ushort MadeBy, ushort Internal, uint External);

    /// <summary>
    /// Returns false if the builder is over budget before any entry, if the central directory grows
    /// past 64 MiB, or if the final append leaves the builder over budget.
    /// </summary>
    public static bool Write(RepairedFileBuilder output, IReadOnlyList<ZipOutEntry> entries)
    {
        var written = new List<Written>(entries.Count);
        // New-content entries with no carried source take the first carried entry's timestamp;
        // with no carried entry at all, a fixed zero time and constant date are used.
        var (time, date) = entries.Select(e => e.Source).FirstOrDefault(s => s != null)
            is { } carried ? (carried.Time, carried.Date) : ((ushort)0, (ushort)(1 << 5 | 1));

        foreach (var entry in entries)
        {
            if (output.OverBudget)
            {
                return false;
            }

            // The position before the local header becomes the entry's local-header offset in the
            // central directory.
            var offset = output.Length;
            var carriedEntry = entry.Source;
            if (entry.Content is { } content)
            {
                // Store selects method 0 with the content as the body; otherwise the body is
                // deflated and the method is 8.
                var store = entry.Store;
                var body = store ? content : Deflate(content);
                var method = store ? (ushort)0 : (ushort)8;
                var nameBytes = Encoding.UTF8.GetBytes(entry.Name);
                // General-purpose flag bit 11 marks a UTF-8 name (APPNOTE 4.4.4).
                ushort flags = nameBytes.Any(b => b >= 128) ? (ushort)0x0800 : (ushort)0;
                // The CRC covers the uncompressed content, not the body.
                var crc = Crc32.Compute(content);
                output.Write(LocalHeader(nameBytes, 20, flags, method, carriedEntry?.Time ?? time, carriedEntry?.Date ?? date, crc,
                    body.Length, content.Length));
                output.Write(body);
                // New entries get internal attributes of 0, but keep made-by and external
                // attributes from a carried central record when one exists.
                written.Add(new Written(nameBytes, 20, flags, method, carriedEntry?.Time ?? time, carriedEntry?.Date ?? date, crc,
                    body.Length, content.Length, offset, carriedEntry?.Central?.MadeBy ?? 20, 0, carriedEntry?.Central?.ExternalAttributes ?? 0));
            }
            else if (carriedEntry != null)
            {
                if (carriedEntry.State == ZipEntryState.Cut)
                {
                    // An entry cut short: a fresh local header without the data-descriptor flag,
                    // then the data up to the cut and the closing tail.
                    var compressed = carriedEntry.CompressedSize + carriedEntry.CutTail.Length;
                    // Bit 3 is cleared because the CRC and sizes now sit in the local header and
                    // no data descriptor follows; for example, flags 0x0808 become 0x0800.
                    var localFlags = (ushort)(carriedEntry.Flags & ~0x0008);
                    // The method is forced to 8, and the CRC and uncompressed size come from
                    // CutMark. The compressed size counts the kept data plus the tail, so 1000
                    // data bytes with a 5-byte tail give 1005.
                    output.Write(LocalHeader(carriedEntry.NameBytes, Math.Max(carriedEntry.VersionNeeded, (ushort)20),
                        localFlags, 8, carriedEntry.Time, carriedEntry.Date, carriedEntry.CutMark.Crc, compressed, carriedEntry.CutMark.Output));
                    // The copy starts at DataStart, which skips the original local header that the
                    // fresh one replaces.
                    output.Copy(carriedEntry.DataStart, carriedEntry.CompressedSize);
                    output.Write(carriedEntry.CutTail);
                    written.Add(new Written(carriedEntry.NameBytes, Math.Max(carriedEntry.VersionNeeded, (ushort)20),
                        localFlags, 8, carriedEntry.Time, carriedEntry.Date, carriedEntry.CutMark.Crc, compressed,
                        carriedEntry.CutMark.Output, offset, carriedEntry.Central?.MadeBy ?? 20, carriedEntry.Central?.InternalAttributes ?? 0,
                        carriedEntry.Central?.ExternalAttributes ?? 0));
                }
                else
                {
                    // The member's exact bytes, its local header through its data, moved whole.
                    output.Copy(carriedEntry.HeaderOffset, carriedEntry.Span);
                    // Only the offset changes for a whole copy; every other field is the carried
                    // entry's own.
                    written.Add(new Written(carriedEntry.NameBytes, carriedEntry.VersionNeeded, carriedEntry.Flags,
                        carriedEntry.Method, carriedEntry.Time, carriedEntry.Date, carriedEntry.Crc, carriedEntry.CompressedSize,
                        carriedEntry.UncompressedSize, offset, carriedEntry.Central?.MadeBy ?? carriedEntry.VersionNeeded,
                        carriedEntry.Central?.InternalAttributes ?? 0, carriedEntry.Central?.ExternalAttributes ?? 0));
                }
            }
        }

        // The central directory, then (above the 32-bit limits) ZIP64 records and locator.
        var centralOffset = output.Length;
        using var central = new MemoryStream();
        foreach (var record in written)
        {
            // A value of exactly 0xFFFFFFFF counts as big, because that value is the sentinel
            // meaning "see ZIP64 extra".
            var big = record.Uncompressed >= 0xFFFFFFFFL || record.Compressed >= 0xFFFFFFFFL || record.Offset >= 0xFFFFFFFFL;
            using var extra = new MemoryStream();
            if (big)
            {
                var w = new BinaryWriter(extra);
                w.Write((ushort)1);
                // The extra holds 8 bytes for each oversized field, in the order uncompressed,
                // compressed, offset. For example, when only the offset is big, the extra has
                // header id 1 and data size 8.
                w.Write((ushort)((record.Uncompressed >= 0xFFFFFFFFL ? 8 : 0) + (record.Compressed >= 0xFFFFFFFFL ? 8 : 0) + (record.Offset >= 0xFFFFFFFFL ? 8 : 0)));
                if (record.Uncompressed >= 0xFFFFFFFFL)
                {
                    w.Write(record.Uncompressed);
                }
                if (record.Compressed >= 0xFFFFFFFFL)
                {
                    w.Write(record.Compressed);
                }
                if (record.Offset >= 0xFFFFFFFFL)
                {
                    w.Write(record.Offset);
                }

                w.Flush();
            }

            var bw = new BinaryWriter(central);
            bw.Write((uint)0x02014B50);
            bw.Write(record.MadeBy);
            // Version needed is raised to at least 45 whenever a ZIP64 extra is attached.
            bw.Write(extra.Length > 0 ? Math.Max(record.Version, (ushort)45) : record.Version);
            bw.Write(record.Flags);
            bw.Write(record.Method);
            bw.Write(record.Time);
            bw.Write(record.Date);
            bw.Write(record.Crc);
            bw.Write(record.Compressed >= 0xFFFFFFFFL ? uint.MaxValue : (uint)record.Compressed);
            bw.Write(record.Uncompressed >= 0xFFFFFFFFL ? uint.MaxValue : (uint)record.Uncompressed);
            bw.Write((ushort)record.Name.Length);
            bw.Write((ushort)extra.Length);
            // The comment length and the disk number start are both zero.
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write(record.Internal);
            bw.Write(record.External);
            bw.Write(record.Offset >= 0xFFFFFFFFL ? uint.MaxValue : (uint)record.Offset);
            bw.Write(record.Name);
            bw.Write(extra.ToArray());
            bw.Flush();
            // Checked after each record, so an oversized directory stops the write before the end
            // records are built.
            if (central.Length > 64L * 1024 * 1024)
            {
                return false;
            }
        }

        var centralSize = central.Length;
        var eocd = new BinaryWriter(central);
        // 65535 entries also triggers ZIP64, because 0xFFFF is the count sentinel in the classic
        // end record.
        var needZip64 = written.Count >= 65535 || centralOffset >= 0xFFFFFFFFL || centralSize >= 0xFFFFFFFFL;
        if (needZip64)
        {
            // The ZIP64 end record lands directly after the central directory, so its offset is
            // centralOffset plus centralSize.
            var z64Eocd = centralOffset + centralSize;
            eocd.Write((uint)0x06064B50);
            // 44 is the record's size excluding its signature and this size field.
            eocd.Write(44L);
            eocd.Write((ushort)45);
            eocd.Write((ushort)45);
            eocd.Write(0U);
            eocd.Write(0U);
            eocd.Write((long)written.Count);
            eocd.Write((long)written.Count);
            eocd.Write(centralSize);
            eocd.Write(centralOffset);
            // The locator records disk 0, the ZIP64 end record's offset, and a total of one disk.
            eocd.Write((uint)0x07064B50);
            eocd.Write(0U);
            eocd.Write(z64Eocd);
            eocd.Write(1U);
        }

        eocd.Write((uint)0x06054B50);
        eocd.Write((ushort)0);
        eocd.Write((ushort)0);
        // Counts are clamped to 0xFFFF; the true count lives in the ZIP64 record when one is
        // written.
        eocd.Write((ushort)Math.Min(written.Count, 0xFFFF));
        eocd.Write((ushort)Math.Min(written.Count, 0xFFFF));
        eocd.Write(needZip64 ? uint.MaxValue : (uint)centralSize);
        eocd.Write(needZip64 ? uint.MaxValue : (uint)centralOffset);
        eocd.Write((ushort)0);
        eocd.Flush();
        // The directory and end records go out in a single append after all entry data.
        output.Write(central.ToArray());
        return !output.OverBudget;
    }

    private static byte[] LocalHeader(byte[] name, ushort version, ushort flags, ushort method, ushort time, ushort date,
        uint crc, long compressed, long uncompressed)
    {
        // Only the sizes can force ZIP64 here, since a local header carries no offset. The extra
        // is 20 bytes: a 4-byte header plus 16 bytes holding the uncompressed size, then the
        // compressed size.
        var zip64 = compressed >= 0xFFFFFFFFL || uncompressed >= 0xFFFFFFFFL;
        using var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write((uint)0x04034B50);
        w.Write(zip64 ? Math.Max(version, (ushort)45) : version);
        w.Write(flags);
        w.Write(method);
        w.Write(time);
        w.Write(date);
        w.Write(crc);
        w.Write(zip64 ? uint.MaxValue : (uint)compressed);
        w.Write(zip64 ? uint.MaxValue : (uint)uncompressed);
        w.Write((ushort)name.Length);
        w.Write((ushort)(zip64 ? 20 : 0));
        w.Write(name);
        if (zip64)
        {
            w.Write((ushort)1);
            w.Write((ushort)16);
            w.Write(uncompressed);
            w.Write(compressed);
        }

        w.Flush();
        return stream.ToArray();
    }

    public static byte[] Deflate(byte[] content)
    {
        using var output = new MemoryStream();
        // DeflateStream writes raw deflate, as method 8 expects. Disposing the stream flushes the
        // final block, and leaveOpen keeps output readable for ToArray.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(content);
        }

        return output.ToArray();
    }
}
