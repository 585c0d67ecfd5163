using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace DataRecoveryPro.Core.Signatures;

/// <summary>The walkers of video and audio formats.</summary>
public static partial class FormatWalkers
{
    private static readonly HashSet<string> TopLevelBoxes = new(StringComparer.Ordinal)
    {
        "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta", "moof", "mfra", "sidx", "styp", "pdin",
        "pnot", "prfl", "mvex", "emsg", "prft", "junk", "PICT", "idat", "iinf", "iloc", "xml ", "jumb", "ssix",
    };

    /// <summary>An MP4, MOV, HEIC, CR3 or other ISO base media file: its top-level boxes, from ftyp on.</summary>
    public static MeasuredFile? IsoMedia(Cursor c)
    {
        if (!c.Is(4, "ftyp"u8))
            return null;
        var brand = Encoding.ASCII.GetString(c.Read(8, 4));
        return TopBoxes(c, ExtensionFor(brand));
    }

    /// <summary>A QuickTime movie written without an ftyp box, which begins with moov, mdat or wide.</summary>
    public static MeasuredFile? QuickTimeLegacy(Cursor c)
    {
        var type = Encoding.ASCII.GetString(c.Read(4, 4));
        return type is "moov" or "mdat" or "wide" ? TopBoxes(c, "mov") : null;
    }

    private static MeasuredFile? TopBoxes(Cursor c, string? extension)
    {
        long at = 0;
        var movie = false;
        var data = false;
        while (at < c.Length)
        {
            if (c.U32(at, true) is not { } small)
                break;
            var type = Encoding.ASCII.GetString(c.Read(at + 4, 4));
            if (!TopLevelBoxes.Contains(type))
                break;
            long size = small;
            if (small == 1)
            {
                if (c.U64(at + 8, true) is not { } large || large < 16 || large > long.MaxValue / 2)
                    break;
                size = (long)large;
            }
            else if (small == 0)
            {
                // The last box runs to the end of the file, which only the file system knew.
                return new MeasuredFile(c.Length, false, extension);
            }
            else if (small < 8)
            {
                break;
            }
            movie |= type is "moov" or "moof" or "meta";
            data |= type is "mdat" or "idat";
            at += size;
        }
        if (at <= 8)
            return null;
        return new MeasuredFile(at, movie && (data || at <= c.Length) && at <= c.Length, extension);
    }

    /// <summary>A RIFF file (AVI, WAV, WebP): the length its header declares, with the form type naming the extension.</summary>
    public static MeasuredFile? Riff(Cursor c)
    {
        if (!c.Is(0, "RIFF"u8) || c.U32(4) is not { } size || size < 4)
            return null;
        var form = Encoding.ASCII.GetString(c.Read(8, 4));
        string? extension = form switch
        {
            "AVI " => "avi", "WAVE" => "wav", "WEBP" => "webp", "ACON" => "ani", "RMID" => "rmi", "CDXA" => "dat", "AMV " => "amv",
            _ => null,
        };
        if (!IsFourCc(Encoding.ASCII.GetBytes(form)))
            return null;
        long end = 8L + size + (size & 1);
        // An AVI over a gigabyte continues in AVIX RIFF lists that follow the first.
        while (form == "AVI " && c.Is(end, "RIFF"u8) && c.Is(end + 8, "AVIX"u8) && c.U32(end + 4) is { } more)
            end += 8L + more + (more & 1);
        return Ends(c, end, extension);
    }

    private static readonly byte[] AsfHeaderGuid = [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C];
    private static readonly byte[] AsfFilePropertiesGuid = [0xA1, 0xDC, 0xAB, 0x8C, 0x47, 0xA9, 0xCF, 0x11, 0x8E, 0xE4, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];

