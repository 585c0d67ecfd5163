using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// The 100-byte database header (SQLite file-format §1.3). Every field is a
/// big-endian integer at a fixed offset.
/// </summary>
internal sealed record SqliteHeader
{
    /// <summary>
    /// False when the first 16 bytes differ from the magic or the buffer is shorter than 100 bytes.
    /// </summary>
    public bool MagicOk { get; init; }

    /// <summary>Raw page-size field. Value 1 means 65536.</summary>
    public int PageSizeField { get; init; }

    /// <summary>Decoded page size, or 0 when the raw field is not a legal size.</summary>
    public int PageSize => PageSizeField == 1 ? 65536 : PageSizeField is >= 512 and <= 32768 && (PageSizeField & (PageSizeField - 1)) == 0 ? PageSizeField : 0;

    public byte WriteVersion { get; init; }
    public byte ReadVersion { get; init; }
    public byte Reserved { get; init; }
    public byte MaxFraction { get; init; }
    public byte MinFraction { get; init; }
    public byte LeafFraction { get; init; }

    public uint ChangeCounter { get; init; }
    public uint DatabaseSize { get; init; }
    public uint FreelistTrunk { get; init; }
    public uint FreelistCount { get; init; }
    public uint SchemaCookie { get; init; }
    public uint SchemaFormat { get; init; }
    public uint LargestRoot { get; init; }
    public uint TextEncoding { get; init; }
    public uint UserVersion { get; init; }
    public uint IncrementalVacuum { get; init; }
    public uint ApplicationId { get; init; }
    public uint VersionValidFor { get; init; }

    /// <summary>
    /// True when the stored database size can be trusted: a non-zero size and a
    /// <see cref="VersionValidFor"/> that matches the change counter.
    /// </summary>
    public bool SizeValid => DatabaseSize > 0 && ChangeCounter == VersionValidFor;

    public static SqliteHeader Read(ReadOnlySpan<byte> data)
    {
        // A short buffer yields an all-default header: MagicOk false and PageSize 0.
        if (data.Length < 100) return new SqliteHeader();
        // Offsets follow the fixed header layout. The 4-byte fields at 48 and from 72 to 91 are
        // not read into this record.
        return new SqliteHeader
        {
            MagicOk = data[..16].SequenceEqual(SqliteFormat.Magic),
            PageSizeField = BinaryPrimitives.ReadUInt16BigEndian(data[16..]),
            WriteVersion = data[18],
            ReadVersion = data[19],
            Reserved = data[20],
            MaxFraction = data[21],
            MinFraction = data[22],
            LeafFraction = data[23],
            ChangeCounter = BinaryPrimitives.ReadUInt32BigEndian(data[24..]),
            DatabaseSize = BinaryPrimitives.ReadUInt32BigEndian(data[28..]),
            FreelistTrunk = BinaryPrimitives.ReadUInt32BigEndian(data[32..]),
            FreelistCount = BinaryPrimitives.ReadUInt32BigEndian(data[36..]),
            SchemaCookie = BinaryPrimitives.ReadUInt32BigEndian(data[40..]),
            SchemaFormat = BinaryPrimitives.ReadUInt32BigEndian(data[44..]),
            LargestRoot = BinaryPrimitives.ReadUInt32BigEndian(data[52..]),
            TextEncoding = BinaryPrimitives.ReadUInt32BigEndian(data[56..]),
            UserVersion = BinaryPrimitives.ReadUInt32BigEndian(data[60..]),
            IncrementalVacuum = BinaryPrimitives.ReadUInt32BigEndian(data[64..]),
            ApplicationId = BinaryPrimitives.ReadUInt32BigEndian(data[68..]),
            VersionValidFor = BinaryPrimitives.ReadUInt32BigEndian(data[92..]),
        };
    }
}
