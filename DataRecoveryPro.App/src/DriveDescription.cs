using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Identity;
using DataRecoveryPro.Core.Reporting;

namespace DataRecoveryPro.App;

/// <summary>
/// Turns the engine's deliberately literal, machine-generated strings and flags into what the screens
/// show a person (FEAT-069): a friendly drive-type word ("SSD", "USB SSD", "RAID Volume") and English
/// in place of the literal, parenthesised legacy text the disk catalogue and the identification
/// character strings still use.
/// </summary>
public static class DriveDescription
{
    /// <summary>
    /// A RotationRate of 1 marks solid state even when Media says otherwise. Values of 2 and above
    /// are spindle speeds, and null or 0 gives no answer either way.
    /// </summary>
    private static bool IsSolid(PhysicalDisk d)
        => d.Media == MediaKind.SolidState || d.Identity?.RotationRate == 1;   // 1 = the ATA word-217 code for "non-rotating"

    private static bool IsSpinning(PhysicalDisk d)
        => d.Media == MediaKind.RotatingDisk || d.Identity?.RotationRate is > 1;

    /// <summary>
    /// The drive's own interface type where its identity names one other than USB; otherwise the bus
    /// the drive is attached by.
    /// </summary>
    public static StorageBus Interface(PhysicalDisk d)
        => d.Identity?.DriveInterface is { } iface && iface != StorageBus.Unknown && iface != StorageBus.Usb ? iface : d.Bus;

    /// <summary>One drive's type, in a single friendly phrase: "USB SSD", "USB HDD", "RAID Volume".</summary>
    /// <remarks>
    /// Only a removable USB device that is not read through a bridge reads as "USB Pen Drive".
    /// </remarks>
    public static string TypeText(PhysicalDisk d)
    {
        bool usb = d.Bus == StorageBus.Usb;

        // Cards are checked before the USB test because a card in a USB reader reports the USB
        // bus. Built-in MMC reads "eMMC / MMC" and every other built-in card reads "Memory Card".
        if (d.IsMemoryCard || d.Bus is StorageBus.Sd or StorageBus.Mmc)
        {
            return !usb ? d.Bus == StorageBus.Mmc ? "eMMC / MMC" : Loc.T("Memory Card")
                        : Loc.T("Memory Card (USB Reader)");
        }

        // A removable USB device counts as a pen drive unless its identity was read through a
        // bridge. A bridged disk in an enclosure falls through, so it is labelled by its media and
        // inner interface, e.g. "USB SATA SSD".
        if (usb && (d.Identity?.RemovableMedia == true || d.Media == MediaKind.RemovableFlash) && d.Identity?.ReadThroughBridge != true)
        {
            return Loc.T("USB Pen Drive");
        }

        string base_ = IsSolid(d) ? "SSD" : IsSpinning(d) ? "HDD" : Loc.T("Disk");
        string iface = Interface(d) switch
        {
            StorageBus.Nvme => "NVMe", StorageBus.Sata => "SATA", StorageBus.Pata => "IDE",
            StorageBus.Ata => "ATA", StorageBus.Sas => "SAS", StorageBus.Scsi => "SCSI",
            StorageBus.Ufs => "UFS", _ => "",
        };
        // This overrides whatever IsSolid or IsSpinning decided, so an NVMe drive with an unknown
        // media type still reads "NVMe SSD" and not "NVMe Disk".
        if (iface == "NVMe")
        {
            base_ = "SSD";          // an NVMe drive is always solid state; "NVMe" already says how it connects
        }

        // The connecting bus picks the wording, and the drive's own interface is added only for
        // USB and direct buses. RAID, Storage Spaces, virtual, iSCSI and Fibre Channel volumes get
        // a fixed phrase with no media word.
        return d.Bus switch
        {
            StorageBus.Usb => iface.Length > 0 ? "USB " + iface + " " + base_ : "USB " + base_,
            StorageBus.Raid => Loc.T("RAID Volume"),
            StorageBus.Spaces => Loc.T("Storage Space"),
            StorageBus.Virtual => Loc.T("Virtual Disk"),
            StorageBus.Iscsi => Loc.T("iSCSI Disk"),
            StorageBus.FibreChannel => Loc.T("Fibre Channel Disk"),
            StorageBus.Firewire => "FireWire " + base_,
            _ => iface.Length > 0 ? iface + " " + base_ : base_,
        };
    }

