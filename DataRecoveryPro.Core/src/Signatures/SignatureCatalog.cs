/*
 * Builds, once and on first use, the list of FileSignature entries that describe each format the
 * engine can carve. Each entry gives the leading bytes (with optional wildcard positions and an
 * offset), how the end is found, size bounds, and optional predicates. Those predicates check
 * bytes after the header, judge whether the start is genuine, read a length, or pick a more
 * specific extension. Every predicate receives a byte array that begins at the candidate header,
 * and the ones defined here check its length before indexing. Several entries share one header or
 * one extension and differ only in their predicates. LongestHeader is set as a side effect of
 * Build, so it is only meaningful once All has been read.
 */
using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>
/// The set of file types the engine can carve.
/// </summary>
public static class SignatureCatalog
{
    /// <summary>
    /// With its default thread-safety mode, Lazy&lt;T&gt; runs Build at most once, on the first
    /// read of All, even when several threads read it together; the list and LongestHeader stay
    /// fixed after that.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<FileSignature>> _all = new(Build);

    /// <summary>
    /// The first read triggers Build. Entries keep the order in which Build adds them: the entries
    /// written directly in Build come first, then those yielded by MoreFormats.
    /// </summary>
    public static IReadOnlyList<FileSignature> All => _all.Value;

    /// <summary>
    /// The names that only actual content can decide.
    /// </summary>
    public static IReadOnlyList<string> NamedFromContent { get; } = new[]
    {
        // The RAW family and the camera containers
        "cr2", "cr3", "nef", "nrw", "arw", "srf", "sr2", "pef", "srw", "3fr",
        "iiq", "mos", "mef", "erf", "kdc", "dcr", "dng", "orf", "rw2", "rwl", "tif",

        // The ISO base media format, which a brand code alone cannot separate
        "mp4", "m4v", "m4a", "mov", "3gp", "f4v", "heic", "avif", "jxl", "jp2",

        // The containers built on ZIP or on OLE
        "docx", "xlsx", "xlsb", "pptx", "odt", "ods", "odp", "odg", "epub", "xps", "vsdx",
        "jar", "apk", "ipa", "pages", "numbers", "key",
        "doc", "xls", "ppt", "msg", "msi", "vsd", "pub", "ost",

        // Adobe and media
        "psd", "psb", "ai", "eps", "ps", "svg",
        "opus", "ogv", "webm", "mkv", "wma", "mpg", "vob",

        // Programs, libraries and drivers share a header
        "exe", "dll", "sys",

        // Markup
        "html", "xml",

        // ZIP is the container of packages, books, documents and installers alike
        "zip"
    };