    /// <summary>An ASF file (WMV, WMA): the file size its File Properties object states, else its top-level objects.</summary>
    public static MeasuredFile? Asf(Cursor c)
    {
        if (!c.Is(0, AsfHeaderGuid) || c.U64(16) is not { } headerSize || headerSize < 30)
            return null;
        if (c.U32(24) is { } objects && objects < 1024)
        {
            long at = 30;
            for (var i = 0; i < objects && at < (long)headerSize; i++)
            {
                if (c.U64(at + 16) is not { } size || size < 24)
                    break;
                if (c.Is(at, AsfFilePropertiesGuid) && c.U64(at + 40) is { } fileSize && fileSize > headerSize)
                    return Ends(c, (long)fileSize);
                at += (long)size;
            }
        }
        // A file still being written states no size: its objects are walked instead.
        long end = 0;
        while (c.U64(end + 16) is { } objectSize && objectSize >= 24 && c.Read(end, 16).Length == 16)
        {
            var guid = c.Read(end, 16);
            if (end > 0 && guid[6] is not (0xCF or 0xD0 or 0xD1 or 0xD2 or 0x11))
                break;
            end += (long)objectSize;
        }
        return BrokeAt(end);
    }

    /// <summary>An FLV video: header, then tags each followed by the size of the one before.</summary>
    public static MeasuredFile? Flv(Cursor c)
    {
        if (!c.Is(0, "FLV\x01"u8) || c.U32(5, true) is not { } header || header < 9)
            return null;
        long at = header + 4;
        var tags = 0;
        while (true)
        {
            var type = c.Byte(at);
            if (type < 0)
                return tags > 0 ? new MeasuredFile(at, true) : null;
            if ((type & 0x1F) is not (8 or 9 or 18))
                return tags > 0 ? new MeasuredFile(at, true) : null;
            var sizeBytes = c.Read(at + 1, 3);
            if (sizeBytes.Length < 3)
                return BrokeAt(at);
            var size = (sizeBytes[0] << 16) | (sizeBytes[1] << 8) | sizeBytes[2];
            var next = at + 11 + size;
            if (c.U32(next, true) is not { } previous)
                return BrokeAt(Math.Min(next + 4, c.Length));
            if (previous != 11 + size)
                return tags > 0 ? new MeasuredFile(at, true) : null;
            tags++;
            at = next + 4;
        }
    }

    /// <summary>A Matroska or WebM file: the EBML header, then the Segment it declares.</summary>
    public static MeasuredFile? Matroska(Cursor c)
    {
        if (!c.Is(0, [0x1A, 0x45, 0xDF, 0xA3]) || Vint(c, 4) is not { } header || header.Value is null)
            return null;
        var doc = c.Read(4 + header.Width, (int)Math.Min(header.Value.Value, 256));
        var webm = doc.AsSpan().IndexOf("webm"u8) >= 0;
        var extension = webm ? "webm" : "mkv";
        long at = 4 + header.Width + header.Value.Value;
        if (!c.Is(at, [0x18, 0x53, 0x80, 0x67]) || Vint(c, at + 4) is not { } segment)
            return null;
        var body = at + 4 + segment.Width;
        if (segment.Value is not { } size)
        {
            // A segment of unknown size runs to the end of its clusters.
            return new MeasuredFile(c.Length, false, extension);
        }
        return Ends(c, body + size, extension);
    }

    /// <summary>An EBML variable-length integer: its width, and its value (null for "unknown").</summary>
    private static (int Width, long? Value)? Vint(Cursor c, long at)
    {
        var first = c.Byte(at);
        if (first <= 0)
            return null;
        var width = BitOperations.LeadingZeroCount((uint)first) - 23;
        if (width is < 1 or > 8)
            return null;
        var bytes = c.Read(at, width);
        if (bytes.Length < width)
            return null;
        long value = first & (0xFF >> width);
        var allOnes = value == (0xFF >> width);
        for (var i = 1; i < width; i++)
        {
            value = (value << 8) | bytes[i];
            allOnes &= bytes[i] == 0xFF;
        }
        return (width, allOnes ? null : value);
    }

    /// <summary>An MPEG transport stream: 188-byte packets as long as each begins with its sync byte.</summary>
    public static MeasuredFile? MpegTs(Cursor c) => Packets(c, 188, 0);

    /// <summary>A Blu-ray or AVCHD stream: 192-byte packets, a four-byte time code before each sync byte.</summary>
    public static MeasuredFile? M2ts(Cursor c) => Packets(c, 192, 4);

