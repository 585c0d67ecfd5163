/*
 * Turns the bare numbers from a USB descriptor into readable names and a few facts about what the
 * drive is attached through. There are two static tables: Vendors is keyed by VID alone, and Chips
 * is keyed by the full (VID, PID) pair. DeviceName looks in Chips first and falls back to the
 * vendor name. NvmeProtocol and IsCardReader look only in Chips, so a pair missing from Chips
 * reports no protocol and no card reader even when its vendor is known. Both tables are filled
 * once by static initializers and only read afterwards, so the public methods can be called in any
 * order.
 */
namespace DataRecoveryPro.Core.Devices.Identity;

/// <summary>
/// USB vendor and bridge-chip lookup. The descriptor hands us bare numbers;
/// turning a VID:PID pair into a vendor or controller name is what lets the
/// operator see what a drive is attached through. The chip also tells whether
/// a tool can talk *through* the bridge (NVMe passthrough) or only sees a USB
/// mass-storage device.
///
/// The list is not exhaustive.
/// </summary>
public static class UsbVendors
{
    /// <summary>VID → company. Null when the vendor is not in the list.</summary>
    public static string? VendorName(ushort vid)
        => Vendors.TryGetValue(vid, out string? n) ? n : null;

    /// <summary>"VID:PID" → chip/controller name. Falls back to the vendor.</summary>
    public static string? DeviceName(ushort vid, ushort pid)
        => Chips.TryGetValue((vid, pid), out Chip? c)
           ? c.Name
           : VendorName(vid);

    /// <summary>Which vendor protocol, if any, tunnels NVMe commands through
    /// this bridge. Unknown bridges report none.</summary>
    public static NvmeBridgeProtocol NvmeProtocol(ushort vid, ushort pid)
        => Chips.TryGetValue((vid, pid), out Chip? c)
           ? c.Nvme
           : NvmeBridgeProtocol.None;

    /// <summary>
    /// Decides by an ordinal, case-sensitive search for "Card Reader" in the chip's display name,
    /// so renaming an entry changes the answer. For example, (0x0BDA, 0x0307) "Realtek USB 3.0 Card
    /// Reader" and (0x058F, 0x6366) "Alcor Micro USB Multi-Card Reader" both match and return true.
    /// A hub or a bridge name does not match and returns false. A pair that is not in Chips also
    /// returns false, because the &amp;&amp; short-circuits before the name is read.
    /// </summary>
    public static bool IsCardReader(ushort vid, ushort pid)
        => Chips.TryGetValue((vid, pid), out Chip? c)
           && c.Name.Contains("Card Reader", StringComparison.Ordinal);

    /// <summary>
    /// Keyed by the 16-bit VID only, so it names the company, not the device. Names are not unique:
    /// 0x0480 and 0x0930 both map to "Toshiba", so a name cannot be turned back into a single VID.
    /// The initializer uses indexer assignment, so a repeated key would overwrite the earlier entry
    /// without throwing. VendorName returns null for any VID not listed here, and DeviceName passes
    /// that null through when the pair is also missing from Chips.
    /// </summary>
    private static readonly Dictionary<ushort, string> Vendors = new()
    {
        [0x03F0] = "HP",
        [0x0411] = "Buffalo",
        [0x0424] = "Microchip (SMSC)",
        [0x0480] = "Toshiba",
        [0x04E8] = "Samsung",
        [0x04FC] = "Sunplus",
        [0x050D] = "Belkin",
        [0x054C] = "Sony",
        [0x058F] = "Alcor Micro",
        [0x059F] = "LaCie",
        [0x05AC] = "Apple",
        [0x05DC] = "Lexar",
        [0x05E3] = "Genesys Logic",
        [0x067B] = "Prolific",
        [0x0781] = "SanDisk",
        [0x07AB] = "Freecom",
        [0x090C] = "Silicon Motion",
        [0x0930] = "Toshiba",
        [0x0951] = "Kingston",
        [0x0BC2] = "Seagate",
        [0x0BDA] = "Realtek",
        [0x0D49] = "Maxtor",
        [0x0DD8] = "Netac",
        [0x1005] = "Apacer",
        [0x1058] = "Western Digital",
        [0x1199] = "Sierra",
        [0x125F] = "ADATA",
        [0x13FD] = "Initio",
        [0x13FE] = "Phison",
        [0x14CD] = "Super Top",
        [0x152D] = "JMicron",
        [0x154B] = "PNY",
        [0x174C] = "ASMedia",
        [0x18A5] = "Verbatim",
        [0x1B1C] = "Corsair",
        [0x1BCF] = "Sunplus Innovation",
        [0x1E68] = "TrekStor",
        [0x1F75] = "Innostor",
        [0x2109] = "VIA Labs",
        [0x2537] = "Norelsys",
        [0x3538] = "Power Quotient (PQI)",
        [0x8564] = "Transcend",
    };

