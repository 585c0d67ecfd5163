using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DataRecoveryPro.Core.Sanitization;

/// <summary>
/// The record the wipe writes: the only thing that can say, afterwards, that a device was taken through
/// a recorded erase at all.
///
/// <para>
/// One sector, recognised by its magic bytes and authenticated by an HMAC over everything that precedes
/// it, so a wiped drive can be told apart from one that merely reads back nothing.
/// </para>
/// </summary>
public sealed class WipeMark
{
    /// <summary>Everything in one sector, so it is read, checksummed and written as one unit.</summary>
    public const int RecordSize = 512;

    /// <summary>
    /// Byte offsets of each field in the 512-byte record. The HMAC covers bytes 0 to 479 and
    /// occupies the 32 bytes at 480.
    /// </summary>
    private const int OffMagic = 0;
    private const int OffVersion = 8;
    private const int OffFlags = 10;
    private const int OffPasses = 12;
    private const int OffWipedAt = 16;
    private const int OffDuration = 24;
    private const int OffBytesWritten = 32;
    private const int OffDeviceBytes = 40;
    private const int OffBadSectors = 48;
    private const int OffMarkId = 88;
    private const int OffVaultId = 104;
    private const int OffStandard = 120;
    private const int OffCertificate = 160;
    private const int OffOperator = 200;
    private const int OffOrganisation = 248;
    private const int OffHmac = 480;

    private const int LenStandard = 40;
    private const int LenCertificate = 40;
    private const int LenOperator = 48;
    private const int LenOrganisation = 48;

    private static readonly byte[] MagicBytes = { (byte)'D', (byte)'S', (byte)'P', (byte)'W', (byte)'I', (byte)'P', (byte)'E', 0 };

    private static readonly byte[] MarkKey =
        Encoding.ASCII.GetBytes("<wipe-mark-hmac-key>");

    /// <summary>
    /// What the wipe did and what could not be reached. A bitset rather than an enum so a record written
    /// by a newer sanitiser can set flags this build does not know about and still be read — an unknown
    /// bit is ignored, it does not make the sector unrecognisable.
    /// </summary>
    [Flags]
    public enum MarkFlags : ushort
    {
        None = 0,

        /// <summary>A final pass was read back and the verifier found nothing wrong.</summary>
        VerificationPassed = 1 << 0,

        /// <summary>A recovery vault was taken and can be opened instead of going to the drive.</summary>
        VaultExists = 1 << 1,

        /// <summary>Pending sectors remained after every pass and every retry.</summary>
        BadSectorsRemain = 1 << 2,

        /// <summary>The device instructed the firmware to sanitise its own media as well.</summary>
        FirmwareSanitizeUsed = 1 << 3,

        /// <summary>A protected area was temporarily unlocked, overwritten and put back.</summary>
        HiddenAreaUnlocked = 1 << 4,
    }

    // ----- what the bytes are ------------------------------------------------------------------

    public ushort FormatVersion { get; private init; }

    public MarkFlags Flags { get; private init; }

    public uint PassCount { get; private init; }

    public DateTime WipedAtUtc { get; private init; }

    public long DurationSeconds { get; private init; }

    /// <summary>
    /// The number the final verification reached. Together with <see cref="DeviceBytes"/> it is how an
    /// interrupted wipe announces itself, without needing a second structure.
    /// </summary>
    public long BytesWritten { get; private init; }

    public long DeviceBytes { get; private init; }

    public uint UnrecoverableBadSectors { get; private init; }

    public Guid MarkId { get; private init; }

    public Guid VaultId { get; private init; }

    // ----- who wiped it, and under what standard ---------------------------------------------------

    public string StandardTag { get; private init; } = "";

    public string CertificateId { get; private init; } = "";

    public string Operator { get; private init; } = "";

    public string Organisation { get; private init; } = "";

    /// <summary>
    /// The logical sector the sector that carried this record sits at. Filled in by the reader, which is
    /// the only code that knows where it found it.
    /// </summary>
    public long FoundAtLba { get; internal set; }

    /// <summary>True when the checksum matched. An unauthenticated record is reported as such, not hidden.</summary>
    public bool Authentic { get; private init; }

    // ----- questions the recovery pipeline asks --------------------------------------------------

    public bool VerificationPassed => Flags.HasFlag(MarkFlags.VerificationPassed);
    public bool BadSectorsRemain   => Flags.HasFlag(MarkFlags.BadSectorsRemain);
    public bool HasVault           => Flags.HasFlag(MarkFlags.VaultExists) && VaultId != Guid.Empty;

