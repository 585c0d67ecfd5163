using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// Repairs a WebP picture (EV147).
///
/// A WebP file is a container of chunks: a FourCC, a size, and then that many
/// bytes. Its carving care is about sizes lying — it's why Windows says a file like
/// this is 0 bytes — and it says every one of them: the whole file's size and every
/// chunk's.
///
/// And for a good reason in this format: WebP is an animation container, so the bytes
/// running in from somewhere else after a picture are normally a second picture, which
/// is a whole file of its own. So a damaged chunk is dropped and the rest are kept, and
/// the size and the chunk sizes are written again to match what is there. A file with
/// nothing in it left at all is not rebuilt; one chunk dropped out of a picture that is
/// whole is, and says so.
/// </summary>
public sealed class WebpRepairer : IFileRepairer
{
    public string Name => "WebP Image Repair";

    private static readonly HashSet<string> Extensions = new() { "webp" };
    private static readonly HashSet<string> Pictures = new() { "VP8 ", "VP8L", "ALPH" };
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;
    public bool Applies(RecoverableFile file) => ImageRepair.Applies(file, Extensions);

    public IReadOnlyList<RecoverableFile> Repair(ISectorReader reader, RecoverableFile file,
        Func<int> nextId, CancellationToken cancellation)
        => ImageRepair.Read(reader, file, cancellation) is { } d
            ? ImageRepair.Made(reader, file, nextId, Plan(d), "WebP image")
            : Array.Empty<RecoverableFile>();

