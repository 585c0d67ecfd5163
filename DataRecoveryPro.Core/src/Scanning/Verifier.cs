namespace DataRecoveryPro.Core.Scanning;

/// <summary>A contiguous run of a file's content. A file's extents form an ordered recipe that rebuilds it. Negative offsets mark holes and literals; literals are indexes
/// into <see cref="RecoverableFile.Literals" />.</summary>
public readonly record struct DataExtent(long Offset, long Length)
{
    /// <summary>A sparse run: <paramref name="length" /> zero bytes, allocated nowhere.</summary>
    public static DataExtent Hole(long length) => new(-1, length);

    /// <summary>Bytes kept in <see cref="RecoverableFile.Literals" />, at that position.</summary>
    public static DataExtent Literal(int index, long length) => new(-2 - index, length);

    /// <summary>Not backed by the container: a hole or a literal.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsHole => Offset < 0;

    /// <summary>Inline bytes kept in the file's own recipe.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsLiteral => Offset <= -2;

    /// <summary>
    /// Inverse of Literal: offset -2 gives index 0, offset -5 gives index 3. Read it only where
    /// IsLiteral holds, since a hole's -1 yields index -1.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int LiteralIndex => (int)(-2 - Offset);
}

/// <summary>One file on the device, with where its content lies and how far it can be recovered.</summary>
public sealed record RecoverableFile
{
    public required int Id { get; init; }
    public required string Name { get; set; }
    public bool FirstCharacterLost { get; init; }
    public string? OriginalPath { get; init; }
    public required long SizeInBytes { get; set; }
    public required long DataOffset { get; set; }
    /// <summary>
    /// Extents are applied in order, so reordering them rebuilds a different file; holes and
    /// literals sit between container runs without touching the device.
    /// </summary>
    public IReadOnlyList<DataExtent> Extents { get; set; } = [];

    /// <summary>
    /// Raw bytes held with the record itself rather than read from the device at DataOffset.
    /// </summary>
    public byte[]? ResidentData { get; set; }

    /// <summary>The parts carried inline in the file's own recipe, named by <see cref="DataExtent.LiteralIndex" />.</summary>
    public IReadOnlyList<byte[]> Literals { get; set; } = [];

    /// <summary>Which of <see cref="Literals" /> hold a photo recipe (<see cref="Repair.PhotoPicture.IsRecipe" />).</summary>
    public IReadOnlyList<int> RecipeLiterals { get; set; } = [];

    /// <summary>The bytes of a literal, expanded where it was recorded as a photo recipe.</summary>
    public byte[] LiteralBytes(int index) =>
        RecipeLiterals.Contains(index) && Repair.PhotoPicture.IsRecipe(Literals[index])
            ? Repair.PhotoPicture.Expand(Literals[index])
            : Literals[index];

    public string? RepairNote { get; set; }
    public int? RepairedFromId { get; init; }

    public bool IsDamaged { get; set; }

    public bool AwaitingCheck { get; set; }

    public DateTime? Modified { get; init; }

    /// <summary>The stored form when the content was compressed.</summary>
    public CompressedContent? Compression { get; set; }

    public bool Exists { get; init; }
    public string? VolumeKey { get; init; }
    public required DiscoveryMethod Method { get; init; }
    public required RecoveryConfidence Confidence { get; set; }
    public FileCondition Condition { get; init; }
    public bool IsSystemFile { get; init; }

    /// <summary>
    /// Only the Recoverable condition counts; every other condition leaves the file unrecoverable
    /// here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsRecoverable => Condition == FileCondition.Recoverable;

    /// <summary>
    /// System files stay unselected even when recoverable, so a default restore leaves them out
    /// unless chosen.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool SelectedByDefault => IsRecoverable && !IsSystemFile;

    public IReadOnlyList<string> ConfidenceReasons { get; set; } = [];

    /// <summary>
    /// Keeps only the last extension without its dot, lowercased: "Photo.Backup.JPG" gives "jpg",
    /// and a name with no dot gives an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Extension => Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Derived from Name on each read and never serialized, so renaming a file moves it to another
    /// category.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public FileCategory Category => CategoryOf(Extension);

    /// <summary>
    /// Matching is exact and case-sensitive, so callers pass a lowercased extension without its
    /// dot; Extension already does.
    /// </summary>
    public static FileCategory CategoryOf(string extension) => extension switch
    {
        "jpg" or "jpeg" or "jpe" or "jfif" or "png" or "gif" or "bmp" or "dib" or "tif" or "tiff" or "heic" or "heif" or "avif" or "webp"
            or "psd" or "psb" or "ico" or "eps" or "svg" or "cr2" or "cr3" or "crw" or "nef" or "nrw" or "arw" or "srf" or "sr2" or "dng"
            or "raf" or "orf" or "rw2" or "pef" or "srw" or "x3f" or "3fr" or "iiq" or "kdc" or "mrw" or "erf" or "jp2" or "j2k" or "jxl"
            or "tga" or "pcx" or "xcf" or "ai" or "indd" => FileCategory.Photo,
        "mp4" or "mov" or "avi" or "mkv" or "wmv" or "m4v" or "3gp" or "3g2" or "webm" or "flv" or "mts" or "m2ts" or "ts" or "mpg"
            or "mpeg" or "m2v" or "vob" or "mxf" or "asf" or "rm" or "rmvb" or "ogv" or "f4v" or "insv" or "lrv" or "braw" or "r3d"
            or "dav" or "h264" or "h265" or "264" or "265" or "hevc" => FileCategory.Video,
        "mp3" or "wav" or "flac" or "aac" or "ogg" or "oga" or "opus" or "m4a" or "m4b" or "m4r" or "mid" or "midi" or "wma" or "aif"
            or "aiff" or "amr" or "ape" or "ac3" or "dts" or "caf" or "au" or "ra" => FileCategory.Audio,
        "pdf" or "doc" or "docx" or "docm" or "dot" or "dotx" or "xls" or "xlsx" or "xlsm" or "xlsb" or "ppt" or "pptx" or "pptm" or "pps"
            or "ppsx" or "txt" or "rtf" or "odt" or "ods" or "odp" or "csv" or "md" or "pages" or "numbers" or "key" or "epub" or "xps"
            or "wpd" or "wps" or "dwg" or "dxf" or "vsd" or "vsdx" or "pub" or "one" or "tex" or "html" or "htm" or "xml" or "json"
            or "sqlite" or "db" or "mdb" or "accdb" => FileCategory.Document,
        "zip" or "rar" or "7z" or "tar" or "gz" or "tgz" or "bz2" or "xz" or "zst" or "lz" or "lzma" or "cab" or "jar" or "apk" or "ipa"
            or "iso" or "img" or "dmg" or "vhd" or "vhdx" or "vmdk" or "qcow2" or "wim" or "arj" or "lzh" or "z" or "deb"
            or "rpm" => FileCategory.Archive,
        "pst" or "ost" or "eml" or "msg" or "mbox" or "emlx" or "olm" or "nsf" or "dbx" or "edb" => FileCategory.Email,
        _ => FileCategory.Other,
    };
}
