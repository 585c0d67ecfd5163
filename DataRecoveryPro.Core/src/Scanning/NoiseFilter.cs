namespace DataRecoveryPro.Core.Scanning;

/// <summary>
/// Decides whether a candidate is one of Windows' / the applications' own noise - thumbnail
/// caches, shell links, lock files, browser caches, profile databases - rather than user
/// data.
/// </summary>
public static class NoiseFilter
{
    /// <summary>Whether the file is noise, judged by its name and original folder.</summary>
    public static bool IsNoise(RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return IsNoise(file.Name, file.OriginalPath);
    }

    /// <summary>Whether the file is metadata of the file system itself: NTFS metadata
    /// streams, Recycle Bin $I records and anything under $Extend.</summary>
    public static bool IsFileSystemMetadata(RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return IsFileSystemMetadata(file.Name, file.OriginalPath);
    }

    public static bool IsFileSystemMetadata(string? name, string? folder)
    {
        // A missing name is not treated as metadata here, unlike IsNoise, which counts it as
        // noise.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        var clean = name.Trim();

        if (clean.Length > 1 && clean[0] == '$' && IsNtfsMetadataName(clean))
        {
            return true;
        }

        // Recycle Bin $I records
        if (clean.Length > 2 && clean[0] == '$' && (clean[1] is 'I' or 'i') && InFolder(folder, "$RECYCLE.BIN"))
        {
            return true;
        }

        // Anything inside a $Extend folder counts as metadata whatever its own name.
        return InFolder(folder, "$Extend");
    }

    public static bool IsNoise(string? name, string? folder)
    {
        // A blank or missing name is always noise, so nameless candidates never reach the
        // user-data lists.
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }
        var clean = name.Trim();

        if (NoiseNames.Contains(clean))
        {
            return true;
        }

        // Ordinal compare here: "~$" has no letters, so case does not matter.
        if (clean.StartsWith("~$", StringComparison.Ordinal))
        {
            return true; // Office lock files
        }

        if (clean.StartsWith(".~lock.", StringComparison.OrdinalIgnoreCase) && clean.EndsWith('#'))
        {
            return true; // LibreOffice lock
        }
        if (clean.StartsWith("~WR", StringComparison.OrdinalIgnoreCase))
        {
            return true; // scratch spool
        }

        if (clean.Length > 1 && clean[0] == '$' && IsNtfsMetadataName(clean))
        {
            return true;
        }

        // Recycle Bin $I records
        if (clean.Length > 2 && clean[0] == '$' && (clean[1] is 'I' or 'i') && InFolder(folder, "$RECYCLE.BIN"))
        {
            return true;
        }

        // Only the last extension counts, so "report.tmp.docx" is kept and "report.docx.tmp" is
        // dropped.
        var extension = Path.GetExtension(clean).TrimStart('.');
        if (extension.Length > 0 && NoiseExtensions.Contains(extension))
        {
            return true;
        }

        if (folder is not null)
        {
            foreach (var segment in NoiseFolders)
            {
                if (InFolder(folder, segment))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Exact whole-name match only; a user file like "$MFT.txt" is not treated as metadata.
    /// </summary>
    private static bool IsNtfsMetadataName(string name) =>
        name.ToUpperInvariant() is "$MFT" or "$TXF" or "$MFTMIRR" or "$LOGFILE" or "$ATTRDEF"
            or "$BADCLUS" or "$REPARSE" or "$USNJRNL" or "$DELETED" or "$VOLUME" or "$BITMAP"
            or "$SECURE" or "$UPCASE" or "$EXTEND" or "$TXFLOG" or "$REPAIR" or "$BOOT"
            or "$TOPS" or "$QUOTA" or "$OBJID" or "$TXFLOG.BLF";

    /// <summary>True when the folder path contains the segment (one or more whole
    /// backslash-separated parts), case-insensitively.</summary>
    private static bool InFolder(string? folder, string segment)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return false;
        }
        // Both sides are wrapped in backslashes so a segment matches whole parts only, e.g. "Temp"
        // matches "\Windows\Temp\x" but not "\Temporary".
        var path = "\\" + folder.Trim('\\') + "\\";
        var part = "\\" + segment.Trim('\\') + "\\";
        return path.Contains(part, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> NoiseNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "thumbs.db", "ehthumbs.db", "ehthumbs_vista.db", ".ds_store", "._.ds_store",
        "iconcache.db", "ntuser.dat", "ntuser.ini", "usrclass.dat", "pagefile.sys", "hiberfil.sys",
        "swapfile.sys", "bootmgr", "bootnxt", "autorun.inf", "folder.jpg.ini"
    };

    private static readonly HashSet<string> NoiseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "tmp", "temp", "lnk", "url", "crdownload", "partial", "part", "regtrans-ms", "blf",
        "log1", "log2", "etl", "evtx", "pf"
    };

    private static readonly string[] NoiseFolders =
    [
        "System Volume Information",
        "$Extend",
        "found.000",
        @"Windows\Prefetch",
        @"Windows\Temp",
        @"AppData\Local\Temp",
        @"AppData\Local\Microsoft\Windows\INetCache",
        @"AppData\Local\Microsoft\Windows\Explorer",
        @"AppData\Local\Google\Chrome\User Data\Default\Cache",
        @"AppData\Local\Microsoft\Edge\User Data\Default\Cache"
    ];
}
