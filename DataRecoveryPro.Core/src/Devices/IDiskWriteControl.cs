namespace DataRecoveryPro.Core.Devices;

/// <summary>
/// The operating system's side of write-blocking a disk: its volumes, its read-only
/// attribute, and taking a volume from the system while the attribute changes.
/// <see cref="WriteBlocker"/> works only through this, so tests substitute a fake.
/// </summary>
public interface IDiskWriteControl
{
    /// <summary>The volumes that lie on the disk.</summary>
    IReadOnlyList<DiskVolume> VolumesOn(int disk);

    /// <summary>The disk's read-only attribute; null where it could not be read.</summary>
    bool? ReadOnlyAttribute(int disk);

    /// <summary>Whether the disk accepts writes now; null where it could not be asked.</summary>
    bool? IsWritable(int disk);

    /// <summary>Whether the volume is mounted read-only; null where it could not be read.</summary>
    bool? VolumeIsReadOnly(DiskVolume volume);

    /// <summary>
    /// Sets or clears the disk's read-only attribute; <paramref name="persist"/> keeps it after
    /// a restart. Throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>
    /// when the system refuses.
    /// </summary>
    void SetReadOnly(int disk, bool readOnly, bool persist);

    /// <summary>
    /// Takes the volume from the system until the returned handle is disposed, writing out what
    /// the system has cached for it first when <paramref name="flush"/> is set. Throws
    /// <see cref="VolumeInUseException"/> when another program holds it and
    /// <paramref name="force"/> is not set.
    /// </summary>
    IDisposable Hold(DiskVolume volume, bool flush, bool force);
}
