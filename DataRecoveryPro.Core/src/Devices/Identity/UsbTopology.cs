/*
 * Walks the Windows device tree upward from a drive's PnP node through cfgmgr32 to describe how
 * the drive is attached over USB. For locates the node and then reads each parent's device ID in
 * turn. The first parent whose ID parses as a USB VID/PID node becomes the adapter, and later ones
 * are collected as hubs. The walk stops at a root hub, whose ID sets the USB 3 flag. The transport
 * is "BOT" when a USBSTOR node is seen; otherwise it is decided by the adapter's driver service.
 * Null comes back off Windows, when cfgmgr32 or its entry points are absent, or when no USB node
 * lies above the drive.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>
/// Finds the USB adapter a drive sits behind by walking the Windows device tree up from the
/// drive's PnP node: the first USB device above it is the adapter, the USB devices above that are
/// hubs, and the root hub says which kind of controller the port is on.
/// </summary>
internal static class UsbTopology
{
    private const int CrSuccess = 0;
    private const uint CmDrpService = 0x05;
    /// <summary>
    /// Bounds the walk to 32 parent steps, even when no root hub is ever reached.
    /// </summary>
    private const int MaxDepth = 32;

    /// <summary>The USB connection of the drive at <paramref name="pnpDeviceId"/>, or null when it is not on USB.</summary>
    public static UsbConnection? For(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId) || !OperatingSystem.IsWindows()) return null;
        try
        {
            if (CM_Locate_DevNodeW(out uint node, pnpDeviceId, 0) != CrSuccess) return null;
            UsbDevice? adapter = null;
            // A drive node under USBSTOR already means Bulk-Only Transport, so the protocol is
            // fixed before the walk starts.
            string? protocol = pnpDeviceId.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase) ? "BOT" : null;
            var hubs = new List<UsbDevice>();
            bool? usb3 = null;
            // The loop also ends once CM_Get_Parent fails, which happens at the top of the tree.
            for (int depth = 0; depth < MaxDepth && CM_Get_Parent(out uint parent, node, 0) == CrSuccess; depth++)
            {
                node = parent;
                var id = DeviceId(node);
                if (id is null) break;
                if (id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
                {
                    // ROOT_HUB30 and ROOT_HUB31 set true and any other root hub sets false; the
                    // flag stays null when the walk ends before reaching a root hub.
                    usb3 = id.StartsWith(@"USB\ROOT_HUB30", StringComparison.OrdinalIgnoreCase)
                        || id.StartsWith(@"USB\ROOT_HUB31", StringComparison.OrdinalIgnoreCase);
                    break;
                }
                if (id.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase)) protocol = "BOT";
                // Parents whose IDs are not USB VID/PID paths are skipped without ending the walk.
                if (Parse(id) is not { } device) continue;
                if (adapter is null)
                {
                    adapter = device with { Product = Product(node) };
                    // The ??= keeps a "BOT" found earlier; otherwise a UASPStor service means
                    // "UAS" and any other service, or none, means "BOT".
                    protocol ??= string.Equals(Service(node), "UASPStor", StringComparison.OrdinalIgnoreCase) ? "UAS" : "BOT";
                }
                else
                {
                    // Walking upward meets the hub nearest the adapter first, so inserting at the
                    // front leaves the list in host-to-adapter order: adapter, then hub A, then
                    // hub B gives [B, A].
                    hubs.Insert(0, device with { Product = Product(node) });
                }
            }
            return adapter is null ? null : new UsbConnection
            {
                Device = adapter,
                Hubs = hubs,
                Protocol = protocol,
                OnUsb3Controller = usb3,
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing cfgmgr32 or entry point is treated as the drive not being on USB.
            return null;
        }
    }

    /// <summary>
    /// A USB device's instance path: USB\VID_xxxx&amp;PID_yyyy\serial. Windows makes up an instance
    /// part with '&amp;' in it for a device that has no serial of its own.
    /// </summary>
    internal static UsbDevice? Parse(string instanceId)
    {
        var match = UsbId.Match(instanceId);
        if (!match.Success) return null;
        var vid = ushort.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var pid = ushort.Parse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var instance = match.Groups[3].Value;
        // For "USB\VID_174C&PID_55AA\0123" the serial is "0123"; an instance part containing '&'
        // gives a null serial.
        string? serial = instance.Length > 0 && !instance.Contains('&') ? instance : null;
        return new UsbDevice(vid, pid, null, serial);
    }

    /// <summary>
    /// An optional '&amp;'-led suffix after the PID is allowed, but it may not contain a backslash;
    /// group 3 is everything after the next backslash.
    /// </summary>
    private static readonly Regex UsbId = new(@"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&[^\\]*)?\\(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string? DeviceId(uint node)
    {
        var buffer = new char[512];
        // The 512-char buffer starts zeroed, so trimming NULs leaves just the ID.
        return CM_Get_Device_IDW(node, buffer, buffer.Length, 0) == CrSuccess ? new string(buffer).TrimEnd('\0') : null;
    }

    private static string? Service(uint node) => RegistryString(node, CmDrpService);

    /// <summary>The product string the device itself reported (DEVPKEY_Device_BusReportedDeviceDesc).</summary>
    private static string? Product(uint node)
    {
        var key = new DevPropKey { Fmtid = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), Pid = 4 };
        var buffer = new byte[512];
        uint size = (uint)buffer.Length;
        if (CM_Get_DevNode_PropertyW(node, ref key, out _, buffer, ref size, 0) != CrSuccess) return null;
        // The call rewrites size to the byte count it filled; that count is clamped to the buffer,
        // and trailing NULs and spaces are cut, with an empty result becoming null.
        var text = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0').Trim();
        return text.Length > 0 ? text : null;
    }

    private static string? RegistryString(uint node, uint property)
    {
        var buffer = new byte[512];
        uint size = (uint)buffer.Length;
        if (CM_Get_DevNode_Registry_PropertyW(node, property, out _, buffer, ref size, 0) != CrSuccess) return null;
        // Unlike Product, this keeps surrounding spaces and returns an empty string rather than
        // null.
        return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0');
    }

    /// <summary>
    /// Sequential layout matches the native DEVPROPKEY: a GUID followed by a 32-bit id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid Fmtid;
        public uint Pid;
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst, uint property, out uint type,
        byte[] buffer, ref uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key, out uint type,
        byte[] buffer, ref uint size, uint flags);
}
