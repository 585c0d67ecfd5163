using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Devices.Health;
using DataRecoveryPro.Core.Devices.Scsi;

namespace DataRecoveryPro.Core.Tests.Devices;

/// <summary>
/// Drive health as the Diagnose screen shows it, from the raw pages a drive returns. There is no
/// drive here, so the pages are handed in where the operating system would hand them over.
/// </summary>
public sealed class DriveHealthTests
{
    private const string Pnp = @"SCSI\DISK&VEN_&PROD_TEST\4&1234&0&000000";

    [Fact]
    public void A_smart_table_with_pending_sectors_gives_a_warning_and_a_tripped_prediction_makes_it_critical()
    {
        // The 512-byte SMART READ DATA table: power-on hours, temperature 41 °C, 12 pending
        // sectors and 3 reallocated ones.
        var table = new byte[512];
        Attribute(table, 0, 9, current: 95, raw: 12_345);
        Attribute(table, 1, 194, current: 59, raw: 41);
        Attribute(table, 2, 197, current: 100, raw: 12);
        Attribute(table, 3, 5, current: 100, raw: 3);

        var health = Probe(table, failing: false).Probe(0, StorageBus.Sata, Pnp);

        Assert.Equal(DeviceHealthState.Warning, health.State);
        Assert.Equal(41, health.TemperatureCelsius);
        Assert.Equal(12_345, health.PowerOnHours);
        Assert.True(health.HasMediaDefects);
        // 100 − (25 + 12) pending − (10 + 6) reallocated = 47 %.
        Assert.Equal(47, health.HealthPercent);
        Assert.Contains(health.Attributes, a => a.Name == "Current Pending Sectors" && a.IsConcern);
        Assert.StartsWith("The drive reports problems: 47% health, 41 °C", health.Summary);

        var failing = Probe(table, failing: true).Probe(0, StorageBus.Sata, Pnp);
        Assert.Equal(DeviceHealthState.Critical, failing.State);
        Assert.StartsWith("The drive's own failure prediction has tripped", failing.Warnings[0]);
    }

    [Fact]
    public void A_clean_table_reads_healthy_and_no_table_reads_unknown()
    {
        var table = new byte[512];
        Attribute(table, 0, 5, current: 100, raw: 0);
        Attribute(table, 1, 197, current: 100, raw: 0);

        var clean = Probe(table, failing: false).Probe(0, StorageBus.Sata, Pnp);
        Assert.Equal(DeviceHealthState.Healthy, clean.State);
        Assert.Equal(100, clean.HealthPercent);

        var none = Probe(null, failing: false).Probe(0, StorageBus.Usb, Pnp);
        Assert.Equal(DeviceHealthState.Unknown, none.State);
        Assert.StartsWith("Health could not be read. USB adapters", none.Summary);
    }

    [Fact]
    public void Sas_log_pages_are_read_into_the_health_log()
    {
        var port = new PagePort
        {
            // Temperature page: parameter 0 is the current reading, 1 the trip point.
            [ScsiPages.TemperaturePage] = Page(ScsiPages.TemperaturePage, (0x0000, [0, 38]), (0x0001, [0, 65])),
            // Read errors: parameter 6, the total uncorrected, as a 4-byte counter.
            [ScsiPages.ReadErrorsPage] = Page(ScsiPages.ReadErrorsPage, (0x0006, [0, 0, 0, 7])),
            // Power-on time in minutes: 150 minutes is 2 hours.
            [0x15] = Page(0x15, (0x0000, [0, 0, 0, 150])),
            // Informational exceptions: ASC 0x5D (failure prediction threshold exceeded).
            [0x2F] = Page(0x2F, (0x0000, [0x5D, 0x10, 40])),
        };
        port.GrownDefects = 40;   // 40 bytes of format 0: ten 4-byte entries

        var log = ScsiHealth.Read(port);

        Assert.NotNull(log);
        Assert.Equal(38, log.TemperatureCelsius);
        Assert.Equal(65, log.TripTemperatureCelsius);
        Assert.Equal(7, log.UncorrectedReadErrors);
        Assert.Null(log.UncorrectedWriteErrors);
        Assert.Equal(2, log.PowerOnHours);
        Assert.True(log.FailurePredicted);
        Assert.Equal(0x5D, log.PredictionAsc);
        Assert.Equal(10, log.GrownDefects);
    }

    /// <summary>
    /// The probe with the tables Windows would publish for the drive, set where its loaders keep
    /// them; nothing else is asked of the operating system.
    /// </summary>
    private static DriveHealthProbe Probe(byte[]? table, bool failing)
    {
        var probe = (DriveHealthProbe)RuntimeHelpers.GetUninitializedObject(typeof(DriveHealthProbe));
        void Set(string field, object value) =>
            typeof(DriveHealthProbe).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(probe, value);
        Set("_physical", new Dictionary<int, (int health, long spindle)>());
        Set("_reliability", new Dictionary<int, Dictionary<string, object?>>());
        Set("_ataTables", table is null ? new List<(string pnp, byte[] raw)>() : new List<(string pnp, byte[] raw)> { (Pnp + "_0", table) });
        Set("_predictions", new List<(string pnp, bool failing)> { (Pnp + "_0", failing) });
        return probe;
    }

    private static void Attribute(byte[] table, int slot, byte id, byte current, long raw)
    {
        int at = 2 + slot * 12;
        table[at] = id;
        table[at + 3] = current;
        table[at + 4] = current;
        for (int b = 0; b < 6; b++) table[at + 5 + b] = (byte)(raw >> (8 * b));
    }

    private static byte[] Page(byte code, params (ushort Code, byte[] Value)[] parameters)
    {
        var body = new List<byte>();
        foreach (var (parameter, value) in parameters)
        {
            body.Add((byte)(parameter >> 8));
            body.Add((byte)parameter);
            body.Add(0x03);
            body.Add((byte)value.Length);
            body.AddRange(value);
        }
        var page = new byte[4 + body.Count];
        page[0] = code;
        BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(2), (ushort)body.Count);
        body.CopyTo(page, 4);
        return page;
    }

    /// <summary>A drive that answers LOG SENSE with the pages it was given and READ DEFECT DATA with a header.</summary>
    private sealed class PagePort : Dictionary<byte, byte[]>, IScsiPort
    {
        public ushort GrownDefects { get; set; }
        public string Path => "test";
        public int MaxTransferBytes => 65536;

        public ScsiReply Send(byte[] cdb, Span<byte> buffer, int timeoutSeconds)
        {
            if (cdb[0] == 0x4D && TryGetValue((byte)(cdb[2] & 0x3F), out var page))
            {
                int n = Math.Min(page.Length, buffer.Length);
                page.AsSpan(0, n).CopyTo(buffer);
                return new ScsiReply(true, ScsiStatus.Good, n, default);
            }
            if (cdb[0] == 0x37 && buffer.Length >= 4)
            {
                buffer[1] = 0x08;   // grown list, format 0
                BinaryPrimitives.WriteUInt16BigEndian(buffer[2..], GrownDefects);
                return new ScsiReply(true, ScsiStatus.Good, 4, default);
            }
            // An unsupported page: ILLEGAL REQUEST.
            return new ScsiReply(true, ScsiStatus.CheckCondition, 0, new ScsiSense(SenseKeys.IllegalRequest, 0x24, 0, null));
        }

        public void Dispose() { }
    }
}
