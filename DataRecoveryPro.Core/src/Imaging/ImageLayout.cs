namespace DataRecoveryPro.Core.Imaging;

using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Devices.Images;
using DataRecoveryPro.Core.Safety;

/// <summary>
/// How an image is written down, and the rules that go with it.
/// </summary>
public sealed record ImageLayout
{
    /// <summary>Raw extensions that are never split by numbering.</summary>
    public static readonly IReadOnlyList<string> RawExtensions
        = new[] { "img", "dd", "raw", "bin", "dsk", "ima" };

    /// <summary>The default: one raw <c>.img</c> file.</summary>
    public static ImageLayout Default { get; } = new();

    /// <summary>Format to write.</summary>
    public ImageFormat Format { get; init; } = ImageFormat.Raw;

    /// <summary>Extension for the raw format (<c>img</c>, <c>dd</c>, <c>raw</c>, ...).</summary>
    public string RawExtension { get; init; } = "img";

    /// <summary>Bytes per segment. 0 means one file.</summary>
    public long SegmentBytes { get; init; }

    /// <summary>How segment files are named.</summary>
    public RawSegmentNaming SegmentNaming { get; init; } = RawSegmentNaming.ExtensionThenNumber;

    /// <summary>EWF compression.</summary>
    public EwfCompression Compression { get; init; } = EwfCompression.Fast;

    /// <summary>Examiner's header fields (EWF only).</summary>
    public string CaseNumber { get; init; } = "";

    /// <summary>Examiner's header fields (EWF only).</summary>
    public string EvidenceNumber { get; init; } = "";

    /// <summary>Examiner's header fields (EWF only).</summary>
    public string Examiner { get; init; } = "";

    /// <summary>Examiner's header fields (EWF only).</summary>
    public string Notes { get; init; } = "";

    /// <summary>True when this layout writes more than one file.</summary>
    public bool IsSplit => SegmentBytes > 0 && CanSplit(Format);

    /// <summary>Whether <paramref name="format"/> can be split into segments at all.</summary>
    public static bool CanSplit(ImageFormat format) =>
        format is ImageFormat.Ewf or ImageFormat.Raw or ImageFormat.Vmdk;

    /// <summary>
    /// Whether Stop-and-Resume works for this format.
    /// </summary>
    public bool CanResume => Format != ImageFormat.Ewf;

    /// <summary>Largest file the format can hold, or null when it has no such limit.</summary>
    public long? Largest => Format switch
    {
        ImageFormat.Vhd => VhdLargest,
        ImageFormat.Vhdx => VhdxLargest,
        _ => null,
    };

    /// <summary>Largest file the format can hold.</summary>
    public const long VhdLargest = 2040L * 1024 * 1024 * 1024;

    /// <summary>VHDX can only hold this much however big the disk is.</summary>
    public const long VhdxLargest = 1L << 46;

    /// <summary>
    /// The extent size behind a split <see cref="ImageFormat.Vmdk"/>.
    /// </summary>
    public const long VmdkExtentBytes = 0x7FF0_0000;

    /// <summary>Largest single file FAT32 can store.</summary>
    public const long Fat32Largest = 4 * 1024L * 1024 * 1024 - 1;

    /// <summary>The extension that belongs to this layout.</summary>
    public string Extension => Format switch
    {
        ImageFormat.Raw when IsSplit => SegmentNaming switch
        {
            RawSegmentNaming.ExtensionThenNumber => Clean(RawExtension) + ".001",
            RawSegmentNaming.NumberThenExtension => Clean(RawExtension),
            _ => "001",
        },
        ImageFormat.Raw => Clean(RawExtension),
        ImageFormat.Ewf => "E01",
        ImageFormat.Vhd => "vhd",
        ImageFormat.Vhdx => "vhdx",
        ImageFormat.Vmdk => "vmdk",
        ImageFormat.Vdi => "vdi",
        _ => "img",
    };

    /// <summary>
    /// Unknown or empty extensions fall back to "img", so " .DD " becomes "dd" while "iso" becomes
    /// "img".
    /// </summary>
    static string Clean(string extension)
    {
        var x = extension.Trim().TrimStart('.').ToLowerInvariant();
        return RawExtensions.Contains(x) ? x : "img";
    }

