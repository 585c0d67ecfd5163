using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Repair.Databases;

/// <summary>
/// One B-tree page's header, SQLite database file format section 1.6. The page has already
/// been sanity-checked against the usable size by <see cref="SqliteImage.Header"/>.
/// </summary>
/// <param name="Number">1-based page number.</param>
/// <param name="Type">2 interior index, 5 interior table, 10 leaf index, 13 leaf table.</param>
/// <param name="HeaderAt">Offset of the header on the page: 100 on page 1, 0 elsewhere.</param>
/// <param name="FirstFreeblock">Offset of the first freeblock, 0 = none.</param>
/// <param name="CellCount">Number of cells on the page.</param>
/// <param name="ContentStart">Where the cell content area begins, 65536 when stored as 0.</param>
/// <param name="Fragmented">Free bytes in scattered slivers too small to chain.</param>
/// <param name="RightChild">The right-most child page, interior pages only.</param>
internal sealed record BTreePage(
	long Number,
	byte Type,
	int HeaderAt,
	int FirstFreeblock,
	int CellCount,
	int ContentStart,
	int Fragmented,
	uint RightChild)
{
	public bool IsLeaf => Type == SqliteFormat.LeafIndex || Type == SqliteFormat.LeafTable;
	public bool IsTable => Type == SqliteFormat.InteriorTable || Type == SqliteFormat.LeafTable;

	/// <summary>8 on a leaf page, 12 on an interior one.</summary>
	public int HeaderSize => IsLeaf ? 8 : 12;

	/// <summary>Offset of the cell pointer array on the page.</summary>
	public int PointersAt => HeaderAt + HeaderSize;
}

/// <summary>One cell: a b-tree entry and where its payload lives. Sizes are pre-clamped to fit.</summary>
/// <param name="Offset">Absolute offset of the cell on the page.</param>
/// <param name="Size">Cell length in bytes.</param>
/// <param name="LeftChild">Child page left of this cell's key, interior cells.</param>
/// <param name="Rowid">The key, table cells.</param>
/// <param name="Payload">Full payload size in bytes, leaf table and index cells.</param>
/// <param name="LocalStart">Offset of the payload's first byte on this page.</param>
/// <param name="Local">Bytes of payload held here, the rest lives in the overflow chain.</param>
/// <param name="Overflow">First overflow page, 0 when the row fits on its page.</param>
internal readonly record struct BTreeCell(
	int Offset,
	int Size,
	long LeftChild,
	long Rowid,
	long Payload,
	int LocalStart,
	int Local,
	uint Overflow);

/// <summary>
/// Page-level access to a database image through its b-tree headers.
/// </summary>
internal sealed class SqliteImage
{
	public byte[] Data { get; }
	public int PageSize { get; }
	public int Usable { get; }
	public long PageCount { get; }

	public SqliteImage(byte[] data, int pageSize, int reserved, long pageCount)
	{
		Data = data;
		PageSize = pageSize;
		Usable = pageSize - reserved;
		// Caps the page count at the whole pages the buffer holds, so Page never slices past the
		// end of Data.
		PageCount = Math.Clamp(pageCount, 0, data.Length / pageSize);
	}

	/// <summary>A page's bytes, empty when out of range.</summary>
	public ReadOnlySpan<byte> Page(long number)
		=> number >= 1 && number <= PageCount ? Data.AsSpan((int)((number - 1) * PageSize), PageSize) : default;

	/// <summary>
	/// Whether the number names a page inside the image.
	/// </summary>
	public bool InRange(long number) => number >= 1 && number <= PageCount;

