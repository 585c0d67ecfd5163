/*
 * Turns a table-context heap into rows. The TCINFO header at the heap's root HID is checked, and
 * only column descriptors that fit inside one row are kept. The row matrix is then loaded as one
 * heap allocation or as the blocks of a subnode. Each cbRow-sized slice becomes a dictionary from
 * property id to PstValue. A cell is kept only if its existence bit is set and its value can be
 * read, with variable-size cells resolved through PstProperties.Resolve.
 */
using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Table context [MS-PST] 2.3.4: TCINFO w HN (ClientSig 0x7C, 22-bajtowy header, TCOLDESC po 8 bajtów)
/// + row matrix jako pojedynczy HID albo bloki subnode. Read-only.
/// </summary>
internal static class PstTable
{
    /// <summary>Wiersze z row matrix, najwyżej maxRows i najwyżej tyle, ile rekordów ma RowIndex BTH;
    /// null jeśli heap nie jest TC albo header jest niepoprawny.</summary>
    public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<ushort, PstValue>>? Rows(
        PstHeap heap, Func<uint, byte[]?> subnode, Func<uint, System.Collections.Generic.List<byte[]>?> subnodeBlocks, int maxRows = 100_000)
    {
        if (heap is null || heap.ClientSig != PstHeap.TypeTc) return null;
        var h = heap.Get(heap.UserRoot);
        if (h is null || h.Length < 22 || h[0] != PstHeap.TypeTc) return null;
        // Column descriptors follow at offset 22, 8 bytes each: tag, data offset, data size, bit
        // index.
        int colCount = h[1];
        if (22 + colCount * 8 > h.Length) return null;
        int rgibRead = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(2));
        // rgibEnd is where the existence bitmap starts in a row, and the checks below require
        // rgibRead ≤ rgibEnd ≤ cbRow.
        int rgibEnd = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(6));
        int cbRow = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(8));
        uint hidIndex = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(10));
        uint hnMatrix = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(14));
        if (cbRow <= 0 || rgibRead > rgibEnd || rgibEnd > cbRow) return null;
        var cols = new System.Collections.Generic.List<(ushort id, ushort type, int ofs, int size, int cbBit)>();
        for (int i = 0; i < colCount; i++)
        {
            int off = 22 + i * 8;
            // The high 16 bits of the tag are the property id, and the low 16 bits are its type.
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(off));
            int ibData = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(off + 4));
            int cbData = h[off + 6], iBit = h[off + 7];
            // Dropping columns whose data or existence byte lies past cbRow keeps every later
            // slice of a row in bounds.
            if (ibData + cbData <= cbRow && rgibEnd + iBit / 8 < cbRow)
                cols.Add(((ushort)(tag >> 16), (ushort)tag, ibData, cbData, iBit));
        }
        // Only the RowIndex record count is used, as a row cap; if it cannot be read, maxRows
        // alone applies.
        var hFn = heap.BthRecords(hidIndex, out _, out _);
        var hids = new System.Collections.Generic.List<byte[]>();
        // No matrix gives an empty list, while a matrix that cannot be read gives null.
        if (hnMatrix == 0)
            return [];
        if ((hnMatrix & 0x1F) == 0)
        {
            if (heap.Get(hnMatrix) is { } single) hids.Add(single);
        }
        else if (subnodeBlocks(hnMatrix) is { } blocks) hids.AddRange(blocks);
        if (hids.Count == 0) return null;
        var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<ushort, PstValue>>();
        int limit = hFn?.Count ?? maxRows;
        // Rows never cross blocks; a tail shorter than cbRow in a block is ignored.
        foreach (var matrix in hids)
            for (int off = 0; off + cbRow <= matrix.Length; off += cbRow)
            {
                if (rows.Count >= limit || rows.Count >= maxRows) return rows;
                var row = new System.Collections.Generic.Dictionary<ushort, PstValue>();
                foreach (var (id, type, ofs, size, bitIndex) in cols)
                {
                    int byteIndex = off + rgibEnd + bitIndex / 8;
                    // Bits are read high bit first: iBit 10 tests byte rgibEnd + 1 with mask 0x20.
                    if (byteIndex >= matrix.Length || (matrix[byteIndex] & (0x80 >> (bitIndex % 8))) == 0) continue;
                    int fixedSize = PstTypes.FixedSize(type);
                    if (fixedSize > 0)
                    {
                        if (size >= fixedSize)
                            row[id] = new PstValue(type, matrix[(off + ofs)..(off + ofs + fixedSize)]);
                    }
                    else if (size >= 4)
                    {
                        // A variable-size cell holds a 4-byte HNID; 0 resolves to an empty array,
                        // and a failed lookup leaves the cell out.
                        uint hnid = BinaryPrimitives.ReadUInt32LittleEndian(matrix.AsSpan(off + ofs));
                        if (PstProperties.Resolve(heap, hnid, subnode) is { } blob)
                            row[id] = new PstValue(type, blob);
                    }
                }
                // A row is added even with no cells read, so row order follows the matrix.
                rows.Add(row);
            }
        return rows;
    }
}
