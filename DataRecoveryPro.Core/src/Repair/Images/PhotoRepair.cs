using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// How a photograph was made whole, and where it came from.
/// 照片輸出與來源細節
/// </summary>
/// <param name="Splice">The repaired bytes.</param>
/// <param name="Confidence">How sure we are of them.</param>
/// <param name="Note">One line a person reads.</param>
/// <param name="Reasons">Every claim behind it.</param>
internal sealed record ImageFix(
    Splice Splice,
    RecoveryConfidence Confidence,
    string Note,
    IReadOnlyList<string> Reasons)
{
    /// <summary>A second image recovered alongside, if any.</summary>
    public ImageCompanion? Companion { get; init; }

    /// <summary>Whether only the companion is recovered, and not the spliced bytes.</summary>
    public bool CompanionOnly { get; init; }
}

/// <summary>
/// A second image recovered along the way, such as an embedded thumbnail.
/// 附帶的縮圖
/// </summary>
/// <param name="Name">Its own name.</param>
/// <param name="Content">Its bytes.</param>
/// <param name="Confidence">How sure.</param>
/// <param name="Note">One line.</param>
/// <param name="Reasons">Its evidence.</param>
internal sealed record ImageCompanion(
    string Name,
    byte[] Content,
    RecoveryConfidence Confidence,
    string Note,
    IReadOnlyList<string> Reasons);

/// <summary>
/// Repairs for photographs and other images.
///
/// Each repaired file is a distinct recovery. A repair that would write more than we may is
/// left as it was found.
///
/// 影像工具
/// </summary>
internal static class ImageRepair
{
    /// <summary>The largest image we repair at all.
    /// 最大可修復的影像大小為 256 MB</summary>
    public const long MaxImage = 256L << 20;

    /// <summary>
    /// Whether a found file is an image being repaired, rather than being carved.
    /// 標記為影像照片修復
    /// </summary>
    public static bool Applies(RecoverableFile file, IReadOnlySet<string> extensions)
        => extensions.Contains(file.Extension)
            && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    /// <summary>Read an image we are repairing — never more than it could be.</summary>
    public static byte[]? Read(ISectorReader reader, RecoverableFile file, CancellationToken cancellation)
        => file.SizeInBytes is > 0 and <= MaxImage
            ? Salvage.ReadAll(reader, file, MaxImage, cancellation: cancellation)
            : null;

    /// <summary>Make the recoveries one repair produced, and only if they are not too large.</summary>
    /// <param name="reader">Where the recovery reads from. 復原與修復的讀取來源</param>
    /// <param name="file">The file that was actually repaired. 被修復的原始檔案</param>
    /// <param name="nextId">A fresh id. 新檔案的 ID</param>
    /// <param name="fix">What the repair worked out, or <c>null</c> when there is none. 修復後的影像檔與來源細節</param>
    /// <param name="kind">What we call the file in the log. 日誌中用來指稱該檔案的名稱</param>
    public static IReadOnlyList<RecoverableFile> Made(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, ImageFix? fix, string kind)
    {
        // No fix means no recoveries, and nothing is logged here.
        if (fix is null) return [];

        // One budget is shared by the photograph and its companion, so together they may not write
        // more than 64 MB.
        var budget = new LiteralBudget(64L << 20);
        var made = new List<RecoverableFile>();

        var found = $"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.";

        if (!fix.CompanionOnly)
        {
            // Ids are drawn only for files actually being made, so a refused repair uses up at
            // most one id.
            var photo = Salvage.Spliced(reader, file, nextId(), fix.Splice.Pieces, budget,
                fix.Confidence, fix.Note, [.. fix.Reasons, found]);
            if (photo is null)
            {
                AuditLog.Info("repair", $"{kind} '{file.Name}': the repair would write more " +
                    "than the 64 MB a repair may; left as found.");
                // When the photograph is refused, the companion is dropped too, even when it would
                // have fit.
                return [];
            }
            made.Add(photo);
        }

        // A companion that does not fit what is left of the budget is left out silently; the
        // photograph is still returned.
        if (fix.Companion is { } companion && budget.TryTake(companion.Content.Length))
        {
            made.Add(Salvage.Made(file, nextId(), companion.Name, file.OriginalPath,
                companion.Content, companion.Confidence, companion.Note,
                [.. companion.Reasons, found]));
        }

        // The outcome is logged only when at least one file was made.
        if (made.Count > 0)
            AuditLog.Info("repair", $"{kind} '{file.Name}' at byte {file.DataOffset:N0}: " +
                                    $"{fix.Note}.");

        return made;
    }

    /// <summary>Log why an image was not repaired, and give back no fix.</summary>
    public static ImageFix? NotRepaired(string kind, string why)
    {
        AuditLog.Info("repair", $"{kind}: not repaired — {why}");
        return null;
    }

    /// <summary>
    /// The offset is narrowed to int, so these read only within the first 2 GB of the array; too
    /// short an array throws.
    /// </summary>
    public static uint U32BE(byte[] d, long at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan((int)at, 4));
    public static ushort U16BE(byte[] d, long at) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan((int)at, 2));
    public static uint U32LE(byte[] d, long at) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)at, 4));
    public static ushort U16LE(byte[] d, long at) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((int)at, 2));

    public static byte[] BE32(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return b; }
    public static byte[] LE32(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); return b; }
    public static byte[] LE16(ushort value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); return b; }

    /// <summary>
    /// A plain percentage. The platform's machine-facing percent format may print a Unicode
    /// minus sign, which does not belong in a sentence.
    /// </summary>
    public static string Percent(double share) => share.ToString("P0", System.Globalization.CultureInfo.InvariantCulture);
}
