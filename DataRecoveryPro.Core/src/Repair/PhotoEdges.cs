using DataRecoveryPro.Core.Repair;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Bottom rows of every block in the last two rows of coded units, kept as a ring.
/// </summary>
internal sealed class PhotoEdges(int mcusWide, int blocksPerMcu) : IEdgeStore
{

    private readonly short[] _rows = new short[2 * mcusWide * blocksPerMcu * 8];

    /// <summary>
    /// mcu modulo twice the row width reuses storage, so only the current and previous rows of
    /// units stay valid.
    /// </summary>
    public Span<short> Bottom(int mcu, int slot) => _rows.AsSpan(((mcu % (2 * mcusWide)) * blocksPerMcu + slot) * 8, 8);
}

/// <summary>
/// What the edges of an assembled picture actually are while it is assembled.
/// Units from <see cref="From"/> on use the assembly's own rows; earlier ones come from the photo.
/// </summary>
internal sealed class TrialEdges : IEdgeStore
{
    private readonly PhotoEdges _photo;
    private readonly int _blocksPerMcu;

    private short[] _rows;
    public int From;

    public TrialEdges(PhotoEdges photo, int blocksPerMcu)
    {
        _photo = photo;
        _blocksPerMcu = blocksPerMcu;
        // The starting size is room for 256 units; it grows when needed.
        _rows = new short[blocksPerMcu * 8 * 256];
    }

    public Span<short> Bottom(int mcu, int slot)
    {
        // Units before From always read from the photo ring, so that ring's two-row limit applies
        // to them as well.
        if (mcu < From) return _photo.Bottom(mcu, slot);
        int at = ((mcu - From) * _blocksPerMcu + slot) * 8;

        // Grow the buffer when the assembly runs past it.
        if (at + 8 > _rows.Length)
            Array.Resize(ref _rows, Math.Max(_rows.Length * 2, at + 8));

        return _rows.AsSpan(at, 8);
    }

}
