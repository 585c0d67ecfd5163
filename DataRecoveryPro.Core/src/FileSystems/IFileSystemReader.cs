/*
 * Finds a reader for a volume by asking a fixed list of format detectors in turn and wrapping the
 * first one that recognises it behind one common interface. Open holds that list, and TryOpen adds
 * an eCryptfs layer on top when the key ring reports eCryptfs keys. Each Adapter holds delegates
 * into the opened volume object, so its name, enumeration, overwritten count and optional
 * progress, stage and deadline hooks all reach that object's live state. BeforeFormat and Ntfs
 * build the same NTFS adapter from a volume they get in other ways.
 */
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.FileSystems;

/// <summary>A file-system reader that can list the files on its volume.</summary>
public interface IFileSystemReader
{
    /// <summary>The reader's name, e.g. "NTFS".</summary>
    string Name { get; }

    /// <summary>Enumerate the volume's files.</summary>
    /// <param name="includeExisting">
    /// Whether the walk keeps the files that are still intact, not only the deleted ones.
    /// </param>
    IEnumerable<RecoverableFile> Enumerate(Func<int> nextId,
                                           Action<long, byte[]>? onProgress,
                                           CancellationToken cancellation,
                                           bool includeExisting);

    /// <summary>Metadata slots the volume once held that a format overwrote.</summary>
    public int Overwritten => 0;

    /// <summary>How far a long walk has gone, 0...1. Null: it does not say.</summary>
    public double? Fraction => null;

    /// <summary>Which stage a multi-stage walk is in. Null: it has one stage.</summary>
    public string? Stage => null;

    /// <summary>Stop a long walk at this time. Honoured only by readers that can.</summary>
    public void LimitTo(DateTime deadlineUtc)
    {
    }
}

/// <summary>Picks the right reader for a volume by trying each signature.</summary>
public static class FileSystemReaders
{
    /// <summary>
    /// Returns null when no detector claims the volume; throws ArgumentNullException for a null
    /// reader.
    /// </summary>
    public static IFileSystemReader? TryOpen(Devices.ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var direct = Open(reader);
        // The eCryptfs wrapper is added only when a reader was found and
        // KeyRing.HasAny("ecryptfs:") is true, so without such keys the plain adapter is returned
        // unchanged.
        return direct is not null && Encryption.KeyRing.HasAny("ecryptfs:")
            ? new EcryptfsListing(direct, reader)
            : direct;
    }

