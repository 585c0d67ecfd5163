/*
 * Works out what kind of volume a sector reader holds and returns a VolumeIdentity with its name,
 * whether it can be read, its declared length, a label and a detail message. Identify reads up to
 * the first 4096 bytes once. It then tries recorder layouts, encryption signatures and file system
 * signatures in a fixed order, and the first match returns. For several formats, a matching
 * signature whose reader fails still returns a recognised-but-unreadable identity, which ends the
 * search; others fall through to later checks. The helpers below decode APFS object maps, older
 * Linux superblocks, byte entropy and on-disk strings for Identify and for other callers in the
 * assembly.
 */
using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Organizing.Cctv;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// Identifies a volume from the reader alone.
/// </summary>
public static class VolumeProbe
{
    // The entropy of random data, uniform over 256 byte values, is 8 bits.
    private const double RandomEntropyBits = 7.95;

    /// <summary>
    /// Bit 0 of an APFS volume superblock's flags word. The Apfs method counts a volume as
    /// encrypted when this bit is clear.
    /// </summary>
    private const uint ApfsUnencrypted = 1;

    /// <summary>What DRE Pro says about an Apple Core Storage volume, encrypted or not.</summary>
    public const string CoreStorageDetail = "An Apple Core Storage volume (FileVault 2 on a Mac from before APFS). DRE Pro reads its logical volume and, when it is encrypted, unlocks it with a user's password or the recovery key, without changing it.";
    /// <summary>What DRE Pro says of an APFS container with FileVault on but not yet unlocked.</summary>
    public const string ApfsEncryptedDetail = "An Apple File System container with a volume encrypted by FileVault. DRE Pro can unlock it with its password or its recovery key, and reads it decrypted without changing it. (The internal drive of a Mac with a T2 chip or Apple silicon is encrypted in hardware and opens only in that Mac.)";
    /// <summary>What DRE Pro says of an encrypted APFS volume once it has been unlocked in this session.</summary>
    public const string ApfsUnlockedDetail = "An Apple File System volume encrypted by FileVault, unlocked by DRE Pro for this session. It is read decrypted, without changing it.";

    /// <summary>
    /// Compared with the 16 bytes at offset 424 of the first sector to recognise
    /// EncryptionScheme.BitLockerToGo.
    /// </summary>
    private static readonly Guid BitLockerToGoGuid = new("4967d63b-2e29-4ad8-8399-f6a339e3d001");

    /// <summary>
    /// Identifies the volume at the start of the reader. A damaged volume is
    /// reported as recognised but not readable, with the reason.
    /// </summary>
    public static VolumeIdentity Identify(ISectorReader reader)
    {
        // A null reader throws at once. Any other reader is probed, and a short read only narrows
        // what can be matched.
        ArgumentNullException.ThrowIfNull(reader);

        // Asks for 4096 bytes, but the read may return fewer. Later checks test head.Length before
        // indexing into it.
        var head = reader.Read(0, 4096);
        // With less than one 512-byte sector nothing can be told, so the result is Unrecognised
        // with a reason rather than a guess.
        if (head.Length < 512)
        {
            return VolumeIdentity.Unrecognised with { Detail = "The first sector could not be read." };
        }

        // A Dahua recorder's disk has no file system of its own at its start,
        // so it is tried first.
        var dahua = DhfsVolume.TryOpen(reader);
        // A non-null DhfsVolume ends the search even if the first sector also looks like an MBR or
        // a file system, because it is tried before everything else.
        if (dahua != null)
        {
            // Plural suffix for the area count. Exactly one area gives "area", and zero or two or
            // more give "areas".
            var noun = dahua.Areas.Count == 1 ? "" : "s";
            // Added only when DhfsVolume found the first sector replaced but could still place its
            // areas from the recorder's own table.
            var header = dahua.HeaderOverwritten
                ? " The first sector has been overwritten (a Windows MBR); the recorder's partition table still places its areas."
                : "";
            // Describes a short image. For example, with two of five table areas reached,
            // declaring 1,000 and 2,000 clusters, and 2,500 clusters actually present, the text
            // says 2,500 of the 3,000 clusters and 2 of the 5 areas.
            var truncation = dahua.Truncated
                ? $" It ends before the disk did: {dahua.ClusterCount:N0} of the {dahua.Areas.Sum(a => a.DeclaredClusters):N0} clusters of the areas it reaches are in it, and {dahua.Areas.Count} of the {dahua.TableAreas} areas."
                : "";
            return new VolumeIdentity
            {
                FileSystem = dahua.Kind,
                Readable = true,
                DeclaredLength = dahua.DeclaredLength,
                Detail = $"A Dahua recorder's disk: {dahua.Areas.Count} area{noun}, {dahua.ClusterCount:N0} clusters of {FormatSize(dahua.ClusterSize)}. "
                    + "Its recordings are rebuilt from the clusters and listed by channel and day." + header + truncation
            };
        }

        // A Hikvision recorder's disk is a block index (a HIKBTREE) and then
        // its video, with no partition table at all. Only when the index
        // parses is this said to be a recorder's disk: a region that happens
        // to look like one but is not must fall through.
        if (HikvisionVolume.TryOpen(reader) is not null)
        {
            // The block index must parse as well as the header, so a region that only resembles a
            // recorder disk falls through to the encryption and file system checks.
            var index = HikvisionIndex.Open(reader);
            if (index is not null)
            {
                // DeclaredLength uses the reader's own length when it reports one above zero.
                // Otherwise it is the video start plus count × block size; for example 1 MB + 10 ×
                // 256 MB = 2,685,403,136 bytes.
                return new VolumeIdentity
                {
                    FileSystem = "Hikvision",
                    Readable = true,
                    DeclaredLength = reader.Length > 0 ? reader.Length
                        : index.VideoStart + index.Count * index.BlockSize,
                    Detail = $"A Hikvision recorder's disk: {index.Count:N0} blocks of {FormatSize(index.BlockSize)}, read through its own index (HIKBTREE). "
                        + "Each block of a camera's footage is listed by channel and day."
                };
            }
        }

        // No unlocking key is needed to tell an encrypted volume apart from
        // an ordinary file system, which is all this is for.
        var encrypted = Encryption(head);
        // Encryption signatures come before any file system check. An encrypted volume whose first
        // sector carries one of them returns here, and no file system reader ever sees its
        // ciphertext.
        if (encrypted is not null)
        {
            return encrypted;
        }

        // The OEM name field is 8 bytes at offset 3, padded with spaces. Ascii yields "" on a
        // short buffer, so the comparison fails instead of throwing.
        if (Ascii(head, 3, 8) == "NTFS    ")
        {
            // When NtfsVolume cannot open the volume, the damaged result below is returned. An
            // NTFS-named boot sector therefore never reaches the FAT or later checks.
            var ntfs = NtfsVolume.TryOpen(reader);
            if (ntfs != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = "NTFS",
                    Readable = true,
                    DeclaredLength = ntfs.TotalSectors * ntfs.BytesPerSector,
                    Detail = $"MFT: {ntfs.RecordCount:N0} records · {FormatSize(ntfs.ClusterSize)} clusters"
                };
            }
            // Identifies as NTFS but its bookkeeping did not check out:
            // still named, so a message can say what it got.
            return new VolumeIdentity { FileSystem = "NTFS (Damaged)",
                Detail = "The boot sector names NTFS, but its master file table could not be located. A Deep Scan searches the sectors instead." };
        }

