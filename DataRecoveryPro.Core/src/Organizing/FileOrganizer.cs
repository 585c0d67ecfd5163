namespace DataRecoveryPro.Core.Organizing;

using System.Globalization;
using System.IO;
using System.Text;
using Reporting;
using Scanning;

/// <summary>Finds files to check, and copies or moves them into folders by condition and kind.</summary>
/// <remarks>Folders that cannot be read, links and the system's own folders are skipped. A file that cannot be copied or moved is recorded in the report with the reason, and the rest go on.</remarks>
public static class FileOrganizer
{
    /// <summary>The reason given when a file in Windows' or a program's own folders is not moved.</summary>
    public const string ErrorSystemFile = "A file in Windows' or a program's own folders is not moved, as Windows or the program may stop working without it. Copy it instead.";

    /// <summary>
    /// True for a path under the Windows, program or shared program-data folders, or for one of the
    /// skipped system files sitting directly at the base of its drive. The path is made full first,
    /// so a relative path is judged by where it resolves to.
    /// </summary>
    public static bool IsSystemFile(string path)
    {
        string full = Path.GetFullPath(path);
        // A separator is added after each folder so that a sibling such as "Program Files Extra"
        // does not match "Program Files". An empty folder path, as on a system without that
        // folder, is passed over.
        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
            if (folder.Length > 0 && full.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar,
                                                     StringComparison.OrdinalIgnoreCase))
                return true;
        // Only recognised at the base level of its drive.
        return SkippedFiles.Contains(Path.GetFileName(full))
            && string.Equals(Path.GetDirectoryName(full), Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Folders the system keeps for itself, skipped on every drive.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN", "System Volume Information", "$WINDOWS.~BT", "$WinREAgent", "Config.Msi", "Recovery"
    };

