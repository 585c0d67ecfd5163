using System;
using System.Windows.Media;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Safety;
using static DataRecoveryPro.App.Localization.Loc;

namespace DataRecoveryPro.App;

/// <summary>One partition for the list. Free space between partitions is
/// its own row so the map and the table agree.</summary>
public sealed partial class PartitionRow
{
    /// <summary>
    /// These are init-only properties, so a row cannot change once it is built. To show different
    /// data, build a new row.
    /// </summary>
    public int DiskNumber { get; init; }
    public int Number { get; init; }
    public long StartOffset { get; init; }
    public long LengthBytes { get; init; }
    public VolumeOnDisk? Volume { get; init; }
    public string TypeName { get; init; } = "";
    public string MemberOf { get; init; } = "";
    /// <summary>A partition handed to a volume set whose volume could not be
    /// assembled. It has no filesystem of its own to mount, but it is not
    /// unclaimed space either — the missing set member is the problem.</summary>
    public bool IsVolumeSetMember => MemberOf.Length > 0;
    public string DriveLetter { get; init; } = "";
    public bool IsSystemPartition { get; init; }
    public bool IsBootPartition { get; init; }
    public bool IsUnallocated { get; init; }
    public Brush MapBrush { get; init; } = Brushes.Gray;

    /// <summary>
    /// Number stays 0 for these rows. Every display property checks IsUnallocated before Number, so
    /// a gap never shows as "Partition 0".
    /// </summary>
    public static PartitionRow Unallocated(int disk, long offset, long length, Brush brush) =>
        new()
        {
            DiskNumber = disk, StartOffset = offset, LengthBytes = length,
            TypeName = "Unallocated", IsUnallocated = true, MapBrush = brush,
        };

    // ---------- anything that tells what kind of partition this is ----------