	/// <summary>
	/// The page as a b-tree node, null when the number is out of range, the type is not a
	/// b-tree type, or the cell pointer array and content area do not fit the usable size.
	/// </summary>
	public BTreePage? Header(long number)
	{
		var page = Page(number);
		if (page.IsEmpty)
			return null;
		// Page 1 begins with the file header, which pushes its b-tree header down.
		var h = number == 1 ? SqliteFormat.FileHeaderSize : 0;
		var type = page[h];
		if (!SqliteFormat.IsBTreeType(type))
			return null;
		var cells = BinaryPrimitives.ReadUInt16BigEndian(page[(h + 3)..]);
		var raw = BinaryPrimitives.ReadUInt16BigEndian(page[(h + 5)..]);
		// A stored 0 means 65536, which only a 65536-byte page can hold; with less usable space
		// the check below rejects it.
		var content = raw == 0 ? 65536 : raw;
		var leaf = type is SqliteFormat.LeafIndex or SqliteFormat.LeafTable;
		var header = h + (leaf ? 8 : 12);
		// The pointer array must end within the usable area before any pointer is read, or the
		// reads in Cells would run off the page.
		if (header + (2 * cells) > Usable)
			return null;
		// An empty page may have its content start anywhere up to Usable; with cells, content
		// cannot begin inside the pointer array.
		if (content > Usable || (cells > 0 && content < header + (2 * cells)))
			return null;
		var right = leaf ? 0u : BinaryPrimitives.ReadUInt32BigEndian(page[(h + 8)..]);
		return new BTreePage(
			number,
			type,
			h,
			BinaryPrimitives.ReadUInt16BigEndian(page[(h + 1)..]),
			cells,
			Math.Max(content, header + (2 * cells)),
			page[h + 7],
			right);
	}

	/// <summary>
	/// The cell at an absolute offset, null when its size fields run past the usable area
	/// or its payload size is larger than the whole image.
	/// </summary>
	public BTreeCell? Cell(ReadOnlySpan<byte> page, byte type, int offset)
	{
		if (offset < 0 || offset >= Usable)
			return null;
		var usable = Usable;
		// A payload larger than every usable byte in the image cannot be real, which bounds forged
		// size varints before they reach LocalPayload.
		var limit = PageCount * Usable;
		switch (type)
		{
		case SqliteFormat.InteriorTable:
			// Four bytes of child page plus at least one varint byte.
			if (offset + 5 > usable)
				return null;
			var child = BinaryPrimitives.ReadUInt32BigEndian(page[offset..]);
			if (!SqliteFormat.ReadVarint(page, offset + 4, usable, out var key, out var klen))
				return null;
			return new BTreeCell(offset, 4 + klen, child, key, 0, 0, 0, 0);
		case SqliteFormat.LeafTable:
			if (!SqliteFormat.ReadVarint(page, offset, usable, out var size, out var plen)
				|| !SqliteFormat.ReadVarint(page, offset + plen, usable, out var rowid, out var rlen))
				return null;
			if (size < 0 || size > limit)
				return null;
			var localT = SqliteFormat.LocalPayload(size, Usable, true);
			// Four extra bytes hold the overflow page number only when part of the payload spills
			// off the page.
			var end = plen + rlen + localT + (localT < size ? 4 : 0);
			if (offset + end > usable)
				return null;
			var overT = localT < size ? BinaryPrimitives.ReadUInt32BigEndian(page[(offset + plen + rlen + localT)..]) : 0;
			// Cells are counted as at least 4 bytes, so a short cell still takes up the space
			// SpaceAddsUp expects.
			return new BTreeCell(offset, Math.Max(4, end), 0, rowid, size, offset + plen + rlen, localT, overT);
		case SqliteFormat.InteriorIndex:
		case SqliteFormat.LeafIndex:
			var at = offset;
			uint leftChild = 0;
			if (type == SqliteFormat.InteriorIndex)
			{
				if (offset + 4 > usable)
					return null;
				leftChild = BinaryPrimitives.ReadUInt32BigEndian(page[offset..]);
				at += 4;
			}
			if (!SqliteFormat.ReadVarint(page, at, usable, out var pay, out var plenI))
				return null;
			if (pay < 0 || pay > limit)
				return null;
			var localI = SqliteFormat.LocalPayload(pay, Usable, false);
			// Counts from the cell start, so an interior index cell includes its 4-byte left
			// child.
			var endI = at - offset + plenI + localI + (localI < pay ? 4 : 0);
			if (offset + endI > usable)
				return null;
			var overI = localI < pay ? BinaryPrimitives.ReadUInt32BigEndian(page[(at + plenI + localI)..]) : 0;
			return new BTreeCell(offset, Math.Max(4, endI), leftChild, 0, pay, at + plenI, localI, overI);
		default:
			return null;
		}
	}