    internal static ImageFix? Plan(byte[] d)
    {
        if (d.Length < 20 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F'
            || d[8] != 'W' || d[9] != 'E' || d[10] != 'B' || d[11] != 'P') return null;

        long length = d.Length, written = ImageRepair.U32LE(d, 4);
        var chunks = new List<Chunk>();
        long at = 12;
        bool padded = false;
        while (at + 8 <= length && chunks.Count < 1_000_000)
        {
            string? type = FourCc(d, at);
            if (type is null) break;
            long size = ImageRepair.U32LE(d, at + 4);
            // The size field can exceed what was recovered; such a chunk is kept as not whole and
            // scanning stops, since nothing after it can be located.
            if (at + 8 + size > length) { chunks.Add(new Chunk(at, type, size, Whole: false)); break; }
            chunks.Add(new Chunk(at, type, size, Whole: true));
            at += 8 + size;
            // RIFF pads an odd-sized chunk with one byte that its size does not count. When the
            // data ends exactly where that byte belongs, the byte is appended later instead of
            // being read.
            if ((size & 1) == 1)
            {
                if (at == length) { padded = true; break; }
                at++;
            }
        }

        // End of the last whole chunk including its pad byte, capped at the data length; 12 when
        // no chunk is whole. A 9-byte chunk at 12 ends at 12 + 8 + 9 + 1 = 30.
        long ends = chunks.Where(c => c.Whole).Select(c => Math.Min(length, c.At + 8 + c.Size + (c.Size & 1))).DefaultIfEmpty(12).Max();
        var splices = new List<(long At, byte[] Bytes)>();
        var what = new List<string>();
        var confidence = RecoveryConfidence.Good;
        string? label = "Sizes Corrected";
        var whole = chunks.Where(c => c.Whole).ToList();

        if (chunks.Count > 0)
        {
            var last = chunks[^1];
            if (!last.Whole)
            {
                var cut = chunks[^1];
                // Only when the RIFF size matches the data exactly is the chunk's own size taken
                // as the damaged one. The chunk is then stretched to the end of the file rather
                // than refused.
                if (written + 8 == length && Pictures.Contains(cut.Type))
                {
                    long size = length - cut.At - 8;
                    splices.Add((cut.At + 4, ImageRepair.LE32((uint)size)));
                    whole.Add(cut with { Size = size, Whole = true });
                    ends = length;
                    padded = (size & 1) == 1;
                    what.Add($"Its {cut.Type.Trim()} chunk's size was damaged ({cut.Size:N0}); the file is as long as its header says, and the chunk's size was written again to match.");
                }
                else if (cut.Type == "ANMF")
                {
                    // An animation cut short inside a frame: the frames before it still make it.
                    int frames = whole.Count(c => c.Type == "ANMF");
                    if (frames == 0)
                        return ImageRepair.NotRepaired("WebP image", "it is cut short inside its first animation frame.");

                    confidence = RecoveryConfidence.Partial;
                    label = "Damaged Frames Dropped";
                    what.Add($"Reconstructed: the animation was cut short inside a frame. Its {frames:N0} whole "
                        + $"{(frames == 1 ? "frame is" : "frames are")} kept exactly and the file is ended after them, so it "
                        + "opens and plays to there.");
                }
                else if (Pictures.Contains(cut.Type) || cut.Type == "VP8X" || !whole.Any(c => Pictures.Contains(c.Type) || c.Type == "ANMF"))
                    return ImageRepair.NotRepaired("WebP image", $"its picture data is cut short at {ImageRepair.Percent(cut.Size == 0 ? 0 : (length - cut.At - 8) / (double)cut.Size)}; a WebP picture cannot be decoded in part, so it cannot be repaired.");
                else
                    what.Add($"Its {cut.Type.Trim()} chunk at the end was cut short and was dropped; the picture itself is whole.");
            }
        }
        // Only reported when the last chunk is whole; a cut chunk already has its own message.
        if (ends < length && (chunks.Count == 0 || chunks[^1].Whole)) what.Add($"{length - ends:N0} bytes after its last chunk belonged to something else and were cut off.");

        if (!whole.Any(c => Pictures.Contains(c.Type) || c.Type == "ANMF"))
            return ImageRepair.NotRepaired("WebP image", "no picture data is left in it.");

        // An extended header's flags have to agree with the chunks that came through.
        var ext = whole.FirstOrDefault(c => c.Type == "VP8X");
        // The flags byte is the first payload byte; a VP8X shorter than 10 bytes is left as it is.
        if (ext.Type == "VP8X" && ext.Size >= 10)
        {
            byte old = d[ext.At + 8], f = old;
            if (!whole.Any(c => c.Type == "ICCP")) f &= unchecked((byte)~0x20);
            if (!whole.Any(c => c.Type == "EXIF")) f &= unchecked((byte)~0x08);
            if (!whole.Any(c => c.Type == "XMP ")) f &= unchecked((byte)~0x04);
            // The animation flag is cleared only when neither ANIM nor ANMF came through.
            if (!whole.Any(c => c.Type is "ANIM" or "ANMF")) f &= unchecked((byte)~0x02);
            if (f != old)
            {
                splices.Add((ext.At + 8, [f]));
                what.Add("Its extended header listed parts that are gone; their flags were cleared.");
            }
        }

        byte[]? pad = padded ? [0] : null;
        long total = ends + (pad is null ? 0 : pad.Length);
        // The RIFF size counts everything after its 8-byte header, including the appended pad
        // byte. For a 30-byte file it must read 22.
        if (written != total - 8)
        {
            splices.Add((4, ImageRepair.LE32((uint)(total - 8))));
            what.Add($"Its RIFF header gave the size as {written:N0} bytes; it is {total - 8:N0}, and that was written again.");
        }
        if (padded) what.Add("Its last chunk's padding byte was missing and was added.");

        // Nothing to patch and nothing to cut off: the file is already whole.
        if (splices.Count == 0 && pad is null && ends == length) return null;
        // No patch and no message means the data dropped past the end carried nothing to report.
        if (splices.Count == 0 && pad is null && what.Count == 0) return null;
        if (confidence == RecoveryConfidence.Good)
            what.Insert(0, "Repaired: the picture is all there; the sizes that describe it were wrong and were written again.");
        return new ImageFix(Splice.Patched(ends, splices, pad), confidence, label, what);
    }

    private static string? FourCc(byte[] d, long at)
    {
        for (int i = 0; i < 4; i++)
        {
            // Each of the four bytes must be an ASCII letter, digit or space. Anything else is
            // taken as the end of the chunks, so foreign bytes after the picture stop the scan
            // instead of being read as a chunk.
            char c = (char)d[at + i];
            if (!char.IsAsciiLetterOrDigit(c) && c != ' ') return null;
        }
        return System.Text.Encoding.ASCII.GetString(d, (int)at, 4);
    }

    private readonly record struct Chunk(long At, string Type, long Size, bool Whole);
}
