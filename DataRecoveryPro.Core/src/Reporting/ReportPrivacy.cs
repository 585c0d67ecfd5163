using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// Privacy helpers for anything that leaves the machine with the user — bundle reports and
/// send-for-analysis: paths are reduced to a meaningful-but-not-identifying form, and
/// khôi phục's own source/destination folders are replaced by a role ("source folder" /
/// "destination folder") since those can name a person.
/// </summary>
public static partial class ReportPrivacy
{
    /// <summary>
    /// A folder reduced to a form that keeps what an examiner/analyst needs (the folder NAME —
    /// project / ticket / case labels are legitimate) and drops the drive
    /// letter + user names above it: <c>D:\Users\…\CaseFolder\</c> → <c>…\CaseFolder</c>;
    /// a bare drive <c>D:\</c> → <c>D:\</c>.
    /// </summary>
    public static string ShortFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var trimmed = path.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        if (name.Length == 0)
        {
            // Bare drive root ("D:") — keep it, it's not a person.
            return trimmed.Length > 3 ? "" : trimmed + "\\";
        }

        // "D:\Users\Ann\CaseFolder" becomes "…\CaseFolder"; a lone name with nothing above it is
        // returned unchanged.
        return trimmed.Length > name.Length ? "…\\" + name : name;
    }

    /// <summary>
    /// A file reduced to its place INSIDE a root when it lives under one (the usual case): the
    /// root (and user names above it) drops out, while its folder structure AND file name are
    /// kept — an examiner can still see what was recovered ("Cases\CaseFolder\CV.pdf")
    /// without learning the person's or drive's identity. A path outside the root falls back to
    /// just the file name.
    /// </summary>
    public static string InsideFolder(string path, string root)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (!string.IsNullOrEmpty(root))
        {
            try
            {
                var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
                // A result starting with ".." lies outside the root, and a rooted result means
                // another drive; both fall back to the file name.
                if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                {
                    return relative;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Unrelated/odd paths — fall through to the bare file name.
            }
        }

        return Path.GetFileName(path);
    }

    /// <summary>
    /// Scrubs free text: the given folders (longest first), the current user's own home folder,
    /// Windows device paths (a recovered PNG's ICC-profile drive leak — "the drive"),
    /// and volume GUID paths ("a volume").
    /// </summary>
    public static string Scrub(string text, params string[] folders)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        // Longest first, so a nested folder such as D:\Cases\CaseFolder is replaced before its
        // parent D:\Cases can cut it apart.
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).OrderByDescending(f => f.Length))
        {
            var trimmed = folder.TrimEnd('\\', '/');
            // Bare drive roots like "D:" or "D:\" are skipped; replacing them would rewrite every
            // path on that drive.
            if (trimmed.Length > 3)
            {
                text = text.Replace(trimmed, ShortFolder(trimmed), StringComparison.OrdinalIgnoreCase);
            }
        }

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3)
        {
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // Runs after the folder and profile replacements, so a device path that was part of a
        // replaced folder is already gone; the pattern matches both \\.\ and \\?\ prefixes.
        text = DevicePath().Replace(text, "the drive");
        // A volume path like \\?\Volume{36 hex-or-dash chars}\ would not match DevicePath, so it
        // gets its own pass, taking the trailing backslash along with it.
        return VolumeGuid().Replace(text, "a volume");
    }

    [GeneratedRegex(@"\\\\[.?]\\(?:PhysicalDrive\d+|Harddisk\d+\\?(?:Partition\d+)?|[A-Za-z]:)", RegexOptions.IgnoreCase)]
    private static partial Regex DevicePath();

    [GeneratedRegex(@"\\\\\?\\Volume\{[0-9a-fA-F-]{36}\}\\?", RegexOptions.IgnoreCase)]
    private static partial Regex VolumeGuid();
}
