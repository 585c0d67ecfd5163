using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Interop;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace DataRecoveryPro.Core.Safety;

/// <summary>
/// Decides whether a folder chosen for recovered files is safe, given the drive being recovered.
///
/// Writing recovered files back onto the source can overwrite the very free space holding the data
/// that has not been recovered yet, and that loss cannot be undone. The user must be able to choose
/// any location they like, but it has to be an informed choice.
/// This guard supplies the verdict. It is only advice: it cannot and does not prevent writes.
///
/// A "place" here is the physical storage under a folder — the volume the folder actually lives on,
/// not the folder's spelling. Comparing paths as text misses the ordinary case of a hard drive's
/// partition rendered as a mount point (<c>C:\mnt\data</c>), where the text never touches the drive
/// letter that identifies the source. Places are compared by volume, and mapped to physical disks so
/// that spanned, striped, mirrored and dynamic volumes are covered by every disk that stores them.
/// </summary>
public sealed class DestinationGuard
{
  private readonly Func<string, IReadOnlyList<int>> _diskNumbersForVolume;
  private readonly Func<string, string?> _volumeOf;
  private readonly Func<string, string?> _networkShareOf;
  private readonly Func<IReadOnlyList<string>> _driveRoots;

  public DestinationGuard()
    : this(DisksOf, VolumeOf, NetworkShareOfDrive, LocalDriveRoots)
  {
  }

  /// <param name="diskNumbersForVolume">
  /// Maps a volume root (<c>C:\</c>) or volume device name to the physical disk numbers backing it,
  /// returning an empty array when that cannot be determined. This is injected so the guard can be
  /// tested without real volumes.
  /// </param>
  public DestinationGuard(Func<string, IReadOnlyList<int>> diskNumbersForVolume)
    : this(diskNumbersForVolume, static _ => null)
  {
  }

  internal DestinationGuard(Func<string, IReadOnlyList<int>> diskNumbersForVolume, Func<string, string?> volumeOf)
    : this(diskNumbersForVolume, volumeOf, static _ => null, () => Array.Empty<string>())
  {
  }

  /// <param name="networkShareOf">Moniker for a mapped drive, or null. Injected so tests need no network.</param>
  /// <param name="driveRoots">Locally present drives, for <see cref="SafeDriveRoots"/>.</param>
  internal DestinationGuard(
    Func<string, IReadOnlyList<int>> diskNumbersForVolume,
    Func<string, string?> volumeOf,
    Func<string, string?> networkShareOf,
    Func<IReadOnlyList<string>> driveRoots)
  {
    _diskNumbersForVolume = diskNumbersForVolume;
    _volumeOf = volumeOf;
    _networkShareOf = networkShareOf;
    _driveRoots = driveRoots;
  }

  /// <summary>Decides for one source disk.</summary>
  public DestinationCheck Check(string destinationPath, int sourceDiskNumber, long? requiredFreeBytes = null)
    => Check(destinationPath, RecoverySource.Disk(sourceDiskNumber), requiredFreeBytes);

  /// <summary>
  /// Decides for a multi-disk source. The destination is blocked if it lies on any disk involved —
  /// disk 0 of a RAID5 is as untouchable as disk 1 — not merely on the first of them.
  /// This overload exists only for callers that already know the disks; a source opened from an
  /// image or a virtual disk cannot be identified from its files and must go through
  /// <see cref="Check(string, RecoverySource, long?)"/> with the paths.
  /// </summary>
  public DestinationCheck Check(string destinationPath, IReadOnlyList<int> sourceDiskNumbers, long? requiredFreeBytes = null)
  {
    ArgumentNullException.ThrowIfNull(sourceDiskNumbers);
    // Negative disk numbers are dropped, and duplicates and order are removed. If nothing is left,
    // the source is RecoverySource.None, so the destination is judged without any disk to compare
    // against.
    var disks = sourceDiskNumbers.Where(n => n >= 0).Distinct().Order().ToList();
    return Check(destinationPath, disks.Count == 0 ? RecoverySource.None : new RecoverySource { DiskNumbers = disks }, requiredFreeBytes);
  }

