/*
 * Collects health readings for physical disks from several Windows sources and merges them into
 * one DriveHealth per disk. The constructor runs two WMI passes once: one fills lookups keyed by
 * disk number from the Storage namespace, the other fills ATA attribute tables and failure flags
 * keyed by PnP instance name from root\wmi. Probe reads those snapshots, adds a live NVMe
 * health-log query for NVMe disks and SAS log pages for SCSI-family buses, and folds each finding
 * into one state, mostly through Worst. Shared counters mostly keep the first source's value
 * through ??=, while the NVMe log overwrites them. The summary sentence is built last from the
 * merged values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Interop;
using DataRecoveryPro.Core.Devices.Scsi;
using Microsoft.Win32.SafeHandles;

namespace DataRecoveryPro.Core.Devices.Health;

/// <summary>
/// Gathers whatever health data the operating system will release for every disk
/// at once, so each disk can be annotated from a lookup rather than separate
/// queries. Nothing here makes a drive self-test; it reads the counters the drive
/// and the operating system already keep.
/// </summary>
public sealed partial class DriveHealthProbe
{
    /// <summary>
    /// Windows HealthStatus code and spindle speed per disk number, taken from MSFT_PhysicalDisk
    /// when the probe is constructed.
    /// </summary>
    private readonly Dictionary<int, (int health, long spindle)> _physical = [];
    /// <summary>
    /// Every MSFT_StorageReliabilityCounter property per disk number, stored by name in a
    /// case-insensitive dictionary so that lookups such as "Wear" ignore case.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, object?>> _reliability = [];
    /// <summary>
    /// ATA attribute tables in WMI load order, paired with the WMI instance name that prefix
    /// matching against a PnP device id is done on.
    /// </summary>
    private readonly List<(string pnp, byte[] raw)> _ataTables = [];
    /// <summary>
    /// Failure-prediction flags per WMI instance name; Probe treats any failing entry whose name
    /// starts with the disk's PnP id as overriding every other verdict.
    /// </summary>
    private readonly List<(string pnp, bool failing)> _predictions = [];

    /// <summary>
    /// Both WMI loads run here and only here, so every Probe call sees the data as it stood at
    /// construction; a new instance is needed for fresh WMI readings.
    /// </summary>
    public DriveHealthProbe()
    {
        // Each loader catches its own WMI, COM and access failures, so a failure in the Storage
        // namespace still lets the ATA load run.
        LoadStorageWmi();
        LoadAtaWmi();
    }

    /// <summary>Health of one disk, from whatever the operating system will release for it.</summary>
    public DriveHealth Probe(int diskNumber, StorageBus bus, string? pnpDeviceId)
    {
        var sources = new List<string>();
        var attributes = new List<HealthAttribute>();
        var warnings = new List<string>();

        var state = DeviceHealthState.Unknown;
        var hasMediaDefects = false;
        int? temperature = null, maxTemperature = null, wear = null, spindle = null;
        int? percent = null;
        long? hours = null, cycles = null, mediaErrors = null, unsafeShutdowns = null;
        long? dataWritten = null, dataRead = null;

        // HealthStatus 0, 1 and 2 map to Healthy, Warning and Critical; anything else, including
        // the 5 stored when the property was missing, maps to Unknown.
        if (_physical.TryGetValue(diskNumber, out var health))
        {
            sources.Add("Windows Storage Health");
            var verdict = health.health switch { 0 => DeviceHealthState.Healthy, 1 => DeviceHealthState.Warning,
                                                  2 => DeviceHealthState.Critical, _ => DeviceHealthState.Unknown };
            state = Worst(state, verdict);
            attributes.Add(new HealthAttribute("Windows Health Status",
                verdict switch { DeviceHealthState.Healthy => "Healthy", DeviceHealthState.Warning => "Warning",
                                 DeviceHealthState.Critical => "Unhealthy", _ => "Unknown" },
                verdict == DeviceHealthState.Critical || verdict == DeviceHealthState.Warning));
            // Only speeds between 1 and 99,999 are kept, so the stored 0 default, or a value above
            // that range, leaves the spindle speed null.
            if (health.spindle is > 0 and < 100_000)
                spindle = (int)health.spindle;
        }

        if (_reliability.TryGetValue(diskNumber, out var counters))
        {
            sources.Add("Windows Reliability Counters");

            // Consumer SATA drives report 0 for all of these; that is "not
            // exposed", not "the sensor reads zero". Treating it as a measurement
            // shows a 0% drive with 0 °C and 0 hours, which is wrong and alarming.
            temperature = PositiveInt(counters, "Temperature");
            // PositiveInt keeps only 1 to 149, so a reported 0 or 255 becomes null instead of a
            // reading.
            maxTemperature = PositiveInt(counters, "TemperatureMax");

            var rawWear = Int(counters, "Wear");
            // A wear figure outside 0–100 is the drive declining to report.
            wear = rawWear is >= 0 and <= 100 ? rawWear : null;

            hours = PositiveLong(counters, "PowerOnHours");
            cycles = PositiveLong(counters, "StartStopCycleCount");

            // Both counters go through Long, so a missing or unconvertible value is null and is
            // skipped by the checks below.
            var readErrors = Long(counters, "ReadErrorsUncorrected");
            var writeErrors = Long(counters, "WriteErrorsUncorrected");
            // Only read errors escalate the state and add a warning; write errors are listed as a
            // concern but leave the state unchanged.
            if (readErrors is > 0)
            {
                attributes.Add(new HealthAttribute("Uncorrected Read Errors", $"{readErrors:N0}", true));
                warnings.Add($"The drive has reported {readErrors:N0} read errors it could not correct. Image it before scanning it repeatedly.");
                state = Worst(state, DeviceHealthState.Warning);
            }
            if (writeErrors is > 0)
                attributes.Add(new HealthAttribute("Uncorrected Write Errors", $"{writeErrors:N0}", true));
        }

        // Set only when the log was actually parsed; it switches off the ATA table pass below so
        // the same drive counters are not read twice.
        var nvmeLogRead = false;
        if (bus == StorageBus.Nvme)
        {
            var log = ReadNvmeHealthLog(diskNumber);
            if (log != null)
            {
                nvmeLogRead = true;
                sources.Add("NVMe Health Log");
                var criticalWarning = log[0];
                var kelvin = log[1] | (log[2] << 8);
                var available = log[3];
                var threshold = log[4];
                var used = log[5];

                // A reading of 273 K or lower, including an unreported 0, leaves any temperature
                // taken from the reliability counters in place.
                if (kelvin > 273) temperature = kelvin - 273;
                // The wear figure is overwritten unconditionally here, replacing any value from
                // the reliability counters.
                wear = Math.Min((int)used, 255);
                // Health is the rest of the endurance, floored at 1: used 12 gives 88, while used
                // 150 is capped to 100 and gives 0, which becomes 1.
                percent = Math.Max(1, 100 - Math.Min((int)used, 100));

                // A data unit is 512,000 bytes; the byte count is clamped to long.
                var wrote = Low64(log, 48);
                dataWritten = wrote <= 0 ? null
                    : (long)Math.Min(wrote * 512_000ul, long.MaxValue);
                var read = Low64(log, 32);
                dataRead = read <= 0 ? null
                    : (long)Math.Min(read * 512_000ul, long.MaxValue);
                // Unlike the byte totals, these four counters keep a 0 as 0 instead of null, so a
                // drive reporting zero hours shows zero hours.
                cycles = (long)Low64(log, 112);
                hours = (long)Low64(log, 128);
                unsafeShutdowns = (long)Low64(log, 144);
                mediaErrors = (long)Low64(log, 160);

                attributes.Add(new HealthAttribute("Critical Warning",
                    criticalWarning == 0 ? "None" : $"0x{criticalWarning:X2}", criticalWarning != 0));
                attributes.Add(new HealthAttribute("Available Spare",
                    $"{available}% (Threshold {threshold}%)", available < threshold));
                // Endurance is flagged as a concern from 90% used upward, independent of the
                // percent threshold applied later.
                attributes.Add(new HealthAttribute("Endurance Used", $"{used}%", used >= 90));
                attributes.Add(new HealthAttribute("Media And Data Integrity Errors",
                    $"{mediaErrors:N0}", mediaErrors > 0));
                attributes.Add(new HealthAttribute("Unsafe Shutdowns", $"{unsafeShutdowns:N0}", false));

                // A set bit inside mask 0x0C makes the state Critical and any other bit only
                // Warning, so 0x04 gives Critical and 0x01 gives Warning.
                if (criticalWarning != 0)
                {
                    state = Worst(state, (criticalWarning & 0x0C) != 0 ? DeviceHealthState.Critical : DeviceHealthState.Warning);
                    warnings.Add("The drive has raised its own critical warning flag.");
                }
                if (available < threshold) state = Worst(state, DeviceHealthState.Warning);
                if (mediaErrors > 0)
                {
                    hasMediaDefects = true;
                    state = Worst(state, DeviceHealthState.Warning);
                    warnings.Add($"{mediaErrors:N0} media integrity errors are recorded. Read the drive as few times as possible.");
                }
            }
        }

        // ATA-command-set drives, which is to say every NVMe module behind a USB-C
        // bridge too. On NVMe the attribute table and the two WMI counters are the
        // polled copy of the log read above, and must not be added to it.
        if (!nvmeLogRead)
        {
            // smartSource names where the table came from; it is added to sources only when
            // decoding yields at least one attribute.
            var smartTable = SmartTable(diskNumber, bus, pnpDeviceId, out var smartSource);
            if (smartTable != null)
            {
                var smart = AtaSmart.Decode(smartTable, 2);
                if (smart.Count > 0)
                {
                    sources.Add(smartSource);
                    // The ??= assignments keep any temperature, hours or cycles already set by the
                    // reliability counters and fill in only what is missing.
                    temperature ??= AtaSmart.TemperatureCelsius(smart);
                    hours ??= AtaSmart.RawOf(smart, 0x09, 0xFFFF_FFFF);
                    cycles ??= AtaSmart.RawOf(smart, 0x0C, 0xFFFF_FFFF);

                    // Each attribute is passed with a threshold of 0, and percent is only set here
                    // when no NVMe log was read, so it was still null.
                    percent = SmartHealth.Evaluate(smart.Select(a =>
                        new SmartReading(a.Id, a.Current, 0, a.Raw)).ToList());

                    foreach (var a in smart)
                        attributes.Add(new HealthAttribute(a.Name, a.Display, AtaSmart.IsConcern(a)));

                    if (AtaSmart.HasMediaErrors(smart))
                    {
                        hasMediaDefects = true;
                        state = Worst(state, DeviceHealthState.Warning);
                        warnings.Add("Reallocated, pending, or uncorrectable sectors are recorded. The surface is degrading — image the drive first.");
                    }
                }
            }
        }

        // SAS log pages are queried independently of the ATA pass, so a SCSI-family disk can get
        // values from both.
        if (bus is StorageBus.Scsi or StorageBus.Sas or StorageBus.FibreChannel)
        {
            var sas = ScsiHealth.Read(diskNumber);
            if (sas != null)
            {
                sources.Add("SAS Log Pages");
                temperature ??= sas.TemperatureCelsius;
                maxTemperature ??= sas.TripTemperatureCelsius;
                hours ??= sas.PowerOnHours;
                cycles ??= sas.StartStopCycles;
                if (sas.TripTemperatureCelsius is int t) attributes.Add(new HealthAttribute("Trip Temperature", $"{t} °C", false));
                if (sas.UncorrectedReadErrors is long ure) attributes.Add(new HealthAttribute("Uncorrected Read Errors", $"{ure:N0}", ure > 0));
                if (sas.UncorrectedWriteErrors is long uwe) attributes.Add(new HealthAttribute("Uncorrected Write Errors", $"{uwe:N0}", uwe > 0));
                if (sas.UncorrectedVerifyErrors is long uve) attributes.Add(new HealthAttribute("Uncorrected Verify Errors", $"{uve:N0}", uve > 0));
                if (sas.GrownDefects is long gd) attributes.Add(new HealthAttribute("Grown Defects", $"{gd:N0}", gd > 0));
                if (sas.StartStopCycles is long ss) attributes.Add(new HealthAttribute("Start-Stop Cycles", $"{ss:N0}", false));

                // A missing read or verify count counts as 0; write errors are listed but take no
                // part in the media-error total or the warning.
                var uncorrected = sas.UncorrectedReadErrors.GetValueOrDefault() + sas.UncorrectedVerifyErrors.GetValueOrDefault();
                if (uncorrected > 0)
                {
                    hasMediaDefects = true;
                    // The SAS total is added to any media-error count already set by an earlier
                    // source, rather than replacing it.
                    mediaErrors = (mediaErrors ?? 0) + uncorrected;
                    state = Worst(state, DeviceHealthState.Warning);
                    warnings.Add($"The drive has logged {uncorrected:N0} errors it could not correct. Image it before scanning it repeatedly.");
                }
                if (sas.GrownDefects is > 0)
                {
                    hasMediaDefects = true;
                    // More than 1,000 grown defects counts as Critical, fewer as Warning: 1,500
                    // gives Critical and 3 gives Warning.
                    state = Worst(state, sas.GrownDefects > 1000 ? DeviceHealthState.Critical : DeviceHealthState.Warning);
                    warnings.Add($"{sas.GrownDefects:N0} sectors have been remapped since the drive left the factory (grown defects).");
                }
                if (sas.FailurePredicted)
                {
                    attributes.Add(new HealthAttribute("Failure Prediction", $"ASC 0x{sas.PredictionAsc:X2}, ASCQ 0x{sas.PredictionAscq:X2}", true));
                    // Assigned directly rather than through Worst, and the warning is inserted at
                    // the front so it leads the list.
                    state = DeviceHealthState.Critical;
                    warnings.Insert(0, "The drive's own failure prediction has tripped. Copy what matters off it now.");
                }
                else
                {
                    attributes.Add(new HealthAttribute("Failure Prediction", "Not Tripped", false));
                }
            }
        }

        // The provider's failure prediction for the drive, matched by PnP path,
        // overrides every other verdict.
        if (!string.IsNullOrEmpty(pnpDeviceId))
        {
            var path = pnpDeviceId; // lambda-friendly named copy
            // The match is a case-insensitive prefix test, so an instance name that begins with
            // the PnP id and carries a suffix still matches; one failing entry is enough.
            if (_predictions.Any(p => p.failing && p.pnp.StartsWith(path, StringComparison.OrdinalIgnoreCase)))
            {
                state = DeviceHealthState.Critical;
                warnings.Insert(0, "The drive's own failure prediction has tripped. Copy what matters off it now.");
            }
        }

        // Where nothing measured health directly, the wear counter is the
        // drive's own account of how much of its life is gone.
        if (percent is null && wear is int w && w is >= 0 and <= 100)
            percent = Math.Max(1, 100 - w);

        // 10 or below is Critical, 11 to 49 Warning, and 50 or above only turns Unknown into
        // Healthy without lowering a worse state. For example, wear 95 gives percent 5 and
        // Critical.
        if (percent is int p)
        {
            if (p <= 10) state = Worst(state, DeviceHealthState.Critical);
            else if (p < 50) state = Worst(state, DeviceHealthState.Warning);
            else if (state == DeviceHealthState.Unknown) state = DeviceHealthState.Healthy;
        }

        // The check applies to whichever temperature survived the merge, so a reading of 70 °C or
        // more from any source adds the warning.
        if (temperature is >= 70)
        {
            state = Worst(state, DeviceHealthState.Warning);
            warnings.Add($"Running at {temperature} °C. A hot drive fails sooner under a long scan; let it cool, and give it airflow.");
        }

        // Summary is computed from the final state and values, so it matches every escalation made
        // above.
        return new DriveHealth
        {
            State = state,
            HealthPercent = percent,
            TemperatureCelsius = temperature,
            MaxTemperatureCelsius = maxTemperature,
            PowerOnHours = hours,
            PowerCycles = cycles,
            WearPercent = wear,
            MediaErrors = mediaErrors,
            HasMediaDefects = hasMediaDefects,
            UnsafeShutdowns = unsafeShutdowns,
            DataWrittenBytes = dataWritten,
            DataReadBytes = dataRead,
            SpindleSpeedRpm = spindle,
            Sources = sources,
            Attributes = attributes,
            Warnings = warnings,
            Summary = Summarise(state, percent, temperature, hours, sources.Count, bus)
        };
    }

    /// <summary>
    /// Builds a sentence with the verdict first, then whichever of health, temperature and hours
    /// are known; sourceCount of zero means no source answered.
    /// </summary>
    private static string Summarise(DeviceHealthState state, int? percent, int? temperature,
        long? hours, int sourceCount, StorageBus bus)
    {
        // USB bridges and card readers block every health interface, so
        // "no data" there is unremarkable. On internal media it is worth saying.
        if (sourceCount == 0 && bus is StorageBus.Usb or StorageBus.Sd)
            return "Health could not be read. USB adapters and card readers commonly block it — that is not a sign of a fault.";
        // Reached for any other bus with no sources, where the lack of data is worth reporting.
        if (sourceCount == 0)
            return "Health could not be read from this drive.";

        var parts = new List<string> { state switch
        {
            DeviceHealthState.Healthy => "The drive reports itself healthy",
            DeviceHealthState.Warning => "The drive reports problems",
            DeviceHealthState.Critical => "The drive reports that it is failing",
            _ => "The drive gave no overall verdict",
        }};
        // Each known value becomes one part; hours of 0 are left out even though the NVMe log can
        // report them.
        if (percent is int p) parts.Add($"{p}% health");
        if (temperature is int t) parts.Add($"{t} °C");
        if (hours is long h && h > 0) parts.Add($"{h:N0} hours powered on");

        // With details present the result reads "The drive reports itself healthy: 88% health, 41
        // °C, 12,345 hours powered on."; with none, only the verdict and a full stop.
        return parts.Count == 1 ? parts[0] + "." : parts[0] + ": " + string.Join(", ", parts.Skip(1)) + ".";
    }

    /// <summary>
    /// Returns the state with the larger underlying value, so the numeric order of
    /// DeviceHealthState's members decides which one counts as worse.
    /// </summary>
    private static DeviceHealthState Worst(DeviceHealthState a, DeviceHealthState b) =>
        (DeviceHealthState)Math.Max((int)a, (int)b);

    // ------------------------------------------------------------------ WMI

    private void LoadStorageWmi()
    {
        // An exception of one of the filtered types stops the whole load, so a failure in the
        // first query also skips the reliability query; other exception types propagate out of the
        // constructor.
        try
        {
            ManagementScope scope = new(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using (ManagementObjectSearcher physical = new(scope,
                new ObjectQuery("SELECT DeviceId, HealthStatus, SpindleSpeed FROM MSFT_PhysicalDisk")))
            {
                // Each ManagementObject is disposed as soon as it has been read, instead of when
                // the collection is released.
                foreach (var o in physical.Get())
                using (var d = o)
                {
                    // Rows whose DeviceId is not an integer are skipped, since Probe looks disks
                    // up by number.
                    if (!int.TryParse(d["DeviceId"]?.ToString(), out var id)) continue;
                    // A missing HealthStatus becomes 5, which Probe maps to Unknown, and a missing
                    // SpindleSpeed becomes 0, which Probe discards.
                    var health = d["HealthStatus"] is { } h ? Convert.ToInt32(h) : 5;
                    var spindle = d["SpindleSpeed"] is { } s ? Convert.ToInt64(s) : 0L;
                    _physical[id] = (health, spindle);
                }
            }

            // One object per physical disk, across every media type.
            using (ManagementObjectSearcher rel = new(scope,
                new ObjectQuery("SELECT DeviceId, Temperature, TemperatureMax, Wear, " +
                                "PowerOnHours, StartStopCycleCount, " +
                                "ReadErrorsUncorrected, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter")))
            {
                foreach (var o in rel.Get())
                using (var d = o)
                {
                    if (!int.TryParse(d["DeviceId"]?.ToString(), out var id)) continue;
                    Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
                    // Every selected property is copied, so Probe can read any of them by name; a
                    // later row with the same DeviceId replaces the earlier one.
                    foreach (var p in d.Properties) values[p.Name] = p.Value;
                    _reliability[id] = values;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            AuditLog.Debug("health", "Storage reliability data unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// A failure here leaves both ATA lists partly or wholly empty, and Probe then simply finds no
    /// table or prediction for the drive.
    /// </summary>
    private void LoadAtaWmi()
    {
        try
        {
            // Raw attribute tables, one per drive, keyed by WMI instance name.
            using (ManagementObjectSearcher raw = new(@"root\wmi",
                "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData"))
            {
                foreach (var o in raw.Get())
                using (var d = o)
                {
                    if (d["InstanceName"] is not string name) continue;
                    // Entries that are not byte arrays, or shorter than 14 bytes, are dropped
                    // before any decoding is attempted.
                    if (d["VendorSpecific"] is not byte[] table || table.Length < 14) continue;
                    _ataTables.Add((name, table));
                }
            }

            using (ManagementObjectSearcher pred = new(@"root\wmi",
                "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
            {
                foreach (var o in pred.Get())
                using (var d = o)
                {
                    if (d["InstanceName"] is string name)
                        _predictions.Add((name, d["PredictFailure"] is true));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            AuditLog.Debug("health", "ATA SMART data unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// The attribute table WMI published for a drive. Its instance name is the
    /// device's PnP path, so it is matched by the disk's DeviceID.
    /// </summary>
    private byte[]? FindAtaTable(string? pnpDeviceId)
    {
        // An empty or whitespace id would prefix-match every instance name, so it returns no table
        // instead.
        if (string.IsNullOrWhiteSpace(pnpDeviceId)) return null;

        // The first prefix match in load order wins when several instance names start with the
        // same PnP id.
        foreach (var (pnpKey, table) in _ataTables)
        {
            if (pnpKey.StartsWith(pnpDeviceId, StringComparison.OrdinalIgnoreCase))
                return table;
        }

        return null;
    }

    // ------------------------------------------------------------------ NVMe

    /// <summary>
    /// Reads the 512-byte health log of one disk, or null where the drive does not serve it.
    /// </summary>
    private static byte[]? ReadNvmeHealthLog(int diskNumber)
    {
        using SafeFileHandle handle = DeviceEnumerator.OpenReadOnly($@"\\.\PhysicalDrive{diskNumber}");
        // A disk that cannot be opened read-only yields no log, and Probe falls through to the ATA
        // pass.
        if (handle is null || handle.IsInvalid) return null;

        // The two property ids are tried in turn and the first one that returns a usable page is
        // used.
        foreach (int propertyId in new[] { 0x32, 0x31 })
        {
            var log = QueryNvmeLog(handle, propertyId);
            if (log != null) return log;
        }
        return null;
    }

    /// <summary>
    /// Issues one IOCTL_STORAGE_QUERY_PROPERTY for an NVMe log page and returns
    /// its payload. One caller per page index; null on any failure.
    /// </summary>
    private static byte[]? QueryNvmeLog(SafeFileHandle handle, int propertyId)
    {
        const int structOffset = 40; // the log page follows the protocol-specific descriptor
        const uint minimumLength = 176; // long enough for every counter read from the page
        // 560 bytes holds the 8-byte query header, the 40-byte protocol descriptor and the
        // 512-byte log page that follows it.
        nint buffer = Marshal.AllocHGlobal(560);
        try
        {
            // Clears the buffer so that every request field not written below is zero when the
            // driver reads it.
            for (int i = 0; i < 560; i++) Marshal.WriteByte(buffer, i, 0);

            Marshal.WriteInt32(buffer, 0, propertyId);                 // PropertyId
            Marshal.WriteInt32(buffer, 4, (int)StoragePropertyQuery.Standard);

            var descriptor = new NativeMethods.STORAGE_PROTOCOL_SPECIFIC_DATA
            {
                ProtocolType = StorageProtocolType.Nvme,
                DataType = StorageProtocolNvmeDataType.Logpage,
                ProtocolDataRequestValue = NativeMethods.NVME_LOG_PAGE_HEALTH_INFO,
                ProtocolDataOffset = structOffset,
                ProtocolDataLength = 512
            };
            // The descriptor goes right after the PropertyId and QueryType integers, which is
            // where the driver expects it.
            Marshal.StructureToPtr(descriptor, buffer + 8, false);

            // The same buffer is used for input and output, so the reply overwrites the request in
            // place.
            if (!NativeMethods.DeviceIoControl(handle,
                    (uint)NativeMethods.IOCTL.STORAGE_QUERY_PROPERTY,
                    buffer, 560, buffer, 560, out uint returned, IntPtr.Zero))
                return null; // refused, or not NVMe storage at all

            // ProtocolDataOffset / ProtocolDataLength as the driver returned them.
            uint offset = (uint)Marshal.ReadInt32(buffer, 24);
            uint length = (uint)Marshal.ReadInt32(buffer, 28);
            // The reply is rejected unless the page starts after the header, holds at least 176
            // bytes, fits the buffer and was actually returned; offset 40 with length 512 ends
            // exactly at 560.
            if (offset == 0 || length < minimumLength || 8u + offset + length > 560 ||
                returned < 8u + offset + minimumLength)
                return null;

            // A page longer than 512 bytes is cut to 512; a shorter one keeps its reported length,
            // and Low64 treats fields past the end as 0.
            byte[] log = new byte[Math.Min(length, 512u)];
            Marshal.Copy(buffer + (int)(8u + offset), log, 0, log.Length);

            // An all-zero page carries no readings.
            return log.All(static b => b == 0) ? null : log;
        }
        catch (Exception ex) when (ex is ArgumentException or AccessViolationException) { return null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Reads eight bytes in machine byte order, or returns 0 when the page is too short: on a
    /// 176-byte page offset 160 is read, while offset 176 returns 0.
    /// </summary>
    private static ulong Low64(byte[] data, int offset)
        => data.Length < offset + 8 ? 0 : BitConverter.ToUInt64(data, offset);

    /// <summary>
    /// A missing entry, a null, or a value that cannot convert to int is returned as null instead
    /// of throwing.
    /// </summary>
    private static int? Int(Dictionary<string, object?> values, string name)
    {
        if (!values.TryGetValue(name, out var v) || v == null) return null;
        try { return Convert.ToInt32(v); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// Converts the same way as Int, but to long, so large counters such as hours do not overflow
    /// an int.
    /// </summary>
    private static long? Long(Dictionary<string, object?> values, string name)
    {
        if (!values.TryGetValue(name, out var v) || v == null) return null;
        try { return Convert.ToInt64(v); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>0 and the drive's 255 sentinel both mean "not measured" for these.</summary>
    private static int? PositiveInt(Dictionary<string, object?> values, string name) =>
        Int(values, name) is int v && v is > 0 and < 150 ? v : null;

    /// <summary>
    /// Only strictly positive values are returned, so a reported 0 becomes null.
    /// </summary>
    private static long? PositiveLong(Dictionary<string, object?> values, string name) =>
        Long(values, name) is > 0 and long v ? v : null;
}
