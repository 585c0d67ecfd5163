namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>One USB device in the chain to a drive: the adapter itself, or a hub on the way.</summary>
/// <param name="Product">The product string the device reported over USB, when it gave one.</param>
/// <param name="Serial">The serial of its USB descriptor, when it has a real one.</param>
public sealed record UsbDevice(ushort VendorId, ushort ProductId, string? Product, string? Serial)
{
    /// <summary>e.g. "VID 174C · PID 55AA".</summary>
    public string IdText => $"VID {VendorId:X4} · PID {ProductId:X4}";
}

/// <summary>
/// How a USB-attached drive reaches the computer: the adapter (bridge) it sits behind, the hubs
/// between the adapter and the host, the transport, and the kind of port.
/// </summary>
public sealed record UsbConnection
{
    /// <summary>The adapter the drive is inside or plugged into.</summary>
    public required UsbDevice Device { get; init; }

    /// <summary>The hubs from the host down to the adapter; empty when it sits on a root port.</summary>
    public IReadOnlyList<UsbDevice> Hubs { get; init; } = Array.Empty<UsbDevice>();

    /// <summary>"UAS" for USB Attached SCSI, "BOT" for Bulk-Only Transport; null when not known.</summary>
    public string? Protocol { get; init; }

    /// <summary>Whether the root port belongs to a USB 3 controller; null when not known.</summary>
    public bool? OnUsb3Controller { get; init; }

    /// <summary>The bridge chip's name, from the vendor table.</summary>
    public string? BridgeName => UsbVendors.DeviceName(Device.VendorId, Device.ProductId);

    /// <summary>The vendor command set the bridge carries NVMe commands with, if any.</summary>
    public NvmeBridgeProtocol NvmeProtocol => UsbVendors.NvmeProtocol(Device.VendorId, Device.ProductId);
}
