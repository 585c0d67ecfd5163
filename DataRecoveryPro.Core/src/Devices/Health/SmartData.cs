namespace DataRecoveryPro.Core.Devices.Health;

/// <summary>
/// One attribute from an ATA SMART READ DATA table.
///
/// NVMe drives report a different, smaller health log (temperature,
/// percentage used, media errors, unsafe shutdowns); these attribute IDs
/// mean nothing there.
/// </summary>
public sealed class AtaSmartAttribute
{
    public byte    Id      { get; init; }
    public string  Name    { get; init; } = "";
    public int     Current { get; init; }
    public int     Worst   { get; init; }
    public long    Raw     { get; init; }

    public string Display => $"{Current} (Raw {Raw:N0})";
}

/// <summary>
/// SMART attribute names and decoding helpers. Raw value meanings vary by
/// drive vendor, but the names below are the common ones.
/// </summary>
public static class AtaSmart
{
    public static string NameFor(byte id)
        => Names.TryGetValue(id, out string? n) ? n : $"Vendor Attribute 0x{id:X2}";

    // SMART attribute IDs the checks below read.
    public const byte PowerOnHours       = 9;
    /// <summary>
    /// These IDs are decimal, while Names uses hex: 197 is 0xC5 and 194 is 0xC2.
    /// </summary>
    public const byte ReallocatedSectors = 5;
    public const byte PendingSectors     = 197;
    public const byte UncorrectableSectors = 198;
    public const byte AirflowTemperature = 190;
    public const byte Temperature        = 194;
    public const byte PowerCycleCount    = 12;

    /// <summary>
    /// Parse a 512-byte SMART READ DATA table. Each of the 30 slots is 12
    /// bytes starting at offset 2 (the revision is the first 2 bytes).
    /// Empty slots have ID 0 and are skipped.
    /// </summary>
    public static IReadOnlyList<AtaSmartAttribute> Decode(byte[] data, int offset = 2)
    {
        var list = new List<AtaSmartAttribute>();
        // A null buffer, or one too short for a single slot, yields an empty list.
        if (data == null || data.Length < offset + 12) return list;

        // At most 30 slots are read, and a trailing partial slot is dropped. A 512-byte table at
        // offset 2 gives 510 / 12 = 42, capped to 30.
        int slots = Math.Min(30, (data.Length - offset) / 12);
        for (int i = 0; i < slots; i++)
        {
            // Slot layout read here: ID at +0, Current at +3, Worst at +4 and raw at +5 to +10.
            // Bytes +1, +2 and +11 are not read.
            int o = offset + i * 12;
            byte id = data[o];
            if (id == 0) continue;

            // The 6 raw bytes form a little-endian 48-bit value.
            long raw = 0;
            // Bytes 10 27 00 00 00 00 give 10000. Six bytes never reach the sign bit, so Raw is
            // never negative.
            for (int b = 0; b < 6; b++)
                raw |= (long)data[o + 5 + b] << (8 * b);

            list.Add(new AtaSmartAttribute
            {
                Id      = id,
                Name    = NameFor(id),
                Current = data[o + 3],
                Worst   = data[o + 4],
                Raw     = raw,
            });
        }
        return list;
    }

    /// <summary>
    /// Drive temperature in °C from attribute 194 or 190. The low byte of the
    /// raw value holds the current reading; implausible readings are skipped.
    /// </summary>
    public static int? TemperatureCelsius(IReadOnlyList<AtaSmartAttribute> attributes)
    {
        foreach (var a in attributes)
        {
            if (a.Id != Temperature && a.Id != AirflowTemperature) continue;
            // Only the low byte is read: raw 0x0000_3C00_1428 gives 0x28, which is 40 °C.
            int t = (int)(a.Raw & 0xFF);
            // A reading of 0 or 120 and up falls through to the next attribute, so the first
            // plausible value in list order wins, whether it comes from 194 or 190.
            if (t > 0 && t < 120) return t;
        }
        return null;
    }

