namespace DataRecoveryPro.Core.Encryption;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Disks that are encrypted by a commercial encryption product and its
/// start-up program — PGP Whole Disk Encryption, McAfee Endpoint
/// Encryption, Symantec Endpoint Encryption, Sophos SafeGuard, Check Point
/// and WinMagic SecureDoc.
///
/// Each is recognised by the marker text its start-up loader leaves in the
/// first sector.  Naming the product tells the user which software, or which
/// IT department, holds the way to unlock the drive.
///
/// Recognising a disk is not the same as being able to open it: what is
/// gained here is the product's name.
/// </summary>
public static class EnterpriseEncryption
{
    /// <summary>
    /// What to do now, for the `Details` column — including what stops
    /// us going further.
    /// </summary>
    public const string Detail =
        "Encrypted by enterprise full-disk encryption software, named by the marker its "
        + "start-up loader leaves on the disk. DRE Pro cannot decrypt it. Unlock or decrypt "
        + "it with that software on the computer it came from, or ask the organisation's IT "
        + "department for its recovery media or recovery key, then scan the decrypted drive.";

    /// <summary>The product, or null.  Looks at a LOGICAL DRIVE's first sector.</summary>
    public static string? FromVolumeStart(ReadOnlySpan<byte> sector) => Find(sector, VolumeMarkers);

    /// <summary>The product, or null.  Looks at the DISK's sector 0.</summary>
    /// <remarks>
    /// The disk and volume markers are kept in separate tables, so a marker
    /// is only matched against the kind of sector it belongs to.
    /// </remarks>
    public static string? FromDiskStart(ReadOnlySpan<byte> sector) => Find(sector, DiskMarkers);

    /// <summary>Every product this file recognises, for tests.</summary>
    public static IEnumerable<string> Products =>
        DiskMarkers.Concat(VolumeMarkers).Select(m => m.Product).Distinct();

    private static string? Find(ReadOnlySpan<byte> sector, Marker[] markers)
    {
        // Anything shorter than a full 512-byte sector is treated as unrecognised, so every slice
        // below stays inside the buffer.
        if (sector.Length < 512) return null;
        ReadOnlySpan<byte> s = sector[..512];

        // Markers are tried in table order, and the first match wins. A sector carrying two
        // markers reports the earlier product.
        foreach (var marker in markers)
        {
            // The marker text is encoded on each call, so an ASCII marker of 8 bytes is compared
            // as exactly 8 bytes.
            var text = Encoding.ASCII.GetBytes(marker.Text);
            // The fixed-offset test runs first. The Anywhere search only covers bytes 0 to 445,
            // the boot code before the partition table at 446. That keeps it from matching on
            // partition entries or the signature.
            if (s.Slice(marker.Offset, text.Length).SequenceEqual(text) ||
                (marker.Anywhere && s[..446].IndexOf(text) >= 0))
                return marker.Product;
        }
        // No marker matched, so the sector is taken as not from a recognised product rather than
        // as proof it is unencrypted.
        return null;
    }

    // Product names are exactly what the vendors call them, so the Details
    // column reads the same as the installer.
    //
    // A marker is matched at its offset; one marked `Anywhere` is also
    // matched anywhere in the first 446 bytes of the sector (the boot code).
    private static readonly Marker[] DiskMarkers =
    [
        new("PGP Whole Disk Encryption", "PGPGUARD", Offset: 3, Anywhere: true),
        new("McAfee Endpoint Encryption", "SafeBoot", Offset: 3, Anywhere: true),
        new("Sophos SafeGuard Enterprise", "SGM400:", 119, Anywhere: true),
        new("Sophos SafeGuard Easy", "SGE400:", 144, Anywhere: true),
        new("Symantec Endpoint Encryption", "PCGM", 6, Anywhere: false),
        new("WinMagic SecureDoc", "WMSD", 246, Anywhere: false),
    ];

    /// <summary>
    /// Kept apart from the disk markers, so "Protect" at offset 90 is only matched against a
    /// volume's first sector.
    /// </summary>
    private static readonly Marker[] VolumeMarkers =
    [
        new("Check Point Full Disk Encryption", "Protect", 90, Anywhere: false),
    ];

    private sealed record Marker(string Product, string Text, int Offset, bool Anywhere);
}
