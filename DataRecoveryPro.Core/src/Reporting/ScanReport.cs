using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// One figure in the report's headline, with an optional tone and an optional explanation.
/// </summary>
public sealed record ReportStat(string Label, string Value, string? Tone = null, string? Title = null);

/// <summary>
/// The words a scan report opens with: its title, a summary, the headline figures, and the notes on
/// what the scan actually did and what it left out.
/// </summary>
public sealed record ReportPreamble
{
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<ReportStat> Stats { get; init; } = Array.Empty<ReportStat>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The report of a scan: each partition the scan listed, what it read or could not read and why, and
/// every file it found. A single readable volume becomes the report's root; a partition that could not
/// be read is shown, named for what it is, with why.
/// <para>
/// A scanned file keeps its real place: its folder under its partition's branch. A file recognised by
/// its content alone, with no recovered name, is gathered under a Found By Content folder at the
/// report's root, sorted by extension.</para>
/// </summary>
public static class ScanReport
{
    /// <summary>The name the report itself gives recognised files that no recovered records name.</summary>
    public const string FoundByContent = "Found By Content";

    /// <summary>
    /// Rebuild the whole result, straight from the engine: a single partition runs from its root,
    /// several each get their own branch (shown as found, letter or not), and a partition the scan
    /// could not read appears as an unread partition with its reason. Independent of the preamble and
    /// free of the rendering engines, so the other report formats reuse it.
    /// </summary>
    public static FileTree BuildTree(ScanResult scan, string sourceTitle, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var volumes = scan.Volumes.OrderBy(static v => v.StartOffset).ToList();
        var title = string.IsNullOrWhiteSpace(sourceTitle) ? "Scanned Drive" : sourceTitle.Trim();
        // A lone volume becomes the root only if it was read or still yielded files. A lone
        // unreadable volume goes through the loop below instead, so its reason is shown under a
        // root named for the source.
        var single = volumes.Count == 1 && (volumes[0].Readable || volumes[0].FileCount > 0);

        var root = single
            ? new FileTreeNode(VolumeName(volumes[0]), isFolder: true, FileTreeNodeKind.Volume)
            : new FileTreeNode(title, isFolder: true, volumes.Count > 1 ? FileTreeNodeKind.Disk : FileTreeNodeKind.Volume);
        var map = new FileTree(root, FileSystemOf(scan));
        var branches = new Dictionary<string, FileTreeNode>(StringComparer.Ordinal);
        FileTreeNode? diskLevel = null;
        // Created lazily and at most once, so a disk-level branch appears only when some
        // non-signature file carries no known volume key.
        FileTreeNode DiskLevel()
        {
            return diskLevel ??= Child(root, new FileTreeNode(FileSystemOf(scan), isFolder: true, FileTreeNodeKind.Volume));
        }
        for (var i = 0; i < volumes.Count; i++)
        {
            var volume = volumes[i];
            // When single is true there is exactly one volume, and it is the root itself. Break
            // only ends a loop that has nothing more to do.
            if (single) { branches[volume.Key] = root; break; }
            if (volume.Readable || volume.FileCount > 0)
            {
                var node = new FileTreeNode(VolumeName(volume), isFolder: true, FileTreeNodeKind.Volume);
                root.Add(node);
                branches[volume.Key] = node;
            }
            else
            {
                var unreadable = new FileTreeNode(VolumeName(volume), isFolder: true, FileTreeNodeKind.UnreadPartition);
                root.Add(unreadable);
                var reason = volume.IsEncrypted ? FileTreeUnreadReason.Encrypted : FileTreeUnreadReason.Unsupported;
                var plain = volume.IsEncrypted
                    ? "Encrypted with " + volume.Encryption + ". Its files are listed once it is unlocked."
                    : ReportPrivacy.Scrub(
                        string.IsNullOrEmpty(volume.Detail)
                            ? "Recognised, but its records were not read by this scan."
                            : volume.Detail);
                // The number is the partition's 1-based position in start-offset order. Readable
                // partitions count too, so an unread one keeps the place it has on the disk.
                map.AddUnread(new FileTreeUnreadPartition(unreadable, i + 1, volume.StartOffset, volume.Length, volume.FileSystem,
                    new FileTreeDiagnosis(reason, volume.FileSystem, plain)));
            }
        }

        // Folders are per parent, not per name: two parents can each hold "Code", as two folders of several
        // different files can hold a file called "Invoice".
        var folders = new Dictionary<FileTreeNode, Dictionary<string, FileTreeNode>>();
        FileTreeNode Folder(FileTreeNode parent, string name, FileTreeNodeKind kind)
        {
            if (!folders.TryGetValue(parent, out var inside))
            {
                // Names match ignoring case within one parent, so "Code" and "code" under the same
                // parent merge into one folder.
                folders[parent] = inside = new Dictionary<string, FileTreeNode>(StringComparer.OrdinalIgnoreCase);
            }
            if (!inside.TryGetValue(name, out var folder))
            {
                // The lookup key is the raw name, while the node shows the cleaned name. Two raw
                // names that clean to the same text can therefore still become two folders.
                inside[name] = folder = Child(parent, new FileTreeNode(FileTreeHtmlWriter.Clean(name), isFolder: true, kind));
            }
            return folder;
        }

        // Polled because a deep scan can leave a million records to put into this tree, and the tree
        // can be put together before anything is written: a cancelled scan should be able to stop here
        // rather than only after the final file is written.
        var poll = 0;
        foreach (var file in scan.Files)
        {
            // The mask is 0x3FFF, so the token is checked once every 16,384 files rather than on
            // every record. A cancelled token throws out of the build and no tree is returned.
            if ((++poll & 0x3FFF) == 0) { cancellation.ThrowIfCancellationRequested(); }
            FileTreeNode parent;

            // A recognised file named by no surviving record lives under the report's root, in a
            // Found By Content folder sorted by its extension.
            if (file.Method == DiscoveryMethod.Signature)
            {
                var byContent = Folder(Folder(root, FoundByContent, FileTreeNodeKind.Entry), ExtensionOf(file.Name), FileTreeNodeKind.Entry);
                byContent.Add(new FileTreeNode(FileTreeHtmlWriter.Clean(file.Name), isFolder: false, FileTreeNodeKind.Entry)
                {
                    IsDeleted = !file.Exists,
                    Modified = file.Modified,
                    Size = Math.Max(0, file.SizeInBytes),
                    Recovery = FileTreeBuilder.StatusOf(file),
                    Attributes = file.IsSystemFile ? FileTreeAttributes.System : FileTreeAttributes.None
                });
                continue;
            }
            // A file whose volume key matches no readable branch falls through. It goes to the
            // root when there is one volume or none, and to the disk level otherwise.
            if (file.VolumeKey is not null && branches.TryGetValue(file.VolumeKey, out var owner))
            {
                parent = owner;
            }
            else if (single || volumes.Count == 0)
            {
                parent = root;
            }
            else
            {
                // A non-signature file with no volume belongs under the disk it was read from: shown as
                // found with real kinds, not filed into a partition beside ones that hold their own.
                parent = DiskLevel();
            }
            var relative = ResultFolders.FolderKey(file.OriginalPath);
            if (!string.IsNullOrEmpty(relative))
            {
                foreach (var component in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    // "Lost Folders" gets the Lost kind only directly under a root or volume node.
                    // A folder of that name deeper down is an ordinary folder.
                    var kind = parent.Kind is FileTreeNodeKind.Disk or FileTreeNodeKind.Volume
                            && component == "Lost Folders"
                        ? FileTreeNodeKind.LostAndFound
                        : FileTreeNodeKind.Entry;
                    parent = Folder(parent, component, kind);
                }
            }
            parent.Add(new FileTreeNode(FileTreeHtmlWriter.Clean(file.Name), isFolder: false, FileTreeNodeKind.Entry)
            {
                IsDeleted = !file.Exists,
                Modified = file.Modified,
                Size = Math.Max(0, file.SizeInBytes),
                Recovery = FileTreeBuilder.StatusOf(file),
                Attributes = file.IsSystemFile ? FileTreeAttributes.System : FileTreeAttributes.None
            });
        }
        if (scan.Cancelled)
        {
            map.AddPartialReason("The scan was stopped before it finished, so this list holds only what was found by then.");
        }
        if (scan.DriveDisconnected)
        {
            map.AddPartialReason("The drive was disconnected during the scan and did not come back.");
        }
        if (scan.ReadErrors > 0)
        {
            map.AddPartialReason(scan.ReadErrors == 1
                ? "1 region of the drive could not be read; anything stored there is missing from this list."
                : scan.ReadErrors.ToString("N0", CultureInfo.InvariantCulture) + " regions of the drive could not be read; anything stored there is missing from this list.");
        }
        // Partial reasons are added before Complete is called.
        map.Complete();
        return map;
    }

