namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// A file put together from pieces: runs of the source's own bytes, kept where they are,
/// and bytes of our own written in between.
/// 拼接而成的檔案
/// </summary>
internal sealed class Splice
{
    /// <summary>
    /// Source runs have null Bytes; our own bytes carry them, and Render tells the two apart that
    /// way.
    /// </summary>
    readonly List<Salvage.Piece> _pieces = new();

    /// <summary>How many bytes the spliced file holds.</summary>
    public long Length { get; private set; }

    /// <summary>The pieces, in order.</summary>
    public IReadOnlyList<Salvage.Piece> Pieces => _pieces;

    /// <summary>Keep a run of the source's bytes, joining it to the run before when the two meet.</summary>
    public Splice Keep(long from, long length)
    {
        // Zero or negative lengths add nothing, so callers may pass a gap of zero between two
        // patches.
        if (length <= 0) return this;

        // Merging only happens with a source run ending exactly at from, so a run after our own
        // bytes always starts a new piece.
        if (_pieces.Count > 0 && _pieces[^1] is { Bytes: null } last && last.SourceOffset + last.Length == from)
            _pieces[^1] = last with { Length = last.Length + length };
        else
            _pieces.Add(Salvage.Piece.Source(from, length));

        Length += length;
        return this;
    }

    /// <summary>Add bytes of our own.</summary>
    public Splice Add(byte[] bytes)
    {
        if (bytes.Length == 0) return this;

        _pieces.Add(Salvage.Piece.Own(bytes));
        Length += bytes.Length;
        return this;
    }

    /// <summary>
    /// The first <paramref name="length"/> bytes of the source with the patches written over
    /// them, and then the tail, if any. A patch that overlaps an earlier one is skipped; one
    /// that runs past the end is cut short.
    /// </summary>
    public static Splice Patched(long length, IEnumerable<(long At, byte[] Bytes)> patches, byte[]? tail = null)
    {
        var splice = new Splice();
        long kept = 0;

        foreach (var (at, bytes) in patches.Where(p => p.Bytes.Length != 0 && p.At < length).OrderBy(p => p.At))
        {
            // Patches are taken in offset order; one starting inside bytes already written is
            // dropped rather than overlapping. With patches at 10 (6 bytes) and 12, the one at 12
            // is skipped.
            if (at < kept) continue;

            // A patch at 90 of 20 bytes with length 100 is cut to its first 10 bytes, so the
            // spliced file never grows from a patch.
            var fitted = at + bytes.Length > length ? bytes[..(int)(length - at)] : bytes;
            splice.Keep(kept, at - kept).Add(fitted);
            kept = at + fitted.Length;
        }

        // Whatever follows the last patch is kept from the source; with no patches this keeps all
        // of it.
        splice.Keep(kept, length - kept);
        if (tail is not null) splice.Add(tail);
        return splice;
    }

    /// <summary>
    /// Keep the source's bytes from <paramref name="from"/> up to <paramref name="to"/>, with the
    /// patches that fall inside that range written over them.
    /// </summary>
    public Splice KeepPatched(long from, long to, IEnumerable<(long At, byte[] Bytes)> patches)
    {
        long kept = from;

        // Only patches starting inside [from, to) count; a patch starting before from is ignored
        // even if it reaches into the range.
        foreach (var (at, bytes) in patches.Where(p => p.At >= from && p.At < to && p.Bytes.Length != 0).OrderBy(p => p.At))
        {
            if (at < kept) continue;

            var fitted = at + bytes.Length > to ? bytes[..(int)(to - at)] : bytes;
            Keep(kept, at - kept).Add(fitted);
            kept = at + fitted.Length;
        }

        // The kept total for this call is always to minus from, whatever patches were written.
        return Keep(kept, to - kept);
    }

    /// <summary>Write the spliced file out, taking kept runs from <paramref name="source"/>.</summary>
    public byte[] Render(byte[] source)
    {
        // Length is the sum of all pieces, so each piece fills the buffer exactly in order.
        var rendered = new byte[Length];
        long at = 0;

        foreach (var piece in _pieces)
        {
            if (piece.Bytes is { } own)
                own.CopyTo(rendered, at);
            else
                Array.Copy(source, piece.SourceOffset, rendered, at, piece.Length);
            at += piece.Length;
        }

        return rendered;
    }
}
