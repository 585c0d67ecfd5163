using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Rebuilds a broken photograph again from the preview the camera stored inside the same file, found again on the drive as a file of its own.
/// </summary>
/// <remarks>
/// Rebuilding a photograph from its thumbnail keeps only whatever the picture has in common with that tiny copy.  A camera's preview is a much larger copy of the same picture, so every block lost from the body can be written again from it, enlarged to the photograph's size and brought to its brightness and colour.
/// 
/// The photograph's own Multi-Picture Format index (tag <c>0xB002</c>) lists the byte count of every picture it carries; a scan that found a file of exactly one of those sizes may have found the preview.  A candidate is used only if it decodes, has the photograph's shape, and its picture correlates with the photograph's surviving part at <see cref="MinCorrelation"/> or better; without such a match the photograph is left as it was.
/// </remarks>
public static class PhotoPreviews
{
    public const string RebuiltFromPreviewNote = "Rebuilt From Its Own Camera Preview";
    private const string CutNote = "Damaged End Cut Cleanly";

    private static readonly HashSet<string> JpegExtensions = new() { "jpg", "jpeg", "jpe", "jfif" };
    private const int MaxPreview = 4 * 1024 * 1024;

    /// <summary>How closely a candidate must correlate with the photograph's surviving part for it to be accepted.</summary>
    private const double MinCorrelation = 0.90;

    /// <summary>An index can repeat itself, so only the first few unused candidates of each size are ever checked.</summary>
    private const int MaxTries = 6;

    /// <summary>
    /// Whether a photograph rebuilt from its thumbnail, or cut at its damaged end, could be rebuilt again from its own preview: its body in found extents followed by one literal tail.
    /// </summary>
    public static bool CanUpgrade(RecoverableFile file) => file is {Category: FileCategory.Photo, Extension: var e}
                                                            && JpegExtensions.Contains(e)
                                                            && file.RepairNote is "Rebuilt From Its Thumbnail" or CutNote
                                                            && file.Literals.Count == 1 && file.Extents.Count >= 2
                                                            && file.Extents[^1] is {IsLiteral: true} && file.Extents.Take(file.Extents.Count - 1).All(e => !e.IsLiteral && !e.IsHole);

    /// <summary>Whether a scan's intact, unrepaired find might be a camera preview at all — a JPEG photo of a preview's size, found with good confidence.</summary>
    private static bool CouldBePreview(RecoverableFile file)
        => file is {Category: FileCategory.Photo, Extension: var e}
           && JpegExtensions.Contains(e)
           && file.SizeInBytes is >= 16 * 1024 and <= MaxPreview
           && file.Confidence is RecoveryConfidence.Excellent or RecoveryConfidence.Good
           && file.IsDamaged is false
           && file.RepairNote is null
           && file.Literals.Count == 0 && file.Compression is null && file.ResidentData is null;

    /// <summary>
    /// Rebuilds each of those photographs again from its own preview; the part of its body that is still its own is kept and the rest is filled from the preview.
    /// </summary>
    /// <returns>
    /// The (unrepaired original, rebuilt again) pairs.  <c>progress</c> reports photograph by photograph.
    /// </returns>
    public static IReadOnlyList<(RecoverableFile Original, RecoverableFile Rebuilt)> Upgrade(
        ISectorReader reader, IReadOnlyList<RecoverableFile> files, Func<int> nextId, Action<int, int>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(files);
        var results = new List<(RecoverableFile, RecoverableFile)>();
        var repairable = files.Where(CanUpgrade).ToList();
        if (repairable.Count == 0) return results;

        // Candidates are grouped by exact byte count, because a preview is matched only by the
        // size the photograph's index gives it.
        var bySize = files.Where(CouldBePreview).GroupBy(f => f.SizeInBytes).ToDictionary(g => g.Key, g => g.ToList());
        // With no possible preview anywhere on the drive, nothing can be rebuilt, so the
        // photographs are not even read.
        if (bySize.Count == 0) return results;

        var used = new HashSet<int>();
        for (var i = 0; i < repairable.Count; i++)
        {
            // Cancellation is checked between photographs as well as between candidates inside
            // Rebuild.
            cancellation.ThrowIfCancellationRequested();
            // Reports are 1-based: (1, n) is sent before the first photograph is tried.
            progress?.Invoke(i + 1, repairable.Count);
            try
            {
                var rebuilt = Rebuild(reader, repairable[i], bySize, used, nextId, cancellation);
                if (rebuilt is not null) results.Add((repairable[i], rebuilt));
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidDataException or IOException)
            {
                AuditLog.Debug("repair", $"Photo '{repairable[i].Name}': its preview could not be used: {ex.Message}");
            }
        }

        if (results.Count > 0) AuditLog.Info("repair", $"{results.Count:N0} of {repairable.Count:N0} rebuilt photos rebuilt again from their own camera preview, found elsewhere on the drive.");
        return results;
    }