    /// <summary>
    /// The report's words, for what this scan actually did: the headline figures, and notes on what was
    /// stopped, unreadable, erased, unlocked or placed back, and on what a scan of this kind leaves out.
    /// </summary>
    public static ReportPreamble Preamble(ScanResult scan,
                                          ScanMode mode,
                                          string sourceTitle,
                                          IEnumerable<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(scan);

        var t = scan.Tally;
        // Both counts are files that are named but hold no content. The stat is skipped when their
        // sum is 0.
        var notRecovered = t.Zeroed + t.Overwritten;
        var title = string.IsNullOrWhiteSpace(sourceTitle) ? "Scanned Drive" : sourceTitle.Trim();

        var stats = new List<ReportStat>
        {
            new("Files Identified", N(t.Total)),
            new("Recoverable", N(t.Recoverable), "good", "Files whose content the scan found still there"),
        };
        if (notRecovered > 0)
        {
            stats.Add(new("Listed By Name Only", N(notRecovered), "warn", "Erased by the drive (TRIM) or overwritten by other files"));
        }
        if (t.Fragments + t.DamagedRecords > 0)
        {
            stats.Add(new("Fragments And Damaged Records", N(t.Fragments + t.DamagedRecords), "warn"));
        }
        // Only a file-system string that starts with "RAW" (case-sensitive) marks the deep scan as
        // signature-only.
        var raw = scan.FileSystem?.StartsWith("RAW", StringComparison.Ordinal) == true;
        stats.Add(new("Scan", mode == ScanMode.Quick ? "Quick Scan" : raw ? "RAW Scan (Signatures Only)" : "Deep Scan"));

        // Only readable volumes count as placed back. An unreadable one with lost-partition
        // details contributes neither a stat nor a note.
        var placed = scan.Volumes.Where(static v => v.Readable && HowPlaced(v) is not null).ToList();
        if (placed.Count > 0)
        {
            stats.Add(new("Partitions Rebuilt Or Found Lost", N(placed.Count), "good", "Read by the Deep Scan where the partition table or a boot sector no longer led to them"));
        }
        stats.Add(new("File System", FileSystemOf(scan)));
        // Unlocks are deduplicated by their own equality, so the same unlock listed twice yields
        // one stat and, further down, one sentence.
        foreach (var unlock in scan.Unlocks.Distinct())
        {
            stats.Add(new("Unlocked With", unlock.MethodLabel, null, unlock.Scheme + ": read decrypted, read-only. The key itself is not in this report."));
        }
        stats.Add(new("Duration", Duration(scan.Duration)));
        if (scan.BytesScanned > 0)
        {
            stats.Add(new("Area Scanned", DestinationGuard.FormatBytes(scan.BytesScanned)));
        }
        stats.Add(new("Read Errors", N(scan.ReadErrors), scan.ReadErrors > 0 ? "bad" : null));

        var notes = new List<string>();
        if (warnings is not null)
        {
            notes.AddRange(warnings.Where(static w => !string.IsNullOrWhiteSpace(w)).Select(static w => ReportPrivacy.Scrub(w)));
        }
        // Disconnection takes precedence here, so a disconnected scan that is also flagged
        // cancelled gets only the resumable note. The tree, by contrast, records both reasons.
        if (scan.DriveDisconnected)
        {
            notes.Add("The drive was disconnected during the scan and did not come back. The scan can be resumed once it is reconnected.");
        }
        else if (scan.Cancelled)
        {
            notes.Add("The scan was stopped before it finished, so the drive was not searched in full.");
        }
        if (scan.ReadErrors > 0)
        {
            notes.Add("Parts of the drive could not be read. A drive with read errors should be copied to a disk image before it is scanned again, and if the errors keep growing, a professional data recovery specialist is the safer next step.");
        }
        if (t.Zeroed > 0)
        {
            notes.Add("Some deleted files are listed by name only because the drive itself has already erased their contents (TRIM). No software can read those contents back.");
        }
        if (t.Overwritten > 0)
        {
            notes.Add("Some deleted files are listed by name only because other files have since been written over their contents.");
        }
        foreach (var unlock in scan.Unlocks.Distinct())
        {
            notes.Add(unlock.Sentence);
        }
        // This note appears only when a volume's detail is exactly this sentence. Any change in
        // wording on either side stops the note from showing.
        if (scan.Volumes.Any(static v => v.Detail == "This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual."))
        {
            notes.Add("This volume uses file-based encryption (fscrypt), as Android phones and some Linux systems do. Files in its encrypted folders keep their names and content encrypted, and the keys stay with the device that wrote them (on a phone, in its secure hardware), so they cannot be decrypted on a PC. Files outside those folders are read as usual.");
        }
        foreach (var volume in placed.OrderBy(static v => v.StartOffset))
        {
            notes.Add(ReportPrivacy.Scrub(VolumeName(volume) + " (" + volume.FileSystem + "): " + HowPlaced(volume) + "."));
        }
        if (mode == ScanMode.Quick)
        {
            notes.Add("This was a Quick Scan, which reads the file system's own records. A Deep Scan searches every sector and can find files the file system no longer lists.");
        }
        // This note is always added last, whatever the scan found.
        notes.Add("Files not listed here were not identified by the scan methods used. That is not evidence that they cannot be recovered by other means.");

        return new ReportPreamble
        {
            Title = "Scan Report · " + title,
            Summary = scan.Summary,
            Stats = stats,
            Warnings = notes,
        };
    }

