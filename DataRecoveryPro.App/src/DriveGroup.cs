using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App;

/// <summary>
/// Drives on the scan step: each physical disk with its partitions nested inside it,
/// a disk image, and a RAID or volume set whose partitions belong to another group.
/// </summary>
public sealed class DriveGroup : ObservableObject
{
    /// <summary>
    /// Segments take these brushes in turn, so the fifth partition reuses the first colour.
    /// </summary>
    private static readonly string[] SegmentBrushes =
        ["PrimaryBrush", "InfoBrush", "PrimaryPressedBrush", "TextSecondaryBrush"];

    public DriveGroup(
        string key,
        PhysicalDisk? disk,
        IReadOnlyList<VolumeChoice> volumes,
        bool isVolumeSets = false)
    {
        Key = key;
        Disk = disk;
        IsVolumeSets = isVolumeSets;
        Details = disk is null ? null : new DiskViewModel(disk);
        // Only the first whole-device entry is used; the rest of the list is expected to hold
        // partitions.
        WholeDisk = volumes.FirstOrDefault(v => v.Target.Kind == ScanTargetKind.WholeDisk);
        var members = new List<VolumeChoice>();
        // Partitions sort by start offset so the bar reads left to right as on the disk; the card
        // sort key breaks ties between entries at the same offset.
        members.AddRange(volumes
            .Where(v => v.Target.Kind != ScanTargetKind.WholeDisk)
            .OrderBy(v => v.Target.StartOffset)
            .ThenBy(v => v.CardSortKey));
        Partitions = new BulkObservableCollection<VolumeChoice>(members);

        // With no disk (images, volume sets) the size is the sum of the partition sizes, with
        // unknown sizes counted as 0.
        long diskBytes = disk?.SizeInBytes
            ?? Partitions.Sum(p => p.Target.SizeInBytes ?? 0);
        var segments = new List<PartitionSegment>();
        long used = 0;
        int brushIndex = 0;
        // A RAID or volume set is not a slice of a disk, so it carries no segments:
        // its specks on the map below would stand for regions that do not exist.
        foreach (var p in Partitions.Where(p => p.Target.SizeInBytes is > 0 && !isVolumeSets))
        {
            // The filter above admits only sizes above zero, so Value is always present here.
            long bytes = p.Target.SizeInBytes!.Value;
            used += bytes;
            segments.Add(new PartitionSegment(
                p, ShortLabel(p), p.SizeText, bytes,
                SegmentBrushes[brushIndex++ % SegmentBrushes.Length], p.CardTitle));
        }
        // Whole-disk row with a filesystem but no table (VHD/IMG): just that filesystem.
        string? flatFilesystem = Partitions.Count == 0 ? WholeDisk?.Target.DeviceFileSystem : null;
        // A whole-disk filesystem is shown only when there are no partitions; its slice fills the
        // bar at the full disk size.
        if (flatFilesystem is not null && diskBytes > 0)
        {
            segments.Add(new PartitionSegment(
                WholeDisk, flatFilesystem, DestinationGuard.FormatBytes(diskBytes), diskBytes,
                "PrimaryBrush",
                Loc.F("{0} — The Whole Disk", flatFilesystem)));
        }
        else if (disk is not null && diskBytes > 0 && diskBytes - used > diskBytes / 100)
        {
            segments.Add(new PartitionSegment(
                null, "Free", DestinationGuard.FormatBytes(diskBytes - used),
                diskBytes - used, "TextTertiaryBrush", "Unallocated Space"));
        }
        Segments = segments;

        if (WholeDisk is not null)
        {
            // The whole-disk row shows the same slices as the group, so both bars always match.
            WholeDisk.ContainedSegments = segments;
            WholeDisk.ContainedSummary = Partitions.Count == 0
                ? flatFilesystem is not null
                    ? Loc.F("{0} On The Whole Disk — No Partition Table", flatFilesystem)
                    : "No Partitions Found — Every Sector Is Searched"
                : Loc.F("Contains: {0}", string.Join(" · ", segments.Select(s => s.Label)));
            WholeDisk.PartitionCountLabel = Partitions.Count == 1
                ? Loc.T("1 Partition")
                : Loc.F("{0} Partitions", Partitions.Count);
            // Partitions are flagged as nested only when a whole-disk row exists to nest under.
            // The last one is marked so the tree connector can end there.
            for (int i = 0; i < Partitions.Count; i++)
            {
                Partitions[i].IsNested = true;
                Partitions[i].IsLastNested = i == Partitions.Count - 1;
            }
        }
    }

    /// <summary>The chip's caption: the drive letter if it has one, else a short type word.</summary>
    private static string ShortLabel(VolumeChoice p)
    {
        // A drive letter takes priority over everything else. Checks run in order, so "exFAT" must
        // be tested before the looser "FAT".
        if (p.DriveLetter.Length != 0) return p.DriveLetter;
        string sub = p.CardSubtitle;
        if (sub.Contains("EFI", StringComparison.OrdinalIgnoreCase)) return "EFI";
        if (sub.Contains("reserved", StringComparison.OrdinalIgnoreCase)) return "MSR";
        if (sub.Contains("recovery", StringComparison.OrdinalIgnoreCase)) return "Recovery";
        if (sub.Contains("NTFS", StringComparison.OrdinalIgnoreCase)) return "NTFS";
        if (sub.Contains("exFAT", StringComparison.OrdinalIgnoreCase)) return "exFAT";
        if (sub.Contains("FAT", StringComparison.OrdinalIgnoreCase)) return "FAT";
        // Anything longer than 8 characters is cut to 7 plus an ellipsis, so the chip stays within
        // 8 characters.
        return sub.Length <= 8 ? sub : sub[..7] + "…";
    }

