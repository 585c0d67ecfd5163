namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// What on this PC must never be write-blocked or written over by a test: the drive Windows
/// runs from, the folders the program runs from and keeps its data in, and the drives that
/// hold a page file.
/// </summary>
public sealed class WriteTestEnvironment
{
    private readonly Func<string, bool> _hasPageFile;

    /// <param name="systemDrive">The root Windows runs from, e.g. <c>C:\</c>.</param>
    /// <param name="protectedFolders">Folders the program runs from or keeps data in.</param>
    /// <param name="hasPageFile">Whether a drive root holds a page file.</param>
    public WriteTestEnvironment(string systemDrive, IReadOnlyList<string> protectedFolders, Func<string, bool> hasPageFile)
    {
        SystemDrive = systemDrive;
        ProtectedFolders = protectedFolders;
        _hasPageFile = hasPageFile;
    }

    /// <summary>The root Windows runs from, e.g. <c>C:\</c>.</summary>
    public string SystemDrive { get; }

    /// <summary>Folders the program runs from or keeps its data in.</summary>
    public IReadOnlyList<string> ProtectedFolders { get; }

    /// <summary>Whether the drive at <paramref name="root"/> (<c>E:\</c>) holds a page file.</summary>
    public bool HasPageFile(string root) => _hasPageFile(root);

    /// <summary>
    /// This PC as it is now: the system drive Windows reports, the given folders, and a page
    /// file wherever one lies at a drive's root.
    /// </summary>
    public static WriteTestEnvironment ThisPc(params string[] protectedFolders)
    {
        var system = Path.GetPathRoot(Environment.SystemDirectory);
        return new WriteTestEnvironment(
            string.IsNullOrEmpty(system) ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "" : system,
            protectedFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList(),
            static root => File.Exists(Path.Combine(root, "pagefile.sys")) || File.Exists(Path.Combine(root, "swapfile.sys")));
    }
}