    /// <summary>Build the scan report and render it.</summary>
    public static string Render(ScanResult scan,
                                ScanMode mode,
                                string sourceTitle,
                                IEnumerable<string>? warnings = null,
                                DateTime? at = null)
    {
        return FileTreeHtmlWriter.Render(BuildTree(scan, sourceTitle), at, Preamble(scan, mode, sourceTitle, warnings));
    }

    /// <summary>
    /// Rebuild a finished scan's result from its checkpoint, so a report can be made from it afterwards.
    /// Everything the scan proved about the drive is kept: every file it found, the length of the drive
    /// it read, how long it took, which file system it concluded. Nothing is re-read from the drive, so
    /// nothing here costs anything and the checkpoint is left exactly as it was.
    /// </summary>
    public static ScanResult ResultOf(ScanCheckpoint checkpoint)
    {
        return new ScanResult
        {
            Files = checkpoint.Files,
            Duration = checkpoint.Elapsed,
            FileSystem = checkpoint.FileSystem,
            BytesScanned = checkpoint.DeviceLength,
            ReadErrors = checkpoint.ReadErrors,
            Cancelled = !checkpoint.IsFinished,
            BadRegions = checkpoint.BadRegions,
            Volumes = checkpoint.Volumes,
            Unlocks = checkpoint.Unlocks,
            CheckpointId = checkpoint.Id,
            Phase = checkpoint.Phase,
        };
    }

