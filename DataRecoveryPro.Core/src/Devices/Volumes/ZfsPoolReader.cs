using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Presents a whole <b>ZFS pool</b> as the dead disk it spans: every top-level
/// vdev concatenated one after another starting at byte
/// <see cref="DataStart"/> = 4 MiB. A one-vdev pool is laid out the same way, so
/// every pool reopens through the same class.
///
/// Below the data start this is a member's own copy of the ZFS label head,
/// written twice (at 0 and at 256 KiB), with the assembly-only marker
/// ("DRE-ZFS-ASSEMBLY") over the first bytes and, at pool-wide offset 512 KiB,
/// the table of the assembled vdevs ("DREZFSP1": count plus
/// id/base/length/kind/devices/parity/ashift per vdev).
/// </summary>
internal sealed class ZfsPoolReader : ISectorReader
{
    /// <summary>
    /// The dedicated assembly-table block: pool-wide offset 512 KiB, right
    /// after the two label copies at 0 and 256 KiB. Corroborated by its own tag.
    /// </summary>
    public const long TableOffset = 512L * 1024;
    /// <summary>One assembled vdev's entry size in the table block.</summary>
    public const int EntrySize = 32;
    /// <summary>The most top-level vdevs a pool may have (also the table's
    /// sanity bound on reopen).</summary>
    public const int MaxVdevs = 1024;
    /// <summary>The assembled pool's header region: the two label copies plus
    /// the table block, up to the data start.</summary>
    public const long HeaderSize = 4L * 1024 * 1024;
    private const long DataStart = 4L * 1024 * 1024;
    private const long LabelSize = 256L * 1024;
    private const long MaxVdevSpace = 1L << 52;

    private readonly Vdev[] _vdevs;

    /// <summary>
    /// The assembly-only marker at the very start of the header.
    /// </summary>
    public static ReadOnlySpan<byte> Marker => "DRE-ZFS-ASSEMBLY"u8;
    /// <summary>The vdev table's own tag inside the same block.</summary>
    public static ReadOnlySpan<byte> TableTag => "DREZFSP1"u8;

    private readonly byte[] _header = new byte[HeaderSize];

    /// <summary>
    /// Assemble. <paramref name="memberLabel"/> is one representative member's
    /// ZFS label head (from the detector); its first 256 KiB is copied to both
    /// label positions of this reader.
    /// </summary>
    public ZfsPoolReader(string label, byte[] memberLabel,
        IReadOnlyList<(ZfsTopVdev Vdev, ISectorReader[] Data)> vdevs)
    {
        ArgumentNullException.ThrowIfNull(memberLabel);
        if (vdevs.Count is > MaxVdevs or 0)
            throw new ArgumentException("a pool needs between 1 and 1,024 top-level vdevs");
        DevicePath = label;
        SectorSize = AssembledReader.SectorSizeOf(vdevs.SelectMany(v => v.Data));

        var built = new List<Vdev>();
        long cursor = DataStart;
        // Vdevs are placed in id order whatever order they arrive in, so a given set of vdevs
        // always gets the same bases and the same table.
        foreach (var (vdev, data) in vdevs.OrderBy(v => v.Vdev.Id))
        {
            var kind = vdev.IsRaidz ? VdevKind.Raidz : vdev.IsMirror ? VdevKind.Mirror : VdevKind.Disk;
            // the smallest member's capacity minus the header regions; raidz
            // scales it by the child count
            long childCap = data.Where(d => d is not null).Select(d => d.Length - HeaderSize - TableOffset).DefaultIfEmpty(0).Min();
            // For raidz the smallest child's capacity is multiplied by the child count, parity
            // columns included; if that product overflows, the single-child capacity is kept.
            long length = kind == VdevKind.Raidz && VolumeMath.TryMultiply(Math.Max(0, childCap), data.Length, out var q)
                ? q
                : Math.Max(0, childCap);
            // the vdev's real asize: the smallest member can be SHORT of the
            // vdev's nominal extent (loop-device member, non-round asize) -
            // scanned bases then overlap the next vdev's, and level-0 reads
            // mis-assemble. Member capacity stays the fallback when the
            // nvlist carried no asize.
            if (vdev.Asize > 0)
                length = vdev.Asize;

            // Rounds up to a whole 256 KiB label unit, then caps at 2^52 bytes. For example
            // 1,000,000 bytes becomes 1,048,576, so the next vdev's base stays label-aligned.
            length = Math.Min(MaxVdevSpace, (length + LabelSize - 1) / LabelSize * LabelSize);
            built.Add(new Vdev(vdev.Id, kind, kind == VdevKind.Raidz ? vdev.Nparity : 0,
                vdev.Ashift, cursor, length, data));
            if (!VolumeMath.TryAdd(cursor, length, out cursor))
                throw new OverflowException("the pool's vdevs do not fit one address space");
        }
        _vdevs = built.ToArray();
        // The total extends TableOffset past the last vdev's end, and Read returns zeros for that
        // slack because VdevAt finds no vdev there.
        Length = cursor + TableOffset;

        // Only the first 256 KiB of the member label is used; a shorter label leaves the rest of
        // each copy zero, and longer input is cut so the second copy never reaches the table
        // block.
        int toCopy = (int)Math.Min(memberLabel.Length, LabelSize);
        memberLabel.AsSpan(0, toCopy).CopyTo(_header.AsSpan());
        memberLabel.AsSpan(0, toCopy).CopyTo(_header.AsSpan((int)LabelSize));
        // The marker overwrites the start of the first label copy only, after both copies are
        // written; ReadLayout treats these bytes as the sign of an assembled pool.
        Marker.CopyTo(_header.AsSpan());
        var table = _header.AsSpan((int)TableOffset);
        TableTag.CopyTo(table);
        BinaryPrimitives.WriteInt64LittleEndian(table[8..], _vdevs.Length);
        for (int i = 0; i < _vdevs.Length; i++)
        {
            // Entries start 16 bytes into the block, after the 8-byte tag and the 8-byte count.
            // With up to 1,024 entries of 32 bytes that is at most 32,784 bytes, well inside the
            // header.
            var entry = table.Slice(16 + i * EntrySize, EntrySize);
            var v = _vdevs[i];
            BinaryPrimitives.WriteUInt64LittleEndian(entry, v.Id);
            BinaryPrimitives.WriteInt64LittleEndian(entry[8..], v.Base);
            BinaryPrimitives.WriteInt64LittleEndian(entry[16..], v.Length);
            entry[24] = (byte)v.Kind;
            // Only one byte is stored, so a vdev with more than 255 devices is recorded as 255.
            entry[25] = (byte)Math.Min(v.Devices.Length, 255);
            entry[26] = (byte)v.Nparity;
            entry[27] = (byte)v.Ashift;
        }
    }