    /// <summary>The drive's real interface as its specification names it (SATA I/II/III, PATA/IDE, ATA, NVMe,
    /// SAS, SCSI, USB, SD, MMC) — so a SATA drive behind a USB bridge reads "SATA III (6 Gb/s)" rather than "USB".</summary>
    public static string InterfaceText(PhysicalDisk d)
    {
        var id = d.Identity;
        // Drive-reported interface comes first, so a SATA disk in a USB enclosure is described by
        // its SATA link speed. Only exactly 6, 3 or 1.5 Gb/s get a generation name; any other
        // speed falls back to plain "SATA".
        return Interface(d) switch
        {
            StorageBus.Sata => id?.SataGbps is { } g ? g == 6 ? "SATA III (6 Gb/s)" : g == 3 ? "SATA II (3 Gb/s)" : g == 1.5 ? "SATA I (1.5 Gb/s)" : "SATA" : "SATA",
            StorageBus.Pata => "PATA / IDE",
            StorageBus.Ata => "ATA",
            StorageBus.Nvme => "NVMe (PCIe)",
            StorageBus.Sas => "SAS",
            StorageBus.Scsi => "SCSI",
            StorageBus.Usb => "USB",
            StorageBus.Sd => "SD",
            StorageBus.Mmc => "MMC / eMMC",
            StorageBus.Raid => "RAID",
            StorageBus.Spaces => Loc.T("Storage Spaces"),
            StorageBus.Firewire => "FireWire (IEEE 1394)",
            StorageBus.FibreChannel => "Fibre Channel",
            StorageBus.Iscsi => "iSCSI",
            StorageBus.Ufs => "UFS",
            StorageBus.Virtual => Loc.T("Virtual"),
            _ => "—",
        };
    }

