using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Repair.Archives;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Documents;

/// <summary>
/// Repairs Office Open XML packages (Word, Excel, PowerPoint and Visio documents,
/// templates and macro-enabled variants). The package mechanics are shared with the
/// generic ZIP package repair; the Office-specific part rules come from
/// <see cref="OfficeOpenXmlRules"/>.
/// </summary>
public sealed class OfficeOpenXmlRepairer : IFileRepairer
{
    /// <summary>
    /// Extensions are listed without a leading dot and in lower case; a name missing here is never
    /// offered to this repairer.
    /// </summary>
    private static readonly HashSet<string> Extensions = new()
    { "docx", "docm", "dotx", "dotm", "xlsx", "xlsm", "xltx", "xltm", "xlam",
      "pptx", "pptm", "ppsx", "ppsm", "potx", "potm", "vsdx", "vsdm", "vstx", "vssx" };

    public string Name => "Office Document Repair";
    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public int Order => 50;

    /// <summary>
    /// Candidate checks the file against the extension set above.
    /// </summary>
    public bool Applies(RecoverableFile file) => RepairWords.Candidate(file, Extensions);

    /// <summary>
    /// Every repair goes through the shared ZIP package routine; only the part rules and the kind
    /// passed alongside differ, both derived from the same file extension.
    /// </summary>
    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader,
        RecoverableFile file,
        Func<int> nextId,
        CancellationToken cancellation)
        => ZipPackageRepair.Run(
            reader, file, nextId, cancellation,
            new OfficeOpenXmlRules(file.Extension),
            OfficeOpenXmlRules.KindOf(file.Extension));
}
