namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// A disk which was present and answered, held as what a scan needs to get at
/// it again: whether it is behind a host adapter and if so on which path.
/// </summary>
/// <param name="Info">What the disk itself reported about its format.</param>
/// <param name="DiskNumber">The disk's number as Windows reports it.</param>
/// <param name="AdapterPort">The SCSI port number when the disk is behind a host
/// adapter, or a negative number when it is attached directly.</param>
public sealed record ScsiDrive(ScsiDiskInfo Info, int DiskNumber,
                               int AdapterPort = -1, byte PathId = 0,
                               byte TargetId = 0, byte Lun = 0)
{
    /// <summary>Whether the drive is reached through a host adapter rather than as a disk.</summary>
    public bool OnAdapter => AdapterPort >= 0;

    /// <summary>Where the drive is, as it would be reported.</summary>
    public string Location => OnAdapter
        ? $"Adapter {AdapterPort}, Target {TargetId}, LUN {Lun}"
        : $"Disk {DiskNumber}";

    /// <summary>Opens the drive the way it was found.</summary>
    public IScsiPort Open()
        => OnAdapter
            ? WindowsScsiPort.OpenAdapter(AdapterPort, PathId, TargetId, Lun)
            : WindowsScsiPort.OpenDisk(DiskNumber);

    /// <summary>
    /// Opens the drive's blocks whole, exactly as the drive holds them, with
    /// their protection information checked.
    /// </summary>
    public ScsiBlockReader OpenWholeSectors() => OpenBlocks(true);

    private ScsiBlockReader OpenBlocks(bool withProtection)
    {
        var port = Open();
        if (port == null)
        {
            return null;
        }
        var now = ScsiDisk.Probe(port);
        // The drive is read only when its block size, block count and protection match what was
        // listed; otherwise its blocks would be laid out differently.
        if (now == null || now.BlockLength != Info.BlockLength
            || now.Blocks != Info.Blocks || now.ProtectionEnabled != Info.ProtectionEnabled)
        {
            // The port is released here because no reader takes ownership of it.
            port.Dispose();
            Diagnostics.AuditLog.Warning("scsi", $"{Location}: the drive no longer answers as it was listed ({Info.SectorText}, {Info.Blocks:N0} blocks); not read.");
            return null;
        }

        // The reader is built from the fresh probe, which agrees with Info on every field compared
        // above.
        return new ScsiBlockReader(port, now, true, withProtection);
    }

    /// <summary>
    /// The drive's contents as the file system on it would see them: the
    /// blocks themselves when the drive holds 512 or 4096 byte blocks, and
    /// otherwise the blocks read through a sector layout that strips their
    /// extra bytes. The block reader to dispose is handed back in owned.
    /// </summary>
    public ISectorReader OpenData(out System.IDisposable owned, SasSectorLayout layout = null)
    {
        var raw = OpenBlocks(withProtection: false);
        // Set before the null check, so the caller always receives the reader to dispose, or null.
        owned = raw;
        if (raw == null)
        {
            return null;
        }
        int bytes = raw.SectorSize;
        // These block sizes carry no extra bytes, so the raw reader serves the data as it is.
        if (bytes == 512 || bytes == 4096)
        {
            return raw;
        }

        // A layout handed in is used as it is; otherwise it is detected.
        return new SasSectorReader(raw, layout ?? LayoutOf(raw));
    }

    /// <summary>
    /// The sector layout detected from the drive's own blocks, or the one its
    /// reported format implies when the detected one disagrees with it.
    /// </summary>
    public SasSectorLayout LayoutOf(ScsiBlockReader raw)
    {
        // The format taken without protection fields, used as the fallback layout.
        var fromTheStandard = Info with {ProtectionEnabled = false,
                                         ProtectionType = 0, ProtectionIntervals = 1};
        var detected = SasSectorDetector.DetectCached(
            $"scsi|{Location}|{Info.Blocks}|{raw.SectorSize}", raw.Read, raw.Length);
        var layout = detected.Layout;
        // The detected layout is kept only when both its physical and data byte counts match the
        // reported format.
        return layout.PhysicalBytes == fromTheStandard.SectorBytes
            && layout.DataBytes == fromTheStandard.DataBytes
                ? layout : fromTheStandard.DefaultLayout;
    }
}