    /// <summary>Folders that Windows and its programs own, skipped on the drive Windows is installed on.</summary>
    private static readonly HashSet<string> SystemDriveFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Windows.old", "Program Files", "Program Files (x86)", "ProgramData", "PerfLogs",
        "AppData", "$Windows.~WS", "$SysReset", "$GetCurrent", "OneDriveTemp"
    };

    /// <summary>System files that are never anyone's own files.</summary>
    private static readonly HashSet<string> SkippedFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp"
    };

    /// <summary>
    /// Compares only drive roots, without regard to case; false when the system directory gives no
    /// root.
    /// </summary>
    internal static bool OnSystemDrive(string path)
    {
        string drive = Path.GetPathRoot(Environment.SystemDirectory);
        return drive is { Length: > 0 } && string.Equals(Path.GetPathRoot(Path.GetFullPath(path)),
                                                         drive, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Yields every file's path under <paramref name="root"/>, without the skipped folders and files and without <paramref name="exclude"/>.</summary>
    public static IEnumerable<string> EnumerateFiles(string root, string exclude,
                                                     CancellationToken cancellation = default)
    {
        // On the drive Windows is installed on, its own folders are skipped as well.
        bool systemDrive = OnSystemDrive(root);
        // Links are skipped so that a junction cannot lead the walk back into a folder already
        // walked, or out of the root. Recursion is done by hand, so that each child folder can be
        // checked against the skip lists before it is entered.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false
        };
        // Trimmed and made full in the same way as each child below, so that the excluded folder
        // matches whether or not it was given with a trailing separator. A null exclude skips
        // nothing.
        string? skip = exclude is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(exclude));
        var folders = new Stack<string>();
        folders.Push(root);
        while (folders.Count > 0)
        {
            // Checked once per folder, so a cancelled walk stops before the next folder is listed.
            cancellation.ThrowIfCancellationRequested();
            string folder = folders.Pop();
            List<string> files, subfolders;
            // Both lists are read in full inside the try, since an iterator cannot yield inside a
            // try with a catch. A folder that fails partway gives none of its files.
            try { files = Directory.EnumerateFiles(folder, "*", options).ToList(); subfolders = Directory.EnumerateDirectories(folder, "*", options).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { continue; }      // a folder that cannot be read is skipped

            foreach (string file in files)
                if (!SkippedFiles.Contains(Path.GetFileName(file))) yield return file;

            // Reversed, so that they come off the stack, and out, in the order the folders are listed.
            foreach (string child in subfolders.AsEnumerable().Reverse())
                if (!SkippedFolders.Contains(Path.GetFileName(child))
                    && !(systemDrive && SystemDriveFolders.Contains(Path.GetFileName(child)))
                    && (skip is null || !string.Equals(Path.TrimEndingDirectorySeparator(child), skip,
                                                       StringComparison.OrdinalIgnoreCase)))
                    folders.Push(child);
        }
    }

    /// <summary>Checks every file under the roots, handing each one on as soon as it has been checked.</summary>
    public static Task ScanAsync(IReadOnlyList<string> roots, string? exclude,
                                 Action<FileInspection> found,
                                 CancellationToken cancellation = default) => ScanAsync(roots, exclude, false, found, cancellation);

    /// <param name="readEverything">Passed on to the check of each file.</param>
    public static async Task ScanAsync(IReadOnlyList<string> roots, string? exclude, bool readEverything,
                                       Action<FileInspection> found,
                                       CancellationToken cancellation = default)
    {
        // Two files are checked at a time.
        Func<ValueTuple<string, string>, CancellationToken, ValueTask> work = (item, ct) =>
        {
            // The root is stamped onto the result, so that later steps know which starting place
            // the file was found under.
            found(FileInspector.Inspect(item.Item2, readEverything, ct) with { Root = item.Item1 });
            return ValueTask.CompletedTask;
        };
        // The callback runs on pool threads, up to two at once, so it must be safe to call
        // concurrently.
        await Parallel.ForEachAsync(items(), new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancellation }, work)
                      .ConfigureAwait(false);

        // Files are listed as they are needed, rather than every folder being listed first.
        IEnumerable<(string Root, string File)> items()
        {
            // Roots are walked in the order given; a file reached from two overlapping roots is
            // yielded once for each.
            foreach (string root in roots)
                foreach (string file in EnumerateFiles(root, exclude, cancellation))
                    yield return (root, file);
        }
    }

    /// <summary>The folder name for a starting place: its own name, or for a drive its letter, so that two unnamed drives do not share a folder.</summary>
    public static string RootName(string root)
    {
        string trimmed = Path.TrimEndingDirectorySeparator(root);
        string name = Path.GetFileName(trimmed);
        // A drive root has no file name: "D:\" trims to "D", giving "D Drive".
        if (name.Length > 0) return name;
        string drive = trimmed.TrimEnd(':', '\\', '/');
        return drive.Length > 0 ? drive + " Drive" : "Drive";
    }

    /// <summary>Copies or moves each file into the destination, sorted by condition and kind, and writes a report there.</summary>
    /// <remarks>A failure of one file is recorded against the file and the rest go on. Files in Windows' or a program's own folders are not moved. The report path is null when the report could not be written.</remarks>
    public static (IReadOnlyList<OrganizedFile> Files, string? ReportPath) Organize(IReadOnlyList<FileInspection> files,
                                                                                    OrganizeOptions options,
                                                                                    IProgress<int>? progress = null,
                                                                                    CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(options.Destination);
        // Names are settled once for the whole batch, so every file from the same starting place
        // goes into the same folder.
        Dictionary<string, string> startNames = StartFolderNames(files);
        var done = new List<OrganizedFile>(files.Count);
        foreach (FileInspection file in files)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // Moving is refused for system files, while copying is still allowed.
                if (options.Move && IsSystemFile(file.Path))
                { done.Add(new OrganizedFile(file, null, ErrorSystemFile)); continue; }
                // The key is trimmed in the same way StartFolderNames trims it, or the lookup
                // would miss. Unique checks and then the copy or move writes, so another writer in
                // between can still raise an IOException, which is recorded as a failure.
                string target = Unique(TargetPath(file, options, startNames[Path.TrimEndingDirectorySeparator(StartFolder(file))]));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (options.Move)
                    File.Move(file.Path, target);
                else
                {
                    // Copy never overwrites, relying on Unique to have found a free name.
                    File.Copy(file.Path, target);
                    KeepDates(file.Path, target);
                }
                done.Add(new OrganizedFile(file, target, null));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or System.Security.SecurityException
                                      or ArgumentException or NotSupportedException)
            { done.Add(new OrganizedFile(file, null, Diagnostics.PlainError.For(e))); }
            // Reports the count handled so far, failures included.
            progress?.Report(done.Count);
        }

        // Time is local and written to the second, so two runs in the same second would share one
        // name.
        string? report = Path.Combine(options.Destination,
                                      $"Damage File Report {DateTime.Now:yyyy-MM-dd HHmmss}.csv");
        try { WriteReport(report, done, options.ConditionFolder, options.Move); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { report = null; }
        return (done, report);
    }

    /// <summary>Gives a copy the creation and last-write times of its source.</summary>
    /// <remarks>A failure here is ignored, as a copy made without the dates is still a copy.</remarks>
    private static void KeepDates(string source, string target)
    {
        try
        {
            // UTC is used so that a change of zone or of daylight saving does not shift the times.
            File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(source));
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>The place a file was found under: its root, or where it has none, its own folder.</summary>
    private static string StartFolder(FileInspection file) => file.Root is { Length: > 0 } root
        ? root
        : Path.GetDirectoryName(file.Path)!;

    /// <summary>Assigns each distinct starting place one folder name, numbered where two names would clash.</summary>
    private static Dictionary<string, string> StartFolderNames(IEnumerable<FileInspection> files)
    {
        // Starting places are trimmed of a trailing separator, so the same place keys alike.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files.Select(f => Path.TrimEndingDirectorySeparator(StartFolder(f))).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string name = Safe(RootName(file));
            string chosen = name;
            // The first place keeps the plain name, and later clashes become "D Drive (2)", "D
            // Drive (3)" and so on. The set is not case sensitive, matching Windows paths.
            for (int clash = 2; !taken.Add(chosen); clash++)
                chosen = $"{name} ({clash})";
            names[file] = chosen;
        }
        return names;
    }

    /// <summary>The path a file goes to.</summary>
    /// <remarks>Its place relative to the place it was found at is kept, so that a folder keeps its files together, and each starting place is kept apart from every other.</remarks>
    public static string TargetPath(FileInspection file, OrganizeOptions options, string? startName = null)
    {
        string start = StartFolder(file);
        string relative = Path.GetRelativePath(start, file.Path);
        // A file outside its starting place would climb out of the destination, so it keeps only
        // its own name.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            relative = file.Name;
        // A name with no extension has one added, since ChangeExtension would do the same but is
        // written out for clarity of intent: "photo" becomes "photo.jpg".
        if (options.CorrectExtensions && file.SuggestedExtension is { } extension)
            relative = file.Extension.Length == 0
                ? relative + "." + extension
                : Path.ChangeExtension(relative, extension);
        var parts = new List<string> { options.Destination };
        if (options.Layout != OrganizeLayout.SourceTree)
            parts.Add(Safe(options.ConditionFolder(file.Damage)));
        if (options.Layout == OrganizeLayout.ByConditionAndKind)
            parts.Add(Safe(options.TypeFolder(file.Category)));
        // Without a name from the batch, the name is worked out from this file alone and may clash
        // with another place's.
        parts.Add(startName ?? Safe(RootName(start)));
        parts.Add(relative);
        return Path.Combine(parts.ToArray());
    }

    /// <summary>The path itself if it is free, otherwise the first free one with a number added to the name.</summary>
    internal static string Unique(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        string folder = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // Endless until a free name is found: "a.txt" becomes "a (2).txt", then "a (3).txt".
        for (int clash = 2; ; clash++)
        {
            string candidate = Path.Combine(folder, $"{name} ({clash}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>A name with characters a file name cannot have replaced, and no empty names.</summary>
    internal static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        // Windows drops trailing dots and spaces from names, so they are trimmed; a name left
        // empty becomes "_".
        return cleaned.Trim().TrimEnd('.') is { Length: > 0 } ok ? ok : "_";
    }
    public static string EnglishStatusFolder(FileHealth status) => status switch
    {
        FileHealth.Healthy => "Healthy", FileHealth.Empty => "Empty", FileHealth.HeaderWiped => "Header Wiped",
        FileHealth.Damaged => "Damaged", FileHealth.Incomplete => "Incomplete",
        FileHealth.WrongExtension => "Wrong Extension", FileHealth.Unrecognised => "Unrecognised",
        FileHealth.NotChecked => "Not Checked", _ => "Unreadable"
    };

    public static string EnglishConditionName(DamageKind damage) => damage switch
    {
        DamageKind.None => "Healthy", DamageKind.Empty => "Empty", DamageKind.StartDamaged => "Start Damaged",
        DamageKind.PartlyDamaged => "Partly Damaged", DamageKind.EndMissing => "End Missing",
        DamageKind.WrongExtension => "Wrong Extension", DamageKind.Unreadable => "Unreadable",
        _ => "Not Judged"
    };

    public static string EnglishTypeFolder(FileCategory category) => category switch
    {
        FileCategory.Photo => "Photos", FileCategory.Video => "Videos", FileCategory.Audio => "Audio",
        FileCategory.Document => "Documents", FileCategory.Archive => "Archives", FileCategory.Email => "E-mail",
        _ => "Other"
    };

    /// <summary>Writes a CSV report with a heading line and one line per file: its condition and details, what was done with it, where it went, and what went wrong where it failed.</summary>
    public static void WriteReport(string path, IEnumerable<OrganizedFile> files,
                                   Func<DamageKind, string>? conditionName = null,
                                   bool moved = true)
    {
        conditionName ??= EnglishConditionName;
        var csv = new StringBuilder();
        csv.AppendLine("Condition,Name,Original path,Size (bytes),Extension,Contents,Suggested extension,Reason,Action,New path,Error");
        foreach (OrganizedFile organized in files)
        {
            FileInspection file = organized.File;
            csv.AppendLine(string.Join(',',
                Reporting.ReportWriter.Csv(conditionName(file.Damage)),
                Reporting.ReportWriter.Csv(file.Name),
                Reporting.ReportWriter.Csv(file.Path),
                file.Size.ToString(CultureInfo.InvariantCulture),
                Reporting.ReportWriter.Csv(file.Extension),
                Reporting.ReportWriter.Csv(file.Content?.Description ?? ""),
                Reporting.ReportWriter.Csv(file.SuggestedExtension ?? ""),
                Reporting.ReportWriter.Csv(file.Reason),
                organized.NewPath is null && organized.Error is null ? "" : organized.Done ? (moved ? "Moved" : "Copied") : "Failed",
                Reporting.ReportWriter.Csv(organized.NewPath ?? ""),
                Reporting.ReportWriter.Csv(organized.Error ?? "")));
        }
        // A byte order mark is written so that spreadsheet programs read the file as UTF-8.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }
}
