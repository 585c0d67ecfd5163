using System;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Interop;

namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>
/// Assembles a <see cref="DriveIdentity"/> from the drive's own identity data where the drive
/// answers, and from what Windows reports where it does not.
/// </summary>
public static class DriveIdentifier
{
    private const int ProtocolTypeAta = 2;
    private const int ProtocolTypeNvme = 3;
    private const int AtaDataTypeIdentify = 1;
    private const int NvmeDataTypeIdentify = 1;

    /// <param name="diskNumber">The drive's Windows disk number.</param>
    /// <param name="pnpDeviceId">The drive's PnP path - used to find the USB adapter for USB-attached drives.</param>
    /// <param name="wmiModel">Win32_DiskDrive.Model, used only as the floor of what we report.</param>
    /// <param name="wmiSerial">Win32_DiskDrive.SerialNumber.</param>
    /// <param name="wmiBus">Win32_DiskDrive.InterfaceType, for drives whose descriptor does not say.</param>
    public static DriveIdentity Identify(int diskNumber, string? pnpDeviceId = null, string? wmiModel = null,
                                         string? wmiSerial = null, StorageBus wmiBus = StorageBus.Unknown)
    {
        // Null when the disk cannot be opened or the descriptor query fails; every later use
        // tolerates that.
        var descriptor = QueryDescriptor(diskNumber);

        // Bus type is what IOCTL_STORAGE_QUERY_PROPERTY says it is, when it says anything.
        var bus = descriptor?.Bus is { } b && b != StorageBus.Unknown ? b : wmiBus;

        // A drive arriving through a USB adapter is USB regardless of what it holds behind it.
        var usb = bus is StorageBus.Unknown or StorageBus.Usb or StorageBus.Scsi
            ? UsbTopology.For(pnpDeviceId)
            : null;
        // Any bus that resolves to a USB adapter is reported as USB, so the switch below routes it
        // through the bridge path.
        if (usb is not null)
            bus = StorageBus.Usb;

        // Win32_DiskDrive model wins over the descriptor product; blank or whitespace counts as
        // absent. The serial is not cleaned, so an empty WMI serial still wins.
        string? model = Clean(wmiModel) ?? descriptor?.Product;
        string? serial = wmiSerial ?? descriptor?.Serial;
        bool removable = descriptor?.Removable == true;

        // Connection is fixed here; only DriveInterface changes later, which is how a bridged
        // drive shows SATA over USB.
        var identity = new DriveIdentity
        {
            Model = model,
            Serial = serial,
            Firmware = descriptor?.Revision,
            DriveInterface = bus,
            Connection = bus,
            Usb = usb,
            ReportedModel = model,
            ReportedSerial = serial,
            RemovableMedia = removable,
        };

        switch (bus)
        {
            case StorageBus.Nvme:
            {
                // Request value 1 asks for the controller identify structure, 4096 bytes long.
                var data = ReadOwnData(diskNumber, ProtocolTypeNvme, NvmeDataTypeIdentify, 1, 4096);
                if (data is not null
                    && NvmeIdentify.Parse(data) is { } nvme)
                    identity = WithNvme(identity, nvme, "Drive's Own Identify Data", false);
                // NVMe is reported as solid state even when the identify read fails.
                return identity with
                {
                    DriveInterface = StorageBus.Nvme,
                    RotationRate = 1,
                };
            }

            case StorageBus.Usb:
                return ThroughBridge(identity, diskNumber, usb);

            // Returned before any firmware probe, so card media never sees an identify command.
            case StorageBus.Sd or StorageBus.Mmc:
                // SD/MMC cards and card readers have no ATA identify data worth reading.
                return identity;

            default:
            {
                // Ask the drive directly first; the pass-through IDENTIFY path is consulted only
                // when the direct read is refused.
                var direct = ReadOwnData(diskNumber, ProtocolTypeAta, AtaDataTypeIdentify, 0, 512);
                if (direct is not null
                    && AtaIdentify.Parse(direct) is { } directIdentity)
                    return WithAta(identity, directIdentity, "Drive's Own Identify Data", false);

                // Pass-through is tried only on ATA-like or unknown buses; SAS, SCSI, virtual and
                // the like keep the Windows identity.
                if (bus is StorageBus.Unknown or StorageBus.Sata or StorageBus.Pata or StorageBus.Raid or StorageBus.Ata)
                {
                    var passThrough = IdentifyPassThrough.AtaIdentifyDirect(diskNumber);
                    if (passThrough is not null
                        && AtaIdentify.Parse(passThrough) is { } passThroughIdentity)
                        return WithAta(identity, passThroughIdentity, "Drive's Own Identify Data", false);
                }
                return identity;
            }
        }
    }

