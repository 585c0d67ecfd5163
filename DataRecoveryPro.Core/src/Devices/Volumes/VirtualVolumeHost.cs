using DataRecoveryPro.Core.Diagnostics;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// Opens the read handles for everything the recovery manager offers to mount, and
/// pairs each with an owner. "Create Virtual Disk" takes the volumes in the order
/// the operator stacked them, so the host keeps request order, not scan order.
///
/// Opening a device can block: a removable drive may be waking up or may have been
/// pulled since Scan enumerated it. <see cref="Open"/> checks its cancellation token
/// between devices and closes everything it opened when it fails or is cancelled.
/// </summary>
public sealed class VirtualVolumeHost : IDisposable
{
    private readonly List<IDisposable> _owned = [];
    private readonly List<HostedSource> _sources = [];

    /// <summary>What the device list and the mount both read.</summary>
    public VirtualVolumeSet Set { get; private set; } = new(Array.Empty<VirtualVolume>(), Array.Empty<string>());

    /// <summary>Disks and images that could not be opened, one message each.</summary>
    public IReadOnlyList<string> Unopened { get; private set; } = Array.Empty<string>();

    private VirtualVolumeHost() { }

    /// <summary>Every volume, in stacking-ready order.</summary>
    public IReadOnlyList<VirtualVolume> Volumes => Set.Volumes;

