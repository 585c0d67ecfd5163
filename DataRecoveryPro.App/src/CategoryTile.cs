using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>
/// One tile on the scan-complete summary — a file category, how many were found,
/// and their combined size.
/// </summary>
public sealed class CategoryTile(FileCategory? category, string label, string glyph) : ObservableObject
{
    /// <summary><c>null</c> is the "show everything" tile.</summary>
    public FileCategory? Category { get; } = category;

    public string Label { get; } = label;
    public string Glyph { get; } = glyph;

    private int _count;
    public int Count
    {
        get => _count;
        // Count drives both the number text and whether the tile shows at all, so a change raises
        // both derived properties.
        private set { if (Set(ref _count, value)) { Raise(nameof(CountText)); Raise(nameof(HasAny)); } }
    }

    private long _bytes;
    public long Bytes
    {
        get => _bytes;
        private set { if (Set(ref _bytes, value)) Raise(nameof(SizeText)); }
    }

    public string CountText => $"{Count:N0}";
    /// <summary>
    /// An empty tile shows a dash rather than a formatted size of zero bytes.
    /// </summary>
    public string SizeText => Count == 0 ? "—" : DestinationGuard.FormatBytes(Bytes);

    /// <summary>A tile with nothing in its category stays quiet rather than shouting zero.</summary>
    public bool HasAny => Count > 0;

    private double _share;

    /// <summary>How much of everything found landed in this category — drives the bar.</summary>
    public double Share { get => _share; private set => Set(ref _share, value); }

    /// <summary>Adds files and their bytes to this tile's tally.</summary>
    public void Add(int count, long bytes) { Count += count; Bytes += bytes; }
    /// <summary>
    /// Reset clears the share directly; SetShare(0) takes the zero-total branch and gives 0.
    /// </summary>
    public void Reset() { Count = 0; Bytes = 0; SetShare(0); }
    /// <summary>
    /// Share is this tile's count over the grand total, e.g. 30 of 120 files gives 0.25; a total of
    /// zero or less gives 0 instead of dividing by zero.
    /// </summary>
    public void SetShare(int total) => Share = total > 0 ? (double)Count / total : 0;
}