    /// <summary>
    /// Identifies a drive reached through a USB adapter.
    /// </summary>
    /// <remarks>
    /// The drive's identify data is asked for through the bridge, in this order:
    ///
    /// <list type="number">
    ///   <item>NVMe, when the adapter is known to carry NVMe
    ///   (<see cref="IdentifyPassThrough.NvmeIdentify"/>).</item>
    ///   <item>ATA identify through the bridge.</item>
    /// </list>
    ///
    /// If the firmware cannot be reached, the identity is kept as Windows reported it, with the
    /// adapter's serial standing in for a missing one.
    /// </remarks>
    private static DriveIdentity ThroughBridge(DriveIdentity identity, int diskNumber,
                                               UsbConnection? usb)
    {
        // Card readers are recognised by VID:PID where known, and by the reported product string
        // otherwise. Asking a reader for ATA identify data gets the reader's own firmware.
        bool reader = usb is not null &&
            (UsbVendors.IsCardReader(usb.Device.VendorId, usb.Device.ProductId) ||
             DeviceEnumerator.LooksLikeCardReader(identity.ReportedModel, null));
        // Both removable media and known readers skip every probe; the device inside is never
        // asked.
        if (identity.RemovableMedia || reader)
        {
            // The adapter's serial is a stable identity where the card inside reports none.
            return identity with
            {
                Serial = identity.Serial ?? usb?.Device.Serial,
            };
        }

        // NVMe tunnelling is tried only when the adapter names a protocol; if it fails, ATA
        // through the bridge is tried next.
        if (usb?.NvmeProtocol is { } tunnel && tunnel != NvmeBridgeProtocol.None)
        {
            var nvmeIdentify = IdentifyPassThrough.NvmeIdentify(diskNumber, tunnel);
            if (nvmeIdentify is not null
                && NvmeIdentify.Parse(nvmeIdentify) is { } nvme)
                return WithNvme(identity, nvme, "Drive's Own Identify Data, Through The USB Bridge",
                                throughBridge: true) with
                {
                    DriveInterface = StorageBus.Nvme,
                    RotationRate = 1,
                };
        }

        var ata = IdentifyPassThrough.AtaIdentify(diskNumber);
        if (ata is not null && AtaIdentify.Parse(ata) is { } parsed)
            return WithAta(identity, parsed, "Drive's Own Identify Data, Through The USB Bridge",
                           throughBridge: true);

        // The firmware could not be reached: Windows values stay, and the adapter serial is used
        // only when no serial exists.
        return identity with
        {
            Serial = identity.Serial ?? usb?.Device.Serial,
        };
    }

    /// <summary>
    /// Identity strings fall back to the earlier values when null, but FormFactor, RotationRate,
    /// SataGbps and security always take the ATA values, null or Unknown included.
    /// </summary>
    private static DriveIdentity WithAta(DriveIdentity identity, AtaIdentity ata,
                                         string source, bool throughBridge) =>
        identity with
        {
            Model = ata.Model ?? identity.Model,
            Serial = ata.Serial ?? identity.Serial,
            Firmware = ata.Firmware ?? identity.Firmware,
            DriveInterface = ata.Transport switch
            {
                AtaTransport.Parallel => StorageBus.Pata,
                AtaTransport.Serial => StorageBus.Sata,
                _ => identity.DriveInterface is StorageBus.Unknown or StorageBus.Usb or StorageBus.Raid
                    ? StorageBus.Ata
                    : identity.DriveInterface,
            },
            FormFactor = ata.FormFactor,
            RotationRate = ata.RotationRate,
            SataGbps = ata.SataGbps,
            AtaSecurity = ata.Security,
            Source = source,
            ReadThroughBridge = throughBridge,
        };