    /// <summary>
    /// The same header can appear in more than one entry. The "RIFF" bytes serve avi, wav and webp,
    /// which Validate tells apart by the four bytes at 8. The local-header bytes serve both docx
    /// and zip, and 0xFF alone serves untagged mp3 and aac. Extensions repeat too (orf, mov, heic,
    /// dav, mp3, eps), because a format may start in more than one way. Build ends by recording the
    /// longest header.
    /// </summary>
    private static IReadOnlyList<FileSignature> Build()
    {
        var list = new List<FileSignature>();

        // Validate only checks the marker byte at index 3 against the list, so FF D8 FF E0 passes
        // it on E0 alone. GenuineHeader (JpegStart) adds the segment length and segment content
        // checks.
        list.Add(new FileSignature
        {
            Extension = "jpg",
            Measure = FormatWalkers.Jpeg,
            RequireStructure = true,
            Description = "JPEG Image",
            Header = new byte[] { 0xFF, 0xD8, 0xFF },
            End = EndStrategy.Footer,
            Footer = new byte[] { 0xFF, 0xD9 },
            MaxSize = 64 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 3 && b[3] is 0xC0 or 0xC4 or 0xDB or 0xE0 or (>= 0xE1 and <= 0xE3) or 0xE8 or 0xEE,
            GenuineHeader = JpegStart
        });
        // Validate needs bytes 12-15 to equal the four listed values, and GenuineHeader needs
        // bytes 8-11 to be 0, 0, 0, 0x0D. Both need at least 16 bytes, so a shorter buffer fails
        // them.
        list.Add(new FileSignature
        {
            Extension = "png",
            Measure = FormatWalkers.Png,
            RequireStructure = true,
            Description = "PNG Image",
            Header = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A },
            End = EndStrategy.Footer,
            Footer = new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 },
            MaxSize = 128 * 1024 * 1024,
            Validate = b => b.Length > 15 && b[12] == 0x49 && b[13] == 0x48 && b[14] == 0x44 && b[15] == 0x52,
            GenuineHeader = b => b.Length > 15 && b[8] == 0 && b[9] == 0 && b[10] == 0 && b[11] == 0x0D
        });
        // Validate needs 0x37 or 0x39 at index 4, followed by 0x61. GenuineHeader rejects a start
        // where bytes 6-7 are both zero or bytes 8-9 are both zero. For example, 00 00 10 00 at
        // 6-9 fails on the first pair.
        list.Add(new FileSignature
        {
            Extension = "gif",
            Measure = FormatWalkers.Gif,
            RequireStructure = true,
            Description = "GIF Image",
            Header = Encoding.ASCII.GetBytes("GIF8"),
            End = EndStrategy.Footer,
            Footer = new byte[] { 0x00, 0x3B },
            MaxSize = 32 * 1024 * 1024,
            Validate = b => b.Length > 5 && (b[4] == 0x37 || b[4] == 0x39) && b[5] == 0x61,
            GenuineHeader = b => b.Length > 9 && ((b[6] | b[7]) != 0 && (b[8] | b[9]) != 0)
        });
        // Validate needs the four bytes at 6-9 to be zero and the 32-bit value at 14 to be one of
        // the seven listed numbers. It needs 18 bytes because that value ends at index 17.
        list.Add(new FileSignature
        {
            Extension = "bmp",
            Measure = FormatWalkers.Bmp,
            RequireStructure = true,
            Description = "Bitmap Image",
            Header = new byte[] { 0x42, 0x4D },
            End = EndStrategy.LengthInHeader,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 128,
            Validate = b => b.Length > 17 && b[6] == 0 && b[7] == 0 && b[8] == 0 && b[9] == 0
                            && BitConverter.ToUInt32(b, 14) is 12 or 40 or 52 or 56 or 64 or 108 or 124
        });
        // ExtensionFromHeader names the match "cr2" when bytes 8 and 9 are 'C' and 'R', and
        // returns null otherwise so "tif" stands. The separate cr2 entry below carries those same
        // ten bytes in its header and also has a 1 MiB minimum size.
        list.Add(new FileSignature
        {
            Extension = "tif",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "TIFF Image",
            Header = new byte[] { 0x49, 0x49, 0x2A, 0x00 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            GenuineHeader = TiffStart,
            ExtensionFromHeader = b => b.Length > 9 && b[8] == 'C' && b[9] == 'R' ? "cr2" : null
        });
        // The four leading bytes are wildcards because they hold the box length, which varies from
        // file to file. LengthFromHeader reads those same four bytes through IsoBoxLength, and
        // IsoStart checks them again as the box size.
        list.Add(new FileSignature
        {
            Extension = "heic",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "HEIC Image",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x68, 0x65, 0x69, 0x63 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.LengthInHeader,
            MaxSize = 64 * 1024 * 1024,
            LengthFromHeader = IsoBoxLength,
            GenuineHeader = IsoStart
        });
        // The header extends the little-endian TIFF start with 0x10 at index 4. GenuineHeader
        // therefore passes TiffStart, which reads that 32-bit value as 16, inside its 8 to 64 MiB
        // range.
        list.Add(new FileSignature
        {
            Extension = "cr2",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Canon Raw",
            Header = new byte[] { 0x49, 0x49, 0x2A, 0x00, 0x10, 0x00, 0x00, 0x00, 0x43, 0x52 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024,
            GenuineHeader = TiffStart
        });
        // Has the same ftyp layout and the same length and genuineness checks as the first heic
        // entry, but its own brand bytes at 8-11 and a 256 MiB cap.
        list.Add(new FileSignature
        {
            Extension = "cr3",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "Canon Raw (CR3)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x63, 0x72, 0x78, 0x20 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.LengthInHeader,
            MaxSize = 256 * 1024 * 1024,
            LengthFromHeader = IsoBoxLength,
            GenuineHeader = IsoStart
        });
        // The header is just the four-byte big-endian TIFF start, so any big-endian TIFF also
        // matches here. TiffStart reads the offset at 4 big-endian because b[0] is 77.
        list.Add(new FileSignature
        {
            Extension = "nef",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Nikon Raw",
            Header = new byte[] { 0x4D, 0x4D, 0x00, 0x2A },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 512,
            GenuineHeader = TiffStart
        });
        // There is no GenuineHeader. Only the eight header bytes (offset 8 at index 4) and the 1
        // MiB minimum separate this entry from other little-endian TIFF starts.
        list.Add(new FileSignature
        {
            Extension = "arw",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Sony Raw",
            Header = new byte[] { 0x49, 0x49, 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024
        });
        // The eight-byte header matches any ftyp box, so it also covers starts that the longer
        // ftyp entries (heic, cr3, mov, m4a, avif) match. ExtensionFromHeader hands the four brand
        // bytes at 8-11 to FormatWalkers.ExtensionFor and uses whatever it returns. The 8L literal
        // keeps the 8 GiB product in long arithmetic; as an int constant expression it would
        // overflow and not compile.
        list.Add(new FileSignature
        {
            Extension = "mp4",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "MP4 Video",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.LengthInHeader,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            LengthFromHeader = null,
            GenuineHeader = IsoStart,
            ExtensionFromHeader = b => b.Length > 11 ? FormatWalkers.ExtensionFor(Encoding.ASCII.GetString(b, 8, 4)) : null
        });
        // Carries its brand at 8-11 like the other ftyp entries, but uses EndStrategy.FixedSpan
        // instead of a header length.
        list.Add(new FileSignature
        {
            Extension = "mov",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "QuickTime Video",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            GenuineHeader = IsoStart
        });
        // Validate picks this RIFF entry by "AVI " at 8-11. LengthFromHeader adds 8 to the 32-bit
        // size at 4, so a size of 1,000,000 gives 1,000,008. The 8L makes the sum long, so a size
        // near uint.MaxValue does not wrap.
        list.Add(new FileSignature
        {
            Extension = "avi",
            Measure = FormatWalkers.Riff,
            RequireStructure = true,
            Description = "AVI Video",
            Header = Encoding.ASCII.GetBytes("RIFF"),
            End = EndStrategy.LengthInHeader,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            Validate = b => b.Length > 11 && Encoding.ASCII.GetString(b, 8, 4) == "AVI ",
            LengthFromHeader = b => b.Length >= 8 ? BitConverter.ToUInt32(b, 4) + 8L : null,
            GenuineHeader = RiffStart
        });
        // After four wildcard bytes, the only fixed byte is 0x47 at index 4. There is no Validate
        // or GenuineHeader, so the header test is this single byte.
        list.Add(new FileSignature
        {
            Extension = "mts",
            Measure = FormatWalkers.M2ts,
            RequireStructure = true,
            Description = "Camcorder Video (AVCHD)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x47 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 256 * 1024
        });
        // The header is the single byte 0x47. Validate needs bit 7 of b[1] clear and the top two
        // bits of b[3] not equal to 01. For example, b[3] = 0x10 passes and b[3] = 0x50 fails.
        list.Add(new FileSignature
        {
            Extension = "ts",
            Measure = FormatWalkers.MpegTs,
            RequireStructure = true,
            Description = "MPEG Transport Stream Video",
            Header = new byte[] { 0x47 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 256 * 1024,
            Validate = b => b.Length > 3 && (b[1] & 0x80) == 0 && (b[3] & 0xC0) != 0x40
        });
        // Four fixed bytes and no predicates. This is one of the few video entries without
        // RequireStructure.
        list.Add(new FileSignature
        {
            Extension = "mkv",
            Measure = FormatWalkers.Matroska,
            Description = "Matroska Video",
            Header = new byte[] { 0x1A, 0x45, 0xDF, 0xA3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024
        });
        // Validate accepts b[4] when its top two bits are 01 or its top nibble is 0010. For
        // example, 0x44 passes the first test, 0x21 passes the second, and 0x84 fails both.
        list.Add(new FileSignature
        {
            Extension = "mpg",
            Measure = FormatWalkers.MpegProgramStream,
            RequireStructure = true,
            FollowOn = true,
            Description = "MPEG Video (DVD, Camcorder)",
            Header = new byte[] { 0x00, 0x00, 0x01, 0xBA },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            Validate = b => b.Length > 4 && ((b[4] & 0xC0) == 0x40 || (b[4] & 0xF0) == 0x20)
        });
        // Validate and GenuineHeader both call FormatWalkers.DhavHeaderHolds, so for this entry
        // the two checks always give the same answer.
        list.Add(new FileSignature
        {
            Extension = "dav",
            Measure = FormatWalkers.Dhav,
            RequireStructure = true,
            FollowOn = true,
            Description = "Dahua CCTV Video (DAV)",
            Header = Encoding.ASCII.GetBytes("DHAV"),
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 4 * 1024,
            Validate = b => FormatWalkers.DhavHeaderHolds(b),
            GenuineHeader = b => FormatWalkers.DhavHeaderHolds(b)
        });
        // A second dav entry with a different header and walker. It has no predicates, so the five
        // header bytes decide the match.
        list.Add(new FileSignature
        {
            Extension = "dav",
            Measure = FormatWalkers.DahuaFile,
            RequireStructure = true,
            Description = "Dahua CCTV Video (DAV)",
            Header = Encoding.ASCII.GetBytes("DAHUA"),
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 4 * 1024
        });
        // Validate requires b[4], b[5] and b[7] each to fall in its listed set and needs at least
        // eight bytes. b[6] is not tested.
        list.Add(new FileSignature
        {
            Extension = "h264",
            Measure = FormatWalkers.H264Stream,
            RequireStructure = true,
            Description = "H.264 Video Stream",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x01 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            Validate = b => b.Length > 7
                            && b[4] is 0x27 or 0x47 or 0x67
                            && b[5] is 0x2C or 0x42 or 0x4D or 0x58 or 0x64 or 0x6E or 0x7A or 0xF4
                            && b[7] is 0x09 or 0x0A or 0x0B or 0x0C or 0x0D or 0x14 or 0x15 or 0x16
                                     or 0x1E or 0x1F or 0x20 or 0x28 or 0x29 or 0x2A or 0x32 or 0x33
                                     or 0x34 or 0x3C or 0x3D or 0x3E
        });
        // The six-byte header is followed by a Validate that needs 0xFF at both index 8 and index
        // 9, so the buffer must hold at least ten bytes.
        list.Add(new FileSignature
        {
            Extension = "h265",
            Measure = FormatWalkers.H265Stream,
            RequireStructure = true,
            Description = "H.265 Video Stream (HEVC)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x40, 0x01 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            Validate = b => b.Length > 9 && b[8] == 0xFF && b[9] == 0xFF
        });
        // GenuineHeader needs: b[3] from 2 to 4, b[4] not 0xFF, the low nibble of b[5] zero, and
        // the OR of bytes 6-9 below 0x80. The OR is below 0x80 only when none of the four bytes
        // has its top bit set, so 00 00 0F 76 passes and 00 80 00 00 fails.
        list.Add(new FileSignature
        {
            Extension = "mp3",
            Measure = FormatWalkers.Mp3,
            RequireStructure = true,
            Description = "MP3 Audio",
            Header = Encoding.ASCII.GetBytes("ID3"),
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 16 * 1024,
            GenuineHeader = b => b.Length > 9 && b[3] is >= 2 and <= 4 && b[4] != 0xFF && (b[5] & 0x0F) == 0
                                  && (b[6] | b[7] | b[8] | b[9]) < 0x80
        });
        // Uses the same RIFF length rule and RiffStart check as avi; only the "WAVE" tag at 8-11
        // separates it.
        list.Add(new FileSignature
        {
            Extension = "wav",
            Measure = FormatWalkers.Riff,
            RequireStructure = true,
            Description = "WAV Audio",
            Header = Encoding.ASCII.GetBytes("RIFF"),
            End = EndStrategy.LengthInHeader,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 8 * 1024,
            Validate = b => b.Length > 11 && Encoding.ASCII.GetString(b, 8, 4) == "WAVE",
            LengthFromHeader = b => b.Length >= 8 ? BitConverter.ToUInt32(b, 4) + 8L : null,
            GenuineHeader = RiffStart
        });
        // Validate accepts '1' or '2' at index 5. Each alternative repeats the more-than-six-bytes
        // guard, so a six-byte buffer fails both.
        list.Add(new FileSignature
        {
            Extension = "pdf",
            Measure = FormatWalkers.Pdf,
            Description = "PDF Document",
            Header = Encoding.ASCII.GetBytes("%PDF-"),
            End = EndStrategy.Footer,
            Footer = Encoding.ASCII.GetBytes("%%EOF"),
            MaxSize = 512 * 1024 * 1024,
            Validate = b => (b.Length > 6 && b[5] == '1') || (b.Length > 6 && b[5] == '2')
        });
        // Validate reads up to 19 ASCII characters at offset 30, which must begin with
        // "[Content_Types].xml". With fewer than 49 bytes the read is shorter than 19 characters
        // and StartsWith fails.
        list.Add(new FileSignature
        {
            Extension = "docx",
            Measure = FormatWalkers.Zip,
            RequireStructure = true,
            Description = "Office Document (OOXML)",
            Header = new byte[] { 0x50, 0x4B, 0x03, 0x04 },
            End = EndStrategy.Footer,
            Footer = new byte[] { 0x50, 0x4B, 0x05, 0x06 },
            FooterIsPartOfFile = false,
            MaxSize = 256 * 1024 * 1024,
            Validate = b => b.Length > 40 && Encoding.ASCII.GetString(b, 30, Math.Min(19, b.Length - 30)).StartsWith("[Content_Types].xml", StringComparison.Ordinal),
            GenuineHeader = ZipStart
        });
        // Shares its header and footer with docx but has no Validate. ExtensionFromHeader
        // (ZipHeaderKind) may rename a match to docx, epub, ods, odp or odt from its first entry;
        // otherwise it stays zip.
        list.Add(new FileSignature
        {
            Extension = "zip",
            Measure = FormatWalkers.Zip,
            RequireStructure = true,
            Description = "Zip Archive",
            Header = new byte[] { 0x50, 0x4B, 0x03, 0x04 },
            End = EndStrategy.Footer,
            Footer = new byte[] { 0x50, 0x4B, 0x05, 0x06 },
            FooterIsPartOfFile = false,
            MaxSize = 1L * 1024 * 1024 * 1024,
            GenuineHeader = ZipStart,
            ExtensionFromHeader = ZipHeaderKind
        });
        // The header is the six listed bytes. RarStart then checks the layout that follows them.
        list.Add(new FileSignature
        {
            Extension = "rar",
            Measure = FormatWalkers.Rar,
            RequireStructure = true,
            Description = "RAR Archive",
            Header = new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 },
            End = EndStrategy.FixedSpan,
            MaxSize = 1L * 1024 * 1024 * 1024,
            GenuineHeader = RarStart
        });
        // The 16-byte header includes the trailing NUL character. No predicates are set.
        list.Add(new FileSignature
        {
            Extension = "sqlite",
            Measure = FormatWalkers.Sqlite,
            Description = "SQLite Database",
            Header = Encoding.ASCII.GetBytes("SQLite format 3\0"),
            End = EndStrategy.FixedSpan,
            MaxSize = 512L * 1024 * 1024
        });
        // Uses the same RIFF length rule as avi and wav, selected by "WEBP" at 8-11, with a
        // 64-byte floor.
        list.Add(new FileSignature
        {
            Extension = "webp",
            Measure = FormatWalkers.Riff,
            RequireStructure = true,
            Description = "WebP Image",
            Header = Encoding.ASCII.GetBytes("RIFF"),
            End = EndStrategy.LengthInHeader,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 64,
            Validate = b => b.Length > 11 && Encoding.ASCII.GetString(b, 8, 4) == "WEBP",
            LengthFromHeader = b => b.Length >= 8 ? BitConverter.ToUInt32(b, 4) + 8L : null,
            GenuineHeader = RiffStart
        });
        // Validate needs b[4] == 0 and b[5] equal to 1 or 2; the `is 1 or 2` pattern binds only to
        // b[5].
        list.Add(new FileSignature
        {
            Extension = "psd",
            Measure = FormatWalkers.Psd,
            Description = "Photoshop Document",
            Header = Encoding.ASCII.GetBytes("8BPS"),
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 4 * 1024,
            Validate = b => b.Length > 5 && b[4] == 0 && b[5] is 1 or 2
        });
        list.Add(new FileSignature
        {
            Extension = "ico",
            Measure = FormatWalkers.Ico,
            RequireStructure = true,
            Description = "Windows Icon",
            Header = new byte[] { 0x00, 0x00, 0x01, 0x00 },
            End = EndStrategy.FixedSpan,
            MaxSize = 1024 * 1024,
            MinSize = 64,
            Validate = b =>
            {
                // ToUInt16 at 4 reads bytes 4 and 5, so six bytes are needed before the count can
                // be read.
                if (b.Length <= 5) return false;
                // The 16-bit count at offset 4 is read in host byte order.
                var count = BitConverter.ToUInt16(b, 4);
                // A count of zero or above 64 is rejected. For example, 01 00 at 4-5 gives 1 on a
                // little-endian host and passes.
                return count > 0 && count <= 64;
            }
        });
        // A 15-byte ASCII header with no predicates. The 1 MiB minimum is the only other limit.
        list.Add(new FileSignature
        {
            Extension = "raf",
            Measure = FormatWalkers.Raf,
            Description = "Fujifilm Raw Photo",
            Header = Encoding.ASCII.GetBytes("FUJIFILMCCD-RAW"),
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024
        });
        // The first of three orf headers; the other two are in MoreFormats. This one has no
        // GenuineHeader.
        list.Add(new FileSignature
        {
            Extension = "orf",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Olympus Raw Photo",
            Header = new byte[] { 0x49, 0x49, 0x52, 0x4F, 0x08 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024
        });
        // No RequireStructure and no predicates, so the five header bytes and the 1 MiB minimum
        // decide.
        list.Add(new FileSignature
        {
            Extension = "rw2",
            Measure = FormatWalkers.Tiff,
            Description = "Panasonic Raw Photo",
            Header = new byte[] { 0x49, 0x49, 0x55, 0x00, 0x18 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024
        });
        // GenuineHeader reads the 64-bit value at offset 16 and requires it to be from 30 to 64
        // MiB. That needs 24 bytes.
        list.Add(new FileSignature
        {
            Extension = "wmv",
            Measure = FormatWalkers.Asf,
            RequireStructure = true,
            Description = "Windows Media Video",
            Header = new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C },
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            GenuineHeader = b => b.Length > 23 && BitConverter.ToUInt64(b, 16) is >= 30 and <= 64UL * 1024 * 1024
        });
        // (b[4] & 0xFA) == 0 leaves only bits 0 and 2 free. So 0x05 and 0x01 pass, and 0x03 fails
        // on bit 1.
        list.Add(new FileSignature
        {
            Extension = "flv",
            Measure = FormatWalkers.Flv,
            Description = "Flash Video",
            Header = new byte[] { 0x46, 0x4C, 0x56, 0x01 },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 32 * 1024,
            Validate = b => b.Length > 4 && (b[4] & 0xFA) == 0
        });
        // Same ftyp layout as the other ISO entries, with the brand fixed at 8-11 and a 512 MiB
        // cap.
        list.Add(new FileSignature
        {
            Extension = "m4a",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "AAC Audio (MPEG-4)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x4D, 0x34, 0x41, 0x20 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 512 * 1024 * 1024,
            MinSize = 16 * 1024,
            GenuineHeader = IsoStart
        });
        // Only the top bit of b[4] may be set: 0x80 and 0x00 pass, and 0x01 fails.
        list.Add(new FileSignature
        {
            Extension = "flac",
            Measure = FormatWalkers.Flac,
            Description = "FLAC Audio",
            Header = Encoding.ASCII.GetBytes("fLaC"),
            End = EndStrategy.FixedSpan,
            MaxSize = 1024 * 1024 * 1024,
            MinSize = 16 * 1024,
            Validate = b => b.Length > 4 && (b[4] & 0x7F) == 0
        });
        // Validate needs b[4] == 0. GenuineHeader needs b[5] == 2 and bytes 6-13 all zero.
        // IndexOfAnyExcept returns -1 only when every byte in the span is zero, and the guard
        // needs 14 bytes.
        list.Add(new FileSignature
        {
            Extension = "ogg",
            Measure = FormatWalkers.Ogg,
            RequireStructure = true,
            Description = "Ogg Audio",
            Header = Encoding.ASCII.GetBytes("OggS"),
            End = EndStrategy.FixedSpan,
            MaxSize = 1024 * 1024 * 1024,
            MinSize = 16 * 1024,
            Validate = b => b.Length > 4 && b[4] == 0,
            GenuineHeader = b => b.Length > 13 && b[5] == 2
                                 && b.AsSpan(6, 8).IndexOfAnyExcept((byte)0) < 0
        });
        // Validate needs bytes 4-7 to be 0, 0, 0, 6 exactly, which is eight bytes in all.
        list.Add(new FileSignature
        {
            Extension = "mid",
            Measure = FormatWalkers.Midi,
            RequireStructure = true,
            Description = "MIDI Sequence",
            Header = Encoding.ASCII.GetBytes("MThd"),
            End = EndStrategy.FixedSpan,
            MaxSize = 4 * 1024 * 1024,
            MinSize = 64,
            Validate = b => b.Length > 7 && b[4] == 0 && b[5] == 0 && b[6] == 0 && b[7] == 6
        });
        // GenuineHeader needs the fixed values at 28-33, with b[30] allowed to be 9 or 12. The
        // guard needs 34 bytes.
        list.Add(new FileSignature
        {
            Extension = "doc",
            Measure = FormatWalkers.Ole,
            RequireStructure = true,
            Description = "Legacy Office Document (Word, Excel, or PowerPoint)",
            Header = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 },
            End = EndStrategy.FixedSpan,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 4096,
            GenuineHeader = b => b.Length > 33 && b[28] == 0xFE && b[29] == 0xFF && b[30] is 9 or 12
                                  && b[31] == 0 && b[32] == 6 && b[33] == 0
        });
        // The footer is a single closing brace, so the first "}" found ends the file.
        list.Add(new FileSignature
        {
            Extension = "rtf",
            Measure = FormatWalkers.Rtf,
            RequireStructure = true,
            Description = "Rich Text Document",
            Header = Encoding.ASCII.GetBytes("{\\rtf1"),
            End = EndStrategy.Footer,
            Footer = Encoding.ASCII.GetBytes("}"),
            MaxSize = 64 * 1024 * 1024,
            MinSize = 128
        });
        // Has a ten-byte ASCII header and no predicates. The preview variant with its own binary
        // header is in MoreFormats.
        list.Add(new FileSignature
        {
            Extension = "eps",
            Measure = FormatWalkers.PostScript,
            Description = "PostScript / EPS Artwork",
            Header = Encoding.ASCII.GetBytes("%!PS-Adobe"),
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024
        });
        // GenuineHeader needs 'S' at 8 and one of 'A', 'M', 'O' at 9. ExtensionFromHeader returns
        // "ost" only for 'O'; otherwise it returns null and "pst" stands.
        list.Add(new FileSignature
        {
            Extension = "pst",
            Measure = FormatWalkers.Pst,
            RequireStructure = true,
            Description = "Outlook Mail Store",
            Header = Encoding.ASCII.GetBytes("!BDN"),
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 256 * 1024,
            GenuineHeader = b => b.Length > 9 && b[8] == 'S' && b[9] is (byte)'A' or (byte)'M' or (byte)'O',
            ExtensionFromHeader = b => b.Length > 9 && b[8] == 'S' && b[9] == 'O' ? "ost" : null
        });
        // Has no Measure. Validate only needs bytes 4 and 5 to be in 0x30..0x39.
        list.Add(new FileSignature
        {
            Extension = "dwg",
            Description = "AutoCAD Drawing",
            Header = Encoding.ASCII.GetBytes("AC10"),
            End = EndStrategy.FixedSpan,
            MaxSize = 512 * 1024 * 1024,
            MinSize = 4096,
            Validate = b => b.Length > 5 && b[4] is >= 0x30 and <= 0x39 && b[5] is >= 0x30 and <= 0x39
        });
        // GenuineHeader needs b[6] == 0 and FormatWalkers.Crc32 over bytes 12-31 to equal the
        // 32-bit value at 8. The 32-byte guard covers the whole 20-byte span.
        list.Add(new FileSignature
        {
            Extension = "7z",
            Measure = FormatWalkers.SevenZip,
            RequireStructure = true,
            Description = "7-Zip Archive",
            Header = new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C },
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            GenuineHeader = b => b.Length >= 32 && b[6] == 0 && FormatWalkers.Crc32(b.AsSpan(12, 20)) == BitConverter.ToUInt32(b, 8)
        });
        // Validate needs the top three bits of b[3] clear, b[8] equal to 0, 2 or 4, and b[9] at
        // most 13 or exactly 255. For example, b[3] = 0x08 passes and b[3] = 0x20 fails.
        list.Add(new FileSignature
        {
            Extension = "gz",
            Description = "Gzip Archive",
            Header = new byte[] { 0x1F, 0x8B, 0x08 },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 128,
            Validate = b => b.Length > 9 && (b[3] & 0xE0) == 0 && b[8] is 0 or 2 or 4 && (b[9] <= 13 || b[9] == 255)
        });
        // Index 3 is a wildcard, so the 0x00 written there is never compared. Validate then limits
        // that byte to 0x31..0x39.
        list.Add(new FileSignature
        {
            Extension = "bz2",
            Description = "Bzip2 Archive",
            Header = new byte[] { 0x42, 0x5A, 0x68, 0x00, 0x31, 0x41, 0x59, 0x26, 0x53, 0x59 },
            HeaderWildcards = new[] { 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 128,
            Validate = b => b.Length > 3 && b[3] is >= 0x31 and <= 0x39
        });
        // Validate needs the 32-bit value at 4 to be zero. LengthFromHeader takes the 32-bit value
        // at 8 as the whole length, adds nothing to it, and needs 12 bytes.
        list.Add(new FileSignature
        {
            Extension = "cab",
            Description = "Windows Cabinet",
            Header = Encoding.ASCII.GetBytes("MSCF"),
            End = EndStrategy.LengthInHeader,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 7 && BitConverter.ToUInt32(b, 4) == 0,
            LengthFromHeader = b => b.Length >= 12 ? BitConverter.ToUInt32(b, 8) : null
        });

        // MoreFormats is an iterator, and AddRange enumerates it completely here, so its entries
        // follow the ones above in the same order.
        list.AddRange(MoreFormats());

        // Only Header lengths count here; HeaderOffset does not, so the iso entry's 32768 offset
        // is not reflected. With tar's 262-byte header (257 wildcards plus five letters), this is
        // 262. The value replaces the initial 16.
        LongestHeader = list.Max(s => s.Header.Length);
        return list;
    }

    /// <summary>
    /// Holds 16 until Build runs on the first read of All, and the computed maximum after that. Any
    /// code that sizes a buffer from it should read All first.
    /// </summary>
    public static int LongestHeader { get; private set; } = 16;

    /// <summary>
    /// Every ISO base media box begins with its own length; a value outside a modest range is
    /// not taken for a box.
    /// </summary>
    private static long? IsoBoxLength(byte[] b)
    {
        // Fewer than eight bytes yields null.
        if (b.Length < 8) return null;
        // Reads bytes 0-3 big-endian. Each byte is cast to long before shifting, so a leading byte
        // of 0x80 or more cannot make the value negative as an int shift would.
        long length = ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
        // For example, 00 00 00 18 returns 24, 00 00 00 08 returns null because it is not above 8,
        // and 20 00 00 00 equals 1 << 29 and also returns null.
        return length is <= 8 or >= (1 << 29) ? null : length;
    }

    /// <summary>
    /// An iterator: its body runs only as the sequence is enumerated, which happens in Build's
    /// AddRange, so each entry is created once along with the catalog.
    /// </summary>
    private static IEnumerable<FileSignature> MoreFormats()
    {
        // Differs from the orf header in Build only at index 3, and unlike that entry it also
        // applies TiffStart.
        yield return new FileSignature
        {
            Extension = "orf",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Olympus Raw Photo",
            Header = new byte[] { 0x49, 0x49, 0x52, 0x53, 0x08 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024,
            GenuineHeader = TiffStart
        };
        // TiffStart reads the offset at 4 big-endian here because b[0] is 77.
        yield return new FileSignature
        {
            Extension = "orf",
            Measure = FormatWalkers.Tiff,
            RequireStructure = true,
            Description = "Olympus Raw Photo (Big-Endian)",
            Header = new byte[] { 0x4D, 0x4D, 0x4F, 0x52, 0x00 },
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024,
            GenuineHeader = TiffStart
        };
        // A 14-byte header with no Measure and no predicates.
        yield return new FileSignature
        {
            Extension = "crw",
            Description = "Canon Raw Photo (CRW)",
            Header = new byte[] { 0x49, 0x49, 0x1A, 0x00, 0x00, 0x00, 0x48, 0x45, 0x41, 0x50, 0x43, 0x43, 0x44, 0x52 },
            End = EndStrategy.FixedSpan,
            MaxSize = 32 * 1024 * 1024,
            MinSize = 64 * 1024
        };
        // Validate needs the big-endian 32-bit value at 4 to be from 16 to 1048576, b[8] == 0, and
        // 'P', 'R', 'D' at 9-11, which is twelve bytes.
        yield return new FileSignature
        {
            Extension = "mrw",
            Measure = FormatWalkers.Mrw,
            Description = "Minolta Raw Photo",
            Header = new byte[] { 0x00, 0x4D, 0x52, 0x4D },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 1024 * 1024,
            Validate = b => b.Length > 11
                            && BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4)) is >= 16 and <= 1048576
                            && b[8] == 0 && b[9] == 'P' && b[10] == 'R' && b[11] == 'D'
        };
        // Validate needs b[6] from 2 to 4 and b[7] == 0, so eight bytes in all.
        yield return new FileSignature
        {
            Extension = "x3f",
            Description = "Sigma Raw Photo",
            Header = Encoding.ASCII.GetBytes("FOVb"),
            End = EndStrategy.FixedSpan,
            MaxSize = 128 * 1024 * 1024,
            MinSize = 1024 * 1024,
            Validate = b => b.Length > 7 && b[6] is >= 2 and <= 4 && b[7] == 0
        };
        // An ftyp entry with its own brand bytes and a 256-byte floor; it uses FixedSpan, not a
        // header length.
        yield return new FileSignature
        {
            Extension = "avif",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "AVIF Image",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x61, 0x76, 0x69, 0x66 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 256,
            GenuineHeader = IsoStart
        };
        // A second heic entry with a different brand at 8-11. Unlike the first, it ends by
        // FixedSpan, and it has a 1 KiB floor.
        yield return new FileSignature
        {
            Extension = "heic",
            Measure = FormatWalkers.IsoMedia,
            RequireStructure = true,
            Description = "HEIF Image",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x66, 0x74, 0x79, 0x70, 0x6D, 0x69, 0x66, 0x31 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 1024,
            GenuineHeader = IsoStart
        };
        // The first four bytes are fixed here rather than wildcards, so only a box with exactly
        // that length value matches.
        yield return new FileSignature
        {
            Extension = "jp2",
            Measure = FormatWalkers.Jp2,
            Description = "JPEG 2000 Image",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A },
            End = EndStrategy.FixedSpan,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 256
        };
        // Has the same fixed-length box layout as jp2 but a different four-byte type.
        yield return new FileSignature
        {
            Extension = "jxl",
            Measure = FormatWalkers.JpegXl,
            Description = "JPEG XL Image",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20, 0x0D, 0x0A, 0x87, 0x0A },
            End = EndStrategy.FixedSpan,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 128
        };
        // Validate accepts either "file\0" at 9-13, or 'v', three ASCII digits and a NUL at 9-13.
        // Both need 14 bytes.
        yield return new FileSignature
        {
            Extension = "xcf",
            Description = "GIMP Image",
            Header = Encoding.ASCII.GetBytes("gimp xcf "),
            End = EndStrategy.FixedSpan,
            MaxSize = 512 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 13 && (Encoding.ASCII.GetString(b, 9, 5) == "file\0"
                            || (b[9] == 'v' && char.IsAsciiDigit((char)b[10]) && char.IsAsciiDigit((char)b[11]) && char.IsAsciiDigit((char)b[12]) && b[13] == 0))
        };
        // Validate needs the eight ASCII characters "DOCUMENT" at 16-23, following the 16-byte
        // header.
        yield return new FileSignature
        {
            Extension = "indd",
            Description = "InDesign Document",
            Header = new byte[] { 0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D },
            End = EndStrategy.FixedSpan,
            MaxSize = 1024L * 1024 * 1024,
            MinSize = 65536,
            Validate = b => b.Length > 23 && Encoding.ASCII.GetString(b, 16, 8) == "DOCUMENT"
        };
        // Validate needs the 32-bit value at 4 to equal 30 and the value at 8 to be non-zero. The
        // length is then taken from the offset and length pairs.
        yield return new FileSignature
        {
            Extension = "eps",
            Description = "EPS Artwork with Preview",
            Header = new byte[] { 0xC5, 0xD0, 0xD3, 0xC6 },
            End = EndStrategy.LengthInHeader,
            MaxSize = 512L * 1024 * 1024,
            MinSize = 256,
            Validate = b => b.Length > 29 && BitConverter.ToUInt32(b, 4) == 30 && BitConverter.ToUInt32(b, 8) > 0,
            LengthFromHeader = b =>
            {
                // The last pair read starts at 20 and its length ends at 28, so 30 bytes covers
                // every read.
                if (b.Length < 30) return null;
                long end = 0;
                // Visits offsets 4, 12 and 20, giving three pairs: (4,8), (12,16) and (20,24).
                for (int at = 4; at <= 20; at += 8)
                {
                    long offset = BitConverter.ToUInt32(b, at), length = BitConverter.ToUInt32(b, at + 4);
                    // Pairs with a zero offset or a zero length are skipped. For (30, 5000), (0,
                    // 0) and (5030, 200), end becomes 5230.
                    if (offset > 0 && length > 0) end = Math.Max(end, offset + length);
                }
                // An end of 30 or less would fall inside the header itself, so null is returned.
                return end > 30 ? end : null;
            }
        };
        // Validate needs whitespace right after "<svg". GenuineHeader applies Printable to every
        // byte of the buffer it is given.
        yield return new FileSignature
        {
            Extension = "svg",
            Measure = FormatWalkers.Svg,
            RequireStructure = true,
            Description = "SVG Drawing",
            Header = Encoding.ASCII.GetBytes("<svg"),
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 64,
            Validate = b => b.Length > 4 && b[4] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n',
            GenuineHeader = Printable,
            IsText = true
        };
        // The four length bytes are wildcards, and the type at 4-7 is fixed.
        yield return new FileSignature
        {
            Extension = "mov",
            Measure = FormatWalkers.QuickTimeLegacy,
            RequireStructure = true,
            Description = "QuickTime Video (Without File Type)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x6D, 0x6F, 0x6F, 0x76 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024
        };
        // The same layout as the previous entry with a different four-byte type.
        yield return new FileSignature
        {
            Extension = "mov",
            Measure = FormatWalkers.QuickTimeLegacy,
            RequireStructure = true,
            Description = "QuickTime Video (Media First)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x6D, 0x64, 0x61, 0x74 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024
        };
        // The length bytes are fixed to 8 here, so this entry has no wildcards.
        yield return new FileSignature
        {
            Extension = "mov",
            Measure = FormatWalkers.QuickTimeLegacy,
            RequireStructure = true,
            Description = "QuickTime Video (Wide)",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x08, 0x77, 0x69, 0x64, 0x65 },
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024
        };
        // Validate needs b[14] from 1 to 4 and b[15] == 0, following the 14-byte header.
        yield return new FileSignature
        {
            Extension = "mxf",
            Measure = FormatWalkers.Mxf,
            Description = "MXF Professional Video",
            Header = new byte[] { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0D, 0x01, 0x02, 0x01, 0x01, 0x02 },
            End = EndStrategy.FixedSpan,
            MaxSize = 16L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024,
            Validate = b => b.Length > 15 && b[14] is >= 1 and <= 4 && b[15] == 0
        };
        // Indices 0-3 are wildcards in the header compare, but Validate still reads them as a
        // big-endian 32-bit value that must be from 32 to 65536. For example, 00 00 01 00 gives
        // 256 and passes. b[7] must be 0x31 or 0x32.
        yield return new FileSignature
        {
            Extension = "r3d",
            Description = "RED Camera Raw Video",
            Header = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x52, 0x45, 0x44 },
            HeaderWildcards = new[] { 0, 1, 2, 3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 1024 * 1024,
            Validate = b => b.Length > 7 && b[7] is 0x31 or 0x32
                            && BinaryPrimitives.ReadUInt32BigEndian(b) is >= 32 and <= 65536
        };
        // Validate needs the big-endian 32-bit value at 4 to be 18 or 19, b[8] == 0 and b[9] at
        // most 1.
        yield return new FileSignature
        {
            Extension = "rm",
            Measure = FormatWalkers.RealMedia,
            Description = "RealMedia Video",
            Header = Encoding.ASCII.GetBytes(".RMF"),
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 16 * 1024,
            Validate = b => b.Length > 9 && BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4)) is 18 or 19 && b[8] == 0 && b[9] <= 1
        };
        // Takes b[1] = 0xFB as an example: 0xFB & 0xE0 = 0xE0, 0xFB & 0x18 = 0x18, not 0x08, and
        // 0xFB & 0x06 = 0x02, so all three pass. Then b[2] = 0x90 passes, since 0x90 >> 4 = 9 and
        // (0x90 >> 2) & 3 = 0. b[2] = 0xF0 fails because its top nibble is 15.
        yield return new FileSignature
        {
            Extension = "mp3",
            Measure = FormatWalkers.Mp3Stream,
            RequireStructure = true,
            Description = "MP3 Audio (No Tag)",
            Header = new byte[] { 0xFF },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 16 * 1024,
            Validate = b => b.Length > 2 && (b[1] & 0xE0) == 0xE0 && (b[1] & 0x18) != 0x08 && (b[1] & 0x06) == 0x02
                                      && (b[2] >> 4) is not (0 or 15) && ((b[2] >> 2) & 3) != 3
        };
        // Shares the one-byte header with the untagged mp3 entry, and Validate splits them. 0xF1
        // at index 1 passes here (0xF1 & 0xF6 = 0xF0) but fails mp3 (0xF1 & 0x06 = 0). 0xFB fails
        // here (0xF2). Bits 2-5 of b[2] must also be below 13.
        yield return new FileSignature
        {
            Extension = "aac",
            Measure = FormatWalkers.Adts,
            RequireStructure = true,
            Description = "AAC Audio (ADTS)",
            Header = new byte[] { 0xFF },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 8 * 1024,
            Validate = b => b.Length > 5 && (b[1] & 0xF6) == 0xF0 && ((b[2] >> 2) & 0xF) < 13
        };
        // Validate accepts a line feed at index 5, or "-WB\n" at 5-8. Its guard needs nine bytes.
        yield return new FileSignature
        {
            Extension = "amr",
            Measure = FormatWalkers.Amr,
            Description = "AMR Voice Recording",
            Header = Encoding.ASCII.GetBytes("#!AMR"),
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 64,
            Validate = b => b.Length > 8 && (b[5] == 0x0A || Encoding.ASCII.GetString(b, 5, 4) == "-WB\n")
        };
        // Validate needs one of the two form types at 8-11 and one of the listed chunk names at
        // 12-15. LengthFromHeader adds 8 to the big-endian 32-bit value at 4, so 0x00010000 gives
        // 65544.
        yield return new FileSignature
        {
            Extension = "aiff",
            Description = "AIFF Audio",
            Header = Encoding.ASCII.GetBytes("FORM"),
            End = EndStrategy.LengthInHeader,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 15 && Encoding.ASCII.GetString(b, 8, 4) is "AIFF" or "AIFC"
                            && Encoding.ASCII.GetString(b, 12, 4) is "COMM" or "NAME" or "COMT" or "FVER" or "AUTH" or "(c) " or "ANNO" or "ID3 " or "APPL" or "MARK" or "INST",
            LengthFromHeader = b => b.Length >= 8 ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4)) + 8L : null
        };
        // Validate accepts a 16-bit value at 4 from 1000 to 5000, but LengthFromHeader only
        // answers when that value is at least 3980.
        yield return new FileSignature
        {
            Extension = "ape",
            Description = "Monkey's Audio",
            Header = Encoding.ASCII.GetBytes("MAC "),
            End = EndStrategy.LengthInHeader,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 4096,
            Validate = b => b.Length > 5 && BitConverter.ToUInt16(b, 4) is >= 1000 and <= 5000,
            LengthFromHeader = b =>
            {
                // Values from 1000 to 3979 pass Validate but give no length here, as does a buffer
                // shorter than 36 bytes.
                if (b.Length < 36 || BitConverter.ToUInt16(b, 4) < 3980) return null;
                long length = 0;
                // Sums five 32-bit values, at offsets 8, 12, 16, 20 and 24.
                for (int at = 8; at <= 24; at += 4) length += BitConverter.ToUInt32(b, at);
                // The value at 28 is added as the high 32 bits, so 1 there alone contributes
                // 4294967296.
                length += (long)BitConverter.ToUInt32(b, 28) << 32;
                // The value at 32 completes the sum. It is the last four bytes within the 36-byte
                // guard.
                length += BitConverter.ToUInt32(b, 32);
                // A total of 52 or less is treated as no length.
                return length > 52 ? length : null;
            }
        };
        // Validate needs 0, 1, 0, 0 at 4-7 and "desc" at 8-11.
        yield return new FileSignature
        {
            Extension = "caf",
            Measure = FormatWalkers.Caf,
            Description = "Core Audio File",
            Header = Encoding.ASCII.GetBytes("caff"),
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 15 && b[4] == 0 && b[5] == 1 && b[6] == 0 && b[7] == 0
                            && Encoding.ASCII.GetString(b, 8, 4) == "desc"
        };
        // Validate compares bytes 48-63 with the second 16-byte table, so 64 bytes must be
        // available.
        yield return new FileSignature
        {
            Extension = "one",
            Measure = FormatWalkers.OneNote,
            Description = "OneNote Section",
            Header = new byte[] { 0xE4, 0x52, 0x5C, 0x7B, 0x8C, 0xD8, 0xA7, 0x4D, 0xAE, 0xB1, 0x53, 0x78, 0xD0, 0x29, 0x96, 0xD3 },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 63 && b.AsSpan(48, 16).SequenceEqual(new byte[] { 0x3F, 0xDD, 0x9A, 0x10, 0x1B, 0x91, 0xF5, 0x49, 0xA5, 0xD0, 0x17, 0x91, 0xED, 0xC8, 0xAE, 0xD8 })
        };
        // Validate needs the 32-bit value at 4 to be 2 or 3 and the value at 8 to be 0x58 or 0x60.
        yield return new FileSignature
        {
            Extension = "chm",
            Measure = FormatWalkers.Chm,
            Description = "Compiled Help File",
            Header = Encoding.ASCII.GetBytes("ITSF"),
            End = EndStrategy.FixedSpan,
            MaxSize = 512 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 11 && BitConverter.ToUInt32(b, 4) is 2 or 3 && BitConverter.ToUInt32(b, 8) is 0x58 or 0x60
        };
        // Produces two entries from one template. Each header is four fixed bytes followed by
        // "Standard Jet DB" or "Standard ACE DB", 19 bytes in all.
        foreach (var (suffix, name, engine) in new[] { ("mdb", "Access Database", "Jet"), ("accdb", "Access Database (2007 and Later)", "ACE") })
        {
            yield return new FileSignature
            {
                Extension = suffix,
                Description = name,
                Header = new byte[] { 0x00, 0x01, 0x00, 0x00 }.Concat(Encoding.ASCII.GetBytes("Standard " + engine + " DB")).ToArray(),
                End = EndStrategy.FixedSpan,
                MaxSize = 2L * 1024 * 1024 * 1024,
                MinSize = 32 * 1024
            };
        }
        // Validate needs 1 at index 8 and 0x0A at index 9.
        yield return new FileSignature
        {
            Extension = "wpd",
            Description = "WordPerfect Document",
            Header = new byte[] { 0xFF, 0x57, 0x50, 0x43 },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 512,
            Validate = b => b.Length > 9 && b[8] == 1 && b[9] == 0x0A
        };
        // Validate needs a space or tab at 5 and "version" at 6-12. GenuineHeader rejects control
        // bytes anywhere in the buffer it is given.
        yield return new FileSignature
        {
            Extension = "xml",
            Measure = FormatWalkers.Xml,
            RequireStructure = true,
            Description = "XML Document",
            Header = Encoding.ASCII.GetBytes("<?xml"),
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 64,
            Validate = b => b.Length > 13 && b[5] is (byte)' ' or (byte)'\t' && Encoding.ASCII.GetString(b, 6, 7) == "version",
            GenuineHeader = Printable,
            IsText = true
        };
        // Two doctype spellings and two tag cases; Html picks the Validate rule from the start
        // text.
        yield return Html("<!DOCTYPE");
        yield return Html("<!doctype");
        yield return Html("<html");
        yield return Html("<HTML");
        // Five starts, one per header line; each entry matches only at that exact text.
        yield return Email("Return-Path: ");
        yield return Email("Received: from ");
        yield return Email("Delivered-To: ");
        yield return Email("MIME-Version: 1.0");
        yield return Email("Message-ID: <");
        // && binds tighter than ||, so Validate needs a printable buffer of more than 32 bytes and
        // then either "- " at 5-6 or an '@' somewhere in the first line.
        yield return new FileSignature
        {
            Extension = "mbox",
            Measure = FormatWalkers.Mbox,
            RequireStructure = true,
            Description = "Mailbox (Thunderbird, Apple Mail, Unix)",
            Header = Encoding.ASCII.GetBytes("From "),
            End = EndStrategy.FixedSpan,
            MaxSize = 16L * 1024 * 1024 * 1024,
            MinSize = 256,
            Validate = b => b.Length > 32 && Printable(b) && (b[5] == '-' && b[6] == ' ' || FirstLine(b).Contains('@')),
            GenuineHeader = Printable,
            IsText = true
        };
        // Index 4 is a wildcard, so the 0xC5 written there is never compared. Validate then
        // accepts 0xC5 or 0xC6 at that index.
        yield return new FileSignature
        {
            Extension = "dbx",
            Description = "Outlook Express Mail Folder",
            Header = new byte[] { 0xCF, 0xAD, 0x12, 0xFE, 0xC5, 0xFD, 0x74, 0x6F, 0x66, 0xE3, 0xD1, 0x11, 0x9A, 0x4E, 0x00, 0xC0 },
            HeaderWildcards = new[] { 4 },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 16 * 1024,
            Validate = b => b.Length > 4 && b[4] is 0xC5 or 0xC6
        };
        // The same text with three different line-ending and padding forms.
        yield return Dxf("  0\r\nSECTION\r\n");
        yield return Dxf("  0\nSECTION\n");
        yield return Dxf("0\r\nSECTION\r\n");
        // Encoding.Unicode is UTF-16 little-endian, two bytes per character. With the four prefix
        // bytes the header is 32 bytes long.
        yield return new FileSignature
        {
            Extension = "skp",
            Description = "SketchUp Model",
            Header = new byte[] { 0xFF, 0xFE, 0xFF, 0x0E }.Concat(Encoding.Unicode.GetBytes("SketchUp Model")).ToArray(),
            End = EndStrategy.FixedSpan,
            MaxSize = 1024L * 1024 * 1024,
            MinSize = 4096
        };
        // Validate needs '-' or '_' at 7, 'v' or 'V' at 8, and three ASCII digits at 9-11.
        yield return new FileSignature
        {
            Extension = "blend",
            Measure = FormatWalkers.Blend,
            Description = "Blender Scene",
            Header = Encoding.ASCII.GetBytes("BLENDER"),
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 11 && b[7] is (byte)'-' or (byte)'_' && b[8] is (byte)'v' or (byte)'V'
                            && char.IsAsciiDigit((char)b[9]) && char.IsAsciiDigit((char)b[10]) && char.IsAsciiDigit((char)b[11])
        };
        // Twenty ASCII bytes (the text ends in two spaces) followed by 0, 0x1A, 0, which makes a
        // 23-byte header.
        yield return new FileSignature
        {
            Extension = "fbx",
            Measure = FormatWalkers.Fbx,
            Description = "FBX 3-D Model",
            Header = Encoding.ASCII.GetBytes("Kaydara FBX Binary  ").Concat(new byte[] { 0, 0x1A, 0 }).ToArray(),
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 512
        };
        // Validate is Printable, so the test covers the whole buffer it is given, not just the
        // header.
        yield return new FileSignature
        {
            Extension = "stl",
            Measure = FormatWalkers.AsciiStl,
            RequireStructure = true,
            Description = "STL 3-D Model (Text)",
            Header = Encoding.ASCII.GetBytes("solid "),
            End = EndStrategy.FixedSpan,
            MaxSize = 512 * 1024 * 1024,
            MinSize = 128,
            Validate = Printable,
            IsText = true
        };
        // Validate needs b[6] == 0 and b[7] at most 0x0F. GenuineHeader compares
        // FormatWalkers.Crc32 of bytes 6-7 with the 32-bit value at 8.
        yield return new FileSignature
        {
            Extension = "xz",
            Measure = FormatWalkers.Xz,
            RequireStructure = true,
            Description = "XZ Archive",
            Header = new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 },
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 32,
            Validate = b => b.Length > 11 && b[6] == 0 && b[7] <= 0x0F,
            GenuineHeader = b => b.Length > 11 && FormatWalkers.Crc32(b.AsSpan(6, 2)) == BitConverter.ToUInt32(b, 8)
        };
        // Validate needs bits 3 and 4 of b[4] clear; for example, 0x24 passes and 0x08 fails.
        yield return new FileSignature
        {
            Extension = "zst",
            Measure = FormatWalkers.Zstd,
            RequireStructure = true,
            Description = "Zstandard Archive",
            Header = new byte[] { 0x28, 0xB5, 0x2F, 0xFD },
            End = EndStrategy.FixedSpan,
            MaxSize = 4L * 1024 * 1024 * 1024,
            MinSize = 32,
            Validate = b => b.Length > 4 && (b[4] & 0x18) == 0
        };
        // Indices 0-256 are wildcards, so only the five letters at 257-261 are compared. This
        // 262-byte header is the longest in the catalog.
        yield return new FileSignature
        {
            Extension = "tar",
            Measure = FormatWalkers.Tar,
            RequireStructure = true,
            Description = "Tar Archive",
            Header = new byte[257].Concat(Encoding.ASCII.GetBytes("ustar")).ToArray(),
            HeaderWildcards = Enumerable.Range(0, 257).ToArray(),
            End = EndStrategy.FixedSpan,
            MaxSize = 8L * 1024 * 1024 * 1024,
            MinSize = 1024,
            GenuineHeader = b => FormatWalkers.TarChecksumHolds(b)
        };
        // The eight header bytes are matched 32768 bytes past the start rather than at the start
        // itself.
        yield return new FileSignature
        {
            Extension = "iso",
            Measure = FormatWalkers.Iso9660,
            RequireStructure = true,
            Description = "CD/DVD Image (ISO 9660)",
            Header = new byte[] { 0x01, 0x43, 0x44, 0x30, 0x30, 0x31, 0x01, 0x00 },
            HeaderOffset = 32768,
            End = EndStrategy.FixedSpan,
            MaxSize = 64L * 1024 * 1024 * 1024,
            MinSize = 64 * 1024
        };
        // Validate needs the 32-bit value at 60 to be from 64 to 65536, and needs 64 bytes.
        yield return new FileSignature
        {
            Extension = "exe",
            Measure = FormatWalkers.Pe,
            RequireStructure = true,
            Description = "Windows Program or Library",
            Header = new byte[] { 0x4D, 0x5A },
            End = EndStrategy.FixedSpan,
            MaxSize = 2L * 1024 * 1024 * 1024,
            MinSize = 1024,
            Validate = b => b.Length > 63 && BitConverter.ToUInt32(b, 60) is >= 64 and <= 65536,
            GenuineHeader = b =>
            {
                // Needs the value at offset 60, so 64 bytes must be present.
                if (b.Length <= 63) return false;
                // The same offset that Validate range-checked.
                uint offset = BitConverter.ToUInt32(b, 60);
                // The offset must leave four bytes inside the buffer. For example, offset 128 in a
                // 512-byte buffer passes (128 ≤ 508) and bytes 128-131 must equal the four listed
                // values. With a 100-byte buffer the same offset returns false, even though
                // Validate passed.
                return offset <= b.Length - 4 && b[offset] == 0x50 && b[offset + 1] == 0x45
                       && b[offset + 2] == 0 && b[offset + 3] == 0;
            }
        };
        // Validate needs the 16-bit value at 10 to be from 2 to 4.
        yield return new FileSignature
        {
            Extension = "kdbx",
            Description = "KeePass Password Database",
            Header = new byte[] { 0x03, 0xD9, 0xA2, 0x9A, 0x67, 0xFB, 0x4B, 0xB5 },
            End = EndStrategy.FixedSpan,
            MaxSize = 256 * 1024 * 1024,
            MinSize = 128,
            Validate = b => b.Length > 11 && BitConverter.ToUInt16(b, 10) is >= 2 and <= 4
        };
        // Differs from the kdbx header only at index 4, and has no predicates.
        yield return new FileSignature
        {
            Extension = "kdb",
            Description = "KeePass 1 Password Database",
            Header = new byte[] { 0x03, 0xD9, 0xA2, 0x9A, 0x65, 0xFB, 0x4B, 0xB5 },
            End = EndStrategy.FixedSpan,
            MaxSize = 64 * 1024 * 1024,
            MinSize = 128
        };
        // Indices 2-3 are wildcards and hold a big-endian 16-bit length. LengthFromHeader adds 4
        // to it, so 0x0A1C gives 2592. The largest result, 65539, stays below the 68 KiB cap.
        yield return new FileSignature
        {
            Extension = "pfx",
            Description = "Certificate with Private Key (PFX)",
            Header = new byte[] { 0x30, 0x82, 0x00, 0x00, 0x02, 0x01, 0x03, 0x30, 0x82 },
            HeaderWildcards = new[] { 2, 3 },
            End = EndStrategy.LengthInHeader,
            MaxSize = 68 * 1024,
            MinSize = 256,
            LengthFromHeader = b => b.Length >= 4 ? 4 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(2)) : null
        };
        // Each start is a different first key, and TorrentStart checks the value that follows it.
        yield return Torrent("d8:announce");
        yield return Torrent("d13:announce-list");
        yield return Torrent("d10:created by");
        yield return Torrent("d7:comment");
        yield return Torrent("d4:info");
    }

    /// <summary>
    /// Validate is chosen once from the start text. For the nine-byte "&lt;!" starts it needs a
    /// space at 9 and "html" in any case at 10-13. For the five-byte tag starts it needs '&gt;', a
    /// space, CR or LF at 5.
    /// </summary>
    private static FileSignature Html(string start) => new()
    {
        Extension = "html",
        Measure = FormatWalkers.Html,
        RequireStructure = true,
        Description = "Web Page",
        Header = Encoding.ASCII.GetBytes(start),
        End = EndStrategy.FixedSpan,
        MaxSize = 64 * 1024 * 1024,
        MinSize = 64,
        Validate = start.StartsWith("<!", StringComparison.Ordinal)
            ? b => b.Length > 14 && b[9] == ' ' && Encoding.ASCII.GetString(b, 10, 4).Equals("html", StringComparison.OrdinalIgnoreCase)
            : b => b.Length > 5 && b[5] is (byte)'>' or (byte)' ' or (byte)'\r' or (byte)'\n',
        GenuineHeader = Printable,
        IsText = true
    };

    /// <summary>
    /// Validate and GenuineHeader are both Printable, so any control byte other than the allowed
    /// ones fails the match.
    /// </summary>
    private static FileSignature Email(string start) => new()
    {
        Extension = "eml",
        Measure = FormatWalkers.Email,
        RequireStructure = true,
        Description = "E-mail Message",
        Header = Encoding.ASCII.GetBytes(start),
        End = EndStrategy.FixedSpan,
        MaxSize = 256 * 1024 * 1024,
        MinSize = 128,
        Validate = Printable,
        GenuineHeader = Printable,
        IsText = true
    };

    /// <summary>
    /// Has neither RequireStructure nor GenuineHeader; Printable over the buffer is the only
    /// content test.
    /// </summary>
    private static FileSignature Dxf(string start) => new()
    {
        Extension = "dxf",
        Measure = FormatWalkers.Dxf,
        Description = "AutoCAD Drawing Exchange (DXF)",
        Header = Encoding.ASCII.GetBytes(start),
        End = EndStrategy.FixedSpan,
        MaxSize = 512 * 1024 * 1024,
        MinSize = 256,
        Validate = Printable,
        IsText = true
    };

    /// <summary>
    /// The lambda captures start, so each entry's GenuineHeader begins reading just after its own
    /// header text.
    /// </summary>
    private static FileSignature Torrent(string start) => new()
    {
        Extension = "torrent",
        Measure = FormatWalkers.Bencode,
        RequireStructure = true,
        Description = "BitTorrent File",
        Header = Encoding.ASCII.GetBytes(start),
        End = EndStrategy.FixedSpan,
        MaxSize = 64 * 1024 * 1024,
        MinSize = 64,
        GenuineHeader = b => TorrentStart(b, start.Length)
    };

    /// <summary>
    /// Checks that a length-prefixed string starts at position at, allowing one 'd' before it. For
    /// "d4:info", a value "d6:length..." skips the 'd', reads 6, finds ':', then checks the
    /// printable text that follows.
    /// </summary>
    private static bool TorrentStart(byte[] b, int at)
    {
        // A single 'd' is skipped, so the value may be a nested dictionary whose first key is what
        // gets checked.
        if (at < b.Length && b[at] == 'd') at++;
        int digits = 0;
        long length = 0;
        // At most six digits are read, so lengths run up to 999999. A seventh digit leaves at on a
        // digit, and the colon test then fails.
        while (at < b.Length && b[at] is >= (byte)'0' and <= (byte)'9' && digits < 6)
        {
            length = length * 10 + (b[at] - '0'); at++; digits++;
        }
        // Rejects a missing length, a length of zero, the buffer running out, or no colon straight
        // after the digits.
        if (digits == 0 || at >= b.Length || b[at] != ':' || length == 0) return false;

        // Up to sixteen bytes of the string after the colon must be printable.
        int available = (int)Math.Min(Math.Min(length, 16), b.Length - at - 1);
        // For a length of 35 with enough buffer, 16 bytes are checked; for a length of 5, five
        // bytes. A colon at the very last index leaves none available, and the result is false.
        return available > 0 && b.AsSpan(at + 1, available).IndexOfAnyExceptInRange((byte)32, (byte)126) < 0;
    }

    /// <summary>
    /// A JPEG start is believed only when its first segment is one of the known kinds and
    /// carries a plausible length and content.
    /// </summary>
    internal static bool JpegStart(byte[] b)
    {
        // Twenty bytes covers every fixed index read below; the furthest text check ("ICC_PROFILE"
        // at 6) ends at index 16.
        if (b.Length < 20 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF) return false;
        // The big-endian segment length from bytes 4-5. For example, 00 10 gives 16.
        int declared = (b[4] << 8) | b[5];

        if (declared < 2) return false;

        // The marker byte at 3 chooses the rule. For example, FF D8 FF E1 00 08 followed by
        // "Exif\0" passes, while an unlisted marker falls to the default and gives false.
        bool plausible = b[3] switch
        {
            0xE0 => declared >= 16 && (Text(b, 6, "JFIF\0") || Text(b, 6, "JFXX\0")),
            0xE1 => declared >= 8 && (Text(b, 6, "Exif\0") || Text(b, 6, "http:")),
            0xE2 => declared >= 16 && Text(b, 6, "ICC_PROFILE"),
            0xEE => Text(b, 6, "Adobe"),
            0xE3 or 0xE8 => declared >= 8 && b.AsSpan(6, 4).IndexOfAnyExceptInRange((byte)32, (byte)126) < 0,
            0xDB => declared >= 67 && b[6] >> 4 <= 1 && (b[6] & 0x0F) <= 3,
            0xC4 => declared >= 19 && b[6] >> 4 <= 1 && (b[6] & 0x0F) <= 3,

            // A baseline frame: 8 or 12 bit precision, non-zero dimensions and one to four components.
            0xC0 => declared >= 11 && b[6] is 8 or 12 && (b[7] | b[8]) != 0 && (b[9] | b[10]) != 0
                     && b[11] is >= 1 and <= 4,
            _ => false
        };
        // Text checks its own bounds, so a short segment text read cannot throw.
        return plausible;
    }

    /// <summary>
    /// An ISO base media file begins with an 'ftyp' box of modest length and a printable brand.
    /// </summary>
    internal static bool IsoStart(byte[] b)
    {
        // Needs 16 bytes and "ftyp" at 4-7 before anything else is read.
        if (b.Length < 16 || b[4] != 'f' || b[5] != 't' || b[6] != 'y' || b[7] != 'p') return false;
        // The box size is read big-endian from the bytes that the ISO entries leave as wildcards.
        uint boxSize = BinaryPrimitives.ReadUInt32BigEndian(b);
        // The size must be from 12 to 4096 and the brand at 8-11 printable. For example, 00 00 00
        // 18 gives 24 and passes; 00 01 00 00 gives 65536 and fails.
        return boxSize >= 12 && boxSize <= 4096 && b.AsSpan(8, 4).IndexOfAnyExceptInRange((byte)32, (byte)126) < 0;
    }

    /// <summary>
    /// Checks a TIFF-style start: two equal order bytes, then a 32-bit offset in that byte order.
    /// </summary>
    internal static bool TiffStart(byte[] b)
    {
        // Bytes 0 and 1 must be equal and either 73 or 77; mixed pairs fail.
        if (b.Length < 8 || b[0] != b[1] || b[0] is not (73 or 77)) return false;
        // 73 selects little-endian reading of bytes 4-7, and 77 selects big-endian.
        uint offset = b[0] == 73 ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(4));
        // For example, 49 49 2A 00 08 00 00 00 gives 8 and passes; an offset of 0 or of 64 MiB or
        // more fails.
        return offset >= 8 && offset < (64 * 1024 * 1024);
    }

    /// <summary>
    /// Needs 16 bytes, a 32-bit size at 4 of at least 4, and printable bytes at 12-15.
    /// </summary>
    internal static bool RiffStart(byte[] b) => b.Length > 15 && BitConverter.ToUInt32(b, 4) >= 4
                                                && b.AsSpan(12, 4).IndexOfAnyExceptInRange((byte)32, (byte)126) < 0;

    /// <summary>
    /// Compression methods a local header may legitimately name: stored, deflated, the common
    /// proprietary ones, and the WinZip AES methods.
    /// </summary>
    private static readonly HashSet<int> ZipMethods = new() { 0, 1, 6, 8, 9, 12, 14, 18, 19, 93, 94, 95, 96, 97, 98, 99 };

    /// <summary>
    /// Checks a local header: a version byte, a known method, bounded name and extra lengths, and a
    /// name without control bytes.
    /// </summary>
    internal static bool ZipStart(byte[] b)
    {
        // 31 bytes guarantees at least one name byte sits in the buffer after the 30-byte fixed
        // part.
        if (b.Length < 31) return false;
        int nameLength = BitConverter.ToUInt16(b, 26);
        // Rejects a version byte above 0x3F, a method at 8 not in ZipMethods, an empty name or one
        // over 1024 bytes, and an extra field over 8192 bytes.
        if (b[4] > 0x3F || !ZipMethods.Contains(BitConverter.ToUInt16(b, 8)) || nameLength > 1024 || nameLength == 0
            || BitConverter.ToUInt16(b, 28) > 8192)
            return false;
        // Only the part of the name inside the buffer is checked. For example, a 19-byte name in a
        // 40-byte buffer has 10 bytes tested.
        int available = Math.Min(nameLength, b.Length - 30);
        // Any byte from 0 to 31 in the name fails the start.
        return b.AsSpan(30, available).IndexOfAnyInRange((byte)0, (byte)31) < 0;
    }

    /// <summary>
    /// A ZIP container is named by the name of its first entry. A stored MIMETYPE entry
    /// gives away what kind of document or book the archive is, so that it is named after
    /// what it is and not as a ZIP archive.
    /// </summary>
    internal static string? ZipHeaderKind(byte[] b)
    {
        // Needs 46 bytes before it tries to name anything.
        if (b.Length < 46) return null;
        int nameLength = BitConverter.ToUInt16(b, 26), extraLength = BitConverter.ToUInt16(b, 28);
        // Returns null unless the whole first name fits inside the buffer.
        if (nameLength > b.Length - 30) return null;

        string name = Encoding.ASCII.GetString(b, 30, nameLength);
        // This name alone gives "docx"; the method is not checked for it.
        if (name == "[Content_Types].xml") return "docx";
        // The mimetype name is only trusted with method 0, because the text after it is read as
        // raw bytes.
        if (name != "mimetype" || BitConverter.ToUInt16(b, 8) != 0) return null;

        // The entry data follows the 30-byte fixed part, the name and the extra field.
        int dataAt = 30 + nameLength + extraLength;
        if (dataAt >= b.Length) return null;

        // Reads at most 64 characters; a shorter tail is read as it is.
        string type = Encoding.ASCII.GetString(b, dataAt, Math.Min(64, b.Length - dataAt));
        // The specific prefixes must be tested before the general opendocument prefix, because
        // that prefix also matches them. Any other opendocument subtype yields "odt".
        if (type.StartsWith("application/epub+zip", StringComparison.Ordinal)) return "epub";
        if (type.StartsWith("application/vnd.oasis.opendocument.spreadsheet", StringComparison.Ordinal)) return "ods";
        if (type.StartsWith("application/vnd.oasis.opendocument.presentation", StringComparison.Ordinal)) return "odp";
        if (type.StartsWith("application/vnd.oasis.opendocument.", StringComparison.Ordinal)) return "odt";
        return null;
    }

    /// <summary>
    /// Accepts two layouts, chosen by b[6]: 0 takes the first branch, and 1 (with b[7] == 0) takes
    /// the second.
    /// </summary>
    internal static bool RarStart(byte[] b)
    {
        if (b.Length < 16) return false;
        // With b[6] == 0, only b[9] is checked.
        if (b[6] == 0) return b[9] == 0x73; // four
        // Any b[6] other than 0 or 1, or a non-zero b[7], is rejected.
        if (b[6] != 1 || b[7] != 0) return false;

        // Skips up to three bytes, from index 12, whose top bit is set.
        int at = 12;
        while (at < 15 && (b[at] & 0x80) != 0) at++;
        // For example, b[12] = 0x85 and b[13] = 0x05 stop the scan at 13, and b[14] must be 0x01.
        // If bytes 12-14 all have the top bit set, at reaches 15 and the result is false.
        return at < 15 && b[at + 1] == 0x01;
    }

    internal static bool Printable(byte[] b)
    {
        // Bytes from 0x20 up, including everything of 0x80 and above, pass. Below 0x20 only tab,
        // LF, FF, CR and ESC pass.
        foreach (byte value in b)
            if (value < 0x20 && value != 0x09 && value != 0x0A && value != 0x0C && value != 0x0D && value != 0x1B) return false;
        // An empty buffer never enters the loop, so it is explicitly rejected here.
        return b.Length > 0;
    }

    private static string FirstLine(byte[] b)
    {
        // The line ends at the first LF, and a preceding CR stays in the string. With no LF, the
        // whole buffer is the line.
        int end = Array.IndexOf(b, (byte)0x0A);
        return Encoding.ASCII.GetString(b, 0, end < 0 ? b.Length : end);
    }

    /// <summary>
    /// The length check runs first, so GetString never reads past the buffer and a short buffer
    /// simply gives false.
    /// </summary>
    private static bool Text(byte[] b, int at, string expected) => b.Length >= at + expected.Length
        && Encoding.ASCII.GetString(b, at, expected.Length) == expected;
}
