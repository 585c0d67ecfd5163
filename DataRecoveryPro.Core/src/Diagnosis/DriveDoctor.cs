/*
 * Diagnoses a physical disk and turns what it reads into one DriveDiagnosis. That diagnosis holds
 * a condition, a headline, an explanation, next steps and flags for recovering first, imaging
 * first or avoiding repair. The public Diagnose overloads either open a raw reader on the disk
 * themselves or take one the caller already holds, and both hand everything to Run. Run samples
 * the surface through SurfaceCheck, may read the drive's health again, lets Judge pick the first
 * matching verdict in a fixed order, and then lets WithHealthAdvice adjust it. A single findings
 * list is started in Run, filled by Judge and its helpers, and returned inside the diagnosis.
 */
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Health;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Diagnosis;

/// <summary>
/// Works out what is actually wrong with a drive before anyone tries to fix it.
///
/// It looks before it acts and decides three things:
/// <list type="bullet">
///   <item><description>whether the drive is healthy, failing, or something else entirely,</description></item>
///   <item><description>whether to recover from the drive or from a <b>copy</b> first, and</description></item>
///   <item><description>whether a repair would make things worse.</description></item>
/// </list>
///
/// <para>It is strictly read-only. All it needs is the device's path and how to open it.</para>
/// </summary>
public sealed class DriveDoctor
{
    /// <summary>
    /// Temperature at or above which WithHealthAdvice treats the drive as hot; the same constant is
    /// quoted in the warning text, so changing it moves both the decision and the message.
    /// </summary>
    private const int HotCelsius = 70;

    /// <summary>Diagnoses the drive with the default options.</summary>
    public DriveDiagnosis Diagnose(PhysicalDisk disk, IReadOnlyList<VolumeOnDisk> volumes)
        => Diagnose(disk, volumes, new DiagnosisOptions());

