namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// What a disk reports about its format over SCSI: its name, how many blocks it holds, how long
/// each is, and whether protection information travels with every block.
/// </summary>
public sealed record ScsiDiskInfo
{
    /// <summary>Vendor and product, as INQUIRY gives them.</summary>
    public string Name { get; init; } = "";
    public long Blocks { get; init; }
    /// <summary>The logical block length the drive is formatted with, without protection information.</summary>
    public int BlockLength { get; init; }
    public bool ProtectionEnabled { get; init; }
    /// <summary>The T10 protection type, 1 to 3, when protection is enabled; 0 otherwise.</summary>
    public int ProtectionType { get; init; }
    /// <summary>How many 8-byte protection fields each block carries.</summary>
    public int ProtectionIntervals { get; init; } = 1;
    /// <summary>Whether Windows cannot read the disk itself, so it is read over pass-through.</summary>
    public bool NeedsPassThrough { get; init; }

    /// <summary>The bytes one whole block carries: its data and any protection information.</summary>
    public int SectorBytes => BlockLength + (ProtectionEnabled ? 8 * Math.Max(1, ProtectionIntervals) : 0);

    /// <summary>The host data in each block: 512 or 4096 bytes (or their multiples); the rest is protection bytes.</summary>
    public int DataBytes => BlockLength >= 4096 ? BlockLength / 4096 * 4096 : Math.Max(512, BlockLength / 512 * 512);

    public bool HasProtectionBytes => SectorBytes != DataBytes;

    /// <summary>The host data the disk holds: every block's data bytes, without the protection bytes.</summary>
    public long DataLength => Blocks * DataBytes;

    /// <summary>The length of the disk read in whole blocks.</summary>
    public long RawLength => Blocks * SectorBytes;

    /// <summary>e.g. "520-Byte Sectors (512 Data + 8 Protection)".</summary>
    public string SectorText => HasProtectionBytes
        ? $"{SectorBytes}-Byte Sectors ({DataBytes} Data + {SectorBytes - DataBytes} Protection)"
        : $"{SectorBytes}-Byte Sectors";

    /// <summary>The layout the format implies: the host data first in each block, the protection bytes after it.</summary>
    public SasSectorLayout DefaultLayout => SasSectorLayout.For(SectorBytes, DataBytes);
}
