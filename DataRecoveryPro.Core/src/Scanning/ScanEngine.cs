/*
 * Finds recoverable files on a volume or disk image. It first reads the file systems it can
 * identify and then, for a Deep scan, sweeps the raw sectors for file signatures, CCTV footage,
 * lost volumes and NTFS MFT records. The public Scan overloads lead into one long method whose
 * local functions share its file and volume lists, counters and current phase, so a checkpoint
 * written at any moment captures that state and a later call can resume from it. When in-place
 * repair is asked for, a background task checks listed files on the drive while the sweep runs,
 * coordinated through locks, volatile flags and a priority queue. After the sweep, broken videos,
 * scattered videos, photos and camera recordings are rebuilt, and optional repair passes run
 * before the result is logged and returned.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Sanitization;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Scans a volume for recoverable files. A Standard scan reads the file system's own records; a
/// Deep scan walks every sector looking for file signatures, including space that belonged to
/// already-deleted files.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>
    /// Once this many bad-region start offsets are held, OnBadRegion records no more, and the
    /// reverse mapping pass keeps only this many as well, so checkpoints stay bounded on a failing
    /// drive.
    /// </summary>
    private const int MaxRecordedBadRegions = 4096;
    /// <summary>
    /// 1 MiB. EndOf treats a volume with no known length as covering this much, and IsCovered uses
    /// it as the default amount of a range that may be left uncovered.
    /// </summary>
    private const long MinimumVolumeSpan = 1 << 20;

    /// <summary>
    /// The last file Id handed out. NextId increments it atomically, because the sweep, repairers
    /// and the checker task all take Ids. Each Scan call reseeds it from the highest Id already in
    /// the file list.
    /// </summary>
    private int _nextId;

    /// <summary>
    /// Opens the drive by letter with 512-byte sectors. When the volume cannot be opened, it
    /// returns an empty result with the file system "unreadable" instead of throwing. Otherwise the
    /// reader stays open for the whole scan and is disposed when this call returns.
    /// </summary>
    public ScanResult Scan(string driveLetter, ScanMode mode, IProgress<ScanProgress>? progress, CancellationToken cancellation)
    {
        using var source = RawVolumeReader.OpenVolume(driveLetter, 512);
        if (source is null)
        {
            return new ScanResult
            {
                Files = Array.Empty<RecoverableFile>(),
                Duration = TimeSpan.Zero,
                FileSystem = "unreadable",
                BytesScanned = 0
            };
        }

        return Scan(source, mode, progress, cancellation);
    }

    /// <summary>
    /// Runs with default ScanOptions.
    /// </summary>
    public ScanResult Scan(ISectorReader reader, ScanMode mode, IProgress<ScanProgress>? progress, CancellationToken cancellation)
        => Scan(reader, mode, progress, cancellation, null);

    /// <summary>
    /// Wraps the reader, checks any resume checkpoint against the device, then runs the FileSystem
    /// phase and, for a Deep scan, the Deep phase, followed by optional repairs. Files found before
    /// a stop or disconnect are still returned.
    /// </summary>
    public ScanResult Scan(ISectorReader reader, ScanMode mode, IProgress<ScanProgress>? progress, CancellationToken cancellation, ScanOptions? options)
    {
        options ??= new ScanOptions();
        var resume = options.ResumeFrom;

        // What is asked of the device itself, taken from the reader as it is before any wrapper
        // goes on top of it.
        ISectorReader identityOf = reader;

        // Taken from the unwrapped reader. When it is not null, AddFile grades every file by how
        // much of its data that coverage holds, through GradeByCoverage.
        var coverage = PartialCoverage.Of(reader);
        var stability = options.Stability;
        if (stability is not null)
        {
            // Wrapped first, so the bad-sector skipping layer added next sits on top of it.
            reader = new MonitoredSectorReader(reader, stability);
        }

        SkippingSectorReader? skipping = null;
        var badMap = options.BadSectors;
        if (badMap is not null)
        {
            // Kept in its own variable because, after the sweep, the reverse mapping of bad areas
            // needs its Skipped list and Map.
            skipping = new SkippingSectorReader(reader, badMap, options.SkipBadAreas);
            reader = skipping;
        }

        if (options.RepairInPlace || mode == ScanMode.Deep)
        {
            // Outermost layer. When in-place repair is on, the checker task started later reads
            // through this same reader from another thread while the sweep reads it.
            reader = new SerializedSectorReader(reader);
        }

        var device = reader.DevicePath;
        // The check applies only when both lengths are known. For example, a checkpoint saved at
        // 64,000,000,000 bytes is refused on a 32,000,000,000-byte device, while a saved length of
        // 0 passes.
        if (resume is not null && resume.DeviceLength > 0 && reader.Length > 0 && resume.DeviceLength != reader.Length)
        {
            // Another device, or the same one re-cut to different numbers. Checkpoints written
            // before the length was recorded pass through, for them the length is 0.
            throw new ResumeRefusedException(ResumeRefusal.DifferentSize,
                $"The saved scan was taken on a device of {resume.DeviceLength:N0} bytes, and this one is {reader.Length:N0} bytes. It cannot be resumed here.",
                resume.DeviceLength, reader.Length);
        }

        // For a fixed source the fingerprint is taken from the unwrapped reader; for any other
        // source it is taken from the wrapped one.
        var fixedSource = ScanResumeCheck.IsFixedSource(identityOf);
        // For a fixed source, the flag passed to Fingerprint is true only when the saved
        // fingerprint starts with the prefix tested here. For any other source, or when there is
        // no saved fingerprint, the flag is true.
        var recomputeFingerprint = fixedSource ? resume?.SourceFingerprint?.StartsWith("v1h:", StringComparison.Ordinal) == true : true;
        string fingerprint;
        try { fingerprint = ScanResumeCheck.Fingerprint(fixedSource ? identityOf : reader, recomputeFingerprint); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { fingerprint = ""; AuditLog.Debug("scan", $"The source could not be fingerprinted: {ex.Message}"); }
        var changedSinceSave = false;
        var changes = (IReadOnlyList<ResumeDifference>)Array.Empty<ResumeDifference>();
        if (resume is not null)
        {
            // A coordinate from another volume refers to the same numbers in this one, but is not
            // the data that was there. A checkpoint with no fingerprint (taken before it was
            // recorded) makes no such claim.
            var saved = resume.SourceFingerprint;
            // A comparison is made only when both fingerprints are present.
            if (!string.IsNullOrEmpty(saved) && !string.IsNullOrEmpty(fingerprint) && saved != fingerprint)
            {
                // A fixed source that no longer matches is refused outright. A device that can
                // change is only flagged, so the scan resumes and the result reports
                // SourceChangedSinceSave.
                if (fixedSource)
                {
                    throw new ResumeRefusedException(ResumeRefusal.ImageChanged,
                        "This image is not the one the saved scan was taken from: it is the same size, but its contents differ, so it is a different image or it has been written to since. The saved results would point at the wrong data. Start a new scan of this image instead.",
                        resume.DeviceLength, reader.Length);
                }
                changedSinceSave = true;
                AuditLog.Warning("scan", $"{device} has changed since the scan was saved; files found before the save may since have been overwritten.");
            }
            // Compare lists each setting where the request differs from the checkpoint. Each
            // difference is logged, and the saved values are the ones used below.
            changes = ScanResumeCheck.Compare(resume, mode, options);
            foreach (var change in changes)
            {
                AuditLog.Info("scan", $"Resumed with the saved scan's {change.Setting} ({change.Saved}), not {change.Requested}.");
            }

            // Carry on along the scan that was being made.
            mode = resume.Mode;
        }

        // Elapsed() adds the checkpoint's carried time to this stopwatch and subtracts time spent
        // paused, so resumed scans report their total working time.
        var active = Stopwatch.StartNew();
        var pausedFor = TimeSpan.Zero;
        var carried = resume?.Elapsed ?? TimeSpan.Zero;
        // The original start time survives a resume unless the checkpoint holds the default
        // DateTime.
        var startedUtc = resume?.StartedUtc is { } saved2 && saved2 != default ? saved2 : DateTime.UtcNow;
        var checkpointId = resume?.Id ?? Guid.NewGuid();
        // When resuming, the existing-files choice, the signatures-only choice and the category
        // list always come from the checkpoint. Signatures-only counts only in Deep mode.
        var includeExisting = resume?.IncludeExistingFiles ?? options.IncludeExistingFiles;
        var signaturesOnly = mode == ScanMode.Deep && (resume?.SignaturesOnly ?? options.SignaturesOnly);
        // An empty category list, saved or chosen, becomes null, which Wanted treats as every
        // category.
        HashSet<FileCategory>? wanted = resume is not null
            ? resume.Categories is { Count: > 0 } saved3 ? [.. saved3] : null
            : options.Categories is { Count: > 0 } chosen ? [.. chosen] : null;
        var settingsRecorded = resume?.SettingsRecorded ?? false;
        // These three come from the checkpoint only if it recorded its settings
        // (SettingsRecorded). Older checkpoints fall back to the options passed now.
        var commonTypesOnly = settingsRecorded ? resume!.CommonTypesOnly : options.CommonTypesOnly;
        var sectorAligned = settingsRecorded ? resume!.SectorAlignedCarving : options.SectorAlignedCarving;
        var pathScope = settingsRecorded ? resume!.PathScope : options.PathScope;
        // Carving looks only for signatures whose extension maps to a wanted category.
        var signatures = wanted is null
            ? SignatureCatalog.All
            : SignatureCatalog.All.Where(sig => wanted.Contains(RecoverableFile.CategoryOf(sig.Extension))).ToList();

        var phase = resume?.Phase ?? ScanPhase.FileSystem;
        // A checkpoint saved during the FileSystem phase reruns that pass from empty lists,
        // because its partial file list is not trusted to continue from. Later phases copy the
        // saved files and volumes.
        var starting = phase == ScanPhase.FileSystem || resume is null;
        var files = starting ? new List<RecoverableFile>() : new List<RecoverableFile>(resume!.Files);
        var volumes = starting ? new List<ScannedVolume>() : new List<ScannedVolume>(resume!.Volumes);
        var beforeFormat = new List<(ScannedVolume Volume, IFileSystemReader Reader)>();

        // For example, resumed files with Ids up to 57 make the next Id 58.
        _nextId = files.Count == 0 ? 0 : files.Max(f => f.Id);
        // Ranges the carver is given as already claimed. They are seeded here from saved volumes;
        // AddCovered adds only encrypted volumes that could not be opened.
        var covered = new List<(long Start, long End)>();
        var lostFootage = new HashSet<int>();
        foreach (var volume in volumes)
        {
            AddCovered(covered, volume);
        }
        var fileSystem = resume?.FileSystem ?? "unknown";
        // The error count and bad regions are reset when the FileSystem pass reruns. The sweep's
        // next offset is carried only when resuming inside the Deep phase.
        var errors = phase == ScanPhase.FileSystem ? 0 : resume?.ReadErrors ?? 0;
        var badRegions = phase == ScanPhase.FileSystem ? new List<long>() : new List<long>(resume?.BadRegions ?? []);
        var deepNext = phase == ScanPhase.Deep ? resume?.DeepNextOffset ?? 0 : 0;
        // With an unknown device length the sweep runs until the reader ends, and progress reports
        // a total of 0.
        var deepEnd = reader.Length > 0 ? reader.Length : long.MaxValue;
        var cancelled = false;
        var driveDisconnected = false;
        var metadataRecords = 0;
        var fileSystemOverwritten = 0;
        var erasedClusters = 0;
        var reusedClusters = 0;
        var oversizeRecords = 0;
        var sameFilesFound = 0;
        var preFormatDamaged = 0;
        var pending = new List<RecoverableFile>();

        var sinceReport = Stopwatch.StartNew();
        var sinceCheckpoint = Stopwatch.StartNew();
        // A possible volume start is looked at only once.
        var triedStarts = new HashSet<long>();
        // Ids already passed to RepairFound, so a later call skips them.
        var repairTried = new HashSet<int>();
        // Offsets of files RepairFound added. They are given to the carver as known offsets.
        var repairedAt = new HashSet<long>();
        // Ids already given to FileRepairers, including ones added by it.
        var fileRepairTried = new HashSet<int>();
        var inPlace = options.RepairInPlace;
        // Time limits apply only to non-Deep scans.
        DateTime? limitAt = mode != ScanMode.Deep && options.TimeLimit is { } timeLimit ? DateTime.UtcNow + timeLimit : null;
        // Grading deleted files by their first bytes stops at GradeFor if it is set. Otherwise it
        // stops at two-thirds of the time limit: a 30-minute limit stops grading 20 minutes in. In
        // Deep mode both are null.
        DateTime? gradeUntil = mode != ScanMode.Deep && options.GradeFor is { } gradeWindow
            ? DateTime.UtcNow + gradeWindow
            : limitAt is { } limitEnd ? DateTime.UtcNow + (limitEnd - DateTime.UtcNow) * (2.0 / 3.0) : null;
        var timeLimited = false;
        var ungraded = 0;
        // Spans around the files already listed, checked when a signature finds a new one: a find
        // inside one is a piece of that file, or of one whose space it now uses, not a second file.
        var listedSpans = new List<(long Start, long End)>();
        // False after AddListedSpan adds a span, which tells InListedSpan to sort and merge the
        // list before its next search.
        var listedSorted = true;
        // Intact media files that MediaRepairer treats as references, largest first and at most
        // 24, shared with the checker task under their own lock.
        var references = new List<RecoverableFile>();
        var checkedCount = 0;
        var damagedCount = 0;
        var rebuiltCount = 0;
        var fragments = 0;
        var toCheckCount = 0;
        // Guards files, indexOf, listedStarts, updated, removedIds, toRemove and reconstructedAt,
        // which the checker task and the main thread both touch.
        var filesGate = new object();
        // Maps an Id to its position in files. A position can go stale after a RemoveAt, so every
        // reader confirms that files[at].Id still equals the Id.
        var indexOf = new Dictionary<int, int>();
        var updated = new List<RecoverableFile>();
        var removedIds = new List<int>();
        // File Ids to leave out of the results.
        var toRemove = new HashSet<int>();
        // Ids of files awaiting an on-drive check, in the order they were listed.
        var checkQueue = new ConcurrentQueue<int>();
        var noMoreToCheck = false;
        Task? checker = null;
        // While true, the checker defers a file whose data lies beyond sweptTo, so that it is read
        // from the sweep's block cache once the sweep passes it.
        var sweepAhead = false;
        var sweptTo = -1L;
        BlockCacheReader? sweepCache = null;
        // Deferred checks, ordered by the furthest byte of each file's data, so the earliest one
        // the sweep reaches comes out first.
        var waitingForSweep = new PriorityQueue<int, long>();
        var waitGate = new object();
        // Tick count of the last finished check. OnSweepPassed stops waiting for checks once a
        // second passes without one.
        var lastCheckDone = Environment.TickCount64;
        // Found videos that VideoRepair applies to and whose in-place repair succeeded, keyed by
        // the found file's Id. After the sweep they are offered to VideoRepair again if their
        // listed entry is still Partial.
        var foundBroken = new Dictionary<int, RecoverableFile>();
        // Settings collected during in-place repairs. RebuildLostStarts retries a video only if
        // this pool has grown since that video failed.
        var settingsPool = new VideoRebuilder.SettingsPool();
        // Id of a file-system video whose repair failed, mapped to the pool's size at that moment.
        var startLost = new ConcurrentDictionary<int, int>();
        // Offsets of files repaired in place. Finds by content at the same offset are dropped as
        // duplicates.
        var reconstructedAt = new HashSet<long>();
        // Where the files already listed stand: a find at the same place with the same kind of
        // data is the same file.
        var listedStarts = new HashSet<(long, FileCategory)>();
        foreach (var f in files)
        {
            if (ResultFolders.ListedKey(f) is { } key)
            {
                listedStarts.Add(key);
            }
        }

        AuditLog.Info("scan", resume is null
            ? $"{(signaturesOnly ? "RAW (signatures only)" : mode.ToString())} scan requested on {device}" +
              $"{(includeExisting ? ", listing existing files as well as deleted ones" : "")}; file types: {(wanted is null ? "all" : string.Join(", ", wanted.Order()))}" +
              $"{(commonTypesOnly ? ", existing files of common types only" : "")}."
            : $"{mode} scan on {device} resumed from saved scan {checkpointId:N} ({phase}, {files.Count:N0} files so far).");
        try
        {
            // A signatures-only scan skips the file-system pass entirely.
            if (phase == ScanPhase.FileSystem && signaturesOnly)
            {
                fileSystem = "RAW (Signatures Only)";

                // Recorded as the file-system pass ending, so that a checkpoint taken before the
                // carving has run again finds the pass done rather than starting it afresh.
                phase = ScanPhase.Deep;
                deepNext = 0;
                Report("Starting the RAW scan", 0, force: true);
                Checkpoint(false);
            }

            if (phase == ScanPhase.FileSystem)
            {
                Report("Identifying partitions and file systems", null, force: true);

                // DriveStructure finds and registers volumes. ReportFiles then pushes them to the
                // listener before any files are read.
                var before = DriveStructure(out var layout);
                ReportFiles();
                foreach (var accepted in before)
                {
                    // A volume that could not be opened stays in the volume list but has nothing
                    // to enumerate.
                    if (accepted.Reader is null)
                    {
                        continue;
                    }

                    if (TimeLimitReached())
                    {
                        timeLimited = true;
                        AuditLog.Info("scan", $"{accepted.Volume.Title} ({accepted.Volume.FileSystem}) was not read: the time limit was reached. A Deep Scan reads it.");
                    }
                    else
                    {
                        // Existing files are listed only when asked for, or when the volume is
                        // lost; otherwise only deleted entries are listed.
                        ListVolume(accepted.Volume, accepted.Reader, includeExisting || accepted.Volume.Lost, null);
                    }
                }
                // Volumes from before a format wait in beforeFormat until here. Past the time
                // limit they are dropped unread instead of being read by ReadBeforeFormat.
                if (TimeLimitReached() && beforeFormat.Count > 0)
                {
                    timeLimited = true;
                    AuditLog.Info("scan", "The file system from before a format was not read: the time limit was reached. A Deep Scan reads it.");
                    beforeFormat.Clear();
                }
                ReadBeforeFormat();
                if (ungraded > 0)
                {
                    AuditLog.Info("scan", $"{ungraded:N0} deleted files were listed without reading their first bytes, to keep within the time limit; a Deep Scan grades them.");
                }

                // With a Deep scan to follow, the checks keep running alongside the sweep.
                // Otherwise they are drained now and lost-start videos are retried before the
                // phase ends.
                if (inPlace)
                {
                    if (mode == ScanMode.Deep)
                    {
                        Volatile.Write(ref sweepAhead, true);
                    }
                    StartOnDriveChecks();
                    if (mode != ScanMode.Deep)
                    {
                        FinishOnDriveChecks("Checking the drive's files");
                        RebuildLostStarts();
                    }
                }

                fileSystem = layout;
                // With no volumes found, a Deep scan can still carve files, so this is a warning
                // rather than a failure.
                if (volumes.Count == 0)
                {
                    fileSystem = "Not Recognised";
                    AuditLog.Warning("scan", $"{device} holds no file system this version recognises. A Deep Scan can still find files by their content.");
                }

                AuditLog.Info("scan", $"File-system pass finished on {device} ({fileSystem}): {files.Count:N0} entries from {volumes.Count} volume(s), {erasedClusters:N0} of them zeroed by the drive, {reusedClusters:N0} overwritten at their start, {preFormatDamaged:N0} from before a format damaged at their start and {oversizeRecords:N0} damaged records, all listed; {metadataRecords:N0} file-system metadata records not listed.");

                // Moving the phase before checkpointing means a resume skips the file-system pass
                // that has just finished.
                phase = mode == ScanMode.Deep ? ScanPhase.Deep : ScanPhase.Finished;
                deepNext = 0;
                Report(phase == ScanPhase.Finished ? "Scan complete" : "Starting the Deep Scan", phase == ScanPhase.Finished ? 1.0 : 0, force: true);
                Checkpoint(false);
            }

            if (phase == ScanPhase.Deep)
            {
                // Reached with no running checker only when resuming straight into the Deep phase.
                // The index and the queue of files still awaiting a check are then rebuilt from
                // the saved list.
                if (inPlace && checker is null)
                {
                    lock (filesGate)
                    {
                        for (var i = 0; i < files.Count; i++)
                        {
                            indexOf[files[i].Id] = i;
                            if (files[i].AwaitingCheck)
                            {
                                checkQueue.Enqueue(files[i].Id);
                                toCheckCount++;
                            }
                        }
                    }
                    Volatile.Write(ref sweepAhead, true);
                    StartOnDriveChecks();
                }

                // Gathers MFT records found outside readable volumes. They are placed after the
                // sweep by PlaceMftRuns.
                var mftSightings = new NtfsMftRecords.Sightings();
                // Video index structures seen in swept windows, handed to VideoRepair.RebuildAll.
                var videoIndexes = new HashSet<long>();
                // Merged ranges of the device that the sweep has read, also handed to
                // VideoRepair.RebuildAll.
                var sweptSpans = new List<(long Start, long End)>();
                // Created only when media repair is on, and disposed when the Deep block ends.
                using var photoPool = options.RepairMedia ? new PhotoReassembler.PoolCollector() : null;
                var footage = new CctvFootageCarver.Sweeper();
                var footageNames = new CctvFootageCarver.Names(signaturesOnly ? "CCTV Footage" : "Lost Footage");
                // Spans of existing file-system videos, sorted, taken once before the sweep.
                // Footage and carved MPG or DAV finds inside them are counted as already listed.
                var footageSpans = ListedVideoSpans();
                var footageFound = 0;
                var footageListed = 0;
                // Every sector is read through this block cache. It is also published as
                // sweepCache so that the checker reads recently swept data from the same cache.
                using var sweepReader = new BlockCacheReader(reader);
                var carver = new SignatureCarver(sweepReader, signatures);
                // Lets the checker release deferred checks behind the resume point straight away.
                Volatile.Write(ref sweptTo, deepNext);
                Volatile.Write(ref sweepCache, sweepReader);
                // Origin 0 means offsets are device offsets. The known offsets passed are those of
                // finds by content already listed plus repairedAt.
                var binding = new CarveHooks
                {
                    Origin = 0,
                    InitialErrors = errors,
                    Alignment = sectorAligned ? 512 : 1,
                    Deep = signaturesOnly,
                    KnownOffsets = Snapshot().Where(f => f.Method == DiscoveryMethod.Signature).Select(f => f.DataOffset).Concat(repairedAt).ToList(),
                    BeforeWindow = OnBeforeWindow,
                    AfterWindow = OnAfterWindow,
                    OnBadRegion = OnBadRegion,
                    OnVolumeSignature = OnVolumeSignature,
                    OnMftRecord = OnMftRecord,
                    EveryWindow = true,
                    OnWindowRead = OnFootageWindow
                };
                // Seeded from the files already present, so new raw names continue the existing
                // numbering.
                var rawCounters = RawCounters(Snapshot());
                // Sweeps from deepNext to deepEnd, skipping the covered ranges. Progress, pauses,
                // checkpoints, bad regions and volume and MFT sightings flow back through
                // OnDeepProgress and the hooks.
                foreach (var carved in carver.Carve(NextId, deepNext, deepEnd, covered, OnDeepProgress, cancellation, binding))
                {
                    AddCarved(carved);
                }
                photoPool?.Complete();
                // Flushes footage still held by the sweeper, using the reader's length when the
                // end was unknown.
                Footage(footage.Finish(deepEnd == long.MaxValue ? reader.Length : deepEnd));

                if (footageFound + footageListed > 0)
                {
                    AuditLog.Info("scan", $"CCTV footage followed through every sector: {footageFound:N0} recordings listed under \"{footageNames.Folder}\" by picture size and date{(footageListed > 0 ? $", {footageListed:N0} more found where the file system's own files lie and left to them." : ".")}");
                }
                // Placed only after the sweep, once every MFT sighting has been collected.
                PlaceMftRuns(mftSightings.Runs());

                if (fragments > 0)
                {
                    AuditLog.Info("scan", $"{fragments:N0} broken finds by content were inside files already listed — pieces of them, or of older files — and are listed as fragments, unticked.");
                }

                // Once every sector has been passed over, the ranges set aside as bad are mapped
                // from the far end and carved for files.
                if (skipping is not null && options.MapBadAreasInReverse && skipping.Skipped.Count > 0)
                {
                    // Total bytes set aside, from the (start, end) pairs of the skipped ranges.
                    var rest = skipping.Skipped.Sum(r => r.Item2 - r.Item1);
                    ReportDeep($"Mapping bad sectors from the far end · {rest / 1048576.0:N0} MB set aside");
                    foreach (var (start, end) in skipping.MapSkippedRegions(fraction => ReportDeep($"Mapping bad sectors from the far end · {fraction * 100:0}%", false), cancellation))
                    {
                        // Each region that reverse mapping yields is carved with fresh hooks that
                        // report no progress and have no volume, MFT or footage callbacks.
                        foreach (var carved in carver.Carve(NextId, start, end, covered, _ => { }, cancellation, new CarveHooks
                        {
                            Alignment = binding.Alignment,
                            Deep = binding.Deep,
                            KnownOffsets = Snapshot().Where(f => f.Method == DiscoveryMethod.Signature).Select(f => f.DataOffset).ToList()
                        }))
                        {
                            AddCarved(carved);
                        }
                    }

                    // After mapping, the error count becomes the map's region count, capped to an
                    // int, and the bad-region list is rebuilt from the map.
                    errors = Math.Min(int.MaxValue, skipping.Map.RegionCount);
                    badRegions.Clear();
                    foreach (var range in skipping.Map.Ranges.Take(MaxRecordedBadRegions))
                    {
                        badRegions.Add(range[0]);
                    }

                    ReportDeep($"{skipping.Map.BadSectorCount:N0} bad sectors mapped — they will not be read again");
                }

                if (inPlace)
                {
                    FinishOnDriveChecks("Finishing the checks of the drive's files");
                    RebuildLostStarts();
                }

                // With in-place repair, already repaired videos are left out. Videos from
                // foundBroken are added back if their listed entry still has Partial confidence.
                // Without in-place repair, every file that VideoRepair applies to is rebuilt.
                var broken = inPlace
                    ? files.Where(f => VideoRepair.Applies(f) && f.RepairNote is null)
                        .Concat(foundBroken.Values.Where(o => files.Any(f => f.Id == o.Id && f.Confidence == RecoveryConfidence.Partial)))
                        .ToList()
                    : files.Where(VideoRepair.Applies).ToList();
                if (broken.Count > 0)
                {
                    ReportDeep($"Rebuilding {broken.Count:N0} video{(broken.Count == 1 ? "" : "s")}");
                    // Guard turns a failure into an empty list, so the finds already made are
                    // kept.
                    var rebuiltVideos = Guard("Rebuilding videos", () => VideoRepair.RebuildAll(reader, broken, videoIndexes, sweptSpans, NextId, deepEnd, fraction => ReportDeep($"Rebuilding {broken.Count:N0} video{(broken.Count == 1 ? "" : "s")} · {fraction * 100:0}%", false), cancellation));
                    foreach (var found in rebuiltVideos)
                    {
                        var rebuilt = MadeWhole(found);
                        if (inPlace)
                        {
                            // In place, the find by content with the same offset and extension
                            // gives way to the rebuilt video instead of both being listed.
                            var replace = files.FindIndex(f => f.Method == DiscoveryMethod.Signature && f.DataOffset == rebuilt.DataOffset && f.Extension == rebuilt.Extension);
                            if (replace >= 0)
                            {
                                files.RemoveAt(replace);
                            }
                        }

                        files.Add(rebuilt);
                        pending.Add(rebuilt);
                    }

                    if (rebuiltVideos.Count > 0)
                    {
                        ReportDeep($"Rebuilt {rebuiltVideos.Count:N0} video{(rebuiltVideos.Count == 1 ? "" : "s")}");
                    }
                }

                var scattered = options.RepairMedia ? files.Where(VideoReassembler.Applies).ToList() : [];
                if (scattered.Count > 0)
                {
                    var stage = $"Reassembling {scattered.Count:N0} scattered video{(scattered.Count == 1 ? "" : "s")}";
                    ReportDeep(stage);
                    // The search goes to the end of the furthest find by content, excluding lost
                    // footage, plus 1 GiB, capped at deepEnd. Finds ending at 5 GiB give a search
                    // end of 6 GiB.
                    var searchEnd = Math.Min(deepEnd, files.Where(CarvedSoFar).Select(f => f.DataOffset + f.SizeInBytes).DefaultIfEmpty(0).Max() + (1L << 30));
                    var reassembled = Guard("Reassembling scattered videos",
                        () => VideoReassembler.ReassembleAll(reader, scattered, searchEnd, NextId, fraction => ReportDeep($"{stage} · {fraction * 100:0}%", false), cancellation));
                    foreach (var (original, rebuilt) in reassembled)
                    {
                        var original2 = MadeWhole(rebuilt);
                        if (inPlace)
                        {
                            // In place, the scattered original is removed by Id so the rebuilt
                            // file replaces it.
                            var removeAt = files.FindIndex(f => f.Id == original.Id);
                            if (removeAt >= 0)
                            {
                                files.RemoveAt(removeAt);
                            }
                        }

                        files.Add(original2);
                        pending.Add(original2);
                    }

                    if (reassembled.Count > 0)
                    {
                        ReportDeep($"Reassembled {reassembled.Count:N0} video{(reassembled.Count == 1 ? "" : "s")} from {(reassembled.Count == 1 ? "its" : "their")} pieces");
                    }
                }

                var brokenPhotos = options.RepairMedia ? files.Where(PhotoReassembler.Applies).ToList() : [];
                if (brokenPhotos.Count > 0)
                {
                    var stage = $"Reassembling {brokenPhotos.Count:N0} broken photo{(brokenPhotos.Count == 1 ? "" : "s")}";
                    ReportDeep(stage);
                    var searchEnd = Math.Min(deepEnd, files.Where(CarvedSoFar).Select(f => f.DataOffset + f.SizeInBytes).DefaultIfEmpty(0).Max() + (1L << 30));
                    var reassembled = Guard("Reassembling broken photos",
                        () => PhotoReassembler.ReassembleAll(reader, brokenPhotos, searchEnd, NextId, fraction => ReportDeep($"{stage} · {fraction * 100:0}%", false), cancellation, photoPool));
                    foreach (var (original, rebuilt) in reassembled)
                    {
                        var original2 = MadeWhole(rebuilt);
                        if (inPlace)
                        {
                            var removeAt = files.FindIndex(f => f.Id == original.Id);
                            if (removeAt >= 0)
                            {
                                files.RemoveAt(removeAt);
                            }
                        }

                        files.Add(original2);
                        pending.Add(original2);
                    }

                    if (reassembled.Count > 0)
                    {
                        ReportDeep($"Reassembled {reassembled.Count:N0} photo{(reassembled.Count == 1 ? "" : "s")} from {(reassembled.Count == 1 ? "its" : "their")} pieces");
                    }
                }

                var davPieces = options.RepairMedia ? files.Where(DhavJoiner.Applies).ToList() : [];
                // Joining needs at least two pieces.
                if (davPieces.Count > 1)
                {
                    var stage = $"Joining the pieces of {davPieces.Count:N0} camera recording{(davPieces.Count == 1 ? "" : "s")}";
                    ReportDeep(stage);
                    var joined = Guard("Joining camera recordings",
                        () => DhavJoiner.JoinAll(reader, davPieces, NextId, fraction => ReportDeep($"{stage} · {fraction * 100:0}%", false), cancellation));
                    foreach (var (pieces, joinedTo) in joined)
                    {
                        if (inPlace)
                        {
                            // Removals are also queued in removedIds, so the next progress report
                            // tells the listener to drop the joined pieces.
                            var ids = pieces.Select(p => p.Id).ToHashSet();
                            lock (filesGate)
                            {
                                files.RemoveAll(f => ids.Contains(f.Id));
                                removedIds.AddRange(ids);
                            }
                        }

                        // A joined DAV recording takes its dated name when its times can be read.
                        var kept = DatedRecording(joinedTo) ?? joinedTo;
                        files.Add(kept);
                        pending.Add(kept);
                    }

                    if (joined.Count > 0)
                    {
                        ReportDeep($"Joined {joined.Sum(j => j.Item1.Count):N0} pieces into {joined.Count:N0} camera recording{(joined.Count == 1 ? "" : "s")}");
                    }
                }

                // A known end is recorded as the sweep's finishing point, so a checkpoint taken
                // after this has nothing left to sweep.
                deepNext = deepEnd == long.MaxValue ? deepNext : deepEnd;
                phase = ScanPhase.Finished;
                fileSystem = Describe(volumes, fileSystem);

                // Lists each finished footage clip as a file unless existing file-system videos
                // cover it to within MinimumVolumeSpan. Each listed clip's Id joins lostFootage so
                // that CarvedSoFar leaves it out.
                void Footage(List<LostClip> clips)
                {
                    if (wanted is not null && !wanted.Contains(FileCategory.Video))
                    {
                        return;
                    }

                    foreach (var clip in clips)
                    {
                        if (IsCovered(footageSpans, clip.Start, clip.End, MinimumVolumeSpan))
                        {
                            footageListed++;
                            continue;
                        }

                        var file = footageNames.File(clip, NextId);
                        AddFile(file);
                        lostFootage.Add(file.Id);
                        footageFound++;
                    }
                }

                void OnMftRecord(long offset, uint number, int size)
                {
                    // Only a record found outside every readable volume counts as a sighting.
                    if (!signaturesOnly &&
                        !volumes.Any(v => v.Readable && offset >= v.StartOffset && offset < EndOf(v)))
                    {
                        mftSightings.Add(offset, number, size);
                    }
                }

                // Called for every window the sweep reads. Each window goes to the footage
                // sweeper, the video index collector and the photo pool. It then advances sweptTo
                // and extends sweptSpans: after (0, 1000), a window at 1000 of 500 bytes gives (0,
                // 1500), while a window at 3000 starts a new span.
                void OnFootageWindow(long offset, byte[] window)
                {
                    Footage(footage.Feed(offset, window));
                    VideoRepair.CollectIndexes(offset, window, videoIndexes);
                    photoPool?.Post(offset, window);
                    var end = offset + window.Length;
                    OnSweepPassed(end);
                    if (sweptSpans.Count > 0 && offset <= sweptSpans[sweptSpans.Count - 1].End)
                    {
                        var last = sweptSpans[sweptSpans.Count - 1];
                        sweptSpans[sweptSpans.Count - 1] = (last.Start, Math.Max(last.End, end));
                        return;
                    }

                    sweptSpans.Add((offset, end));
                }

                RecoverableFile? DatedRecording(RecoverableFile found)
                {
                    // Only a DAV file whose times DhavJoiner can read gets a dated name; any other
                    // file gets null.
                    if (found.Extension != "dav" || DhavJoiner.Times(sweepReader, found) is not { } times)
                    {
                        return null;
                    }

                    return footageNames.Dated(found, times.Item1, times.Item2, times.Item3);
                }

                // Decides how a find by content is listed: dropped, named as an already listed
                // file, listed as a fragment, or repaired in place, numbered and added.
                void AddCarved(RecoverableFile carved)
                {
                    // MPG finds inside footage the sweeper covers are dropped, because the footage
                    // is listed by the sweeper itself.
                    if (carved.Extension == "mpg" && footage.Covers(carved.DataOffset))
                    {
                        return;
                    }

                    // MPG and DAV finds inside existing videos are counted as the same file. They
                    // are allowed 1 MiB and 64 KiB uncovered respectively.
                    if (carved.Extension is "mpg" or "dav" &&
                        IsCovered(footageSpans, carved.DataOffset, carved.DataOffset + carved.SizeInBytes, carved.Extension == "mpg" ? 1048576 : 65536))
                    {
                        Interlocked.Increment(ref sameFilesFound);
                        return;
                    }

                    if (inPlace && WasReconstructedAt(carved.DataOffset))
                    {
                        Interlocked.Increment(ref sameFilesFound);
                        return;
                    }

                    bool listed;
                    lock (filesGate)
                    {
                        listed = ResultFolders.IsListedAlready(carved, listedStarts);
                    }

                    // An already listed start gets the shared number-0 name. A new find gets a
                    // dated recording name, or else the next raw number.
                    var file = listed ? KeptTypeOnly(carved) : DatedRecording(carved) ?? Numbered(carved, rawCounters);
                    // With in-place repair, a Partial find inside a listed file's span is listed
                    // as a fragment without attempting a repair.
                    if (inPlace && InsideListedFile(file))
                    {
                        AddFile(AsFragment(file));
                        return;
                    }

                    if (inPlace)
                    {
                        file = RepairFoundInPlace(file);
                        // A find that stays unrepaired after repair and now lies inside a listed
                        // span also becomes a fragment.
                        if (InsideListedFile(file) && file.RepairNote is null)
                        {
                            file = AsFragment(file);
                        }
                        // A repaired copy of an already listed file is renamed with its own raw
                        // number so that it does not share the number-0 name.
                        if (listed && file.RepairNote is not null)
                        {
                            file = file with { Name = NextRawName(file, rawCounters) };
                        }
                    }

                    AddFile(file);
                }
            }

            // Repairs run here only when the scan finished and repairs are not left to run in the
            // background. RepairFound is skipped in place, because those repairs already happened
            // during the checks.
            if (options.RepairMedia && !options.RepairInBackground && phase == ScanPhase.Finished)
            {
                if (!inPlace)
                {
                    RepairFound(_ => true, cancellation, "Reconstructing damaged photos and videos", 1);
                }
                PreviewRepair(cancellation, "Rebuilding photos from their own camera previews", 1);
                FileRepair(cancellation, "Repairing damaged files", 1, pausable: true);
            }
        }
        catch (OperationCanceledException ex)
        {
            // A disconnected drive is an end like any other: the results found before it went are
            // kept.
            cancelled = true;
            // A disconnect is an OperationCanceledException subtype. It is recorded separately so
            // that stop repairs are skipped and the result asks for a reconnect.
            driveDisconnected = ex is DriveDisconnectedException;
            AuditLog.Warning("scan", driveDisconnected
                ? $"Scan of {device} stopped: the drive was disconnected. Keeping {files.Count:N0} results found so far; reconnect it and Resume to carry on."
                : $"Scan of {device} was stopped. Keeping {files.Count:N0} results found so far.");
        }
        catch when (checker is not null)
        {
            // The checks running alongside are stopped before the failure goes on.
            checkQueue.Clear();
            Volatile.Write(ref sweepAhead, false);
            lock (waitGate)
            {
                waitingForSweep.Clear();
            }
            Volatile.Write(ref noMoreToCheck, true);
            try { checker.Wait(); } catch (AggregateException) { }
            throw;
        }

        // A normal end, or a stop, lets the checker drain its queue and finish before the list is
        // finalised.
        if (checker is not null)
        {
            Volatile.Write(ref sweepAhead, false);
            noMoreToCheck = true;
            try { checker.Wait(); } catch (AggregateException) { }
        }
        lock (filesGate)
        {
            // Files that the checker marked as duplicates of repaired ones are removed only now,
            // under the lock, after the checker has stopped.
            if (toRemove.Count > 0)
            {
                files.RemoveAll(f => toRemove.Contains(f.Id));
            }
        }

        active.Stop();
        Report(cancelled ? "Scan stopped" : "Scan complete", cancelled ? null : 1, force: true);
        // The final checkpoint records whether the scan was stopped.
        Checkpoint(cancelled);
        // After a user stop in a Deep scan, repairs still get a bounded run. The run ends at
        // StopRepairBudget or at a second Stop through options.StopRepairs, whichever comes first.
        if (cancelled && !driveDisconnected && options.RepairMedia && !options.RepairInBackground && mode == ScanMode.Deep)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(options.StopRepairs);
            budget.CancelAfter(StopRepairBudget);
            try
            {
                if (!inPlace)
                {
                    RepairFound(_ => true, budget.Token, "Reconstructing what was found before the stop · Press Stop again to skip");
                }
                PreviewRepair(budget.Token, "Rebuilding photos from their own camera previews · Press Stop again to skip", null);
                FileRepair(budget.Token, "Repairing damaged files found before the stop · Press Stop again to skip", null, pausable: false);
            }
            catch (OperationCanceledException) when (options.StopRepairs.IsCancellationRequested)
            {
                AuditLog.Info("repair", "Repairs after the stop were skipped by a second Stop; the rest are repaired when the scan is resumed and finishes.");
            }
            catch (OperationCanceledException)
            {
                AuditLog.Info("repair", $"Repairs after the stop ended at the {StopRepairBudget.TotalSeconds:N0}-second limit; the rest are repaired when the scan is resumed and finishes.");
            }
            Report("Scan stopped", null, force: true);
        }

        var finished = new ScanResult
        {
            Files = files,
            Duration = Elapsed(),
            FileSystem = fileSystem,
            BytesScanned = reader.Length,
            ReadErrors = errors,
            Cancelled = cancelled,
            DriveDisconnected = driveDisconnected,
            StoppedAtTimeLimit = timeLimited,
            BadRegions = badRegions,
            Volumes = [.. volumes.OrderBy(v => v.StartOffset)],
            CheckpointId = options.OnCheckpoint is not null ? checkpointId : null,
            Phase = phase,
            ErasedByDrive = files.Count(f => f.Condition == FileCondition.ZeroedByDrive),
            SourceChangedSinceSave = changedSinceSave,
            ResumeDifferences = changes
        };

        AuditLog.Info("scan", $"Scan of {device} finished in {finished.Duration.TotalSeconds:N1}s. {finished.Summary}");
        var tally = finished.Tally;
        // The same-file count adds the tally's own count to the duplicates dropped here by
        // AddCarved and the checker.
        AuditLog.Info("scan", $"{tally.Describe()}. {tally.SeenTwice + sameFilesFound:N0} finds by content were the same files as ones already listed and are shown once; {metadataRecords:N0} file-system metadata records ($MFT, $I index records, $Extend) are not user files and were not listed{(fileSystemOverwritten > 0 ? $"; {fileSystemOverwritten:N0} deleted records whose every cluster now belongs to another file are listed, marked as overwritten." : ".")}");
        return finished;

        // False when there is no time limit.
        bool TimeLimitReached() => limitAt is { } limit && DateTime.UtcNow >= limit;

        void OnBeforeWindow(long offset) => WaitIfPaused();

        // Records the sweep's position and error count after each window. A checkpoint is saved
        // once CheckpointInterval has passed since the last one.
        void OnAfterWindow(long next, int errorCount)
        {
            deepNext = next;
            errors = errorCount;
            if (sinceCheckpoint.Elapsed >= CheckpointInterval())
            {
                Checkpoint(false);
            }
        }

        // Offsets beyond MaxRecordedBadRegions are dropped from the list; the list is what
        // checkpoints and the result carry.
        void OnBadRegion(long offset, int length)
        {
            if (badRegions.Count < MaxRecordedBadRegions)
            {
                badRegions.Add(offset);
            }
        }

        // Sweep-stage messages report fraction 1, with deepEnd as bytes read and deepNext as the
        // offset.
        void ReportDeep(string stage, bool force = true) => Report(stage, 1, deepEnd, deepNext, null, force);

        // Finds by content, leaving out lost CCTV footage, since footage is followed separately
        // and does not mark the carving frontier.
        bool CarvedSoFar(RecoverableFile f) => f.Method == DiscoveryMethod.Signature && !lostFootage.Contains(f.Id);

        // Tries four ways to find volumes, stopping at the first that yields any: the whole device
        // as one volume, the partition table, a fixed list of candidate offsets, and a hunt for
        // lost partitions. The layout string describes what was found.
        List<(ScannedVolume Volume, IFileSystemReader? Reader)> DriveStructure(out string layout)
        {
            var found = new List<(ScannedVolume Volume, IFileSystemReader? Reader)>();
            layout = "";
            var identity = ProbeIdentity(reader);
            // A file system at byte 0 means the device is itself a volume, so no partition table
            // is read.
            if (identity.FileSystem != VolumeIdentity.Unrecognised.FileSystem)
            {
                found.Add(AddVolume(reader, "v0", options.TargetTitle ?? "Volume", 0, reader.Length, identity, false));
                layout = identity.FileSystem;
                return found;
            }

            var table = ReadPartitionTable();
            var readableSystems = new List<string>();
            var readable = 0;
            foreach (var entry in table.Partitions)
            {
                // Entries that look invalid, start at or before 0, have no length or start past
                // the device's end are skipped.
                if (!entry.LooksValid || entry.StartOffset <= 0 || entry.LengthBytes <= 0)
                {
                    continue;
                }
                if (reader.Length > 0 && entry.StartOffset >= reader.Length)
                {
                    continue;
                }

                var start = entry.StartOffset;
                // Length is clipped to the device: a partition at 900 MB claiming 200 MB on a 1000
                // MB device is read as 100 MB.
                var length = reader.Length > 0 ? Math.Min(entry.LengthBytes, reader.Length - start) : entry.LengthBytes;
                var slice = new SlicedSectorReader(reader, start, length, $"{device} Partition {entry.Index}");
                var kind = ProbeIdentity(slice);
                if (kind.FileSystem == VolumeIdentity.Unrecognised.FileSystem)
                {
                    // An unidentified partition is still listed, named after its partition type.
                    kind = kind with { FileSystem = "Unrecognised (" + entry.TypeName + ")" };
                }

                var partition = AddVolume(slice, $"p{entry.Index}", $"Partition {entry.Index}", start, length, kind, false);
                found.Add(partition);
                if (partition.Reader is not null)
                {
                    readable++;
                    readableSystems.Add(kind.FileSystem);
                }
            }

            if (found.Count > 0)
            {
                var systems = readableSystems.Distinct().ToList();
                // For example, two readable NTFS partitions give "NTFS (2 partitions)", NTFS plus
                // FAT32 gives "NTFS + FAT32", and three unreadable partitions give "3 Partitions,
                // None Readable".
                layout = readable == 0
                    ? $"{found.Count} Partition{(found.Count == 1 ? "" : "s")}, None Readable"
                    : systems.Count == 1
                        ? $"{systems[0]} ({readable} partition{(readable == 1 ? "" : "s")})"
                        : string.Join(" + ", systems);
                AuditLog.Info("scan", $"{device} is a whole disk with {found.Count} partition(s): {layout}.");
                return found;
            }

            // The remaining probes need a known device length.
            if (reader.Length <= 0)
            {
                return found;
            }

            // Fixed candidate offsets are probed in this order. The first that identifies a
            // readable or encrypted volume is taken and the loop breaks.
            foreach (var at in new long[] { 1048576, 17825792, 135266304, 32256, 32768, 65536, 2097152, 4194304, 8388608, 16777216, 105906176, 273678336 })
            {
                if (at >= reader.Length)
                {
                    continue;
                }

                var kind = ProbeIdentity(new SlicedSectorReader(reader, at, reader.Length - at, $"{device} at {at:N0}"));
                // Skips candidates that are neither readable nor encrypted, and any candidate
                // judged random data, even one marked encrypted.
                if (!kind.Readable && !kind.IsEncrypted || kind.Encryption == EncryptionScheme.RandomData)
                {
                    continue;
                }

                // A declared volume length is used if positive, clipped to what remains of the
                // device; otherwise the rest of the device is used.
                var length = kind.DeclaredLength is { } declared && declared > 0 ? Math.Min(declared, reader.Length - at) : reader.Length - at;
                var slice = new SlicedSectorReader(reader, at, length, $"{device} at {at:N0}");
                found.Add(AddVolume(slice, $"s{at}", "Volume At " + DescribeOffset(at), at, length, kind, true));
                layout = kind.FileSystem + " at " + DescribeOffset(at) + " (no partition table)";
                AuditLog.Info("scan", $"{device} has no usable partition table; a {kind.FileSystem} volume was found at byte {at:N0}.");
                break;
            }

            if (found.Count > 0)
            {
                return found;
            }

            Report("Looking for lost partitions", null, force: true);
            // The hunt starts with an empty list of known partitions. Its progress appears as the
            // search stage with the offset reached.
            var hunted = FastPartitionHunt.Run(reader, reader.Length, Array.Empty<PartitionEntry>(), null,
                new InlineProgress<PartitionSearchProgress>(p => Report($"Looking for lost partitions · {p.Fraction * 100:0}%", null, 0, p.Offset)),
                cancellation, 40000);
            var lostSystems = new List<string>();
            foreach (var lost in hunted)
            {
                // A hunted partition starting at or past the device's end gives no positive length
                // and is skipped.
                var length = Math.Min(lost.LengthBytes, reader.Length - lost.StartOffset);
                if (length <= 0)
                {
                    continue;
                }

                var slice = new SlicedSectorReader(reader, lost.StartOffset, length, $"{device} at {lost.StartOffset:N0}");
                var kind = ProbeIdentity(slice);
                if (!kind.Readable && !kind.IsEncrypted)
                {
                    continue;
                }

                found.Add(AddVolume(slice, $"s{lost.StartOffset}", "Lost " + kind.FileSystem + " Partition At " + DescribeOffset(lost.StartOffset), lost.StartOffset, length, kind, true));
                lostSystems.Add(kind.FileSystem);
            }

            if (found.Count > 0)
            {
                layout = string.Join(" + ", lostSystems.Distinct()) + " (partition table missing)";
                AuditLog.Info("scan", $"{device} has no usable partition table; {found.Count} lost volume(s) found: {layout}.");
            }

            return found;
        }

        // A failure to read the table is logged and treated as a table with no partitions, so the
        // probes that follow still run.
        PartitionTable.Result ReadPartitionTable()
        {
            try
            {
                return PartitionTable.Read(reader);
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("scan", $"The partition table of {device} could not be read: {ex.GetType().Name}: {ex.Message}");
                return new PartitionTable.Result(PartitionScheme.None, Array.Empty<PartitionEntry>(), "The partition table is too damaged to read.");
            }
        }

        (ScannedVolume Volume, IFileSystemReader? Reader) AddVolume(ISectorReader source, string key, string title, long origin, long length, VolumeIdentity identity, bool lost, IFileSystemReader? opened = null)
        {
            // Opens a file-system reader unless one was given. If identification says it is
            // unreadable, or opening fails, the volume is still registered with Readable false.
            // The volume is added to the list and, when it is encrypted and unopened, to covered.
            var fs = opened;
            try
            {
                if (fs is null && identity.Readable)
                {
                    fs = FileSystemReaders.TryOpen(source);
                }
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("scan", $"{source.DevicePath} ({identity.FileSystem}) could not be opened: {ex.GetType().Name}: {ex.Message}");
            }

            var volume = new ScannedVolume
            {
                Key = key,
                Title = title,
                FileSystem = identity.FileSystem,
                Label = identity.Label,
                StartOffset = origin,
                Length = length,
                Readable = fs is not null,
                Detail = identity.Detail,
                Lost = lost,
                Encryption = identity.IsEncrypted ? identity.FileSystem : null
            };
            volumes.Add(volume);
            AddCovered(covered, volume);

            // Only NTFS volumes are checked for a file system from before a format. A find is
            // registered as a second, lost volume and queued in beforeFormat, to be read after the
            // current volume.
            if (fs is not null && fs.Name == "NTFS")
            {
                try
                {
                    var earlier = FileSystemReaders.BeforeFormat(source);
                    if (earlier is not null)
                    {
                        // The key's "-before-format" suffix is what Describe counts as a lost
                        // partition.
                        var formatted = volume with
                        {
                            Key = key + "-before-format",
                            Title = "Lost NTFS Partition (Before Format) At " + DescribeOffset(origin),
                            Label = null,
                            Lost = true,
                            Detail = "The file system this partition had before it was formatted, read from the records the format left."
                        };
                        volumes.Add(formatted);
                        beforeFormat.Add((formatted, earlier));
                        AuditLog.Info("scan", title + " was formatted over an earlier NTFS file system; what survives of it is listed as " + formatted.Title + ".");
                    }
                }
                catch (Exception ex) when (Trying(ex))
                {
                    AuditLog.Warning("scan", $"{source.DevicePath}: the file system before its format could not be read: {ex.GetType().Name}: {ex.Message}");
                }
            }

            return (volume, fs);
        }

        // Reads and then clears the queued before-format volumes, listing existing entries as well
        // as deleted ones.
        void ReadBeforeFormat()
        {
            foreach (var (volume, fs) in beforeFormat)
            {
                ListVolume(volume, fs, true, null);
            }
            beforeFormat.Clear();
        }

        // Enumerates one file system and lists its entries at device offsets. It sorts out
        // recycle-bin entries, metadata and noise and applies the scope and category filters, then
        // updates the volume's counts. When regions is given, each recoverable file's extents are
        // added to it.
        void ListVolume(ScannedVolume volume, IFileSystemReader fs, bool listExisting, List<(long Start, long End)>? regions)
        {
            var origin = volume.StartOffset;
            var count = 0;
            var deleted = 0;
            Report($"Reading {volume.Title} ({volume.FileSystem})", null, 0, origin, null, true);
            var inBin = new List<RecoverableFile>();
            // The reader is told to stop a tenth of the time limit early. A 10-minute limit stops
            // it one minute before the scan's own deadline.
            if (limitAt is { } limit)
            {
                fs.LimitTo(limit - options.TimeLimit!.Value / 10.0);
            }

            try
            {
                // The enumerator gives offsets within the volume, so its progress is shifted by
                // the volume's origin.
                foreach (var entry in fs.Enumerate(NextId, (offset, sample) => OnDirectoryProgress(origin + offset, sample, fs.Fraction, fs.Stage), cancellation, listExisting))
                {
                    WaitIfPaused();
                    var listed = Rebased(entry, origin) with { VolumeKey = volume.Key };
                    // Bin entries are held back and resolved together below, because their
                    // original names and paths come from the bin's own records.
                    if (RecycleBin.IsInBin(listed.OriginalPath))
                    {
                        inBin.Add(listed);
                    }
                    else if (NoiseFilter.IsFileSystemMetadata(entry))
                    {
                        // Metadata is counted and never listed.
                        metadataRecords++;
                    }
                    else
                    {
                        if (NoiseFilter.IsNoise(entry))
                        {
                            listed = AsSystemFile(listed);
                        }

                        if (InScope(listed) && Accepted(listed))
                        {
                            Consider(listed);
                            // The limit is checked after each accepted file, so at least one file
                            // of a volume is listed once reading starts.
                            if (TimeLimitReached())
                            {
                                timeLimited = true;
                                AuditLog.Info("scan", $"Reading {volume.Title} ({volume.FileSystem}) stopped at the time limit after {count:N0} files. A Deep Scan reads the rest.");
                                break;
                            }
                        }
                    }
                }

                // A reader that stopped short of finishing under a time limit marks the result as
                // time limited.
                if (limitAt.HasValue && fs.Fraction is < 0.999)
                {
                    timeLimited = true;
                }
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("scan", $"Reading {volume.Title} ({volume.FileSystem}) stopped at damaged records: {ex.GetType().Name}: {PlainError.For(ex)}. The {count:N0} files listed before them are kept.");
            }

            if (inBin.Count > 0)
            {
                // When the chosen scope is itself inside the recycle bin, every resolved bin file
                // passes the scope test.
                var scopeInBin = pathScope is not null && RecycleBin.IsInBin(pathScope);
                // Resolve reads up to 4096 bytes from the start of each bin entry's data.
                foreach (var resolved in RecycleBin.Resolve(inBin, f => FileContent.ReadHead(reader, f, 4096)))
                {
                    if (NoiseFilter.IsFileSystemMetadata(resolved))
                    {
                        metadataRecords++;
                        continue;
                    }

                    var binned = NoiseFilter.IsNoise(resolved) ? AsSystemFile(resolved) : resolved;
                    if ((scopeInBin || InScope(binned)) && Accepted(binned))
                    {
                        Consider(binned);
                    }
                }
            }

            // Counts deleted records the file-system reader reports as overwritten; they go into
            // the final log line.
            fileSystemOverwritten += fs.Overwritten;
            ReplaceVolume(volume, volume with { FileCount = count, DeletedCount = deleted });
            ReportFiles();

            // Chooses how a listed entry is recorded. It is capped if it claims more than the
            // device holds, marked ZeroedByDrive if its first bytes are all zeros, marked
            // Overwritten if they hold another type's signature, or marked damaged if it is from
            // before a format and does not start like its type.
            void Consider(RecoverableFile file)
            {
                // Resident and compressed data are exempt. A file is oversize when its size
                // exceeds the device, or when it has no extents and its single run ends past the
                // device.
                if (reader.Length > 0 && file.ResidentData is null && file.Compression is null &&
                    (file.SizeInBytes > reader.Length || file.Extents.Count == 0 && file.DataOffset + file.SizeInBytes > reader.Length))
                {
                    oversizeRecords++;
                    var capped = CapToDevice(file, reader.Length);
                    AuditLog.Debug("scan", $"'{file.Name}' claims {file.SizeInBytes:N0} bytes on a {reader.Length:N0}-byte device; listed as a damaged record of {capped.SizeInBytes:N0} bytes.");
                    ListFile(capped);
                    return;
                }

                // Only deleted, non-resident, uncompressed, recoverable files have their first
                // bytes read.
                var grade = !file.Exists && file.ResidentData is null && file.Compression is null && file.IsRecoverable;
                // Past the grading deadline, files are listed unread and counted, so that a
                // time-limited scan spends its time on listing.
                if (grade && gradeUntil is { } until && DateTime.UtcNow >= until)
                {
                    grade = false;
                    ungraded++;
                }

                var head = grade ? ReadHead(file) : null;
                if (head is not null && IsAllZeros(head))
                {
                    erasedClusters++;
                    AuditLog.Debug("scan", "'" + file.Name + "' reads back as zeros; the drive has erased it. Listed, with no chance of recovery.");
                    ListFile(file with
                    {
                        Condition = FileCondition.ZeroedByDrive,
                        Confidence = RecoveryConfidence.None,
                        ConfidenceReasons = ["Its record survives, but its first clusters read back as nothing but zeros: the drive has erased them (TRIM). No software can read them again; what would be written out is zeros.", .. file.ConfidenceReasons]
                    });
                    return;
                }

                if (head is not null && StartsAsAnotherType(file, head))
                {
                    reusedClusters++;
                    AuditLog.Debug("scan", $"'{file.Name}' no longer starts like a {file.Extension.ToUpperInvariant()}; its first clusters were reused. Listed as overwritten.");
                    ListFile(file with
                    {
                        Condition = FileCondition.Overwritten,
                        Confidence = RecoveryConfidence.None,
                        ConfidenceReasons = ["Its record survives, but its first clusters now hold another kind of file, not " + file.Extension.ToUpperInvariant() + " data: they were given to another file after this one was deleted. What would be written out is that other file's data.", .. file.ConfidenceReasons]
                    });
                    return;
                }

                // Only files whose first confidence reason is exactly this sentence are tested.
                if (head is not null &&
                    file.ConfidenceReasons.FirstOrDefault() == "From the file system this volume had before it was formatted: its record survived the format, which wrote a new, empty file system over the start of the old one." &&
                    RecordStartDoesNotMatchType(file, head))
                {
                    preFormatDamaged++;
                    AuditLog.Debug("scan", $"'{file.Name}', from before the format, does not start like a {file.Extension.ToUpperInvariant()}. Listed as damaged.");
                    ListFile(file with
                    {
                        IsDamaged = true,
                        Confidence = RecoveryConfidence.Partial,
                        ConfidenceReasons = ["Its record survives the format, but its first clusters do not hold " + file.Extension.ToUpperInvariant() + " data: the file is damaged. A repair may bring part of it back; what is saved is what the record points to.", .. file.ConfidenceReasons]
                    });
                    return;
                }

                ListFile(file);
            }

            // Adds a file to the results. With in-place repair, a recoverable file's span is
            // recorded for fragment checks and, if FileVerifier covers its type, it is marked
            // AwaitingCheck and queued for the checker. It also updates the volume's counts and
            // progress.
            void ListFile(RecoverableFile file)
            {
                if (!file.IsRecoverable)
                {
                    AddFile(file);
                }
                else if (inPlace)
                {
                    AddListedSpan(file);
                    var check = FileVerifier.Covers(file.Extension);
                    if (check)
                    {
                        // Marked before AddFile, so the listed entry already shows it is waiting
                        // to be checked.
                        file = file with { AwaitingCheck = true };
                    }
                    AddFile(file);
                    if (check)
                    {
                        // Counted and queued only after AddFile has placed the file in indexOf,
                        // because the checker looks it up there.
                        Interlocked.Increment(ref toCheckCount);
                        checkQueue.Enqueue(file.Id);
                    }
                }
                else
                {
                    AddFile(file);
                }

                if (regions is not null && file.IsRecoverable)
                {
                    AddCovered(regions, file);
                }

                count++;
                if (!file.Exists)
                {
                    deleted++;
                }

                Report("Found " + file.Name, null, 0, file.DataOffset);
            }
        }

        // A file passes when its category is wanted and, if only common types are asked for, it is
        // deleted, is a common type, or is in the Other category while categories were chosen
        // explicitly.
        bool Accepted(RecoverableFile file)
            => Wanted(file) && (!commonTypesOnly || !file.Exists || FileTypes.IsCommon(file) || file.Category == FileCategory.Other && wanted is not null);

        // Matches the path itself or anything beneath it, ignoring case and outer backslashes. A
        // scope of "Photos" accepts "Photos" and "Photos\Trip\a.jpg" but not "PhotosOld\a.jpg".
        bool InScope(RecoverableFile file)
        {
            if (string.IsNullOrEmpty(pathScope))
            {
                return true;
            }

            var scope = pathScope.Trim('\\');
            var path = (file.OriginalPath ?? "").Trim('\\');
            return path.Equals(scope, StringComparison.OrdinalIgnoreCase) || path.StartsWith(scope + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // Called when the sweep sees a possible volume start. It identifies a volume there,
        // repairing it from a backup boot sector or an MFT record when it can, registers it and
        // lists its files. It returns the volume's range only for an encrypted volume that cannot
        // be opened, so the carver treats it as claimed.
        IReadOnlyCollection<(long Start, long End)>? OnVolumeSignature(long offset)
        {
            // triedStarts.Add fails for an offset already tried, so each start is looked at only
            // once.
            if (signaturesOnly || offset <= 0 || !triedStarts.Add(offset))
            {
                return null;
            }

            var host = volumes.FirstOrDefault(v => offset >= v.StartOffset && offset < EndOf(v));
            // A start inside a readable or encrypted volume belongs to that volume.
            if (host is not null && (host.Readable || host.IsEncrypted))
            {
                return null;
            }

            if (reader.Length > 0 && offset >= reader.Length)
            {
                return null;
            }

            var length = (reader.Length > 0 ? reader.Length : deepEnd) - offset;
            ISectorReader source = new SlicedSectorReader(reader, offset, length, $"{device} at {offset:N0}");
            var identity = ProbeIdentity(source);
            var start = offset;
            // A damaged NTFS start may be a backup boot sector at a volume's end, from which the
            // volume's real start is worked out.
            if (identity.FileSystem == "NTFS (Damaged)" && FromBackupBoot(offset, host) is { } backup)
            {
                (source, identity, start, length) = backup;
            }
            // An unrecognised start may be an MFT record, from which NtfsBootRebuild can place the
            // volume and rebuild its boot sector.
            if (identity.FileSystem == VolumeIdentity.Unrecognised.FileSystem && FromMftRecord(offset, host) is { } placed)
            {
                (source, identity, start, length) = placed;
            }

            if (identity.FileSystem == VolumeIdentity.Unrecognised.FileSystem ||
                identity.FileSystem.EndsWith("(Damaged)", StringComparison.Ordinal) ||
                identity.Encryption == EncryptionScheme.RandomData)
            {
                return null;
            }

            // A declared length, clipped to what is available, becomes the volume's length;
            // without one the length is 0. For example, a 200 MB declaration with 150 MB left
            // gives 150 MB.
            var declaredLength = identity.DeclaredLength is { } declared && declared > 0 ? Math.Min(declared, length) : 0;
            // Only a plain slice is re-cut to the declared length. Overlay sources from the backup
            // or MFT paths keep the slice they were built with.
            if (declaredLength > 0 && source is SlicedSectorReader)
            {
                source = new SlicedSectorReader(reader, start, declaredLength, $"{device} at {start:N0}");
            }

            // A volume found at the exact start of an unreadable volume replaces it, keeping its
            // key and title.
            var same = host is not null && start == host.StartOffset;
            if (same)
            {
                volumes.Remove(host!);
            }

            var title = same ? host!.Title : "Lost Partition At " + DescribeOffset(start);
            var (volume, fs) = AddVolume(source, same ? host!.Key : $"lost{start:X}", title, start, declaredLength, identity, !same || host!.Lost);
            AuditLog.Info("scan", same
                ? $"{identity.FileSystem} file system of {host!.Title} at byte {start:N0} of {device} read after all, by the Deep Scan."
                : $"{identity.FileSystem} volume found at byte {start:N0} of {device}, outside every readable partition.");
            ReportFiles();
            // An encrypted volume with a known length returns its range to be claimed; anything
            // else that could not be opened returns null.
            if (fs is null)
            {
                if (!volume.IsEncrypted || volume.Length <= 0)
                {
                    return null;
                }

                return [(volume.StartOffset, volume.End)];
            }

            // Lists the new volume's existing and deleted files, then any file system from before
            // a format that AddVolume queued.
            ListVolume(volume, fs, true, null);
            ReadBeforeFormat();
            return null;
        }

        (ISectorReader Source, VolumeIdentity Identity, long Start, long Length)? FromBackupBoot(long backupOffset, ScannedVolume? host)
        {
            // Treats the sector at the given offset as a boot sector, reading the sector size at
            // byte 11 and the sector count at byte 40. Only the four sector sizes listed are
            // accepted.
            var boot = reader.Read(backupOffset, 512);
            if (boot.Length < 512)
            {
                return null;
            }

            var sectors = BitConverter.ToInt64(boot, 40);
            int sectorSize = BitConverter.ToUInt16(boot, 11);
            if (sectors <= 0 || sectorSize is not (512 or 1024 or 2048 or 4096))
            {
                return null;
            }

            // The volume's start is the backup offset minus its sector count times sector size.
            // With 1,000 sectors of 512 bytes and a backup at 612,000, the start is 100,000 and
            // the length is 512,512, which includes the backup sector.
            var start = backupOffset - sectors * sectorSize;
            // A start before the device's beginning, or inside any other volume, is rejected.
            if (start < 0 || volumes.Any(v => v != host && start >= v.StartOffset && start < EndOf(v)))
            {
                return null;
            }

            var length = sectors * sectorSize + sectorSize;
            // The backup sector is laid over the slice, so the volume is opened with it in place
            // of the lost primary.
            var source = new OverlaySectorReader(new SlicedSectorReader(reader, start, length, $"{device} at {start:N0}"), boot, $"{device} at {start:N0} (backup boot sector)");
            var identity = ProbeIdentity(source);
            if (!identity.Readable)
            {
                return null;
            }

            AuditLog.Info("scan", $"An NTFS volume at byte {start:N0} was opened from the backup copy of its boot sector.");
            return (source, identity with { Detail = identity.Detail + " · opened from its backup boot sector" }, start, length);
        }

        (ISectorReader Source, VolumeIdentity Identity, long Start, long Length)? FromMftRecord(long recordOffset, ScannedVolume? host)
        {
            RebuiltNtfsBoot? rebuilt;
            try
            {
                // NtfsBootRebuild works out the volume's placement and boot sector from the
                // record; a failure here is logged and ends this attempt.
                rebuilt = NtfsBootRebuild.FromMftRecord(reader, recordOffset);
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("scan", $"The MFT at byte {recordOffset:N0} of {device} could not be read: {ex.GetType().Name}: {ex.Message}");
                return null;
            }

            if (rebuilt is null)
            {
                return null;
            }

            var start = rebuilt.Start;
            // The placement is rejected if it is not positive, equals the record's own offset, was
            // tried before, or falls inside another volume.
            if (start <= 0 || start == recordOffset || !triedStarts.Add(start) ||
                volumes.Any(v => v != host && start >= v.StartOffset && start < EndOf(v)))
            {
                return null;
            }

            var how = rebuilt.FromBackup ? "backup boot sector" : "boot sector rebuilt from its MFT";
            var source = new OverlaySectorReader(new SlicedSectorReader(reader, start, rebuilt.Length, $"{device} at {start:N0}"), rebuilt.Boot, $"{device} at {start:N0} ({how})");
            var identity = ProbeIdentity(source);
            if (!identity.Readable)
            {
                return null;
            }

            var checks = string.Join(" and ", rebuilt.Checks);
            AuditLog.Info("scan", $"An NTFS volume at byte {start:N0} of {device} was placed from its MFT at byte {recordOffset:N0} " +
                $"({rebuilt.ClusterSize:N0}-byte clusters, confirmed by {checks}) and opened with its {how}.");
            return (source, identity with
            {
                Detail = identity.Detail + (rebuilt.FromBackup ? " · opened from its backup boot sector" : " · boot sector lost; placed from its MFT, confirmed by " + checks)
            }, start, rebuilt.Length);
        }

        // Gives the MFT runs sighted outside readable volumes to NtfsMftRecords.Place. Each placed
        // volume is rebuilt from its MFT map, registered and listed. Signature finds are passed to
        // Place as type evidence.
        void PlaceMftRuns(IReadOnlyList<MftRun> runs)
        {
            var outside = runs.Where(r => !volumes.Any(v => v.Readable && r.FirstOffset >= v.StartOffset && r.FirstOffset < EndOf(v))).ToList();
            if (outside.Count == 0)
            {
                return;
            }

            Report($"Rebuilding NTFS volumes from {outside.Sum(r => r.Count):N0} MFT records", null, force: true);
            IReadOnlyList<PlacedMft> placed;
            try
            {
                placed = NtfsMftRecords.Place(reader, outside,
                    Snapshot().Where(f => f.Method == DiscoveryMethod.Signature).Select(f => (f.DataOffset, f.Extension)),
                    cancellation);
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("scan", $"The MFT records found on {device} could not be placed: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            // Records found but not assigned to any placement are only logged; their files remain
            // for the carver.
            var unplaced = outside.Sum(r => r.Count) - placed.Sum(p => p.RecordsFound);
            foreach (var mft in placed)
            {
                var start = mft.Start;
                var host = volumes.FirstOrDefault(v => start >= v.StartOffset && start < EndOf(v));
                // Placements inside readable or encrypted volumes, or at starts already tried, are
                // skipped.
                if (host is not null && (host.Readable || host.IsEncrypted))
                {
                    continue;
                }
                if (!triedStarts.Add(start))
                {
                    continue;
                }

                var slice = new SlicedSectorReader(reader, start, (reader.Length > 0 ? reader.Length : deepEnd) - start, $"{device} at {start:N0}");
                var ntfs = NtfsVolume.FromMftMap(slice, mft.BytesPerSector, mft.ClusterSize, mft.RecordSize, mft.MftExtents);
                if (ntfs is null)
                {
                    continue;
                }

                // The identity is built here, since no boot sector survives to probe.
                var identity = new VolumeIdentity
                {
                    FileSystem = "NTFS",
                    Readable = true,
                    Detail = $"Rebuilt from {mft.RecordsFound:N0} MFT records found by the Deep Scan: its boot sector and the MFT's first records are gone. " +
                             $"Placed where {mft.Matched} of {mft.Checked} files checked start as their type; {mft.ClusterSize:N0}-byte clusters; size estimated. " +
                             "The folder tree is partial: folders whose records are lost are shown as lost folders."
                };
                var same = host is not null && start == host.StartOffset;
                if (same)
                {
                    volumes.Remove(host!);
                }

                var (volume, fs) = AddVolume(slice, same ? host!.Key : $"mft{start:X}",
                    same ? host!.Title : "Lost NTFS Partition (Rebuilt From MFT Records) At " + DescribeOffset(start),
                    start, mft.EstimatedLength, identity, !same || host!.Lost, FileSystemReaders.Ntfs(ntfs));
                AuditLog.Info("scan", $"An NTFS volume at byte {start:N0} of {device} was rebuilt from {mft.RecordsFound:N0} MFT records " +
                    $"({mft.ClusterSize:N0}-byte clusters; {mft.Matched} of {mft.Checked} files checked start as their type there).");
                ReportFiles();
                if (fs is not null)
                {
                    ListVolume(volume, fs, true, null);
                }
            }

            if (unplaced > 0)
            {
                AuditLog.Info("scan", $"{unplaced:N0} MFT records found on {device} could not be placed on a volume beyond doubt; their files are found by content.");
            }
        }

        // Swaps a volume record in place. When the old record is no longer in the list, nothing
        // changes.
        void ReplaceVolume(ScannedVolume old, ScannedVolume replacement)
        {
            var at = volumes.IndexOf(old);
            if (at >= 0)
            {
                volumes[at] = replacement;
            }
        }

        // Every addition to the results passes through here. It grades the file by coverage,
        // records its index and listed key under the lock, and queues it for the next progress
        // report.
        void AddFile(RecoverableFile file)
        {
            if (coverage is not null)
            {
                file = GradeByCoverage(file, coverage);
            }

            lock (filesGate)
            {
                indexOf[file.Id] = files.Count;
                files.Add(file);
                if (ResultFolders.ListedKey(file) is { } listedKey)
                {
                    listedStarts.Add(listedKey);
                }
            }

            // pending is not locked, so it is used from the scanning thread; the checker sends its
            // results through updated.
            pending.Add(file);
        }

        bool WasReconstructedAt(long offset)
        {
            lock (filesGate)
            {
                return reconstructedAt.Contains(offset);
            }
        }

        // At most one checker task runs. A second call while it exists does nothing.
        void StartOnDriveChecks()
        {
            if (checker is not null)
            {
                return;
            }

            checker = Task.Run(RunChecks, cancellation);
        }

        // The checker loop. It first takes a deferred check the sweep has passed, then a queued
        // Id. A queued file whose data lies beyond the sweep is deferred. Each result replaces the
        // listed entry, and a repair marks finds by content at the same offset for removal. It
        // ends when both queues are empty and noMoreToCheck is set.
        void RunChecks()
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                var id = -1;
                var fromWait = false;
                lock (waitGate)
                {
                    // A deferred file is released once the sweep reaches its data end, or at once
                    // when deferral has been switched off.
                    if (waitingForSweep.TryPeek(out var waitingId, out var waitEnd) &&
                        (waitEnd <= Volatile.Read(ref sweptTo) || !Volatile.Read(ref sweepAhead)))
                    {
                        waitingForSweep.Dequeue();
                        id = waitingId;
                        fromWait = true;
                    }
                }

                if (!fromWait && !checkQueue.TryDequeue(out id))
                {
                    bool waiting;
                    lock (waitGate)
                    {
                        waiting = waitingForSweep.Count > 0;
                    }

                    if (!waiting && Volatile.Read(ref noMoreToCheck))
                    {
                        return;
                    }

                    // Polls every 2 ms while checks wait on the sweep, and every 20 ms otherwise.
                    Thread.Sleep(waiting ? 2 : 20);
                    continue;
                }

                options.Pause?.WaitWhilePaused(cancellation);
                RecoverableFile file;
                lock (filesGate)
                {
                    // The file may have been removed or moved since it was queued; a stale Id is
                    // dropped.
                    if (!indexOf.TryGetValue(id, out var at) || at >= files.Count || files[at].Id != id)
                    {
                        continue;
                    }
                    file = files[at];
                }

                // Only files taken from the ordinary queue can be deferred, so a released file is
                // never deferred twice.
                if (!fromWait && Volatile.Read(ref sweepAhead) && FileVerifier.Covers(file.Extension))
                {
                    var dataEnd = DataEndOf(file);
                    // Files ending past deepEnd are checked at once, since the sweep would never
                    // reach them.
                    if (dataEnd > Volatile.Read(ref sweptTo) && dataEnd <= deepEnd)
                    {
                        lock (waitGate)
                        {
                            waitingForSweep.Enqueue(id, dataEnd);
                        }
                        continue;
                    }
                }

                RecoverableFile result;
                try
                {
                    var cache = Volatile.Read(ref sweepCache);
                    // Reads go to the sweep's cache first, falling back to the device.
                    ISectorReader via = cache is null ? reader : new CacheFirstReader(cache, reader);
                    result = CheckOnDrive(file with { AwaitingCheck = false }, via);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    AuditLog.Warning("scan", $"'{file.Name}' could not be checked: {ex.GetType().Name}: {ex.Message}");
                    result = file with { AwaitingCheck = false };
                }

                lock (filesGate)
                {
                    // The entry is replaced only if it is still at its indexed position. The
                    // result always goes into updated for the listener.
                    if (indexOf.TryGetValue(id, out var at) && at < files.Count && files[at].Id == id)
                    {
                        files[at] = result;
                    }
                    updated.Add(result);
                    // A repaired file claims its offset, so any finds by content already listed
                    // there are marked for removal and counted as the same file.
                    if (result.RepairNote is not null)
                    {
                        reconstructedAt.Add(result.DataOffset);
                        foreach (var same in files.Where(f => f.Method == DiscoveryMethod.Signature && f.DataOffset == result.DataOffset))
                        {
                            if (toRemove.Add(same.Id))
                            {
                                removedIds.Add(same.Id);
                                Interlocked.Increment(ref sameFilesFound);
                            }
                        }
                    }
                }

                Interlocked.Increment(ref checkedCount);
                Volatile.Write(ref lastCheckDone, Environment.TickCount64);
            }
        }

        // Advances sweptTo. It then holds the sweep while the earliest deferred check lies more
        // than a fixed byte margin behind, so those checks run while their data is still cached.
        // It stops holding once a second passes with no check finished, or once the checker has
        // completed.
        void OnSweepPassed(long passed)
        {
            if (passed > Volatile.Read(ref sweptTo))
            {
                Volatile.Write(ref sweptTo, passed);
            }

            // The sweep waits a little for the checks of files it has already passed, so that
            // they are judged while their data is still in the cache.
            while (checker is not null && !checker.IsCompleted)
            {
                long nextWaiting;
                lock (waitGate)
                {
                    nextWaiting = waitingForSweep.TryPeek(out _, out var waitEnd) ? waitEnd : long.MaxValue;
                }

                if (nextWaiting >= passed - 100663296L)
                {
                    return;
                }

                if (Environment.TickCount64 - Volatile.Read(ref lastCheckDone) > 1000)
                {
                    return;
                }

                cancellation.ThrowIfCancellationRequested();
                Thread.Sleep(1);
            }
        }

        // Stops deferral and drops the sweep cache, then waits for the checker to drain, reporting
        // progress every 100 ms. A cancelled or faulted checker is rethrown or logged, and the
        // counts are reported.
        void FinishOnDriveChecks(string stage)
        {
            Volatile.Write(ref sweepAhead, false);
            Volatile.Write(ref sweepCache, null);
            if (checker is null)
            {
                return;
            }

            Volatile.Write(ref noMoreToCheck, true);
            while (!checker.IsCompleted)
            {
                var done = Volatile.Read(ref checkedCount);
                // At least 1, so the progress fraction never divides by zero.
                var total = Math.Max(1, Volatile.Read(ref toCheckCount));
                Report($"{stage} · {done:N0} of {total:N0}", mode != ScanMode.Deep ? (double)done / total : null);
                Thread.Sleep(100);
            }

            var ran = checker;
            checker = null;
            // A checker ended by cancellation raises the scan's own cancellation here.
            if (ran.IsCanceled)
            {
                cancellation.ThrowIfCancellationRequested();
            }

            if (ran.IsFaulted && ran.Exception?.InnerException is { } error)
            {
                if (error is OperationCanceledException stopped)
                {
                    throw stopped;
                }

                AuditLog.Warning("scan", "The checks of the drive's files ended early: " + error.Message);
            }

            AuditLog.Info("scan", $"{checkedCount:N0} of the drive's files checked where they lie: {damagedCount:N0} damaged, {rebuiltCount:N0} of them repaired in place.");
            Report(damagedCount == 0
                    ? $"{checkedCount:N0} files checked · all open whole"
                    : $"{checkedCount:N0} files checked · {damagedCount:N0} damaged · {rebuiltCount:N0} repaired",
                mode != ScanMode.Deep ? 1 : null, force: true);
        }

        // Verifies a file where it lies. An intact file gains a reason and may become a reference.
        // A damaged or truncated one is marked Partial and, with media repair on, repaired in
        // place. Other outcomes leave the file unchanged.
        RecoverableFile CheckOnDrive(RecoverableFile file, ISectorReader via)
        {
            if (!FileVerifier.Covers(file.Extension))
            {
                return file;
            }

            var verification = FileVerifier.CheckOnDrive(via, file, cancellation);
            if (verification.Outcome == VerifyOutcome.Intact)
            {
                var whole = file with { ConfidenceReasons = ["Checked on the drive: " + verification.Detail, .. file.ConfidenceReasons] };
                if (MediaRepairer.IsReference(whole))
                {
                    AddReference(whole);
                }
                return whole;
            }

            if (verification.Outcome is not (VerifyOutcome.Damaged or VerifyOutcome.Truncated))
            {
                return file;
            }

            Interlocked.Increment(ref damagedCount);
            var damaged = file with
            {
                IsDamaged = true,
                Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons = ["Checked on the drive: " + verification.Detail, .. file.ConfidenceReasons]
            };
            if (!options.RepairMedia || !MediaRepairer.Considers(damaged))
            {
                return damaged;
            }

            var repaired = MediaRepairer.RepairInPlace(via, damaged, References(), NextId, cancellation, settingsPool);
            if (repaired is not null)
            {
                Interlocked.Increment(ref rebuiltCount);
                AuditLog.Info("repair", $"'{file.Name}' was damaged and is repaired in place: {repaired.RepairNote}.");
                return repaired;
            }

            // A file-system video that could not be repaired is remembered with the pool's current
            // size, for RebuildLostStarts to retry.
            if (damaged.Category == FileCategory.Video && damaged.Method == DiscoveryMethod.FileSystemRecord)
            {
                startLost[damaged.Id] = settingsPool.Count;
            }

            return damaged;
        }

        // Retries failed file-system videos, using reference settings plus those pooled since they
        // failed. Only videos recorded with fewer settings than the pool now holds are retried:
        // one recorded at 3 with a pool of 5 is retried.
        void RebuildLostStarts()
        {
            var ids = startLost.Where(kv => settingsPool.Count > kv.Value).Select(kv => kv.Key).ToList();
            startLost.Clear();
            if (ids.Count == 0)
            {
                return;
            }

            var settings = MediaRepairer.SettingsOf(reader, References());
            settings.AddRange(settingsPool.Snapshot());
            var tried = 0;
            var rebuiltStarts = 0;
            foreach (var id in ids)
            {
                cancellation.ThrowIfCancellationRequested();
                options.Pause?.WaitWhilePaused(cancellation);
                tried++;
                Report($"Rebuilding videos whose start was lost · {tried:N0} of {ids.Count:N0}", mode != ScanMode.Deep ? (double)tried / ids.Count : null);

                RecoverableFile file;
                lock (filesGate)
                {
                    if (!indexOf.TryGetValue(id, out var at) || at >= files.Count || files[at].Id != id)
                    {
                        continue;
                    }
                    file = files[at];
                }

                // Videos no longer damaged, or already repaired, are skipped.
                if (!file.IsDamaged || file.RepairNote is not null)
                {
                    continue;
                }

                RecoverableFile? whole;
                try
                {
                    whole = MediaRepairer.RebuildStartInPlace(reader, file, settings, NextId, cancellation);
                }
                catch (Exception ex) when (Trying(ex))
                {
                    AuditLog.Warning("repair", $"'{file.Name}' could not be rebuilt: {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                if (whole is null)
                {
                    continue;
                }

                rebuiltStarts++;
                Interlocked.Increment(ref rebuiltCount);
                lock (filesGate)
                {
                    if (indexOf.TryGetValue(id, out var at) && at < files.Count && files[at].Id == id)
                    {
                        files[at] = whole;
                    }
                    updated.Add(whole);
                }
            }

            AuditLog.Info("repair", $"{rebuiltStarts:N0} of {ids.Count:N0} videos whose start was lost rebuilt on a second try, with {settingsPool.Count:N0} settings found inside other files.");
            Report($"{rebuiltStarts:N0} of {ids.Count:N0} videos whose start was lost rebuilt", mode != ScanMode.Deep ? 1 : null, force: true);
        }

        // Tries an in-place repair of a find by content when media repair is on. An unrepaired
        // file may still become a reference. A repaired video's original is kept in foundBroken
        // for the later rebuild step.
        RecoverableFile RepairFoundInPlace(RecoverableFile file)
        {
            if (!options.RepairMedia || !MediaRepairer.Considers(file))
            {
                return file;
            }

            RecoverableFile? repaired;
            try
            {
                repaired = MediaRepairer.RepairInPlace(reader, file, References(), NextId, cancellation, settingsPool);
            }
            catch (Exception ex) when (Trying(ex))
            {
                AuditLog.Warning("repair", $"'{file.Name}' could not be repaired: {ex.GetType().Name}: {ex.Message}");
                return file;
            }

            if (repaired is null)
            {
                if (MediaRepairer.IsReference(file))
                {
                    AddReference(file);
                }
                return file;
            }

            if (VideoRepair.Applies(file))
            {
                foundBroken[file.Id] = file;
            }

            return repaired;
        }

        // Keeps references in descending size order, capped at 24. Adding 600 to sizes [900, 500,
        // 100] inserts it before 500; a 25th entry drops the smallest.
        void AddReference(RecoverableFile video)
        {
            lock (references)
            {
                var at = references.FindIndex(r => r.SizeInBytes < video.SizeInBytes);
                references.Insert(at < 0 ? references.Count : at, video);
                if (references.Count > 24)
                {
                    references.RemoveAt(references.Count - 1);
                }
            }
        }

        // Returns a copy, so repairers can use it without holding the lock.
        List<RecoverableFile> References()
        {
            lock (references)
            {
                return references.ToList();
            }
        }

        // Records the on-disk spans of a listed file for fragment checks: every non-hole,
        // non-literal extent, or else its single run. Resident and compressed files claim no span.
        void AddListedSpan(RecoverableFile file)
        {
            if (file.ResidentData is not null || file.Compression is not null)
            {
                return;
            }

            if (file.Extents.Count > 0)
            {
                foreach (var extent in file.Extents)
                {
                    if (!extent.IsHole && !extent.IsLiteral && extent.Length > 0)
                    {
                        listedSpans.Add((extent.Offset, extent.Offset + extent.Length));
                    }
                }
            }
            else if (file.SizeInBytes > 0 && file.DataOffset > 0)
            {
                listedSpans.Add((file.DataOffset, file.DataOffset + file.SizeInBytes));
            }

            listedSorted = false;
        }

        // Only a Partial find is judged, by whether its start falls inside a listed span.
        bool InsideListedFile(RecoverableFile carved)
            => carved.Confidence == RecoveryConfidence.Partial && InListedSpan(carved.DataOffset);

        RecoverableFile AsFragment(RecoverableFile piece)
        {
            Interlocked.Increment(ref fragments);
            return piece with
            {
                Condition = FileCondition.Fragment,
                Confidence = RecoveryConfidence.Partial,
                ConfidenceReasons = ["Broken, and found by its content inside a file already listed: a piece of that file, or what is left of an older one whose space it now uses. Listed as a fragment and not ticked; expect only part of a file.", .. piece.ConfidenceReasons]
            };
        }

        // Sorts and merges the spans when they have changed, then binary-searches for the offset.
        // (0, 10), (5, 20) and (30, 40) merge to (0, 20) and (30, 40). Ends are exclusive, so
        // offset 20 is outside and offset 35 is inside.
        bool InListedSpan(long offset)
        {
            if (listedSpans.Count == 0)
            {
                return false;
            }

            if (!listedSorted)
            {
                listedSpans.Sort((a, b) => a.Start.CompareTo(b.Start));
                var merged = new List<(long Start, long End)>(listedSpans.Count);
                foreach (var span in listedSpans)
                {
                    if (merged.Count > 0 && span.Start <= merged[merged.Count - 1].End)
                    {
                        var last = merged[merged.Count - 1];
                        merged[merged.Count - 1] = (last.Start, Math.Max(last.End, span.End));
                    }
                    else
                    {
                        merged.Add(span);
                    }
                }

                listedSpans.Clear();
                listedSpans.AddRange(merged);
                listedSorted = true;
            }

            var low = 0;
            var high = listedSpans.Count - 1;
            while (low <= high)
            {
                var mid = (low + high) / 2;
                if (listedSpans[mid].End <= offset)
                {
                    low = mid + 1;
                }
                else if (listedSpans[mid].Start > offset)
                {
                    high = mid - 1;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        // Thread-safe Id source shared by every producer of files.
        int NextId() => Interlocked.Increment(ref _nextId);

        // A copy taken under the lock, for code that enumerates files while the checker may change
        // them.
        List<RecoverableFile> Snapshot()
        {
            lock (filesGate)
            {
                return files.ToList();
            }
        }

        bool Wanted(RecoverableFile file) => wanted is null || wanted.Contains(file.Category);

        // Reads the larger of 4096 bytes and the longest signature header, capped at the file's
        // size, from its first non-hole extent, or from DataOffset when there is none. Read
        // failures and empty reads give null, which skips grading.
        byte[]? ReadHead(RecoverableFile file)
        {
            if (file.SizeInBytes <= 0)
            {
                return null;
            }

            var first = file.Extents.FirstOrDefault(e => !e.IsHole);
            var start = first.Length > 0 ? first.Offset : file.DataOffset;
            if (start <= 0)
            {
                return null;
            }

            var length = (int)Math.Min(Math.Max(4096, SignatureCatalog.LongestHeader), file.SizeInBytes);
            try
            {
                var head = reader.Read(start, length);
                return head.Length != 0 ? head : null;
            }
            catch
            {
                return null;
            }
        }

        // Carried time plus active time minus pauses: 10 minutes carried, 5 active and 1 paused
        // give 14 minutes.
        TimeSpan Elapsed() => carried + active.Elapsed - pausedFor;

        // Offers the files in scope that have not been tried to MediaRepairer.RepairAll. Ids it
        // finishes are remembered. Each new file is added unless one with the same name and size
        // is already listed, and cancellation is raised afterwards so partial additions are kept.
        void RepairFound(Func<RecoverableFile, bool> scope, CancellationToken token, string stage, double? fraction = null)
        {
            var candidates = files.Where(f => scope(f) && !repairTried.Contains(f.Id)).Select(f => f.Id).ToHashSet();
            if (candidates.Count == 0)
            {
                return;
            }

            var finishedIds = new HashSet<int>();
            var repaired = Guard("Reconstructing damaged photos and videos", () => MediaRepairer.RepairAll(reader, files, NextId,
                (done, total) => Report($"{stage} · {done:N0} of {total:N0}", fraction, 0, 0, null, done == 1),
                token, Relabel, f => candidates.Contains(f.Id), finishedIds, null, null));
            repairTried.UnionWith(finishedIds);
            var added = 0;
            foreach (var file in repaired)
            {
                if (files.Any(f => f.Name == file.Name && f.SizeInBytes == file.SizeInBytes))
                {
                    continue;
                }

                repairTried.Add(file.Id);
                repairedAt.Add(file.DataOffset);
                files.Add(file);
                pending.Add(file);
                added++;
            }

            if (added > 0)
            {
                Report($"Reconstructed {added:N0} damaged photo{(added == 1 ? "" : "s")} and video{(added == 1 ? "" : "s")}", fraction, force: true);
            }

            token.ThrowIfCancellationRequested();
        }

        // Callback from RepairAll that replaces a file with its relabelled form and marks it
        // tried.
        void Relabel(RecoverableFile found, RecoverableFile relabelled)
        {
            var at = files.FindIndex(f => f.Id == found.Id);
            if (at >= 0)
            {
                files[at] = relabelled;
            }
            repairTried.Add(relabelled.Id);
        }

        // Lets PhotoPreviews upgrade photos from a snapshot. Each upgraded photo replaces its
        // entry under the lock and is marked tried.
        void PreviewRepair(CancellationToken token, string stage, double? fraction)
        {
            List<RecoverableFile> now;
            lock (filesGate)
            {
                now = files.ToList();
            }

            var upgraded = Guard(stage, () => PhotoPreviews.Upgrade(reader, now, NextId,
                (done, total) => Report($"{stage} · {done:N0} of {total:N0}", fraction, 0, 0, null, done == 1), token));
            if (upgraded.Count == 0)
            {
                return;
            }

            lock (filesGate)
            {
                foreach (var (was, better) in upgraded)
                {
                    var at = files.FindIndex(f => f.Id == was.Id);
                    if (at >= 0)
                    {
                        files[at] = better;
                        repairTried.Add(better.Id);
                    }
                }
            }

            Report($"Rebuilt {upgraded.Count:N0} photo{(upgraded.Count == 1 ? "" : "s")} from {(upgraded.Count == 1 ? "its" : "their")} own camera preview", fraction, force: true);
        }

        // Runs FileRepairers over files not yet tried and not marked for removal. Repaired files
        // are added through AddRepaired as they are made. The run pauses with the scan only when
        // pausable is set.
        void FileRepair(CancellationToken token, string stage, double? fraction, bool pausable)
        {
            HashSet<int> leaving;
            lock (filesGate)
            {
                leaving = [.. toRemove];
            }

            var repaired = Guard("Repairing damaged files", () => FileRepairers.RepairAll(reader, Snapshot(), NextId,
                (done, total) => Report($"{stage} · {done:N0} of {total:N0}", fraction, 0, 0, null, done == 1),
                token, f => !fileRepairTried.Contains(f.Id) && !leaving.Contains(f.Id), fileRepairTried, AddRepaired,
                pausable ? WaitIfPaused : null));
            if (repaired.Count > 0)
            {
                Report($"Repaired {repaired.Count:N0} damaged file{(repaired.Count == 1 ? "" : "s")}", fraction, force: true);
            }

            token.ThrowIfCancellationRequested();
        }

        void AddRepaired(RecoverableFile repaired)
        {
            AddFile(repaired);
            fileRepairTried.Add(repaired.Id);
        }

        // Grows by 30 seconds per full 50,000 files, at most 300: 120,000 files add 60 seconds,
        // because each checkpoint saves the whole list.
        TimeSpan CheckpointInterval()
            => options.CheckpointInterval + TimeSpan.FromSeconds(Math.Min(300, files.Count / 50000 * 30));

        // Reports directory reading. Under a time limit, the fraction is the share of the limit
        // used: 4 minutes left of 10 gives 0.6.
        void OnDirectoryProgress(long offset, byte[] sample, double? fraction = null, string? stage = null)
        {
            WaitIfPaused();
            var shown = stage ?? (fraction is null
                ? "Reading directory records"
                : "Reading the recorder disk in blocks across all of it · recordings are listed as each block is read");
            if (limitAt is { } limit)
            {
                var used = 1 - Math.Max(0, (limit - DateTime.UtcNow).TotalSeconds) / options.TimeLimit!.Value.TotalSeconds;
                Report(shown, Math.Clamp(Math.Max(used, 0), 0, 1), 0, offset, sample);
                return;
            }

            Report(shown, fraction, 0, offset, sample);
        }

        // Reports the file count, volumes and new files immediately, without the ReportInterval
        // throttle.
        void ReportFiles()
        {
            progress?.Report(new ScanProgress
            {
                Stage = phase == ScanPhase.Deep ? "Searching every sector for file signatures" : "Reading the file system",
                Epoch = options.Epoch,
                Mode = mode,
                FilesFound = files.Count,
                ReadErrors = errors,
                TotalBytes = deepEnd == long.MaxValue ? 0 : deepEnd,
                Phase = phase,
                NewFiles = TakeNew(),
                Elapsed = Elapsed(),
                Volumes = [.. volumes.OrderBy(v => v.StartOffset)]
            });
            sinceReport.Restart();
        }

        void OnDeepProgress(ScanProgress p)
        {
            // Bad-region reports always pass; others are throttled to one per ReportInterval.
            if (!p.BadRegionOffset.HasValue && sinceReport.Elapsed < ReportInterval)
            {
                return;
            }

            progress?.Report(p with
            {
                Epoch = options.Epoch,
                Mode = mode,
                FilesFound = files.Count,
                NewFiles = TakeNew(),
                TotalBytes = deepEnd == long.MaxValue ? 0 : deepEnd,
                Phase = ScanPhase.Deep,
                Elapsed = Elapsed(),
                UpdatedFiles = TakeUpdated(),
                RemovedFileIds = TakeRemoved(),
                FilesToCheck = Volatile.Read(ref toCheckCount),
                FilesChecked = Volatile.Read(ref checkedCount),
                FilesDamaged = Volatile.Read(ref damagedCount),
                FilesRepaired = Volatile.Read(ref rebuiltCount)
            });
            sinceReport.Restart();
        }

        void Report(string stage, double? fraction, long bytesRead = 0, long offset = 0, byte[]? sample = null, bool force = false)
        {
            // With no listener, new files are discarded, so pending does not grow for the whole
            // scan.
            if (progress is null)
            {
                pending.Clear();
                return;
            }

            if (!force && sinceReport.Elapsed < ReportInterval)
            {
                return;
            }

            progress.Report(new ScanProgress
            {
                Stage = stage,
                Epoch = options.Epoch,
                Mode = mode,
                Fraction = fraction,
                BytesRead = bytesRead,
                FilesFound = files.Count,
                ReadErrors = errors,
                CurrentOffset = offset,
                HexSample = sample,
                TotalBytes = deepEnd == long.MaxValue ? 0 : deepEnd,
                Phase = phase,
                NewFiles = TakeNew(),
                Elapsed = Elapsed(),
                UpdatedFiles = TakeUpdated(),
                RemovedFileIds = TakeRemoved(),
                FilesToCheck = Volatile.Read(ref toCheckCount),
                FilesChecked = Volatile.Read(ref checkedCount),
                FilesDamaged = Volatile.Read(ref damagedCount),
                FilesRepaired = Volatile.Read(ref rebuiltCount)
            });
            sinceReport.Restart();
        }

        // Takes the changed entries accumulated by the checker and repairers, or null when there
        // are none.
        IReadOnlyList<RecoverableFile>? TakeUpdated()
        {
            lock (filesGate)
            {
                if (updated.Count == 0)
                {
                    return null;
                }

                var taken = updated.ToArray();
                updated.Clear();
                return taken;
            }
        }

        IReadOnlyList<int>? TakeRemoved()
        {
            lock (filesGate)
            {
                if (removedIds.Count == 0)
                {
                    return null;
                }

                var taken = removedIds.ToArray();
                removedIds.Clear();
                return taken;
            }
        }

        // Takes the new files since the last report, or null when there are none.
        IReadOnlyList<RecoverableFile>? TakeNew()
        {
            if (pending.Count == 0)
            {
                return null;
            }

            var taken = pending.ToArray();
            pending.Clear();
            return taken;
        }

        // Blocks while the pause control is paused. It saves a checkpoint and reports a paused
        // state first, and adds the paused time to pausedFor so Elapsed excludes it.
        void WaitIfPaused()
        {
            var pause = options.Pause;
            if (pause is null || !pause.IsPaused)
            {
                return;
            }

            Checkpoint(false);
            progress?.Report(new ScanProgress
            {
                Stage = "Paused",
                Epoch = options.Epoch,
                Mode = mode,
                Fraction = phase != ScanPhase.Deep || deepEnd == long.MaxValue ? null : (double)deepNext / deepEnd,
                BytesRead = phase == ScanPhase.Deep ? deepNext : 0,
                FilesFound = files.Count,
                ReadErrors = errors,
                CurrentOffset = deepNext,
                TotalBytes = deepEnd == long.MaxValue ? 0 : deepEnd,
                Phase = phase,
                NewFiles = TakeNew(),
                Elapsed = Elapsed(),
                IsPaused = true
            });
            AuditLog.Info("scan", $"Scan of {device} paused with {files.Count:N0} results.");
            var paused = Stopwatch.StartNew();
            pause.WaitWhilePaused(cancellation);
            pausedFor += paused.Elapsed;
            AuditLog.Info("scan", $"Scan of {device} resumed after {paused.Elapsed.TotalSeconds:N0}s paused.");
            sinceReport.Restart();
        }

        // Saves the full scan state when a saver is set, restarting the interval either way. Only
        // IO and access failures are caught and logged; anything else propagates.
        void Checkpoint(bool stopped)
        {
            sinceCheckpoint.Restart();
            var save = options.OnCheckpoint;
            if (save is null)
            {
                return;
            }

            try
            {
                save(new ScanCheckpoint
                {
                    Id = checkpointId,
                    TargetKey = options.TargetKey ?? device,
                    TargetTitle = options.TargetTitle ?? device,
                    DeviceLength = reader.Length,
                    Mode = mode,
                    Phase = phase,
                    FileSystem = fileSystem,
                    DeepNextOffset = deepNext,
                    DeepEndOffset = deepEnd == long.MaxValue ? 0 : deepEnd,
                    ReadErrors = errors,
                    BadRegions = badRegions.ToList(),
                    Categories = wanted?.ToList(),
                    Elapsed = Elapsed(),
                    StartedUtc = startedUtc,
                    SavedUtc = DateTime.UtcNow,
                    Stopped = stopped,
                    Files = Snapshot(),
                    Volumes = volumes.ToList(),
                    IncludeExistingFiles = includeExisting,
                    SignaturesOnly = signaturesOnly,
                    SettingsRecorded = true,
                    CommonTypesOnly = commonTypesOnly,
                    SectorAlignedCarving = sectorAligned,
                    PathScope = pathScope,
                    SourceFingerprint = resume?.SourceFingerprint ?? fingerprint,
                    RaidSource = options.RaidSource ?? resume?.RaidSource
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AuditLog.Warning("scan", "Scan progress could not be saved: " + ex.Message);
            }
        }

        (long Start, long End)[] ListedVideoSpans()
        {
            // Spans of existing, file-system-listed videos, sorted by start as IsCovered requires.
            var spans = new List<(long Start, long End)>();
            foreach (var file in Snapshot())
            {
                if (file.Exists && file.Method == DiscoveryMethod.FileSystemRecord && file.Category == FileCategory.Video)
                {
                    AddCovered(spans, file);
                }
            }

            return spans.OrderBy(span => span.Start).ToArray();
        }
    }

    /// <summary>
    /// Marks a file whose data lies partly or wholly on RAID members that were not found.
    /// </summary>
    internal static RecoverableFile GradeByCoverage(RecoverableFile file, IPartialCoverage coverage)
    {
        // Resident, empty and overwritten files are left as they are.
        if (file.ResidentData is not null || file.SizeInBytes <= 0 || file.Condition == FileCondition.Overwritten)
        {
            return file;
        }

        long total = 0;
        long present = 0;
        if (file.Extents.Count > 0)
        {
            foreach (var extent in file.Extents)
            {
                if (!extent.IsHole)
                {
                    total += extent.Length;
                    present += coverage.PresentBytes(extent.Offset, extent.Length);
                }
            }
        }
        else
        {
            total = file.SizeInBytes;
            present = coverage.PresentBytes(file.DataOffset, file.SizeInBytes);
        }

        // Files with no data span, or wholly present, are unchanged.
        if (total <= 0 || present >= total)
        {
            return file;
        }

        // 40 present bytes of 100 give "40 %" and Partial; none present gives None. Reasons
        // mentioning TRIM are dropped, as zeros here come from missing members.
        var share = (double)present / total;
        var reason = present == 0
            ? "All of its data is on RAID members that are missing (" + coverage.MissingText + "). Only its record was found; what would be written out is zeros."
            : $"{share:P0} of its data is on the members found ({coverage.MissingText}). The rest would be written out as zeros, so it will open only in part, if at all.";
        return file with
        {
            Condition = FileCondition.PartlyMissing,
            Confidence = present == 0 ? RecoveryConfidence.None : RecoveryConfidence.Partial,
            ConfidenceReasons = [reason, .. file.ConfidenceReasons.Where(r => !r.Contains("TRIM", StringComparison.Ordinal))]
        };
    }

    /// <summary>
    /// Files already marked are returned as they are, so the reason is not added twice.
    /// </summary>
    internal static RecoverableFile AsSystemFile(RecoverableFile file)
    {
        if (file.IsSystemFile)
        {
            return file;
        }

        return file with
        {
            IsSystemFile = true,
            ConfidenceReasons = [.. file.ConfidenceReasons, "Recognised by its name or folder as a system or temporary file — Windows housekeeping, a lock file, a shortcut or a cache. It is listed under System And Temporary Files and not ticked for recovery."]
        };
    }

    /// <summary>
    /// Cuts a record that claims more than the device holds down to what can exist on it.
    /// </summary>
    internal static RecoverableFile CapToDevice(RecoverableFile file, long deviceLength)
    {
        // Without extents, the size becomes what fits after DataOffset. On a 1,000-byte device,
        // offset 400 and a claimed 5,000 bytes give 600. With extents, both the running total and
        // each extent's end are capped at the device's length, and the list stops at the first
        // cut.
        long size;
        IReadOnlyList<DataExtent> extents = file.Extents;
        if (file.Extents.Count == 0)
        {
            size = Math.Clamp(deviceLength - file.DataOffset, 0L, Math.Max(0L, file.SizeInBytes));
        }
        else
        {
            var kept = new List<DataExtent>(file.Extents.Count);
            long total = 0;
            foreach (var extent in file.Extents)
            {
                // On a 1,000-byte device, extents (800, 150) and (900, 300) become (800, 150) and
                // (900, 100), then stop, for a total of 250.
                var length = Math.Min(extent.Length, deviceLength - total);
                if (!extent.IsHole)
                {
                    if (extent.Offset >= deviceLength)
                    {
                        break;
                    }
                    length = Math.Min(length, deviceLength - extent.Offset);
                }

                if (length <= 0)
                {
                    break;
                }

                kept.Add(extent with { Length = length });
                total += length;
                if (length < extent.Length)
                {
                    break;
                }
            }

            extents = kept;
            size = Math.Max(0, Math.Min(file.SizeInBytes, total));
        }

        var reason = $"Its record claims {file.SizeInBytes:N0} bytes, more than the whole device holds ({deviceLength:N0} bytes): the record is damaged. " +
                     $"It is listed cut to the {size:N0} bytes that can exist on the device; what comes back may be part of the file, or other data.";
        return file with
        {
            SizeInBytes = size,
            Extents = extents,
            Condition = FileCondition.DamagedRecord,
            Confidence = file.Confidence == RecoveryConfidence.None ? RecoveryConfidence.None : RecoveryConfidence.Partial,
            ConfidenceReasons = [reason, .. file.ConfidenceReasons]
        };
    }

    private static string Describe(List<ScannedVolume> volumes, string before)
    {
        // Strips a previous " + N Lost Partition(s)" suffix so that the count is not appended
        // twice: "NTFS + 2 Lost Partitions" becomes "NTFS" before the lost volumes are recounted.
        before = Regex.Replace(before, " \\+ \\d+ Lost Partitions?$", "");
        // Lost volumes found by the Deep scan or from before a format are counted; other lost
        // volumes are not.
        var lost = volumes.Count(v => v.Lost && (v.Key.StartsWith("lost", StringComparison.Ordinal) || v.Key.EndsWith("-before-format", StringComparison.Ordinal)));
        if (lost != 0)
        {
            return $"{before} + {lost} Lost Partition{(lost == 1 ? "" : "s")}";
        }

        return before;
    }

    /// <summary>
    /// Throttle for progress reports that are not forced.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// Time allowed for repairs after a user stop.
    /// </summary>
    private static readonly TimeSpan StopRepairBudget = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The extensions of ISO base media files, which share their signatures.
    /// </summary>
    private static readonly HashSet<string> IsoMedia = new(StringComparer.OrdinalIgnoreCase)
        { "mp4", "mov", "m4v", "3gp", "3g2", "m4a", "qt" };

    /// <summary>
    /// Identification failures become an unrecognised identity with an explanatory detail, except
    /// cancellation, which propagates.
    /// </summary>
    private static VolumeIdentity ProbeIdentity(ISectorReader source)
    {
        try
        {
            return VolumeProbe.Identify(source);
        }
        catch (Exception ex) when (Trying(ex))
        {
            AuditLog.Warning("scan", $"{source.DevicePath} could not be identified: {ex.GetType().Name}: {ex.Message}");
            return VolumeIdentity.Unrecognised with { Detail = "Its first sectors are too damaged to identify." };
        }
    }

    /// <summary>
    /// Where a volume's own region ends; a volume that reports no length is taken to cover at
    /// least <see cref="MinimumVolumeSpan"/>.
    /// </summary>
    private static long EndOf(ScannedVolume volume)
        => volume.Length > 0 ? volume.End : volume.StartOffset + MinimumVolumeSpan;

    /// <summary>
    /// The furthest byte of the device a file's data reaches; 0 for data held in its record.
    /// </summary>
    private static long DataEndOf(RecoverableFile file)
    {
        // Resident data returns 0, so the checker never defers such a file.
        var resident = file.ResidentData;
        if (resident is { Length: > 0 })
        {
            return 0;
        }

        var end = 0L;
        foreach (var extent in file.Extents)
        {
            if (!extent.IsHole)
            {
                end = Math.Max(end, extent.Offset + extent.Length);
            }
        }

        // Without extents, the end is DataOffset plus the size, with a negative size taken as 0.
        if (file.Extents.Count == 0 && file.DataOffset >= 0)
        {
            end = file.DataOffset + Math.Max(0, file.SizeInBytes);
        }

        return end;
    }

    /// <summary>
    /// A rebuilt file is no longer a fragment; other conditions are kept.
    /// </summary>
    private static RecoverableFile MadeWhole(RecoverableFile rebuilt)
    {
        if (rebuilt.Condition != FileCondition.Fragment)
        {
            return rebuilt;
        }

        return rebuilt with { Condition = FileCondition.Recoverable };
    }

    /// <summary>
    /// Every catch filtered by this lets cancellation through.
    /// </summary>
    private static bool Trying(Exception ex) => ex is not OperationCanceledException;

    /// <summary>
    /// Runs a repair stage and returns an empty list if it fails, so one failing stage does not end
    /// the scan.
    /// </summary>
    private static IReadOnlyList<T> Guard<T>(string stage, Func<IReadOnlyList<T>> work)
    {
        try
        {
            return work();
        }
        catch (Exception ex) when (Trying(ex))
        {
            AuditLog.Warning("repair", $"{stage} stopped early: {ex.GetType().Name}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// True when a file's first bytes match none of its own type's signatures but do match
    /// another type's: its first clusters were given to another file.
    /// </summary>
    private static bool StartsAsAnotherType(RecoverableFile file, byte[] head)
    {
        // Types with no signatures, text signatures or headers at an offset are never judged.
        var signatures = SignatureCatalog.All.Where(s => s.Extension.Equals(file.Extension, StringComparison.OrdinalIgnoreCase)).ToList();
        if (signatures.Count == 0 || signatures.Any(s => s.IsText || s.HeaderOffset > 0))
        {
            return false;
        }

        // The head must hold at least the longest header and 16 bytes, or the whole file if it is
        // smaller.
        var window = (int)Math.Min(Math.Max(SignatureCatalog.LongestHeader, 16), file.SizeInBytes);
        if (head.Length < window)
        {
            return false;
        }

        // A file that still starts like its type is not judged here.
        if (signatures.Any(s => s.Header.Length <= head.Length && s.MatchesAt(head, 0)))
        {
            return false;
        }

        // Another type counts only with a header of at least 4 bytes at offset 0, so very short
        // headers do not mark a file as overwritten.
        return SignatureCatalog.All.Any(s =>
            s.Header.Length >= 4 && s.Header.Length <= head.Length && !s.IsText && s.HeaderOffset == 0 && !s.Extension.Equals(file.Extension, StringComparison.OrdinalIgnoreCase) && s.MatchesAt(head, 0));
    }

    /// <summary>
    /// True when a file's first bytes match none of its own type's signatures (an ISO media file
    /// may match any ISO media signature).
    /// </summary>
    private static bool RecordStartDoesNotMatchType(RecoverableFile file, byte[] head)
    {
        // Same exemptions and window as StartsAsAnotherType.
        var signatures = SignatureCatalog.All.Where(s => s.Extension.Equals(file.Extension, StringComparison.OrdinalIgnoreCase)).ToList();
        if (signatures.Count == 0 || signatures.Any(s => s.IsText || s.HeaderOffset > 0))
        {
            return false;
        }

        var window = (int)Math.Min(Math.Max(SignatureCatalog.LongestHeader, 16), file.SizeInBytes);
        if (head.Length < window)
        {
            return false;
        }

        // ISO media types accept each other's signatures, so an MP4 starting like a MOV still
        // matches.
        var iso = IsoMedia.Contains(file.Extension);
        return !SignatureCatalog.All.Any(s =>
            !s.IsText && s.HeaderOffset == 0 && s.Header.Length <= head.Length && (s.Extension.Equals(file.Extension, StringComparison.OrdinalIgnoreCase) || (iso && IsoMedia.Contains(s.Extension))) && s.MatchesAt(head, 0));
    }

    /// <summary>
    /// An empty head is not all zeros. Only the first 4096 bytes are examined.
    /// </summary>
    private static bool IsAllZeros(byte[] head)
        => head.Length != 0 && head.AsSpan(0, Math.Min(head.Length, 4096)).IndexOfAnyExcept((byte)0) < 0;

    /// <summary>
    /// Whole-MiB offsets of 1 GiB or more show in GB: 2,147,483,648 gives "2 GB". Smaller whole-MiB
    /// offsets show in MiB: 1,048,576 gives "1 MiB". Other offsets show as 512-byte sectors: 5,120
    /// gives "Sector 10".
    /// </summary>
    private static string DescribeOffset(long offset)
    {
        if (offset >= 1073741824 && offset % 1048576 == 0)
        {
            return $"{offset / 1073741824.0:0.##} GB";
        }

        if (offset % 1048576 == 0)
        {
            return $"{offset >> 20} MiB";
        }

        return $"Sector {offset / 512:N0}";
    }

    // RAW counters continue the per-prefix number each carved result already got, so that
    // continuing the scan does not file two finds under the same name.
    private static Dictionary<string, int> RawCounters(IEnumerable<RecoverableFile> existing)
    {
        // Finds by content named like "Photo_12.jpg" set the counter for "Photo" to at least 12.
        // Names with no underscore, a leading underscore or no number are skipped.
        var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in existing)
        {
            if (file.Method != DiscoveryMethod.Signature)
            {
                continue;
            }

            var marker = file.Name.IndexOf('_');
            var dot = file.Name.IndexOf('.', Math.Max(0, marker));
            if (marker <= 0 || !int.TryParse(dot > marker ? file.Name[(marker + 1)..dot] : file.Name[(marker + 1)..], out var number))
            {
                continue;
            }

            var stem = file.Name[..marker];
            counters[stem] = Math.Max(counters.GetValueOrDefault(stem), number);
        }

        return counters;
    }

    /// <summary>
    /// A found file's name continues its prefix's number, counted from what the scan already
    /// made, so that names stay distinct where the same file type is found again.
    /// </summary>
    private static string NextRawName(RecoverableFile carved, Dictionary<string, int> counters)
    {
        // The counter is kept per category prefix, and each call takes the next number and stores
        // it.
        var prefix = FileTypes.RawPrefix(carved.Category);
        var number = counters.GetValueOrDefault(prefix) + 1;
        counters[prefix] = number;
        return FileTypes.RawName(carved.Extension, number);
    }

    /// <summary>
    /// Adds the find's byte offset, in decimal and hex, as a confidence reason.
    /// </summary>
    private static RecoverableFile Numbered(RecoverableFile carved, Dictionary<string, int> counters)
    {
        var named = carved with { Name = NextRawName(carved, counters) };
        return named with
        {
            ConfidenceReasons = carved.ConfidenceReasons.Concat([$"Found at byte {carved.DataOffset:N0} (0x{carved.DataOffset:X}) of the drive."]).ToArray()
        };
    }

    /// <summary>
    /// Number 0 marks the find as the same file as one already listed; it consumes no counter.
    /// </summary>
    private static RecoverableFile KeptTypeOnly(RecoverableFile carved)
    {
        var named = carved with { Name = FileTypes.RawName(carved.Extension, 0) };
        return named with
        {
            ConfidenceReasons = carved.ConfidenceReasons.Concat([
                $"Found at byte {carved.DataOffset:N0} (0x{carved.DataOffset:X}) of the drive, where a file already listed in its folder begins: the same file, shown once, there."
            ]).ToArray()
        };
    }

    /// <summary>
    /// Moves a file's offsets from its volume's coordinates to the device's.
    /// </summary>
    private static RecoverableFile Rebased(RecoverableFile file, long origin)
    {
        // An origin of 0 returns the file unchanged. Otherwise DataOffset and non-hole extents
        // move by the origin: with origin 1,048,576, offset 4,096 becomes 1,052,672.
        return origin == 0
            ? file
            : file with
            {
                DataOffset = file.DataOffset + origin,
                Extents = file.Extents.Count == 0
                    ? file.Extents
                    : file.Extents.Select(e => e.IsHole ? e : new DataExtent(e.Offset + origin, e.Length)).ToList()
            };
    }

    /// <summary>
    /// True when the sorted spans cover the range, leaving no more than the slack of it uncovered.
    /// </summary>
    private static bool IsCovered((long Start, long End)[] spans, long start, long end, long slack = MinimumVolumeSpan)
    {
        // Binary-searches for the first span ending after start, then sums coverage up to end,
        // counting overlaps once. For spans (0, 100) and (150, 300), the range (50, 250) with
        // slack 60 has 150 covered and 50 uncovered, so it is covered.
        var low = 0;
        var high = spans.Length - 1;
        var first = spans.Length;
        while (low <= high)
        {
            var mid = (low + high) >>> 1;
            if (spans[mid].End > start)
            {
                first = mid;
                high = mid - 1;
            }
            else
            {
                low = mid + 1;
            }
        }

        var covered = 0L;
        var reached = start;
        for (var i = first; i < spans.Length && spans[i].Start < end; i++)
        {
            var from = Math.Max(reached, spans[i].Start);
            var to = Math.Min(end, spans[i].End);
            if (to > from)
            {
                covered += to - from;
                reached = to;
            }
        }

        // A range with no coverage at all is never covered, however large the slack.
        return covered > 0 && end - start - covered <= slack;
    }

    private static void AddCovered(List<(long Start, long End)> covered, RecoverableFile file)
    {
        // Finds by content claim no space, so they never block carving.
        if (file.Method == DiscoveryMethod.Signature)
        {
            return;
        }

        // Data held inside its own record claims nothing on the volume.
        if (file.ResidentData is not null)
        {
            return;
        }

        // Compressed data without extents has no known position on the device.
        if (file.Compression is not null && file.Extents.Count == 0)
        {
            return;
        }

        if (file.Extents.Count == 0)
        {
            covered.Add((file.DataOffset, file.DataOffset + file.SizeInBytes));
            return;
        }

        foreach (var extent in file.Extents)
        {
            if (!extent.IsHole)
            {
                covered.Add((extent.Offset, extent.Offset + extent.Length));
            }
        }
    }

    /// <summary>
    /// Only encrypted volumes that could not be opened and have a known length are claimed.
    /// </summary>
    private static void AddCovered(List<(long Start, long End)> covered, ScannedVolume volume)
    {
        // An encrypted volume that could not be opened is claimed whole, so that its contents
        // are not carved as noise.
        if (volume.IsEncrypted && !volume.Readable && volume.Length > 0)
        {
            covered.Add((volume.StartOffset, volume.End));
        }
    }
}