    /// <summary>Raw value of an attribute, masked with the given mask. SMART
    /// raw values are 48 bits, so the default mask keeps all of them. Null
    /// when the attribute is absent.</summary>
    public static long? RawOf(IReadOnlyList<AtaSmartAttribute> attributes, byte id, long mask = 0x0000_FFFF_FFFF_FFFF)
    {
        // With duplicate IDs the first one wins. The default mask keeps every bit Decode sets.
        foreach (var a in attributes)
            if (a.Id == id) return a.Raw & mask;
        return null;
    }

    /// <summary>True when any reallocation or pending-sector attribute has a
    /// non-zero raw value — the drive has already admitted it is degrading.</summary>
    public static bool HasMediaErrors(IReadOnlyList<AtaSmartAttribute> attributes)
    {
        foreach (var a in attributes)
        {
            bool isMed = a.Id is ReallocatedSectors or PendingSectors or UncorrectableSectors;
            if (isMed && (a.Raw & 0xFFFF) > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Attributes that indicate real media trouble when their raw value is
    /// non-zero: reallocated sectors, reported uncorrectable errors,
    /// reallocation events, pending sectors and offline-uncorrectable sectors.
    /// Only the low 16 bits of the raw value are checked.
    /// </summary>
    public static bool IsConcern(AtaSmartAttribute attribute)
    {
        // 187 and 196 are Reported Uncorrectable Errors and Reallocation Event Count in Names.
        // HasMediaErrors does not check them.
        bool bad = attribute.Id is ReallocatedSectors or 187 or 196
                              or PendingSectors or UncorrectableSectors;
        // Only the low 16 bits count, so a raw value of 0x1_0000 reads as zero here.
        return bad && (attribute.Raw & 0xFFFF) > 0;
    }

    private static readonly Dictionary<byte, string> Names = new()
    {
        [0x01] = "Read Error Rate",
        [0x02] = "Throughput Performance",
        [0x03] = "Spin-Up Time",
        [0x04] = "Start/Stop Count",
        [0x05] = "Reallocated Sectors",
        [0x07] = "Seek Error Rate",
        [0x08] = "Seek Time Performance",
        [0x09] = "Power-On Hours",
        [0x0A] = "Spin Retry Count",
        [0x0B] = "Recalibration Retries",
        [0x0C] = "Power Cycle Count",
        [0xAA] = "Available Reserved Space",
        [0xAB] = "Program Fail Count",
        [0xAC] = "Erase Fail Count",
        [0xAE] = "Unexpected Power Loss",
        [0xB1] = "Wear Range Delta",
        [0xB7] = "SATA Downshift Error Count",
        [0xB8] = "End-To-End Error",
        [0xBB] = "Reported Uncorrectable Errors",
        [0xBC] = "Command Timeout",
        [0xBD] = "High Fly Writes",
        [0xBE] = "Airflow Temperature",
        [0xBF] = "G-Sense Error Rate",
        [0xC0] = "Unsafe Shutdown Count",
        [0xC1] = "Load/Unload Cycle Count",
        [0xC2] = "Temperature",
        [0xC3] = "Hardware ECC Recovered",
        [0xC4] = "Reallocation Event Count",
        [0xC5] = "Current Pending Sectors",
        [0xC6] = "Offline Uncorrectable Sectors",
        [0xC7] = "UltraDMA CRC Error Count",
        [0xC8] = "Write Error Rate",
        [0xCA] = "Data Address Mark Errors",
        [0xDC] = "Disk Shift",
        [0xE1] = "Host Writes",
        [0xE7] = "SSD Life Left",
        [0xE9] = "Media Wearout Indicator",
        [0xF0] = "Head Flying Hours",
        [0xF1] = "Total LBAs Written",
        [0xF2] = "Total LBAs Read",
    };
}
