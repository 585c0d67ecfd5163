namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// One candidate RAID member. Either an open physical drive (the raw disk) or a disk image file.</summary>
public sealed record RaidMemberSource(string Name, int DiskNumber = -1, string ImagePath = "",
    long Length = 0, string? Serial = null)
{
    /// <summary>
    /// Any non-empty ImagePath makes this an image member, so DiskNumber, Serial and Length are
    /// ignored by Identity even when they are set.
    /// </summary>
    public bool IsImage => ImagePath.Length > 0;
    /// <summary>
    /// Part of the image identity, so the same path read with and without this flag gives two
    /// different members rather than one.
    /// </summary>
    public bool SingleFile { get; init; }
    /// <summary>identity suffix describing the sector format the member is read with.</summary>
    public string? SectorFormat { get; init; }

    /// <summary>The dedup identity: serial plus size for a physical drive that reports a serial;
    /// disk number plus size for a drive without one; the normalized image path plus the single-file
    /// flag for an image. The sector format, when set, is appended to each.</summary>
    internal string Identity => (IsImage
        ? "image:" + Path.GetFullPath(ImagePath).ToLowerInvariant() + (SingleFile ? "|file" : "")
        : (Serial is { Length: > 0 }
            ? "disk-serial:" + Serial.Trim() + ":" + Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "disk:" + DiskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
              + ":" + Length.ToString(System.Globalization.CultureInfo.InvariantCulture))) + (SectorFormat is not null ? "|sectors:" + SectorFormat : "");
}
