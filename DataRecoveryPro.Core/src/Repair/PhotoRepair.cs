using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Repairs a JPEG photograph whose picture stops being its own part-way down: it is cut short,
/// runs into an unreadable or overwritten stretch, or carries on with another photo's data.
/// The part that is its own is kept byte for byte; the picture is then picked up again at its
/// own data past the damage where that can be found (<see cref="PhotoResync"/>), else the rest is
/// written from its embedded thumbnail, else as even grey, so the photo opens whole.
/// </summary>
internal static class PhotoRepair
{
    /// <summary>The largest photograph read whole for a repair.</summary>
    private const long MaxPhoto = 64L << 20;

    /// <summary>The note on a photo whose lost part is written from its thumbnail.</summary>
    public const string FromThumbnailNote = "Lost Part Rebuilt From Its Thumbnail";

    /// <summary>The note on a photo whose lost part is written as grey.</summary>
    public const string GreyNote = "Cut Where Its Picture Ends, Rest Left Grey";

    /// <summary>The extensions of the photographs repaired here.</summary>
    public static readonly HashSet<string> Extensions = ["jpg", "jpeg", "jpe", "jfif"];

    /// <summary>
    /// What the marker structure of a JPEG says: where its entropy-coded data starts (0 when no scan
    /// header is found), where the picture ends (after its end marker, or where its data stops), and
    /// whether it runs from start marker to end marker unbroken.
    /// </summary>
    public readonly record struct JpegCheck(bool Whole, int ScanStart, int End);