    /// <summary>
    /// The name a checkpoint's scan is known by: the one it was started under when it has one, else the
    /// name of the drive it was running against. A whole-disk scan of a drive with no name, which is
    /// every disk, would otherwise come out as "Disk 3", a name that says nothing to a person who has
    /// forgotten which drive that was; when the drive left its model behind, the scan is named for it
    /// instead, without the "Disk N" part.
    /// </summary>
    public static string TitleOf(ScanCheckpoint checkpoint)
    {
        var title = string.IsNullOrEmpty(checkpoint.Name) ? checkpoint.TargetTitle : checkpoint.Name;
        // This matches names such as "Disk 3", "PhysicalDisk3" or " Physical Disk 12 (USB)". The
        // \b stops "Disk 3x" from matching.
        if (Regex.IsMatch(title, @"^\s*(?:Physical\s*)?Disk\s*\d+\b"))
        {
            // With no model left behind, the generic title is used rather than the bare disk
            // number.
            title = string.IsNullOrEmpty(checkpoint.DeviceModel) ? "Scanned Drive" : "Entire Disk · " + checkpoint.DeviceModel;
        }
        // This also covers a name and target title that are both empty or blank.
        return string.IsNullOrWhiteSpace(title) ? "Scanned Drive" : title.Trim();
    }

