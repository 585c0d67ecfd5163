/*
 * Presents a CD image as one flat run of 2,048-byte user sectors that can be read at any byte
 * offset. The static Is* and RawSectorSize checks look at a file's head or tail, and four
 * factories (raw BIN, CUE, NRG, MDS) parse the matching descriptor. Each factory registers runs
 * through Open and Add, calls Finish to sort them and set Length, and disposes the instance if
 * anything throws. Read turns an offset into sectors, finds each sector's run with Find, and
 * copies or extracts its user bytes. Gaps between runs, audio runs and sectors without data stay
 * zero-filled.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Images;

/// <summary>
/// A disc image — CUE/BIN, a raw CD dump, Nero NRG or Alcohol MDF/MDS — read straight from its files.
/// Tracks of any mode may be mixed; sectors are returned as their 2,048 user bytes, with audio and
/// unreadable sectors zeroed.
/// </summary>
internal sealed class OpticalImage : IImageSource, IDisposable
{
    /// <summary>
    /// Replaced by the factory's own description when Finish runs.
    /// </summary>
    public string Format { get; private set; } = "Disc Image";
    /// <summary>
    /// Set by Finish to the end of the furthest run times 2,048, so gaps between runs count toward
    /// it.
    /// </summary>
    public long Length { get; private set; }

    /// <summary>
    /// Every offset and length in Read is measured in these 2,048-byte sectors, whatever the raw
    /// size on disc.
    /// </summary>
    public const int UserBytes = 2048;

    // where a raw sector's 2048-byte user data sits in each layout
    internal enum Layout { Cooked, Mode1, Mode2, Mode2Subheader, Detect, Audio }

    /// <summary>
    /// The 12-byte sync pattern that opens each raw sector; RawSectorSize and the Detect layout
    /// compare against it.
    /// </summary>
    private static readonly byte[] Sync =
    {
        0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00,
    };

    /// <summary>
    /// A block of consecutive image sectors starting at FirstSector, stored in File from FileOffset
    /// at RawSize bytes each, with Layout saying where the user data lies inside each stored
    /// sector.
    /// </summary>
    private sealed record Run(
        long FirstSector, long Sectors, FileStream? File, long FileOffset, int RawSize, Layout Layout);

    /// <summary>
    /// Kept in FirstSector order only after Finish sorts it, and Find's binary search depends on
    /// that order.
    /// </summary>
    private readonly List<Run> _runs = new();
    /// <summary>
    /// Each distinct data file is opened once here, shared by all runs that use it, and closed by
    /// Dispose.
    /// </summary>
    private readonly List<FileStream> _files = new();

    /// <summary>
    /// Instances come only from the factory methods, which leave them fully set up or dispose them.
    /// </summary>
    private OpticalImage() { }

    /// <summary>2,352/2,448 when the file's first sector carries the 12-byte CD sync; otherwise 0.</summary>
    public static int RawSectorSize(ReadOnlySpan<byte> head)
    {
        // The buffer must hold at least 12 bytes and begin with the sync pattern.
        if (head.Length < 12 || !head[..12].SequenceEqual(Sync))
            return 0;
        // A second sync exactly one sector later confirms the size, so the head must hold at least
        // size + 12 bytes; a 2,448-byte check needs 2,460.
        foreach (var size in new[] { 2352, 2448 })
            if (head.Length >= size + 12 && head.Slice(size, 12).SequenceEqual(Sync))
                return size;
        // A first sync with no second one at either distance is not taken as a raw image.
        return 0;
    }

    /// <summary>An Alcohol 120% Media Descriptor Sidecar (.mds).</summary>
    public static bool IsMds(ReadOnlySpan<byte> head) =>
        head.StartsWith("MEDIA DESCRIPTOR"u8);

    /// <summary>A Nero image: its trailer ends in NER5 or NERO.</summary>
    public static bool IsNrg(ReadOnlySpan<byte> tail) =>
        tail.Length >= 12 && (tail[^12..^8].SequenceEqual("NER5"u8) || tail[^8..^4].SequenceEqual("NERO"u8));

    /// <summary>A CUE sheet — an ASCII listing of files and TRACK … MODE … / INDEX … commands.</summary>
    public static bool IsCue(ReadOnlySpan<byte> head, long fileLength)
    {
        // Files over 1 MiB, empty heads, or heads with a NUL byte are rejected as not being a text
        // sheet.
        if (fileLength > 1024 * 1024 || head.Length == 0 || head.IndexOf((byte)0) >= 0)
            return false;
        // Latin-1 maps every byte to a character, so decoding cannot fail on stray bytes.
        var text = Encoding.Latin1.GetString(head);
        // Both a FILE line and a TRACK line must start a line (after spaces) for the head to count
        // as a CUE sheet.
        return Regex.IsMatch(text, @"^\s*FILE\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            && Regex.IsMatch(text, @"^\s*TRACK\s+\d+\s+\S+", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }

    /// <summary>Layout implied by a CUE sheet's TRACK mode, and the sector size the mode implies.</summary>
    private static (Layout L, int user) CueMode(string mode) => mode.ToUpperInvariant() switch
    {
        "MODE1/2048" => (Layout.Cooked, UserBytes),
        "MODE1/2352" => (Layout.Mode1, 2352),
        "MODE2/2048" => (Layout.Cooked, UserBytes),
        "MODE2/2324" => (Layout.Cooked, 2324),
        "MODE2/2336" or "CDI/2336" => (Layout.Mode2Subheader, 2336),
        "MODE2/2352" or "CDI/2352" => (Layout.Mode2, 2352),
        "CDG" => (Layout.Audio, 2448),
        _ => (Layout.Audio, 2352),
    };

    /// <summary>A plain BIN: every 2,352- or 2,448-byte window is one sector.</summary>
    public static OpticalImage FromRawSectors(string path, int rawSize)
    {
        // The whole file becomes one run starting at sector 0, and the Detect layout decides per
        // sector where the data lies.
        var image = new OpticalImage();
        try
        {
            var file = image.Open(path);
            // Integer division drops any trailing partial sector; a 2,352,000-byte file at 2,352
            // bytes gives 1,000 sectors.
            image.Add(0, file.Length / rawSize, file, 0, rawSize, Layout.Detect);
            image.Finish($"Raw CD Image ({rawSize}-Byte Sectors)");
            return image;
        }
        catch { image.Dispose(); throw; }
    }

    /// <summary>A CUE sheet and the data files it names, laid out as runs of sectors.</summary>
    public static OpticalImage FromCue(string cuePath)
    {
        // Relative FILE names in the sheet are resolved against the sheet's own folder.
        var dir = Path.GetDirectoryName(Path.GetFullPath(cuePath)) ?? ".";
        // Only the first 1 MiB of the sheet is read, which is the same size limit IsCue applies.
        string sheet;
        using (var cue = FileAt.OpenRead(cuePath))
            sheet = Encoding.Latin1.GetString(FileAt.Read(cue, 0, 1024 * 1024));

        // parse FILE/TRACK/INDEX in one pass
        var files = new List<(string Name, bool Data, List<(int Number, Layout L, int Raw, long I0,
            long I1, long Pre, long Post)> Tracks)>();
        // Trimming each line also removes the carriage return left behind by CRLF line endings.
        foreach (var raw in sheet.Split('\n'))
        {
            var line = raw.Trim();
            // The name may be quoted (group 1) or bare (group 2); group 3 is the file type word.
            var file = Regex.Match(line, @"^FILE\s+(?:""([^""]*)""|(\S+))\s*(\S*)", RegexOptions.IgnoreCase);
            if (file.Success)
            {
                var name = file.Groups[1].Success ? file.Groups[1].Value : file.Groups[2].Value;
                // Data is false for WAVE, MP3 and AIFF files, and every track under such a file
                // becomes Audio whatever its mode says.
                files.Add((ResolveData(dir, name, cuePath),
                    !Regex.IsMatch(file.Groups[3].Value, "^(WAVE|MP3|AIFF)$", RegexOptions.IgnoreCase), new()));
                continue;
            }
            // TRACK and INDEX lines that come before any FILE line have no file to belong to and
            // are ignored.
            if (files.Count == 0)
                continue;
            var tracks = files[^1].Tracks;
            if ((file = Regex.Match(line, @"^TRACK\s+(\d+)\s+(\S+)", RegexOptions.IgnoreCase)).Success)
            {
                var (layout, user) = CueMode(file.Groups[2].Value);
                if (!files[^1].Data)
                    layout = Layout.Audio;
                // I0 and I1 start at -1, meaning not given; track numbers are taken modulo 1000.
                tracks.Add((int.Parse(file.Groups[1].Value, CultureInfo.InvariantCulture) % 1000, layout,
                    user, -1, -1, 0, 0));
            }
            else if (tracks.Count > 0
                && (file = Regex.Match(line, @"^INDEX\s+(\d+)\s+(\d+):(\d+):(\d+)", RegexOptions.IgnoreCase)).Success)
            {
                // MM:SS:FF becomes sectors at 60 seconds per minute and 75 frames per second, so
                // 00:02:00 is 150.
                var at = Msf(file, 2);
                var index = int.Parse(file.Groups[1].Value, CultureInfo.InvariantCulture) % 1000;
                // Only index 0 and index 1 are kept; any higher index is ignored.
                if (index == 0)
                    tracks[^1] = tracks[^1] with { I0 = at };
                else if (index == 1)
                    tracks[^1] = tracks[^1] with { I1 = at };
            }
            else if (tracks.Count > 0
                && (file = Regex.Match(line, @"^(PREGAP|POSTGAP)\s+(\d+):(\d+):(\d+)", RegexOptions.IgnoreCase)).Success)
            {
                // PREGAP and POSTGAP count sectors that are not stored in the file; they only
                // shift later tracks' sector numbers on the disc.
                var sectors = Msf(file, 2);
                tracks[^1] = file.Groups[1].Value.Equals("PREGAP", StringComparison.OrdinalIgnoreCase)
                    ? tracks[^1] with { Pre = sectors }
                    : tracks[^1] with { Post = sectors };
            }
        }

        // A sheet is refused unless at least one file has a track.
        if (files.Count == 0 || files.All(f => f.Tracks.Count == 0))
            throw new InvalidDataException("The CUE sheet lists no files or tracks.");

        var image = new OpticalImage();
        try
        {
            // The running disc sector where the next run starts; it carries across files.
            long at2 = 0;
            string? mode = null;
            // Counts tracks over all files, so pregaps and the first-track adjustment apply to the
            // disc as a whole, not per file.
            int tracksMet = 0;
            foreach (var (name, _, tracks) in files)
            {
                if (tracks.Count == 0)
                    continue;
                // ResolveData may return a path that does not exist; this check stops the image
                // before any of that file's runs are added.
                if (!File.Exists(name))
                    throw new ImageRefusedException(
                        $"The CUE sheet lists '{Path.GetFileName(name)}', which is not beside it. Put the data " +
                        "file in the same folder as the .cue, then open it again.");

                // A file named on several FILE lines reuses the stream already opened by Open.
                var data = image.Open(name);
                // the first track's start gives where the data begins in the file
                long offset = 0;
                for (var i = 0; i < tracks.Count; i++)
                {
                    var t = tracks[i];
                    var startHere = StartOf(t);
                    // Data begins at the first track's start sector times its raw size, so INDEX
                    // 00:02:00 at 2,352 bytes gives an offset of 352,800.
                    if (i == 0)
                        offset = startHere * t.Raw;
                    // A track's length is the next track's start minus its own; the last track
                    // takes the rest of the file divided by its raw size.
                    var sectors = i + 1 < tracks.Count
                        ? Math.Max(0, StartOf(tracks[i + 1]) - startHere)
                        : Math.Max(0, (data.Length - offset) / t.Raw);

                    // A PREGAP of the first track on the disc is not added.
                    if (tracksMet > 0)
                        at2 += t.Pre;                                 // this track's PREGAP
                    // With INDEX 00 at 0 and INDEX 01 at 150, at2 becomes -150, and Add drops
                    // those 150 sectors so that index 1 lands on sector 0.
                    if (tracksMet == 0 && t.I1 > startHere)
                        at2 -= t.I1 - startHere;                      // the first track's data before index 1 lies before sector 0

                    image.Add(at2, sectors, data, offset, t.Raw, t.L);
                    // The POSTGAP leaves unstored sectors after this track, which Read returns as
                    // zeros.
                    at2 += sectors + t.Post;
                    // The file offset advances by this track's own raw size, so tracks of
                    // different sizes can share a file.
                    offset += sectors * t.Raw;
                    tracksMet++;

                    // The format label uses the first non-audio track's mode, found by searching
                    // the sheet text again for that TRACK line.
                    if (mode == null && t.L != Layout.Audio)
                        mode = Regex.Match(sheet,
                            $@"TRACK\s+0*{t.Number}\s+(\S+)", RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant();
                }
            }

            // With no data track the label reads "Audio"; the track count is shown only when there
            // is more than one.
            image.Finish("CUE/BIN Disc Image (" + (mode ?? "Audio") + (tracksMet > 1 ? $", {tracksMet} Tracks" : "") + ")");
            return image;
        }
        catch { image.Dispose(); throw; }

        // a track's first sector in its file: index 0 where given, else index 1
        static long StartOf((int Number, Layout L, int Raw, long I0, long I1, long Pre, long Post) t) =>
            Math.Max(0, t.I0 >= 0 ? t.I0 : t.I1);
    }

    /// <summary>MM:SS:FF as sectors.</summary>
    private static long Msf(System.Text.RegularExpressions.Match m, int first = 2) =>
        ((long.Parse(m.Groups[first].Value, CultureInfo.InvariantCulture) * 60
            + long.Parse(m.Groups[first + 1].Value, CultureInfo.InvariantCulture)) * 75)
        + long.Parse(m.Groups[first + 2].Value, CultureInfo.InvariantCulture);

    /// <summary>The data file a CUE's FILE line names, falling back to the name it would have.</summary>
    private static string ResolveData(string dir, string name, string sheetPath)
    {
        // The name exactly as written is tried first, then the form returned by ImageChain.NameOf.
        foreach (var candidate in new[] { Path.Combine(dir, name), Path.Combine(dir, ImageChain.NameOf(name)) })
            if (File.Exists(candidate))
                return candidate;
        // After that, any file with the sheet's base name and one of the listed extensions is
        // accepted.
        var basePath = Path.Combine(dir, Path.GetFileNameWithoutExtension(sheetPath));
        foreach (var extension in new[] { ".bin", ".img", ".iso", ".mdf", ".BIN", ".IMG" })
            if (File.Exists(basePath + extension))
                return basePath + extension;
        // This path may not exist; callers check File.Exists before opening it.
        return Path.Combine(dir, ImageChain.NameOf(name));
    }

    /// <summary>A Nero image: its chunk list, then one run per track from the matching tables.</summary>
    public static OpticalImage FromNrg(string path)
    {
        var image = new OpticalImage();
        try
        {
            var file = image.Open(path);
            var length = file.Length;

            // the trailer points at the chunk list: NER5 with a 64-bit offset, NERO with a 32-bit one
            var trailer = FileAt.Read(file, length - 12, 12);
            // The last 12 bytes form the trailer: NER5 carries a 64-bit big-endian offset at bytes
            // 4–11, otherwise a 32-bit one sits at bytes 8–11; the 64-bit value is clamped so it
            // cannot turn negative.
            long cursor = trailer.AsSpan(0, 4).SequenceEqual("NER5"u8)
                ? (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(trailer.AsSpan(4)), long.MaxValue)
                : BinaryPrimitives.ReadUInt32BigEndian(trailer.AsSpan(8));

            // Maps a track number to the sector of its index 1, taken from CUEX.
            var indexByTrack = new Dictionary<int, long>();
            // One entry per DAOX/DAOI track: sector size, index-0 file offset, start and end file
            // offsets.
            var dao = new List<(int Size, long Index0, long Start, long End)>();
            // One entry per ETN2/ETNF track: file offset, byte length, mode and first disc sector.
            var legacy = new List<(long Start, long Length, int Mode, long Sector)>();

            // The walk stops at END!, when a header would run past the file, after 10,000 chunks,
            // or when the offset fails to advance.
            for (int chunks = 0; chunks < 10_000 && cursor >= 0 && cursor + 8 <= length; chunks++)
            {
                var header = FileAt.Read(file, cursor, 8);
                var id = Encoding.ASCII.GetString(header, 0, 4);
                long size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
                if (id == "END!")
                    break;
                // At most 16 MiB of a chunk's payload is read, but the cursor still skips the
                // chunk's full declared size.
                var data = FileAt.Read(file, cursor + 8, (int)Math.Min(size, 16 * 1024 * 1024));

                switch (id)
                {
                    // Entries are 8 bytes: byte 1 is a BCD track number, byte 2 the index, and
                    // bytes 4–7 a signed sector; only index 1 of tracks 1–99 is kept, and a byte
                    // of 0x12 means track 12.
                    case "CUEX":
                        for (int p = 0; p + 8 <= data.Length; p += 8)
                            if (data[p + 2] == 1 && Bcd(data[p + 1]) is { } track and >= 1 and <= 99)
                                indexByTrack[track] = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(p + 4));
                        break;

                    case "DAOX":
                    case "DAOI":
                    {
                        // DAOX entries are 42 bytes with 64-bit offsets, DAOI entries 30 bytes
                        // with 32-bit ones, after a 22-byte header.
                        var entry = id == "DAOX" ? 42 : 30;
                        if (data.Length < 22)
                            break;
                        // Bytes 20 and 21 give the first and last track, so 1 and 3 mean three
                        // entries; a reversed pair gives zero.
                        var n = Math.Max(0, data[21] - data[20] + 1);
                        // Entries that would run past the payload end the loop.
                        for (int t = 0; t < n && 22 + (t + 1) * entry <= data.Length; t++)
                        {
                            var e = data.AsSpan(22 + t * entry, entry);
                            // The 16-bit value at entry offset 12 is stored as the track's sector
                            // size and checked against known sizes later.
                            int mode = BinaryPrimitives.ReadUInt16BigEndian(e[12..]);
                            if (id == "DAOX")
                                dao.Add((mode, Clamp64(e[18..]), Clamp64(e[26..]), Clamp64(e[34..])));
                            else
                                dao.Add((mode, BinaryPrimitives.ReadUInt32BigEndian(e[18..]),
                                    BinaryPrimitives.ReadUInt32BigEndian(e[22..]),
                                    BinaryPrimitives.ReadUInt32BigEndian(e[26..])));
                        }
                        break;
                    }

                    case "ETN2":
                    case "ETNF":
                    {
                        // ETN2 entries are 32 bytes with 64-bit offset and length, ETNF entries 20
                        // bytes with 32-bit ones; a mode and a first sector follow in each.
                        var entry = id == "ETN2" ? 32 : 20;
                        for (int p = 0; p + entry <= data.Length; p += entry)
                        {
                            var e = data.AsSpan(p, entry);
                            if (id == "ETN2")
                                legacy.Add((Clamp64(e), Clamp64(e[8..]),
                                    (int)BinaryPrimitives.ReadUInt32BigEndian(e[16..]),
                                    BinaryPrimitives.ReadUInt32BigEndian(e[20..])));
                            else
                                legacy.Add((BinaryPrimitives.ReadUInt32BigEndian(e), BinaryPrimitives.ReadUInt32BigEndian(e[4..]),
                                    (int)BinaryPrimitives.ReadUInt32BigEndian(e[8..]),
                                    BinaryPrimitives.ReadUInt32BigEndian(e[12..])));
                        }
                        break;
                    }
                }
                // A declared size large enough to overflow the offset ends the walk.
                long next = cursor + 8 + size;
                if (next <= cursor)
                    break;
                cursor = next;
            }

            // tracks in table order; a CUEX index gives a track's first sector
            long sector = 0;
            // DAO tracks are laid out in table order, each starting where the previous one ended
            // unless CUEX gives a sector.
            for (int i = 0; i < dao.Count; i++)
            {
                var (size, index0, start, end) = dao[i];
                // Only known sector sizes with a non-empty extent that starts inside the file
                // become runs.
                if (size is 2048 or 2324 or 2336 or 2352 or 2448 && end > start && start <= length)
                {
                    // The end is clipped to the file length, so a truncated image yields the
                    // sectors actually present.
                    long sectors = (Math.Min(end, length) - start) / size;
                    // Table entry i corresponds to track i + 1 in the CUEX map.
                    if (indexByTrack.TryGetValue(i + 1, out var index) && index >= 0)
                        sector = index;
                    // For tracks after the first, the bytes from index 0 to the start are placed
                    // just before the track; 352,800 bytes at 2,352 bytes each gives 150 sectors.
                    if (i > 0 && index0 < start && index0 >= 0)
                    {
                        long gap = (start - index0) / size;     // the pregap, read just before the track's first sector
                        image.Add(sector - gap, gap, file, index0, size, LayoutForSize(size));
                    }
                    image.Add(sector, sectors, file, start, size, LayoutForSize(size));
                    sector += sectors;
                }
            }
            // ETN entries carry their own first sector, so they do not depend on the running
            // sector used for DAO tracks.
            foreach (var (start, len, mode, first) in legacy)
            {
                // Modes 0 and 2 give 2,048, 3 gives 2,336, 5–7 give 2,352 and 15–17 give 2,448;
                // any other mode guesses 2,048 when the length divides evenly, else 2,352.
                int size = mode is 0 or 2 ? UserBytes : mode == 3 ? 2336 : mode is >= 5 and <= 7 ? 2352
                    : mode is >= 15 and <= 17 ? 2448 : len % UserBytes == 0 ? UserBytes : 2352;
                if (start >= 0 && start < length && len > 0)
                {
                    long sectors = Math.Min(len, length - start) / size;
                    // Modes 7 and 16 are read as audio and return zeros.
                    image.Add(first, sectors, file,
                        start, size, (mode is 7 or 16) ? Layout.Audio : LayoutForSize(size));
                }
            }

            if (image._runs.Count == 0)
            {
                // chunks unreadable — still try the whole file as plain sectors
                AuditLog.Warning("devices", $"The Nero image '{path}' has no readable track table; it is read as plain 2,048-byte sectors.");
                // When an ISO 9660 or UDF volume descriptor is found 150 sectors (307,200 bytes)
                // in, that lead-in is skipped so the volume starts at sector 0.
                long skip = DetectsIso(file, 150 * UserBytes) ? 150 * UserBytes : 0;
                image.Add(0, (length - skip) / UserBytes, file, skip, UserBytes, Layout.Cooked);
            }
            // The track count includes table entries that were skipped for an unusable size or
            // extent.
            image.Finish("Nero NRG Disc Image" + (dao.Count + legacy.Count > 1 ? $" ({dao.Count + legacy.Count} Tracks)" : ""));
            return image;
        }
        catch { image.Dispose(); throw; }
    }

    /// <summary>
    /// Reads an unsigned 64-bit big-endian value, capped at long.MaxValue so it never turns
    /// negative.
    /// </summary>
    private static long Clamp64(ReadOnlySpan<byte> b) =>
        (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(b), long.MaxValue);

    /// <summary>
    /// Two decimal digits packed one per nibble: 0x25 gives 25, and a nibble above 9 gives null.
    /// </summary>
    private static int? Bcd(byte b) => (b >> 4) <= 9 && (b & 0xF) <= 9 ? (b >> 4) * 10 + (b & 0xF) : null;

    /// <summary>
    /// In a 2,048-byte image sector 16 starts at byte 32,768, and the volume descriptor's
    /// identifier follows its first byte.
    /// </summary>
    private static bool DetectsIso(FileStream file, long at)
    {
        var p = FileAt.Read(file, at + 32769, 5);
        return p.AsSpan().SequenceEqual("CD001"u8) || p.AsSpan().SequenceEqual("BEA01"u8);
    }

    /// <summary>Layout implied by a DAO/RAW sector size.</summary>
    private static Layout LayoutForSize(int size) => size switch
    {
        2048 or 2324 => Layout.Cooked,
        2336 => Layout.Mode2Subheader,
        _ => Layout.Detect,
    };

    /// <summary>Alcohol 120% .mds descriptor and the .mdf image beside it.</summary>
    public static OpticalImage FromMds(string mdsPath)
    {
        // Up to 4 MiB of the descriptor is read, and every table offset used below must fall
        // inside this buffer.
        byte[] head;
        using (var mds = FileAt.OpenRead(mdsPath))
            head = FileAt.Read(mds, 0, 4 * 1024 * 1024);
        // 88 bytes covers the fields read at 0x14 and 0x50.
        if (head.Length < 88 || !IsMds(head))
            throw new InvalidDataException("The MDS header is incomplete.");
        // Byte 0x10 is read as the descriptor's major version, and 2 or above is refused.
        if (head[0x10] >= 2)
            throw new ImageRefusedException(
                "This is an Alcohol 120% version 2 descriptor (MDS 2.x), which is not read here. Open the .mdf " +
                "file itself instead — its sectors are read without the descriptor.");

        // The data file is looked for under the descriptor's base name with .mdf, using
        // ResolveData's fallbacks.
        var data = ResolveData(
            Path.GetDirectoryName(Path.GetFullPath(mdsPath)) ?? ".",
            Path.GetFileNameWithoutExtension(mdsPath) + ".mdf", mdsPath);
        if (!File.Exists(data))
            throw new ImageRefusedException(
                $"The Alcohol descriptor needs its data file '{Path.GetFileName(data)}', which is not " +
                "beside it. Put the .mdf in the same folder, then open it again.");

        var image = new OpticalImage();
        try
        {
            var file = image.Open(data);
            // The session count at 0x14 is capped at 99.
            int sessions = Math.Min((int)BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(0x14)), 99);
            // The table at this offset holds 24-byte session blocks; byte 10 gives a block's track
            // count and offset 20 its track table.
            long sessionTable = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(0x50));
            var tracks = new List<(long Sector, long Start, int Raw, int Mode, long Pregap)>();
            for (int s = 0; s < sessions; s++)
            {
                // A session block that would run past the buffer ends the session loop.
                long sp = sessionTable + s * 24L;
                if (sp + 24 > head.Length)
                    break;
                int n = head[sp + 10];
                long table = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan((int)sp + 20));
                for (int t = 0; t < n; t++)
                {
                    // Track blocks are 80 bytes each: mode at byte 0, sector size at 16, start
                    // sector at 36 and file offset at 40.
                    long tp = table + t * 80L;
                    if (tp + 80 > head.Length)
                        break;
                    int number = head[tp + 4];
                    // numbers outside 1–99 are not tracks
                    if (number is < 1 or > 99)
                        continue;
                    int mode = head[tp];
                    int form = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan((int)tp + 16));
                    long sector = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan((int)tp + 36));
                    long offset = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan((int)tp + 40)), long.MaxValue);
                    // the extra block's second field holds the track's length in sectors; -1 where there is none
                    long extra = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan((int)tp + 12));
                    // An extra-block offset of 0, or one whose fields lie past the buffer, leaves
                    // -1, which later means the length is not known.
                    long pregap = extra > 0 && extra + 8 <= head.Length
                        ? BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan((int)extra + 4)) : -1;
                    tracks.Add((sector, offset, form, mode, pregap));
                }
            }
            // Sorting by start sector lets a track without a stored length take the distance to
            // the next track.
            tracks.Sort((a, b) => a.Sector.CompareTo(b.Sector));
            for (int i = 0; i < tracks.Count; i++)
            {
                var (sector, start, raw, mode, pregap) = tracks[i];
                // Tracks with an unknown sector size or a file offset past the end of the data
                // file are skipped.
                if (raw is not (2048 or 2324 or 2336 or 2352 or 2448) || start >= file.Length)
                    continue;
                // An unknown length becomes the gap to the next track, or the rest of the file for
                // the last track.
                if (pregap < 0)
                    pregap = i + 1 < tracks.Count ? tracks[i + 1].Sector - sector : (file.Length - start) / raw;
                // The length is clamped so a run never reaches past the end of the data file.
                pregap = Math.Clamp(pregap, 0, (file.Length - start) / raw);
                // A mode byte with low nibble 9 marks an audio track.
                image.Add(sector, pregap, file, start, raw, (mode & 0xF) == 0x9 ? Layout.Audio : LayoutForSize(raw));
            }

            if (image._runs.Count == 0)
                throw new InvalidDataException("The MDS descriptor lists no data tracks.");
            // The track count includes tracks that were skipped above.
            image.Finish("Alcohol MDF/MDS Disc Image" + (tracks.Count > 1 ? $" ({tracks.Count} Tracks)" : ""));
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    private FileStream Open(string path)
    {
        // A stream whose Name matches the full path, ignoring case, is reused, so a file named
        // more than once is opened only once.
        var existing = _files.FirstOrDefault(f => string.Equals(f.Name, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing;
        var file = FileAt.OpenRead(path);
        _files.Add(file);
        return file;
    }

    /// <summary>
    /// Runs with no sectors are dropped.
    /// </summary>
    private void Add(long first, long sectors, FileStream file, long fileOffset, int rawSize, Layout layout)
    {
        if (sectors <= 0)
            return;
        // With first at -150, 1,000 sectors at 2,352 bytes become 850 sectors from sector 0, and
        // the file offset moves forward by 352,800.
        if (first < 0)
        {
            // a run that starts before sector 0 is cut at sector 0
            fileOffset += -first * rawSize;
            sectors += first;
            first = 0;
            if (sectors <= 0)
                return;
        }
        // No overlap check is made here; Find returns the first run it meets that holds a sector.
        _runs.Add(new Run(first, sectors, file, fileOffset, rawSize, layout));
    }

    private void Finish(string format)
    {
        // Sorting here puts the runs in the order Find's binary search needs.
        _runs.Sort((a, b) => a.FirstSector.CompareTo(b.FirstSector));
        // Total is the furthest run end, not the sum of runs: runs 0–999 and 1,150–1,999 give
        // 2,000 sectors, with the gap read as zeros.
        long total = _runs.Count == 0 ? 0 : _runs.Max(r => r.FirstSector + r.Sectors);
        if (total <= 0)
            throw new InvalidDataException("The disc image holds no sectors.");
        Length = total * UserBytes;
        Format = format;
    }

    /// <summary>
    /// Returns an empty array for a negative offset, a non-positive count or an offset at or past
    /// Length; otherwise the read is clipped to Length.
    /// </summary>
    public byte[] Read(long offset, int count)
    {
        if (offset < 0 || count <= 0 || offset >= Length)
            return Array.Empty<byte>();
        int target = (int)Math.Min(count, Length - offset);
        var result = new byte[target];
        int done = 0;
        while (done < target)
        {
            long abs = offset + done;
            long sector = abs / UserBytes;
            int within = (int)(abs % UserBytes);
            // A sector outside every run lies in a gap that stays zero-filled.
            var run = Find(sector);
            if (run == null)
            {
                // This skips to the next run's first sector or to the end of the image; for
                // example, sector 1,000 before a run at 1,150 skips up to 150 sectors of zeros.
                long restart = _runs.Where(r => r.FirstSector > sector).Select(r => r.FirstSector)
                    .DefaultIfEmpty(Length / UserBytes).Min();
                done += (int)Math.Min(target - done, restart * UserBytes - abs);
                continue;
            }

            long within0 = sector - run.FirstSector;
            // Sectors needed are rounded up from the start position plus the bytes still wanted,
            // limited by what is left in the run and by 256 per pass to bound the staging buffer.
            int sectorsHere = (int)Math.Min(run.Sectors - within0, (within + target - done + UserBytes - 1) / UserBytes);
            sectorsHere = Math.Min(sectorsHere, 256);
            // Bytes copied this pass never exceed the bytes still wanted.
            int toCopy = Math.Min(target - done, sectorsHere * UserBytes - within);

            // Cooked 2,048-byte runs store user data byte for byte, so the file offset maps
            // directly to the destination.
            if (run.Layout == Layout.Cooked && run.RawSize == UserBytes)
                // straight copy — read into the destination, no staging buffer
                FileAt.ReadInto(run.File!, run.FileOffset + within0 * UserBytes + within, result, done, toCopy);
            else if (run.Layout != Layout.Audio && run.File != null)
            {
                // All of this pass's raw sectors are read in one call; the result may be shorter
                // near the end of the file.
                var raw = FileAt.Read(run.File, run.FileOffset + within0 * run.RawSize, sectorsHere * run.RawSize);
                for (int got = 0, s = 0; s < sectorsHere && got < toCopy; s++)
                {
                    // Only the first sector of the pass starts partway through its user data.
                    int start = s == 0 ? within : 0;
                    int take = Math.Min(UserBytes - start, toCopy - got);
                    int rawAt = s * run.RawSize;
                    // A short raw read, or a sector UserDataAt rejects, leaves its bytes zero
                    // while got still advances; 2,324-byte cooked sectors copy 2,324 bytes and
                    // zero the rest.
                    if (rawAt + run.RawSize <= raw.Length)
                        if (UserDataAt(raw.AsSpan(rawAt, run.RawSize), run.Layout) is { } at)
                            Array.Copy(raw, rawAt + at + start, result, done + got, Math.Min(take, run.RawSize - at - start));
                    got += take;
                }
            }
            // The whole amount is counted as done even where nothing was copied, so the loop
            // always moves forward.
            done += toCopy;
        }
        return result;
    }

    /// <summary>Where the 2,048 user bytes lie inside one raw sector — null where it does not hold data.</summary>
    private static int? UserDataAt(ReadOnlySpan<byte> raw, Layout layout) => layout switch
    {
        Layout.Cooked => 0,
        Layout.Mode1 => 16,
        Layout.Mode2 => 24,
        Layout.Mode2Subheader => 8,
        Layout.Detect => raw.Length == 2336 ? 8
            : raw.Length < 2352 ? 0                                     // cooked sectors
            : !raw[..12].SequenceEqual(Sync) ? null                     // not a sector at all
            : raw[15] switch { 1 => 16, 2 => 24, _ => null },           // mode 0 or not data
        _ => null,
    };

    /// <summary>
    /// A binary search over the runs sorted by FirstSector, treating each run as covering
    /// FirstSector up to but not including FirstSector + Sectors.
    /// </summary>
    private Run? Find(long sector)
    {
        int lo = 0;
        int hi = _runs.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            var r = _runs[mid];
            if (sector < r.FirstSector) hi = mid - 1;
            else if (sector >= r.FirstSector + r.Sectors) lo = mid + 1;
            else return r;
        }
        // A linear scan catches a sector the binary search passes over, which can happen when runs
        // overlap.
        return _runs.FirstOrDefault(r => sector >= r.FirstSector && sector < r.FirstSector + r.Sectors);
    }

    /// <summary>
    /// Closes every stream opened through Open; the runs still refer to them, so the image cannot
    /// read afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var f in _files)
            f.Dispose();
    }
}
