/*
 * Wraps one PhysicalDisk for display, turning its identity, size, volumes and health details into
 * texts, brush keys, glyph names and gauge fractions for bindings. Apart from Model, Volumes and
 * VolumeTiles, which are set in the constructor, every member is computed from Model each time it
 * is read. Health figures come from Model.HealthDetail, and missing values mostly show as "—", an
 * empty string or 0. Texts pass through Loc so they follow the current language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Identity;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App
{
    public sealed class DiskViewModel : ObservableObject
    {
        /// <summary>
        /// Volumes copies every volume, while VolumeTiles leaves out LocalUnrecognized volumes.
        /// Both are built only here, so volumes added to the disk later do not appear in them.
        /// </summary>
        public DiskViewModel(PhysicalDisk disk)
        {
            Model = disk;
            Volumes = new ObservableCollection<VolumeOnDisk>(disk.Volumes);
            VolumeTiles = disk.Volumes
                .Where(v => v.Status != VolumeStatus.LocalUnrecognized)
                .Select(v => new VolumeTileViewModel(v, disk))
                .ToList();
        }

        public PhysicalDisk Model { get; }

        public int Number => Model.Number;

        /// <summary>
        /// Any one of these makes the disk external: it is removable, it sits on a USB or
        /// Thunderbolt bus, or its media is removable flash. VolumeTileViewModel repeats this test,
        /// so keep the two in step.
        /// </summary>
        public bool IsExternal => Model.IsRemovable
            || Model.Bus is StorageBus.Usb or StorageBus.Thunderbolt
            || Model.Media == MediaKind.RemovableFlash;

        /// <summary>
        /// Looks for a volume whose drive letter matches the SystemDrive environment variable,
        /// ignoring case. When one matches, SubtitleText adds the System Disk suffix.
        /// </summary>
        private bool HoldsSystemDrive => Model.Volumes.Any(v => string.Equals(v.DriveLetter, Environment.GetEnvironmentVariable("SystemDrive"), StringComparison.OrdinalIgnoreCase));

        public DriveIconKind IconKind => DriveIcon.For(Model, false);

        public string TypeText => DriveDescription.TypeText(Model);

        /// <summary>
        /// Parts that are null, empty or "—" are dropped before joining. Example: disk 2 with
        /// TypeText "—" and an unknown form factor gives just "Disk 2", followed by " · System
        /// Disk" if it holds the system drive.
        /// </summary>
        public string SubtitleText => string.Join(" · ", new[] { Loc.F("Disk {0}", Model.Number), TypeText, FormFactorShort }.Where(t => t is { Length: > 0 } and not "—")) + (HoldsSystemDrive ? " · " + Loc.T("System Disk") : "");

        /// <summary>
        /// This is empty when there is no identity, when the form factor is Unknown, or when
        /// FormFactorText returns null for it.
        /// </summary>
        private string FormFactorShort => Model.Identity?.FormFactor is { } form and not DriveFormFactor.Unknown ? AtaIdentify.FormFactorText(form) ?? "" : "";

        public string Title => Model.Model is { Length: > 0 } ? Model.Model : Loc.F("Disk {0}", Model.Number);

        public override string ToString() => $"{Loc.F("Disk {0}", Model.Number)} · {Title} · {CapacityText}";

        public string DevicePath => Model.DevicePath;

        /// <summary>The disk's size in bytes; 0 where Windows did not give it.</summary>
        public long SizeBytes => Model.SizeInBytes ?? 0;

        /// <summary>The disk's logical sector size in bytes; 0 where Windows did not give it.</summary>
        public int LogicalSectorBytes => Model.BytesPerSector ?? 0;

        public string CapacityText => Model.SizeInBytes is { } size ? DestinationGuard.FormatBytes(size) : "—";

        public bool IsWriteBlocked => Model.WriteBlocked == true;

        public string BusText => DriveDescription.InterfaceText(Model);

        public string FirmwareText => Model.Identity?.Firmware ?? "—";

        public string FormFactorText => DriveDescription.FormFactorText(Model);

        public string ConnectionText => DriveDescription.ConnectionText(Model);

        public bool HasUsb => Model.Identity?.Usb is not null;

        public string UsbDeviceText => DriveDescription.UsbDeviceText(Model);

        public string UsbSerialText => DriveDescription.UsbSerialText(Model);

        public string HubsText => DriveDescription.HubsText(Model);

        public string ReportedAsText => DriveDescription.ReportedAsText(Model) ?? "—";

        /// <summary>
        /// Tests the raw ReportedAsText result, because ReportedAsText above replaces null with "—"
        /// and so is never null.
        /// </summary>
        public bool HasReportedAs => DriveDescription.ReportedAsText(Model) is not null;

        public string IdentitySourceText => Loc.S(Model.Identity?.Source ?? "Windows");

        public string MediaText => Loc.T(Model.Media switch
        {
            MediaKind.RotatingDisk => "Hard Disk",
            MediaKind.SolidState => "Solid State",
            MediaKind.RemovableFlash => "Removable Flash",
            MediaKind.Optical => "Optical",
            MediaKind.DiskImage => "Disk Image",
            _ => "Unknown",
        });

        public string SectorText => Model.BytesPerSector is { } sector ? $"{sector} B" : "—";

        /// <summary>
        /// The serial is passed through ScreenshotPrivacy.Identifier and is not shown as it was
        /// read.
        /// </summary>
        public string SerialText => Model.SerialNumber is { Length: > 0 } serial
            ? DataRecoveryPro.Core.Reporting.ScreenshotPrivacy.Identifier(serial)
            : "—";

        public string TrimText => Loc.T(Model.TrimEnabled switch
        {
            true => "Enabled",
            false => "Not Enabled",
            _ => "Not Reported",
        });

        public string ReadText => Loc.T(Model.Read switch
        {
            ReadState.Readable => "Readable",
            ReadState.Errors => "Read Errors",
            ReadState.Unreadable => "Not Readable",
            _ => "Unknown",
        });

        public bool HasNotes => Model.Notes.Count > 0;

        public string NotesText => string.Join("  •  ", Model.Notes);

        public string VolumesText => Model.Volumes.Count == 0
            ? Loc.T("No Mounted Volumes")
            : string.Join("   ", Model.Volumes.Select(v => v.Display + " (" + v.StatusText + ")"));

        public ObservableCollection<VolumeOnDisk> Volumes { get; }

        public IReadOnlyList<VolumeTileViewModel> VolumeTiles { get; }

        public bool HasVolumeTiles => VolumeTiles.Count > 0;

        private DataRecoveryPro.Core.Devices.Health.DriveHealth Health => Model.HealthDetail;

        public string HealthStateText => Loc.T(Model.Health switch
        {
            DeviceHealthState.Healthy => "Healthy",
            DeviceHealthState.Warning => "Warning",
            DeviceHealthState.Critical => "Failing",
            _ => "Health Unknown",
        });

        public string HealthBrushKey => DriveHealthScale.BrushKey(Model);

        public string HealthText => DriveHealthScale.DisplayText(Model, "Image");

        /// <summary>
        /// Notifies only HealthText; no other localized text is re-raised by this call.
        /// </summary>
        public void RefreshLanguage() => Raise(nameof(HealthText));

        public string HealthDetailText => DriveHealthScale.Detail(Model);

        public string HealthGlyph => Model.Health switch
        {
            DeviceHealthState.Healthy => "HeartPulse",
            DeviceHealthState.Warning => "AlertOutline",
            DeviceHealthState.Critical => "AlertOctagonOutline",
            _ => "HelpCircleOutline",
        };

        public string HealthPercentText => Health.HealthPercent is { } p ? $"{p}%" : "—";

        public string HealthBadgePercent => Health.HealthPercent is { } p ? $"{p}%" : "";

        /// <summary>
        /// The percent is scaled to 0..1 and clamped, so 87 gives 0.87 and 120 gives 1. With no
        /// percent the result is 0.
        /// </summary>
        public double HealthFraction => Health.HealthPercent is { } p ? Math.Clamp(p / 100d, 0, 1) : 0;

        /// <summary>
        /// With no percent the ring is full for any known state and empty only for Unknown, so a
        /// Healthy drive without a percent still shows a full ring.
        /// </summary>
        public double HealthRingValue => Health.HealthPercent is { } p ? HealthFraction : (Model.Health == DeviceHealthState.Unknown ? 0 : 1);

        /// <summary>
        /// With no percent the gauge shows the localized state text instead.
        /// </summary>
        public string HealthGaugeText => Health.HealthPercent is { } p ? $"{p}%" : HealthStateText;

        public double WearFraction => Health.WearPercent is { } w ? Math.Clamp(w / 100d, 0, 1) : 0;

        /// <summary>
        /// Scaled against 70 °C, so 35 °C gives 0.5 and 80 °C clamps to 1.
        /// </summary>
        public double TemperatureFraction => Health.TemperatureCelsius is { } t ? Math.Clamp(t / 70d, 0, 1) : 0;

        /// <summary>
        /// 60 °C and above gives DangerBrush, and from 50 °C up to 60 °C it gives WarningBrush.
        /// Below 50 °C it gives SuccessBrush, and so does a missing reading, because both
        /// comparisons are false for null.
        /// </summary>
        public string TemperatureBrushKey => Health.TemperatureCelsius is >= 60 ? "DangerBrush" : (Health.TemperatureCelsius >= 50 ? "WarningBrush" : "SuccessBrush");

        public string ReadBrushKey => Model.Read switch
        {
            ReadState.Readable => "SuccessBrush",
            ReadState.Errors => "WarningBrush",
            ReadState.Unreadable => "DangerBrush",
            _ => "TextTertiaryBrush",
        };

        public int ConcernCount => Health.Attributes.Count(a => a.IsConcern);

        /// <summary>
        /// With no attributes this shows "Not Reported". Otherwise it gives the count read and the
        /// number of concerns, e.g. 12 attributes with 2 concerns gives "12 Read · 2 Need
        /// Attention".
        /// </summary>
        public string AttributesCountText => Health.Attributes.Count == 0
            ? Loc.T("Not Reported")
            : (ConcernCount > 0 ? Loc.F("{0} Read · {1} Need Attention", Health.Attributes.Count, ConcernCount) : Loc.F("{0} Read · All Normal", Health.Attributes.Count));

        /// <summary>
        /// The maximum is added only when it is above the current reading. A reading of 41 with a
        /// max of 55 gives "41 °C  (Max 55 °C)", while a max of 41 is left out.
        /// </summary>
        public string TemperatureText => Health.TemperatureCelsius is { } t
            ? ($"{t} °C" + (Health.MaxTemperatureCelsius is { } max && max > t ? "  (" + Loc.F("Max {0} °C", max) + ")" : ""))
            : "—";

        /// <summary>
        /// Zero or missing hours show "—". Days use integer division: 10,000 h gives 416 days, 30 h
        /// gives "1 Day", and anything from 1 to 23 h gives 0 days.
        /// </summary>
        public string PowerOnText => Health.PowerOnHours is { } h && h > 0
            ? $"{h:N0} h  (" + (h / 24 == 1 ? Loc.T("1 Day") : Loc.F("{0:N0} Days", h / 24)) + ")"
            : "—";

        public string WearText => Health.WearPercent is { } w ? Loc.F("{0}% Used", w) : "—";

        /// <summary>
        /// As with power-on hours, a zero value here and in PowerCyclesText is shown as "—", the
        /// same as no value.
        /// </summary>
        public string DataWrittenText => Health.DataWrittenBytes is { } b && b > 0 ? DestinationGuard.FormatBytes(b) : "—";

        public string PowerCyclesText => Health.PowerCycles is { } c && c > 0 ? $"{c:N0}" : "—";

        public string RpmText => DriveDescription.RotationText(Model, Health.SpindleSpeedRpm);

        public string HealthSummary => DriveHealthScale.SummaryText(Health);

        /// <summary>
        /// Lists every source that answered, in order. With none it shows a fixed sentence instead.
        /// </summary>
        public string HealthSourcesText => Health.Sources.Count == 0
            ? Loc.T("No health source answered for this drive.")
            : Loc.F("Read From: {0}.", string.Join(", ", Health.Sources));

        /// <summary>
        /// Builds a new list on each read, copying each attribute with a localized Name and Value.
        /// Health.Attributes itself is left unchanged.
        /// </summary>
        public IReadOnlyList<DataRecoveryPro.Core.Devices.Health.HealthAttribute> HealthAttributes =>
            Health.Attributes.Select(a => a with { Name = Loc.S(a.Name), Value = Loc.S(a.Value) }).ToList();

        public bool HasHealthAttributes => Health.Attributes.Count > 0;

        public bool HasHealthWarnings => Health.Warnings.Count > 0;

        public string HealthWarningsText => string.Join(Environment.NewLine, Health.Warnings.Select(w => "•  " + Loc.S(w)));
    }
}
