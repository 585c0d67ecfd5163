using System.Buffers.Binary;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>Opens a disk image file as a random-access <see cref="IImageSource"/>, or says why it cannot.</summary>
internal static class ImageOpener
{
    /// <summary>How much of a file's head an open reads up front.</summary>
    private const int HeadBytes = 40 * 1024;

    /// <summary>The usual image extensions, for the folder opener's file list.</summary>
    internal static readonly string[] UsualExtensions =
        ["img", "dd", "raw", "dsk", "ima", "001", "e01", "s01", "vhd", "vhdx", "avhd", "avhdx",
         "vmdk", "vdi", "hds", "qcow2", "qcow", "dmg", "sparseimage", "iso", "cue", "nrg",
         "mdf", "mds", "mem", "vmem", "lime"];

    /// <summary>True when the buffer holds the byte sequence anywhere.</summary>
    internal static bool Contains(byte[] data, ReadOnlySpan<byte> what) =>
        data.AsSpan().IndexOf(what) >= 0;

    /// <summary>
    /// Opens the image at <paramref name="path"/> (a file, or a bundle folder) read-only, by what
    /// its bytes say it is rather than by its name; the reason is set when it cannot be opened.
    /// </summary>
    /// <param name="chain">The snapshot chain a parent is opened within; a new one for a top-level open.</param>
    /// <param name="singleFile">Open this file alone, not the numbered set it may belong to.</param>
    /// <param name="physicalImages">Whether a file no container format claims opens as a plain
    /// sector-by-sector image; false asks for a recognised container or nothing.</param>
    public static (IImageSource? Source, string? Reason) Open(string path, ImageChain? chain = null,
        bool singleFile = false, bool physicalImages = true)
    {
        try
        {
            if (Directory.Exists(path)) return OpenFolder(path);
            if (!File.Exists(path)) return (null, "The file was not found.");
            chain ??= ImageChain.Start(path);

            byte[] head, tail;
            long size;
            using (var stream = FileAt.OpenRead(path))
            {
                size = stream.Length;
                head = FileAt.Read(stream, 0, HeadBytes);
                tail = FileAt.Read(stream, Math.Max(0, size - 512), (int)Math.Min(size, 512));
            }
            if (size == 0) return (null, "The file is empty.");

            if (EwfImage.IsEwf(head))
                return (new EwfImage(singleFile ? [path] : SegmentNames.EwfSet(path)), null);
            if (head.AsSpan().StartsWith("vhdxfile"u8))
                return (new VhdxImage(path, chain), null);
            // A dynamic or differencing VHD keeps a copy of its footer at the start; a fixed one
            // only at the end, after the disk's own bytes.
            if (head.AsSpan().StartsWith("conectix"u8))
                return (new VhdImage(path, chain), null);
            if (tail.Length == 512 && tail.AsSpan().StartsWith("conectix"u8))
            {
                uint diskType = BinaryPrimitives.ReadUInt32BigEndian(tail.AsSpan(60));
                return diskType == 2
                    ? (new FixedVhd(path, size - 512), null)
                    : (new VhdImage(path, chain), null);
            }
            if (VmdkImage.IsSparse(head) || VmdkImage.IsCowd(head) || VmdkImage.IsDescriptor(head))
                return (new VmdkImage(path, chain), null);
            if (VdiImage.IsVdi(head))
                return (new VdiImage(path, chain), null);
            if (Qcow2Image.IsQcow2(head))
            {
                if (head.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)) < 2)
                    return (null, "This is a QCOW version 1 disk, which is not read here. Convert it with qemu-img convert -O qcow2, then open the result.");
                if (Qcow2Image.Refusal(head) is { } refusal) return (null, refusal);
                return (new Qcow2Image(path, chain), null);
            }
            if (ParallelsImage.IsParallels(head))
                return (new ParallelsImage(path, null), null);
            if (LimeImage.IsCompressedAvml(head))
                return (null, "This memory capture is AVML-compressed. Convert it to LiME first (avml-convert), then open the result.");
            if (LimeImage.IsLime(head))
                return (new LimeImage(path), null);
            if (OpticalImage.IsMds(head))
                return (OpticalImage.FromMds(path), null);
            if (OpticalImage.IsCue(head, size))
                return (OpticalImage.FromCue(path), null);
            if (OpticalImage.IsNrg(tail))
                return (OpticalImage.FromNrg(path), null);
            if (OpticalImage.RawSectorSize(head) is > 0 and var rawSize)
                return (OpticalImage.FromRawSectors(path, rawSize), null);
            if (LooksLikeAff4(path, head, size))
                return (null, "This is an AFF4 forensic container, which is not read here. Export it to a raw or E01 image with the tool that made it, then open that.");
            if (LooksLikeSqlServer(head) && path.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                return (null, "This .mdf file is a SQL Server database, not a disc image.");

            if (!physicalImages)
                return (null, "The file is not in a disk image format that is read here.");
            // Anything else is the disk's bytes as they are: an ISO or UDF disc, or a raw image,
            // whole or in numbered pieces.
            var format = DiscFormat(head);
            IReadOnlyList<string> pieces = singleFile || format is not null ? [path] : SegmentNames.RawSet(path);
            return (new SegmentedRawImage(pieces, format), null);
        }
        catch (ImageRefusedException ex)
        {
            return (null, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or OverflowException or NotSupportedException or IndexOutOfRangeException
            or System.Xml.XmlException)
        {
            AuditLog.Debug("devices", $"Image '{path}' not opened: {ex.GetType().Name}: {ex.Message}");
            return (null, ex is InvalidDataException ? "The image is damaged: " + ex.Message : PlainError.For(ex));
        }
    }

