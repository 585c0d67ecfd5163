using System.Buffers.Binary;
using DataRecoveryPro.Core.FileSystems;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// A whole Btrfs filesystem as one stream - every device of it, in whatever
/// arrangement Btrfs chose. Its chunks are laid end to end from <see cref="PackedStart"/>
/// on, each read through its own profile from the devices found, and the space
/// ahead of them holds a marked copy of the superblock and a table of where each
/// chunk went.
///
/// The layout is the chunk tree. Reading it needs no other tree: the system
/// chunks are inside the superblock, which keeps them there exactly so a reader
/// armed with nothing else has somewhere to start. Opening parses those, then
/// walks the chunk tree from the superblock's pointer and collects every chunk
/// item its leaves hold.
/// </summary>
/// <remarks>
/// DUP, the RAID-1 profiles, RAID-10, RAID-5 and RAID-6 give back a copy of
/// anything another copy lost, and SINGLE and RAID-0 give back a copy of none of
/// it. None of that is inferred: a chunk names its stripes and its placing
/// profile, and every stripe whose device was not found is left out of it.
/// </remarks>
internal sealed class BtrfsArrayReader : AssembledReader
{
	public const long TableOffset = 128L * 1024;
	public const long PackedStart = 4L * 1024 * 1024; // first chunk's packed address
	public const int MarkerAt = 3840;                 // in the superblock's unused tail
	public const int EntrySize = 24;                  // logical | length | offset
	/// <summary>
	/// (4 MiB - 128 KiB - 16-byte header) / 24 = 169,300 entries, so the table always ends before
	/// the first packed chunk.
	/// </summary>
	public const int MaxChunks = 169300;              // as many entries as fit between TableOffset and PackedStart

	private const int MaxTreeNodes = 1048576;
	private const byte BTRFS_CHUNK_ITEM_KEY = 228;
	private const ulong BTRFS_FEATURE_INCOMPAT_METADATA_UUID = 1UL << 10;

	public static ReadOnlySpan<byte> Marker => "DRE-BTRFS-PACKED"u8;
	public static ReadOnlySpan<byte> TableTag => "DREBTPK1"u8;

	/// <summary>e.g. "Data RAID-1, Metadata DUP".</summary>
	public string ProfileText { get; private set; } = "";

	public int ChunkCount => _chunks.Length;

	/// <summary>
	/// The layout the *data* is placed with, where every data chunk shares one
	/// profile; <see cref="VolumeLayout.Other"/> where they do not.
	/// </summary>
	public VolumeLayout DataLayout { get; private set; } = VolumeLayout.Other;

	/// <summary>Bytes of data chunks that cannot be served from the devices found.</summary>
	public long UnreadableData { get; private set; }

	/// <summary>Bytes of metadata, system and mixed chunks that cannot be served from the devices found.</summary>
	public long UnreadableMetadata { get; private set; }

	private readonly IReadOnlyDictionary<ulong, ISectorReader> _devices;
	private readonly Chunk[] _chunks;
	private readonly long[] _packed;
	private readonly byte[] _superblock;
	private readonly byte[] _table;

	private BtrfsArrayReader(string label, long length, int sectorSize,
		IReadOnlyDictionary<ulong, ISectorReader> devices, Chunk[] chunks,
		long[] packed, byte[] superblock, byte[] table)
		: base(label, length, sectorSize)
	{
		_devices = devices;
		_chunks = chunks;
		_packed = packed;
		_superblock = superblock;
		_table = table;
	}