    /// <summary>
    /// <c>null</c>, not a fabricated date, when the record carried no plausible wipe time.
    /// </summary>
    public DateTime? WipedAtOrNull => WipedAtUtc == DateTime.MinValue ? null : WipedAtUtc;

    // =====================================================================================
    // Parsing. A sector that is not this record returns null, and a forged one degrades to
    // "not authenticated".
    // =====================================================================================

    /// <summary>
    /// Reads a record from one sector of source data, or <c>null</c> when the sector is not one.
    /// </summary>
    public static WipeMark? TryParse(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < RecordSize)
        {
            return null;
        }
        // The magic comparison is the only test for whether a sector is a record. Authentication
        // is separate and does not affect recognition.
        if (!sector[..MagicBytes.Length].SequenceEqual(MagicBytes))
        {
            return null;
        }

        // Only the first 512 bytes are used; anything after them in a longer span is ignored.
        byte[] image = sector[..RecordSize].ToArray();

        bool authentic;
        using (var hmac = new HMACSHA256(MarkKey))
        {
            byte[] expected = hmac.ComputeHash(image, 0, OffHmac);
            // Constant-time comparison of the computed and stored HMAC.
            authentic = CryptographicOperations.FixedTimeEquals(
                expected, image.AsSpan(OffHmac, 32));
        }

        // Integers are read with the machine's byte order through BitConverter.
        long wipedAtUnix = BitConverter.ToInt64(image, OffWipedAt);

        return new WipeMark
        {
            Authentic = authentic,
            FormatVersion = BitConverter.ToUInt16(image, OffVersion),
            Flags = (MarkFlags)BitConverter.ToUInt16(image, OffFlags),
            PassCount = BitConverter.ToUInt32(image, OffPasses),
            WipedAtUtc = wipedAtUnix is > 0 and < 4_102_444_800L
                ? DateTimeOffset.FromUnixTimeSeconds(wipedAtUnix).UtcDateTime
                : DateTime.MinValue,
            DurationSeconds = BitConverter.ToInt64(image, OffDuration),
            BytesWritten = BitConverter.ToInt64(image, OffBytesWritten),
            DeviceBytes = BitConverter.ToInt64(image, OffDeviceBytes),
            UnrecoverableBadSectors = BitConverter.ToUInt32(image, OffBadSectors),
            MarkId = new Guid(image.AsSpan(OffMarkId, 16)),
            VaultId = new Guid(image.AsSpan(OffVaultId, 16)),
            StandardTag = ReadText(image, OffStandard, LenStandard),
            CertificateId = ReadText(image, OffCertificate, LenCertificate),
            Operator = ReadText(image, OffOperator, LenOperator),
            Organisation = ReadText(image, OffOrganisation, LenOrganisation),
        };
    }

    /// <summary>
    /// The logical sectors a record may be written at: the first sectors, sectors 16 and 64, the
    /// quarter, half and three-quarter points, and the last three sectors — deduplicated, within the
    /// device, and in ascending order.
    /// </summary>
    public static long[] MirrorLbas(long deviceBytes, int sectorSize)
    {
        // A non-positive size yields no locations.
        if (deviceBytes <= 0 || sectorSize <= 0)
        {
            return Array.Empty<long>();
        }

        // Index of the last whole sector. For example, 1,000,000 bytes at 512 per sector gives
        // 1953 sectors, so last is 1952.
        long last = deviceBytes / sectorSize - 1;
        if (last < 0)
        {
            return Array.Empty<long>();
        }

        // On small devices the fixed positions can exceed the last sector or land on negative
        // values, so they are filtered out. Duplicates are removed, so a 3-sector device yields
        // just 0, 1 and 2.
        return new[] { 0L, 1L, 2L, 16L, 64L, last / 4, last / 2, last / 4 * 3, last - 2, last - 1, last }
            .Where(lba => lba >= 0 && lba <= last)
            .Distinct()
            .Order()
            .ToArray();
    }

    // -----------------------------------------------------------------------------------------

    private static string ReadText(byte[] source, int offset, int length)
    {
        int end = offset;
        // Text stops at the first zero byte or the field's length, whichever comes first. A field
        // with no terminator uses all its bytes.
        while (end < offset + length && source[end] != 0)
        {
            end++;
        }
        // Surrounding whitespace is trimmed, so an all-space field reads as empty.
        return Encoding.UTF8.GetString(source, offset, end - offset).Trim();
    }
}
