using System.Collections;
using System.Text.RegularExpressions;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Recovery;

/// <summary>
/// The scanned files already sitting intact in a destination folder from a recovery begun
/// earlier: each maps to the file it would be recovered to, whose name and size agree, so an
/// overwrite prompt over them is noise. "(n)" name collisions, which recovery itself writes,
/// are matched by their base name too, with the size check backing a name prompt.
/// </summary>
public sealed class CopiedBefore
{
    /// <summary>
    /// Keyed by reference, so two scan entries that compare equal still each get their own result.
    /// </summary>
    private readonly Dictionary<RecoverableFile, string> _copied = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<RecoverableFile, string> _unfinished = new(ReferenceEqualityComparer.Instance);

    public int Count => _copied.Count;

    /// <summary>
    /// Bytes already recovered (by matched-by-name copies): recovery overwrites most of these in
    /// place, so they come back to the destination's free space, rather than appearing as a
    /// space shortfall.
    /// </summary>
    public long Bytes { get; private set; }

    public int UnfinishedCount => _unfinished.Count;

    public bool IsCopied(RecoverableFile file) => _copied.ContainsKey(file);

    public string? CopiedAt(RecoverableFile file) => _copied.GetValueOrDefault(file);

    public string? UnfinishedAt(RecoverableFile file) => _unfinished.GetValueOrDefault(file);

    private void Copied(RecoverableFile file, string path)
    {
        _copied[file] = path;
        // A negative size adds nothing to Bytes.
        Bytes += Math.Max(0, file.SizeInBytes);
    }

    /// <summary>The recovery's name for a colliding "(n)" copy alongside the file's own name.</summary>
    private static readonly Regex Numbered = new(@"^(?<stem>.*) \(\d{1,4}\)(?<ext>\.[^.]*)?$", RegexOptions.CultureInvariant);

    /// <summary>The destination's own match key: the name with recovery's collision tag removed.</summary>
    internal static string MatchKey(string fileName)
    {
        var match = Numbered.Match(fileName);
        var baseName = match.Success ? match.Groups["stem"].Value + match.Groups["ext"].Value : fileName;
        // Case-insensitive engines: a folder already holding `report.pdf` is already
        // overwritten by a run recovering `Report.pdf`.
        return baseName.ToUpperInvariant();
    }

    /// <summary>
    /// Finds how much of <paramref name="files"/> is already intact in
    /// <paramref name="destinationFolder"/>: each one mapping to the file it would be recovered
    /// to, whose name and size match the scan. The folder is read once and matched by name: a
    /// file at its own planned path counts first; otherwise a same-size "(n)" copy is taken,
    /// preferring one in the file's own folder over one elsewhere.
    /// </summary>
    public static CopiedBefore Find(string destinationFolder, IReadOnlyList<RecoverableFile> files,
        Func<RecoverableFile, IReadOnlyList<string>>? folderOf, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        var result = new CopiedBefore();
        // Nothing to compare, or nowhere to look: the result is empty.
        if (files.Count == 0 || string.IsNullOrWhiteSpace(destinationFolder) || !Directory.Exists(destinationFolder))
        {
            return result;
        }

        var files_ = new List<(RecoverableFile File, string Path, string Key)>(files.Count);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            string path;
            try
            {
                path = Path.GetFullPath(FileRecoveryWriter.PlannedPath(destinationFolder, folderOf?.Invoke(file), file));
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            {
                // A file with no valid planned path is left out of every match.
                continue;
            }

            var key = MatchKey(Path.GetFileName(path));
            files_.Add(new(file, path, key));
            // Only names whose key some scan file shares are sized below, which keeps the folder
            // walk cheap.
            keys.Add(key);
        }

        // Single pass: every destination file whose key matches a scan file.
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var bySizeAndKey = new Dictionary<(string Key, long Size), List<string>>();
        // Reparse points are skipped, so links are not followed and cannot loop the recursive
        // walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint, ReturnSpecialDirectories = false };
        try
        {
            foreach (var file in new DirectoryInfo(destinationFolder).EnumerateFiles("*", options))
            {
                cancellation.ThrowIfCancellationRequested();
                var key = MatchKey(file.Name);
                if (!keys.Contains(key))
                {
                    continue;
                }

                long size;
                try
                {
                    size = file.Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                // Keyed by full path, matching the GetFullPath form of the planned paths looked up
                // later.
                sizes[file.FullName] = size;
                if (!bySizeAndKey.TryGetValue((key, size), out var paths))
                {
                    bySizeAndKey[(key, size)] = paths = [];
                }

                paths.Add(file.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial read just means some of the destination goes unmatched.
        }

        // Each destination file backs at most one scan file, across all three passes.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (file, path, _) in files_)
        {
            // An own-path match is checked first. A scan size of zero or less is unknown, so any
            // size at the planned path counts.
            if (sizes.TryGetValue(path, out var size) && (file.SizeInBytes <= 0 || size == file.SizeInBytes) && claimed.Add(path))
            {
                result.Copied(file, path);
            }
        }

        foreach (var (file, path, key) in files_)
        {
            // Collision copies are matched by name and size only, so an unknown scan size never
            // matches here.
            if (result.IsCopied(file) || file.SizeInBytes <= 0
                || !bySizeAndKey.TryGetValue((key, file.SizeInBytes), out var paths))
            {
                continue;
            }

            // Same-size "(n)" collision copies: the one in the file's own folder if it exists,
            // any other folder's copy otherwise.
            var directory = Path.GetDirectoryName(path);
            string? inSameFolder = null;
            string? elsewhere = null;
            foreach (var candidate in paths)
            {
                if (claimed.Contains(candidate))
                {
                    continue;
                }

                // A same-folder candidate ends the search; otherwise the first unclaimed copy
                // found elsewhere is kept.
                if (string.Equals(Path.GetDirectoryName(candidate), directory, StringComparison.OrdinalIgnoreCase))
                {
                    inSameFolder = candidate;
                    break;
                }

                elsewhere ??= candidate;
            }

            var chosen = inSameFolder ?? elsewhere;
            if (chosen != null && claimed.Add(chosen))
            {
                result.Copied(file, chosen);
            }
        }

        // The same file's unfinished copy: the file's own planned path holding fewer bytes
        // than the scan, as a partially written copy does.
        foreach (var (file, path, key) in files_)
        {
            // Only a strictly smaller file counts; a larger one at the planned path is neither
            // copied nor unfinished.
            if (!result.IsCopied(file) && sizes.TryGetValue(path, out var size) && size < file.SizeInBytes && claimed.Add(path))
            {
                result._unfinished[file] = path;
            }
        }

        return result;
    }
}