    /// <summary>The reader without the eCryptfs check. <c>TryOpen</c> wraps it.</summary>
    private static IFileSystemReader? Open(Devices.ISectorReader reader)
    {
        // The first detector that returns non-null wins and the rest are never tried, so moving a
        // check changes which format claims a volume that several could match.
        var ntfs = NtfsVolume.TryOpen(reader);
        if (ntfs is not null)
        {
            return new Adapter("NTFS", ntfs.Enumerate, () => ntfs.Overwritten);
        }

        var exFat = ExFatVolume.TryOpen(reader);
        if (exFat is not null)
        {
            return new Adapter("exFAT", exFat.Enumerate, () => exFat.Overwritten);
        }

        var fat = FatVolume.TryOpen(reader);
        if (fat is not null)
        {
            // The name comes from the Kind value's ToString, upper-cased with invariant culture; a
            // Kind member named Fat32 would give "FAT32".
            return new Adapter(fat.Kind.ToString().ToUpperInvariant(), fat.Enumerate, () => fat.Overwritten);
        }

        var eroFs = EroFsVolume.TryOpen(reader);
        if (eroFs is not null)
        {
            // Formats with no record of overwritten metadata pass a constant 0, matching the
            // interface default.
            return new Adapter(eroFs.Kind, eroFs.Enumerate, () => 0);
        }

        var ext = ExtVolume.TryOpen(reader);
        if (ext is not null)
        {
            // Ext is the only format here that also reports a stage, read fresh from the volume on
            // each Stage access.
            return new Adapter(ext.Kind, ext.Enumerate, () => 0,
                () => ext.Fraction, stage: () => ext.Stage);
        }

        var hfsPlus = HfsPlusVolume.TryOpen(reader);
        if (hfsPlus is not null)
        {
            return new Adapter(hfsPlus.Kind, hfsPlus.Enumerate, () => 0);
        }

        var hfs = HfsVolume.TryOpen(reader);
        if (hfs is not null)
        {
            return new Adapter(hfs.Kind, hfs.Enumerate, () => 0);
        }

        var apfs = ApfsContainer.TryOpen(reader);
        if (apfs is not null)
        {
            return new Adapter(apfs.Kind, apfs.Enumerate, () => apfs.Overwritten);
        }

        var xfs = XfsVolume.TryOpen(reader);
        if (xfs is not null)
        {
            return new Adapter(xfs.Kind, xfs.Enumerate, () => xfs.Overwritten);
        }

        var refs = RefsVolume.TryOpen(reader);
        if (refs is not null)
        {
            return new Adapter(refs.Kind, refs.Enumerate, () => refs.Overwritten);
        }

        var btrfs = BtrfsVolume.TryOpen(reader);
        if (btrfs is not null)
        {
            return new Adapter(btrfs.Kind, btrfs.Enumerate, () => btrfs.Overwritten);
        }

        var f2fs = F2fsVolume.TryOpen(reader);
        if (f2fs is not null)
        {
            return new Adapter(f2fs.Kind, f2fs.Enumerate, () => f2fs.Overwritten);
        }

        var ufs = UfsVolume.TryOpen(reader);
        if (ufs is not null)
        {
            return new Adapter(ufs.Kind, ufs.Enumerate, () => ufs.Overwritten);
        }

        var zfs = ZfsVolume.TryOpen(reader);
        if (zfs is not null)
        {
            return new Adapter(zfs.Kind, zfs.Enumerate, () => zfs.Overwritten);
        }

        var squashFs = SquashFsVolume.TryOpen(reader);
        if (squashFs is not null)
        {
            return new Adapter(squashFs.Kind, squashFs.Enumerate, () => 0);
        }

        var dhfs = DhfsVolume.TryOpen(reader);
        if (dhfs is not null)
        {
            // LimitTo on this adapter sets the volume's Deadline property, so the deadline only
            // takes effect if it is set before or during the walk that reads it.
            return new Adapter(dhfs.Kind, dhfs.Enumerate, () => 0, () => dhfs.Progress,
                limit: d => dhfs.Deadline = d);
        }

        var hikvision = HikvisionVolume.TryOpen(reader);
        if (hikvision is not null)
        {
            return new Adapter(hikvision.Kind, hikvision.Enumerate, () => 0, () => hikvision.Progress);
        }

        var udf = UdfVolume.TryOpen(reader);
        if (udf is not null)
        {
            return new Adapter(udf.Kind, udf.Enumerate, () => 0);
        }

        var iso9660 = Iso9660Volume.TryOpen(reader);
        if (iso9660 is not null)
        {
            return new Adapter(iso9660.Kind, iso9660.Enumerate, () => 0);
        }

        var archive = ArchiveVolume.TryOpen(reader);
        if (archive is not null)
        {
            return new Adapter(archive.Kind, archive.Enumerate, () => 0);
        }

        // No detector matched, so the volume is treated as having no readable file system.
        return null;
    }

    /// <summary>
    /// A reader over the NTFS volume as it was before a format overwrote it.
    /// Null when there is none.
    /// </summary>
    public static IFileSystemReader? BeforeFormat(Devices.ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The null-conditional makes this null both when the volume is not NTFS and when
        // BeforeFormat finds nothing.
        var volume = NtfsVolume.TryOpen(reader)?.BeforeFormat();
        return volume is null ? null : new Adapter("NTFS", volume.Enumerate, () => volume.Overwritten);
    }

