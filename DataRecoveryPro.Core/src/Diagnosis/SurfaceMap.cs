namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// The picture of a drive the screen draws: its length cut into equal cells, each showing the
/// worst thing a read or write in it met.
/// </summary>
public sealed class SurfaceMap
{
    /// <summary>A map of nothing: no cell was tested.</summary>
    public static SurfaceMap Empty { get; } = new([]);

    private SurfaceMap(IReadOnlyList<SurfaceCell> cells) => Cells = cells;

    /// <summary>The cells, from the drive's start to its end.</summary>
    public IReadOnlyList<SurfaceCell> Cells { get; }

    /// <summary>How many cells show <paramref name="state"/>.</summary>
    public int Count(SurfaceCellState state) => Cells.Count(c => c.State == state);

    /// <summary>Gathers reads into the cells they fall in.</summary>
    public sealed class Builder
    {
        private readonly long _length;
        private readonly SurfaceCellState[] _states;

        /// <param name="length">The drive's length in bytes.</param>
        /// <param name="cells">How many cells the drive is cut into.</param>
        public Builder(long length, int cells = 256)
        {
            _length = Math.Max(1, length);
            _states = new SurfaceCellState[Math.Max(1, cells)];
        }

        /// <summary>
        /// Records a read (or write) of <paramref name="count"/> bytes at <paramref name="offset"/>
        /// in every cell it touches. A worse state is never replaced by a better one.
        /// </summary>
        public void Add(long offset, long count, bool bad, bool slow = false, bool misplaced = false)
        {
            var state = bad ? SurfaceCellState.Failed
                : misplaced ? SurfaceCellState.WrongData
                : slow ? SurfaceCellState.Slow
                : SurfaceCellState.Good;
            var first = CellOf(offset);
            var last = CellOf(offset + Math.Max(1, count) - 1);
            for (var i = first; i <= last; i++)
                if (state > _states[i]) _states[i] = state;
        }

        private int CellOf(long offset) =>
            (int)Math.Clamp((double)offset / _length * _states.Length, 0, _states.Length - 1);

        /// <summary>The map as it stands.</summary>
        public SurfaceMap Build()
        {
            if (_states.All(s => s == SurfaceCellState.NotTested)) return Empty;
            var n = _states.Length;
            return new SurfaceMap([.. _states.Select((s, i) => new SurfaceCell((double)i / n, (double)(i + 1) / n, s))]);
        }
    }
}
