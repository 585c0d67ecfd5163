using System.IO;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// Why a disk must not be write-tested — the test erases every sector of it — or null where it may
/// be. The refusals are checked in order and the first that applies is given, in English (the
/// page translates it).
/// </summary>
public static class WriteTestGuard
{
    public static string? Refusal(PhysicalDisk disk, WriteTestEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(disk);
        ArgumentNullException.ThrowIfNull(environment);

        // "e:\" and "E:" compare alike once the backslash is trimmed and the letter upper-cased.
        var letters = disk.Volumes
            .Select(v => v.DriveLetter?.TrimEnd('\\').ToUpperInvariant())
            .Where(l => !string.IsNullOrEmpty(l))
            .Select(l => l!)
            .ToList();

        if (letters.Contains(environment.SystemDrive.TrimEnd('\\').ToUpperInvariant()))
            return "Windows runs from this disk. The write test erases the whole disk, so it cannot be run on it.";

        foreach (var folder in environment.ProtectedFolders)
        {
            var drive = Path.GetPathRoot(folder)?.TrimEnd('\\').ToUpperInvariant();
            if (!string.IsNullOrEmpty(drive) && letters.Contains(drive))
                return "DRE Pro runs from this disk or keeps its data on it. The write test erases the whole disk, so it cannot be run on it.";
        }

        if (letters.Any(l => environment.HasPageFile(l + "\\")))
            return "Windows keeps a page file on this disk. The write test erases the whole disk, so it cannot be run on it.";

        // Erasing one member of a spanned volume breaks the whole volume on the other disks too.
        if (disk.Volumes.Any(v => v.DiskNumbers.Count > 1))
            return "A volume on this disk spans other disks too. Erasing this disk would break it on all of them.";

        if (disk.WriteBlocked == true)
            return "This disk is write-blocked. Allow writes to it in Write Blocker before testing it.";

        if (disk.Bus == StorageBus.Spaces)
            return "This is a Storage Spaces disk. Test the physical disks behind it instead.";

        return null;
    }
}
