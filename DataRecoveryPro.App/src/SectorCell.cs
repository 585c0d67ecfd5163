using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App;

/// <summary>
/// One block of the scan-map grid. The whole disk is drawn as a fixed grid of these cells;
/// each one's byte range is pinned once the disk's size is known, and its state is then filled
/// in as the sweep walks the medium — a colour, plus how many files were found there.
///
/// Brushes are referenced by resource key rather than as brush objects, so the XAML can bind
/// straight to theme resources and a theme change repaints the grid without rebuilding it.
/// </summary>
public sealed class SectorCell : ObservableObject
{
    public int Index { get; init; }

    /// <summary>Which theme brush key paints this cell — see the constants below.</summary>
    public string BrushKey
    {
        get;
        // Only a real change of brush re-raises the state and tooltip text, so assigning the same
        // key fires nothing.
        set { if (!Set(ref field, value)) return; Raise(nameof(StateText)); Raise(nameof(ToolTipText)); }
    } = Pending;

    /// <summary>First byte this cell covers — 0 until the disk's geometry is known.</summary>
    public long StartOffset { get; private set; }

    /// <summary>Last byte this cell covers, inclusive.</summary>
    public long EndOffset { get; private set; }

    /// <summary>The disk's sector size — every sector number on this map is in these units.</summary>
    public int SectorSize { get; private set; } = 512;

    /// <summary>How many files the sweep pulled out of this block.</summary>
    public int FilesFound { get; private set; }

    /// <summary>How many regions of this block the medium would not give back.</summary>
    public int BadRegions { get; private set; }

    public bool IsSelected { get => field; set => Set(ref field, value); }

    /// <summary>The state in plain words, for a screen reader or a binding that has to be text.</summary>
    public string StateText => BrushKey switch
    {
        Scanned => Loc.T("Read"),
        Current => Loc.T("Reading Now"),
        Found => Loc.T("Files Found"),
        Bad => Loc.T("Unreadable"),
        _ => Loc.T("Not Read Yet"),
    };

    /// <summary>Pins this cell's byte range once the disk's size and sector size are known.</summary>
    internal void SetRange(long start, long end, int sectorSize)
    {
        StartOffset = start;
        EndOffset = end;
        // A zero or negative sector size falls back to 512 so the sector numbers below never
        // divide by zero.
        SectorSize = sectorSize > 0 ? sectorSize : 512;
        Raise(nameof(ToolTipText));
    }

    internal void CountFile() => CountFiles(1);
    internal void CountFiles(int count)
    {
        FilesFound += count;
        Raise(nameof(ToolTipText));
    }

    internal void CountBad()
    {
        BadRegions++;
        Raise(nameof(ToolTipText));
    }

    /// <summary>
    /// Ready for the operator's pick of <em>sectors to read again</em> — back to "not read yet",
    /// with the previous sweep's file count taken off. An unreadable block keeps its red: a second
    /// pass will hit the same refusals, and a red cell is the useful warning.
    /// </summary>
    internal void ClearForSweep()
    {
        // An unreadable block keeps its red and its bad-region count through a re-sweep; only the
        // file count is cleared.
        if (BrushKey != Bad) BrushKey = Pending;
        FilesFound = 0;
        Raise(nameof(ToolTipText));
    }

    /// <summary>A fresh scan: forget the previous disk entirely.</summary>
    internal void Reset()
    {
        BrushKey = Pending;
        FilesFound = 0;
        BadRegions = 0;
        IsSelected = false;
        // Passing the current sector size keeps it across a reset; start and end both become 0, so
        // HasRange turns false.
        SetRange(0, 0, SectorSize);
    }

    // ── for the sector detail panel ──
    /// <summary>Whether a byte range has been pinned to this block yet.</summary>
    public bool HasRange => EndOffset > StartOffset;

    /// <summary>The range in sector numbers — the unit a data recovery technician uses.</summary>
    public string SectorRangeText
    {
        get
        {
            if (!HasRange) return Loc.T("Sectors Not Known Yet");
            // Sector numbers are byte offsets divided by sector size, e.g. bytes
            // 1,048,576–2,097,151 at 512 bytes per sector read as sectors 2,048 – 4,095.
            return Loc.F("Sectors {0:N0} – {1:N0}", StartOffset / SectorSize,
                EndOffset / SectorSize);
        }
    }

    /// <summary>The range as hex byte offsets, for matching against a disk editor.</summary>
    public string OffsetRangeText => HasRange
        ? $"0x{StartOffset:X10} – 0x{EndOffset:X10}"
        : "—";

    /// <summary>
    /// The end offset is inclusive, hence the +1: bytes 0–511 make 512 bytes.
    /// </summary>
    public string SizeText => HasRange
        ? DestinationGuard.FormatBytes(EndOffset - StartOffset + 1)
        : "—";

    /// <summary>
    /// Index is zero-based, so the first block is shown to the operator as block 1.
    /// </summary>
    public string ToolTipText =>
        Loc.F("Block {0:N0}", Index + 1) + $"  ·  {StateText}\n"
        + $"{SectorRangeText}\n"
        + Loc.F("{0:N0} Files Found Here", FilesFound)
        + (BadRegions > 0 ? "  ·  " + Loc.F("{0:N0} Unreadable Regions", BadRegions) : "");

    public const string Pending = "SurfaceAltBrush";
    public const string Scanned = "PrimaryMutedBrush";
    public const string Current = "PrimaryBrush";
    public const string Found = "SuccessBrush";
    public const string Bad = "DangerBrush";
}