  public DestinationCheck Check(string destinationPath, RecoverySource source, long? requiredFreeBytes = null)
  {
    ArgumentNullException.ThrowIfNull(source);

    if (string.IsNullOrWhiteSpace(destinationPath))
      return new DestinationCheck(DestinationVerdict.Blocked,
        "Choose a destination folder.",
        "No destination has been selected yet.");

    string full;
    try
    {
      // The path is normalised before GetFullPath, so a device prefix cannot survive into root and
      // volume comparisons, and a quoted or slash-separated path is accepted.
      full = Path.GetFullPath(Normalise(destinationPath));
    }
    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
    {
      return new DestinationCheck(DestinationVerdict.Blocked,
        "That destination path cannot be used.",
        "Windows does not accept this path. Choose a folder with Browse instead of typing it.");
    }

    var root = Path.GetPathRoot(full);
    if (string.IsNullOrEmpty(root))
      return new DestinationCheck(DestinationVerdict.Blocked,
        "That destination path cannot be used.",
        "The path has no drive. Choose a folder on a specific drive.");

    var dest = Locate(full);
    var src = Resolve(source);

    // A share served by this computer itself may be the drive being recovered, and that cannot be
    // told through the share, so it is refused rather than treated as an ordinary network location.
    if (dest.LoopbackShare)
      return new DestinationCheck(DestinationVerdict.Blocked,
        "This network path leads back to this computer.",
        $"{dest.Share} is a folder shared from this PC, so it may be on the drive being recovered and " +
        "that cannot be checked through the share. Choose the same folder by its drive letter instead.");

    if (dest.Share is { } share)
    {
      // A network share holds no local disk, so the disk comparison cannot see it. But writing
      // recovered files onto the very share an image is read from is still writing around it.
      if (src.Shares.Contains(share))
        return new DestinationCheck(DestinationVerdict.Blocked,
          "This share holds the image being recovered.",
          $"The image or vault being read is stored on {share}. Writing recovered files there can " +
          "overwrite the space around it. Choose a different drive or network share.");

      return new DestinationCheck(DestinationVerdict.Caution,
        "Recovering to a network location.",
        "The destination is a network share. Recovery will be limited by network speed, and the " +
        "share must stay connected for the whole job.");
    }

    // The same volume. This is what catches a hard drive's partition mounted in a folder
    // (C:\mnt\data for the D: being recovered), which no amount of path-text comparison can see.
    if (src.Places.Any(p => SamePlace(dest, p)))
      return new DestinationCheck(DestinationVerdict.Blocked,
        "This folder is on the drive being recovered.",
        "The destination is on the same drive as what is being recovered" +
        (source.HostFiles.Count > 0 ? " — the drive the image or vault file is stored on" : "") + ". Writing " +
        "recovered files here can overwrite data that has not been recovered yet, and that loss " +
        "cannot be undone. Choose a different physical drive: an external disk, a USB drive, " +
        "or a second internal disk.");

    // Reaching here with no disks means the volume comparison found no match and the disk mapping
    // returned nothing or threw.
    if (dest.Disks.Count == 0)
    {
      // Nothing above identified the backing store, so a path that names a device is rejected.
      if (dest.IsDevicePath)
        return new DestinationCheck(DestinationVerdict.Blocked,
          "That destination path cannot be used.",
          "The path names a device rather than a folder on a drive. Choose a folder with Browse instead of typing it.");

      return new DestinationCheck(DestinationVerdict.Caution,
        "The destination drive could not be identified.",
        "Windows did not report which physical disk this folder is on, so we cannot confirm it is " +
        "different from the drive being recovered. If they are the same disk, recovery may " +
        "overwrite the files you are trying to get back. Prefer a drive you are certain is " +
        "separate — an external disk or a USB drive.");
    }

    // Only disks that back both the destination and some part of the source count here. A
    // destination volume striped over disks 1 and 2 is blocked when disk 2 is scanned, even though
    // disk 1 is free.
    var shared = dest.Disks.Where(src.Disks.Contains).ToList();
    if (shared.Count > 0)
    {
      // Shared disks that none of the read volumes lies on come only from where an image or vault
      // file is stored, so the destination is beside the image rather than on a disk being scanned.
      bool throughTheVirtualDisk = shared.All(d => !src.ReadDisks.Contains(d));
      string diskList = string.Join(", ", shared);
      string because = throughTheVirtualDisk
        ? $"The destination sits on physical disk {diskList} — the disk the image or vault being recovered " +
          "is stored on. Writing recovered files there can overwrite the free space around the image, " +
          "and with it anything still to be recovered from that drive. Choose a different physical drive: " +
          "an external disk, a USB drive, or a second internal disk."
        : src.ReadDisks.Count > 1
          ? $"The destination sits on physical disk {diskList}, one of the disks the volume being recovered " +
            $"is assembled from (disks {string.Join(", ", src.ReadDisks.Order())}). Writing recovered files " +
            "to any member disk can overwrite the deleted data that has not been recovered yet, and that loss " +
            "cannot be undone. Choose a drive that is not part of the array or volume set."
          : $"The destination sits on physical disk {diskList} — the same disk the scan is reading. " +
            "Writing recovered files here can overwrite the deleted data that has not been recovered yet, " +
            "and that loss cannot be undone. Choose a different physical drive: an external disk, " +
            "a USB drive, or a second internal disk.";

      return new DestinationCheck(DestinationVerdict.Blocked,
        "This folder is on the drive being recovered.", because);
    }

    // The free-space checks run only after every blocking place check, so a destination on the
    // source is reported as the source, never as merely full. A null or non-positive requirement
    // skips them.
    if (requiredFreeBytes is > 0)
    {
      var free = TryGetFreeSpace(full);
      if (free is null)
        return new DestinationCheck(DestinationVerdict.Caution,
          "Free space on the destination could not be checked.",
          $"The drive did not report its free space. Make sure it has room for about {FormatBytes(requiredFreeBytes.Value)} before starting.");

      if (free < requiredFreeBytes)
        return new DestinationCheck(DestinationVerdict.Blocked,
          "The destination does not have enough free space.",
          $"About {FormatBytes(requiredFreeBytes.Value)} is needed and {FormatBytes(free.Value)} is free. Free up space or choose another drive.")
          { ShortOfSpace = true };

      // Within 10%: allowed, but worth saying — the job could fail part way through.
      if (free < requiredFreeBytes + requiredFreeBytes / 10)
        return new DestinationCheck(DestinationVerdict.Caution,
          "The destination is nearly full.",
          $"About {FormatBytes(requiredFreeBytes.Value)} is needed and only {FormatBytes(free.Value)} is free. The job may not finish.");
    }

    var target = $"Recovered files will be written to disk {string.Join(", ", dest.Disks)}";
    // With no source disks, the destination had nothing to collide with. This also covers
    // RecoverySource.None.
    if (src.Disks.Count == 0)
      return new DestinationCheck(DestinationVerdict.Safe,
        "Destination accepted.",
        $"{target}. The source has no physical disk of its own and is only ever read.");

    return new DestinationCheck(DestinationVerdict.Safe,
      "The destination is on a separate drive.",
      $"{target}, which is not the disk being recovered " +
      $"(disk {string.Join(", ", src.Disks.Order())}).");
  }

