using DataRecoveryPro.Core.Assessment;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// What a recovery session found and did.
///
/// This is the document that turns a selection of files into work product. It states what was
/// scanned, what was found, what was actually recovered at what confidence,
/// what it was recovered to, and — separately, because conflating the two is how these are lost — what
/// it carries when it reaches a client: a limitation notice, and the conditions under which the recovery is
/// reliable. Without it the tool produces files and no account of them.
///
/// The same structure feeds the HTML report the operator opens in a browser, the JSON the
/// destination verdict carries, and the operator's CLI. One object.
/// </summary>
public sealed record RecoveryReport
{
    public required string CaseId { get; init; }
    public required DateTime GeneratedAt { get; init; }
    public required string ApplicationVersion { get; init; }
    public required string EngineVersion { get; init; }

    /// <summary>
    /// A reference for the matter, entered by the operator. Not generated and not inferred:
    /// the consultancy numbers its own cases and this is how that number gets onto the evidence.
    /// </summary>
    public string? ClientReference { get; init; }
    public string? OperatorNotes { get; init; }

    // --- Source ------------------------------------------------------------------------------

    public required string SourceVolume { get; init; }

    /// <summary>The whole drive the volume is on. A volume name is not a drive: model and
    /// capacity come from the device identification, and the report states them.</summary>
    public string? SourceDeviceModel { get; init; }
    public long? SourceCapacityBytes { get; init; }
    public string? SourceFileSystem { get; init; }

    /// <summary>
    /// Locked partitions that were unlocked for the scan, with the key that opened each —
    /// the means to reproduce the scan, and a statement that the recovered data is the
    /// volume's contents as revealed by that key, which is what forensic practice requires of
    /// encrypted storage. Nothing here is a secret: all of it rides in the headers already.
    /// </summary>
    public IReadOnlyList<VolumeUnlock> Unlocks { get; init; } = [];
    public string? SourceBus { get; init; }

    /// <summary>Hard disk drive, solid-state drive, removable, or unidentified — carried through from
    /// <see cref="PhysicalDisk"/> because the limitations notice turns on it: a solid-state recovery that
    /// found nothing on a trimmed device means one thing and on a hard disk drive means another.</summary>
    public string? SourceMedia { get; init; }

    /// <summary>Whether the drive reports TRIM enabled, which decides whether a recovery that found nothing
    /// means the files are gone or merely lost their name.</summary>
    public bool? SourceTrimEnabled { get; init; }

    /// <summary>What the device carried or was carried through, as stated by the operator.</summary>
    public LossScenario Scenario { get; init; } = LossScenario.Unknown;

    /// <summary>Whether the device was used after the loss. True is a recorded statement of damage
    /// limitation; false is only a statement. Left unasked unless the operator has a reason to ask.</summary>
    public bool? DeviceUsedSinceLoss { get; init; }

    // --- Scan --------------------------------------------------------------------------------

    public required ScanMode Mode { get; init; }
    public required TimeSpan ScanDuration { get; init; }
    public long BytesScanned { get; init; }
    public int ReadErrors { get; init; }
    public bool ScanCancelled { get; init; }

    // --- Found -------------------------------------------------------------------------------

    public required int FilesFound { get; init; }
    /// <summary>
    /// Null when no tally was supplied; FilesRecoverable then equals FilesFound.
    /// </summary>
    public FindTally? Found { get; init; }

    /// <summary>
    /// What the scan actually found, sorted into what came back intact and what was long gone.
    /// A scan that lists a hundred thousand signature hits on a hard disk drive has not found a hundred
    /// thousand usable files, and saying so is worth more in this document than another hit.
    /// </summary>
    public int FilesRecoverable => Found?.Recoverable ?? FilesFound;

    // --- Recovered ---------------------------------------------------------------------------

    public required int FilesSelected { get; init; }
    public required IReadOnlyList<RecoveredFileResult> Results { get; init; }

    /// <summary>
    /// These four counts are recomputed from Results on every read, so each call walks the whole
    /// list.
    /// </summary>
    public int FilesRecovered => Results.Count(r => r.Outcome == RecoveryOutcome.Recovered);
    public int FilesPartial => Results.Count(r => r.Outcome == RecoveryOutcome.Partial);
    public int FilesFailed => Results.Count(r => r.Outcome == RecoveryOutcome.Failed);
    /// <summary>Files not attempted: left alone (already there) or not reached (the recovery was stopped).</summary>
    public int FilesSkipped => Results.Count(r => r.Outcome is RecoveryOutcome.Skipped or RecoveryOutcome.Cancelled);

