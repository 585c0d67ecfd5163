using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// The stage that tries to make a file healthy. A file with the wrong extension is copied under
/// the extension its content calls for. Any other damaged file is handed, as one whole fragment,
/// to the repairers that fit its format.
/// </summary>
/// <remarks>
/// <para>
/// <b>A repair is a copy, never a change to the original.</b> The repaired bytes are written
/// under the destination's <c>Repaired</c> folder, in a tree that mirrors where the file came
/// from. They are never written in place.
/// </para>
/// <para>
/// Every copy is inspected again after it is written. That inspection decides whether the copy
/// is reported as validated or only as repaired.
/// </para>
/// </remarks>
public static class FileRepairStage
{
    /// <summary>The subfolder, under the mirrored tree, that repaired copies are written to.</summary>
    public const string RepairedFolder = "Repaired";

    /// <summary>The note on a copy that was sound under the wrong extension.</summary>
    public const string NoteRenamed = "Its contents were sound under the wrong extension; a copy was saved with the extension they call for.";

    /// <summary>The note on a rebuilt copy its own check passes.</summary>
    public const string NoteRepaired = "A repaired copy was saved, and checking it finds it whole. The original is unchanged.";

    /// <summary>The note on a rebuilt copy its own check still fails.</summary>
    public const string NoteStillDamaged = "A repaired copy was saved, but checking it still finds problems: open it to see how much came back.";

    /// <summary>The note on a rebuilt copy whose format has no whole-file check to run.</summary>
    public const string NoteNotCheckable = "A repaired copy was saved; its format has no structural check, so open it to confirm.";

    /// <summary>The note on a file whose format no repairer offers.</summary>
    public const string NoteNoRepairer = "No repair is available for this type of file.";

    /// <summary>The note on a rebuild that produced nothing.</summary>
    public const string NoteNothingRebuilt = "The repair found nothing it could rebuild.";

    /// <summary>The note on a file with no bytes at all.</summary>
    public const string NoteNothingInIt = "There is nothing in the file to repair.";

    /// <summary>The note on a file the inspection found sound or of no known format: there is
    /// nothing to repair.</summary>
    public const string NoteNotNeeded = "Nothing to repair: it is not damaged.";

    /// <summary>The note on a repaired copy that could not be written.</summary>
    public const string NoteCopyFailed = "The repaired copy could not be saved.";

    /// <summary>Whether <paramref name="file"/> is worth a repair attempt at all. It must have
    /// bytes, and the inspection must have found it under the wrong extension, with its header
    /// wiped, damaged or incomplete.</summary>
    /// <remarks>
    /// <see cref="FileHealth.Healthy"/>, <see cref="FileHealth.Unrecognised"/> and
    /// <see cref="FileHealth.Empty"/> do not pass. A healthy file needs nothing. A file of no known
    /// format gives the repairers nothing they could prove. An empty file has nothing to rebuild.
    /// </remarks>
    public static bool CanTry(FileInspection file) =>
        file.Size > 0 &&
        file.Status is FileHealth.WrongExtension or FileHealth.HeaderWiped or FileHealth.Damaged or FileHealth.Incomplete;

    /// <summary>The likeliness that goes with each verdict: how much of the file came back, as far
    /// as the bytes can say.</summary>
    /// <remarks>
    /// A file the inspection found intact is <c>Excellent</c>. One with its content cut off or
    /// partly gone is a partial rebuild by nature. Anything unrecognised says <c>unknown</c>
    /// rather than guessing that it opens.
    /// </remarks>
    public static RecoveryConfidence ChanceOf(FileHealth status) => status switch
    {
        FileHealth.Healthy => RecoveryConfidence.Excellent,
        // Sound under the wrong extension: the bytes were fine, only the name was wrong.
        FileHealth.WrongExtension => RecoveryConfidence.Good,
        FileHealth.Damaged or FileHealth.HeaderWiped or FileHealth.Incomplete => RecoveryConfidence.Partial,
        FileHealth.Empty => RecoveryConfidence.None,
        _ => RecoveryConfidence.Unknown,
    };