	public static BtrfsArrayReader? TryCreate(string label, byte[] superblock,
		IReadOnlyDictionary<ulong, ISectorReader> devices, out string failure)
	{
		failure = "";
		byte[] sb = superblock;
		uint nodeSize = BtrfsDevices.U32(sb, 148);
		if (nodeSize is < 1024 or > 65536 || (nodeSize & (nodeSize - 1)) != 0) { failure = "The superblock gives an impossible node size."; return null; }
		bool verifyChecksum = BtrfsDevices.U16(sb, 196) == 0; // crc32c, the default

		// A tree block carries the filesystem's fsid - or, where the metadata_uuid
		// feature is set, the metadata UUID in its place.
		byte[] sbFsid = sb[32..48];
		byte[] sbMetadataUuid = (BtrfsDevices.U64(sb, 188) & BTRFS_FEATURE_INCOMPAT_METADATA_UUID) != 0 ? sb[571..587] : sbFsid;

		// The superblock's own system chunks are enough to read the chunk tree with.
		List<Chunk> bootstrap = [];
		int arrayClaimed = (int)Math.Min(BtrfsDevices.U32(sb, 160), 2048u);
		// The sys_chunk_array is packed entries from offset 811: a 17-byte key (objectid, type
		// byte, offset), then a chunk item of 48 bytes plus 32 per stripe. It stops at the first
		// entry that is not a CHUNK_ITEM or that would run past the claimed size, capped at 2048.
		for (int at = 811, end = 811 + arrayClaimed; at + 17 + 48 <= end && sb[at + 8] == BTRFS_CHUNK_ITEM_KEY; )
		{
			// num_stripes sits 44 bytes into the chunk item. Its value sizes the whole entry, so
			// zero ends the walk.
			int n = BtrfsDevices.U16(sb, at + 17 + 44);
			int size = 48 + n * 32;
			if (n == 0 || at + 17 + size > end) break;
			var parsed = Parse(BtrfsDevices.U64(sb, at + 9), sb, at + 17, size);
			if (parsed != null) bootstrap.Add(parsed);
			at += 17 + size;
		}
		if (bootstrap.Count == 0) { failure = "The superblock carries no system chunks."; return null; }

		// A reader over only the system chunks, with length 0. It is used just for ReadLogical
		// while walking the chunk tree, never as a stream.
		var boot = new BtrfsArrayReader(label, 0, 512, devices, Sorted(bootstrap), [], [], []);

		// Walk the chunk tree from the superblock's pointer, through its internal
		// nodes, and read every CHUNK_ITEM its leaves hold. A node that fails its
		// checksum, its own address, its fsid or its level is not descended.
		List<Chunk> fromTree = [];
		int nodes = 0;
		var seen = new HashSet<ulong>();
		var pending = new Stack<(ulong logical, int expectLevel)>();
		// Starts from the chunk root address at offset 88 and the chunk root's level in byte 199.
		// Children are then expected one level lower than their parent.
		pending.Push((BtrfsDevices.U64(sb, 88), sb[39 + 160]));
		while (pending.Count > 0 && seen.Count < MaxTreeNodes)
		{
			var (at, expectLevel) = pending.Pop();
			// seen stops a loop of node pointers, or a node referenced twice, from being walked
			// again. It also bounds the walk at MaxTreeNodes.
			if (!seen.Add(at)) continue;
			var page = new byte[(int)nodeSize];
			if (!boot.ReadLogical(at, page)) continue;
			if (verifyChecksum && BtrfsDevices.U32(page, 0) !=
					BtrfsVolume.Crc32C(page.AsSpan(32))) continue;
			if (BtrfsDevices.U64(page, 48) != at) continue;
			var fsid = page.AsSpan(32, 16);
			if (!fsid.SequenceEqual(sbFsid) && !fsid.SequenceEqual(sbMetadataUuid)) continue;
			int level = page[100];
			if (level > 8 || (expectLevel >= 0 && level != expectLevel)) continue;
			nodes++;

			int n = (int)BtrfsDevices.U32(page, 96);
			if (level > 0)
			{
				// Internal node pointers are 33 bytes each (17-byte key, 8-byte block pointer,
				// 8-byte generation) after the 101-byte header. A count larger than fits in the
				// node is clamped.
				n = Math.Min(n, (int)((nodeSize - 101) / 33));
				for (int i = 0; i < n; i++)
					pending.Push((BtrfsDevices.U64(page, 101 + i * 33 + 17), level - 1));
				continue;
			}
			// Leaf items are 25 bytes each (17-byte key, 4-byte data offset, 4-byte size). The
			// offset is counted from the end of the header, hence 101 + offset.
			n = Math.Min(n, (int)((nodeSize - 101) / 25));
			for (int i = 0; i < n; i++)
			{
				int keyAt = 101 + i * 25;
				if (page[keyAt + 8] != BTRFS_CHUNK_ITEM_KEY) continue;
				long body = 101L + BtrfsDevices.U32(page, keyAt + 17);
				uint bodySize = BtrfsDevices.U32(page, keyAt + 21);
				// Bodies that reach past the node are skipped rather than read out of bounds.
				if (bodySize < 48 || body + bodySize > nodeSize) continue;
				var chunk = Parse(BtrfsDevices.U64(page, keyAt + 9), page, (int)body, (int)bodySize);
				if (chunk != null) fromTree.Add(chunk);
			}
		}
		if (nodes == 0) { failure = "Its chunk tree could not be read from the devices found."; return null; }

		// Of two entries for the same logical address the first wins - the
		// superblock's entries ahead of the tree's.
		List<Chunk> chunks = [];
		// GroupBy keeps first-seen order, and bootstrap comes first in the Concat, so the
		// superblock's copy of a chunk wins.
		foreach (var group in bootstrap.Concat(fromTree).GroupBy(c => c.Logical)) chunks.Add(group.First());
		// And where two chunks overlap without sharing an address the earlier one
		// wins, so the address space packed is never double-covered.
		var claimed = new List<Chunk>();
		foreach (var c in Sorted(chunks))
			if (claimed.Count == 0 || c.Logical >= claimed[^1].Logical + claimed[^1].Length) claimed.Add(c);
		chunks = claimed;
		if (chunks.Count > MaxChunks)
		{
			failure = $"It has {chunks.Count:N0} chunks, more than the {MaxChunks:N0} this reader packs.";
			return null;
		}

		var packed = new long[chunks.Count];
		long at2 = PackedStart;
		for (int i = 0; i < chunks.Count; i++)
		{
			packed[i] = at2;
			// Guards at2 against passing long.MaxValue. Without it the packed starts would wrap
			// negative and Find would break.
			if (chunks[i].Length > (ulong)(long.MaxValue - at2))
			{ failure = "Its chunks add up to more than can be addressed."; return null; }
			at2 += (long)chunks[i].Length;
		}

		// An index of where each chunk sits, served at TableOffset, and a marked
		// copy of the superblock served where a superblock belongs.
		var table = new byte[16 + chunks.Count * EntrySize];
		TableTag.CopyTo(table);
		BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(8), (ulong)chunks.Count);
		for (int i = 0; i < chunks.Count; i++)
		{
			var e = table.AsSpan(16 + i * EntrySize);
			BinaryPrimitives.WriteUInt64LittleEndian(e, chunks[i].Logical);
			BinaryPrimitives.WriteUInt64LittleEndian(e[8..], chunks[i].Length);
			BinaryPrimitives.WriteUInt64LittleEndian(e[16..], (ulong)packed[i]);
		}