    /// <summary>
    /// How many recovered files read back as structurally intact — not merely copied without a
    /// <see cref="FilesFailed"/>. The honest headline: a file that was written and checked out.
    /// </summary>
    public int FilesVerifiedIntact =>
        Results.Count(r => r.Verification?.Outcome == VerifyOutcome.Intact);

    /// <summary>
    /// How many recovered files were found to be truncated. These open, but end before the
    /// content does, so a document or report can be missing its conclusions; the report says which.
    /// </summary>
    public int FilesTruncated =>
        Results.Count(r => r.Verification?.Outcome == VerifyOutcome.Truncated);

    /// <summary>
    /// How many recovered files failed the after-write check — they read back with a serious
    /// structural defect and the client was told, rather than being handed corrupt output.
    /// </summary>
    public int FilesStructurallyDamaged =>
        Results.Count(r => r.Verification?.Outcome == VerifyOutcome.Damaged);

    /// <summary>
    /// How many recovered files could not be checked — no verifier for the type, unrecognised
    /// content, or a source the verifier could not read in full. None of them are thereby known
    /// to be damaged.
    /// </summary>
    public int FilesNotChecked =>
        Results.Count(r => r.Verification?.Outcome == VerifyOutcome.NotChecked);

    /// <summary>
    /// Summed as long so a large session's total bytes do not overflow an int.
    /// </summary>
    public long BytesWritten => Results.Sum(r => r.BytesWritten);

    /// <summary>
    /// The engine's judgement of the evidence — its verdict, the reasons, and what it
    /// recommends doing next. Null when this report was made without one.
    /// </summary>
    public RecoveryAssessment? Assessment { get; init; }

    // --- Destination --------------------------------------------------------------------------

    public required string Destination { get; init; }
    public string? DestinationVerdict { get; init; }

    // --- What this report will and will not say ------------------------------------------------

    /// <summary>
    /// A compact statement of the session, composed from the fields above rather than asserted
    /// separately — so it cannot disagree with them.
    /// </summary>
    public string Summary
    {
        get
        {
            // Pluralises the verb from the count alone, e.g. 1 gives "1 was selected", 0 gives "0
            // were selected".
            static string Were(int count) => count == 1 ? "was" : "were";

            // FilesRecoverable falls back to FilesFound when Found is null, so the parenthesis
            // appears only when a tally exists and differs, e.g. "1,200 candidate files (300
            // recoverable)".
            var found = $"The scan identified {FilesFound:N0} candidate {(FilesFound == 1 ? "file" : "files")}" +
                        (FilesRecoverable != FilesFound ? $" ({FilesRecoverable:N0} recoverable)" : "");
            // An empty Results list returns early, so the selected and recovered counts are never
            // stated as zero.
            if (Results.Count == 0)
                return found + ". No files were recovered in this session.";

            var parts = new List<string>
            {
                found,
                $"{FilesSelected:N0} {Were(FilesSelected)} selected",
                $"{FilesRecovered:N0} {Were(FilesRecovered)} recovered completely",
            };

            if (FilesPartial > 0) parts.Add($"{FilesPartial:N0} {Were(FilesPartial)} recovered partially");
            // No "was/were" here: "could not be recovered" reads correctly for one file or many.
            if (FilesFailed > 0) parts.Add($"{FilesFailed:N0} could not be recovered");
            if (FilesSkipped > 0) parts.Add($"{FilesSkipped:N0} {Were(FilesSkipped)} not attempted");

            // The clauses are joined by commas with a single closing full stop, so each clause
            // must stay free of its own terminal punctuation.
            return string.Join(", ", parts) + ".";
        }
    }

