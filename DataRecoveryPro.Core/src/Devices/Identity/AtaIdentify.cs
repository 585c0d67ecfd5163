/*
 * Decodes a 512-byte ATA IDENTIFY DEVICE block into an AtaIdentity. Parse reads the block as
 * little-endian 16-bit words and returns null if the block fails its sanity checks. It then reads
 * the ASCII fields through AtaString and Printable, and decodes capacity, rotation, form factor,
 * SATA speed and transport. Security flags come from ParseSecurity. FormFactorText turns a decoded
 * form factor into a display label.
 */
using System;
using System.Text;

namespace DataRecoveryPro.Core.Devices.Identity;

public sealed record AtaIdentity
{
    public string? Model { get; init; }
    public string? Serial { get; init; }
    public string? Firmware { get; init; }
    public long? SectorCount { get; init; }
    public AtaTransport Transport { get; init; } = AtaTransport.Unknown;
    public DriveFormFactor FormFactor { get; init; } = DriveFormFactor.Unknown;
    public int? RotationRate { get; init; }
    /// <summary>
    /// True only when Parse saw word 217 equal to 1, the non-rotating marker.
    /// </summary>
    public bool IsSolidState => RotationRate == 1;
    public double? SataGbps { get; init; }
    public AtaSecurityState? Security { get; init; }
}

/// <summary>
/// Each flag is one bit of IDENTIFY word 128, and MasterRevision is word 92.
/// </summary>
public sealed record AtaSecurityState(
    bool Enabled, bool Locked, bool Frozen,
    bool AttemptsExceeded, bool MasterMaximum, ushort MasterRevision)
{
    /// <summary>No security state read: nothing enabled, nothing locked.</summary>
    public static AtaSecurityState Unknown { get; } = new(false, false, false, false, false, 0);
}

public static class AtaIdentify
{
    public static AtaIdentity? Parse(ReadOnlySpan<byte> block)
    {
        // Shorter input is rejected, and only the first 512 bytes of longer input are read.
        if (block.Length < 512) return null;
        var data = block.Slice(0, 512).ToArray();
        // Byte 2i is the low half and byte 2i+1 the high half, so bytes 0x34, 0x12 give 0x1234.
        ushort Word(int index) => (ushort)(data[index * 2] | (data[index * 2 + 1] << 8));
        if ((Word(0) & 0x8000) != 0) return null;
        // When the low byte of word 255 is 0xA5, all 512 bytes must sum to zero modulo 256, since
        // the byte sum wraps. Without that signature the checksum is not checked.
        if ((Word(255) & 0xff) == 0xa5)
        {
            byte sum = 0;
            for (var i = 0; i < 512; i++) sum += data[i];
            if (sum != 0) return null;
        }
        var model = AtaString(data, 27, 20);
        // A missing or non-printable model rejects the whole block.
        if (model == null) return null;
        long? sectors = null;
        // Bit 10 of word 83 marks 48-bit addressing, with the count stored in words 100 to 103,
        // lowest word first.
        if ((Word(83) & 0x0400) != 0)
        {
            var lba48 = Word(100) | ((ulong)Word(101) << 16) | ((ulong)Word(102) << 32) | ((ulong)Word(103) << 48);
            if (lba48 > 0 && lba48 < long.MaxValue) sectors = (long)lba48;
        }
        // Falls back to the 28-bit count in words 60 and 61, also when the 48-bit count was zero
        // or out of range.
        if (sectors == null)
        {
            var lba28 = Word(60) | ((uint)Word(61) << 16);
            if (lba28 > 0) sectors = lba28;
        }
        // Values 0x0401 to 0xFFFE are kept as rpm, so 7200 (0x1C20) stays 7200. A value of 1 means
        // non-rotating, and every other value gives null.
        int? rotation = Word(217) is >= 0x0401 and < 0xffff ? Word(217)
            : Word(217) == 1 ? 1 : null;
        var form = (Word(168) & 0x0f) switch
        {
            1 => DriveFormFactor.Inch525, 2 => DriveFormFactor.Inch35, 3 => DriveFormFactor.Inch25,
            4 => DriveFormFactor.Inch18, 5 => DriveFormFactor.Below18, 6 => DriveFormFactor.MSata,
            7 => DriveFormFactor.M2, 8 => DriveFormFactor.MicroSsd, 9 => DriveFormFactor.CFast,
            _ => DriveFormFactor.Unknown,
        };
        if (Word(168) == 0xffff) form = DriveFormFactor.Unknown;
        var speedBits = Word(76);
        // The highest speed bit wins, so 0x000E gives 6.0.
        double? sata = speedBits is 0 or 0xffff ? null
            : (speedBits & 0x0008) != 0 ? 6.0
            : (speedBits & 0x0004) != 0 ? 3.0
            : (speedBits & 0x0002) != 0 ? 1.5
            : null;
        var rawTransport = Word(222);
        // The top four bits of word 222 give 0 for parallel and 1 for serial. Anything else falls
        // back to whether a SATA speed was found.
        var transport = rawTransport is 0 or 0xffff
            ? (sata != null ? AtaTransport.Sata : AtaTransport.Unknown)
            : (rawTransport >> 12) switch { 0 => AtaTransport.Parallel, 1 => AtaTransport.Serial, _ => sata != null ? AtaTransport.Sata : AtaTransport.Unknown };
        // Without any SATA speed data, a meaningful Ultra DMA word 88 implies a parallel drive.
        if (transport == AtaTransport.Unknown && sata == null && Word(88) is not (0 or 0xffff)
            && speedBits is 0 or 0xffff)
            transport = AtaTransport.Parallel;
        return new AtaIdentity
        {
            Model = model,
            Serial = AtaString(data, 10, 10),
            Firmware = AtaString(data, 23, 4),
            SectorCount = sectors,
            Transport = transport,
            FormFactor = form,
            RotationRate = rotation,
            SataGbps = transport == AtaTransport.Parallel ? null : sata,
            Security = ParseSecurity(Word(82), Word(128), Word(92)),
        };
    }

