using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// The helpers a repairer writes its result through, shared by every format
/// repairer. They read a file whole, and they name and place what a repair makes.
/// They build a result either as a file of its own or cut together from the
/// original's extents. They also write CSV.
/// </summary>
internal static class Salvage
{
    /// <summary>The most of a file that a repair reads into memory.</summary>
    public const long MaxWholeRead = 512L * 1024 * 1024;

    private const int Window = 1 << 20; // read the file a megabyte at a time …
    private const int Sector = 4096;    // … and re-read a window that came up short, sector by sector

    /// <summary>
    /// Reads <paramref name="file"/> from byte 0, up to <paramref name="max"/> bytes, in
    /// one pass a megabyte at a time. A window that comes up short is re-read sector by
    /// sector, so a failing disk still yields its readable bytes.
    /// <paramref name="unreadable"/> records what could not be read. The returned array
    /// has the full length, with zeros where nothing could be read.
    /// </summary>
    public static byte[] ReadAll(ISectorReader reader, RecoverableFile file, long max,
        List<(long Offset, int Length)>? unreadable = null, CancellationToken cancellation = default)
    {
        // Sizes are capped at max before the int cast, so the 512 MB limit keeps the array length
        // within int range.
        var length = (int)Math.Min(file.SizeInBytes, max);
        if (length <= 0) return [];
        var buffer = new byte[length];
        for (long offset = 0; offset < length; offset += Window)
        {
            cancellation.ThrowIfCancellationRequested();
            var need = (int)Math.Min(Window, length - offset);
            var got = FileContent.ReadRange(reader, file, offset, need);
            // A short read keeps whatever came back. The rest of the window is then retried below,
            // starting where the read stopped.
            Array.Copy(got, 0, buffer, offset, got.Length);
            if (got.Length == need) continue;
            for (long sub = offset + got.Length; sub < offset + need; sub += Sector)
            {
                // The last sector of a window may be shorter than 4096 when the window ends off a
                // sector boundary.
                var want = (int)Math.Min(Sector, offset + need - sub);
                var piece = FileContent.ReadRange(reader, file, sub, want);
                Array.Copy(piece, 0, buffer, sub, piece.Length);
                // Only the unread tail of each sector is recorded. Those bytes stay zero in the
                // buffer.
                if (piece.Length < want) unreadable?.Add((sub + piece.Length, want - piece.Length));
            }
        }
        return buffer;
    }

    /// <summary>
    /// The folder a repair puts its results under. It sits inside the original's own
    /// folder and is named for the file, with " - Salvaged" added. Each of
    /// <paramref name="sub"/>, when given, nests it one level further.
    /// </summary>
    public static string Folder(RecoverableFile original, params string?[] sub)
    {
        var folder = new StringBuilder((original.OriginalPath ?? "").TrimEnd('\\'));
        // The folder name is capped at 120 characters. A missing OriginalPath puts the folder at
        // the root.
        folder.Append('\\').Append(SafeName(original.Name + " - Salvaged", 120));
        foreach (var part in sub)
            if (SafeName(part) is { Length: > 0 } text)
                folder.Append('\\').Append(text);
        return folder.ToString();
    }

