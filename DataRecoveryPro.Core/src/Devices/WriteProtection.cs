using System.Collections.Generic;
using System.Linq;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices;

/// <summary>A volume on a disk, by its path and name.</summary>
public sealed record DiskVolume(string Path, string Name);

/// <summary>One disk's block state, as the disk itself and as the volumes on it report it.</summary>
public sealed record WriteBlockState(
    int DiskNumber,
    bool? Attribute,
    bool? Writable,
    IReadOnlyList<VolumeBlockState> Volumes)
{
    /// <summary>The two answers combined into one the operator can be shown.</summary>
    public WriteBlockStatus Status
    {
        get
        {
            // With the attribute unread, nothing about the block can be claimed.
            if (Attribute is null)
                return WriteBlockStatus.Unknown;
            if (Attribute == false)
                return WriteBlockStatus.Off;

            // A disk with no volume of its own is protected by the same attribute; where
            // volumes were read, none may report itself writable.
            if (Writable == false && Volumes.All(v => v.ReadOnly != false))
                return WriteBlockStatus.On;

            // The attribute is set, but the disk's writability is unknown or some volume reports
            // itself writable.
            return WriteBlockStatus.NotConfirmed;
        }
    }

    /// <summary>Whether the drive itself refuses writes with the attribute off, as a memory card's
    /// lock switch makes it do; an acquisition can rely on that.</summary>
    public bool ProtectedByTheDrive => Attribute == false && Writable == false;
}

/// <summary>
/// ReadOnly is null when a volume's state could not be read; Status does not count that against On.
/// </summary>
public sealed record VolumeBlockState(string Name, bool? ReadOnly);
