namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// What a scan's list of finds comes to: how many there are, how many can come back, and how
/// many of the rest the drive erased, other files overwrote, or are only fragments or damaged records.
/// </summary>
public sealed record FindTally
{
    /// <summary>The files listed, each counted once.</summary>
    public int Total { get; init; }

    /// <summary>Listed files whose content the scan found still there.</summary>
    public int Recoverable { get; init; }

    /// <summary>Listed files whose content the drive erased (TRIM).</summary>
    public int Zeroed { get; init; }

    /// <summary>Listed files whose space other files now use.</summary>
    public int Overwritten { get; init; }

    /// <summary>Listed pieces of files that cannot be placed whole.</summary>
    public int Fragments { get; init; }

    /// <summary>Listed records too damaged to place.</summary>
    public int DamagedRecords { get; init; }

    /// <summary>Listed files that belong to the operating system.</summary>
    public int SystemFiles { get; init; }

    /// <summary>Finds by content that start where a listed file of the same kind does, shown once.</summary>
    public int SeenTwice { get; init; }

    /// <summary>Counts a list of finds; a carve that is the same file as one already counted is counted once.</summary>
    public static FindTally Of(IEnumerable<RecoverableFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        int total = 0, recoverable = 0, zeroed = 0, overwritten = 0, fragments = 0, damaged = 0, system = 0, twice = 0;
        var listed = new HashSet<(long Start, FileCategory Category)>();
        var all = files as IReadOnlyCollection<RecoverableFile> ?? files.ToList();
        // Files found through their records are listed first, so a carve of the same content is the one left out.
        foreach (var file in all.Where(f => f.Method != DiscoveryMethod.Signature))
        {
            if (ResultFolders.ContentStart(file) is { } start)
                listed.Add((start, file.Category));
        }
        foreach (var file in all.OrderBy(f => f.Method == DiscoveryMethod.Signature ? 1 : 0))
        {
            if (file.Method == DiscoveryMethod.Signature)
            {
                if (ResultFolders.IsListedAlready(file, listed))
                {
                    twice++;
                    continue;
                }
                if (ResultFolders.ListedKey(file) is { } key)
                    listed.Add(key);
            }
            total++;
            if (file.IsSystemFile) system++;
            switch (file.Condition)
            {
                case FileCondition.Recoverable: recoverable++; break;
                case FileCondition.ZeroedByDrive: zeroed++; break;
                case FileCondition.Overwritten: overwritten++; break;
                case FileCondition.Fragment: fragments++; break;
                case FileCondition.DamagedRecord: damaged++; break;
            }
        }
        return new FindTally
        {
            Total = total, Recoverable = recoverable, Zeroed = zeroed, Overwritten = overwritten,
            Fragments = fragments, DamagedRecords = damaged, SystemFiles = system, SeenTwice = twice,
        };
    }

    /// <summary>The tally in words, for the log and the summary.</summary>
    public string Describe()
    {
        var text = $"{Total:N0} {(Total == 1 ? "file" : "files")} identified, {Recoverable:N0} recoverable";
        var parts = new List<string>();
        if (Zeroed > 0) parts.Add($"{Zeroed:N0} erased by the drive");
        if (Overwritten > 0) parts.Add($"{Overwritten:N0} overwritten");
        if (Fragments > 0) parts.Add($"{Fragments:N0} fragments");
        if (DamagedRecords > 0) parts.Add($"{DamagedRecords:N0} damaged records");
        if (SystemFiles > 0) parts.Add($"{SystemFiles:N0} system files");
        return parts.Count == 0 ? text : text + " (" + string.Join(", ", parts) + ")";
    }
}