		var sbPacked = (byte[])sb.Clone();
		Marker.CopyTo(sbPacked.AsSpan(MarkerAt));
		// The marked copy is re-signed, so it still checks as a superblock.
		if (verifyChecksum)
			BinaryPrimitives.WriteUInt32LittleEndian(sbPacked, BtrfsVolume.Crc32C(sbPacked.AsSpan(32, 4096 - 32)));

		long length = at2;
		var array = new BtrfsArrayReader(label, length, SectorSizeOf(devices.Values),
			devices, [.. chunks], packed, sbPacked, table);
		array.Describe();
		return array;
	}

	private static Chunk[] Sorted(IEnumerable<Chunk> chunks) => chunks.OrderBy(c => c.Logical).ToArray();

	/// <summary>Reads the chunk item whose body starts at <paramref name="at"/>.</summary>
	private static Chunk? Parse(ulong logical, byte[] b, int at, int size)
	{
		if (size < 48) return null;
		int stripes = BtrfsDevices.U16(b, at + 44);
		if (stripes == 0 || 48 + stripes * 32 > size) return null;

		ulong length = BtrfsDevices.U64(b, at + 0);
		ulong stripeLength = BtrfsDevices.U64(b, at + 16);
		ulong type = BtrfsDevices.U64(b, at + 24);
		// Rejects empty chunks and chunks whose end would wrap past ulong.MaxValue.
		if (length == 0 || logical > ulong.MaxValue - length) return null;

		var list = new (ulong, ulong)[stripes];
		for (int s = 0; s < stripes; s++)
			list[s] = (BtrfsDevices.U64(b, at + 48 + s * 32),
				BtrfsDevices.U64(b, at + 48 + s * 32 + 8));

		// A striped profile divides by its stripe length - a zero one would divide
		// by zero.
		if ((type & (BTRFS_BLOCK_GROUP_RAID0 | BTRFS_BLOCK_GROUP_RAID10 | BTRFS_BLOCK_GROUP_RAID5 | BTRFS_BLOCK_GROUP_RAID6)) != 0)
			if (stripeLength == 0 || stripeLength > 1 << 30) return null;

		return new Chunk(logical, length, stripeLength, type, BtrfsDevices.U16(b, at + 46), list);
	}

	private sealed record Chunk(ulong Logical, ulong Length, ulong StripeLength,
		ulong Type, int SubStripes, (ulong Devid, ulong Offset)[] Stripes);

	private void Describe()
	{
		string Group(ulong mask, string name)
		{
			var types = _chunks.Where(c => (c.Type & mask) != 0)
				.GroupBy(c => c.Type & BTRFS_BLOCK_GROUP_PROFILE_MASK)
				.Select(g => (g.Key, Bytes: g.Sum(c => (decimal)c.Length)))
				.OrderByDescending(g => g.Bytes).ToList();
			return types.Count == 0 ? "" : name + " " + string.Join(" + ", types.Select(l => ProfileName(l.Key)));
		}
		var parts = new[] { Group(BTRFS_BLOCK_GROUP_DATA, "Data"),
			Group(BTRFS_BLOCK_GROUP_METADATA, "Metadata") }
			.Where(p => p.Length > 0);
		ProfileText = parts.Any() ? string.Join(", ", parts) : "Btrfs";

		var data = _chunks.Where(c => (c.Type & BTRFS_BLOCK_GROUP_DATA) != 0)
			.GroupBy(c => c.Type & BTRFS_BLOCK_GROUP_PROFILE_MASK)
			.Select(g => (g.Key, Bytes: g.Sum(c => (decimal)c.Length))).OrderByDescending(g => g.Bytes).ToList();
		// A single data profile maps to a layout. Mixed data profiles report Other.
		DataLayout = data.Count != 1 ? VolumeLayout.Other : data[0].Key switch
		{
			BTRFS_BLOCK_GROUP_RAID0 => VolumeLayout.Striped,
			BTRFS_BLOCK_GROUP_DUP => VolumeLayout.Simple, // two copies on one device
			BTRFS_BLOCK_GROUP_RAID1 or BTRFS_BLOCK_GROUP_RAID1C3 or BTRFS_BLOCK_GROUP_RAID1C4 => VolumeLayout.Mirrored,
			BTRFS_BLOCK_GROUP_RAID5 => VolumeLayout.Raid5,
			BTRFS_BLOCK_GROUP_RAID6 => VolumeLayout.Raid6,
			BTRFS_BLOCK_GROUP_RAID10 => VolumeLayout.Raid10,
			_ => VolumeLayout.Spanned, // SINGLE
		};

		foreach (var c in _chunks)
		{
			if (Readable(c)) continue;
			long len = (long)Math.Min(c.Length, long.MaxValue);
			// Mixed chunks, which carry both data and metadata bits, count as metadata.
			if ((c.Type & BTRFS_BLOCK_GROUP_DATA) != 0 && (c.Type & (BTRFS_BLOCK_GROUP_METADATA | BTRFS_BLOCK_GROUP_SYSTEM)) == 0)
				UnreadableData += len;
			else
				UnreadableMetadata += len;
		}
	}

	private static string ProfileName(ulong profile) => profile switch
	{
		0 => "Single",
		BTRFS_BLOCK_GROUP_RAID0 => "RAID-0",
		BTRFS_BLOCK_GROUP_RAID1 => "RAID-1",
		BTRFS_BLOCK_GROUP_RAID1C3 => "RAID-1C3",
		BTRFS_BLOCK_GROUP_RAID1C4 => "RAID-1C4",
		BTRFS_BLOCK_GROUP_RAID10 => "RAID-10",
		BTRFS_BLOCK_GROUP_RAID5 => "RAID-5",
		BTRFS_BLOCK_GROUP_RAID6 => "RAID-6",
		BTRFS_BLOCK_GROUP_DUP => "DUP",
		_ => "Single",
	};

	private bool Readable(Chunk c)
	{
		int count = c.Stripes.Length;
		int missing = Enumerable.Range(0, count).Count(i => !_devices.ContainsKey(c.Stripes[i].Devid));
		ulong withoutProfile = c.Type & BTRFS_BLOCK_GROUP_PROFILE_MASK;
		if (withoutProfile == BTRFS_BLOCK_GROUP_RAID0) return missing == 0;
		if (withoutProfile == BTRFS_BLOCK_GROUP_RAID5) return missing <= 1;
		if (withoutProfile == BTRFS_BLOCK_GROUP_RAID6) return missing <= 2;
		if (withoutProfile == BTRFS_BLOCK_GROUP_RAID10)
		{
			// A RAID-10 chunk stays whole while every mirror group keeps at least one device.
			// SubStripes of 0 is treated as groups of one.
			int group = Math.Max(1, c.SubStripes);
			for (int start = 0; start < count; start += group)
				if (!Enumerable.Range(start, Math.Min(group, count - start))
					.Any(i => _devices.ContainsKey(c.Stripes[i].Devid))) return false;
			return true;
		}
		// Every stripe of these profiles holds the whole chunk, so one present device is enough.
		return missing < count; // SINGLE, RAID1, RAID1C3, RAID1C4, DUP: any one copy
	}

	// --- the packed address space -----------------------------------------------

	protected override long RunLength(long offset)
	{
		// The whole region below PackedStart is one synthetic run: zeroes, the superblock copy and
		// the table.
		if (offset < PackedStart) return PackedStart - offset;
		int i = Find(offset);
		// An offset in no chunk advances one byte at a time, so the caller still makes progress.
		return i < 0 ? 1 : (long)Within(_chunks[i], (ulong)(offset - _packed[i]));
	}

	protected override bool ReadRun(long offset, Span<byte> destination)
	{
		if (offset < PackedStart)
		{
			destination.Clear();
			// The superblock copy sits at 64 KiB, where Btrfs keeps its primary superblock.
			Overlay(destination, offset, 64L * 1024, _superblock);
			Overlay(destination, offset, TableOffset, _table);
			return true;
		}
		int i = Find(offset);
		return i >= 0 && ReadChunk(_chunks[i], (ulong)(offset - _packed[i]), destination);
	}

	private static void Overlay(Span<byte> destination, long offset, long at, byte[] bytes)
	{
		long s = Math.Max(offset, at), e = Math.Min(offset + destination.Length, at + bytes.Length);
		if (e > s) bytes.AsSpan((int)(s - at), (int)(e - s)).CopyTo(destination[(int)(s - offset)..]);
	}

	private int Find(long offset)
	{
		// The greatest chunk whose packed start is <= offset.
		int lo = 0, hi = _packed.Length - 1, index = -1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (_packed[mid] <= offset) { index = mid; lo = mid + 1; }
			else hi = mid - 1;
		}
		// An offset past the end of the nearest chunk falls in no chunk. This matters for the last
		// chunk's tail.
		return (index < 0 || (ulong)(offset - _packed[index]) >= _chunks[index].Length) ? -1 : index;
	}

	private bool ReadLogical(ulong logical, Span<byte> destination)
	{
		int done = 0;
		while (done < destination.Length)
		{
			ulong at = logical + (ulong)done;
			// _chunks is sorted by Logical, so the last chunk starting at or before at is the only
			// one that can contain it.
			var chunk = _chunks.LastOrDefault(c => c.Logical <= at);
			if (chunk == null || at - chunk.Logical >= chunk.Length) return false;
			ulong rel = at - chunk.Logical;
			// A run never crosses a chunk or stripe boundary, since each piece may come from a
			// different device.
			int run = (int)Math.Min((ulong)(destination.Length - done), Within(chunk, rel));
			if (!ReadChunk(chunk, rel, destination.Slice(done, run))) return false;
			done += run;
		}
		return true;
	}

	/// <summary>A chunk's type bits: what the block group holds and the profile it is placed with.</summary>
	private const ulong BTRFS_BLOCK_GROUP_DATA = 1UL << 0;
	private const ulong BTRFS_BLOCK_GROUP_SYSTEM = 1UL << 1;
	private const ulong BTRFS_BLOCK_GROUP_METADATA = 1UL << 2;
	private const ulong BTRFS_BLOCK_GROUP_RAID0 = 1UL << 3;
	private const ulong BTRFS_BLOCK_GROUP_RAID1 = 1UL << 4;
	private const ulong BTRFS_BLOCK_GROUP_DUP = 1UL << 5;
	private const ulong BTRFS_BLOCK_GROUP_RAID10 = 1UL << 6;
	private const ulong BTRFS_BLOCK_GROUP_RAID5 = 1UL << 7;
	private const ulong BTRFS_BLOCK_GROUP_RAID6 = 1UL << 8;
	private const ulong BTRFS_BLOCK_GROUP_RAID1C3 = 1UL << 9;
	private const ulong BTRFS_BLOCK_GROUP_RAID1C4 = 1UL << 10;
	private const ulong BTRFS_BLOCK_GROUP_PROFILE_MASK = BTRFS_BLOCK_GROUP_RAID0 | BTRFS_BLOCK_GROUP_RAID1 | BTRFS_BLOCK_GROUP_DUP
		| BTRFS_BLOCK_GROUP_RAID10 | BTRFS_BLOCK_GROUP_RAID5 | BTRFS_BLOCK_GROUP_RAID6 | BTRFS_BLOCK_GROUP_RAID1C3 | BTRFS_BLOCK_GROUP_RAID1C4;

	/// <summary>
	/// How far a read at <paramref name="rel"/> may run in one piece: to the end of
	/// the chunk, and in a striped profile no further than the end of the stripe.
	/// </summary>
	private static ulong Within(Chunk c, ulong rel)
	{
		ulong to = c.Length - rel;
		if ((c.Type & (BTRFS_BLOCK_GROUP_RAID0 | BTRFS_BLOCK_GROUP_RAID10
			| BTRFS_BLOCK_GROUP_RAID5 | BTRFS_BLOCK_GROUP_RAID6)) == 0) return Math.Max(1, to);
		return Math.Max(1, Math.Min(to, c.StripeLength - rel % c.StripeLength));
	}

	private ISectorReader? Device(Chunk c, int stripe)
		=> _devices.TryGetValue(c.Stripes[stripe].Devid, out var d) ? d : null;
	private bool ReadAt(Chunk c, int stripe, ulong deviceOffset, Span<byte> destination)
		=> c.Stripes[stripe].Offset > long.MaxValue - deviceOffset ? false : ReadExact(Device(c, stripe), (long)(c.Stripes[stripe].Offset + deviceOffset), destination);

	/// <summary>
	/// The copies a chunk's profile keeps, read in order until one gives the bytes.
	/// </summary>
	/// <remarks>
	/// RAID-5 and RAID-6 are read through their parity arithmetic below; RAID-0 and
	/// RAID-10 by their round-robin placement; SINGLE, DUP and the RAID-1 profiles
	/// keep the whole chunk at the same offset of every stripe.
	/// </remarks>
	private bool ReadChunk(Chunk c, ulong rel, Span<byte> destination)
	{
		int n = c.Stripes.Length;
		ulong profile = c.Type & BTRFS_BLOCK_GROUP_PROFILE_MASK;
		try
		{
			if (profile is BTRFS_BLOCK_GROUP_RAID5 or BTRFS_BLOCK_GROUP_RAID6)
				return ReadParity(c, rel, destination);
			if (profile is BTRFS_BLOCK_GROUP_RAID0 or BTRFS_BLOCK_GROUP_RAID10)
			{
				// RAID-0 and RAID-10. Btrfs places these *round-robin* - each stripe
				// group holds every groups-th stripe of the chunk, in order - and a
				// RAID-10 group is SubStripes identical copies. A group's device
				// offset is its stripe's offset + (fullStripe / groups) * stripe_len
				// + rel % stripe_len.
				ulong fullStripe = rel / c.StripeLength;
				ulong intoStripe = rel % c.StripeLength;
				int per = profile == BTRFS_BLOCK_GROUP_RAID10
					? Math.Max(1, c.SubStripes) : 1;
				int groups = n / per;
				if (groups == 0) return false;
				// Example: RAID-10, 4 stripes, SubStripes 2, 64 KiB stripes, rel = 200 KiB.
				// fullStripe = 3, intoStripe = 8 KiB, groups = 2, group starts at stripe (3 % 2) *
				// 2 = 2, deviceOffset = 1 * 64 KiB + 8 KiB = 72 KiB.
				int group = (int)(fullStripe % (ulong)groups) * per;
				ulong deviceOffset = checked((fullStripe / (ulong)groups) * c.StripeLength + intoStripe);
				// Any copy in the group serves. They are tried in order and the first device that
				// reads wins.
				for (int i = group; i < Math.Min(group + per, n); i++)
					if (ReadAt(c, i, deviceOffset, destination)) return true;
				return false;
			}
			// One copy, or any of them, at rel.
			for (int i = 0; i < n; i++)
				if (ReadAt(c, i, rel, destination)) return true;
			return false;
		}
		catch (OverflowException) { return false; }
	}

	/// <summary>
	/// The RAID-5/6 read: the data stripe where its device is there, otherwise
	/// rebuilt from the other data stripes and P, Q or both.
	/// </summary>
	private bool ReadParity(Chunk c, ulong rel, Span<byte> destination)
	{
		int n = c.Stripes.Length;
		int parities = (c.Type & BTRFS_BLOCK_GROUP_RAID6) != 0 ? 2 : 1;
		int data = n - parities;
		if (data < 1) return false;

		ulong stripeLength = c.StripeLength;
		// checked: overflow throws, and ReadChunk catches it and reports the read as failed.
		ulong full = checked(stripeLength * (ulong)data);
		ulong fullStripe = rel / full;
		ulong intoFull = rel % full;
		int dataIndex = (int)(intoFull / stripeLength);
		// Example: RAID-5 on 3 stripes with a 64 KiB stripe length and rel = 150 KiB. full = 128
		// KiB, fullStripe = 1, intoFull = 22 KiB, dataIndex = 0, deviceOffset = 86 KiB, read from
		// stripe (1 + 0) mod 3 = 1.
		ulong deviceOffset = checked(fullStripe * stripeLength + intoFull % stripeLength);
		// Each full stripe rotates by one: position y of full stripe s (the data
		// first, then P and Q) is on stripe (s + y) mod n.
		int Stripe(int y) => (int)((fullStripe + (ulong)y) % (ulong)n);

		// The direct read is tried first. Parity is read only when the data stripe's device fails.
		if (ReadAt(c, Stripe(dataIndex), deviceOffset, destination))
			return true;

		var available = new byte[data][];
		int missing = -1;
		for (int i = 0; i < data; i++)
		{
			if (i == dataIndex) continue;
			var buffer = new byte[destination.Length];
			// At most one other data stripe may fail besides dataIndex. A second one makes three
			// unknowns, more than even RAID-6 can solve.
			if (!ReadAt(c, Stripe(i), deviceOffset, buffer)) { if (missing >= 0) return false; missing = i; continue; }
			available[i] = buffer;
		}

		var p = new byte[destination.Length];
		if (!ReadAt(c, Stripe(data), deviceOffset, p)) p = null;
		byte[]? q = null;
		if (parities == 2)
		{
			q = new byte[destination.Length];
			if (!ReadAt(c, Stripe(data + 1), deviceOffset, q)) q = null;
		}

		// Only the wanted stripe is missing and P is here, so the stripe is P XOR every other data
		// stripe.
		if (missing < 0 && p != null) { p.CopyTo(destination); foreach (var d in available) if (d != null) RaidGalois.MulAdd(destination, d, 1); return true; }
		if (q == null) return false;
		// P is gone but Q is here, so Q = sum of g^i * D_i. Adding back every known term leaves
		// g^dataIndex * D, and scaling by g^-dataIndex gives D.
		if (missing < 0) { q.CopyTo(destination); for (int i = 0; i < data; i++) if (available[i] != null) RaidGalois.MulAdd(destination, available[i]!, RaidGalois.Power(i)); RaidGalois.Scale(destination, RaidGalois.Power(-dataIndex)); return true; }
		if (p == null) return false;

		for (int i = 0; i < data; i++)
		{
			if (available[i] == null) continue;
			RaidGalois.MulAdd(p, available[i]!, 1);
			RaidGalois.MulAdd(q, available[i]!, RaidGalois.Power(i));
		}
		// Two data stripes are lost, x = dataIndex and y = missing. After the known terms are
		// folded in, P' = Dx + Dy and Q' = g^x*Dx + g^y*Dy. So Dx = (Q' + g^y*P') / (g^x + g^y),
		// and that is the two MulAdds below.
		byte x = RaidGalois.Power(dataIndex), y = RaidGalois.Power(missing);
		byte inverse = RaidGalois.Inverse((byte)(x ^ y));
		destination.Clear();
		RaidGalois.MulAdd(destination, q, inverse);
		RaidGalois.MulAdd(destination, p, RaidGalois.Multiply(y, inverse));
		return true;
	}
}
