using System.Linq;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Archives;

/// <summary>
/// The words a repair tells a person, kept in one place so every format says the
/// same things about what it did and how sure it is.
/// </summary>
internal static class RepairWords
{
    /// <summary>"Found at byte …" — how a person locates the file on the drive later.</summary>
    public static string FoundAt(RecoverableFile file)
        => $"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.";

    /// <summary>A short, readable list — a format can rebuild hundreds of names.</summary>
    public static string List(IReadOnlyCollection<string> names, int show = 6)
        => names.Count <= show
            ? string.Join(", ", names)
            : $"{string.Join(", ", names.Take(show))} and {names.Count - show:N0} more";

    /// <summary>True when a recovered file is one a repair for these extensions should look at.</summary>
    public static bool Candidate(RecoverableFile file, IReadOnlySet<string> extensions)
        => extensions.Contains(file.Extension)
           && file.RepairNote is null
           && file.SizeInBytes > 0
           && (file.IsDamaged || file.Confidence == default || file.Confidence == RecoveryConfidence.Partial);
}
