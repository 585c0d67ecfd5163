namespace DataRecoveryPro.App.Services;

/// <summary>
/// One disc image on disk, described for the scan page's picker: what the file is called, where it
/// is, how big it is, and when it was last touched. Files that have gone missing or unreadable are
/// left out of the list rather than offered as a choice that would immediately fail.
/// </summary>
public sealed record DiskImageFile(string Path, long Size, DateTime Modified)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

    public string SizeText => DataRecoveryPro.Core.Safety.DestinationGuard.FormatBytes(Size);
    public string ModifiedText => Modified.ToString("dd MMM yyyy, hh:mm tt");

    static readonly string[] Extensions = [".img", ".dd", ".raw"];

    /// <summary>
    /// Images in the recovery folder, newest first, with the last one used included if it still
    /// exists, even if it doesn't carry one of those extensions.
    /// </summary>
    public static IReadOnlyList<DiskImageFile> Find(string folder, string? lastImage)
    {
        // Keyed by path ignoring case, so the last image used, if it is also in the folder,
        // appears once rather than twice.
        var found = new Dictionary<string, DiskImageFile>(StringComparer.OrdinalIgnoreCase);

        void Add(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                // A file that vanished or can't be read is skipped here instead of failing the
                // whole list.
                if (info.Exists) found[path] = new DiskImageFile(path, info.Length, info.LastWriteTime);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        }

        try
        {
            // A blank or missing folder gives no folder entries, but the last image can still be
            // listed below.
            if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                foreach (var file in System.IO.Directory.EnumerateFiles(folder))
                    if (Extensions.Contains(System.IO.Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                        Add(file);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }

        // Added after the folder scan, so it overwrites any folder entry for the same path with
        // identical data.
        if (!string.IsNullOrWhiteSpace(lastImage))
            Add(lastImage);

        // Newest first by last write time; an empty folder and no last image give an empty list.
        return found.Values.OrderByDescending(f => f.Modified).ToList();
    }
}
