/*
 * Serves a parity-protected striped volume as one readable span. Each logical chunk maps to a data
 * column of a stripe row whose columns rotate across the members, and is read straight from that
 * member. When that read fails, Rebuild reads the rest of the row, aligned to sectors, and solves
 * the chunk from its group's XOR parity or, if present, the weighted global parity, combining both
 * to survive one extra missing data column.
 */
namespace DataRecoveryPro.Core.Devices.Volumes;

internal sealed class SpacesParityReader : AssembledReader
{
    private readonly ISectorReader[] _members;
    private readonly long _chunk;
    /// <summary>
    /// Data columns per stripe row; columns after them hold one local parity per group, then the
    /// global parity.
    /// </summary>
    private readonly int _data;
    private readonly int _groups;
    private readonly bool _global;
    /// <summary>
    /// Group and position of each data column, indexed by data column.
    /// </summary>
    private readonly (int Group, int Position)[] _place;
    /// <summary>
    /// Per-column coefficients for the global parity; null when there is no global parity.
    /// </summary>
    private readonly byte[]? _weights;

    public SpacesParityReader(
        string label, IReadOnlyList<ISectorReader> members, long chunkBytes,
        int groups, bool global, long length)
        : base(label, length, SectorSizeOf(members))
    {
        if (groups < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(groups));
        }
        if (chunkBytes <= 0 || chunkBytes % 512 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        }
        _members = members.ToArray();
        _chunk = chunkBytes;
        _groups = groups;
        _global = global;
        // Example: 6 members, 2 groups and a global parity leave 3 data columns.
        _data = members.Count - groups - (global ? 1 : 0);
        if (_data < Math.Max(2, groups))
        {
            throw new ArgumentException("Too few members for the groups.", nameof(members));
        }
        _place = SpacesParity.Place(_data, groups);
        _weights = global
            ? SpacesParity.Weights(members.Count, groups) : null;
    }

    public int Tolerates => _weights is null ? 1 : 2;

    /// <summary>
    /// A run ends at the chunk boundary, so one member holds it; chunk 65536 at offset 70000 gives
    /// 61072 bytes.
    /// </summary>
    protected override long RunLength(long offset) => _chunk - offset % _chunk;

    protected override bool ReadRun(long offset, Span<byte> destination)
    {
        var logicalChunk = offset / _chunk;
        var parity = logicalChunk / _data;
        var position = (int)(logicalChunk % _data);
        // Example: 5 members, 3 data columns, logical chunk 7 gives row 2 and position 1, rotation
        // (2*3)%5 = 1, so member 2 at byte 2*chunk.
        var rotation = (int)(parity % _members.Length * _data % _members.Length);
        var member = rotation + position;
        var memberOffset = parity * _chunk + offset % _chunk;

        if (ReadExact(_members[member % _members.Length], memberOffset, destination))
        {
            return true;
        }
        return Rebuild(rotation, position, memberOffset, destination);
    }

    private bool Rebuild(int start, int target, long memberOffset, Span<byte> destination)
    {
        // The failed member's run is rebuilt from the rest of its group (XOR)
        // or from the global parity; one further missing data column is
        // tolerated when the global parity is present.
        var n = _members.Length;
        // Columns are read in whole 512-byte sectors covering the requested range, and the slice
        // is cut out at the end.
        var sector = 512;
        var from = memberOffset - memberOffset % sector;
        var to = (memberOffset + destination.Length + sector - 1) / sector * sector;
        var length = (int)(to - from);

        // Column c of this row lives on member (start + c) mod n; a failed read yields null.
        byte[]? Read(int column)
        {
            var buffer = new byte[length];
            return ReadExact(_members[(start + column) % n], from, buffer) ? buffer : null;
        }

        var data = new byte[_data][];
        var missing = -1;
        for (var i = 0; i < _data; i++)
        {
            // The target is skipped; any other data column that fails is recorded, and a second
            // failure makes the row unrecoverable.
            if (i != target && (data[i] = Read(i)!) is null)
            {
                if (missing >= 0) return false;
                missing = i;
            }
        }

        byte[]? solved;
        if (missing < 0)
        {
            // With every other data column present, the group parity is tried first and the global
            // parity is the fallback.
            solved = FromLocal(target, data, Read) ?? FromGlobal(target, -1, data, Read);
        }
        else if (_place[missing].Group == _place[target].Group)
        {
            // Both losses sit in one group, so its XOR parity alone cannot separate them.
            solved = FromGlobal(target, missing, data, Read);
        }
        else
        {
            solved = FromLocal(target, data, Read);
            if (solved is null)
            {
                // Otherwise the other group's parity restores the missing column first, which lets
                // the global parity solve the target.
                var other = FromLocal(missing, data, Read);
                if (other is not null)
                {
                    data[missing] = other;
                    solved = FromGlobal(target, -1, data, Read);
                }
            }
        }
        if (solved is null) return false;

        solved.AsSpan((int)(memberOffset - from), destination.Length).CopyTo(destination);
        return true;
    }

    /// <summary>
    /// XORs the group's parity with every other data column of that group, leaving column k; any
    /// unreadable piece gives null.
    /// </summary>
    private byte[]? FromLocal(int k, byte[][] data, Func<int, byte[]?> read)
    {
        var group = _place[k].Group;
        var parity = read(_data + group);
        if (parity is null) return null;
        for (var i = 0; i < _data; i++)
        {
            if (i != k && _place[i].Group == group)
            {
                var column = data[i];
                if (column is null) return null;
                RaidGalois.MulAdd(parity, column, 1);
            }
        }
        return parity;
    }

    private byte[]? FromGlobal(int k, int other, byte[][] data, Func<int, byte[]?> read)
    {
        // Q over the position columns. A second missing column in the same
        // group is eliminated through that group's parity P':
        //   (c_k ^ c_other) * Dk = Q ^ rest ^ c_other * P'
        var rel = _weights is null ? null : read(_data + _groups);
        // Without global weights or a readable global column no solution is attempted.
        if (rel is null) return null;
        for (var i = 0; i < _data; i++)
        {
            if (i != k && i != other)
            {
                var column = data[i];
                if (column is null) return null;
                SpacesParity.MulAdd(rel, column, _weights![i]);
            }
        }
        var ck = _weights![k];
        if (other >= 0)
        {
            var group = _place[k].Group;
            var parity = read(_data + group);
            if (parity is null) return null;
            for (var i = 0; i < _data; i++)
            {
                if (i != k && i != other && _place[i].Group == group)
                {
                    // These columns were already checked non-null in the loop above.
                    RaidGalois.MulAdd(parity, data[i], 1);
                }
            }
            SpacesParity.MulAdd(rel, parity, _weights![other]);
            ck ^= _weights[other];
        }
        // A zero inverse means the combined coefficient cannot be divided out, so the column stays
        // unsolved.
        var inverse = SpacesParity.Inverse(ck);
        if (inverse == 0) return null;

        var solved = new byte[rel.Length];
        SpacesParity.MulAdd(solved, rel, inverse);
        return solved;
    }
}
