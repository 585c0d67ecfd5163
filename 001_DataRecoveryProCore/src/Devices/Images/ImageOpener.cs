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
