using DataRecoveryPro.Core.Devices.Scsi;
using DataRecoveryPro.Core.Diagnosis;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Encryption.Hardware;
using DataRecoveryPro.Core.FileSystems;
using DataRecoveryPro.Core.Sanitization;

namespace DataRecoveryPro.Core.Devices;

public static partial class ScanTargets
{
    /// <summary>
    /// The encrypted partitions of a disk, keyed by their start offset, and the enterprise
    /// encryption product whose start-up loader the disk's first sector carries, if any.
    /// A disk that will not open gives an empty map.
    /// </summary>
    private static Dictionary<long, Sealed> ProbeEncryption(int diskNumber, IReadOnlyList<PartitionEntry> partitions,
        out string? enterpriseOwner)
    {
        enterpriseOwner = null;
        var found = new Dictionary<long, Sealed>();
        try
        {
            using var disk = RawVolumeReader.OpenPhysicalDisk(diskNumber);
            if (disk is null)
            {
                return found;
            }
            var first = disk.Read(0, Math.Max(512, disk.SectorSize));
            enterpriseOwner = first.Length > 0 ? EnterpriseEncryption.FromDiskStart(first) : null;

            foreach (var partition in partitions)
            {
                // Entries that start at zero, have no length or lie past the disk's end are not
                // probed, as they could not be opened either.
                if (!partition.LooksValid || partition.StartOffset <= 0 || partition.LengthBytes <= 0
                    || (disk.Length > 0 && partition.StartOffset >= disk.Length))
                {
                    continue;
                }
                var length = disk.Length > 0 ? Math.Min(partition.LengthBytes, disk.Length - partition.StartOffset) : partition.LengthBytes;
                var region = new SlicedSectorReader(disk, partition.StartOffset, length, disk.DevicePath);
                var state = SealedOf(region);
                if (state is null)
                {
                    continue;
                }
                // A BitLocker partition Windows has unlocked reads as unlocked, though DRE Pro holds no key for it.
                if (state is { OwnKey: false } && state.Identity.Encryption is EncryptionScheme.BitLocker or EncryptionScheme.BitLockerToGo)
                {
                    var windows = BitLocker.Find(diskNumber, partition.StartOffset, out _);
                    state = state with { Locked = windows?.IsLocked };
                }
                found[partition.StartOffset] = state;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            AuditLog.Debug("devices", $"Disk {diskNumber}: partitions not probed for encryption: {ex.Message}");
        }
        return found;
    }

    /// <summary>
    /// The encryption on an open disk image or volume, as the list shows it; null where it is
    /// not encrypted (random-looking data alone does not count).
    /// </summary>
    public static SealedState? ProbeSealed(ISectorReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        try
        {
            var state = SealedOf(reader);
            return state is null ? null : new SealedState(state.Identity.FileSystem, state.Identity.Detail, state.Locked, state.OwnKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            AuditLog.Debug("devices", reader.DevicePath + ": not probed for encryption: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// What encrypts a volume, and whether it is locked: APFS by its container, anything else
    /// by its header. Locked unless a key for it is held this session.
    /// </summary>
    private static Sealed? SealedOf(ISectorReader region)
    {
        var head = region.Read(0, 4096);
        if (head.Length < 512)
        {
            return null;
        }
        if (ApfsSealed(region, head) is { } apfs)
        {
            return apfs;
        }
        var identity = VolumeProbe.Identify(region);
        if (!identity.IsEncrypted || identity.Encryption == EncryptionScheme.RandomData)
        {
            return null;
        }
        // Enterprise encryption is never opened here, so it stays locked.
        var own = identity.Encryption != EncryptionScheme.Enterprise && HasOwnKey(region);
        return new Sealed(identity, !own, own);
    }

    /// <summary>
    /// The drive's TCG discovery where it has locking switched on; null for a drive that does
    /// not implement TCG, has no locking set up, or cannot be asked.
    /// </summary>
    private static TcgDiscovery? ProbeTcg(PhysicalDisk disk)
    {
        try
        {
            using var port = WindowsScsiPort.OpenDisk(disk.Number);
            if (port is null)
            {
                return null;
            }
            var discovery = TcgOpal.Discover(new ScsiTrustedPort(port));
            return discovery is { LockingEnabled: true } ? discovery : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AuditLog.Debug("tcg", $"Disk {disk.Number}: discovery not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>SECURITY PROTOCOL IN and OUT sent over a SCSI port.</summary>
    private sealed class ScsiTrustedPort(WindowsScsiPort port) : ITrustedPort
    {
        public byte[]? Receive(byte protocol, ushort comId, int length)
        {
            var buffer = new byte[length];
            var reply = port.Send(Cdb(0xA2, protocol, comId, length), buffer, 10);
            return reply.Good ? buffer : null;
        }

        public bool Send(byte protocol, ushort comId, byte[] data) =>
            port.SendOut(Cdb(0xB5, protocol, comId, data.Length), data, 10).Good;

        private static byte[] Cdb(byte opcode, byte protocol, ushort comId, int length) =>
        [
            opcode, protocol, (byte)(comId >> 8), (byte)comId, 0, 0,
            (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length, 0, 0,
        ];
    }
}