  /// <summary>
  /// Drive roots (<c>C:\</c>) where a recovery destination is allowed for this source, with every
  /// physical disk backing the chosen source excluded. Positive complement of <see cref="Check(string, RecoverySource, long?)"/>,
  /// for callers that offer a picker instead of accepting a typed path.
  ///
  /// Only drives actually present and ready are returned.
  /// </summary>
  public IReadOnlyList<string> SafeDriveRoots(RecoverySource source)
  {
    ArgumentNullException.ThrowIfNull(source);

    var safe = new List<string>();
    foreach (var candidate in _driveRoots())
    {
      try
      {
        // Each root is run through the full check with no space requirement, so warnings such as
        // network or unidentified drives still count as offered. Only blocked roots are left out.
        if (!Check(candidate, source).IsBlocked)
          safe.Add(candidate);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
      {
        // A drive that cannot be examined cannot be offered as a destination.
      }
    }
    return safe;
  }

  /// <summary>
  /// Expands a source into its disks and every place it occupies: the volume a folder path lies on
  /// and the disks backing it, for each drive letter or mounted folder and each image or vault file.
  /// </summary>
  private ResolvedSource Resolve(RecoverySource source)
  {
    // The scan's read set starts from the directly named disks. Host-file disks are later added to
    // the full set only.
    var disks = new HashSet<int>(source.DiskNumbers.Where(d => d >= 0));

    // Disks named directly and disks under the volume roots are read by the scan; disks under the
    // image or vault files are only where those files are stored.
    var read = new HashSet<int>(disks);

    var shares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var places = new List<Location>();

    // A bare drive letter (C:) is turned into its root (C:\) so it is not read as a relative path.
    foreach (var root in source.VolumeRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
      Consider(root.Length == 2 && root[1] == ':' ? root + '\\' : root, isRead: true, ref shares, ref places, ref disks, ref read);

    foreach (var hostFile in source.HostFiles.Where(f => !string.IsNullOrWhiteSpace(f)))
    {
      string folder;
      // When a host file has no parent, the file path itself is used. A path that cannot be
      // expanded is skipped, so that file adds no place to block.
      try { folder = Path.GetDirectoryName(Path.GetFullPath(Normalise(hostFile))) ?? hostFile; }
      catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
      // The folder, not the file, is located, because a file path would never be a directory that
      // VolumeOf can probe.
      Consider(folder, isRead: false, ref shares, ref places, ref disks, ref read);
    }

    return new ResolvedSource(disks, read, shares, places);
  }

  private void Consider(
    string path, bool isRead,
    ref HashSet<string> shares, ref List<Location> places, ref HashSet<int> disks, ref HashSet<int> read)
  {
    string full;
    try { full = Path.GetFullPath(Normalise(path)); }
    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
    { return; }

    var loc = Locate(full);
    // A network share is not a place on any drive and cannot be blocked by a disk comparison, but
    // it must still be remembered — the caller decides what to do with a destination on it.
    if (loc.Share is { } share)
      shares.Add(share);
    else
      places.Add(loc);

    foreach (var d in loc.Disks)
    {
      disks.Add(d);
      if (isRead)
        read.Add(d);
    }
  }

  /// <summary>
  /// Finds where a full path lives: a UNC share, a mapped network drive, or a local volume and the
  /// physical disks backing it.
  /// </summary>
  private Location Locate(string full)
  {
    var root = Path.GetPathRoot(full) ?? full;

    // A device path (\\.\E: or \\?\Volume{guid}\) is not a share at all, and must keep its prefix.
    var isDevicePath = full.StartsWith(@"\\?\" , StringComparison.Ordinal)
                    || full.StartsWith(@"\\.\" , StringComparison.Ordinal);

    if (full.StartsWith(@"\\", StringComparison.Ordinal) && !isDevicePath)
    {
      // Empty segments are dropped, so a missing host or share yields an empty string. Such a
      // share is still returned as a share, never as a local place.
      var unqualified = full[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
      var host = unqualified.Length > 0 ? unqualified[0] : "";
      var share = unqualified.Length > 1 ? unqualified[1] : "";
      var unc = @"\\" + host + @"\" + share;

      // \\localhost\C$\… is this machine serving its own drive back over SMB, and it is the same as
      // C:. Any other share from this machine is marked as a loopback share.
      if (IsThisComputer(host, Environment.MachineName))
      {
        // A two-character administrative share such as C$ is rewritten to its drive-letter path
        // and located again, so it is compared by volume like C:. The remainder of the UNC path is
        // kept after the root.
        if (share.Length == 2 && char.IsAsciiLetter(share[0]) && share[1] == '$')
          return Locate(Path.GetFullPath($@"{share[0]}:\{string.Join('\\', unqualified.Skip(2))}"));
        // A loopback share carries no disks and no volume, and Check blocks it before any
        // comparison.
        return new Location(root, null, [], unc, true, false);
      }

      // Every \\server\share is identified by its host and share name.
      return new Location(root, null, [], unc, false, false);
    }

    // A mapped network drive is identified by the share it is connected to.
    if (!isDevicePath && _networkShareOf(root) is { } mapped)
      return new Location(root, null, [], ShareRoot(mapped), false, false);

    var volume = _volumeOf(full);
    // When the injected lookup gives nothing, the GUID is cut directly from a \\?\Volume{…} path,
    // so that such a destination still compares by volume.
    if (volume is null && full.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
    {
      var end = full.IndexOf('}');
      if (end > 0) volume = full[..(end + 1)];
    }

    IReadOnlyList<int> disks;
    // A failed disk lookup leaves the location with no disks, and Check turns that into a warning
    // or a device-path block rather than an exception.
    try { disks = _diskNumbersForVolume(volume ?? root); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
    {
      disks = [];
    }
    return new Location(root, volume, disks, null, false, isDevicePath);
  }

  /// <summary>\\server\share, cut from a longer UNC path.</summary>
  private static string ShareRoot(string unc)
  {
    // \\host\share[\…] → \\host\share.
    var parts = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
    return parts.Length < 2 ? unc.TrimEnd('\\') : @"\\" + parts[0] + @"\" + parts[1];
  }

  private static bool SamePlace(Location a, Location b)
  {
    // Trailing backslashes are trimmed, because the mount-point manager result is trimmed while
    // other spellings may keep one. When either volume is unknown, a folder-mounted partition
    // falls back to comparing its root with the source's drive letter.
    if (a.Volume is not null && b.Volume is not null)
      return string.Equals(a.Volume.TrimEnd('\\'), b.Volume.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    // Without both volumes known, compare the roots as a last resort.
    return string.Equals(a.Root.TrimEnd('\\'), b.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Strips the extended and device path prefixes from UNC and drive-letter paths, so the
  /// comparison against the source does not see them.
  /// </summary>
  internal static string Normalise(string path)
  {
    // Stray quotes from pasted paths are removed, and forward slashes become backslashes, before
    // any prefix test.
    var p = path.Trim().Trim('"').Trim().Replace('/', '\\');

    // Extended-length: \\?\UNC\server\share\... is \\server\share\...
    if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
      return @"\\" + p[8..];
    // Device and extended paths: \\?\C:\... and \\.\E:\...
    if ((p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal))
        && p.Length >= 6 && char.IsAsciiLetter(p[4]) && p[5] == ':')
      return p.Length == 6 ? p[4..] + @"\" : p[4..];

    return p;
  }

  /// <summary>True when a UNC host names this computer: <c>.</c>/<c>?</c> (the DOS-device
  /// spellings), its name, a DNS suffix form of its name, or a loopback address.</summary>
  internal static bool IsThisComputer(string host, string machineName)
  {
    // [::1] and the zero-compressed form arrive bracketed or not; either way it is loopback.
    var h = host.Trim().Trim('[', ']').TrimEnd('.');
    // An empty host would match any machine name followed by a dot through StartsWith.
    if (h.Length == 0) return false; // "\\" alone is not a host, and must not match an empty suffix

    if (h is "." or "?" or "::1" or "0:0:0:0:0:0:0:1")
      return true;

    if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase))
      return true;

    // Anything in 127.0.0.0/8 is loopback.
    if (h.StartsWith("127.", StringComparison.Ordinal) && IPAddress.TryParse(h, out _))
      return true;

    // \\0--1.ipv6-literal.net names the IPv6 loopback (the escaped form of [0:0:0:0:0:0:0:1]).
    if (h.EndsWith(".ipv6-literal.net", StringComparison.OrdinalIgnoreCase) && h.StartsWith("0--1", StringComparison.Ordinal))
      return true;

    return machineName.Length > 0
        && (h.Equals(machineName, StringComparison.OrdinalIgnoreCase)
         || h.StartsWith(machineName + ".", StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>Drives that are present and ready: fixed, removable and mapped network drives.</summary>
  private static IReadOnlyList<string> LocalDriveRoots()
  {
    try
    {
      return DriveInfo.GetDrives()
        .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network && d.IsReady)
        .Select(d => d.RootDirectory.FullName)
        .ToList();
    }
    catch (IOException)
    {
      return [];
    }
  }

  /// <summary>
  /// The UNC moniker of a mapped drive (<c>\\server\share</c>), or null for anything local or
  /// missing. The DriveType check decides whether the drive is a network drive, so a local drive
  /// letter is never mistaken for a share; the path itself is read from MPR.
  /// </summary>
  private static string? NetworkShareOfDrive(string root)
  {
    if (root.Length < 2 || root[1] != ':' || !char.IsAsciiLetter(root[0]))
      return null;

    try
    {
      // Only the letter is passed, which DriveInfo accepts. A drive that is not network returns
      // null, so MPR is never asked about local letters.
      if (new DriveInfo(root[..1]).DriveType != DriveType.Network)
        return null;
    }
    catch (Exception ex) when (ex is ArgumentException or IOException)
    {
      return null;
    }

    try
    {
      var buffer = new char[1024];
      var length = buffer.Length;
      // Zero means success. Any error, such as a too-small buffer or a disconnected drive, falls
      // through to the placeholder below.
      if (Mpr.WNetGetConnectionW(root[..2], buffer, ref length) == 0)
      {
        var remote = new string(buffer).TrimEnd('\0');
        if (remote.StartsWith(@"\\", StringComparison.Ordinal))
          return remote;
      }
    }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
    {
      // MPR unavailable: we still know this drive is a network drive, so it is never treated as a
      // local place on a physical disk — Check warns about the network instead of guessing.
    }

    // A placeholder share per letter still routes the destination into the network-share branch.
    // Two drives map to distinct placeholders even when they point to the same server.
    return @"\\network\" + root[..1].ToUpperInvariant();
  }

  private static IReadOnlyList<int> DisksOf(string root)
  {
    // A volume GUID path is resolved through its extents; anything else as a volume root.
    return root.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase)
      ? DeviceEnumerator.GetVolumeExtents(root).Select(e => e.Item1).Distinct().ToList()
      : DeviceEnumerator.GetDiskNumbersForVolume(root);
  }

  /// <summary>
  /// Volume GUID (<c>\\?\Volume{…}</c>) for a path on the file system.
  ///
  /// For a drive root the GUID is read from the mount-point manager. Otherwise the nearest existing
  /// folder is opened and its final path is asked for in GUID form; anything the handle reports is
  /// cut back to the volume part, because on a volume mounted in a folder the path continues after
  /// the volume's GUID.
  /// </summary>
  internal static string? VolumeOf(string fullPath)
  {
    // Only a bare root like C:\ is asked of the mount-point manager. A path inside a folder mount
    // must go through the handle to find the mounted volume.
    if (fullPath.Length == 3 && fullPath[1] == ':' && fullPath[2] == '\\' && char.IsAsciiLetter(fullPath[0]))
    {
      try
      {
        var buffer = new char[64];
        if (NativeMethods.GetVolumeNameForVolumeMountPointW($@"{fullPath[0]}:\", buffer, (uint)buffer.Length))
        {
          var volume = new string(buffer).TrimEnd('\0').TrimEnd('\\');
          if (volume.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
            return volume;
        }
      }
      catch (DllNotFoundException)
      {
        return null;
      }
    }

    var probe = fullPath;
    // A destination folder that does not exist yet is resolved through its nearest existing
    // ancestor, which lies on the same volume unless a mount point is created later. If none
    // exist, the result is null.
    while (probe is not null && !Directory.Exists(probe))
      probe = Path.GetDirectoryName(probe);
    if (probe is null) return null;

    // No access rights are requested: only the handle's path is needed.
    const uint FILE_SHARE_ALL = 0x00000007u; // read | write | delete, so sharing never fails the probe
    const uint OPEN_EXISTING = 3u;
    // Backup semantics are required for CreateFile to open a directory at all.
    const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000u;

    try
    {
      using var handle = NativeMethods.CreateFileW(
        probe, 0u, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
      if (handle.IsInvalid) return null;

      var buffer = new char[1024];
      var needed = NativeMethods.GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 1 /* VOLUME_NAME_GUID */);
      // When the buffer is too small, the return value is the required size, so the call is
      // retried once with that size. A second oversize result gives up.
      if (needed > buffer.Length)
      {
        buffer = new char[(int)needed];
        needed = NativeMethods.GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 1);
      }
      if (needed == 0 || needed > buffer.Length) return null;

      // A folder on a volume reports the volume's GUID followed by the path inside that
      // volume — \\?\Volume{guid}\mnt\data. Only the GUID is the volume's identity.
      var dosPath = new string(buffer, 0, (int)needed);
      // Only the part up to the first closing brace is kept, so \\?\Volume{guid}\mnt\data compares
      // equal to the volume mounted there.
      var guidEnd = dosPath.IndexOf('}');
      return dosPath.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase) && guidEnd > 0
        ? dosPath[..(guidEnd + 1)]
        : null;
    }
    catch (DllNotFoundException)
    {
      return null;
    }
  }

  public static long? TryGetFreeSpace(string folder)
  {
    try
    {
      // The nearest existing folder is asked, so a volume mounted in a folder reports its own space.
      var probe = folder;
      while (probe is not null && !Directory.Exists(probe))
        probe = Path.GetDirectoryName(probe);
      if (probe is not null)
        return GetDiskFreeSpaceExW(probe.EndsWith('\\') ? probe : probe + '\\', out var available, out _, out _)
          ? (long)available
          : null;

      var drive = new DriveInfo(folder);
      return drive.IsReady ? drive.AvailableFreeSpace : null;
    }
    catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool GetDiskFreeSpaceExW(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

  public static string FormatBytes(long bytes)
  {
    if (bytes < 0) return "—";
    if (bytes < 1024) return $"{bytes} B";
    string[] units = ["KB", "MB", "GB", "TB", "PB"];
    double value = bytes;
    int index = -1;
    // The value is divided at least once, so index starts at -1 and ends on KB or above, capped at
    // PB. For example, 1,536 bytes gives 1.50 KB, and 5,368,709,120 gives 5.00 GB.
    do { value /= 1024; index++; } while (value >= 1024 && index < units.Length - 1);
    // The decimal places shrink as the number grows, keeping about three significant digits: 123
    // GB, 12.3 GB, 1.23 GB.
    return value >= 100 ? $"{value:0} {units[index]}" :
           value >= 10  ? $"{value:0.0} {units[index]}" :
                          $"{value:0.00} {units[index]}";
  }

  /// <summary>Where a folder or device lives: its volume, the disks under that volume, or its share.</summary>
  private sealed record Location(string Root, string? Volume, IReadOnlyList<int> Disks, string? Share, bool LoopbackShare, bool IsDevicePath);

  /// <summary>Every disk a source depends on, the disks the scan reads, and the shares and places it occupies.</summary>
  private sealed record ResolvedSource(
    HashSet<int> Disks,
    HashSet<int> ReadDisks,
    HashSet<string> Shares,
    List<Location> Places);

  /// <summary>Mapped-drive lookup.</summary>
  private static class Mpr
  {
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    internal static extern int WNetGetConnectionW(string localName, [Out] char[] remoteName, ref int length);
  }
}