    /// <summary>A name safe for a Windows file or folder — no path separators, no
    /// reserved characters, no control characters, not empty, no trailing dot/space.</summary>
    public static string SafeName(string? text, int max = 80, string fallback = "Untitled")
    {
        var builder = new StringBuilder();
        foreach (var c in text ?? "")
        {
            // The cap counts characters before spaces are collapsed and trimmed, so the result can
            // be shorter than max.
            if (builder.Length >= max) break;
            if (char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0)
                builder.Append(c is '\t' or '\n' or '\r' ? ' ' : '_');
            else
                builder.Append(c);
        }
        // Runs of spaces collapse to one. Leading and trailing dots and spaces are removed because
        // Windows will not keep them.
        var name = string.Join(' ',
            builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>The repair result: <paramref name="content"/> written out as a file of
    /// its own, independent of <paramref name="original"/>. It is named
    /// <paramref name="name"/> and placed in <paramref name="folder"/>, or in the
    /// original's folder when none is given. It carries <paramref name="confidence"/>,
    /// with <paramref name="reasons"/> naming what was damaged, lost, or derived.</summary>
    public static RecoverableFile Made(RecoverableFile original, int id, string name, string? folder,
        byte[] content, RecoveryConfidence confidence, string note, IReadOnlyList<string> reasons) =>
        original with
        {
            Id = id, Name = name, OriginalPath = folder ?? original.OriginalPath,
            SizeInBytes = content.Length,
            Extents = [DataExtent.Literal(0, content.Length)], Literals = [content],
            ResidentData = null, Compression = null,
            IsDamaged = false, AwaitingCheck = false, // settled by the repair itself
            Confidence = confidence, RepairNote = note, ConfidenceReasons = reasons,
        };

    /// <summary>
    /// The result as a file cut together, byte for byte, from two sources. One is
    /// slices of <paramref name="original"/>. The other is bytes the repair produced
    /// itself, such as a rebuilt header page.
    ///
    /// <para><paramref name="pieces"/> lists them in order, covering the result in full.
    /// A <see cref="Piece.Source"/> piece says which bytes to slice off
    /// <paramref name="original"/>, and a <see cref="Piece.Own"/> piece brings bytes of
    /// its own. An original whose data is on the drive is sliced through its extents.
    /// A resident or compressed original is read out instead, and those bytes become
    /// the result's own.</para>
    ///
    /// <para>Returns <c>null</c> in two cases: when a piece reaches beyond the original,
    /// or when the result needs more new bytes than <paramref name="budget"/> allows.
    /// <paramref name="name"/>, when given, names the result; otherwise it keeps the
    /// original's name.</para>
    /// </summary>
    public static RecoverableFile? Spliced(ISectorReader reader, RecoverableFile original,
        int id, IReadOnlyList<Piece> pieces, LiteralBudget budget,
        RecoveryConfidence confidence, string note, IReadOnlyList<string> reasons,
        string? name = null)
    {
        var extents = new List<DataExtent>();
        var literals = new List<byte[]>();
        // Everything this method puts in the result that ISN'T a slice of the original on the drive:
        void Own(byte[] bytes) { if (bytes.Length > 0) { extents.Add(DataExtent.Literal(literals.Count, bytes.Length)); literals.Add(bytes); } }

        // A file whose data is on the drive is sliced through its extents, in order.
        // Without extents, it is sliced through its one run from DataOffset. A resident
        // or compressed original is read out instead.
        var whole = original.Compression is null && original.ResidentData is null;
        // Without extents, the whole file is one contiguous run starting at DataOffset.
        var source = original.Extents.Count > 0 ? original.Extents
            : [new DataExtent(original.DataOffset, original.SizeInBytes)];

        var position = 0L;
        foreach (var piece in pieces)
        {
            // Empty pieces add nothing, neither to the size nor to the extents.
            if (piece.Length <= 0) continue;
            position += piece.Length;
            if (piece.Bytes is { } own)
            {
                if (!budget.TryTake(own.Length)) return null;
                Own(own);
                continue;
            }
            var from = piece.SourceOffset;
            var remaining = piece.Length;
            // A slice must lie wholly inside the original's logical size, or the result is null.
            if (from < 0 || from + remaining > original.SizeInBytes) return null;

            if (!whole)
            {
                // Its bytes are read out of wherever the file keeps them and
                // handed over as bytes of the result's own.
                if (!budget.TryTake(remaining) || remaining > int.MaxValue) return null;
                var bytes = FileContent.ReadRange(reader, original, from, (int)remaining);
                // A short read is padded with zeros to the requested length, so the result keeps
                // its declared size.
                if (bytes.Length < remaining) Array.Resize(ref bytes, (int)remaining);
                Own(bytes);
                continue;
            }

            var position2 = 0L;
            foreach (var extent in source)
            {
                if (remaining <= 0) break;
                var end = position2 + extent.Length;
                // The walk moves through the original's extents in logical order, skipping those
                // that end before the slice starts.
                if (end <= from) { position2 = end; continue; }
                var skip = from - position2;
                var take = Math.Min(extent.Length - skip, remaining);
                if (extent.IsLiteral)
                {
                    // The original's literals are copied into this result's own.
                    var bytes = original.Literals[extent.LiteralIndex];
                    if (!budget.TryTake(take)) return null;
                    var slice = new byte[take];
                    // A stored literal may be shorter than its extent. The missing bytes stay
                    // zero.
                    var usable = (int)Math.Clamp(bytes.Length - skip, 0, take);
                    Array.Copy(bytes, skip, slice, 0, usable);
                    Own(slice);
                }
                else if (extent.IsHole)
                {
                    // A hole in the original stays a hole and costs no budget.
                    extents.Add(DataExtent.Hole(take)); // nothing to bring
                }
                else
                {
                    extents.Add(new DataExtent(extent.Offset + skip, take));
                }
                from += take;
                remaining -= take;
                position2 = end;
            }
            // The extents ran out before the slice was covered, so the original's extent list is
            // shorter than its size.
            if (remaining > 0) return null;
        }

        var merged = Merge(extents);
        // DataOffset becomes the first non-hole extent's offset. When every extent is a hole, the
        // original's offset is kept.
        var firstByte = merged.FirstOrDefault(e => !e.IsHole).Offset;
        return original with
        {
            Id = id, Name = name ?? original.Name, SizeInBytes = position,
            DataOffset = merged.Any(e => !e.IsHole) ? firstByte : original.DataOffset,
            Extents = merged, Literals = literals,
            ResidentData = null, Compression = null, // all of it is in the result's own extents now
            IsDamaged = false,                       // settled by the repair itself
            AwaitingCheck = false,                   // settled by the repair itself
            Confidence = confidence, RepairNote = note, ConfidenceReasons = reasons,
        };
    }

    private static List<DataExtent> Merge(List<DataExtent> extents)
    {
        var merged = new List<DataExtent>(extents.Count);
        foreach (var extent in extents)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];
                // Two drive runs merge only when the second starts exactly where the first ends.
                // Literals are never merged, because each one indexes its own array.
                if (last is { IsHole: false, IsLiteral: false } && extent is { IsHole: false, IsLiteral: false }
                    && last.Offset + last.Length == extent.Offset)
                {
                    merged[^1] = last with { Length = last.Length + extent.Length };
                    continue;
                }
                // Extents with offset -1 are joined when they are adjacent, so two holes in a row
                // become one.
                if (last.Offset == -1 && extent.Offset == -1)
                {
                    merged[^1] = last with { Length = last.Length + extent.Length };
                    continue;
                }
            }
            merged.Add(extent);
        }
        return merged;
    }

    /// <summary>One CSV field. It is quoted, with its quotes doubled, when it holds a
    /// comma, a quote or a line break, or when it starts or ends with a space.</summary>
    public static string CsvField(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Fields starting or ending with a space are quoted so that spreadsheet programs keep the
        // space.
        if (value.AsSpan().IndexOfAny(",\"\r\n") < 0 && value[0] != ' ' && value[^1] != ' ')
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Appends one CSV line of <paramref name="fields"/>, ended by CR LF.</summary>
    public static void CsvLine(StringBuilder csv, IEnumerable<string?> fields)
    {
        var first = true;
        foreach (var field in fields)
        {
            if (!first) csv.Append(',');
            csv.Append(CsvField(field));
            first = false;
        }
        csv.Append("\r\n");
    }

    /// <summary>The CSV as UTF-8 with a byte-order mark.</summary>
    public static byte[] CsvBytes(StringBuilder csv)
    {
        var text = csv.ToString();
        var bytes = new byte[3 + Encoding.UTF8.GetByteCount(text)];
        bytes[0] = 0xEF;
        bytes[1] = 0xBB;
        bytes[2] = 0xBF;
        // The text goes in after the three-byte UTF-8 byte-order mark, which tells Excel to read
        // the file as UTF-8.
        Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 3);
        return bytes;
    }

    /// <summary>One piece of a spliced result: a slice of the original
    /// (<see cref="Bytes"/> is <c>null</c>) or bytes of its own.</summary>
    public readonly record struct Piece(long SourceOffset, long Length, byte[]? Bytes)
    {
        public static Piece Source(long offset, long length) => new(offset, length, null);

        public static Piece Own(byte[] bytes) => new(0, bytes.Length, bytes);
    }
}

/// <summary>How many bytes of new content one repair may still build in memory.</summary>
internal sealed class LiteralBudget(long limit = 64L * 1024 * 1024)
{
    /// <summary>The most a repair may claim, in total.</summary>
    public long Limit { get; } = limit;
    public long Used { get; private set; }
    public long Remaining => Limit - Used;
    public bool TryTake(long bytes)
    {
        // A negative request is refused rather than allowed to grow the remaining budget.
        if (bytes < 0 || bytes > Remaining) return false;
        Used += bytes;
        return true;
    }
}