    /// <summary>
    /// Opens the disk by number and disposes the reader once Run has returned. Under the
    /// Communication profile no re-probe delegate is passed, so the health already stored on the
    /// disk object is used unchanged; every other profile reads health again after the surface
    /// check.
    /// </summary>
    public DriveDiagnosis Diagnose(PhysicalDisk disk, IReadOnlyList<VolumeOnDisk> volumes, DiagnosisOptions options)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(options);
        // When the disk reports no sector size, 512 bytes is assumed for opening the raw reader.
        using var reader = RawVolumeReader.OpenPhysicalDisk(disk.Number, disk.BytesPerSector ?? 512);
        return Run(disk, volumes, reader, options,
            options.Profile == DiagnosisProfile.Communication ? null : () => ReadHealthAgain(disk));
    }

    /// <summary>Diagnoses through a reader the caller has already opened.</summary>
    public DriveDiagnosis Diagnose(PhysicalDisk disk, IReadOnlyList<VolumeOnDisk> volumes,
        ISectorReader reader, DiagnosisOptions? options = null)
    {
        // Only the disk is checked here; null options fall back to defaults. This overload never
        // re-probes health and does not dispose the reader, because the caller opened it and keeps
        // ownership of it.
        ArgumentNullException.ThrowIfNull(disk);
        return Run(disk, volumes, reader, options ?? new DiagnosisOptions(), null);
    }

    /// <summary>
    /// Shared path for both overloads. A null reader short-circuits to NotOpened before any surface
    /// check; otherwise the order is surface check, then health, then Judge, then health advice,
    /// and each step depends on the one before it.
    /// </summary>
    private static DriveDiagnosis Run(PhysicalDisk disk, IReadOnlyList<VolumeOnDisk> volumes, ISectorReader? reader,
        DiagnosisOptions options, Func<DriveHealth>? reprobe)
    {
        // The first finding names the device. The model is appended after a dash only when it is
        // non-empty, and the size only when the disk reports one.
        var findings = new List<DiagnosticFinding>
        {
            new($"Device {disk.DevicePath}{(string.IsNullOrEmpty(disk.Model) ? "" : " — " + disk.Model)}"
                + (disk.SizeInBytes is { } s ? $", {DestinationGuard.FormatBytes(s)}" : "")),
        };
        AuditLog.Info("diagnose", $"Diagnosing {disk.DevicePath} ({options.Profile}).");

        // Nothing can be sampled without a reader, so the not-opened verdict is returned with the
        // health already held on the disk object, never re-probed.
        if (reader is null)
        {
            findings.Add(new DiagnosticFinding("The device could not be opened for reading."));
            // NotOpened does not know the profile or health, so they are filled in here with a
            // with-expression.
            return NotOpened(findings) with { Profile = options.Profile, Health = disk.HealthDetail };
        }

        // A fresh stability monitor is made for each run from the option limits; SurfaceCheck uses
        // it to decide when to stop as Unstable and to fill in StabilityDetail.
        var stability = new MediaStabilityMonitor(options.StabilityLimits);
        // A reader reporting zero or a negative length falls back to the disk's reported size, and
        // to 0 when that is unknown too.
        long length = reader.Length <= 0 ? disk.SizeInBytes ?? 0L : reader.Length;
        var surface = SurfaceCheck.Run(reader, length, options, stability);
        // A check cancelled before its first read has nothing to judge, so the cancellation is
        // surfaced as an exception if the token is set. A check cancelled after at least one read
        // goes on to a partial diagnosis instead.
        if (surface.End == SurfaceCheckEnd.Cancelled && surface.Reads == 0)
            options.Cancellation.ThrowIfCancellationRequested();

        // Read health again after the surface check, unless it was cancelled: the drive's own
        // counters go on moving while it is read.
        var health = surface.End != SurfaceCheckEnd.Cancelled ? reprobe?.Invoke() ?? disk.HealthDetail : disk.HealthDetail;
        // Judge appends its findings to the same list started above and returns the first verdict
        // whose condition matches.
        var verdict = Judge(disk, volumes, reader, findings, surface, health);

        // Health belongs next to the advice it changes, not buried in the findings: a drive
        // that reads cleanly but is nearly worn out should not be sent back to *work* on.
        var advised = WithHealthAdvice(verdict, disk, health);
        // Logs the condition after health advice, so a Healthy verdict turned into HealthWarning
        // is logged as the warning.
        AuditLog.Info("diagnose", $"{disk.DevicePath}: {advised.Condition}. {surface.StabilityDetail}");
        // Profile, Surface and Health are stamped onto every verdict here, so Judge and the
        // verdict helpers never need to set them.
        return advised with
        {
            Profile = options.Profile,
            Surface = surface,
            Health = health,
        };
    }

    /// <summary>
    /// A ready-made answer for when the device can be seen but will not be read.
    /// </summary>
    private static DriveDiagnosis NotOpened(List<DiagnosticFinding> findings)
    {
        // Having administrator rights but still failing to open the device points to the hardware
        // and gives NotResponding. Without those rights the likelier cause is permissions, which
        // gives NotReadable. Neither case recommends recovering or imaging, because nothing could
        // be read, but both mark repair as destructive.
        var elevated = DeviceEnumerator.IsElevated();
        return new DriveDiagnosis
        {
            Condition = elevated ? DriveCondition.NotResponding : DriveCondition.NotReadable,
            Headline = elevated
                ? "This drive is not responding."
                : "This drive could not be checked.",
            Explanation = elevated
                ? "Windows can see that something is plugged in, but the drive will not answer a request "
                  + "to read it. That is almost always the drive's own controller board, or the cable and "
                  + "port between it and the computer — not the memory chips where the data lives."
                : "The application needs administrator rights to read a drive directly.",
            NextSteps = elevated
                ? ["Try a different cable and a different USB port, on a different computer if possible.",
                   "If it still does not answer, the data is not reachable by software. A specialist lab "
                   + "can sometimes read the memory chips directly.",
                   "Do not let anyone format or initialise it — that will not fix a controller and it "
                   + "destroys the recovery path."]
                : ["Close the application and start it again as administrator, then run this check again."],
            Findings = findings,
            RecoverDataFirst = false,
            ImageFirst = false,
            RepairWouldDestroyData = true,
        };
    }

    // ------------------------------------------------------------------
    // The decisions, in the order a person would make them.
    // ------------------------------------------------------------------

    private static DriveDiagnosis Judge(PhysicalDisk disk, IReadOnlyList<VolumeOnDisk> volumes,
        ISectorReader reader, List<DiagnosticFinding> findings, SurfaceReport surface, DriveHealth health)
    {
        // Findings are recorded before any decision, so every verdict below, including early
        // returns, carries the opening, surface and health findings.
        findings.Add(new DiagnosticFinding("The device opened for reading."));
        AddSurfaceFindings(findings, surface);
        AddHealthFindings(findings, health);

        // ---- 1. The drive itself ----------------------------------------------------

        if (surface.End == SurfaceCheckEnd.Unstable)
        {
            // Instability is tested first and beats everything else. Specialist sets
            // ConsultSpecialist, which later makes WithHealthAdvice leave this verdict untouched.
            return Specialist(findings, DriveCondition.Unstable,
                "This drive is unstable. Reading was stopped to protect it.",
                "Reads failed or stalled again and again, so the check stopped reading before the drive "
                + "got worse. A drive in this state usually has a mechanical or electronic fault, and "
                + "every further read can cost data that a specialist could still recover.");
        }

        // Reads were attempted yet not one byte came back. When no reads were made at all, for
        // instance because the check ended before its first read, this case is skipped and judging
        // continues.
        if (surface.Reads > 0 && surface.BytesRead == 0)
        {
            return Specialist(findings, DriveCondition.ReadErrors,
                "This drive is failing badly.",
                "Every part of the drive we sampled refused to be read. The device is answering but "
                + "cannot return its own data, which points at the drive's electronics or its memory "
                + "rather than at a software problem.");
        }

        // Captured now but acted on only at step 5, so a partly failing drive still gets its
        // partition, volume and file-system findings recorded. It also means a suspect capacity
        // verdict takes priority over failed reads.
        bool someReadsFailed = surface.FailedReads > 0;

        // ---- 2. The partition table -------------------------------------------------

        var table = PartitionTable.Read(reader);
        // Chooses singular or plural wording by partition count. Any scheme other than GPT or MBR
        // is reported as no table.
        findings.Add(new DiagnosticFinding(table.Scheme switch
        {
            PartitionScheme.Gpt => table.Partitions.Count == 1
                ? "GPT partition table with 1 partition."
                : $"GPT partition table with {table.Partitions.Count} partitions.",
            PartitionScheme.Mbr => table.Partitions.Count == 1
                ? "MBR partition table with 1 partition."
                : $"MBR partition table with {table.Partitions.Count} partitions.",
            _ => "No partition table found.",
        }));
        foreach (var p in table.Partitions)
        {
            // Each partition is listed with its start offset in hexadecimal. An entry that does
            // not look valid gets its note appended after a dash.
            findings.Add(new DiagnosticFinding(
                $"Partition {p.Index}: {p.TypeName}, {DestinationGuard.FormatBytes(p.LengthBytes)} at offset 0x{p.StartOffset:X}"
                + (p.LooksValid ? "" : " — " + p.Note)));
        }
        // A table-level note becomes its own finding only when it has text.
        if (!string.IsNullOrEmpty(table.Note)) findings.Add(new DiagnosticFinding(table.Note));

        // Volumes with any other status fall into neither list, but every volume is still reported
        // as a finding below.
        var mounted = volumes.Where(v => v.Status == VolumeStatus.Mounted).ToList();
        var toRecover = volumes.Where(v => v.Status is VolumeStatus.Raw or VolumeStatus.Inaccessible).ToList();
        foreach (var v in volumes)
            findings.Add(new DiagnosticFinding($"Volume {v.Display}: {v.StatusText}."));

        // ---- 3. Anything that decodes as a file system on this device --------------
        bool filesSystemOnDevice = false;
        // Only partitions that look valid are probed. exFAT is tried before FAT, and one readable
        // partition is enough to set the flag used in step 7b.
        foreach (var p in table.Partitions.Where(p => p.LooksValid))
        {
            // Re-bases the device reader so that position 0 is the start of the partition, which
            // is where the file-system probes expect their boot sector.
            var slice = new OffsetReader(reader, p.StartOffset);
            if (ExFatVolume.TryOpen(slice) is not null)
            {
                findings.Add(new DiagnosticFinding(
                    $"Partition {p.Index} holds a readable exFAT file system."));
                filesSystemOnDevice = true;
            }
            else if (FatVolume.TryOpen(slice) is { } fat)
            {
                findings.Add(new DiagnosticFinding(
                    $"Partition {p.Index} holds a readable {fat.Kind} file system."));
                filesSystemOnDevice = true;
            }
            else
            {
                findings.Add(new DiagnosticFinding(
                    $"Partition {p.Index} does not hold a file system this application can read. "
                    + "It may be NTFS, encrypted, or damaged."));
            }
        }

        // ---- 4. Size ----------------------------------------------------------------

        if (disk.SizeInBytes is { } reported && reader.Length > 0 && reported > reader.Length * 2)
        {
            // Fires only when the reader knows its length and the reported size is more than twice
            // that length. A stick claiming 64 GB with 16 GB addressable triggers it (64 > 32).
            // One claiming 30 GB with 16 GB addressable does not (30 < 32) and continues to the
            // later steps.
            findings.Add(new DiagnosticFinding(
                $"The device claims {DestinationGuard.FormatBytes(reported)}, but only "
                + $"{DestinationGuard.FormatBytes(reader.Length)} is addressable."));
            return new DriveDiagnosis
            {
                Condition = DriveCondition.SuspectCapacity,
                Headline = "This drive is not the size it claims to be.",
                Explanation = "The drive reports a much larger capacity than it can actually address. "
                              + "That is the signature of a counterfeit stick: it accepts files past its "
                              + "real size and silently discards them, so anything written beyond that "
                              + "point was never stored at all.",
                NextSteps =
                [
                    "Recover whatever is inside the real capacity — that part is genuine and readable.",
                    "Anything written past the real size is gone and was never on the drive to begin with.",
                    "Tell the customer plainly: the drive is fake, and replacing it is the only fix.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // ---- 5. Read errors and early signs of failing ------------------------------

        if (someReadsFailed)
        {
            // Even a single failed read lands here. The verdict is ReadErrors without
            // ConsultSpecialist, so WithHealthAdvice may still put its health steps ahead of the
            // imaging advice.
            return Failing(findings, "This drive is failing.",
                "Some of the sample reads across the drive came back empty. The drive still answers, but "
                + "parts of it can no longer be read, and that usually gets worse with use.");
        }

        // Either a defect reported by the drive itself or a single slow read is enough. The
        // condition is already HealthWarning, so WithHealthAdvice can add steps to it but cannot
        // rewrite its headline.
        if (health.HasMediaDefects || surface.SlowReads > 0)
        {
            return new DriveDiagnosis
            {
                Condition = DriveCondition.HealthWarning,
                Headline = "This drive reads, but it is showing signs of failing.",
                Explanation = "The sample reads succeeded, but the drive records damaged sectors of its "
                              + "own, or it took seconds to answer some reads. Both are early signs of a "
                              + "drive that is wearing out, and they usually get worse with use.",
                NextSteps =
                [
                    "Make a Disk Image first, then recover from the image. That reads the drive once, "
                    + "instead of again with every scan.",
                    "Do not run chkdsk, do not repair, do not format. All of them write to a drive "
                    + "that is already struggling.",
                    "If the image stops on repeated errors, stop and consult a professional data "
                    + "recovery specialist.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                ImageFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // ---- 6. The table says there is no usable volume ----------------------------

        if (table.Scheme == PartitionScheme.None)
        {
            // Reached only when the surface read cleanly, with no failed or slow reads. The
            // missing table is then the problem, not the hardware.
            return new DriveDiagnosis
            {
                Condition = DriveCondition.NoUsableVolume,
                Headline = "The drive works, but its partition information is gone.",
                Explanation = "The drive itself reads perfectly well. What is missing is the small table "
                              + "at the start that tells Windows where the data begins and what format it "
                              + "is in. Without it Windows sees a working device with nothing on it, "
                              + "which is why it offers to format the drive. The files themselves are "
                              + "usually still there, untouched, further into the drive.",
                NextSteps =
                [
                    "Do not format it, and do not let Windows initialise it. Both write to the drive "
                    + "and reduce what can be recovered.",
                    "Run a Deep Scan on this drive. It ignores the missing table and finds files by "
                    + "their content instead.",
                    "Recover what is found to a different drive, then reformat this one afterwards if "
                    + "the customer wants to keep using it.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // Applies only when there is at least one entry and every entry is invalid. A GPT or MBR
        // table with no entries at all falls through to the volume checks.
        if (table.Partitions.Count > 0 && table.Partitions.All(p => !p.LooksValid))
        {
            return new DriveDiagnosis
            {
                Condition = DriveCondition.DamagedPartitionTable,
                Headline = "The partition table is damaged.",
                Explanation = "There is a partition table on the drive, but the entries in it point at "
                              + "areas that do not exist or make no sense. Windows cannot follow it, so it "
                              + "treats the drive as unformatted. The data itself is usually intact — only "
                              + "the map to it is broken.",
                NextSteps =
                [
                    "Do not repair the table before recovering the data. Writing a new table over a "
                    + "damaged one can overwrite the very information needed to find the files.",
                    "Run a Deep Scan, which searches for files directly rather than following the table.",
                    "Recover to a different drive first. Rebuild or reformat this drive only after "
                    + "the data is safe.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // ---- 7. The partitions are there but Windows cannot read them ---------------

        if (toRecover.Count > 0 && mounted.Count == 0)
        {
            // At least one volume is RAW or inaccessible and nothing on the disk is mounted. If
            // any volume is mounted, this case is skipped even when others are RAW.
            return new DriveDiagnosis
            {
                Condition = DriveCondition.RawVolume,
                Headline = "The drive is fine, but Windows cannot read its file system.",
                Explanation = "The partition is there and the drive reads without errors. What Windows "
                              + "cannot make sense of is the file system structure inside the partition — "
                              + "that is what \"RAW\" means, and it is why Windows asks to format the "
                              + "drive. The files are normally still present behind the damaged structure.",
                NextSteps =
                [
                    "Do not format. Formatting replaces the damaged structure with an empty one and "
                    + "takes the files with it.",
                    "Run a Quick Scan first; if it finds little, run a Deep Scan.",
                    "Recover to a different drive, then format this one afterwards to make it usable again.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // ---- 7b. No readable file system and nothing mounted -----------------------

        if (!filesSystemOnDevice && mounted.Count == 0)
        {
            // No valid partition decoded as exFAT or FAT, and nothing is mounted. For example, an
            // NTFS partition that Windows does mount skips this and reaches Healthy, because the
            // mounted count is not zero.
            return new DriveDiagnosis
            {
                Condition = DriveCondition.NoUsableVolume,
                Headline = "The drive reads, but nothing on it can be mounted.",
                Explanation = "The device answers and its surface reads cleanly, but no usable file "
                              + "system was found on it. That happens after a partition is deleted, after "
                              + "a format that was interrupted, or when the drive holds a format this "
                              + "computer does not understand.",
                NextSteps =
                [
                    "Run a Deep Scan — it finds files by their content and does not need a working "
                    + "file system.",
                    "Do not format or initialise the drive first.",
                    "Recover anything found to a different drive.",
                ],
                Findings = findings,
                RecoverDataFirst = true,
                RepairWouldDestroyData = true,
            };
        }

        // ---- 8. Healthy -------------------------------------------------------------

        return new DriveDiagnosis
        {
            Condition = DriveCondition.Healthy,
            Headline = "This drive is working normally.",
            Explanation = "The drive answers, reads cleanly everywhere we sampled, and Windows can mount "
                          + "it. If files are missing from it, they were deleted or overwritten rather "
                          + "than lost to a fault — which is the case this application can usually do "
                          + "something about."
                          + (disk.TrimEnabled == true
                                ? " Note that this is a solid-state drive with TRIM enabled, which "
                                  + "clears deleted data by itself and makes deleted files much harder to "
                                  + "recover."
                                : ""),
            NextSteps =
            [
                "Stop using the drive now if files are missing from it. Every write reduces what can be recovered.",
                "Run a Quick Scan to list what is still recoverable.",
                "If the file you need is not listed, run a Deep Scan.",
            ],
            Findings = findings,
            RecoverDataFirst = true,
            RepairWouldDestroyData = false,
        };
    }

    /// <summary>
    /// Shared verdict for step 5: ReadErrors with ImageFirst set. ConsultSpecialist is left unset,
    /// which keeps these verdicts open to health advice.
    /// </summary>
    private static DriveDiagnosis Failing(List<DiagnosticFinding> findings, string headline, string explanation) => new()
    {
        Condition = DriveCondition.ReadErrors,
        Headline = headline,
        Explanation = explanation,
        NextSteps =
        [
            "Stop scanning it repeatedly. Every pass over a failing drive costs reads it may not have left.",
            "Make a Disk Image first, then work from the image. The image can be scanned as many times "
            + "as needed without touching the original again.",
            "Do not run chkdsk, do not repair, do not format. All of them write to a drive that is "
            + "already struggling.",
            "If the data matters and the image cannot be completed, a specialist lab is the next step.",
        ],
        Findings = findings,
        RecoverDataFirst = true,
        ImageFirst = true,
        RepairWouldDestroyData = true,
    };

    /// <summary>
    /// Shared verdict for the two step-1 cases. Imaging is not made the first step, and
    /// ConsultSpecialist is set, which WithHealthAdvice treats as final.
    /// </summary>
    private static DriveDiagnosis Specialist(List<DiagnosticFinding> findings, DriveCondition condition,
        string headline, string explanation) => new()
    {
        Condition = condition,
        Headline = headline,
        Explanation = explanation,
        NextSteps =
        [
            "Stop using this drive now. Do not scan it again, and do not run chkdsk, repair or format it.",
            "If the data matters, take the drive to a professional data recovery specialist. Every "
            + "further read can make the damage worse.",
            "If the data is not worth a specialist, one Disk Image pass that skips unreadable areas is "
            + "the only attempt worth making. Then work only from the image.",
        ],
        Findings = findings,
        RecoverDataFirst = true,
        ImageFirst = false,
        RepairWouldDestroyData = true,
        ConsultSpecialist = true,
    };

    /// <summary>
    /// What a drive's own health report changes about the advice, and only what it changes.
    ///
    /// A damaged drive stays damaged, whatever its health report says: a drive in
    /// <see cref="DriveCondition.ReadErrors"/> is already being told to stop. What health can
    /// add is a reason to warn — a drive that reads fine but is nearly worn out — and that has
    /// to beat <see cref="DriveCondition.Healthy"/>, but never <see cref="DriveCondition.Unstable"/>
    /// or <see cref="DriveCondition.ReadErrors"/>. Findings already say what the drive reported;
    /// this is about the conclusion the customer is given from it.
    /// </summary>
    private static DriveDiagnosis WithHealthAdvice(DriveDiagnosis verdict, PhysicalDisk disk, DriveHealth health)
    {
        // Both verdicts built by Specialist leave here unchanged, so no cooling or backup step is
        // added to a drive already told to stop being read.
        if (verdict.ConsultSpecialist) return verdict;

        // The relational pattern is false when the temperature is not reported, so an unknown
        // temperature never counts as hot. The wear and health checks below behave the same way.
        bool hot = health.TemperatureCelsius is >= HotCelsius;
        // Worn out: 90 % or more of the rated write endurance used, or a solid-state drive
        // reporting 10 % health or less.
        bool wornOut = health.WearPercent is >= 90
                       || (disk.Media is MediaKind.SolidState && health.HealthPercent is <= 10);

        // Without a health reason the verdict passes through as Judge built it.
        if (!hot && !wornOut) return verdict;

        // Health steps go first, then the verdict's own steps. A healthy drive that is both hot
        // and worn out ends up with five steps: cooling, backup, then the three healthy-drive
        // steps.
        var steps = new List<string>();
        if (hot)
            steps.Add("Let the drive cool before reading it further, and give it airflow. A hot drive "
                      + "fails sooner under a long scan.");
        if (wornOut)
            steps.Add("Back up what matters from this drive now. Its rated write endurance is nearly "
                      + "used up.");
        steps.AddRange(verdict.NextSteps);

        // Any condition other than Healthy keeps its headline and explanation and only gains the
        // extra steps; a RawVolume verdict on a hot drive stays RawVolume.
        if (verdict.Condition != DriveCondition.Healthy)
            return verdict with { NextSteps = steps };

        // Healthy is raised to HealthWarning. When the drive is both hot and worn out, the
        // worn-out headline and explanation win, although both steps stay listed.
        return verdict with
        {
            Condition = DriveCondition.HealthWarning,
            Headline = wornOut ? "This drive works, but it is nearly worn out." : "This drive works, but it is running hot.",
            Explanation = wornOut
                ? "The drive reads cleanly and Windows can mount it, but it reports that nearly all of "
                  + "its rated write endurance is used. Worn-out flash can stop accepting writes, or "
                  + "fail, without further warning."
                : "The drive reads cleanly and Windows can mount it, but it reports a temperature of "
                  + $"{HotCelsius} °C or more. Heat shortens a drive's life, and a long scan adds more of it.",
            NextSteps = steps,
        };
    }

    private static void AddSurfaceFindings(List<DiagnosticFinding> findings, SurfaceReport surface)
    {
        long failed = surface.FailedReads;
        // Clamped at zero so the count cannot go negative if FailedReads ever exceeds Reads. With
        // 200 reads and 3 failures this reports "197 of 200".
        long clean = Math.Max(0, surface.Reads - failed);

        findings.Add(new DiagnosticFinding(
            $"Surface sample ({surface.Profile}): {clean:N0} of {surface.Reads:N0} reads succeeded, "
            + $"{surface.SlowReads:N0} slow, in {surface.Duration.TotalSeconds:N0} s. "
            + $"{surface.CoveredFraction:P3} of the drive was read; this is a sample, not a full surface scan."));

        // Average and longest read times are reported only when reads were made, since with none
        // they carry no meaning.
        if (surface.Reads > 0)
            findings.Add(new DiagnosticFinding(
                $"Average read {surface.AverageRead.TotalMilliseconds:N1} ms; "
                + $"longest {surface.LongestRead.TotalMilliseconds:N0} ms."));

        // Places without a measured speed are left out of the minimum, maximum and average, but
        // the message still names the total number of places. With 5 places and one unmeasured,
        // the range covers 4 of them and the next finding reports "1 of the 5".
        var speeds = surface.Speeds.Where(s => s.MegabytesPerSecond is not null)
                                   .Select(s => s.MegabytesPerSecond!.Value).ToList();
        if (speeds.Count > 0)
            findings.Add(new DiagnosticFinding(
                $"Sequential read speed at {surface.Speeds.Count} places across the drive: "
                + $"{speeds.Min():N1} to {speeds.Max():N1} MB/s, {speeds.Average():N1} MB/s on average."));
        var unreadable = surface.Speeds.Count(s => s.MegabytesPerSecond is null);
        if (unreadable > 0)
            findings.Add(new DiagnosticFinding(
                $"{unreadable} of the {surface.Speeds.Count} places measured for speed could not be read."));

        // Sampled stretches are all cells minus those marked NotTested. Failed and slow cells are
        // counted separately.
        if (surface.Map.Cells.Count > 0)
        {
            var map = surface.Map;
            findings.Add(new DiagnosticFinding(
                $"Surface map: {map.Cells.Count - map.Count(SurfaceCellState.NotTested)} of "
                + $"{map.Cells.Count} stretches sampled; {map.Count(SurfaceCellState.Failed)} with a "
                + $"failed read, {map.Count(SurfaceCellState.Slow)} slow."));
        }
        if (surface.FailedAt.Count > 0)
        {
            // Lists at most the first 8 failure positions, converting each fraction of the drive
            // to a percentage with one decimal (0.125 becomes "12.5 %"). An ellipsis marks that
            // there are more.
            var places = surface.FailedAt.Take(8).Select(at => $"{at * 100:N1} %");
            findings.Add(new DiagnosticFinding(
                "Failed reads at " + string.Join(", ", places)
                + (surface.FailedAt.Count > 8 ? " …" : "") + " of the drive."));
        }

        // The default arm covers every other end state and reports that the check finished all its
        // planned reads.
        findings.Add(new DiagnosticFinding(surface.End switch
        {
            SurfaceCheckEnd.TimeLimit => "The time limit was reached; the result covers the reads made by then.",
            SurfaceCheckEnd.Cancelled => "The check was stopped before it finished; the result covers the reads made by then.",
            SurfaceCheckEnd.Unstable => "Reading was stopped because the drive became unstable.",
            _ => "Every planned read was made.",
        }));

        // Stability detail becomes a finding only when the level is not Stable. Run still logs it
        // every time.
        if (surface.Stability != MediaStabilityLevel.Stable)
            findings.Add(new DiagnosticFinding(surface.StabilityDetail));
    }

    private static void AddHealthFindings(List<DiagnosticFinding> findings, DriveHealth health)
    {
        // The summary comes first, then each warning the drive reported as its own finding.
        findings.Add(new DiagnosticFinding("Drive health: " + health.Summary));
        foreach (var warning in health.Warnings)
            findings.Add(new DiagnosticFinding(warning));
    }

    /// <summary>
    /// The drive's own health reading, taken again after the read check.
    ///
    /// A drive's own counters — temperature, spare blocks, wear, media errors — are live, and
    /// reading the drive moves them, so the conclusion is drawn from the figures taken after the
    /// check has run.
    /// </summary>
    private static DriveHealth ReadHealthAgain(PhysicalDisk disk)
    {
        try
        {
            // A new probe is made for each call, addressed by disk number, bus and PnP device id.
            // Only the four caught exception types fall back to the earlier figures; any other
            // exception propagates out of Diagnose.
            return new DriveHealthProbe().Probe(disk.Number, disk.Bus, disk.PnpDeviceId);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                       or System.Runtime.InteropServices.COMException
                                       or System.IO.IOException
                                       or UnauthorizedAccessException)
        {
            // The figures collected before the check are still returned, rather than assuming
            // the drive has cooled down and certainly not that nothing is wrong with it.
            AuditLog.Warning("diagnose", "Health could not be read again: " + ex.Message);
            return disk.HealthDetail;
        }
    }
}