    /// <summary>Whether this is a photograph, stored plainly, that was found damaged or in part.</summary>
    public static bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension)
           && file.Compression is null && file.ResidentData is null
           && file.SizeInBytes is > 1024 and <= MaxPhoto
           && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    /// <summary>Whether this is a photograph, stored plainly, that was found whole.</summary>
    public static bool LooksWhole(RecoverableFile file)
        => Extensions.Contains(file.Extension)
           && file.Compression is null && file.ResidentData is null
           && file.SizeInBytes is > 1024 and <= MaxPhoto
           && file.Literals.Count == 0
           && !file.IsDamaged && file.Confidence != RecoveryConfidence.Partial;

    /// <summary>Walks a JPEG's markers from its start marker to its end marker.</summary>
    public static JpegCheck Check(byte[] data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return new JpegCheck(false, 0, 0);

        var at = 2;
        var scanStart = 0;
        while (at + 1 < data.Length)
        {
            if (data[at] != 0xFF)
                return new JpegCheck(false, scanStart, at);
            var marker = data[at + 1];
            if (marker == 0xFF)
            {
                at++;
                continue;
            }

            if (marker == 0xD9)
                return new JpegCheck(scanStart > 0, scanStart, at + 2);
            if (marker is 0xD8 or 0x00 || marker is >= 0xD0 and <= 0xD7)
                return new JpegCheck(false, scanStart, at);
            if (at + 4 > data.Length)
                return new JpegCheck(false, scanStart, data.Length);

            var length = (data[at + 2] << 8) | data[at + 3];
            if (length < 2 || at + 2 + length > data.Length)
                return new JpegCheck(false, scanStart, data.Length);
            at += 2 + length;

            if (marker != 0xDA)
                continue;

            if (scanStart == 0)
                scanStart = at;

            // The entropy-coded data runs to the first marker that is neither stuffing nor a
            // restart marker.
            while (true)
            {
                var next = Array.IndexOf(data, (byte)0xFF, at);
                if (next < 0 || next + 1 >= data.Length)
                    return new JpegCheck(false, scanStart, data.Length);
                var code = data[next + 1];
                if (code == 0x00 || code is >= 0xD0 and <= 0xD7 || code == 0xFF)
                {
                    at = next + (code == 0xFF ? 1 : 2);
                    continue;
                }

                at = next;
                break;
            }
        }

        return new JpegCheck(false, scanStart, data.Length);
    }

    /// <summary>
    /// The repaired photograph, or null when its picture is whole, it is not a baseline JPEG, or
    /// none of its own picture is left.
    /// </summary>
    public static RecoverableFile? TryRepair(ISectorReader reader, RecoverableFile file, Func<int> nextId,
        CancellationToken cancellation)
    {
        var data = Salvage.ReadAll(reader, file, MaxPhoto, null, cancellation);
        if (data.Length < 1024)
            return null;

        var inspection = PhotoPicture.Inspect(data, cancellation);
        if (inspection is null)
        {
            AuditLog.Debug("repair", $"Photo '{file.Name}': not a baseline JPEG this repair reads.");
            return null;
        }

        if (inspection.Break is not { } cut)
            return Closed(reader, file, data, nextId);
        if (cut.CutMcu == 0)
        {
            AuditLog.Info("repair", $"Photo '{file.Name}': none of its picture is its own; not repaired.");
            return null;
        }

        // Its own picture carries on past the damage.
        if (!cut.Truncated && PhotoResync.Find(data, inspection, cancellation) is { } resync
            && PhotoResync.Resynced(file, data, inspection, resync, nextId) is { } picked)
            return picked;

        var frame = inspection.Frame;
        var writer = new JpegBitWriter();
        writer.Write(cut.PartialBits, cut.PartialCount);
        int[] dc = [cut.CutState.Dc0, cut.CutState.Dc1, cut.CutState.Dc2, cut.CutState.Dc3];

        YccPicture? thumbnail = null;
        if (inspection.Calibration is { } calibration && inspection.Thumbnail is { } window)
            thumbnail = YccPicture.Decode(data.AsSpan(window.Start, window.Length).ToArray());

        string note;
        if (thumbnail is not null)
        {
            PhotoPicture.Blocks(writer, frame, thumbnail, cut.CutMcu, dc, inspection.Calibration!, frame.McuCount);
            note = FromThumbnailNote;
        }
        else
        {
            // Every lost block is written flat at mid-grey: a DC of zero and no detail.
            var grey = new short[64];
            for (var mcu = cut.CutMcu; mcu < frame.McuCount; mcu++)
            {
                foreach (var component in frame.Components)
                {
                    var slot = Array.IndexOf(frame.Components, component);
                    for (var b = 0; b < component.H * component.V; b++)
                        dc[slot] = PhotoPicture.WholeBlock(writer, component, dc[slot], grey);
                }
            }

            note = GreyNote;
        }

        var tail = writer.Finish();
        var share = inspection.Share;
        var reasons = new List<string>
        {
            $"Only the top {share:P0} of this photo's picture was its own as found: from byte {cut.KeepBytes:N0} on, {cut.Evidence}.",
            "That part is kept exactly as it was taken, bit for bit.",
            thumbnail is not null
                ? "Below it, every block is written from the photo's own thumbnail, enlarged to its size and brought to its brightness and colour, so that band is soft."
                : "Below it, every block is written as even grey, so the photo opens whole with its lost part blank.",
            $"{frame.Width:N0} × {frame.Height:N0} pixels.",
        };

        return Salvage.Spliced(reader, file, nextId(),
            [Salvage.Piece.Source(0, cut.KeepBytes), Salvage.Piece.Own(tail)],
            new LiteralBudget(FileRepairers.MaxLiteralBytes),
            RecoveryConfidence.Partial, note, reasons);
    }

    // A whole picture whose end marker is missing or followed by rubbish is closed after its data.
    private static RecoverableFile? Closed(ISectorReader reader, RecoverableFile file, byte[] data, Func<int> nextId)
    {
        var check = Check(data);
        if (check.Whole || check.ScanStart == 0)
            return null;

        return Salvage.Spliced(reader, file, nextId(),
            [Salvage.Piece.Source(0, check.End), Salvage.Piece.Own([0xFF, 0xD9])],
            new LiteralBudget(FileRepairers.MaxLiteralBytes),
            RecoveryConfidence.Good, "End Marker Put Back",
            ["Its whole picture is there, but the marker that ends a JPEG was missing; it was put back after the picture data."]);
    }
}