    /// <summary>
    /// Build the scan report and export it through the shared export path, which checks the destination
    /// against the source being recovered, as every other export does.
    /// </summary>
    public static DestinationCheck Export(ScanResult scan,
                                          ScanMode mode,
                                          string sourceTitle,
                                          string filePath,
                                          RecoverySource source,
                                          IEnumerable<string>? warnings = null,
                                          DestinationGuard? guard = null,
                                          DateTime? at = null,
                                          CancellationToken cancellation = default)
    {
        return FileTreeHtmlWriter.Export(BuildTree(scan, sourceTitle, cancellation), filePath, source, guard, at,
            Preamble(scan, mode, sourceTitle, warnings), cancellation);
    }

    /// <summary>
    /// How the scan put a lost partition back, in the report's own words, or null for a partition the
    /// partition table still listed the ordinary way.
    /// </summary>
    internal static string? HowPlaced(ScannedVolume volume)
    {
        var detail = volume.Detail ?? "";
        // The first match wins, so the most specific wording of the detail is tested first. The
        // lost-partition fallback is tested last.
        if (detail.Contains("Rebuilt from", StringComparison.Ordinal) && detail.Contains("MFT records", StringComparison.Ordinal))
        {
            return "its boot sector and the first records of its MFT are gone, so it was rebuilt from the MFT records that survive, placed where its files start as their type. Its folder tree is partial (folders whose records are lost are shown as lost folders) and its size is estimated";
        }
        if (detail.Contains("placed from its MFT", StringComparison.Ordinal))
        {
            return "both copies of its boot sector are gone; it was placed from its MFT, checked against $MFTMirr or $Bitmap, and its folder tree read from its records";
        }
        if (detail.Contains("backup boot sector", StringComparison.Ordinal))
        {
            return "its boot sector is gone; it was opened from the backup copy the file system keeps, and its folder tree read from its records";
        }
        // A format the scan could still see at the partition's start, where nothing has been written over
        // it since.
        if (detail.Contains("Before Format", StringComparison.OrdinalIgnoreCase) ||
            volume.Title.Contains("Before Format", StringComparison.Ordinal))
        {
            return "the file system this partition had before it was formatted, read from the records the format left";
        }
        // A partition that matches none of the details gets a sentence only if it is flagged lost.
        // Otherwise null means it was listed the ordinary way.
        return volume.Lost
            ? "the partition table does not list it; the Deep Scan found it by its own file-system structures and read its folder tree from its records"
            : null;
    }

    /// <summary>A volume's heading: its label, once, beside the name it is known by beneath the disk.</summary>
    private static string VolumeName(ScannedVolume volume)
    {
        // The label is appended only when the title does not already contain it, ignoring case.
        // For example, "Partition 2" with label "Data" becomes "Partition 2 · Data", while "Data
        // (D:)" with label "Data" stays as it is.
        return string.IsNullOrEmpty(volume.Label) || volume.Title.Contains(volume.Label, StringComparison.OrdinalIgnoreCase)
            ? volume.Title
            : volume.Title + " · " + volume.Label;
    }

    /// <summary>The root of the report: the file system the scan recognised, in its own words.</summary>
    private static string FileSystemOf(ScanResult scan)
    {
        var kind = scan.FileSystem ?? "";
        // Empty, "unknown" and "unreadable" all collapse to the generic heading. Any other value
        // is shown verbatim.
        return kind.Length == 0 || kind == "unknown" || kind == "unreadable" ? "File System" : kind;
    }
    /// <summary>What a signature-found file is sorted by inside its folder: its own extension in capitals.</summary>
    /// <remarks>
    /// Sorting recognised files by extension keeps each type's own files together under its name. A file
    /// with no extension, or one longer than 12 characters, goes under No Extension.
    /// </remarks>
    private static string ExtensionOf(string name)
    {
        var extension = Path.GetExtension(name).TrimStart('.');
        // "photo.jpeg" gives "JPEG", and "archive.tar.gz" gives "GZ", since only the last
        // extension counts. An extension of 13 or more characters, or a trailing dot, gives "No
        // Extension".
        return extension.Length is > 0 and <= 12 ? extension.ToUpperInvariant() : "No Extension";
    }

