using DataRecoveryPro.Core.Recovery;

namespace DataRecoveryPro.App.Services;

/// <summary>What is known about data removed from a drive, said at the end of a scan or recovery.</summary>
public static class RemovedData
{
    /// <summary>
    /// The second half of the closing sentence: the session's own note where it has one (with a
    /// leading space), and nothing where there is nothing true to add.
    /// </summary>
    public static string EndOfScanNote(RecoverySession session) =>
        session.Note is { Length: > 0 } note ? " " + note.Trim() : "";
}
