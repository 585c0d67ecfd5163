/*
 * Holds plain data records for volume recovery: a RAID definition chosen as a scan source with an
 * optional start offset and length, and a multi-disk volume set detected across devices together
 * with its members and reason lists. VolumeSetInfo carries its members as VolumeSetMember entries
 * and turns its enum, count and flag fields into display strings through computed properties. The
 * text properties read only the record's own values, so they need no call order.
 */
using System.Collections.Generic;
using DataRecoveryPro.Core.Devices.Volumes;

namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// A RAID volume definition used as a scan source, optionally limited to a byte range.
/// </summary>
public sealed record RaidScanSource(
    RaidDefinition Definition,
    long StartOffset = 0,
    long LengthBytes = 0);

/// <summary>
/// A multi-disk volume (RAID, LVM, dynamic disk, storage pool) detected across its member devices.
/// </summary>
public sealed record VolumeSetInfo(
    VolumeTechnology        Technology,
    VolumeLayout            Layout,
    string?                 Name,
    int                     MembersFound,
    int                     MembersNeeded,
    bool                    IsDegraded,
    bool                    CanAssemble,
    IReadOnlyList<VolumeSetMember> Members,
    IReadOnlyList<string>   ConfidenceReasons,
    IReadOnlyList<string>   Holds,
    IReadOnlyList<string>   Devices,
    bool                    IsPartial       = false,
    double                  PresentFraction = 1.0)
{
    /// <summary>
    /// Technologies without a case here show their enum member name.
    /// </summary>
    public string TechnologyText => Technology switch
    {
        VolumeTechnology.LinuxMdRaid      => "Linux RAID (md)",
        VolumeTechnology.LinuxLvm         => "Linux LVM",
        VolumeTechnology.DynamicDisk      => "Windows Dynamic Disk",
        VolumeTechnology.StorageSpaces    => "Storage Spaces",
        VolumeTechnology.Configured       => "Configured RAID",
        VolumeTechnology.Btrfs            => "Btrfs (Multi-Device)",
        VolumeTechnology.Zfs              => "ZFS (Multi-Disk Pool)",
        VolumeTechnology.HardwareRaid     => "Hardware RAID (DDF)",
        VolumeTechnology.IntelRst         => "Intel RST RAID",
        _                                 => Technology.ToString()
    };

    /// <summary>
    /// Unlike TechnologyText, layouts without a case here show "Other" rather than the enum name.
    /// </summary>
    public string LayoutText => Layout switch
    {
        VolumeLayout.Simple   => "Simple",
        VolumeLayout.Spanned  => "Spanned",
        VolumeLayout.Striped  => "Striped (RAID-0)",
        VolumeLayout.Mirrored => "Mirrored (RAID-1)",
        VolumeLayout.Raid5    => "RAID-5",
        VolumeLayout.Raid6    => "RAID-6",
        VolumeLayout.Raid10   => "RAID-10",
        VolumeLayout.Raid1E   => "RAID-1E",
        VolumeLayout.Raid5E   => "RAID-5E",
        VolumeLayout.Raid5EE  => "RAID-5EE",
        VolumeLayout.Raid50   => "RAID-50",
        VolumeLayout.Raid60   => "RAID-60",
        VolumeLayout.Linear   => "Linear",
        VolumeLayout.Thin     => "Thin",
        VolumeLayout.Snapshot => "Snapshot",
        _                     => "Other"
    };

    /// <summary>
    /// With a known total, 3 found of 4 reads "3 Of 4 Members Found". When MembersNeeded is zero or
    /// below, only the count shows, singular for exactly one: "1 Member Found", "2 Members Found".
    /// </summary>
    public string MembersText => MembersNeeded > 0
        ? $"{MembersFound} Of {MembersNeeded} Members Found"
        : $"{MembersFound} Member{(MembersFound == 1 ? string.Empty : "s")} Found";

    public string StateText
    {
        get
        {
            // The checks run in order of precedence. An unassemblable set reads "Cannot Be
            // Assembled" whatever its other flags, and a partial set reads "Partial" even if it is
            // also degraded.
            if (!CanAssemble) return "Cannot Be Assembled";
            if (IsPartial)    return "Partial";
            return IsDegraded ? "Degraded" : "Complete";
        }
    }
}

/// <summary>
/// One entry in VolumeSetInfo.Members, holding plain values with a free-text role.
/// </summary>
public sealed record VolumeSetMember(
    string Device,
    int    DiskNumber,
    long   Offset,
    long   Length,
    string Role);