    /// <summary>
    /// Nvme defaults to None, so a chip reports a tunnelling protocol only when its entry passes
    /// one explicitly. The JMicron JMS581 and JMS583 entries are named as NVMe bridges but pass no
    /// protocol. NvmeProtocol therefore returns None for them, even though their names say NVMe.
    /// </summary>
    private sealed record Chip(string Name, NvmeBridgeProtocol Nvme = NvmeBridgeProtocol.None);

    /// <summary>
    /// Keyed by the (VID, PID) tuple, with value equality on both parts. One chip name can appear
    /// under several PIDs: JMS561 is under 0x0561 and 0x1561, and ASM2362 is under 0x2362 and
    /// 0x235C. Hubs and flash drives are listed as well as bridges, so DeviceName can return a
    /// hub's name. Five entries carry a protocol: ASMedia 0x2362, 0x2364 and 0x235C, and Realtek
    /// 0x9210 and 0x9220. For example, (0x174C, 0x2364) gives "ASMedia ASM2364 USB To NVMe Bridge"
    /// and Asmedia. An unlisted (0x174C, 0x9999) gives "ASMedia" from Vendors and None.
    /// </summary>
    private static readonly Dictionary<(ushort VID, ushort PID), Chip> Chips = new()
    {
        [(0x152D, 0x0561)] = new Chip("JMicron JMS561 USB To SATA Bridge"),
        [(0x152D, 0x0562)] = new Chip("JMicron JMS562 USB To SATA Bridge"),
        [(0x152D, 0x0567)] = new Chip("JMicron JMS567 USB To SATA Bridge"),
        [(0x152D, 0x0576)] = new Chip("JMicron JMS576 USB To SATA Bridge"),
        [(0x152D, 0x0578)] = new Chip("JMicron JMS578 USB To SATA Bridge"),
        [(0x152D, 0x0580)] = new Chip("JMicron JMS580 USB To SATA Bridge"),
        [(0x152D, 0x0581)] = new Chip("JMicron JMS581 USB To NVMe Bridge"),
        [(0x152D, 0x0583)] = new Chip("JMicron JMS583 USB To NVMe Bridge"),
        [(0x152D, 0x1561)] = new Chip("JMicron JMS561 USB To SATA Bridge"),
        [(0x152D, 0x2329)] = new Chip("JMicron JM20329 USB To SATA Bridge"),
        [(0x152D, 0x2336)] = new Chip("JMicron JM20336 USB To SATA Bridge"),
        [(0x152D, 0x2338)] = new Chip("JMicron JM20338 USB To SATA/PATA Bridge"),
        [(0x152D, 0x2339)] = new Chip("JMicron JM20339 USB To SATA Bridge"),
        [(0x152D, 0x2509)] = new Chip("JMicron JMS539 USB To SATA Bridge"),
        [(0x152D, 0x2566)] = new Chip("JMicron JMS566 USB To SATA Bridge"),
        [(0x152D, 0x2590)] = new Chip("JMicron JMS567 USB To SATA Bridge"),
        [(0x174C, 0x1053)] = new Chip("ASMedia ASM1053 USB To SATA Bridge"),
        [(0x174C, 0x1153)] = new Chip("ASMedia ASM1153 USB To SATA Bridge"),
        [(0x174C, 0x1156)] = new Chip("ASMedia ASM1156 USB To SATA Bridge"),
        [(0x174C, 0x1351)] = new Chip("ASMedia ASM1351 USB To SATA Bridge"),
        [(0x174C, 0x2362)] = new Chip("ASMedia ASM2362 USB To NVMe Bridge", NvmeBridgeProtocol.Asmedia),
        [(0x174C, 0x2364)] = new Chip("ASMedia ASM2364 USB To NVMe Bridge", NvmeBridgeProtocol.Asmedia),
        [(0x174C, 0x235C)] = new Chip("ASMedia ASM2362 USB To NVMe Bridge", NvmeBridgeProtocol.Asmedia),
        [(0x174C, 0x5106)] = new Chip("ASMedia ASM1051 USB To SATA Bridge"),
        [(0x174C, 0x5136)] = new Chip("ASMedia ASM1053 USB To SATA Bridge"),
        [(0x174C, 0x55AA)] = new Chip("ASMedia ASM1051/1053/1153 USB To SATA Bridge"),
        [(0x0BDA, 0x9201)] = new Chip("Realtek RTL9201 USB To SATA Bridge"),
        [(0x0BDA, 0x9210)] = new Chip("Realtek RTL9210 USB To NVMe/SATA Bridge", NvmeBridgeProtocol.Realtek),
        [(0x0BDA, 0x9220)] = new Chip("Realtek RTL9220 USB To NVMe Bridge", NvmeBridgeProtocol.Realtek),
        [(0x0BDA, 0x0129)] = new Chip("Realtek USB Card Reader"),
        [(0x0BDA, 0x0153)] = new Chip("Realtek USB Card Reader"),
        [(0x0BDA, 0x0158)] = new Chip("Realtek USB Card Reader"),
        [(0x0BDA, 0x0177)] = new Chip("Realtek USB Card Reader"),
        [(0x0BDA, 0x0184)] = new Chip("Realtek USB Card Reader"),
        [(0x0BDA, 0x0307)] = new Chip("Realtek USB 3.0 Card Reader"),
        [(0x0BDA, 0x0316)] = new Chip("Realtek USB 3.0 Card Reader"),
        [(0x2109, 0x0700)] = new Chip("VIA Labs VL700 USB To SATA Bridge"),
        [(0x2109, 0x0701)] = new Chip("VIA Labs VL701 USB To SATA Bridge"),
        [(0x2109, 0x0711)] = new Chip("VIA Labs VL711 USB To SATA Bridge"),
        [(0x2109, 0x0715)] = new Chip("VIA Labs VL715 USB To SATA Bridge"),
        [(0x2109, 0x0716)] = new Chip("VIA Labs VL716 USB To SATA Bridge"),
        [(0x2109, 0x2811)] = new Chip("VIA Labs VL811 USB 3.0 Hub"),
        [(0x2109, 0x2813)] = new Chip("VIA Labs VL813 USB 3.0 Hub"),
        [(0x2109, 0x2817)] = new Chip("VIA Labs VL817 USB 3.1 Hub"),
        [(0x2109, 0x2822)] = new Chip("VIA Labs VL822 USB 3.1 Hub"),
        [(0x2109, 0x3431)] = new Chip("VIA Labs USB 2.0 Hub"),
        [(0x05E3, 0x0608)] = new Chip("Genesys Logic GL850 USB 2.0 Hub"),
        [(0x05E3, 0x0610)] = new Chip("Genesys Logic GL852 USB 2.0 Hub"),
        [(0x05E3, 0x0612)] = new Chip("Genesys Logic GL3520 USB 3.0 Hub"),
        [(0x05E3, 0x0616)] = new Chip("Genesys Logic USB 3.0 Hub"),
        [(0x05E3, 0x0626)] = new Chip("Genesys Logic USB 3.1 Hub"),
        [(0x05E3, 0x0702)] = new Chip("Genesys Logic GL811 USB To IDE/SATA Bridge"),
        [(0x05E3, 0x0718)] = new Chip("Genesys Logic GL3310 USB To SATA Bridge"),
        [(0x05E3, 0x0723)] = new Chip("Genesys Logic GL827 USB Card Reader"),
        [(0x05E3, 0x0731)] = new Chip("Genesys Logic GL3310 USB To SATA Bridge"),
        [(0x05E3, 0x0736)] = new Chip("Genesys Logic USB Card Reader"),
        [(0x05E3, 0x0743)] = new Chip("Genesys Logic GL3224 USB 3.0 Card Reader"),
        [(0x05E3, 0x0749)] = new Chip("Genesys Logic GL3230 USB 3.0 Card Reader"),
        [(0x05E3, 0x0751)] = new Chip("Genesys Logic USB Card Reader"),
        [(0x067B, 0x2506)] = new Chip("Prolific PL2506 USB To IDE Bridge"),
        [(0x067B, 0x2507)] = new Chip("Prolific PL2507 USB To IDE Bridge"),
        [(0x067B, 0x2571)] = new Chip("Prolific PL2571 USB To SATA Bridge"),
        [(0x067B, 0x2773)] = new Chip("Prolific PL2773 USB To SATA Bridge"),
        [(0x067B, 0x3507)] = new Chip("Prolific PL3507 USB/FireWire To IDE Bridge"),
        [(0x13FD, 0x1340)] = new Chip("Initio INIC-1610 USB To SATA Bridge"),
        [(0x13FD, 0x1840)] = new Chip("Initio INIC-1608 USB To SATA Bridge"),
        [(0x13FD, 0x3920)] = new Chip("Initio INIC-3069 USB To SATA Bridge"),
        [(0x13FD, 0x3940)] = new Chip("Initio INIC-3609 USB To SATA Bridge"),
        [(0x14CD, 0x6116)] = new Chip("Super Top USB To SATA/IDE Bridge"),
        [(0x14CD, 0x125C)] = new Chip("Super Top USB Card Reader"),
        [(0x1BCF, 0x0C31)] = new Chip("Sunplus SPIF30x USB To SATA Bridge"),
        [(0x058F, 0x6366)] = new Chip("Alcor Micro USB Multi-Card Reader"),
        [(0x058F, 0x6362)] = new Chip("Alcor Micro USB Card Reader"),
        [(0x058F, 0x6387)] = new Chip("Alcor Micro USB Flash Drive"),
        [(0x0424, 0x2228)] = new Chip("Microchip USB 2.0 Card Reader"),
        [(0x0424, 0x4060)] = new Chip("Microchip USB Card Reader"),
        [(0x0424, 0x2514)] = new Chip("Microchip USB2514 USB 2.0 Hub"),
        [(0x8564, 0x4000)] = new Chip("Transcend USB Card Reader"),
        [(0x2537, 0x1066)] = new Chip("Norelsys NS1066 USB To SATA Bridge"),
        [(0x2537, 0x1068)] = new Chip("Norelsys NS1068 USB To SATA Bridge"),
    };
}
