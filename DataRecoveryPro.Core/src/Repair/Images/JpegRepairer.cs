using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Images;

/// <summary>
/// Repair for JPEG files.
///
/// Damaged or partly recovered JPEGs are handed to <see cref="PhotoRepair"/>, which gives
/// back the repaired photograph when it can.
/// </summary>
public sealed class JpegRepairer : IFileRepairer
{
    /// <summary>The largest photograph this repairer takes on.</summary>
    const long MaxPhoto = 64L << 20;

    /// <summary>
    /// This name is what identifies the repairer to callers.
    /// </summary>
    public string Name => "JPEG Photo Repair";

    static readonly HashSet<string> Extensions = new()
    {
        "jpg", "jpeg", "jpe", "jfif",
    };

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    /// <summary>
    /// JPEGs, stored plainly and of a size worth repairing, that are damaged or only partly recovered.
    /// 怎樣的檔案可作為照片修復
    /// </summary>
    public bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension)
            && file.Compression is null && file.ResidentData is null
            && file.SizeInBytes is > 1024 and <= MaxPhoto
            && (file.IsDamaged || file.Confidence is RecoveryConfidence.Partial);

    /// <summary>
    /// The repaired photograph, or nothing when it cannot be repaired.
    /// 執行照片修復
    /// </summary>
    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        // At most one file comes back from here.
        var result = PhotoRepair.TryRepair(reader, file, nextId, cancellation);
        return result is null ? [] : [result];
    }
}