    /// <summary>One headline count in the way the report reads numbers.</summary>
    private static string N(int value)
    {
        // Invariant culture keeps thousands separators as commas whatever the machine's locale,
        // for example "1,234".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>How long the scan took, in words rather than an acronym.</summary>
    private static string Duration(TimeSpan span)
    {
        if (span.TotalHours >= 1)
        {
            // Whole hours plus the leftover minutes, so 2 h 5 min 40 s reads "2 h 5 min" and the
            // seconds are dropped.
            return $"{(int)span.TotalHours} h {span.Minutes} min";
        }
        return span.TotalMinutes >= 1
            ? $"{(int)span.TotalMinutes} min {span.Seconds} s"
            : $"{Math.Max(0, span.TotalSeconds):N0} s";
    }

    /// <summary>
    /// Add a child to its parent and hand it straight back, so a folder can be placed and looked for
    /// again in the same breath.
    /// </summary>
    internal static FileTreeNode Child(FileTreeNode parent, FileTreeNode child)
    {
        parent.Add(child);
        return child;
    }
}

/// <summary>
/// Keeps what the report shows about which computer a recovery came from off the screen when somebody
/// else wants a capture for documentation.
/// <para>
/// Opt-in and local: nothing changes unless Enabled is on.</para>
/// </summary>
public static class ScreenshotPrivacy
{
    /// <summary>What a captured screen shows as the computer's name.</summary>
    public const string PublicComputerName = "MY-PC";
    /// <summary>What a captured screen shows as the signed-in user.</summary>
    public const string PublicUserName = "You";

    /// <summary>Whether a capture is being made. Off, nothing is replaced.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Machine's own name, or a generic one while a capture is being made.</summary>
    public static string ComputerName(string real)
    {
        // With capture off, the real name passes through unchanged.
        return Enabled ? PublicComputerName : real;
    }

    /// <summary>
    /// A drive's serial or an equipment identifier, with all but its first two letters or digits masked
    /// while a capture is being made. A number that runs an hour of recovery back to one piece of
    /// equipment does not belong in a capture.
    /// </summary>
    public static string Identifier(string value)
    {
        if (!Enabled || string.IsNullOrEmpty(value))
        {
            return value;
        }
        var characters = value.ToCharArray();
        var kept = 0;
        for (var i = 0; i < characters.Length; i++)
        {
            // Only letters and digits are counted and masked. Separators stay in place, so
            // "AB-1234-X" becomes "AB-••••-•". A value with two or fewer letters and digits is
            // returned unchanged.
            if (char.IsLetterOrDigit(characters[i]) && kept++ >= 2) { characters[i] = '•'; }
        }
        return new string(characters);
    }

    /// <summary>Any path pointing into the current user's profile, with that name going.</summary>
    /// <remarks>
    /// A report path names who it was made for in screenshotted form: a name
    /// on a shared computer. Swapping the profile folder's own name for a
    /// generic one keeps the path readable (Desktop, Downloads) rather than
    /// punching holes in the middle of it.
    /// </remarks>
    public static string Path(string text, string? profile = null)
    {
        if (!Enabled || string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Without an explicit profile, the current user's profile folder is used. If that cannot
        // be found, the text is returned as it was.
        profile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(profile))
        {
            return text;
        }
        // A trailing backslash is trimmed so the folder matches inside longer paths.
        var folder = profile.TrimEnd('\\');
        var parent = System.IO.Path.GetDirectoryName(folder);
        // For a profile of C:\Users\name, the text "C:\Users\name\Desktop" becomes
        // "C:\Users\You\Desktop". Matching ignores case, and every occurrence in the text is
        // replaced.
        return parent is null
            ? text
            : text.Replace(folder, System.IO.Path.Combine(parent, PublicUserName), StringComparison.OrdinalIgnoreCase);
    }
}