    public string Key { get; }

    /// <summary>Every location files can be recovered from (the image or the disk), plus each partition.</summary>
    public IReadOnlyList<VolumeChoice> ScanChoices => WholeDisk is null
        ? Partitions
        : [WholeDisk, .. Partitions];

    /// <summary>The whole disk as a scannable target, when the OS reports one.</summary>
    public VolumeChoice? WholeDisk { get; }

    /// <summary>Whether this group's disk itself — a disk image included — can be chosen as the scan target.</summary>
    public bool HasWholeDisk => WholeDisk is not null;

    /// <summary>The disk as slices — partitions, free space, and for disk images their contents.</summary>
    public IReadOnlyList<PartitionSegment> Segments { get; }

    public bool HasSegments => Segments.Count > 0;

    /// <summary>Whether this group holds the volume, so the rows below can say where that partition lives.</summary>
    public bool Contains(VolumeChoice v) => ReferenceEquals(v, WholeDisk) || Partitions.Contains(v);

    // ---- Display ----

    public PhysicalDisk? Disk { get; }
    public DiskViewModel? Details { get; }
    public bool IsImages => Disk is null;
    /// <summary>RAID members or volume sets (LVM logical volumes, Storage Spaces) — several disks acting as one.</summary>
    public bool IsVolumeSets { get; }
    public string DetailSubtitle => Details?.SubtitleText
        ?? (IsVolumeSets
            ? "Assembled read-only, in memory, from their member disks and images"
            : "Disk images opened in this session");
    public bool IsExternal => Details?.IsExternal ?? false;

    /// <summary>
    /// A group without a disk sorts after every numbered disk.
    /// </summary>
    public int DiskNumber => Disk?.Number ?? int.MaxValue;
    public IReadOnlyList<VolumeChoice> Partitions { get; }
    public string Title => Details?.Title ?? (IsVolumeSets ? "RAID And Volume Sets" : "Disk Images");
    public string Subtitle => Details is null
        ? (IsVolumeSets ? Loc.F("{0} Found", Partitions.Count) : Loc.F("{0} Opened", Partitions.Count))
        : $"{Details.CapacityText} · {Details.TypeText}";
    public DriveIconKind IconKind => Details?.IconKind
        ?? (IsVolumeSets ? DriveIconKind.Hdd : DriveIconKind.Image);
    public string PartitionCountText => IsVolumeSets
        ? (Partitions.Count == 1 ? Loc.T("1 Volume Set") : Loc.F("{0} Volume Sets", Partitions.Count))
        : Partitions.Count switch
        {
            0 when !IsImages && WholeDisk?.Target.DeviceFileSystem is { } fs => Loc.F("{0} · No Partition Table", fs),
            0 => Loc.T(IsImages ? "Nothing Opened" : "No Partitions Found"),
            1 => Loc.T(IsImages ? "1 Item" : "1 Partition"),
            var n => Loc.F(IsImages ? "{0} Items" : "{0} Partitions", n)
        };

    /// <summary>"Choose what to scan" with its chevron: the whole disk or one partition.</summary>
    public string ChooseWhatToScanHint =>
        Loc.F("{0} · the entire disk or one partition — pick one, then press Next.", PartitionCountText);

    /// <summary>
    /// For volume sets, "cannot be assembled" outranks "degraded", which applies when any set is
    /// degraded or partial.
    /// </summary>
    public string HealthText => IsVolumeSets
        ? Loc.T(Partitions.Any(p => !p.Target.CanScan) ? "Some Cannot Be Assembled"
            : Partitions.Any(p => p.Target.VolumeSet
                is { IsDegraded: true } or { IsPartial: true }) ? "Some Degraded" : "Assembled")
        : DriveDescription.HealthLabel(Disk, "Image");

    /// <summary>
    /// An empty property name raises change notification for every binding, so all localized texts
    /// are re-read.
    /// </summary>
    public void RefreshLanguage() => Raise(string.Empty);
    public string HealthBrushKey => IsVolumeSets
        ? (Partitions.Any(p => !p.Target.CanScan || p.Target.VolumeSet
            is { IsDegraded: true } or { IsPartial: true }) ? "WarningBrush" : "SuccessBrush")
        : Services.DriveHealthScale.BrushKey(Disk);

    /// <summary>The health tooltip: SMART percentage and indicators, or "Not Checked".</summary>
    public string HealthDetailText => Disk is null ? HealthText : Services.DriveHealthScale.Detail(Disk);

    /// <summary>
    /// Only Caution and Bad count as unhealthy. No disk, or an unknown state, is not flagged.
    /// </summary>
    public bool IsUnhealthy => Disk?.Health is DeviceHealthState.Warning or DeviceHealthState.Critical;

    public override string ToString() => Title;
}