    /// <summary>
    /// Repairs <paramref name="file"/> into <paramref name="destination"/>. Nothing is written if
    /// there is nothing to do. Failures to read or write are reported on the attempt's outcome
    /// instead of being thrown.
    /// </summary>
    /// <param name="file">The inspection the file has already had. Its verdict decides what is
    /// tried, and its suggested extension is the one a wrong-extension copy uses.</param>
    /// <param name="destination">The folder the tree is mirrored under. The copy is written to its
    /// <see cref="RepairedFolder"/> folder.</param>
    public static RepairAttempt Repair(FileInspection file, string destination, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(file);

        // The size is checked as well as the verdict. A file inspected as something other than
        // Empty can still have no bytes, and it gets the same note.
        if (file.Size == 0 || file.Status == FileHealth.Empty)
        {
            return new RepairAttempt(file, OrganizerStage.NotRepairable, NoteNothingInIt);
        }

        // Healthy and Unknown files come back as Detected rather than NotRepairable. Having
        // nothing to repair is not a failure.
        if (!CanTry(file))
        {
            // The inspection found nothing wrong with it, or no known format at all: there is
            // nothing to repair, and the original is never touched.
            return new RepairAttempt(file, OrganizerStage.Detected, NoteNotNeeded);
        }

        var folder = FolderFor(file, destination);

        try
        {
            // Rename is used only when the inspection offers an extension. A wrong-extension file
            // with none falls through to Mend, where the repairers that fit it get their chance.
            return file.Status == FileHealth.WrongExtension && file.SuggestedExtension is { } extension
                ? Rename(file, folder, extension, cancellation)
                : Mend(file, folder, cancellation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or RecoveryRefusedException)
        {
            // Only read, write and refused-recovery failures are turned into an outcome. Anything
            // else, cancellation included, still propagates to the caller.
            AuditLog.Warning("organizer", $"Repairing '{file.Path}' failed: {error.Message}");
            return new RepairAttempt(file, OrganizerStage.NotRepairable, NoteCopyFailed);
        }
    }

    /// <summary>The folder a repaired copy of <paramref name="file"/> is written to. It mirrors the
    /// file's folder, relative to its volume root, under <see cref="RepairedFolder"/>.</summary>
    /// <remarks>
    /// Each volume gets its own folder (<see cref="FileOrganizer.RootName"/>), because a drive
    /// letter cannot serve as a folder name. Folder names come off a recovered disk, so a relative
    /// part that would step out of the tree, or that is not relative at all, is dropped.
    /// </remarks>
    public static string FolderFor(FileInspection file, string destination)
    {
        // With no known root, the file's own folder stands in for it. The relative part then comes
        // out as ".", and the copy goes straight into the volume folder.
        var root = file.Root.Length > 0 ? file.Root : Path.GetDirectoryName(file.Path);
        var relative = Path.GetRelativePath(root, Path.GetDirectoryName(file.Path));

        // The ".." prefix catches both ".." and "..\x". A folder literally named "..x" is dropped
        // too, and its copy lands in the volume's own folder. Nothing is ever written outside the
        // tree.
        if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            // The file sits at its volume's root, or its folder would leave the tree: the copy
            // goes to the volume's own folder.
            relative = "";
        }

        // The root name is passed through Safe because it comes from the recovered volume and may
        // hold characters a folder name cannot take.
        return Path.Combine(destination, RepairedFolder, FileOrganizer.Safe(FileOrganizer.RootName(root)), relative);
    }

    /// <summary>A file whose bytes are whole and correct under the wrong extension. It is copied
    /// under the extension its content calls for, and the copy is checked under that name.</summary>
    private static RepairAttempt Rename(FileInspection file, string folder, string extension, CancellationToken cancellation)
    {
        // Created before the copy because File.Copy does not create missing folders.
        Directory.CreateDirectory(folder);

        // A file with no extension gets the new one appended; otherwise the extension is replaced.
        var name = file.Extension.Length == 0 ? $"{file.Name}.{extension}" : Path.ChangeExtension(file.Name, extension);
        // Unique keeps a second repair of the same name, or two files sharing a name, from
        // overwriting an earlier copy.
        var copy = FileOrganizer.Unique(Path.Combine(folder, name));

        // The bytes are sound; only the name was wrong. Copied rather than moved or renamed, so the
        // original stays where it is, unchanged.
        File.Copy(file.Path, copy);

        // Checked under the name it now has: the inspector resolves a file's type from its
        // extension first, so a copy that passes here opens under that name.
        var checked_ = FileInspector.Inspect(copy, cancellation);
        // A copy that is not Healthy under its new name is still reported, as Renamed rather than
        // Validated.
        var stage = checked_.Status == FileHealth.Healthy ? OrganizerStage.Validated : OrganizerStage.Renamed;

        AuditLog.Info("organizer", $"'{file.Path}' copied as '{copy}' with the extension its contents call for; the copy is {checked_.Status}.");

        // The original inspection goes on the attempt, and the copy's inspection goes alongside it
        // for screens to compare.
        return new RepairAttempt(file, stage, NoteRenamed, [copy], checked_);
    }

