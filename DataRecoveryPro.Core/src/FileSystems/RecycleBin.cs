using System.Buffers.Binary;
using System.Text;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>
/// The Windows Recycle Bin, made legible.
///
/// Since Vista, deleting a file with Explorer moves it to the Recycle Bin rather than
/// removing it. But the bin is unreadable as found. Every file arrives as
/// <c>$Rxxxxxx.ext</c>. Its original name and folder survive only in its companion
/// index record <c>$Ixxxxxx.ext</c>.
///
/// <c>$Rxxxxxx.ext</c>  — the trashed file, under its original extension.
/// <c>$Ixxxxxx.ext</c>  — its index record: the original full path and the deletion time.
///
/// So a generic scan reports <c>$R4A2B1.jpg</c> where the claim is "photo.jpg was in
/// Pictures and was deleted yesterday." Reading the <b>index</b> record back turns that
/// into exactly the file it describes, with its real name, its real folder and the time
/// it was binned.
/// </summary>
public static class RecycleBin
{
    /// <summary>The bin's folder name on every modern Windows volume.</summary>
    public const string FolderName = "$Recycle.Bin";

    /// <summary>
    /// True when a path lies inside the Recycle Bin.
    /// </summary>
    public static bool IsInBin(string originalPath)
        => originalPath is not null
           && originalPath.TrimStart('\\').StartsWith(FolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parse one <c>$Ixxxxxx.ext</c> index record.
    ///
    /// <code>
    /// offset  0   8 bytes  version: 1 (Vista) or 2 (Windows 10)
    /// offset  8   8 bytes  original size
    /// offset 16   8 bytes  deletion time, as a Windows FILETIME
    /// v2 only      4 bytes path length, in characters, including the terminating null
    /// then        the original full path, UTF-16, null-terminated
    /// </code>
    ///
    /// Version 2 added the length prefix because a Vista path was capped at 260
    /// characters and a Windows 10 deep path is not.
    /// </summary>
    public static Entry? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 24) return null;

        var version = BinaryPrimitives.ReadInt64LittleEndian(data);
        var size = BinaryPrimitives.ReadInt64LittleEndian(data[8..]);
        var filetime = BinaryPrimitives.ReadInt64LittleEndian(data[16..]);
        if (size < 0) return null;

        string path;
        if (version == 1)
        {
            if (data.Length < 26) return null;
            // Version 1 stores the path in a fixed field of 260 characters (520 bytes).
            var bytes = Math.Min(520, data.Length - 24);
            // Masking with ~1 drops a trailing odd byte, so UTF-16 decoding always sees whole
            // two-byte characters.
            path = Encoding.Unicode.GetString(data.Slice(24, bytes & ~1));
        }
        else if (version == 2)
        {
            if (data.Length < 28) return null;
            var chars = BinaryPrimitives.ReadInt32LittleEndian(data[24..]);
            // A count of zero or below, or one past 32767 characters, rejects the record; the cap
            // also keeps chars * 2 from overflowing an int.
            if (chars is <= 0 or > 32767) return null;     // the longest path Windows allows
            // The read is clipped to the bytes actually present, so a truncated record still
            // yields the part of its path it holds.
            var bytes = Math.Min(chars * 2, data.Length - 28);
            path = Encoding.Unicode.GetString(data.Slice(28, bytes & ~1));
        }
        else
        {
            return null;
        }

        // The stored string ends in a null. Resolution wants the bare path, and
        // nothing downstream needs the terminator.
        var nul = path.IndexOf('\0');
        if (nul >= 0) path = path[..nul];
        // A path needs at least three characters and a backslash to pass; a decoded string with
        // neither is treated as noise and the record is dropped.
        if (path.Length < 3 || path.IndexOf('\\') < 0) return null;  // not an absolute path

        DateTime? deleted = null;
        if (filetime > 0)
        {
            // FromFileTimeUtc throws for values beyond DateTime's range; such a time is left null
            // and the record is still kept.
            try { deleted = DateTime.FromFileTimeUtc(filetime).ToLocalTime(); }
            catch (ArgumentOutOfRangeException) { }
        }