    public int SectorSize { get; }
    public long Length { get; }
    public string DevicePath { get; }
    internal IReadOnlyList<Vdev> Vdevs => _vdevs;

    /// <summary>
    /// The vdev table a REOPEN of this assembled pool needs: top-level id ->
    /// the vdev's base in this pool's address space. Null when the reader is
    /// not an assembled pool.
    /// </summary>
    public static Layout? ReadLayout(ISectorReader reader)
    {
        if (!reader.Read(0, Marker.Length).AsSpan().SequenceEqual(Marker)) return null;
        var header = reader.Read(TableOffset, 16);
        if (header.Length < 16 || !header.AsSpan(0, 8).SequenceEqual(TableTag)) return null;
        long count = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8));
        // The count comes from disk and is checked before it sizes a read, so a damaged table
        // gives null and never leads to a huge or negative allocation.
        if (count is < 1 or > MaxVdevs) return null;
        var entries = reader.Read(TableOffset + 16, (int)count * EntrySize);
        if (entries.Length < count * EntrySize) return null;

        var bases = new Dictionary<ulong, long>();
        var names = new List<string>();
        for (int i = 0; i < count; i++)
        {
            var entry = entries.AsSpan(i * EntrySize, EntrySize);
            // A duplicate id keeps the last entry's base, while the description still lists every
            // entry.
            bases[BinaryPrimitives.ReadUInt64LittleEndian(entry)] =
                BinaryPrimitives.ReadInt64LittleEndian(entry[8..]);
            names.Add((VdevKind)entry[24] switch
            {
                VdevKind.Mirror => "mirror",
                VdevKind.Raidz => $"raidz{entry[26]}",
                _ => "disk",
            });
        }
        // A one-vdev pool is described by its kind alone; a larger one is described as a stripe
        // naming each vdev's kind in table order.
        return new Layout(bases, count == 1 ? names[0]
            : $"stripe of {names.Count} vdevs ({string.Join(", ", names)})");
    }

    /// <summary>The enclosing assembled pool behind <paramref name="reader"/>
    /// (looking through the read wrappers), or null.</summary>
    public static ZfsPoolReader? Find(ISectorReader reader)
    {
        // The depth limit of 8 keeps a cycle of wrappers from looping forever.
        for (int depth = 0; depth < 8 && reader is not null; depth++)
        {
            if (reader is ZfsPoolReader z) return z;
            reader = reader switch
            {
                SkippingSectorReader s => s.Inner,
                SerializedSectorReader s => s.Inner,
                MonitoredSectorReader m => m.Inner,
                _ => null,
            };
        }
        return null;
    }

    public byte[] Read(long offset, int count)
    {
        // Bad or out-of-range requests return an empty array, and a request running past Length is
        // cut short.
        if (offset < 0 || count <= 0 || offset >= Length) return [];
        int want = (int)Math.Min(count, Length - offset);
        var output = new byte[want];
        int produced = 0;
        while (produced < want)
        {
            long at = offset + produced;
            int chunk;
            if (at < HeaderSize)
            {
                chunk = (int)Math.Min(HeaderSize - at, want - produced);
                _header.AsSpan((int)at, chunk).CopyTo(output.AsSpan(produced));
            }
            else
            {
                var vdev = VdevAt(at);
                if (vdev is null)
                {
                    // past the last vdev: nobody's bytes, left zero
                    chunk = want - produced;
                }
                else
                {
                    // A chunk never crosses a vdev's end, so a read spanning two vdevs fetches
                    // each part from its own members.
                    chunk = (int)Math.Min(vdev.Base + vdev.Length - at, want - produced);
                    var v = ReadVdev(vdev, at - vdev.Base, chunk, valid: null);
                    // If any vdev chunk cannot be read, the whole request fails with an empty
                    // array and no partial data is returned.
                    if (v is null) return [];
                    v.CopyTo(output, produced);
                }
            }
            produced += chunk;
        }
        return output;
    }

    public byte[]? ReadVerified(long offset, int count, Func<byte[], bool> valid)
    {
        ArgumentNullException.ThrowIfNull(valid);
        if (count <= 0) return null;
        var vdev = VdevAt(offset);
        // A verified read must fit inside one vdev; a range that crosses a vdev boundary or lies
        // in the header gives null. Writing the check as a subtraction keeps offset plus count
        // from overflowing.
        if (vdev is null || offset - vdev.Base > vdev.Length - count) return null;
        return ReadVdev(vdev, offset - vdev.Base, count, valid);
    }

    private Vdev? VdevAt(long at)
    {
        // the vdev whose range holds at; the slack after the last one is
        // nobody's bytes
        int lo = 0, hi = _vdevs.Length - 1;
        while (lo <= hi)
        {
            // This binary search relies on _vdevs being sorted by Base with no overlaps, which the
            // constructor guarantees by laying vdevs out one after another.
            int mid = lo + (hi - lo) / 2;
            var v = _vdevs[mid];
            if (at < v.Base) hi = mid - 1;
            else if (at >= v.Base + v.Length) lo = mid + 1;
            else return v;
        }
        return null;
    }

    private static byte[]? ReadVdev(Vdev v, long offset, int count, Func<byte[], bool>? valid)
    {
        // Raidz member offsets are counted from DataStart, the same as mirror and disk members.
        if (v.Kind == VdevKind.Raidz)
            return Raidz.Read(v.Devices, DataStart, offset, count, v.Ashift, v.Nparity, valid);

        // mirror or single disk: the first copy that reads fully (and passes
        // the validator, if any) wins
        foreach (var member in v.Devices)
        {
            // A member missing from a mirror is skipped, so the vdev stays readable as long as any
            // other copy reads.
            if (member is null) continue;
            var buffer = new byte[count];
            // Each member's data starts at its own DataStart, so the address in the vdev maps
            // directly onto a member offset.
            if (!AssembledReader.ReadExact(member, DataStart + offset, buffer)) continue;
            if (valid is null || valid(buffer)) return buffer;
        }
        return null;
    }

    internal enum VdevKind : byte { Disk, Mirror, Raidz }

    /// <summary>One top-level vdev in the assembled pool's own address space.</summary>
    /// <param name="Ashift">The vdev's sector-size shift from its config nvlist;
    /// raidz column reads use it.</param>
    internal sealed record Vdev(ulong Id, VdevKind Kind, int Nparity, int Ashift,
        long Base, long Length, ISectorReader?[] Devices)
    {
        /// <summary>The explainability name ("mirror", "raidz1"…).</summary>
        public string Name => Kind switch
        {
            VdevKind.Mirror => "mirror",
            VdevKind.Raidz => $"raidz{Nparity}",
            _ => "disk",
        };
    }

    /// <summary>The vdev table a REOPEN restores the assembled address space
    /// from: top-level id -> pool-own base.</summary>
    internal sealed record Layout(Dictionary<ulong, long> Bases, string Description);
}