    /// <summary>
    /// Opens the physical disks (skipping ones that refuse the raw-read open —
    /// <see cref="Unopened"/> has them) and the readable images.
    /// </summary>
    /// <param name="forScan">True when the result feeds a scan: the disk readers
    /// then wait for a device that reconnects, until the scan is cancelled.</param>
    public static VirtualVolumeHost Open(IEnumerable<PhysicalDisk> disks,
        IEnumerable<string>? imagePaths = null, bool forScan = false,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(disks);
        var host = new VirtualVolumeHost();
        var sources = new List<VolumeSource>();
        var unopened = new List<string>();

        try
        {
            foreach (var disk in disks)
            {
                cancellation.ThrowIfCancellationRequested();
                var label = disk.Model is { Length: >0 } model ? $"Disk {disk.Number} · {model}" : $"Disk {disk.Number}";
                try
                {
                    var reader = RawVolumeReader.OpenPhysicalDisk(disk.Number,
                        disk.BytesPerSector is 4096 ? 4096 : 512);
                    if (reader is null)
                    {
                        // Say so, so an operator can re-read the disk or work
                        // from an image instead.
                        unopened.Add(label + " could not be opened for reading.");
                        continue;
                    }
                    // The reader is owned before the forScan setup and before the source is built,
                    // so anything thrown after this point still closes it through Dispose.
                    host._owned.Add(reader);
                    if (forScan)
                    {
                        reader.WaitForReconnect = true;
                        reader.WaitCancellation = cancellation;
                    }
                    // A disk whose size is not reported gets zero here rather than failing the
                    // open.
                    var source = new VolumeSource(reader, label, disk.SizeInBytes ?? 0, disk.Number) { Serial = disk.SerialNumber };
                    sources.Add(source);
                    host._sources.Add(new HostedSource(source, null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    unopened.Add(label + " could not be opened: " + PlainError.For(ex));
                }
            }

            foreach (var path in imagePaths ?? [])
            {
                cancellation.ThrowIfCancellationRequested();
                var reader = ImageFileReader.Open(path, out var failure);
                if (reader is null)
                {
                    unopened.Add(Path.GetFileName(path) + " could not be opened" + (failure is { Length: >0 } ? ": " + failure : "."));
                    continue;
                }
                host._owned.Add(reader);
                // Two images can share a file name ("disk.img" in two folders) and a
                // source name has to identify its volumes on their own, so a repeat
                // gets a count.
                var imageName = "Image " + Path.GetFileName(path);
                // The loop test runs before the first rename, so a first "disk.img" keeps its
                // plain name and the next becomes "Image disk.img (2)", then "(3)", checked
                // against every source added so far, disks included.
                for (var n = 2; sources.Any(s => s.Name == imageName); n++)
                {
                    imageName = $"Image {Path.GetFileName(path)} ({n})";
                }
                var source = new VolumeSource(reader, imageName);
                sources.Add(source);
                host._sources.Add(new HostedSource(source, path));
            }

            // Unopened is set before discovery, so it is only published on the host the caller
            // receives; a failed Open disposes the host and throws instead.
            host.Unopened = unopened;
            host.Set = VirtualVolumeDiscovery.Discover(sources, cancellation);
            foreach (var message in unopened)
            {
                // Logged only after discovery succeeded, so a cancelled or failed Open writes no
                // unopened entries.
                AuditLog.Info("volumes", message);
            }
            return host;
        }
        catch
        {
            // Disposing here closes every reader already added to _owned, so a cancellation or a
            // failure in Discover leaves no device handle open; the exception still reaches the
            // caller.
            host.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Wraps sources the caller opened itself. The host does not dispose
    /// them — the caller already does.
    /// </summary>
    internal static VirtualVolumeHost FromSources(IReadOnlyList<(VolumeSource Source, string? ImagePath)> sources)
    {
        var host = new VirtualVolumeHost();
        foreach (var (source, imagePath) in sources)
        {
            host._sources.Add(new HostedSource(source, imagePath));
        }
        // Sources from FromSources never enter _owned, so Dispose on this host leaves them open.
        host.Set = VirtualVolumeDiscovery.Discover(sources.Select(s => s.Source).ToList());
        return host;
    }

    /// <summary>Which disks and image files a mount of this volume stacks.</summary>
    /// <remarks>A member that can be traced neither to a source nor to another
    /// volume leaves <see cref="VolumeFootprint.Complete"/> false, as does a
    /// footprint without any disk or image: the mount may then fail on a device
    /// this host did not open.</remarks>
    public VolumeFootprint FootprintOf(VirtualVolume volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        var disks = new SortedSet<int>();
        var images = new List<string>();
        var devices = new List<string>();
        var complete = true;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Walk(VirtualVolume v)
        {
            // Keys already walked are skipped, so a volume reached both as a parent and as a
            // member, or a cycle of references, is counted once and the walk ends.
            if (!seen.Add(v.Key))
            {
                return;
            }
            // A volume's parent is not one of its members, so it is walked on its
            // own; otherwise the footprint would miss the disks the parent spans.
            if (v.ParentKey is { } parent)
            {
                var parentVolume = Set.Find(parent);
                if (parentVolume is not null) Walk(parentVolume);
                else complete = false;
            }
            foreach (var member in v.Members)
            {
                var hosted = _sources.FirstOrDefault(s => s.Source.Name == member.SourceName);
                if (hosted is not null)
                {
                    if (!devices.Contains(hosted.Source.Name))
                        devices.Add(hosted.Source.Name);
                    // A disk source has a number of zero or more; anything else counts as an image
                    // only when it has a path, so a path-less source appears in Devices alone.
                    if (hosted.Source.DiskNumber >= 0)
                        disks.Add(hosted.Source.DiskNumber);
                    else if (hosted.ImagePath is { } imagePath && !images.Contains(imagePath, StringComparer.OrdinalIgnoreCase))
                        images.Add(imagePath);
                }
                else if (Set.Volumes.FirstOrDefault(x => x.Title == member.SourceName) is { } split)
                    Walk(split);
                else
                    complete = false;
            }
        }
        Walk(volume);

        return new VolumeFootprint(
            [.. disks],
            images,
            devices,
            Complete: complete && (disks.Count > 0 || images.Count > 0));
    }

    /// <summary>The disk number a member stands on, or -1 for an image/device.</summary>
    public int DiskNumberOf(VolumeMember member) =>
        _sources.FirstOrDefault(s => s.Source.Name == member.SourceName)?.Source.DiskNumber ?? -1;

    /// <summary>The image path a member stands on, or null.</summary>
    public string? ImagePathOf(VolumeMember member) =>
        _sources.FirstOrDefault(s => s.Source.Name == member.SourceName)?.ImagePath;

    /// <summary>The disks this host opened, each once.</summary>
    public IReadOnlyList<int> SearchedDisks =>
        [.. _sources.Where(s => s.Source.DiskNumber >= 0).Select(s => s.Source.DiskNumber).Distinct()];

    /// <summary>The image files this host opened.</summary>
    public IReadOnlyList<string> SearchedImages =>
        [.. _sources.Where(s => s.ImagePath != null).Select(s => s.ImagePath!)];

    /// <summary>
    /// Opens just one volume's reader, for the scans. Returns null when the id
    /// does not name a readable volume.
    /// </summary>
    public static ISectorReader? OpenVolume(string key,
        IEnumerable<PhysicalDisk> disks, IEnumerable<string>? imagePaths,
        out IDisposable? owned, CancellationToken cancellation = default)
    {
        owned = null;
        // forScan makes the disk readers wait for reconnects until the token is cancelled, since
        // this reader feeds a scan.
        var host = Open(disks, imagePaths, forScan: true, cancellation);
        var reader = host.Set.Find(key)?.Reader;
        if (reader is null)
        {
            // No volume has this key, so every reader Open took is closed before returning null;
            // owned stays null.
            host.Dispose();
            return null;
        }

        // The reader is only valid while the host is undisposed, since the host owns the device
        // handles beneath it.
        owned = host; // the caller disposes the host once it is done with the reader
        return reader;
    }

    public void Dispose()
    {
        foreach (var entry in _owned)
        {
            // Each failure is logged and the loop goes on, so one device that will not close does
            // not keep the rest open.
            try { entry.Dispose(); }
            catch (Exception ex)
            {
                AuditLog.Debug("volumes", "Closing a member device failed: " + ex.Message);
            }
        }
        // Clearing makes a second Dispose do nothing.
        _owned.Clear();
    }

    private sealed record HostedSource(VolumeSource Source, string? ImagePath);
}

/// <summary>Which disks and image files a stacked volume reads from.</summary>
public sealed record VolumeFootprint(
    IReadOnlyList<int> DiskNumbers,
    IReadOnlyList<string> ImagePaths,
    IReadOnlyList<string> Devices,
    bool Complete);