    internal static AtaSecurityState? ParseSecurity(ushort word82, ushort word128, ushort word92)
    {
        // Needs word 82 bit 1 and word 128 bit 0. A word 82 of 0 or 0xFFFF counts as not reported.
        var supported = word82 is not (0 or 0xffff) && (word82 & 0x0002) != 0 && (word128 & 0x0001) != 0;
        if (!supported || word128 == 0xffff) return null;
        return new AtaSecurityState(
            Enabled: (word128 & 0x0002) != 0,
            Locked: (word128 & 0x0004) != 0,
            Frozen: (word128 & 0x0008) != 0,
            AttemptsExceeded: (word128 & 0x0010) != 0,
            MasterMaximum: (word128 & 0x0100) != 0,
            MasterRevision: word92);
    }

    /// <summary>
    /// ATA strings hold two characters per word, high byte first, so each byte pair is swapped:
    /// bytes "oMed" read as "Mode".
    /// </summary>
    internal static string? AtaString(ReadOnlySpan<byte> data, int firstWord, int words)
    {
        var builder = new StringBuilder(words * 2);
        for (var index = firstWord; index < firstWord + words; index++)
        {
            builder.Append((char)data[index * 2 + 1]);
            builder.Append((char)data[index * 2]);
        }
        return Printable(builder.ToString());
    }

    /// <summary>
    /// Trims NUL and space at both ends. An empty result, or any character outside printable ASCII,
    /// gives null.
    /// </summary>
    internal static string? Printable(string text)
    {
        var trimmed = text.Trim('\0', ' ');
        if (trimmed.Length == 0) return null;
        foreach (var ch in trimmed)
            if (ch is < ' ' or > '~') return null;
        return trimmed;
    }

    public static string? FormFactorText(DriveFormFactor form) => form switch
    {
        DriveFormFactor.Inch525 => "5.25\"",
        DriveFormFactor.Inch35 => "3.5\"",
        DriveFormFactor.Inch25 => "2.5\"",
        DriveFormFactor.Inch18 => "1.8\"",
        DriveFormFactor.Below18 => "Under 1.8\"",
        DriveFormFactor.MSata => "mSATA",
        DriveFormFactor.M2 => "M.2 (NGFF)",
        DriveFormFactor.MicroSsd => "MicroSSD",
        DriveFormFactor.CFast => "CFast",
        _ => null,
    };
}