    /// <remarks>
    /// Only the photograph's body before its literal tail is read; a candidate must decode to a picture at least 320 pixels wide, have the photograph's shape within 3%, and match the photograph's own part closely enough.
    /// </remarks>
    private static RecoverableFile? Rebuild(
        ISectorReader reader, RecoverableFile photo, Dictionary<long, List<RecoverableFile>> bySize, HashSet<int> used,
        Func<int> nextId, CancellationToken cancellation)
    {
        // The last extent is the literal tail from the earlier repair; only the extents found on
        // the drive are counted as the body.
        var keep = photo.Extents.Take(photo.Extents.Count - 1).Sum(e => e.Length);
        if (keep is < 1024 or > MaxPreview * 16) return null; // nothing worth keeping, or a body far too large even to analyse

        // Reading a copy that has no tail and no literals returns only bytes taken from the drive,
        // never the earlier patch.
        var whole = FileContent.ReadRange(reader, photo with {Extents = photo.Extents.Take(photo.Extents.Count - 1).ToList(), Literals = [], SizeInBytes = keep}, 0, (int)keep);
        var frame = JpegFrame.Parse(whole);
        if (frame is null) return null;

        // The sizes the photograph's own index gives its previews, largest first; the first candidate that matches is the one used.
        foreach (var size in PreviewSizes(whole).Where(bySize.ContainsKey).OrderByDescending(s => s))
        {
            // Each candidate already accepted for one photograph is skipped for the rest, so one
            // preview never rebuilds two photographs.
            foreach (var preview in bySize[size].Where(c => !used.Contains(c.Id)).Take(MaxTries))
            {
                cancellation.ThrowIfCancellationRequested();
                var candidate = FileContent.ReadRange(reader, preview, 0, (int)preview.SizeInBytes);
                var picture = YccPicture.Decode(candidate);
                if (picture is null || picture.Width < 320) continue;
                var pictureShape = (double)frame.Width / frame.Height;
                var previewShape = (double)picture.Width / picture.Height;
                // Compares aspect ratios as a quotient; for example 4000×3000 against 1600×1200
                // gives 1.333/1.333 = 1, while 1920×1080 would be about 25% off and is rejected.
                if (Math.Abs(pictureShape / previewShape - 1) > 0.03) continue;

                var inspection = PhotoPicture.Inspect(whole, picture, cancellation);
                // A match without a break position has no point to cut at, so it is rejected just
                // like a weak correlation.
                if (inspection?.Break is null || inspection.Calibration is not {Correlation: >= MinCorrelation}) continue;

                // Marked as used only after acceptance; a rejected candidate stays available to
                // later photographs.
                used.Add(preview.Id);
                return Rebuilt(photo, whole, inspection, preview, candidate, picture, nextId);
            }
        }

        return null;
    }

    /// <remarks>
    /// The recipe is made from the preview by <see cref="PhotoPicture.RecipeFromPreview"/> and expanded by <see cref="PhotoPicture.Expand"/> into the new tail; the body is kept up to the break the inspection found.
    /// </remarks>
    private static RecoverableFile? Rebuilt(
        RecoverableFile photo, byte[] data, PhotoPicture.Inspection inspection, RecoverableFile preview, byte[] previewBytes, YccPicture picture, Func<int> nextId)
    {
        var breakAt = inspection.Break!;
        var recipe = PhotoPicture.RecipeFromPreview(data, inspection, previewBytes);
        var tail = PhotoPicture.Expand(recipe);
        var measured = inspection.Share;

        AuditLog.Info("repair", $"Photo '{photo.Name}' at byte {photo.DataOffset:N0}: its lost part rebuilt from its own {picture.Width}×{picture.Height} camera preview " +
                                $"found at byte {preview.DataOffset:N0} (matching its own picture at {inspection.Calibration!.Correlation:F3}).");

        var kept = new List<DataExtent>();
        long left = breakAt.KeepBytes;
        // Extents are trimmed front to back until exactly KeepBytes remain; the last kept extent
        // may be shortened and later ones dropped.
        foreach (var extent in photo.Extents.Take(photo.Extents.Count - 1)) { if (left <= 0) break; var keep = Math.Min(extent.Length, left); kept.Add(extent with {Length = keep}); left -= keep; }

        // A fresh Id keeps the rebuilt file apart from the original, which is returned alongside
        // it in the pair.
        var refurbished = photo with {Id = nextId(), SizeInBytes = breakAt.KeepBytes + tail.Length};
        // The new tail is a single literal extent that starts at offset 0 of literal 0, the
        // recipe, which RecipeLiterals marks for expansion rather than being stored as raw bytes.
        refurbished.Extents = [.. kept, DataExtent.Literal(0, tail.Length)];
        refurbished.Literals = [recipe];
        refurbished.RecipeLiterals = [0];
        refurbished.IsDamaged = false;
        // Confidence stays Medium only when at least 99% of the picture was the photograph's own;
        // otherwise it is Low.
        refurbished.Confidence = measured >= 0.99 ? RecoveryConfidence.Good : RecoveryConfidence.Partial;
        refurbished.RepairNote = RebuiltFromPreviewNote;
        refurbished.ConfidenceReasons =
        [
            $"Only the top {measured:P0} of this photo's picture was its own as found; that part is kept exactly as it was taken, bit for bit.",
            $"Rebuilt: every block below it is written from the photo's own {picture.Width:N0} × {picture.Height:N0} preview — the copy the camera stored " +
            "at the end of the same file — found on its own at byte " + preview.DataOffset.ToString("N0") + " of the drive. It is the camera's own picture of that " +
            "moment, enlarged to the photo's size and brought to its brightness and colour: much sharper than a rebuild from the thumbnail, but softer than the original where the preview has less detail.",
            "The preview was taken as this photo's because it is exactly the size the photo's own index gives its preview, and its picture " +
            $"matches the photo's own part ({inspection.Calibration!.Correlation:F3} correlation).",
            $"{inspection.Frame!.Width:N0} × {inspection.Frame.Height:N0} pixels.",
            $"Found at byte {photo.DataOffset:N0} (0x{photo.DataOffset:X}) of the drive."
        ];
        return refurbished;
    }