    /// <summary>
    /// Only the identity strings change; interface and rotation rate are set by the callers.
    /// </summary>
    private static DriveIdentity WithNvme(DriveIdentity identity, NvmeIdentity nvme,
                                          string source, bool throughBridge) =>
        identity with
        {
            Model = nvme.Model ?? identity.Model,
            Serial = nvme.Serial ?? identity.Serial,
            Firmware = nvme.Firmware ?? identity.Firmware,
            Source = source,
            ReadThroughBridge = throughBridge,
        };

    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// STORAGE_BUS_TYPE values from winioctl.h.
    /// </summary>
    public static StorageBus FromBusType(int busType) => busType switch
    {
        0x01 => StorageBus.Scsi,          // BusTypeScsi
        0x02 => StorageBus.Ata,           // BusTypeAtapi
        0x03 => StorageBus.Ata,           // BusTypeAta
        0x04 => StorageBus.Firewire,      // BusType1394
        0x06 => StorageBus.FibreChannel,  // BusTypeFibre
        0x07 => StorageBus.Usb,           // BusTypeUsb
        0x08 => StorageBus.Raid,
        0x09 => StorageBus.Iscsi,
        0x0A => StorageBus.Sas,
        0x0B => StorageBus.Sata,          // BusTypeSata
        0x0C => StorageBus.Sd,
        0x0D => StorageBus.Mmc,
        0x0E or 0x0F => StorageBus.Virtual, // BusTypeVirtual/BusTypeFileBackedVirtual
        0x10 => StorageBus.Spaces,        // BusTypeSpaces
        0x11 => StorageBus.Nvme,          // BusTypeNvme
        0x13 => StorageBus.Ufs,           // BusTypeUfs
        0x14 => StorageBus.Nvme,          // BusTypeNvmeof
        _ => StorageBus.Unknown,
    };

    private sealed record Descriptor(
        StorageBus Bus,
        bool Removable,
        string? Vendor,
        string? Product,
        string? Revision,
        string? Serial);

    private static Descriptor? QueryDescriptor(int diskNumber)
    {
        using var handle = DeviceEnumerator.OpenReadOnly($@"\\.\PhysicalDrive{diskNumber}");
        // The handle is disposed when this returns, after the descriptor has been copied out.
        return handle is null || handle.IsInvalid ? null : QueryDescriptor(handle);
    }

    /// <summary>The controller's own serial of an open disk.</summary>
    internal static string? SerialOf(SafeFileHandle handle) => QueryDescriptor(handle)?.Serial;

