namespace DataRecoveryPro.Core.Devices.Scsi;

/// <summary>
/// A physical drive addressed through its SCSI port: READ (16) CDBs (READ (10) when the drive
/// cannot take those) assembled into a flat byte stream of <see cref="SectorSize"/>-byte blocks.
///
/// Ownership. With <paramref name="ownsPort"/> the reader disposes the port it was given; a
/// caller that builds one port and hands it to several consumers passes <c>false</c>.
///
/// Reading. Reads are issued with a generous per-command budget (thirty seconds per command)
/// because a drive that cannot read an LBA spends a long while deciding to give up. On a unit
/// attention the command is retried once before the range is treated as lost; when the sense data
/// reports the address of the first failing block, the preceding blocks are re-read so that only
/// the failing block is lost — every other byte still reaches the rest of the pipeline.
/// </summary>
public sealed class ScsiBlockReader : ISectorReader, IDisposable
{
    /// <summary>
    /// Seconds per command, passed to every read; a failing LBA can take the drive this long to
    /// give up on.
    /// </summary>
    private const int ReadTimeout = 30;

    private readonly IScsiPort _port;
    private readonly bool _ownsPort;
    private readonly int _maxBlocks;
    private readonly bool _withProtection;
    private readonly object _gate = new();
    private bool _read10;

    public ScsiBlockReader(IScsiPort port, ScsiDiskInfo info, bool ownsPort = true, bool withProtection = true)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        Info = info ?? throw new ArgumentNullException(nameof(info));
        _ownsPort = ownsPort;
        // Protection is used only when both the caller asks for it and the drive reports it
        // enabled, so SectorSize follows the same choice.
        _withProtection = withProtection && info.ProtectionEnabled;
        SectorSize = _withProtection ? info.SectorBytes : info.BlockLength;
        // At least one block per command even when the port's transfer limit is smaller than a
        // sector; e.g. 65536 bytes over 512-byte blocks gives 128.
        _maxBlocks = Math.Max(1, port.MaxTransferBytes / SectorSize);
    }

    public ScsiDiskInfo Info { get; }
    public int SectorSize { get; }
    public long Length => Info.Blocks * SectorSize;
    public string DevicePath => _port.Path;

    public byte[] Read(long offset, int count)
    {
        // Negative offsets, empty requests and offsets at or past the end return an empty array
        // rather than throwing.
        if (offset < 0 || count <= 0 || offset >= Length) return Array.Empty<byte>();
        count = (int)Math.Min(count, Length - offset);

        int sector = SectorSize;
        // Rounds the end up to a whole block: offset 1000, count 100, sector 512 reads blocks 1
        // and 2 (lastBlock is 3, exclusive).
        long firstBlock = offset / sector, lastBlock = (offset + count + sector - 1) / sector;
        var result = new byte[count];
        int produced = 0;

        // One command at a time per reader, which also keeps the _read10 switch consistent.
        lock (_gate)
        {
            for (long lba = firstBlock; lba < lastBlock;)
            {
                int blocks = (int)Math.Min(lastBlock - lba, _maxBlocks);
                var buffer = new byte[blocks * sector];
                int readBlocks = ReadBlocks(lba, blocks, buffer);

                // Copy the part of the blocks that overlaps the request.
                long from = Math.Max(offset, lba * sector), to = Math.Min(offset + count, (lba + readBlocks) * sector);
                if (to > from)
                {
                    buffer.AsSpan((int)(from - lba * sector), (int)(to - from)).CopyTo(result.AsSpan((int)(from - offset)));
                    // Marks how far the result is contiguous; bytes after a short read are never
                    // counted.
                    produced = (int)(to - offset);
                }

                // A short chunk ends the request, so the caller gets only the bytes up to the
                // first lost block.
                if (readBlocks < blocks) break;
                lba += blocks;
            }
        }
        // A short read returns a trimmed copy, so the result length shows where readable data
        // stops.
        return produced == count ? result : result[..produced];
    }

    /// <summary>
    /// Read up to <paramref name="blocks"/> blocks at <paramref name="lba"/> into <paramref name="buffer"/> and
    /// return how many were delivered, trimming at the first unreadable block.
    /// </summary>
    private int ReadBlocks(long lba, int blocks, byte[] buffer)
    {
        ScsiReply reply = Send(lba, blocks, buffer);
        // A status of Good with fewer bytes than asked counts as a failure.
        if (reply.Good && reply.Transferred >= blocks * SectorSize) return blocks;

        // A unit attention is reported once; the same command usually succeeds when sent again.
        if (reply.Sent && reply.Sense.Key == SenseKeys.UnitAttention)
        {
            reply = Send(lba, blocks, buffer);
            if (reply.Good && reply.Transferred >= blocks * SectorSize) return blocks;
        }

        // A drive that reports the address of its first unreadable block can still yield
        // everything before it in the same command.
        if (reply.Sense.Information is { } bad && bad > lba && bad < lba + blocks)
        {
            // Example: lba 1000, bad 1003 re-reads the three blocks 1000 to 1002 and returns 3.
            int fit = (int)(bad - lba);
            ScsiReply partial = Send(lba, fit, buffer.AsSpan(0, fit * SectorSize));
            if (partial.Good && partial.Transferred >= fit * SectorSize)
            {
                Diagnostics.AuditLog.Warning("scsi", $"{_port.Path}: block {bad:N0} unreadable (sense {reply.Sense.Key:X}/{reply.Sense.Asc:X2}/{reply.Sense.Ascq:X2}).");
                return fit;
            }
        }

        if (reply.Sent)
            Diagnostics.AuditLog.Debug("scsi", $"{_port.Path}: {blocks} blocks at {lba:N0} unreadable (status {reply.Status:X2}, sense {reply.Sense.Key:X}/{reply.Sense.Asc:X2}/{reply.Sense.Ascq:X2}).");
        // Zero means the whole chunk is lost, so Read stops at lba.
        return 0;
    }

    private ScsiReply Send(long lba, int blocks, Span<byte> buffer)
    {
        bool protection = _withProtection;
        // Once switched, READ (10) is used only while the range fits its 32-bit LBA; beyond that
        // READ (16) is sent again.
        if (_read10 && lba + blocks <= uint.MaxValue)
            return _port.Send(ScsiCommands.Read10Cdb(lba, blocks, protection), buffer, ReadTimeout);

        ScsiReply reply = _port.Send(ScsiCommands.Read16Cdb(lba, blocks, protection), buffer, ReadTimeout);
        // Falls back only for ILLEGAL REQUEST with ASC 0x20, and only when the range fits READ
        // (10)'s 32-bit LBA and 16-bit block count.
        if (reply.Sent && reply.Sense.Key == SenseKeys.IllegalRequest && reply.Sense.Asc == 0x20 && lba + blocks <= uint.MaxValue && blocks <= ushort.MaxValue)
        {
            // The switch persists for this reader and is never reset.
            _read10 = true;
            Diagnostics.AuditLog.Info("scsi", $"{_port.Path} does not take READ (16); reading with READ (10).");
            return _port.Send(ScsiCommands.Read10Cdb(lba, blocks, protection), buffer, ReadTimeout);
        }
        return reply;
    }

    public void Dispose()
    {
        // A port shared with other consumers is left open.
        if (_ownsPort) _port.Dispose();
    }
}