    /// <summary>The byte count of every Multi-Picture Format picture a JPEG says it carries after its own, in the order its index lists them.</summary>
    internal static List<long> PreviewSizes(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return [];
        var position = 2;
        while (position + 4 <= data.Length && data[position] == 0xFF)
        {
            var code = data[position + 1];
            // Fill bytes of 0xFF may pad between markers; each one is stepped over on its own.
            if (code == 0xFF) { position++; continue; }
            // Start-of-scan or end-of-image means no further header segments follow, so an index
            // can no longer turn up.
            if (code is 0xD9 or 0xDA) break;
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(position + 2)..]);
            // A length under 2 or one running past the data read would misplace every later
            // marker, so the search stops.
            if (length < 2 || position + 2 + length > data.Length) break;
            // The slice starts after the marker, its length field and the four-byte "MPF\0"
            // identifier, and ends at the segment's end; the length field counts itself but not
            // the marker.
            if (code == 0xE2 && length > 16 && data.Slice(position + 4, 4).SequenceEqual("MPF\0"u8)) return Entries(data.Slice(position + 8, position + 2 + length - (position + 8)));
            position += 2 + length;
        }
        return [];
    }

    /// <summary>Every size after the first entry's own picture, in the order the IFD lists them — a preview is what the maker's index says it is, whatever the camera.</summary>
    private static List<long> Entries(ReadOnlySpan<byte> tiff)
    {
        var sizes = new List<long>();
        if (tiff.Length < 8) return sizes;
        var little = tiff[0] == (byte)'I';
        if (!little && tiff[0] != (byte)'M') return sizes;
        // Offsets inside the MPF block are measured from its byte-order mark, which is why the
        // slice handed in here starts right after "MPF\0".
        var first = (int)U32(tiff, 4, little);
        var count = U16(tiff, first, little);
        if (count <= 0 || count > 64) return sizes;
        for (var index = 0; index < count; index++)
        {
            var slot = first + 2 + 12 * index;
            if (U16(tiff, slot, little) != 0xB002) continue;
            var length = (int)U32(tiff, slot + 4, little);
            var list = (int)U32(tiff, slot + 8, little);
            // MP entries are 16 bytes each; entry 0 describes the photograph itself, so sizes are
            // read from entry 1 on, each at offset 4 of its entry. A 48-byte value lists three
            // entries and yields at most two sizes.
            for (var entry = 1; entry < length / 16; entry++) { var size = U32(tiff, list + 16 * entry + 4, little); if (size > 0) sizes.Add(size); }
        }
        return sizes;
    }

    /// <summary>
    /// Out-of-range reads give 0 rather than throwing, so a truncated or corrupt index makes loops
    /// stop or sizes be skipped instead of failing the photograph.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> s, int at, bool little) => at is < 0 || at + 4 > s.Length ? 0u : little ? BinaryPrimitives.ReadUInt32LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
    /// <summary>
    /// Returns -1 when out of range so the count check rejects it and a tag comparison never
    /// matches.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> s, int at, bool little) => at is < 0 || at + 2 > s.Length ? -1 : little ? BinaryPrimitives.ReadUInt16LittleEndian(s[at..]) : BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
}
