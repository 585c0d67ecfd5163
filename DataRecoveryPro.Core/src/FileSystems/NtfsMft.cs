using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// A run of contiguously allocated MFT. The run's view starts at
/// FirstOffset (the run's first record), which is generally NOT
/// record 0 — record N lives at run.FirstOffset +
/// (N − First) × recordSize.
/// </summary>
internal sealed record MftRun(long FirstOffset, uint First, uint Last, int RecordSize, int Count)
{
    /// <summary>The frame base: FirstOffset − First × recordSize.</summary>
    public long Base
    {
        get
        {
            // Base can be negative when the run's first record is not record 0; unchecked
            // wraparound keeps the arithmetic defined. For example, FirstOffset 0x10000 with First
            // 100 and size 1024 gives a Base of −36864.
            return unchecked(FirstOffset - (First * RecordSize));
        }
    }
}


internal sealed record PlacedMft(long Start, int BytesPerSector, int ClusterSize, int RecordSize, IReadOnlyList<DataExtent> MftExtents, long RecordsFound, long EstimatedLength, int Matched, int Checked);