        // Unlike NTFS, an exFAT name whose volume will not open falls through to the FAT attempt
        // and the checks after it.
        if (Ascii(head, 3, 8) == "EXFAT   ")
        {
            var exfat = ExFatVolume.TryOpen(reader);
            if (exfat != null)
            {
                // For example, a VolumeLength of 1,000,000 sectors at 512 bytes per sector gives a
                // DeclaredLength of 512,000,000 bytes. The read needs head to be at least 80
                // bytes, which the 512-byte check above guarantees.
                return new VolumeIdentity
                {
                    FileSystem = "exFAT",
                    Readable = true,
                    // VolumeLength is a 64-bit sector count at offset 72.
                    DeclaredLength = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(72)) * exfat.BytesPerSector,
                    Detail = $"{exfat.ClusterCount:N0} clusters of {FormatSize(exfat.ClusterSize)}"
                };
            }
        }

        // FAT has no fixed signature check here. FatVolume.TryOpen decides on its own, and null
        // moves on to ReFS.
        var fat = FatVolume.TryOpen(reader);
        if (fat != null)
        {
            return new VolumeIdentity
            {
                FileSystem = fat.Kind.ToString().ToUpperInvariant(),
                Readable = true,
                Label = fat.Label,
                DeclaredLength = fat.TotalSectors * fat.BytesPerSector,
                Detail = FormatSize(fat.ClusterSize) + " clusters"
            };
        }

        // A boot sector naming ReFS at offset 3 returns in both branches. When the reader fails,
        // RefsVolume.NotReadReason explains why, using the same head buffer.
        if (Ascii(head, 3, 4) == "ReFS")
        {
            var refs = RefsVolume.TryOpen(reader);
            if (refs == null)
            {
                return Recognised("ReFS", RefsVolume.NotReadReason(head));
            }
            return new VolumeIdentity
            {
                FileSystem = "ReFS",
                Readable = true,
                Label = refs.Label,
                DeclaredLength = refs.DeclaredLength,
                Detail = refs.Detail
            };
        }

        // The XFS superblock magic is at byte 0. A failed open falls to the next check, which
        // names the volume XFS without reading it.
        if (Ascii(head, 0, 4) == "XFSB")
        {
            // XFS, big-endian on disk, from its superblock.
            var xfs = XfsVolume.TryOpen(reader);
            if (xfs != null)
            {
                // The length is the superblock's block count × block size.
                return new VolumeIdentity
                {
                    FileSystem = xfs.Kind,
                    Readable = true,
                    Label = xfs.Label,
                    DeclaredLength = xfs.BlockCount * xfs.BlockSize,
                    Detail = $"XFS v{xfs.Version} · {xfs.InodeCount:N0} inodes · {FormatSize(xfs.BlockSize)} blocks in {xfs.AgCount:N0} allocation groups"
                };
            }
        }

        // A volume whose superblock names XFS but could not be read is
        // still named for it.
        if (Ascii(head, 0, 4) == "XFSB")
        {
            // Reached only when the XFSB magic matched but XfsVolume.TryOpen returned null.
            return Recognised("XFS", "It is recognised, but its records are not read by this version.");
        }

        // APFS volumes live in a container that begins with the NXSB header.
        // Its magic is at offset 32 of the header, in block zero.
        var apfs = Apfs(reader, head);
        // Apfs returns null only when there is no NXSB magic. A damaged, encrypted or unreadable
        // container still returns here.
        if (apfs is not null)
        {
            return apfs;
        }

        // The ext, HFS and F2FS checks need bytes past 1024. head is reused when it already holds
        // 2048 bytes; otherwise the first 2048 are read again. That read may still be short, so
        // each check tests want.Length.
        var want = head.Length >= 2048 ? head : reader.Read(0, 2048);

        // EROFS, a read-only file system.
        if (EroFsVolume.HasMagic(reader))
        {
            // EroFsVolume.HasMagic gates this block. Once the magic matches, the volume is named
            // EROFS whether or not it opens.
            var erofs = EroFsVolume.TryOpen(reader);
            if (erofs != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = erofs.Kind,
                    Readable = true,
                    Label = erofs.Label,
                    DeclaredLength = erofs.DeclaredLength,
                    Detail = $"Read-only file system · {erofs.InodeCount:N0} inodes · {FormatSize(erofs.BlockSize)} blocks"
                };
            }
            // EroFsVolume.Unsupported may give a specific reason. When it returns null, the
            // generic message is used.
            return Recognised("EROFS", EroFsVolume.Unsupported(reader)
                ?? "EROFS. It is recognised, but its root folder could not be read; a Deep Scan finds its files by content.");
        }

        // ext has no leading signature: its magic is 56 bytes into the
        // superblock, and the superblock is 1 KB in. A volume whose magic is
        // wrong is not an ext volume.
        if (want.Length >= 1024 + 116 && want[1024 + 56] == 0x53 && want[1024 + 57] == 0xEF)
        {
            // The ext magic 0xEF53 is stored little-endian at superblock offset 56, hence 0x53
            // then 0xEF. The 1140-byte minimum covers the feature words read further on.
            var ext = ExtVolume.TryOpen(reader);
            if (ext != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = ext.Kind,
                    Readable = true,
                    Label = ext.Label,
                    DeclaredLength = ext.BlockCount * ext.BlockSize,
                    Detail = ext.UsesFileEncryption
                        ? "This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual."
                        : $"{ext.InodeCount:N0} inodes · {FormatSize(ext.BlockSize)} blocks"
                };
            }
        }

        // The same test as above, reached only when ExtVolume.TryOpen returned null. The volume is
        // then named from its superblock instead of falling through.
        if (want.Length >= 1024 + 116 && want[1024 + 56] == 0x53 && want[1024 + 57] == 0xEF)
        {
            // It has the magic but the geometry around it would not open it.
            // Naming ext2/3/4 from the superblock's own flags tells the person
            // which.
            var incompat = BinaryPrimitives.ReadUInt32LittleEndian(want.AsSpan(1024 + 96));
            var compat = BinaryPrimitives.ReadUInt32LittleEndian(want.AsSpan(1024 + 92));
            // Incompatible bit 0x40 (extents) or 0x80 (64-bit) means ext4. Otherwise compatible
            // bit 0x4 (journal) means ext3, and neither means ext2.
            var name = (incompat & 0x40) != 0 || (incompat & 0x80) != 0
                ? "ext4"
                : (compat & 0x4) != 0 ? "ext3" : "ext2";
            // Only the low 32-bit block count at offset 4 is read, so a 64-bit ext4 count is not
            // combined with its high half here.
            var declaredBlocks = BinaryPrimitives.ReadUInt32LittleEndian(want.AsSpan(1024 + 4));
            // The block size is 1024 << this value. A stored value of 2^31 or more becomes
            // negative after the int cast and is rejected by the range test below.
            var logBlockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(want.AsSpan(1024 + 24));
            // The volume name is 16 bytes at superblock offset 120. It is read only when the
            // buffer reaches offset 1160; otherwise the label stays null.
            var label = want.Length >= 1024 + 136 ? NullTerminated(want, 1024 + 120, 16) : null;
            return Recognised(name, "A Linux file system. It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.")
                with
                {
                    // The length is blocks << (10 + log). For example, 262,144 blocks with log 2
                    // shift by 12 to give 1,073,741,824 bytes. A log outside 0 to 6 leaves the
                    // length null.
                    Label = label,
                    // A block size past 64 KB (a log of 6) is not believed.
                    DeclaredLength = logBlockSize is < 0 or > 6 ? null : (long)declaredBlocks << (10 + logBlockSize)
                };
        }

        // HFS+ (and HFSX) keeps its volume header 1 KB in. An HFS+ volume
        // inside an HFS wrapper starts with the wrapper's BD signature, so
        // that is tried here too.
        var hfsHeader = want.Length >= 1024 + 4
            && ((want[1024] == 'H' && (want[1025] == '+' || want[1025] == 'X'))
                || (want[1024] == 'B' && want[1025] == 'D'));
        // True for "H+" or "HX" at offset 1024, or for the "BD" wrapper signature. In every case
        // HfsPlusVolume.TryOpen is tried first.
        if (hfsHeader)
        {
            var plus = HfsPlusVolume.TryOpen(reader);
            if (plus != null)
            {
                // VolumeOffset is non-zero when the HFS+ volume sits inside a wrapper, so it is
                // added to the length. The long cast makes the block multiplication 64-bit.
                return new VolumeIdentity
                {
                    FileSystem = plus.Kind,
                    Readable = true,
                    DeclaredLength = plus.VolumeOffset + (long)plus.TotalBlocks * plus.BlockSize,
                    Detail = $"Catalog: {plus.FileCount:N0} files, {plus.FolderCount:N0} folders · {FormatSize(plus.BlockSize)} blocks"
                        + (plus.VolumeOffset > 0 ? " · Inside An HFS Wrapper" : "")
                };
            }
        }

        // Classic HFS (Mac OS Standard): the BD signature alone is not
        // enough, so its master directory block is checked too.
        if (want.Length >= 1024 + 4 && want[1024] == 'B' && want[1025] == 'D' && HfsVolume.HasMdb(reader))
        {
            // Reached for a "BD" signature only when HFS+ did not open and HfsVolume.HasMdb
            // confirmed the master directory block. A failed open then returns the classic HFS
            // name.
            var classic = HfsVolume.TryOpen(reader);
            if (classic == null)
            {
                return Recognised(
                    "HFS",
                    "Mac OS Standard. It is recognised, but its catalog could not be read; a Deep Scan finds its files by content.");
            }
            return new VolumeIdentity
            {
                FileSystem = classic.Kind,
                Readable = true,
                Label = classic.Label,
                DeclaredLength = classic.DeclaredLength,
                Detail = $"Classic Mac OS · {classic.FileCount:N0} files, {classic.FolderCount:N0} folders · {FormatSize(classic.BlockSize)} blocks"
            };
        }

        // Reached only when "H+" or "HX" is present and HfsPlusVolume.TryOpen failed. The
        // signature's second byte picks the name.
        if (want.Length >= 1024 + 4 && want[1024] == 'H' && (want[1025] == '+' || want[1025] == 'X'))
        {
            // A volume that names itself HFS+ or HFSX but whose header could
            // not be followed to its catalog is still named for what it says.
            return Recognised(
                want[1025] == 'X' ? "HFSX" : "HFS+",
                "Mac OS Extended. It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.");
        }

        // SquashFS, a read-only compressed file system.
        if (SquashFsVolume.HasMagic(reader))
        {
            // Like EROFS, a matching SquashFS magic returns either an open volume or a recognised
            // one, never falling through.
            var squash = SquashFsVolume.TryOpen(reader);
            if (squash != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = squash.Kind,
                    Readable = true,
                    DeclaredLength = squash.DeclaredLength,
                    Detail = $"Read-only compressed file system · {squash.InodeCount:N0} entries · {FormatSize(squash.BlockSize)} blocks"
                };
            }
            return Recognised("SquashFS", SquashFsVolume.Unsupported(reader)
                ?? "SquashFS. It is recognised, but its tables could not be read; a Deep Scan finds its files by content.");
        }

        // UDF, the format of video and data DVDs and Blu-rays. Tried before
        // the ISO 9660 reading that its discs also carry.
        {
            // The bare block scopes udfImage. UDF goes before ISO 9660 so that a disc carrying
            // both structures is reported as UDF.
            var udfImage = UdfVolume.TryOpen(reader);
            if (udfImage != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = udfImage.Kind,
                    Readable = true,
                    Label = udfImage.Label,
                    DeclaredLength = udfImage.DeclaredLength,
                    Detail = $"{FormatSize(udfImage.BlockSize)} blocks"
                };
            }
        }

        // ISO 9660, with or without Joliet, which is how a CD or DVD's own
        // file area is laid out.
        var iso = Iso9660Volume.TryOpen(reader);
        // ISO 9660 has no pre-check here. Iso9660Volume.TryOpen decides on its own, and null moves
        // on.
        if (iso != null)
        {
            return new VolumeIdentity
            {
                FileSystem = iso.Kind,
                Readable = true,
                Label = iso.Label,
                DeclaredLength = iso.DeclaredLength,
                Detail = $"{iso.BlockCount:N0} blocks of {FormatSize(iso.BlockSize)}"
            };
        }

        // The archive reader is attempted only when head looks like a zip or tar start. A failed
        // open falls through to F2FS.
        if (ArchiveVolume.LooksLikeZip(head) || ArchiveVolume.LooksLikeTar(head))
        {
            var archive = ArchiveVolume.TryOpen(reader);
            if (archive != null)
            {
                // An archive has no declared size of its own, so the reader's length is reported.
                // The skipped note appears only when some entries were left out.
                return new VolumeIdentity
                {
                    FileSystem = archive.Kind,
                    Readable = true,
                    DeclaredLength = reader.Length,
                    Detail = $"{archive.Count:N0} files"
                        + (archive.Skipped > 0 ? $" · {archive.SkippedReason}: these are not listed" : "")
                };
            }
        }

        // F2FS (Android), its magic 1 KB in.
        if (want.Length >= 1024 + 4 && BinaryPrimitives.ReadUInt32LittleEndian(want.AsSpan(1024)) == 0xF2F52010u)
        {
            // The F2FS magic is a little-endian 32-bit value at offset 1024. Once it matches, the
            // result is either the opened volume or a recognised one.
            var f2fs = F2fsVolume.TryOpen(reader);
            if (f2fs == null)
            {
                return Recognised("F2FS", "Flash-Friendly File System (Android). It is recognised, but no checkpoint of it could be read; a Deep Scan finds its files by content.");
            }
            return new VolumeIdentity
            {
                FileSystem = f2fs.Kind,
                Readable = true,
                Label = f2fs.Label,
                DeclaredLength = f2fs.DeclaredLength,
                Detail = f2fs.UsesFileEncryption
                    ? "This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual."
                    : $"Flash-Friendly File System (Android) · {f2fs.BlockCount:N0} blocks · checkpoint {f2fs.CheckpointVersion:N0}"
            };
        }

        // Btrfs: the superblock is 0x10000 into the volume, its signature
        // 0x40 into that.
        var btrfsMagic = reader.Read(0x10000 + 0x40, 8);
        // The superblock sits 64 KB in, so a shorter reader returns fewer than 8 bytes and the
        // test fails without throwing.
        if (btrfsMagic.Length == 8 && Ascii(btrfsMagic, 0, 8) == "_BHRfS_M")
        {
            // A matching Btrfs signature returns in both branches.
            var btrfs = BtrfsVolume.TryOpen(reader);
            if (btrfs == null)
            {
                return Recognised("Btrfs", "It is recognised, but its trees could not be read; a Deep Scan finds its files by content.");
            }
            return new VolumeIdentity
            {
                FileSystem = btrfs.Kind,
                Readable = true,
                Label = btrfs.Label,
                DeclaredLength = btrfs.DeclaredLength,
                Detail = $"Btrfs · generation {btrfs.Generation:N0} · {FormatSize(btrfs.NodeSize)} nodes" +
                    (btrfs.DeviceCount > 1 ? $" · one of {btrfs.DeviceCount:N0} devices" : "")
            };
        }

        // UFS, the file system of FreeBSD and the other BSDs.
        if (UfsVolume.HasMagic(reader))
        {
            // A matching UFS magic returns in all three branches: opened, big-endian, or
            // unreadable.
            var ufs = UfsVolume.TryOpen(reader);
            if (ufs != null)
            {
                return new VolumeIdentity
                {
                    FileSystem = ufs.Kind,
                    Readable = true,
                    Label = ufs.Label,
                    DeclaredLength = ufs.DeclaredLength,
                    Detail = $"Unix File System (FreeBSD and other BSDs) · {ufs.CylinderGroups:N0} cylinder groups · {FormatSize(ufs.BlockSize)} blocks"
                };
            }
            // A big-endian superblock, which this version does not read, is
            // named as such.
            if (UfsVolume.IsBigEndian(reader))
            {
                // Checked only after TryOpen failed, so the message can say the byte order is the
                // reason.
                return Recognised("UFS",
                    "A big-endian UFS, from a SPARC or PowerPC machine. It is recognised, but this version reads only little-endian UFS; a Deep Scan finds its files by content.");
            }
            return Recognised("UFS", "Unix File System. It is recognised, but its superblock or root folder could not be read; a Deep Scan finds its files by content.");
        }

        // ZFS, from its vdev labels.
        if (ZfsVolume.HasLabel(reader))
        {
            // A vdev label gates this block. An opened pool is described by whether it was
            // assembled from several disks, and otherwise as one mirror member or a single disk.
            var zfs = ZfsVolume.TryOpen(reader);
            if (zfs is not null)
            {
                return new VolumeIdentity
                {
                    FileSystem = zfs.Kind,
                    Readable = true,
                    Label = zfs.Label,
                    DeclaredLength = zfs.DeclaredLength,
                    Detail = $"ZFS pool · {(zfs.IsAssembled ? $"{zfs.VdevType}, put together from its disks"
                            : zfs.VdevType == "mirror" ? "one disk of a mirror" : "single disk")}"
                        + $" · {zfs.DatasetCount:N0} datasets · transaction group {zfs.Txg:N0}"
                };
            }
            // ZfsVolume.Unsupported may name the reason. When it returns null, the generic
            // uberblock message is used.
            return Recognised("ZFS", ZfsVolume.Unsupported(reader)
                ?? "ZFS. It is recognised, but none of its uberblocks leads to a readable set of datasets; a Deep Scan finds its files by content.");
        }

        // JFS and ReiserFS keep their superblocks past the first sector.
        // Tried after every other signature, so no other volume is matched
        // as one of these.
        var legacy = OlderLinux(reader);
        // OlderLinux looks at offsets other checks do not. Running it this late means a volume
        // that matched anything earlier is never taken for JFS or ReiserFS.
        if (legacy is not null)
        {
            return legacy;
        }

        // A volume whose opening was overwritten or zeroed still names the file
        // system the backup superblocks behind it each repeat.
        if (ExtVolume.DescribeFromBackup(reader) is { } backup)
        {
            // The backup superblock's kind, label, block count, block size and group fill the
            // identity. It is reported readable because the ext reader can work from that backup.
            return new VolumeIdentity
            {
                FileSystem = backup.kind,
                Readable = true,
                Label = backup.label,
                DeclaredLength = backup.blockCount * backup.blockSize,
                Detail = $"Damaged: the start of this {backup.kind} volume is gone; it is read from its backup superblock in group {backup.group:N0} · {backup.inodeCount:N0} inodes · {FormatSize(backup.blockSize)} blocks"
            };
        }

        // Runs only after every structural check has failed, so random-looking data is named only
        // when nothing else matched.
        if (LooksRandom(reader))
        {
            return new VolumeIdentity
            {
                FileSystem = "Encrypted Or Random Data",
                Encryption = EncryptionScheme.RandomData,
                Detail = "The data here has no structure and is statistically random. That is what a VeraCrypt, TrueCrypt or DiskCryptor volume looks like, and also what a drive overwritten with random data looks like. Neither can be read without the original software and password."
            };
        }

        // Nothing matched and the data did not look random.
        return VolumeIdentity.Unrecognised;
    }

    /// <summary>
    /// Checks the first sector for encryption signatures in a fixed order and returns the first
    /// match, or null. No key is needed for any of them.
    /// </summary>
    internal static VolumeIdentity? Encryption(byte[] head)
    {
        // A buffer of less than one sector gives null, the same as no encryption found.
        if (head.Length < 512)
        {
            return null;
        }

        // The 8 bytes at offset 3, where a boot sector keeps its OEM name, hold this signature on
        // an encrypted volume.
        if (Ascii(head, 3, 8) == "-FVE-FS-")
        {
            return new VolumeIdentity
            {
                FileSystem = "BitLocker",
                Encryption = EncryptionScheme.BitLocker,
                Detail = "This volume is BitLocker-encrypted. DRE Pro can unlock it with its password, its 48-digit recovery key or its startup key file (.BEK), and reads it decrypted without changing it."
            };
        }

        // new Guid reads the 16 bytes in .NET's mixed-endian Guid layout, so the field must be
        // stored in that byte order to match.
        if (head.Length >= 440 && new Guid(head.AsSpan(424, 16)) == BitLockerToGoGuid)
        {
            return new VolumeIdentity
            {
                FileSystem = "BitLocker To Go",
                Encryption = EncryptionScheme.BitLockerToGo,
                Detail = "A removable drive encrypted with BitLocker To Go. DRE Pro can unlock it with its password or its 48-digit recovery key, and reads it decrypted without changing it."
            };
        }

        // "LUKS" followed by 0xBA 0xBE is the 6-byte LUKS header magic.
        if (head[0] == 'L' && head[1] == 'U' && head[2] == 'K' && head[3] == 'S' && head[4] == 0xba && head[5] == 0xbe)
        {
            // The version is big-endian at offset 6. Versions 1 and 2 are named; any other value
            // gives plain "LUKS".
            var version = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(6));
            return new VolumeIdentity
            {
                FileSystem = version is 1 or 2 ? $"LUKS{version}" : "LUKS",
                Encryption = EncryptionScheme.Luks,
                Detail = "This volume uses Linux LUKS encryption, as Linux disks and many NAS boxes do. DRE Pro can unlock it with its passphrase and reads it decrypted without changing it."
            };
        }

        // Enterprise full-disk encryption is told apart before Core Storage,
        // so that its loader is not taken for Core Storage's signature at
        // offset 88.
        var enterprise = EnterpriseEncryption.FromVolumeStart(head);
        // EnterpriseEncryption.FromVolumeStart returns the product name it found, which becomes
        // the FileSystem name, or null.
        if (enterprise is not null)
        {
            return new VolumeIdentity
            {
                FileSystem = enterprise,
                Encryption = EncryptionScheme.Enterprise,
                Detail = "Encrypted by enterprise full-disk encryption software, named by the marker its start-up loader leaves on the disk. DRE Pro cannot decrypt it. Unlock or decrypt it with that software on the computer it came from, or ask the organisation's IT department for its recovery media or recovery key, then scan the decrypted drive."
            };
        }

        // "CS" at offset 88 with a little-endian version of 1 at offset 90 identifies a Core
        // Storage volume header.
        if (head[88] == 'C' && head[89] == 'S' && BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(90)) == 1)
        {
            return new VolumeIdentity
            {
                FileSystem = "Apple Core Storage",
                Encryption = EncryptionScheme.CoreStorage,
                Detail = CoreStorageDetail
            };
        }

        return null;
    }

    /// <summary>
    /// Reads an APFS container header, finds each volume through the object map, and counts
    /// encrypted ones and their names. It then reports the container as encrypted, opened, or
    /// recognised only. Null means no NXSB magic.
    /// </summary>
    internal static VolumeIdentity? Apfs(ISectorReader reader, byte[] head)
    {
        // NXSB must sit at offset 32 of block zero. The 1024-byte minimum also covers the fs_oid
        // array read later.
        if (head.Length < 1024 || Ascii(head, 32, 4) != "NXSB")
        {
            return null;
        }

        // The block size is at offset 36. It must be a power of two from 4096 to 65536. For
        // example 4096 & 4095 is 0, while 12288 & 12287 is not, so 12288 is rejected.
        var blockSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(36));
        if (blockSize is < 4096 or > 65536 || (blockSize & (blockSize - 1)) != 0)
        {
            return Recognised("APFS", "Apple File System. It is recognised, but its container header is damaged.");
        }

        // The container's block count is at offset 40 and the object map's physical block at
        // offset 160.
        var blockCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(40));
        var omapBlock = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(160));
        // A block larger than head, for example 16384 bytes against a 4096-byte read, is read
        // again in full so the whole fs_oid array is available.
        var full = head.Length >= blockSize ? head : reader.Read(0, (int)blockSize);

        var names = new List<string>();
        var encrypted = 0;
        var totalVolumes = 0;

        // Every volume the container holds is listed, encrypted or not.
        var omap = ReadBlock(reader, omapBlock, blockSize);
        // The object map's B-tree root is at offset 48 of its block. When the map cannot be read
        // the root is 0, and no volume is looked up.
        var omapRoot = omap != null ? (long)BinaryPrimitives.ReadUInt64LittleEndian(omap.AsSpan(48)) : 0;
        // Up to 100 volume object IDs, 8 bytes each from offset 184, limited to what the block
        // holds.
        for (var i = 0; i < 100 && 184 + (i * 8) + 8 <= full.Length; i++)
        {
            // An ID of zero marks an empty slot, so it is skipped.
            var oid = BinaryPrimitives.ReadUInt64LittleEndian(full.AsSpan(184 + (i * 8)));
            if (oid == 0 || omapRoot == 0)
            {
                continue;
            }

            // Translates the volume's virtual object ID into a physical block through the object
            // map B-tree.
            var address = LookupOmap(reader, (ulong)omapRoot, oid, blockSize, depth: 0);
            if (address is not { } volumeBlock)
            {
                continue;
            }

            var volume = ReadBlock(reader, volumeBlock, blockSize);
            // The block must carry the APSB volume magic at offset 32 to count as a volume.
            if (volume == null || Ascii(volume, 32, 4) != "APSB")
            {
                continue;
            }

            totalVolumes++;
            // The volume flags word is at offset 264. A clear unencrypted bit counts the volume as
            // encrypted.
            var flags = BinaryPrimitives.ReadUInt64LittleEndian(volume.AsSpan(264));
            if ((flags & ApfsUnencrypted) == 0)
            {
                encrypted++;
            }

            // The volume name is up to 256 UTF-8 bytes at offset 704. An empty, blank or
            // control-character name is left out of the list.
            var name = NullTerminatedUtf8(volume, 704, 256);
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        var volumeList = names.Count > 0
            ? $" Volumes: {string.Join(", ", names)}."
            : "";

        // An ApfsVolumeReader already presents decrypted data, so encrypted volumes seen through
        // it are treated as unlocked.
        var isUnlocked = reader is ApfsVolumeReader;

        // Any encrypted volume seen through a raw reader makes the whole container report as
        // encrypted, without trying ApfsContainer.TryOpen.
        if (encrypted > 0 && !isUnlocked)
        {
            return new VolumeIdentity
            {
                FileSystem = "APFS (Encrypted)",
                Encryption = EncryptionScheme.ApfsEncrypted,
                Label = names.FirstOrDefault(),
                DeclaredLength = blockCount * blockSize,
                Detail = ApfsEncryptedDetail
            };
        }

        // The container reader opens only after the encryption test, so it runs on unencrypted
        // containers or unlocked readers.
        var container = ApfsContainer.TryOpen(reader);
        if (container != null)
        {
            return new VolumeIdentity
            {
                FileSystem = "APFS",
                Readable = true,
                Label = container.Label ?? names.FirstOrDefault(),
                DeclaredLength = blockCount * blockSize,
                Detail = isUnlocked
                    ? ApfsUnlockedDetail
                    : $"Apple File System.{volumeList} Checkpoint {container.CheckpointXid:N0} · {FormatSize(container.BlockSize)} blocks"
            };
        }

        // The header is valid but the container did not open. The name, label and length still
        // come from the header and volume scan.
        var result = Recognised("APFS",
            $"Apple File System.{volumeList} It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.");
        return result with
        {
            Label = names.FirstOrDefault(),
            DeclaredLength = blockCount * blockSize,
        };
    }

    /// <summary>
    /// Returns one full block, or null for block 0, for a byte offset that would overflow a long,
    /// or for a short read. For example, at 4096 bytes per block any block past
    /// 2,251,799,813,685,247 is refused.
    /// </summary>
    private static byte[]? ReadBlock(ISectorReader reader, ulong block, uint blockSize)
    {
        // Block 0 holds the container header, so an object address of 0 is treated as absent.
        if (block == 0 || block > (ulong)long.MaxValue / blockSize)
        {
            return null;
        }

        var data = reader.Read((long)block * blockSize, (int)blockSize);
        return data.Length == blockSize ? data : null;
    }

    /// <summary>
    /// Walks the object map B-tree from nodeAddress to find the physical block of oid. Inner nodes
    /// are descended by key, and a leaf returns the match with the highest transaction ID. Null
    /// means not found or unreadable.
    /// </summary>
    private static ulong? LookupOmap(ISectorReader reader, ulong nodeAddress, ulong oid, uint blockSize, int depth)
    {
        // Stops after nine levels, so a node that points back into the tree cannot recurse without
        // end.
        if (depth > 8)
        {
            return null;
        }

        var node = ReadBlock(reader, nodeAddress, blockSize);
        if (node == null)
        {
            return null;
        }

        // Node header fields after the 32-byte object header: flags at 32, level at 34, key count
        // at 36, and the table of contents offset and length at 40 and 42.
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(32));
        var level = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(34));
        var count = BinaryPrimitives.ReadUInt32LittleEndian(node.AsSpan(36));
        var tableOffset = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(40));
        var tableLength = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(42));
        // Flag 0x1 marks the root and flag 0x2 a leaf.
        var root = (flags & 0x0001) != 0;
        var leaf = (flags & 0x0002) != 0;
        // Only nodes with flag 0x4 (fixed-size keys and values) are decoded, because the 4-byte
        // entries below assume it. Zero or more than 4096 keys is rejected.
        if ((flags & 0x0004) == 0 || count == 0 || count > 4096)
        {
            return null;
        }

        // The table of contents starts after the 56-byte node header, and the keys start right
        // after it.
        var tocStart = 56 + tableOffset;
        var keyStart = tocStart + tableLength;
        // Values are addressed back from the end of the node. A root node ends in a 40-byte tree
        // information footer, so its values end that much earlier.
        var valueArea = (int)blockSize - (root ? 40 : 0);
        ulong? best = null;
        ulong bestXid = 0;

        for (var i = 0; i < count; i++)
        {
            // Each fixed-size entry is two 16-bit offsets, one for the key and one for the value.
            var tocEntry = tocStart + (i * 4);
            if (tocEntry + 4 > node.Length)
            {
                break;
            }

            var keyOffset = keyStart + BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(tocEntry));
            // The value offset counts backwards from the end of the value area.
            var valueOffset = valueArea - BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(tocEntry + 2));
            // A key needs 16 bytes (object ID, then transaction ID) and a value at least 8. An
            // entry pointing outside the node is skipped rather than ending the scan.
            if (keyOffset < 0 || keyOffset + 16 > node.Length || valueOffset < 0 || valueOffset + 8 > node.Length)
            {
                continue;
            }

            var keyOid = BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(keyOffset));
            var keyXid = BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(keyOffset + 8));

            // On an inner node the last key not above oid wins. For example, with keys 10, 50 and
            // 90 and oid 60, best becomes the child of key 50 and the scan stops at 90.
            if (!leaf && level > 0)
            {
                if (keyOid > oid)
                {
                    break;
                }

                best = BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(valueOffset));
            }
            else if (keyOid == oid && valueOffset + 16 <= node.Length && (best is null || keyXid >= bestXid))
            {
                // A leaf value holds flags, size and then the physical address at +8. Among equal
                // IDs the higher transaction ID wins, so the newest mapping is returned.
                best = BinaryPrimitives.ReadUInt64LittleEndian(node.AsSpan(valueOffset + 8));
                bestXid = keyXid;
            }
        }

        // A leaf or level-0 node returns its match or null. An inner node with no key at or below
        // oid also returns null.
        if (leaf || level == 0 || best is not { } child)
        {
            return best;
        }

        return LookupOmap(reader, child, oid, blockSize, depth + 1);
    }

    /// <summary>
    /// Checks for JFS at 32 KB, then Reiser4 and ReiserFS at 64 KB and 8 KB. It returns a
    /// recognised-only identity for the first one found, or null.
    /// </summary>
    internal static VolumeIdentity? OlderLinux(ISectorReader reader)
    {
        var jfs = reader.Read(32768, 168);
        if (jfs.Length >= 168 && Ascii(jfs, 0, 4) == "JFS1")
        {
            // The count at offset 8 is multiplied by the size at offset 24 for the length. The
            // size at offset 16 is the one shown in the message.
            var blockCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(jfs.AsSpan(8));
            var blockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(jfs.AsSpan(24));
            var blocks = (int)BinaryPrimitives.ReadUInt32LittleEndian(jfs.AsSpan(16));
            var result = Recognised("JFS", $"Journaled File System (IBM), {FormatSize(blocks)} blocks. It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.") with
            {
                Label = NullTerminated(jfs, 152, 16)
            };

            // The length is set only for a size of 512, 1024, 2048 or 4096 with a positive count
            // small enough not to overflow; otherwise it is null.
            return result with
            {
                DeclaredLength = blockSize is 512 or 1024 or 2048 or 4096 && blockCount > 0 && blockCount < long.MaxValue / blockSize
                    ? blockCount * blockSize
                    : null
            };
        }

        // Reiser4 and ReiserFS keep their superblock away from the first
        // sector: at 64 KB, or at 8 KB on an old ReiserFS.
        foreach (var at in new long[] { 0x10000, 0x2000 })
        {
            // Each candidate offset is read for 116 bytes, and a short read moves on to the next
            // one.
            var sb = reader.Read(at, 116);
            if (sb.Length < 116)
            {
                continue;
            }

            // Reiser4 is looked for only at 64 KB. The 16-bit value at offset 18 is shown as its
            // block size and the label is at offset 36.
            if (at == 0x10000 && Ascii(sb, 0, 7) == "ReIsEr4")
            {
                var reiser4Blocks = BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(18));
                return Recognised(
                    $"Reiser4",
                    $"Reiser4, {FormatSize(reiser4Blocks)} blocks. It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.")
                    with { Label = NullTerminated(sb, 36, 16) };
            }

            // The ReiserFS magic is 9 bytes at offset 52. "ReIsEr2Fs" and "ReIsEr3Fs" mean 3.6,
            // and a "ReIsErFs" prefix means 3.5.
            var magic = Ascii(sb, 52, 9);
            if (magic is not ("ReIsEr2Fs" or "ReIsEr3Fs") && !magic.StartsWith("ReIsErFs", StringComparison.Ordinal))
            {
                continue;
            }

            // The block count is at offset 0 and the 16-bit block size at offset 44.
            var blocks = BinaryPrimitives.ReadUInt32LittleEndian(sb);
            var blockSize = BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(44));
            var is36 = magic is "ReIsEr2Fs" or "ReIsEr3Fs";
            var result = Recognised(
                "ReiserFS",
                $"ReiserFS {(is36 ? "3.6" : "3.5")}, {FormatSize(blockSize)} blocks. It is recognised, but its records are not read by this version; a Deep Scan finds its files by content.")
                with
                {
                    // Only 3.6 superblocks are read for a label, at offset 100.
                    Label = is36 ? NullTerminated(sb, 100, 16) : null,
                };

            // The length is given only for a block size of at least 512 and a non-zero count. The
            // long cast keeps the product from overflowing 32 bits.
            return result with
            {
                DeclaredLength = (int)blockSize is >= 512 and <= 65536 && blocks > 0 ? (long)blocks * blockSize : null
            };
        }

        return null;
    }

    /// <summary>
    /// Builds a named identity with a reason. Readable and the other members keep the values
    /// VolumeIdentity gives them by default.
    /// </summary>
    private static VolumeIdentity Recognised(string fileSystem, string detail)
        => new() { FileSystem = fileSystem, Detail = detail };

    /// <summary>
    /// Every 16 KB sample must be full length and reach the entropy threshold. The first short or
    /// structured sample returns false, so random reaching the sample count means all three passed.
    /// </summary>
    private static bool LooksRandom(ISectorReader reader)
    {
        // Sample the start, 64 KB and 1 MB into the volume. Every one has to
        // look random; a volume with any recognised structure fails on the
        // first.
        var offsets = new long[] { 0, 0x10000, 0x100000 };
        // The loop returns early on any failure, so this count equals offsets.Length whenever the
        // loop completes.
        var random = 0;
        foreach (var offset in offsets)
        {
            var data = reader.Read(offset, 16 * 1024);
            if (data.Length < 16 * 1024)
            {
                return false;
            }

            if (Entropy(data) < RandomEntropyBits)
            {
                return false;
            }

            random++;
        }

        return random == offsets.Length;
    }

    /// <summary>
    /// Shannon entropy in bits per byte, from the byte counts. A run of one value gives 0, two
    /// values in equal numbers give 1, and all 256 in equal numbers give 8. Empty input gives 0.
    /// </summary>
    internal static double Entropy(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
        {
            return 0;
        }

        // A 256-entry counter on the stack, indexed directly by the byte value.
        Span<int> counts = stackalloc int[256];
        foreach (var b in data)
        {
            counts[b]++;
        }

        var entropy = 0d;
        foreach (var c in counts)
        {
            if (c == 0)
            {
                continue;
            }

            var p = (double)c / data.Length;
            entropy -= p * Math.Log2(p);
        }

        return entropy;
    }

    /// <summary>
    /// Decodes count bytes as ASCII, or returns "" when they run past the buffer, so signature
    /// comparisons fail instead of throwing.
    /// </summary>
    private static string Ascii(byte[] buffer, int offset, int count)
        => offset + count <= buffer.Length ? Encoding.ASCII.GetString(buffer, offset, count) : "";

    /// <summary>
    /// Reads up to max bytes or up to the first zero, trimmed. It returns null when the text is
    /// empty or holds anything outside printable ASCII. Callers pass an offset inside the buffer.
    /// </summary>
    private static string? NullTerminated(byte[] buffer, int offset, int max)
    {
        var end = Array.IndexOf(buffer, (byte)0, offset, Math.Min(max, buffer.Length - offset));
        var length = (end < 0 ? Math.Min(max, buffer.Length - offset) : end - offset);
        var text = Encoding.ASCII.GetString(buffer, offset, length).Trim();
        if (text.Length == 0 || !text.All(c => c >= 0x20 && c < 0x7F))
        {
            return null;
        }

        return text;
    }

    /// <summary>
    /// UTF-8 version for APFS names. An offset past the end returns null, and a name with any
    /// control character is rejected.
    /// </summary>
    private static string? NullTerminatedUtf8(byte[] buffer, int offset, int max)
    {
        if (offset >= buffer.Length)
        {
            return null;
        }

        var end = Array.IndexOf(buffer, (byte)0, offset, Math.Min(max, buffer.Length - offset));
        var length = end < 0 ? Math.Min(max, buffer.Length - offset) : end - offset;
        var text = Encoding.UTF8.GetString(buffer, offset, length).Trim();
        if (text.Length == 0 || text.Any(char.IsControl))
        {
            return null;
        }

        return text;
    }

    /// <summary>
    /// Scales by 1024 and shows at most one decimal, formatted with the current culture. For
    /// example 1536 gives "1.5 KB", 4096 gives "4 KB", and 1023 gives "1023 B".
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024 / 1024:0.#} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / 1024.0 / 1024:0.#} MB";
        }

        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes} B";
    }
}