        return new Entry(path, size, deleted);
    }

    /// <summary>
    /// Link each trashed file to its index record and report it as what it was.
    ///
    /// The index records are resolved first into a map, so the renaming then needs no
    /// second pass over the disk.
    /// </summary>
    public static List<RecoverableFile> Resolve(
        IReadOnlyList<RecoverableFile> files, Func<RecoverableFile, byte[]> readHead)
    {
        // Only I/O, invalid-data and argument errors are caught here; any other exception still
        // leaves Resolve.
        byte[] SafeRead(RecoverableFile f)
        {
            try { return readHead(f); }
            // A record the drive will not give back is one that could not be read:
            // the file keeps its $R name rather than vanishing from the list.
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
            { return []; }
        }
        var entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in files)
        {
            if (!f.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase)) continue;
            // Records over 64 KiB are skipped without being read.
            if (f.SizeInBytes > 64 * 1024) continue;                // an index never is
            // The scanner may already have read the record while finding the file: when
            // it is resident in the MFT, its bytes come along and need no second read.
            var data = f.ResidentData is { Length: > 0 } r ? r : SafeRead(f);
            var entry = Parse(data);
            if (entry is null) continue;

            // Where two copies of the same record turn up, prefer the one whose file
            // still exists: that one can be recovered.
            var key = Key(f.OriginalPath, f.Name[2..]);
            // The first parsed copy of a key wins unless a later copy's file exists, in which case
            // the later one replaces it.
            if (!entries.ContainsKey(key) || f.Exists)
                entries[key] = entry;
        }

        var result = new List<RecoverableFile>(files.Count);
        foreach (var f in files)
        {
            // A resolved index file is never shown: it is not what the user deleted,
            // and listing it beside its partner would look like a scanner defect.
            if (f.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase)
                && entries.ContainsKey(Key(f.OriginalPath, f.Name[2..]))) { continue; }

            var translated = Translate(f, entries);
            // A file that cannot be translated is listed unchanged.
            result.Add(translated ?? f);
        }
        return result;
    }

    // An index record and its trashed partner meet on the bin folder and the id that
    // follows the two-letter prefix.
    private static string Key(string folder, string id)
        => $"{(folder ?? "").Trim('\\')}|{id}";

    private static RecoverableFile? Translate(RecoverableFile f, Dictionary<string, Entry> entries)
    {
        // Inside the bin a file sits either directly in the bin folder or inside a
        // trashed folder: $Recycle.Bin\S-1-5-21-…\$R123\photo.jpg. The SID tells
        // recovery nothing the index does not.
        var parts = (f.OriginalPath ?? "").Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two segments means the file is not under a bin folder and a SID folder, so
        // there is nothing to match.
        if (parts.Length < 2) return null;
        var bin = string.Join('\\', parts.Take(2));                  // $Recycle.Bin\S-1-5-…

        string id;
        Entry entry;

        if (parts.Length == 2)
        {
            // In the bin's own folder: the index shares its id, only the prefix differs.
            if (!f.Name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) return null;
            // Key trims backslashes from the folder, so "\$Recycle.Bin\S-1-5-…" and this joined
            // form give the same key.
            if (!entries.TryGetValue(Key(bin, f.Name[2..]), out entry!)) return null;
            return Renamed(f, entry.OriginalPath, entry);
        }

        id = parts[2];
        if (!id.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) return null;

        if (!entries.TryGetValue(Key(bin, id[2..]), out entry!)) return null;

        // Anything the file carried below its trashed folder is kept under the original
        // one, so a restore puts it back where it was. The per-SID folder itself is
        // dropped: its name is an account identifier, not a place the user ever saw
        // the file in.
        var rest = string.Join('\\', parts.Skip(3));
        // For example, an entry path "C:\Docs\Trip" with the file at
        // "$Recycle.Bin\S-1-5-…\$R123\sub\a.jpg" gives "C:\Docs\Trip\sub\a.jpg".
        var originalFull = entry.OriginalPath.TrimEnd('\\') + (rest.Length > 0 ? "\\" + rest : "") + "\\"
            + f.Name;
        return Renamed(f, originalFull, entry);
    }

    private static RecoverableFile Renamed(RecoverableFile f, string originalFullPath, Entry entry)
    {
        // The recorded path is the full one, drive included, with backslashes; the
        // list works with a rooted path and a bare name.
        var path = originalFullPath.Replace('/', '\\');
        var colon = path.IndexOf(':');
        // A colon only within the first three characters counts as a drive letter, so a colon
        // later in the path is left alone.
        if (colon is >= 0 and < 3) path = path[(colon + 1)..];       // "C:\Users\…" → "\Users\…"

        var slash = path.LastIndexOf('\\');
        var name = slash >= 0 ? path[(slash + 1)..] : path;
        // A file directly under the root, such as "\a.txt", has its last slash at 0 and so gets
        // "\" as its folder.
        var folder = slash > 0 ? path[..slash] : "\\";

        // A path ending in a backslash leaves an empty name; the file keeps its bin name and
        // reasons rather than being renamed.
        if (name.Length == 0) return f;       // a record naming a folder: nothing to list

        // The reasons list is copied, so the original record's reasons are not changed.
        var reasons = new List<string>(f.ConfidenceReasons)
        {
            // The bin is the only place recovery gets a name, a folder and a deletion
            // date, so the row's word shows all three.
            entry.Deleted is { } deleted
                ? $"Recycle Bin: its original name and folder were read from the bin's own record; it was sent to the bin on {deleted:dd MMM yyyy, HH:mm}."
                : "Recycle Bin: its original name and folder were read from the bin's own record."
        };

        // A with-expression leaves every other property of the file as the scanner found it.
        return f with
        {
            Name = name,
            // Rooted, since the folder chain always begins at the drive's own root.
            OriginalPath = folder.StartsWith('\\') ? folder : "\\" + folder,
            ConfidenceReasons = reasons,
        };
    }

    /// <summary>One bin index record, resolved.</summary>
    public sealed record Entry(string OriginalPath, long Size, DateTime? Deleted);
}
