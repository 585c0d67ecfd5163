using System;
using System.Linq;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>
/// Blanks the identifying fields inside the sector samples before they are sent.
///
/// <para>Disk signatures, volume serial numbers, UUIDs, labels and mount paths are of no
/// diagnostic value, so they leave this computer as zeros. Redaction only ever changes a value
/// that looks real: a field that is already all zeroes is left alone and not counted.</para>
/// </summary>
public static class SampleRedactor
{
    public const string Note = "Identifiers inside the samples (disk signatures, volume serial numbers and UUIDs, labels and mount paths) were blanked before sending.";

    private struct Redactor { public long relative; public byte[] data; public int n; }

    /// <summary>
    /// Blanks identifying fields in <paramref name="data"/>, which is the bytes of a sample whose
    /// first byte sits at absolute disk offset <paramref name="relative"/>. Returns the number of
    /// fields blanked.
    /// </summary>
    public static int Redact(byte[] data, long relative)
    {
        // The fields are filled by an initializer and n starts at 0; ClearIf takes the struct by
        // ref so that its count is kept.
        var r = new Redactor { relative = relative, data = data };

        // MBR: disk signature, unless the first sector is a volume boot sector.
        if (r.Is(510, [0x55, 0xAA]))
        {
            // Offset 510 ends both an MBR and a boot sector, so the filesystem names decide it: in
            // a volume boot sector, offset 440 is not a disk signature.
            if (!r.Is(3, "NTFS"u8) && !r.Is(3, "EXFAT"u8) && !r.Is(82, "FAT32"u8) && !r.Is(54, "FAT"u8))
                r.ClearIf(440, 4); // disk signature
        }
        // GPT: header disk GUID, for 512-byte and 4K sectors.
        foreach (var sector in new long[] { 512, 4096 })
            if (r.Is(sector, "EFI PART"u8)) { r.ClearIf(sector + 56, 16); }
        // GPT partition entries at LBA 2 (1024 for 512-byte sectors, 8192 for 4K).
        foreach (var table in new long[] { 1024, 8192 })
            for (var p = table; p + 128 <= r.relative + r.data.Length && p < table + 128 * 128; p += 128)
            {
                // Entries that start before the sample are skipped; entries whose first 16 bytes
                // are zero are unused and skipped.
                var q = p - r.relative;
                if (q < 0 || data.AsSpan((int)q, 16).IndexOfAnyExcept((byte)0) < 0) continue;
                // Without a GPT header or a table-aligned start, the bytes at 1024 or 8192 may be
                // other data, so the scan stops.
                if (!LooksLikeGptHeaderBefore(r.data, r.relative, table)) break;
                r.ClearIf(p + 16, 16);  // unique partition GUID
                r.ClearIf(p + 56, 72);  // partition name
            }

        // Volume boot sectors.
        if (r.Is(3, "NTFS    "u8))
            r.ClearIf(72, 8); // volume serial number
        // Each field is matched at its own offset, so one sample can hold several structures and
        // have each of them redacted.
        if (r.Is(3, "EXFAT   "u8))
            r.ClearIf(100, 4); // volume serial number
        if (r.Is(82, "FAT32"u8)) { r.ClearIf(67, 4); r.ClearIf(71, 11); } // BS_VolID, BS_VolLab
        else if (r.Is(54, "FAT1"u8)) { r.ClearIf(39, 4); r.ClearIf(43, 11); } // FAT12/16 BS_VolID, BS_VolLab
        if (r.Is(3, "-FVE-FS-"u8))
            r.ClearIf(160, 16); // full-volume-encryption identifier

        // Filesystem superblocks.
        if (r.Is(1080, [0x53, 0xEF])) // ext2/3/4 superblock: FS UUID, volume name, last mount path
        { r.ClearIf(1128, 16); r.ClearIf(1144, 16); r.ClearIf(1160, 64); }
        // Offsets are absolute disk positions; a sample that does not cover a superblock leaves it
        // untouched.
        if (r.Is(0, "XFSB"u8)) // XFS: FS UUID and volume label
        { r.ClearIf(32, 16); r.ClearIf(108, 12); }
        if (r.Is(65600, "_BHRfS_M"u8)) // btrfs superblock: FSID, device UUID, label
        { r.ClearIf(65568, 16); r.ClearIf(65803, 16); r.ClearIf(65835, 256); }
        if (r.Is(32, "NXSB"u8)) // APFS container superblock: container UUID
            r.ClearIf(72, 16);
        foreach (var nx in new long[] { 0, 4096 })
            if (r.Is(nx, [0xFC, 0x4E, 0x2B, 0xA9]))
            { r.ClearIf(nx + 16, 16); r.ClearIf(nx + 32, 32); r.ClearIf(nx + 168, 16); }

        // Volume managers.
        if (r.Is(0, [0x4C, 0x55, 0x4B, 0x53, 0xBA, 0xBE])) // LUKS header: volume UUID
            r.ClearIf(168, 40);
        if (r.Is(512, "LABELONE"u8)) // LVM2 physical volume: PV UUID
            r.ClearIf(544, 32);

        // Only fields with a non-zero byte are counted; a field cut short at the sample's end is
        // still counted once.
        return r.n;
    }

    // True when the sample starts at a partition table, or holds the GPT header that precedes
    // the table (at 512 for 512-byte sectors, at 4096 for 4K sectors).
    private static bool LooksLikeGptHeaderBefore(byte[] data, long relative, long table)
    {
        // A sample that starts at 1024 or 8192 is accepted for either table size.
        if (relative == table || relative == 1024 || relative == 8192) return true;
        // Where the header would sit inside the sample: at 512 for the 1024 table and 4096 for the
        // 8192 table, e.g. a sample at 0 gives hdr = 512.
        var hdr = (table == 1024 ? 512 : 4096) - relative;
        return hdr >= 0 && hdr + 8 <= data.Length && data.AsSpan((int)hdr, 8).SequenceEqual("EFI PART"u8);
    }

    /// <summary>
    /// Compares a magic at an absolute offset; false when any part of it falls outside the sample.
    /// </summary>
    private static bool Is(this Redactor r, long at, ReadOnlySpan<byte> magic)
    {
        var i = at - r.relative;
        return i >= 0 && i + magic.Length <= r.data.Length && r.data.AsSpan((int)i, magic.Length).SequenceEqual(magic);
    }

    private static void ClearIf(this ref Redactor r, long at, int length)
    {
        var i = at - r.relative;
        // A field that starts outside the sample is skipped; one that runs past the end is cleared
        // only up to the end.
        if (i < 0 || i >= r.data.Length) return;
        var span = r.data.AsSpan((int)i, (int)Math.Min(length, r.data.Length - i));
        // Fields that are already all zeros are neither cleared nor counted.
        if (span.IndexOfAnyExcept((byte)0) < 0) return; // already empty; nothing identifying there
        span.Clear();
        r.n++;
    }
}
