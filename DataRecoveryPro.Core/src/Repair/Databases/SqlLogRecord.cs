using System.Buffers.Binary;
using System.Globalization;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// A transaction log record: its LSN parts, operation, context, flags and raw bytes.
/// </summary>
internal sealed class SqlLogRecord
{
    public const byte InsertRows     = 0x02;
    public const byte DeleteRows     = 0x03;
    public const byte ModifyRow      = 0x04;
    public const byte ModifyColumns  = 0x06;
    public const byte DeleteSplit    = 0x0B;
    public const byte BeginTransaction  = 0x80;
    public const byte CommitTransaction = 0x81;
    public const byte AbortTransaction  = 0x82;

    public const byte Heap               = 0x01;
    public const byte Clustered          = 0x02;
    public const byte MarkAsGhost        = 0x13;

    // The decoded fields.
    public required uint Vlf    { get; init; }
    public required uint Block  { get; init; }
    public required int  Slot   { get; init; }
    public required byte Operation { get; init; }
    public required byte Context   { get; init; }
    public required ushort Flags   { get; init; }
    public required long Transaction { get; init; }
    public required byte[] Bytes { get; init; }

    /// <summary>
    /// Hex fields padded to fixed widths in the invariant culture keep the text form the same on
    /// every machine.
    /// </summary>
    public string Lsn => string.Create(CultureInfo.InvariantCulture, $"{Vlf:X8}:{Block:X8}:{Slot:X4}");

    /// <summary>A single ordinal for ordering records within a file: VLF high, block low, slot last.</summary>
    public UInt128 Order => ((UInt128)Vlf << 48) | ((UInt128)Block << 16) | (uint)Slot;

    /// <summary>
    /// The fixed part's length lies at offset 2 and tells where the variable-length fields begin.
    /// </summary>
    public int    FixedLength => BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(2));
    /// <summary>
    /// Records shorter than 48 bytes have no room for both parts and report zero.
    /// </summary>
    public long   AllocUnit   => Bytes.Length < 48 ? 0
                               : ((long)BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(46)) << 48)
                               |  ((long)BinaryPrimitives.ReadUInt32LittleEndian(Bytes.AsSpan(32)) << 16);

    /// <summary>The variable-length fields after the fixed part, each aligned to four bytes.</summary>
    public List<byte[]>? Contents()
    {
        var fixedLength = FixedLength;
        // Fewer than 24 fixed bytes, or no room for the two-byte count, means the record cannot be
        // parsed.
        if (fixedLength < 24 || fixedLength + 2 > Bytes.Length) return null;

        var count = BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(fixedLength));
        // More than 64 fields is taken as garbage, and the length table must fit in the record.
        if (count > 64 || fixedLength + 2 + 2 * count > Bytes.Length) return null;

        var contents = new List<byte[]>(count);
        // Data starts after the count and length table, rounded up to four; a 24-byte fixed part
        // with three fields gives 32.
        var at = (fixedLength + 2 + 2 * count + 3) & ~3;
        for (var i = 0; i < count; i++)
        {
            var length = BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(fixedLength + 2 + 2 * i));
            // Any field running past the record makes the whole list null rather than returning
            // part of it.
            if (at + length > Bytes.Length) return null;
            contents.Add([..Bytes.AsSpan(at, length)]);
            // Each field's next start is rounded up to four, so a 5-byte field at 32 puts the next
            // at 40.
            at = (at + length + 3) & ~3;
        }
        return contents;
    }

    /// <summary>The flag bit that marks a compensation record.</summary>
    public bool IsCompensation => (Flags & 0x0001) != 0;
}