    private static MeasuredFile? Packets(Cursor c, int size, int sync)
    {
        long at = 0;
        const int Batch = 4096;
        while (true)
        {
            var data = c.Read(at, size * Batch);
            var whole = data.Length / size;
            for (var i = 0; i < whole; i++)
            {
                if (data[i * size + sync] != 0x47)
                {
                    at += (long)i * size;
                    return at >= 8L * size ? new MeasuredFile(at, true) : null;
                }
            }
            at += (long)whole * size;
            if (whole < Batch)
                return at >= 8L * size ? new MeasuredFile(at, true) : null;
        }
    }

    /// <summary>An MPEG program stream (MPG, VOB): pack headers and PES packets up to the end code.</summary>
    public static MeasuredFile? MpegProgramStream(Cursor c)
    {
        long at = 0;
        var packs = 0;
        while (true)
        {
            if (!c.Is(at, [0, 0, 1]))
                return packs > 0 ? new MeasuredFile(at, true) : null;
            var code = c.Byte(at + 3);
            if (code == 0xB9)
                return Ends(c, at + 4);
            if (code == 0xBA)
            {
                var mode = c.Byte(at + 4);
                if (mode < 0)
                    return BrokeAt(at);
                if ((mode & 0xC0) == 0x40)
                {
                    var stuffing = c.Byte(at + 13);
                    if (stuffing < 0) return BrokeAt(at);
                    at += 14 + (stuffing & 7);
                }
                else if ((mode & 0xF0) == 0x20)
                {
                    at += 12;
                }
                else
                {
                    return packs > 0 ? new MeasuredFile(at, true) : null;
                }
                packs++;
                continue;
            }
            if (code < 0xBB || c.U16(at + 4, true) is not { } length)
                return packs > 0 ? new MeasuredFile(at, true) : null;
            at += 6 + length;
        }
    }

    /// <summary>A raw H.264 stream: NAL units behind start codes, while their headers hold.</summary>
    public static MeasuredFile? H264Stream(Cursor c) => NalStream(c, false);

    /// <summary>A raw H.265 stream: NAL units behind start codes, while their headers hold.</summary>
    public static MeasuredFile? H265Stream(Cursor c) => NalStream(c, true);

    private static MeasuredFile? NalStream(Cursor c, bool hevc)
    {
        long at = 0;
        var units = 0;
        var parameterSets = false;
        const int MaxGap = 8 << 20;
        while (true)
        {
            var prefix = c.Is(at, [0, 0, 0, 1]) ? 4 : c.Is(at, [0, 0, 1]) ? 3 : 0;
            if (prefix == 0)
                break;
            var header = c.Byte(at + prefix);
            if (header < 0 || (header & 0x80) != 0)
                break;
            var type = hevc ? (header >> 1) & 0x3F : header & 0x1F;
            if (hevc ? type > 40 : type is 0 or > 23)
                break;
            parameterSets |= hevc ? type is 32 or 33 or 34 : type is 7 or 8;
            units++;
            var next = c.Find([0, 0, 1], at + prefix + 1, at + prefix + MaxGap);
            if (next < 0)
            {
                at = Math.Min(c.Length, at + prefix + MaxGap);
                return units > 1 && parameterSets ? new MeasuredFile(at, false) : null;
            }
            // A zero byte before the next start code belongs to its four-byte form.
            at = c.Byte(next - 1) == 0 ? next - 1 : next;
        }
        return units > 1 && parameterSets ? new MeasuredFile(at, true) : null;
    }

    private static readonly int[] Mp3Bitrates1 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mp3Bitrates2 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    private static readonly int[] Mp3Rates = [44100, 48000, 32000];

    /// <summary>An MP3 behind an ID3v2 tag: the tag, then its frames, then an ID3v1 tag where one follows.</summary>
    public static MeasuredFile? Mp3(Cursor c)
    {
        if (!c.Is(0, "ID3"u8))
            return null;
        var size = c.Read(6, 4);
        if (size.Length < 4 || size.Any(b => b >= 0x80))
            return null;
        var tag = 10L + ((size[0] << 21) | (size[1] << 14) | (size[2] << 7) | size[3]) + ((c.Byte(5) & 0x10) != 0 ? 10 : 0);
        var frames = MpegFrames(c, tag, out var end);
        return frames < 2 ? null : Ends(c, end);
    }