    /// <summary>A file whose content is cut off or partly gone. It is handed whole, as one extent,
    /// to the repairers that fit its format (<see cref="FileRepairers.TryRepair"/>). The rebuild
    /// is written out and checked the way the original was inspected.</summary>
    private static RepairAttempt Mend(FileInspection file, string folder, CancellationToken cancellation)
    {
        // The reader is shared by the repairers and the writer, so it must stay open until the
        // copies are written. The using declaration closes it when the method returns.
        using var source = new FileVerifier.FileReader(file.Path);

        // One file, so one fragment covering all of it: cutting it up would trim the very footer
        // the repairers need to find.
        var whole = new RecoverableFile
        {
            Id = 1,
            Name = file.Name,
            SizeInBytes = source.Length,
            DataOffset = 0,
            Extents = [new DataExtent(0, source.Length)],
            Method = DiscoveryMethod.FileSystemRecord,
            Confidence = RecoveryConfidence.Partial,
            Condition = FileCondition.Recoverable,
            IsDamaged = true,
            Exists = true,
        };

        // No repairer fits this type, so no copy is made on a guess.
        if (!FileRepairers.For(whole).Any())
        {
            // This check comes before any rebuild or folder write, so an unsupported format leaves
            // nothing behind in the destination.
            return new RepairAttempt(file, OrganizerStage.NotRepairable, NoteNoRepairer);
        }

        // A separate counter is needed because the repairers ask for a fresh id for each file they
        // rebuild.
        var id = 1;
        // The single fragment already holds id 1, so the counter starts there and each rebuilt
        // file takes the next id: 2, then 3, and so on. Ids never collide with the source
        // fragment.
        var rebuilt = FileRepairers.TryRepair(source, whole, () => ++id, cancellation);

        if (rebuilt.Count == 0)
        {
            // The repairers ran but produced nothing. No folder has been written to at this point.
            return new RepairAttempt(file, OrganizerStage.NotRepairable, NoteNothingRebuilt);
        }

        // The same writer the scan uses, aimed at the repaired folder.
        var writer = new FileRecoveryWriter();
        // Only outcomes that left a file on disk count. A result without an output path gives no
        // copy to check, so it is dropped here.
        var copies = writer.Recover(
                source, file.Name, RecoverySource.None, rebuilt, folder,
                rebuilt.Count > 1 ? new Progress<RecoveryProgress>(_ => { }) : null,
                cancellation)
            .Where(result => result.Outcome is RecoveryOutcome.Recovered or RecoveryOutcome.DetectedNotWritten &&
                             result.OutputPath is not null)
            .Select(result => result.OutputPath!)
            .ToList();

        // Every rebuild failed to write, so the attempt is reported the same way as a copy that
        // could not be saved.
        if (copies.Count == 0)
        {
            // Reached only when the writer returned results but none of them left a file at a
            // path.
            return new RepairAttempt(file, OrganizerStage.NotRepairable, NoteCopyFailed);
        }

        // The copy is checked exactly as the original was inspected. A format with no whole-file
        // check is reported as repaired but unconfirmed, not as if its check had passed.
        var checked_ = FileInspector.Inspect(copies[0], cancellation);

        // Incomplete is grouped with Unknown on purpose. For a rebuilt copy it means the format
        // offers no whole-file check, not that the repair fell short.
        var (stage, note) = checked_.Status switch
        {
            FileHealth.Healthy => (OrganizerStage.Validated, NoteRepaired),
            FileHealth.Incomplete or FileHealth.Unrecognised => (OrganizerStage.Repaired, NoteNotCheckable),
            _ => (OrganizerStage.Repaired, NoteStillDamaged),
        };

        // Only the first rebuild's note and the first copy's path are logged and checked, even
        // when the repairers produce several.
        AuditLog.Info("organizer", $"'{file.Path}' repaired to '{copies[0]}' ({rebuilt[0].RepairNote ?? "repaired"}); the copy is {checked_.Status}.");

        return new RepairAttempt(file, stage, note, copies, checked_);
    }
}