    private static (IImageSource? Source, string? Reason) OpenFolder(string folder)
    {
        // A sparse bundle is checked first, and an encrypted one is refused before any band is
        // opened.
        var bundle = SparseBundleImage.BundleFolder(folder);
        if (bundle is not null)
        {
            if (SparseBundleImage.IsEncrypted(bundle))
                return (null, "This Apple sparse bundle is encrypted (AES, with a password), which is not read here. Mount it on a Mac with its password and convert it to an unencrypted image (hdiutil convert image.sparsebundle -format UDRO -o plain.dmg), then open that.");
            return (new SparseBundleImage(bundle), null);
        }
        // A Parallels folder — one .hdd bundle, or a .pvm VM folder — opens as its disk; a VM with
        // several disks opens its first.
        if (ParallelsImage.DescriptorIn(folder) is not null || Directory.EnumerateFiles(folder, "*.hds").Any())
            return (ParallelsImage.OpenBundle(folder, null), null);
        var disks = ParallelsImage.DisksInVm(folder);
        if (disks.Count > 0)
        {
            if (disks.Count > 1)
                AuditLog.Info("devices", $"The Parallels VM '{folder}' has {disks.Count} disks; the first, '{Path.GetFileName(disks[0])}', is opened. Open another .hdd folder to read the others.");
            return (ParallelsImage.OpenBundle(disks[0], null), null);
        }
        return (null, "This folder is not a disk image. Open the image file inside it, or a .sparsebundle, .hdd or .pvm folder.");
    }

    /// <summary>An AFF4 archive: a ZIP that names AFF4's information.turtle or container.description, or an aff4:// address.</summary>
    private static bool LooksLikeAff4(string path, byte[] head, long size)
    {
        if (!ArchiveVolume.LooksLikeZip(head)) return false;
        if (Contains(head, "information.turtle"u8) || Contains(head, "container.description"u8)) return true;
        // The ZIP's directory, which names the streams, lies at the end of the archive, so the
        // last MiB is searched too.
        using var stream = FileAt.OpenRead(path);
        // For a file under 1 MiB, the read starts at 0 and covers the whole file.
        var tail = FileAt.Read(stream, Math.Max(0, size - 1024 * 1024), (int)Math.Min(size, 1024 * 1024));
        return Contains(tail, "information.turtle"u8) || Contains(tail, "aff4://"u8);
    }

    /// <summary>An optical image's format, recognised by the volume descriptor 32 KiB in.</summary>
    private static string? DiscFormat(ReadOnlySpan<byte> head)
    {
        // The tag sits at 0x8001, one byte past the start of sector 16 at 32 KiB, so the head must
        // reach 0x8006.
        if (head.Length < 0x8001 + 5) return null;
        var tag = head.Slice(0x8001, 5);
        if (tag.SequenceEqual("CD001"u8)) return "ISO 9660 Disc Image";
        if (tag.SequenceEqual("BEA01"u8) || tag.SequenceEqual("NSR02"u8) || tag.SequenceEqual("NSR03"u8)) return "UDF Disc Image";
        return null;
    }

    /// <summary>A SQL Server data file, recognised by the first two bytes of its first page.</summary>
    private static bool LooksLikeSqlServer(ReadOnlySpan<byte> head) =>
        head.Length >= 64 + 32 && head[0] == 0x01 && head[1] == 0x0F;

    /// <summary>A fixed VHD, declared in its footer, read as-is.</summary>
    private sealed class FixedVhd : IImageSource
    {
        private readonly System.IO.FileStream _file;
        /// <summary>
        /// Length comes from the caller, so the footer at the end of the file is never read back as
        /// data.
        /// </summary>
        public FixedVhd(string path, long length) { _file = FileAt.OpenRead(path); Length = length; }
        public long Length { get; }
        public string Format => "Fixed VHD";
        public byte[] Read(long offset, int count) =>
            offset < 0 || count <= 0 || offset >= Length ? []
            : FileAt.Read(_file, offset, (int)Math.Min(count, Length - offset));
        public void Dispose() => _file.Dispose();
    }
}