	/// <summary>
	/// All cells in pointer order, skipping any whose pointer or size is off; bad counts
	/// the skipped ones.
	/// </summary>
	public List<BTreeCell> Cells(BTreePage header, out int bad)
	{
		var page = Page(header.Number);
		var result = new List<BTreeCell>(header.CellCount);
		bad = 0;
		for (var i = 0; i < header.CellCount; i++)
		{
			var at = BinaryPrimitives.ReadUInt16BigEndian(page[(header.PointersAt + (2 * i))..]);
			// A pointer below ContentStart would land in the header or pointer array and is
			// counted as bad rather than parsed.
			if (at < header.ContentStart || Cell(page, header.Type, at) is not { } cell)
			{
				bad++;
				continue;
			}
			result.Add(cell);
		}
		return result;
	}

	/// <summary>
	/// Whether the page's own accounting adds up: cells plus freeblocks plus fragments
	/// fill the content area up to the usable size without overlapping, and the fragment
	/// count stays within 60 bytes.
	/// </summary>
	public bool SpaceAddsUp(BTreePage header, List<BTreeCell> cells)
	{
		// A skipped cell leaves its bytes unaccounted for, so any bad cell fails the check rather
		// than being made up by fragments.
		if (cells.Count != header.CellCount)
			return false;
		var spans = new List<(int Start, int End)>(cells.Count + 8);
		foreach (var cell in cells)
			spans.Add((cell.Offset, cell.Offset + cell.Size));
		var page = Page(header.Number);
		var freeblock = header.FirstFreeblock;
		var chained = 0;
		var prev = 0;
		while (freeblock != 0)
		{
			// Each freeblock is at least 4 bytes, so more than Usable/4 links means a cycle;
			// requiring strictly rising offsets also stops a chain that points back on itself.
			if (++chained > Usable / 4 || freeblock <= prev || freeblock < header.ContentStart || freeblock + 4 > Usable)
				return false;
			var next = BinaryPrimitives.ReadUInt16BigEndian(page[freeblock..]);
			var size = BinaryPrimitives.ReadUInt16BigEndian(page[(freeblock + 2)..]);
			if (size < 4 || freeblock + size > Usable)
				return false;
			spans.Add((freeblock, freeblock + size));
			prev = freeblock;
			freeblock = next;
		}
		spans.Sort();
		long extent = 0;
		var expected = header.ContentStart;
		foreach (var (start, end) in spans)
		{
			// Spans are sorted by start, so a start below the previous end means a cell and a
			// freeblock, or two cells, overlap.
			if (start < expected)
				return false;
			expected = end;
			extent += end - start;
		}
		// The content area from ContentStart to Usable must be exactly covered by cells,
		// freeblocks and fragment bytes; with a usable size of 4096 and ContentStart 3000, cells
		// of 900 and freeblocks of 190 leave exactly 6 fragment bytes.
		return header.Fragmented <= 60 && extent + header.Fragmented == (long)Usable - header.ContentStart;
	}

	/// <summary>Freeblock offsets and sizes, chain order.</summary>
	public List<(int Offset, int Size)> Freeblocks(BTreePage header)
	{
		var page = Page(header.Number);
		var result = new List<(int Offset, int Size)>();
		var at = header.FirstFreeblock;
		var seen = 0;
		// Every live freeblock is at least 4 bytes, so more than Usable/4 entries can only be a loop
		while (at != 0 && result.Count < Usable / 4)
		{
			// Stops quietly instead of failing, keeping the freeblocks read before a damaged link.
			if (at <= seen || at + 4 > Usable)
				break;
			var size = BinaryPrimitives.ReadUInt16BigEndian(page[(at + 2)..]);
			if (size < 4 || at + size > Usable)
				break;
			result.Add((at, size));
			seen = at;
			at = BinaryPrimitives.ReadUInt16BigEndian(page[at..]);
		}
		return result;
	}
}