    /// <summary>An MP3 with no tag at its start: its frames alone.</summary>
    public static MeasuredFile? Mp3Stream(Cursor c)
    {
        var frames = MpegFrames(c, 0, out var end);
        return frames < 8 ? null : Ends(c, end);
    }

    /// <summary>How many MPEG audio frames follow one another from <paramref name="at"/>, and where they (and any ID3v1 tag) end.</summary>
    private static int MpegFrames(Cursor c, long at, out long end)
    {
        var frames = 0;
        end = at;
        while (true)
        {
            var h = c.Read(at, 4);
            if (h.Length < 4 || h[0] != 0xFF || (h[1] & 0xE0) != 0xE0)
                break;
            var version = (h[1] >> 3) & 3;     // 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5
            var layer = (h[1] >> 1) & 3;       // 1 = layer III
            var bitrate = (h[2] >> 4) & 15;
            var rate = (h[2] >> 2) & 3;
            if (version == 1 || layer != 1 || bitrate is 0 or 15 || rate == 3)
                break;
            var kbps = version == 3 ? Mp3Bitrates1[bitrate] : Mp3Bitrates2[bitrate];
            var hz = Mp3Rates[rate] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
            var length = (version == 3 ? 144 : 72) * kbps * 1000 / hz + ((h[2] >> 1) & 1);
            if (length < 21)
                break;
            frames++;
            at += length;
            end = at;
        }
        if (frames > 0 && c.Is(end, "TAG"u8))
            end += 128;
        return frames;
    }

    /// <summary>An AAC stream in ADTS frames, each stating its own length.</summary>
    public static MeasuredFile? Adts(Cursor c)
    {
        long at = 0;
        var frames = 0;
        while (true)
        {
            var h = c.Read(at, 7);
            if (h.Length < 7 || h[0] != 0xFF || (h[1] & 0xF6) != 0xF0 || ((h[2] >> 2) & 15) > 12)
                break;
            var length = ((h[3] & 3) << 11) | (h[4] << 3) | (h[5] >> 5);
            if (length < 7)
                break;
            frames++;
            at += length;
        }
        return frames < 8 ? null : Ends(c, at);
    }

    private static readonly int[] AmrNarrow = [12, 13, 15, 17, 19, 20, 26, 31, 5, 0, 0, 0, 0, 0, 0, 0];
    private static readonly int[] AmrWide = [17, 23, 32, 36, 40, 46, 50, 58, 60, 5, 0, 0, 0, 0, 0, 0];

    /// <summary>An AMR recording: its magic line, then frames sized by their mode.</summary>
    public static MeasuredFile? Amr(Cursor c)
    {
        long at;
        int[] sizes;
        if (c.Is(0, "#!AMR-WB\n"u8)) { at = 9; sizes = AmrWide; }
        else if (c.Is(0, "#!AMR\n"u8)) { at = 6; sizes = AmrNarrow; }
        else return null;
        var frames = 0;
        while (true)
        {
            var h = c.Byte(at);
            if (h < 0 || (h & 0x83) != 0)
                break;
            var mode = (h >> 3) & 15;
            if (mode != 15 && sizes[mode] == 0)
                break;
            frames++;
            at += 1 + (mode == 15 ? 0 : sizes[mode]);
        }
        return frames == 0 ? null : Ends(c, at);
    }

    /// <summary>A Core Audio file: its chunks, each with a 64-bit size.</summary>
    public static MeasuredFile? Caf(Cursor c)
    {
        if (!c.Is(0, "caff"u8) || c.U16(4, true) != 1)
            return null;
        long at = 8;
        var chunks = 0;
        while (at < c.Length)
        {
            var type = c.Read(at, 4);
            if (!IsFourCc(type) || c.U64(at + 4, true) is not { } raw)
                break;
            var size = (long)raw;
            if (size == -1 && type.AsSpan().SequenceEqual("data"u8))
                return new MeasuredFile(c.Length, false);
            if (size < 0)
                break;
            chunks++;
            at += 12 + size;
        }
        return chunks == 0 ? null : Ends(c, at);
    }