    /// <summary>
    /// The condition set: what this recovery depended on, and where it stopped short.
    /// Only conditions that actually apply are listed — a limitations section that states the
    /// same two caveats on every report is boilerplate, and boilerplate is ignored.
    /// </summary>
    public IReadOnlyList<string> Limitations
    {
        get
        {
            var notes = new List<string>();

            // The fact that decides what a "recovery failure" means when the source is a
            // solid-state drive — stated, because a session that found nothing on a trimmed SSD
            // is not the same as one that found nothing on a hard disk drive.
            if (SourceTrimEnabled == true)
                notes.Add(
                    "The source is a solid-state drive reporting that TRIM is enabled. Where " +
                    "the drive has already cleared deleted blocks, their contents cannot be read " +
                    "back by any software, and no scan method can change that.");

            // Results are the selected files, so this note reflects what was recovered, not
            // everything the scan listed.
            if (Results.Any(r => r.Source.Method == DiscoveryMethod.Signature))
                notes.Add(
                    "Some files were located by content signature rather than by a file-system " +
                    "record. Those have no original name, folder or date, their length was " +
                    "inferred, and a file stored in pieces will have been recovered only in part.");

            // A Found tally whose four loss counts are all zero adds no note; the count stated is
            // Total minus Recoverable, which can include more than those four buckets.
            if (Found is { } f && f.Zeroed + f.Overwritten + f.Fragments + f.DamagedRecords > 0)
                notes.Add(
                    $"{f.Total - f.Recoverable:N0} of the files identified were listed although little or nothing of them " +
                    "can come back: deleted files whose contents the drive has erased (TRIM) or that " +
                    "other files have overwritten, broken fragments, and records too damaged to place. " +
                    "They are counted so the list is complete, and were not selected unless the " +
                    "operator chose them.");

            // Only files actually recovered are tested; zeroed or overwritten files that were
            // found but not selected are covered by the tally note above.
            if (Results.Any(r => r.Source.Condition is FileCondition.ZeroedByDrive or FileCondition.Overwritten))
                notes.Add(
                    "Some files were recovered at the operator's request although the scan found " +
                    "their contents gone. What was written is the data now at their location — " +
                    "zeros, or another file's bytes — not the original file.");

            if (Results.Any(r => r.Source.Confidence == RecoveryConfidence.Partial))
                notes.Add(
                    "Some files occupied clusters that have since been reused by other data. " +
                    "Those were recovered as far as possible and should be opened and checked.");

            // ReadErrors counts unreadable regions, not files; one region can hold several files
            // or none.
            if (ReadErrors > 0)
                notes.Add(
                    (ReadErrors == 1
                        ? "1 region of the source could not be read."
                        : $"{ReadErrors:N0} regions of the source could not be read.") +
                    " Anything stored there was not recoverable by this scan.");

            if (ScanCancelled)
                notes.Add("The scan was stopped before it finished, so the source was not searched in full.");

            // A quick scan reads only the file system's own records, so a report that says
            // "deleted files cannot be found" needs to say which mode produced it.
            if (Mode == ScanMode.Quick)
                notes.Add(
                    "This was a Quick Scan, which reads the file system's own records. A Deep Scan " +
                    "searches every sector and can find files the file system no longer lists.");

            // This note is always added, so Limitations is never empty, even for a clean session.
            notes.Add(
                "Files not listed here were not identified by the scan methods used. That is not " +
                "evidence that they are unrecoverable by other means.");

            return notes;
        }
    }

    // --- Assembly ------------------------------------------------------------------------------

    public static RecoveryReport Create(
        string sourceVolume,
        PhysicalDisk? disk,
        string? fileSystem,
        ScanMode mode,
        ScanResult scan,
        IReadOnlyList<RecoveredFileResult> results,
        string destination,
        string? destinationVerdict = null,
        RecoveryAssessment? assessment = null,
        LossScenario scenario = LossScenario.Unknown,
        bool? usedSinceLoss = null,
        string? clientReference = null,
        string? operatorNotes = null) => new()
    {
        CaseId = $"DRP-{DateTime.Now:yyyyMMdd-HHmmss}",
        GeneratedAt = DateTime.Now,
        ApplicationVersion = typeof(RecoveryReport).Assembly.GetName().Version?.ToString() ?? "0.0.0",
        EngineVersion = typeof(ScanEngine).Assembly.GetName().Version?.ToString() ?? "0.0.0",
        ClientReference = clientReference,
        OperatorNotes = operatorNotes,
        SourceVolume = sourceVolume,
        SourceDeviceModel = disk?.Model,
        SourceCapacityBytes = disk?.SizeInBytes,
        SourceFileSystem = fileSystem,
        Unlocks = [.. scan.Unlocks.Distinct()],
        SourceBus = disk?.Bus.ToString(),
        SourceMedia = disk?.Media.ToString(),
        SourceTrimEnabled = disk?.TrimEnabled,
        Scenario = scenario,
        DeviceUsedSinceLoss = usedSinceLoss,
        Mode = mode,
        ScanDuration = scan.Duration,
        BytesScanned = scan.BytesScanned,
        ReadErrors = scan.ReadErrors,
        ScanCancelled = scan.Cancelled,
        FilesFound = scan.Tally.Total,
        Found = scan.Tally,
        FilesSelected = results.Count,
        Results = results,
        Assessment = assessment,
        Destination = destination,
        DestinationVerdict = destinationVerdict,
    };
}