    /// <summary>
    /// The lazy stem lets an optional raw extension in front of the 3–4 digit number go with it, so
    /// "disk.dd.001" and "disk.001" both reduce to "disk".
    /// </summary>
    static readonly Regex SplitNumbered =
        new(@"^(?<stem>.+?)(\.(img|dd|raw|bin|dsk|ima))?\.\d{3,4}$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reduces "disk_001.img" to "disk". It is only tried when this layout itself names segments
    /// number-then-extension.
    /// </summary>
    static readonly Regex SplitUnderscore =
        new(@"^(?<stem>.+)_\d{3,4}\.(img|dd|raw|bin|dsk|ima)$", RegexOptions.IgnoreCase);

    /// <summary>The file the examiner actually gets.</summary>
    /// <remarks>
    /// A numbered segment name is reduced to the stem it was cut from, an image
    /// extension is dropped, and this layout's extension is put on - or, for a
    /// split raw image, the name of its first segment is used.
    /// </remarks>
    public string PathFor(string folder, string name)
    {
        // Surrounding spaces would otherwise end up inside the stem and the path.
        var file = name.Trim();

        // already numbered as a segment, so only the stem is kept
        var numbered = SplitNumbered.Match(file);
        // This runs for every format, so "disk.001" given for a VHD still yields "disk.vhd".
        if (numbered.Success) file = numbered.Groups["stem"].Value;
        else
        {
            // The underscore pattern is used only under this layout's own naming scheme, so under
            // any other layout a name like "Backup_1234.img" just loses its extension and keeps
            // "_1234".
            var tail = Format == ImageFormat.Raw && IsSplit
                && SegmentNaming == RawSegmentNaming.NumberThenExtension
                ? SplitUnderscore.Match(file)
                : null;
            if (tail is { Success: true }) file = tail.Groups["stem"].Value;
            else
            {
                // an extension that is an image format stops being the name, but
                // one that isn't stays part of it
                var cut = Path.GetExtension(file).TrimStart('.');
                // A name with no extension is used whole.
                if (cut.Length > 0)
                {
                    // Only image extensions are cut, so "case.2024" stays "case.2024" and gets
                    // this layout's extension appended.
                    var imageish = cut.ToLowerInvariant();
                    if (ImageOpener.UsualExtensions.Contains(imageish)
                        || RawExtensions.Contains(imageish))
                        file = file[..^(cut.Length + 1)];
                }
            }
        }

        // A split raw image is addressed by its first segment, named with a count of 1 and so
        // three digits, e.g. "disk.img.001".
        return Format == ImageFormat.Raw && IsSplit
            ? Path.Combine(folder, RawSegmentName(file, 1, 1))
            : Path.Combine(folder, $"{file}.{Extension}");
    }

    /// <summary>
    /// Every file this layout writes for an image of <paramref name="length"/> bytes
    /// at <paramref name="imagePath"/>.
    /// </summary>
    public IReadOnlyList<string> FilesFor(string imagePath, long length)
    {
        // GetDirectoryName gives null for a root or empty path. Empty then combines to a bare file
        // name.
        var dir = Path.GetDirectoryName(imagePath) ?? "";
        var stem = Path.GetFileNameWithoutExtension(imagePath);

        switch (Format)
        {
            case ImageFormat.Raw when IsSplit:
            {
                // The count also fixes the number width, so every name in the set has the same
                // number of digits.
                var count = SegmentCount(length, SegmentBytes);
                // The stem comes from the segment path itself, so passing "disk.img.001" gives
                // "disk.img.002" and not "disk.img.001.img.002".
                var set = SetStem(imagePath);
                return Enumerable.Range(1, count).Select(n => Path.Combine(
                    dir, RawSegmentName(set, n, count))).ToList();
            }

            case ImageFormat.Vmdk:
                // An unsplit VMDK is a descriptor plus one "-flat" data file beside it.
                if (!IsSplit) return new[] { imagePath, Path.Combine(dir, $"{stem}-flat.vmdk") };
                // Example: 10 GiB over 2,146,435,072-byte extents is just over 5, so 6 extent
                // files "-f001" to "-f006" follow the descriptor.
                var extents = SegmentCount(length, VmdkExtentBytes);
                var files = new List<string> { imagePath };
                files.AddRange(Enumerable.Range(1, extents)
                    .Select(n => Path.Combine(dir, VmdkExtentName(stem, n))));
                return files;

            default:
                return new[] { imagePath };
        }
    }

    /// <summary>
    /// Numbered files already in the folder that continue past the ones in
    /// <paramref name="written"/>.
    /// </summary>
    public IReadOnlyList<string> LeftoverFiles(string imagePath, IReadOnlyList<string> written)
    {
        var dir = Path.GetDirectoryName(imagePath) ?? "";
        var stem = Path.GetFileNameWithoutExtension(imagePath);

        var leftover = new List<string>();
        // a VMDK list also holds the descriptor, so its count is already the next extent's number
        int writtenCount = Format == ImageFormat.Vmdk ? written.Count : written.Count + 1;
        // The upper bound only caps the walk. In practice it ends at the first number with no
        // file.
        for (int n = writtenCount; n < writtenCount + 100000; n++)
        {
            string? trial = Format switch
            {
                ImageFormat.Raw when IsSplit =>
                    Path.Combine(dir, RawSegmentName(SetStem(imagePath), n, written.Count)),
                ImageFormat.Ewf => Path.Combine(dir, $"{stem}.{SegmentNames.EwfExtension('E', n, true)}"),
                ImageFormat.Vmdk when IsSplit => Path.Combine(dir, VmdkExtentName(stem, n)),
                _ => null
            };
            // The walk stops at the first gap, for formats with no numbered files, or at a name
            // that was itself written.
            if (trial is null || !File.Exists(trial)
                || written.Contains(trial, StringComparer.OrdinalIgnoreCase)) break;
            leftover.Add(trial);
        }
        return leftover;
    }

    /// <summary>Whether the destination for this layout already holds any of it.</summary>
    public bool AnyExists(string imagePath, long length) =>
        FilesFor(imagePath, length).Any(File.Exists);

    /// <summary>Name of segment <paramref name="number"/> of a raw set of <paramref name="count"/> segments.</summary>
    internal string RawSegmentName(string stem, int number, int count)
    {
        // Sets of 1000 or more segments use four digits ("0001"), smaller ones three ("001").
        // Invariant culture keeps the digits ASCII.
        var n = number.ToString(count > 999 ? "D4" : "D3", System.Globalization.CultureInfo.InvariantCulture);
        var ext = Clean(RawExtension);
        return SegmentNaming switch
        {
            RawSegmentNaming.ExtensionThenNumber => $"{stem}.{ext}.{n}",
            RawSegmentNaming.NumberThenExtension => $"{stem}_{n}.{ext}",
            _ => stem + "." + n,
        };
    }

    /// <summary>
    /// The set's own name, extracted from one of its segments.
    /// </summary>
    string SetStem(string imagePath)
    {
        var file = Path.GetFileName(imagePath);
        // The same cleaned extension used to build names is used to recognise them.
        var ext = Clean(RawExtension);
        // anchored to this layout's own scheme, so stems that merely end in
        // digits (Windows_10, Win7_64) are never cut
        var marker = SegmentNaming switch
        {
            RawSegmentNaming.ExtensionThenNumber => @"\." + Regex.Escape(ext) + @"\.\d{3,4}$",
            RawSegmentNaming.NumberThenExtension => @"_\d{3,4}\." + Regex.Escape(ext) + "$",
            _ => @"\.\d{3,4}$",
        };
        // IgnoreCase lets "DISK.IMG.001" match a layout whose extension is "img".
        var m = Regex.Match(file, marker, RegexOptions.IgnoreCase);
        // A path not in this scheme just loses its last extension, so "disk.img" gives "disk".
        return m.Success ? file[..m.Index] : Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>Vmdk data extent file name.</summary>
    internal static string VmdkExtentName(string stem, int number) =>
        $"{stem}-f{number.ToString("D3", System.Globalization.CultureInfo.InvariantCulture)}.vmdk";

    /// <summary>How many segments <paramref name="length"/> bytes of data will take.</summary>
    internal static int SegmentCount(long length, long segment) =>
        (int)Math.Max(1, (length + segment - 1) / segment);

    /// <summary>
    /// Roughly how much room the written image will need at most, for the check
    /// that stops a write to a full drive before it starts.
    /// </summary>
    /// <remarks>
    /// Null for EWF under compression, where the size depends on the data.
    /// </remarks>
    public long? SpaceNeeded(long length) => Format switch
    {
        ImageFormat.Ewf when Compression != EwfCompression.None => null,
        ImageFormat.Ewf => length + length / 200 + 1024 * 1024,
        ImageFormat.Vhd => length + 512,
        ImageFormat.Vhdx => length + VhdxWriter.Overhead(length),
        ImageFormat.Vdi => length + VdiWriter.Overhead(length),
        ImageFormat.Vmdk => length + 4096,
        _ => length
    };

    /// <summary>The largest single file that will be written.</summary>
    public long LargestFile(long length) => Format switch
    {
        ImageFormat.Raw when IsSplit => Math.Min(length, SegmentBytes),
        ImageFormat.Vmdk when IsSplit => Math.Min(length, VmdkExtentBytes),
        ImageFormat.Ewf when IsSplit => Math.Min(length + (1024 * 1024), SegmentBytes),
        _ => SpaceNeeded(length) ?? length
    };

    /// <summary>What the format is, in the words the form uses to promise one.</summary>
    public string Describe()
    {
        // Split VMDK always uses the fixed extent size, so only raw and EWF show the configured
        // segment size.
        var split = IsSplit
            ? (Format == ImageFormat.Vmdk ? "split into 2 GB extents"
                : "split into segments of " + DestinationGuard.FormatBytes(SegmentBytes))
            : "one file";
        // VHD, VHDX and VDI never split, so their text says "one file" whatever SegmentBytes
        // holds.
        return Format switch
        {
            ImageFormat.Raw => $"raw, sector by sector (.{Extension}), {split}",
            ImageFormat.Ewf => $"EnCase / Expert Witness E01, {Compression.ToString().ToLowerInvariant()} compression, {split}",
            ImageFormat.Vhd => "fixed VHD (.vhd), one file",
            ImageFormat.Vhdx => "fixed VHDX (.vhdx), one file",
            ImageFormat.Vmdk => $"VMware flat VMDK (.vmdk descriptor and extents), {split}",
            ImageFormat.Vdi => "fixed VirtualBox VDI (.vdi), one file",
            _ => Format.ToString()
        };
    }
}

/// <summary>
/// A stretch of a source and what came of reading it.
/// </summary>
public readonly record struct ImageMapRegion(long Start, long Length, ImageMapStatus Status)
{
    /// <summary>Offset just past this region.</summary>
    public long End => Start + Length;
}