    /// <summary>A FLAC file: its metadata blocks, then audio frames, the last one closed by its CRC-16.</summary>
    public static MeasuredFile? Flac(Cursor c)
    {
        if (!c.Is(0, "fLaC"u8))
            return null;
        long at = 4;
        var maxFrame = 0;
        while (true)
        {
            var h = c.Read(at, 4);
            if (h.Length < 4)
                return BrokeAt(at);
            var length = (h[1] << 16) | (h[2] << 8) | h[3];
            if ((h[0] & 0x7F) == 0 && c.Read(at + 4 + 7, 3) is { Length: 3 } m)
                maxFrame = (m[0] << 16) | (m[1] << 8) | m[2];
            at += 4 + length;
            if ((h[0] & 0x80) != 0)
                break;
        }
        if (maxFrame == 0)
            maxFrame = 1 << 20;
        var frames = 0;
        while (true)
        {
            var sync = c.Read(at, 2);
            if (sync.Length < 2 || sync[0] != 0xFF || (sync[1] & 0xFE) != 0xF8)
                return frames > 0 ? BrokeAt(at) : new MeasuredFile(at, at <= c.Length);
            // The frame ends where the CRC-16 of everything before matches the two bytes that follow.
            var body = c.Read(at, maxFrame + 2);
            ushort crc = 0;
            var end = -1;
            for (var i = 0; i + 2 <= body.Length; i++)
            {
                if (i >= 10 && (ushort)((body[i] << 8) | body[i + 1]) == crc)
                {
                    end = i + 2;
                    break;
                }
                crc = Crc16(crc, body[i]);
            }
            if (end < 0)
                return BrokeAt(at);
            frames++;
            at += end;
            if (at >= c.Length)
                return Ends(c, at);
        }
    }

    private static ushort Crc16(ushort crc, byte b)
    {
        crc ^= (ushort)(b << 8);
        for (var k = 0; k < 8; k++)
            crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
        return crc;
    }

    /// <summary>An Ogg file: its pages, up to the one that ends the last logical stream.</summary>
    public static MeasuredFile? Ogg(Cursor c)
    {
        long at = 0;
        var open = new HashSet<uint>();
        var pages = 0;
        string? extension = null;
        while (true)
        {
            if (!c.Is(at, "OggS"u8) || c.Byte(at + 4) != 0)
                return pages > 0 ? BrokeAt(at, extension) : null;
            var flags = c.Byte(at + 5);
            var serial = c.U32(at + 14) ?? 0;
            var count = c.Byte(at + 26);
            var table = c.Read(at + 27, count);
            if (flags < 0 || count < 0 || table.Length < count)
                return BrokeAt(at, extension);
            if ((flags & 2) != 0)
            {
                open.Add(serial);
                var head = c.Read(at + 27 + count, 8);
                extension ??= head.AsSpan().StartsWith("OpusHead"u8) ? "opus"
                    : head.Length > 6 && head[0] == 0x80 && head.AsSpan(1).StartsWith("theora"u8) ? "ogv" : null;
            }
            pages++;
            at += 27 + count + table.Sum(b => (long)b);
            if ((flags & 4) != 0)
            {
                open.Remove(serial);
                if (open.Count == 0 && !c.Is(at, "OggS"u8))
                    return Ends(c, at, extension);
            }
        }
    }

    /// <summary>A MIDI file: its header chunk, then its track chunks.</summary>
    public static MeasuredFile? Midi(Cursor c)
    {
        if (!c.Is(0, "MThd"u8) || c.U32(4, true) is not { } header || header < 6 || c.U16(10, true) is not { } tracks)
            return null;
        long at = 8 + header;
        for (var i = 0; i < tracks; i++)
        {
            if (!c.Is(at, "MTrk"u8) || c.U32(at + 4, true) is not { } size)
                return BrokeAt(at);
            at += 8 + size;
        }
        return Ends(c, at);
    }