    private static Descriptor? QueryDescriptor(SafeFileHandle handle)
    {
        const int bufferSize = 1024;
        nint buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Zeroing the buffer keeps unused string offsets at 0, which ReadString treats as
            // absent.
            for (int i = 0; i < bufferSize; i++) Marshal.WriteByte(buffer, i, 0);
            Marshal.WriteInt32(buffer, 0, (int)PropertyId.StorageDeviceProperty);
            Marshal.WriteInt32(buffer, 4, (int)StorageQueryType.PropertyStandardQuery);

            // The query is 12 bytes; anything shorter than the fixed descriptor header is no answer.
            if (!DataRecoveryPro.Core.Interop.NativeMethods.DeviceIoControl(handle, DeviceControlCode.QueryProperty,
                                               buffer, 12, buffer, bufferSize,
                                               out uint returned, IntPtr.Zero)
                || returned < 36)
                return null;

            // The copy is capped at the buffer size, so a larger returned count cannot read past
            // the allocation.
            var bytes = new byte[(int)Math.Min(returned, bufferSize)];
            Marshal.Copy(buffer, bytes, 0, bytes.Length);

            // STORAGE_DEVICE_DESCRIPTOR: RemovableMedia at 10, string offsets at 12, 16, 20 and 24
            // (Vendor, Product, Revision, Serial), BusType at 28.
            return new Descriptor(
                Bus: FromBusType(BitConverter.ToInt32(bytes, 28)),
                Removable: bytes[10] != 0,
                Vendor: ReadString(12),
                Product: ReadString(16),
                Revision: ReadString(20),
                Serial: DeviceEnumerator.NormaliseSerial(ReadString(24)));

            string? ReadString(int fieldOffset)
            {
                int offset = BitConverter.ToInt32(bytes, fieldOffset);
                // Offset 0 means the field is absent; an offset at or past the returned length
                // points outside the data.
                if (offset <= 0 || offset >= bytes.Length) return null;

                // Strings end at the first NUL, or at the end of what was returned.
                int end = Array.IndexOf(bytes, (byte)0, offset);
                // With no terminator, the string runs to the end of what was returned, never past
                // it.
                if (end < 0) end = bytes.Length;
                return AtaIdentify.Printable(System.Text.Encoding.ASCII.GetString(bytes, offset, end - offset));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sends a protocol-specific IOCTL_STORAGE_QUERY_PROPERTY to the drive and returns the data
    /// buffer the firmware filled in.
    /// </summary>
    private static byte[]? ReadOwnData(int diskNumber, int protocol, int dataType,
                                       uint requestValue, int dataSize)
    {
        using var handle = DeviceEnumerator.OpenReadOnly($@"\\.\PhysicalDrive{diskNumber}");
        if (handle is null || handle.IsInvalid) return null;

        // StorageDeviceProtocolSpecificProperty (50) first, StorageAdapterProtocolSpecificProperty
        // (49) as the fallback route.
        foreach (int propertyId in new[] { 50, 49 })
        {
            // The first route that returns data wins; a refusal or an unusable answer moves on to
            // the next property.
            var result = Query(handle, propertyId, protocol, dataType,
                               requestValue, dataSize);
            if (result is not null) return result;
        }
        return null;
    }

    private static byte[]? Query(SafeFileHandle handle, int propertyId, int protocol,
                                 int dataType, uint requestValue, int dataSize)
    {
        // PropertyId and QueryType (8 bytes), then STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes).
        const int requestSize = 48;
        // Request header plus payload: for example 48 + 512 = 560 bytes for ATA identify, 48 +
        // 4096 = 4144 for NVMe.
        int bufferSize = requestSize + dataSize;
        nint buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            for (int i = 0; i < bufferSize; i++) Marshal.WriteByte(buffer, i, 0);

            Marshal.WriteInt32(buffer, 0, propertyId);
            Marshal.WriteInt32(buffer, 4, (int)StorageQueryType.PropertyStandardQuery);
            Marshal.StructureToPtr(
                new DataRecoveryPro.Core.Interop.NativeMethods.STORAGE_PROTOCOL_SPECIFIC_DATA
                {
                    ProtocolType = protocol,
                    DataType = dataType,
                    ProtocolDataRequestValue = requestValue,
                    ProtocolDataOffset = 40,
                    ProtocolDataLength = (uint)dataSize,
                }, buffer + 8, false);

            if (!DataRecoveryPro.Core.Interop.NativeMethods.DeviceIoControl(handle, DeviceControlCode.QueryProperty,
                                               buffer, (uint)bufferSize, buffer, (uint)bufferSize,
                                               out _, IntPtr.Zero))
                return null;

            var data = Marshal.PtrToStructure<DataRecoveryPro.Core.Interop.NativeMethods.STORAGE_PROTOCOL_SPECIFIC_DATA>(buffer + 8);
            // The length is capped at what was asked for, so a larger reported length cannot
            // overrun the result array.
            uint length = Math.Min(data.ProtocolDataLength, (uint)dataSize);
            // Rejects a missing offset, a payload under 64 bytes, and any offset plus length that
            // would end past the buffer.
            if (data.ProtocolDataOffset == 0 || data.ProtocolDataLength < 64
                || 8u + data.ProtocolDataOffset + length > bufferSize)
                return null;

            var result = new byte[(int)length];
            Marshal.Copy(buffer + (int)(8u + data.ProtocolDataOffset), result, 0, result.Length);

            // Diagnostic data is never all zero on a drive that answers; treating all-zero as
            // a failure avoids reporting an empty identity as if it were real.
            return result.All(b => b == 0) ? null : result;
        }
        catch (Exception ex) when (ex is ArgumentException or AccessViolationException)
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