    /// <summary>
    /// Wraps an NTFS volume that is already open, skipping the detection order in Open.
    /// </summary>
    internal static IFileSystemReader Ntfs(NtfsVolume volume)
        => new Adapter("NTFS", volume.Enumerate, () => volume.Overwritten);

    /// <summary>
    /// Wraps another reader and passes each listed file through eCryptfs, keeping the file as it
    /// is when eCryptfs cannot open it.
    /// </summary>
    private sealed class EcryptfsListing : IFileSystemReader
    {
        private readonly IFileSystemReader inner;
        private readonly Devices.ISectorReader reader;

        public EcryptfsListing(IFileSystemReader inner, Devices.ISectorReader reader)
        {
            this.inner = inner;
            this.reader = reader;
        }

        public string Name => inner.Name;

        /// <summary>
        /// Select is lazy, so each file goes through Ecryptfs.Open only as the caller iterates; a
        /// null result keeps the original file, so files that are not eCryptfs pass through
        /// untouched.
        /// </summary>
        public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
            CancellationToken cancellation, bool includeExisting)
            => inner.Enumerate(nextId, onProgress, cancellation, includeExisting)
                    .Select(f => Encryption.Ecryptfs.Open(reader, f) ?? f);

        /// <summary>
        /// Every status member forwards to the inner reader so that progress, stage and deadlines
        /// still reach the wrapped volume.
        /// </summary>
        public int Overwritten => inner.Overwritten;
        public double? Fraction => inner.Fraction;
        public string? Stage => inner.Stage;
        public void LimitTo(DateTime deadlineUtc) => inner.LimitTo(deadlineUtc);
    }

    /// <summary>
    /// Has the same shape as IFileSystemReader.Enumerate, so each volume's Enumerate method group
    /// can be passed straight to Adapter.
    /// </summary>
    private delegate IEnumerable<RecoverableFile> EnumerateFn(
        Func<int> nextId, Action<long, byte[]>? onProgress,
        CancellationToken cancellation, bool includeExisting);

    /// <summary>
    /// Turns a volume object into an IFileSystemReader through delegates; each member calls its
    /// delegate on every access rather than storing a value.
    /// </summary>
    private sealed class Adapter : IFileSystemReader
    {
        private readonly EnumerateFn enumerate;
        private readonly Func<int> overwritten;
        private readonly Func<double?>? fraction;
        private readonly Action<DateTime>? limit;
        /// <summary>
        /// Typed as non-nullable string, but Stage still returns null when no stage delegate was
        /// given.
        /// </summary>
        private readonly Func<string>? stage;

        public Adapter(string name, EnumerateFn enumerate, Func<int> overwritten,
                       Func<double?>? fraction = null, Action<DateTime>? limit = null,
                       Func<string>? stage = null)
        {
            this.enumerate = enumerate;
            this.overwritten = overwritten;
            this.fraction = fraction;
            this.limit = limit;
            this.stage = stage;
            Name = name;
        }

        public string Name { get; }

        public IEnumerable<RecoverableFile> Enumerate(Func<int> nextId, Action<long, byte[]>? onProgress,
            CancellationToken cancellation, bool includeExisting)
            => enumerate(nextId, onProgress, cancellation, includeExisting);

        public int Overwritten => overwritten();
        /// <summary>
        /// Null when no fraction delegate was given, which callers read as the reader not reporting
        /// progress.
        /// </summary>
        public double? Fraction => fraction?.Invoke();
        public string? Stage => stage?.Invoke();
        /// <summary>
        /// Does nothing when no limit delegate was given, so a deadline is silently ignored by
        /// formats that cannot stop early.
        /// </summary>
        public void LimitTo(DateTime deadlineUtc) => limit?.Invoke(deadlineUtc);
    }
}