    /// <summary>How the drive is wired: the bridge's connection protocol and the port it sits on.</summary>
    public static string ConnectionText(PhysicalDisk d)
    {
        if (d.Bus != StorageBus.Usb)
        {
            return Loc.T(d.Bus is StorageBus.Sd or StorageBus.Mmc ? "Built-In Card Slot" : "Internal");
        }

        var usb = d.Identity?.Usb;
        var parts = new System.Collections.Generic.List<string> { "USB" };
        var protocol = usb?.Protocol;
        if (protocol is not null)
        {
            // Any protocol string other than exactly "UAS" is shown as Bulk-Only.
            parts.Add(protocol == "UAS" ? "UAS (USB Attached SCSI)" : "BOT (Bulk-Only)");
        }
        // A null OnUsb3Controller means the port type is unknown, so neither port label is added.
        if (usb?.OnUsb3Controller is true)
        {
            parts.Add(Loc.T("USB 3 Port"));
        }
        else if (usb?.OnUsb3Controller == false)
        {
            parts.Add(Loc.T("USB 2 Port"));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>The bridge, named twice when the bridge's own product string differs from the adapter's.</summary>
    public static string UsbDeviceText(PhysicalDisk d)
    {
        var usb = d.Identity?.Usb;
        if (usb is null)
        {
            return "—";
        }

        string name = usb.BridgeName ?? usb.Device.Product ?? Loc.T("Unknown USB Device");
        string? product = usb.Device.Product;
        // The product is named a second time only when both names are known and the bridge name
        // does not already contain the product text, ignoring case.
        return product is not null && usb.BridgeName is not null && !usb.BridgeName.Contains(product, StringComparison.OrdinalIgnoreCase)
            ? name + " — \"" + product + "\" (" + usb.Device.IdText + ")"
            : name + " (" + usb.Device.IdText + ")";
    }

    /// <summary>The serial the adapter's own USB configuration block reported.</summary>
    public static string UsbSerialText(PhysicalDisk d)
        => ScreenshotPrivacy.Identifier(d.Identity?.Usb?.Device.Serial) ?? "—";

    /// <summary>The USB-hub chain between the host and the adapter, each hub by name and id.</summary>
    public static string HubsText(PhysicalDisk d)
    {
        var usb = d.Identity?.Usb;
        if (usb is null)
        {
            return "—";
        }

        // An empty hub list means the adapter sits on a root port. Each hub's name is tried in
        // order: the vendor table, then the hub's own product string, then a generic label.
        return usb.Hubs.Count == 0
            ? Loc.T("None — Plugged Into The Computer")
            : string.Join("  →  ", System.Linq.Enumerable.Select(usb.Hubs, h =>
                (UsbVendors.DeviceName(h.VendorId, h.ProductId) ?? h.Product ?? Loc.T("USB Hub")) + " (" + h.IdText + ")"));
    }

    /// <summary>What the drive itself identifies as — shown only where it differs from the listed model or serial.</summary>
    public static string? ReportedAsText(PhysicalDisk d)
    {
        var id = d.Identity;
        if (id?.ReportedModel is not { } model)
        {
            return null;
        }
        bool modelSame = string.Equals(model, d.Model, StringComparison.OrdinalIgnoreCase);
        // A missing reported serial counts as matching, so only the model can make this line
        // appear.
        bool serialSame = id.ReportedSerial is null || string.Equals(id.ReportedSerial, d.SerialNumber, StringComparison.OrdinalIgnoreCase);
        if (modelSame && serialSame)
        {
            return null;
        }
        return id.ReportedSerial is { } serial && !serialSame
            ? model + " · S/N " + ScreenshotPrivacy.Identifier(serial)
            : model;
    }

    /// <summary>The drive's own ATA form factor — 2.5", 3.5", M.2, micro SATA, and so on.</summary>
    public static string FormFactorText(PhysicalDisk d)
        => AtaIdentify.FormFactorText(d.Identity?.FormFactor ?? DriveFormFactor.Unknown)
           ?? (Interface(d) == StorageBus.Nvme ? Loc.T("PCIe (M.2 / U.2 / Add-In Card)") : "—");

    /// <summary>The spindle speed named as the industry says it — "N RPM", "N,NNN RPM" — with solid state for non-rotating media.</summary>
    public static string RotationText(PhysicalDisk d, int? healthRpm)
    {
        // A rate from the drive's identity wins over the health reading. Zero or an unknown rate
        // falls through to healthRpm, then to the media type, and finally to "—".
        if (d.Identity?.RotationRate is { } rpm && rpm >= 1)
        {
            return rpm == 1 ? Loc.T("Solid State (No Spindle)") : $"{rpm:N0} RPM";
        }
        return healthRpm is { } r ? $"{r:N0} RPM" : IsSolid(d) ? Loc.T("Solid State (No Spindle)") : "—";
    }

    /// <summary>
    /// Translates a breadcrumb/page title's EMITTED English spelling through the same logic that produced it:
    /// "{label} — On {drive}" reassembles from the translated label and drive instead of translating as one
    /// whole, so neither a partition letter nor a drive number becomes part of a catalogue key. Lookup is
    /// exact-match — anything unrecognised, including a separator change in code, renders English — so this
    /// can never garble a screen.
    /// </summary>
    public static string TargetTitle(string title)
    {
        if (string.IsNullOrEmpty(title))
        {
            return title;
        }
        // The label before the suffix is passed through untranslated. For "Data (whole disk)" the
        // format argument is "Data".
        if (title.EndsWith(" (whole disk)", StringComparison.Ordinal))
        {
            // "{label} (whole disk)" — a partition whole-disk target wears its label; the bare "Entire Disk" target does not.
            return Loc.F("{0} (whole disk)", title[..^" (whole disk)".Length]);
        }
        if (title.StartsWith("Entire Disk · ", StringComparison.Ordinal))
        {
            return Loc.F("Entire Disk · {0}", title["Entire Disk · ".Length..]);
        }
        // This prefix is matched without regard to case, unlike the other prefixes, which must
        // match exactly.
        if (title.StartsWith("Whole Device — ", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.F("Whole Device — {0}", DiskLabel(title["Whole Device — ".Length..]));
        }
        // The last " — On " is used so that a label which itself contains the separator stays
        // whole. sep > 0 also rules out a title that starts with the separator, since that would
        // leave an empty label.
        int sep = title.LastIndexOf(" — On ", StringComparison.Ordinal);
        if (sep > 0)
        {
            return Loc.F("{0} — On {1}", PartitionName(title[..sep]), DiskLabel(title[(sep + " — On ".Length)..]));
        }
        return PartitionName(title);
    }

    /// <summary>"Partition 2 (Offset 63)" → "Partition 2 (Offset 63)" in the reader's language; lost partitions likewise.</summary>
    public static string PartitionName(string name)
    {
        var m = Regex.Match(name, @"^Partition (\d+)(.*)$", RegexOptions.Singleline);
        if (m.Success)
        {
            // Only the number goes into the catalogue key, and the rest is appended verbatim. For
            // "Partition 2 (Offset 63)", "Partition {0}" gets "2" and " (Offset 63)" is appended
            // unchanged.
            return Loc.F("Partition {0}", m.Groups[1].Value) + m.Groups[2].Value;
        }
        if (name.StartsWith("Lost Partition At ", StringComparison.Ordinal))
        {
            string rest = name[("Lost Partition At ".Length)..];
            // Only the part before the first " · " goes into the format, and the rest, separator
            // included, is appended as-is. With no separator, or one at the very start, the whole
            // remainder is passed in.
            int sep = rest.IndexOf(" · ", StringComparison.Ordinal);
            return sep > 0
                ? Loc.F("Lost Partition At {0}", rest[..sep]) + rest[sep..]
                : Loc.F("Lost Partition At {0}", rest);
        }
        return name;
    }

    /// <summary>File-system line: "NTFS + 1 Lost Partition" / "NTFS (4 partitions)" / "4 Partitions, None Readable" (FIX-G97B). Unrecognised text passes through (FIX-023).</summary>
    public static string FileSystemText(string fileSystem)
    {
        if (string.IsNullOrEmpty(fileSystem))
        {
            return fileSystem;
        }
        // This comparison ignores case, while the patterns below are case-sensitive, so a
        // differently cased "partitions" passes through untranslated.
        if (string.Equals(fileSystem, "Not Recognised", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("Not Recognised");
        }
        // This calls itself on the part before " + ", so a wrapped summary is translated too. For
        // "4 Partitions, None Readable + 2 Lost Partitions" the left side is re-rendered and the
        // count becomes "2" in the current culture's format.
        var lost = Regex.Match(fileSystem, @"^(.+) \+ (\d+) Lost Partitions?$");
        if (lost.Success)
        {
            // The regex guarantees digits, but a digit run larger than int.MaxValue would make
            // int.Parse throw an OverflowException.
            int count = int.Parse(lost.Groups[2].Value, CultureInfo.InvariantCulture);
            return FileSystemText(lost.Groups[1].Value) + " + " + count.ToString("N0", CultureInfo.CurrentCulture) + " "
                 + Loc.T(count == 1 ? "Lost Partition" : "Lost Partitions");
        }
        var counted = Regex.Match(fileSystem, @"^(.+) \((\d+) partitions?\)$");
        if (counted.Success)
        {
            int count = int.Parse(counted.Groups[2].Value, CultureInfo.InvariantCulture);
            // The file-system name in front of the count is kept verbatim here, unlike the
            // lost-partition form, which re-renders its left side.
            return counted.Groups[1].Value + " (" + (count == 1 ? Loc.T("1 partition") : Loc.F("{0:N0} partitions", count)) + ")";
        }
        var unreadable = Regex.Match(fileSystem, @"^(\d+) Partitions?, None Readable$");
        if (unreadable.Success)
        {
            int count = int.Parse(unreadable.Groups[1].Value, CultureInfo.InvariantCulture);
            return count == 1 ? Loc.T("1 Partition, None Readable") : Loc.F("{0:N0} Partitions, None Readable", count);
        }
        return fileSystem;
    }

    /// <summary>"Disk 3"(+size) → translated "Disk 3"(+size) — the drive letter/number reassembles into the same translated prefix the status line uses.</summary>
    public static string DiskLabel(string label)
    {
        var m = Regex.Match(label, @"^Disk (\d+)(.*)$", RegexOptions.Singleline);
        return m.Success ? Loc.F("Disk {0}", m.Groups[1].Value) + m.Groups[2].Value : label;
    }

    /// <summary>
    /// The one wording for a drive's health, so the screens can never disagree (FIX-G97E): a drive the SMART
    /// read refused is Unknown — never "Healthy" by default. <paramref name="whenNoDisk"/> is the one thing
    /// screens legitimately differ on — "Image" on Recover, which has no disk but may have an image to read.
    /// </summary>
    public static string HealthLabel(PhysicalDisk? disk, string whenNoDisk = "Image")
        => Services.DriveHealthScale.DisplayText(disk, whenNoDisk);
}