    /// <summary>An MXF file: KLV packets from the header partition, up to the footer partition and the index after it.</summary>
    public static MeasuredFile? Mxf(Cursor c)
    {
        long at = 0;
        var packets = 0;
        var footer = false;
        while (true)
        {
            var key = c.Read(at, 16);
            if (key.Length < 16 || !key.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x06, 0x0E, 0x2B, 0x34]))
                break;
            var first = c.Byte(at + 16);
            if (first < 0)
                break;
            long length;
            var width = 1;
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                width = 1 + (first & 0x7F);
                var bytes = c.Read(at + 17, width - 1);
                if (width > 9 || bytes.Length < width - 1)
                    break;
                length = 0;
                foreach (var b in bytes)
                    length = (length << 8) | b;
            }
            // The footer partition pack: 06 0E 2B 34 02 05 01 01 0D 01 02 01 01 04 ...
            footer |= key[4] == 0x02 && key[5] == 0x05 && key[12] == 0x01 && key[13] == 0x04;
            packets++;
            at += 16 + width + length;
            if (footer && !c.Is(at, [0x06, 0x0E, 0x2B, 0x34]))
                return Ends(c, at);
        }
        return packets == 0 ? null : BrokeAt(at);
    }

    /// <summary>A RealMedia file: its chunks, each stating its size, from .RMF on.</summary>
    public static MeasuredFile? RealMedia(Cursor c)
    {
        if (!c.Is(0, ".RMF"u8))
            return null;
        long at = 0;
        var ended = false;
        while (true)
        {
            var id = c.Read(at, 4);
            if (!IsFourCc(id) || c.U32(at + 4, true) is not { } size || size < 8)
                break;
            var name = Encoding.ASCII.GetString(id);
            if (name is not (".RMF" or "PROP" or "MDPR" or "CONT" or "DATA" or "INDX" or "RMMD" or "RMJE"))
                break;
            at += size;
            ended |= name == "INDX";
        }
        return at <= 8 ? null : Ends(c, at, complete: ended || at <= c.Length);
    }

    /// <summary>A Dahua DAV recording: DHAV frames, each closed by a "dhav" trailer that repeats its length.</summary>
    public static MeasuredFile? Dhav(Cursor c) => DhavFrames(c, 0);

    /// <summary>A Dahua file with its own "DAHUA" header before the DHAV frames.</summary>
    public static MeasuredFile? DahuaFile(Cursor c)
    {
        if (!c.Is(0, "DAHUA"u8))
            return null;
        var first = c.Find("DHAV"u8, 5, 64 * 1024);
        return first < 0 ? null : DhavFrames(c, first);
    }

    private static MeasuredFile? DhavFrames(Cursor c, long at)
    {
        var frames = 0;
        while (true)
        {
            var header = c.Read(at, 24);
            if (header.Length < 24 || !DhavHeaderHolds(header))
                break;
            var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            if (!c.Is(at + length - 8, "dhav"u8) || c.U32(at + length - 4) != length)
                break;
            frames++;
            at += length;
        }
        return frames == 0 ? null : Ends(c, at);
    }

    /// <summary>Whether the bytes begin with a DHAV frame header: the magic, a known frame type, a sane length and, for a picture, a real time.</summary>
    public static bool DhavHeaderHolds(ReadOnlySpan<byte> header)
    {
        if (header.Length < 24 || !header.StartsWith("DHAV"u8))
            return false;
        if (header[4] is not (0xF0 or 0xF1 or 0xFC or 0xFD))
            return false;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        if (length is < 32 or > 16 << 20)
            return false;
        return header[4] is not (0xFC or 0xFD) || DhavTime(BinaryPrimitives.ReadUInt32LittleEndian(header[16..])) is not null;
    }

    /// <summary>A DHAV header's packed time (seconds, minutes, hours, day, month, years since 2000), or null when it is no real date.</summary>
    public static DateTime? DhavTime(uint packed)
    {
        var second = (int)(packed & 0x3F);
        var minute = (int)((packed >> 6) & 0x3F);
        var hour = (int)((packed >> 12) & 0x1F);
        var day = (int)((packed >> 17) & 0x1F);
        var month = (int)((packed >> 22) & 0x0F);
        var year = 2000 + (int)(packed >> 26);
        if (second > 59 || minute > 59 || hour > 23 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;
        return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
    }
}