    /// <summary>The partition Windows itself booted from and is running on.
    /// This is the one people least want to point recovery at, and scanning it
    /// from inside Windows is a bad idea — it is open, and Windows keeps
    /// writing to it, which both hides pending deletions and risks glitches.</summary>
    private bool IsWindowsDrive => DriveLetter.Length > 0 &&
        string.Equals(DriveLetter, Environment.GetEnvironmentVariable("SystemDrive"),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each of these three tests matches anywhere in TypeName, ignoring case, so a type name
    /// containing more than one of the words passes more than one test. Every list below checks
    /// them in its own order, and the first test that passes wins.
    /// </summary>
    private bool IsEfi => TypeName.Contains("EFI", StringComparison.OrdinalIgnoreCase);
    private bool IsReserved => TypeName.Contains("reserved", StringComparison.OrdinalIgnoreCase);
    private bool IsRecovery => TypeName.Contains("Recovery", StringComparison.OrdinalIgnoreCase);

    // ---------- the glyph a row shows ----------

    /// <summary>The name of a Material icon for the row.</summary>
    public string Glyph =>
        IsUnallocated ? "CheckboxBlankOutline"
        : IsVolumeSetMember ? "LayersOutline"
        : IsWindowsDrive ? "MicrosoftWindows"
        : IsEfi ? "Chip"
        : IsRecovery ? "Lifebuoy"
        : IsReserved ? "LockOutline"
        : "Harddisk";

    // ---------- what a row shows for each column ----------

    public string NumberText => IsUnallocated ? "—" : Number.ToString();

    public string Name
    {
        get
        {
            // Unallocated is checked before anything else, so an unallocated row never takes the
            // drive letter or type name of another row.
            if (IsUnallocated) return T("Unallocated Space");
            // A drive letter wins over the EFI, Reserved and Recovery names, so a special
            // partition that has been given a letter is shown by its label and letter.
            if (DriveLetter.Length > 0)
                return (string.IsNullOrWhiteSpace(Volume?.Label) ? T("Local Disk") : Volume!.Label)
                       + " (" + DriveLetter + ")";
            if (IsEfi) return T("EFI System Partition");
            if (IsReserved) return T("Microsoft Reserved");
            if (IsRecovery) return T("Recovery Partition");
            return F("Partition {0}", Number);
        }
    }

    /// <summary>
    /// Volume?.FileSystem is used first, and the "FAT32" for an EFI partition is only a fallback
    /// for when the volume supplies no file system. If it does supply one, that value is shown.
    /// </summary>
    public string FileSystemText => IsUnallocated ? "—"
        : Volume?.FileSystem ?? (IsEfi ? "FAT32" : "—");

    /// <summary>The volume's own label, or a name for a well-known partition
    /// that has none.</summary>
    public string LabelText
    {
        get
        {
            if (IsUnallocated) return "—";
            if (!string.IsNullOrWhiteSpace(Volume?.Label)) return Volume!.Label;
            if (IsWindowsDrive) return "Windows";
            if (IsEfi) return T("System");
            if (IsRecovery) return T("Recovery");
            return "—";
        }
    }

    /// <summary>
    /// SizeText is based on LengthBytes, the size of the partition, while the used and free figures
    /// come from the volume's own SizeInBytes. The two sizes need not match.
    /// </summary>
    public string SizeText => DestinationGuard.FormatBytes(LengthBytes);

    // ---------- Used / free ----------

    /// <summary>What is actually on the volume, in bytes.</summary>
    public long? UsedBytes =>
        Volume is { SizeInBytes: > 0 } v && v.FreeBytes is { } free
            ? v.SizeInBytes!.Value - free
            : null;

    /// <summary>
    /// This can have a value while UsedBytes is null: a volume may report FreeBytes without a
    /// positive SizeInBytes. The free column then shows a number while the used column shows a
    /// dash.
    /// </summary>
    public long? FreeBytes => Volume?.FreeBytes;

    /// <summary>
    /// Used and free space only have values when a volume is attached. An unallocated row has no
    /// volume, so it always shows a dash in both columns.
    /// </summary>
    public string UsedText => UsedBytes is { } u ? DestinationGuard.FormatBytes(u) : "—";
    public string FreeText => FreeBytes is { } f ? DestinationGuard.FormatBytes(f) : "—";

    /// <summary>Whether the volume's size and used space are both known.</summary>
    public bool HasUsage => Volume is { SizeInBytes: > 0 } && UsedBytes is not null;

    /// <summary>0 when nothing can be measured, rather than a guess.</summary>
    public double UsedFraction =>
        Volume is { SizeInBytes: > 0 } v && UsedBytes is { } u
            ? Math.Clamp(u / (double)v.SizeInBytes!.Value, 0, 1)
            : 0;

    /// <summary>A number rather than a picture, so it can be sorted on.</summary>
    public double UsedPercentValue => UsedFraction * 100;

    /// <summary>Blank when the volume has no filesystem Windows can measure —
    /// the FAT32 EFI partition, a set member, anything unmounted. Showing "0%"
    /// there would read as an empty disk, which is worse than saying we simply
    /// do not know.</summary>
    public string UsedPercentText => HasUsage ? $"{UsedFraction * 100:0}%" : "—";

    /// <summary>
    /// The figure is rounded to a whole percent. For example, a fraction of 0.125 shows as "13%" if
    /// the rounding goes away from zero, or "12%" if it goes to the even number.
    /// </summary>
    public string UsedDetailText =>
        UsedBytes is { } u
            ? $"{DestinationGuard.FormatBytes(u)} ({UsedFraction * 100:0}%)"
            : T("Not Mounted — Not Reported");

    /// <summary>
    /// The percentage is based on UsedFraction. When UsedBytes is null, UsedFraction is 0, so any
    /// reported free space shows as 100%. For example, 40 GB used of 100 GB gives 60% here.
    /// </summary>
    public string FreeDetailText =>
        FreeBytes is { } f
            ? $"{DestinationGuard.FormatBytes(f)} ({(1 - UsedFraction) * 100:0}%)"
            : T("Not Mounted — Not Reported");

    public string SizeDetailText => F("{0} ({1:N0} Bytes)",
        DestinationGuard.FormatBytes(LengthBytes), LengthBytes);

    public string OffsetText => F("{0:N0} Bytes", StartOffset);

    /// <summary>What a Volume.Status means to someone rather than a number.</summary>
    public string StatusText => T(IsUnallocated ? "Unallocated"
        : IsVolumeSetMember && Volume is null ? "Set Member"
        : Volume is null ? (DriveLetter.Length > 0 ? "Not Accessible" : "No Letter")
        : Volume.Status switch
        {
            VolumeStatus.Mounted => "Healthy",
            VolumeStatus.Raw => "RAW",
            VolumeStatus.Inaccessible => "Not Accessible",
            _ => "Unknown",
        });

    /// <summary>Resource *key*, not a resolved brush — the same row has to show
    /// two different colours depending on which theme is active, and a binding
    /// written this way picks that up on the next theme switch on its own.</summary>
    public string StatusBrushKey =>
        IsUnallocated ? "TextTertiaryBrush"
        : IsVolumeSetMember && Volume is null ? "InfoBrush"
        : Volume is null ? "TextTertiaryBrush"
        : Volume.Status switch
        {
            VolumeStatus.Mounted => "SuccessBrush",
            VolumeStatus.Raw => "DangerBrush",
            VolumeStatus.Inaccessible => "WarningBrush",
            _ => "TextTertiaryBrush",
        };

    // ---------- the disk map ----------

    /// <summary>The short label a block in the disk map shows, with its size.</summary>
    public string MapLabel => IsUnallocated ? F("Unallocated ({0})", SizeText)
        : DriveLetter.Length > 0 ? DriveLetter + " (" + SizeText + ")"
        : IsEfi ? "EFI (" + SizeText + ")"
        : IsRecovery ? F("Recovery ({0})", SizeText)
        : IsReserved ? "MSR (" + SizeText + ")"
        : F("Partition {0} ({1})", Number, SizeText)!;

    /// <summary>Guarded against zero so a 0-byte partition still gets a visible
    /// (if thin) slice instead of collapsing to nothing in the Grid layout.</summary>
    public double MapWeight => Math.Max(LengthBytes, 1);

    // ---------- the Properties dialog ----------

    public string TypeTitle => T(IsUnallocated ? "Unallocated Space"
        : IsVolumeSetMember ? "RAID / Volume Set Member"
        : IsEfi ? "EFI System Partition"
        : IsReserved ? "Microsoft Reserved Partition"
        : IsRecovery ? "Recovery Partition"
        : IsWindowsDrive ? "Windows System Partition"
        : "Data Partition");

    /// <summary>
    /// IsVolumeSetMember is tested before IsWindowsDrive and the others here, so a set member
    /// always gets the set explanation, even when its type name also matches EFI, Recovery or
    /// Reserved.
    /// </summary>
    public string TypeDescription => IsUnallocated
        ? T("Space on the disk that no partition claims. Files from a deleted or lost partition can survive here until something new is written — a Deep Scan of the whole disk searches it.")
        : IsVolumeSetMember
            // {0} is the set's own description, which users cannot change, so
            // it is left out of the translation rather than risk renaming it.
            ? F("{0}. This partition holds part of a volume spread over several disks, not a volume of its own. Scan the assembled set, listed under RAID And Volume Sets on the Recover page, to see its files. Recovered files cannot be saved to any of its member disks.", MemberOf)
        : IsEfi
            ? T("Used for UEFI boot. It holds the boot loaders the firmware starts Windows from, and has no drive letter by design.")
        : IsReserved
            ? T("A small area Windows keeps for its own use on GPT disks. It holds no files and cannot be scanned for any.")
        : IsRecovery
            ? T("Holds the Windows recovery environment. It is hidden and has no drive letter, but it can still be scanned or imaged.")
        : IsWindowsDrive
            ? T("The partition Windows runs from. Scanning it while Windows is running finds far less than scanning it from another computer, because Windows keeps writing to it.")
        : T("A partition that holds files. Scan it to find deleted files, or image it first if the drive is failing.");
}
