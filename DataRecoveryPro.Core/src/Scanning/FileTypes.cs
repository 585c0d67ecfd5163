namespace DataRecoveryPro.Core.Scanning;

/// <summary>The single list of extensions the app counts and shows: common file kinds a person
/// would look for.</summary>
public static class FileTypes
{
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        // Images and photo RAW
        "jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "tif", "tiff", "heic",
        "heif", "avif", "webp", "psd", "psb",
        "cr2", "cr3", "crw", "nef", "nrw", "arw", "srf", "sr2", "dng", "raf",
        "orf", "rw2", "pef", "srw", "x3f", "3fr", "iiq", "kdc", "mrw", "erf",
        "jp2", "jxl", "ai", "indd", "svg", "eps",
        // Video
        "mp4", "mov", "avi", "mkv", "wmv", "m4v", "3gp", "3g2", "webm", "flv",
        "mts", "m2ts", "mpg", "mpeg", "vob", "asf", "rm", "rmvb", "ogv", "f4v",
        "insv", "lrv", "braw", "r3d", "mxf", "dav", "h264", "h265", "264", "265",
        // Audio
        "mp3", "wav", "flac", "aac", "ogg", "oga", "opus", "m4a", "m4b", "wma",
        "aif", "aiff", "amr", "ape", "ac3", "mid", "midi",
        // Documents
        "pdf", "doc", "docx", "docm", "dot", "dotx", "xls", "xlsx", "xlsm", "xlsb",
        "ppt", "pptx", "pptm", "pps", "ppsx", "txt", "rtf", "odt", "ods", "odp",
        "csv", "pages", "numbers", "key", "epub", "xps", "wpd", "wps", "pub",
        "one", "vsd", "vsdx", "mdb", "accdb", "dwg", "dxf",
        // Archives and disk images
        "zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz", "zst", "iso", "img",
        "dmg", "vhd", "vhdx", "vmdk", "qcow2", "e01",
        // Phone exports, mail
        "apk", "ipa", "pst", "ost", "eml", "msg", "mbox", "emlx", "olm", "nsf",
        "dbx", "edb"
    };

    /// <summary>Case-insensitive; leading dots allowed.</summary>
    public static bool IsCommon(string extension) =>
        Common.Contains(extension.TrimStart('.'));

    /// <summary>Whether the file's extension is one of the common kinds.</summary>
    public static bool IsCommon(RecoverableFile file) =>
        IsCommon(file.Extension);

    /// <summary>Numbering prefix for a file with no original name, by its category.</summary>
    public static string RawPrefix(FileCategory category) => category switch
    {
        FileCategory.Photo => "IMG",
        FileCategory.Video => "VID",
        FileCategory.Audio => "AUD",
        FileCategory.Document => "DOC",
        FileCategory.Archive => "ARC",
        FileCategory.Email => "MAIL",
        _ => "FILE"
    };

    /// <summary>A numbered name for a file with no original name, prefixed by its category.</summary>
    public static string RawName(string extension, int sequence)
    {
        // The extension is lower-cased and stripped of leading dots before both the category
        // lookup and the name.
        var ext = extension.TrimStart('.').ToLowerInvariant();
        var prefix = RawPrefix(RecoverableFile.CategoryOf(ext));
        // Sequence is zero-padded to five digits, e.g. "JPG", 42 gives IMG_00042.jpg; an empty
        // extension gives no trailing dot.
        return ext.Length == 0 ? $"{prefix}_{sequence:D5}" : $"{prefix}_{sequence:D5}.{ext}";
    }
}
