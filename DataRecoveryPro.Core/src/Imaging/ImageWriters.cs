using System.Buffers.Binary;
using DataRecoveryPro.Core.Integrity;

namespace DataRecoveryPro.Core.Imaging;
/// <remarks>
/// Picks the writer that stores a drive's image in the requested format.
/// </remarks>
internal static class ImageWriters
{
	/// <summary>
	/// The name a container is written under while it is being made.
	/// </summary>
	public static string Working(string file) => file + ".part";

	/// <summary>
	/// Any other format is written as raw extents. When the image is not split, one extent holds
	/// the whole drive.
	/// </summary>
	public static IImageWriter Create(ImageLayout layout, string imagePath, long length, int sectorSize, bool resume,
	                                  string? description) =>
		layout.Format switch
		{
			ImageFormat.Ewf => new EwfWriter(layout, imagePath, length, sectorSize, description),
			ImageFormat.Vhd => new VhdWriter(imagePath, length, resume),
			ImageFormat.Vhdx => new VhdxWriter(imagePath, length, sectorSize, resume),
			ImageFormat.Vdi => new VdiWriter(imagePath, length, resume),
			ImageFormat.Vmdk => new VmdkWriter(layout, imagePath, length, resume),
			_ => new ExtentWriter(layout.FilesFor(imagePath, length), length, layout.IsSplit ? layout.SegmentBytes : length,
			                      0L, resume)
		};
}

/// <summary>Writes a drive's image into one container, or one per segment.</summary>
internal class ExtentWriter : IImageWriter
{
	private readonly (string Path, FileStream Owned, long Start, long Length)[] _extents;
	protected readonly long DataAt;
	protected readonly long Length;

	public IReadOnlyList<string> Files { get; }

	/// <param name="files">Every name the containers are written as, in order.</param>
	/// <param name="length">The drive's length in bytes.</param>
	/// <param name="extent">How many bytes of the drive each extent holds.</param>
	/// <param name="dataAt">Where an extent's data begins in an extent file.</param>
	/// <param name="resume">Continue whatever an earlier run left behind.</param>
	/// <param name="fileLength">An extent file's length once the extent is there; by default its data and nothing else.</param>
	public ExtentWriter(IReadOnlyList<string> files, long length, long extent, long dataAt, bool resume,
	                    Func<long, long>? fileLength = null)
	{
		Files = files;
		Length = length;
		DataAt = dataAt;
		// The extents are the last files; any before them, such as a descriptor,
		// are written by the format's own writer.
		var segments = ImageLayout.SegmentCount(length, extent);
		// The extents are the last SegmentCount files. For example, 3 extents in a list of 4 files
		// skips the first file.
		var used = files.Skip(files.Count - segments).ToList();
		var extents = new List<(string Path, FileStream Owned, long Start, long Length)>();
		try
		{
			for (var i = 0; i < used.Count; i++)
			{
				var start = i * extent;
				// Only the last extent can be short. A 5 GiB drive in 2 GiB extents gives extents
				// of 2, 2 and 1 GiB.
				var bytes = Math.Min(extent, length - start);
				// Each extent is written under its working name.
				var working = ImageWriters.Working(used[i]);
				// On resume an existing file is opened with its data kept. Otherwise it is
				// truncated.
				var owned = new FileStream(working, resume ? FileMode.OpenOrCreate : FileMode.Create,
				                           FileAccess.ReadWrite, FileShare.Read, 1 << 20);
				var target = fileLength?.Invoke(bytes) ?? dataAt + bytes;
				// The size is changed only when it differs, so a resumed file of the right size is
				// left as it is.
				if (owned.Length != target) owned.SetLength(target);
				extents.Add((used[i], owned, start, bytes));
			}
		}
		catch
		{
			// Close the files already opened before rethrowing, so no handle is left open on the
			// working files.
			foreach (var extent_ in extents) extent_.Owned.Dispose();
			throw;
		}

		_extents = extents.ToArray();
	}

	protected FileStream First => _extents[0].Owned;

	public void Write(long offset, byte[] data)
	{
		var written = 0;
		while (written < data.Length)
		{
			var (_, file, start, bytes) = At(offset + written);
			var within = offset + written - start;
			// Limit each chunk to the rest of the current extent, so a write that crosses an
			// extent boundary continues in the next file.
			var count = (int) Math.Min(data.Length - written, bytes - within);
			file.Seek(DataAt + within, SeekOrigin.Begin);
			file.Write(data, written, count);
			written += count;
		}
	}

	public void ReadBack(long offset, byte[] buffer, int count)
	{
		var read = 0;
		while (read < count)
		{
			var (_, file, start, bytes) = At(offset + read);
			var within = offset + read - start;
			var requested = (int) Math.Min(count - read, bytes - within);
			file.Seek(DataAt + within, SeekOrigin.Begin);
			var done = 0;
			while (done < requested)
			{
				var taken = file.Read(buffer, read + done, requested - done);
				// Bytes past the end of the file read back as zeros.
				if (taken <= 0)
				{
					Array.Clear(buffer, read + done, requested - done);
					break;
				}

				done += taken;
			}

			read += requested;
		}
	}

	private (string Path, FileStream Owned, long Start, long Length) At(long offset)
	{
		// Every extent but the last has the first one's length, so dividing by it finds the
		// extent. The result is clamped to the last one. With 2 GiB extents, an offset of 5 GiB
		// gives index 2.
		var whole = (int) Math.Min(_extents.Length - 1, _extents.Length == 1 ? 0 : offset / _extents[0].Length);
		return _extents[whole];
	}

	public virtual void Finish(IReadOnlyList<HashValue> hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
	                           Func<string, string> nameOf)
	{
	}

	public void Flush()
	{
		// Flush(true) also asks the OS to write its buffers through to disk.
		foreach (var (_, owned, _, _) in _extents) owned.Flush(true);
	}

	public virtual void Dispose()
	{
		foreach (var (_, owned, _, _) in _extents) owned.Dispose();
	}

	protected static void WriteAt(FileStream stream, long offset, ReadOnlySpan<byte> data)
	{
		stream.Seek(offset, SeekOrigin.Begin);
		stream.Write(data);
	}
}

// A fixed VHD: the raw data followed by a 512-byte footer.
internal sealed class VhdWriter : ExtentWriter
{
	public VhdWriter(string path, long length, bool resume)
		: base([path], length, length, 0, resume)
	{
	}

	public override void Finish(IReadOnlyList<HashValue> hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
	                            Func<string, string> nameOf)
	{
		// The footer goes straight after the data, making the file the drive's length plus 512
		// bytes.
		First.SetLength(Length + 512);
		WriteAt(First, Length, Footer(Length));
	}

	internal static byte[] Footer(long size)
	{
		var footer = new byte[512];
		"conectix"u8.CopyTo(footer);
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(8), 0x2); // No features.
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(12), 0x00010000);
		BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(16), ulong.MaxValue);
		// Seconds since 2000-01-01 UTC, clamped at 0 if the clock is set earlier.
		var seconds = (uint) Math.Max(0,
		                              (DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(24), seconds);
		"drep"u8.CopyTo(footer.AsSpan(28));
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(32), 0x00010000);
		"Wi2k"u8.CopyTo(footer.AsSpan(36));
		BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(40), (ulong) size);
		BinaryPrimitives.WriteUInt64BigEndian(footer.AsSpan(48), (ulong) size);
		var (cylinders, heads, sectors) = Geometry(size);
		BinaryPrimitives.WriteUInt16BigEndian(footer.AsSpan(56), cylinders);
		footer[58] = heads;
		footer[59] = sectors;
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(60), 2); // A fixed hard drive.
		Guid.NewGuid().ToByteArray().CopyTo(footer, 68);

		// The check adds every byte of the footer with its own checksum field
		// at zero, and takes the ones' complement.
		var sum = 0u;
		foreach (var value in footer) sum += value;
		BinaryPrimitives.WriteUInt32BigEndian(footer.AsSpan(64), ~sum);
		return footer;
	}

	/// <remarks>
	/// Derives cylinders, heads and sectors per track from the size, trying 17, 31
	/// and 63 sectors per track in turn for smaller drives.
	/// </remarks>
	internal static (ushort, byte, byte) Geometry(long size)
	{
		// Sectors are capped at 65535 × 16 × 255. Larger drives get the largest geometry the
		// fields can hold.
		var sectors = Math.Min(size / 512, 65535L * 16 * 255);
		long perTrack, track, cylinders;
		if (sectors >= 65535L * 16 * 63)
		{
			perTrack = 255;
			track = 16;
			cylinders = sectors / perTrack;
		}
		else
		{
			perTrack = 17;
			cylinders = sectors / perTrack;
			track = Math.Max(4, (cylinders + 1023) / 1024);
			if (cylinders >= track * 1024 || track > 16)
			{
				perTrack = 31;
				track = 16;
				cylinders = sectors / perTrack;
			}

			if (cylinders >= track * 1024)
			{
				perTrack = 63;
				track = 16;
				cylinders = sectors / perTrack;
			}
		}

		// cylinders here counts tracks, so dividing by heads gives the cylinder count, capped at
		// 65535 to fit its field.
		return ((ushort) Math.Min(65535L, cylinders / track), (byte) track, (byte) perTrack);
	}
}

// A fixed VirtualBox image: a header, a block map at one megabyte, and the data
// from the next megabyte boundary after the map.
internal sealed class VdiWriter : ExtentWriter
{
	private const long Block = 1 << 20;
	private const long MapAt = 1 << 20;

	private static long Blocks(long length) => (length + Block - 1) / Block;

	/// <summary>
	/// The map's end is rounded up to a whole block. For 10 GiB there are 10240 blocks and a
	/// 40960-byte map at 1 MiB, so data starts at 2 MiB.
	/// </summary>
	private static long DataStart(long length) => (MapAt + Blocks(length) * 4 + Block - 1) / Block * Block;

	/// <summary>What the container adds to the drive's size.</summary>
	internal static long Overhead(long length) => DataStart(length) + Blocks(length) * Block - length;

	public VdiWriter(string path, long length, bool resume)
		: base([path], length, length, DataStart(length), resume,
		       _ => DataStart(length) + Blocks(length) * Block)
	{
	}

	public override void Finish(IReadOnlyList<HashValue> hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
	                            Func<string, string> nameOf)
	{
		var blocks = Blocks(Length);
		var header = new byte[512];
		"<<< Oracle VM VirtualBox Disk Image >>>\n"u8.CopyTo(header);

		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(64), 0xBEDA107F);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), 0x00010001);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(72), 0x190);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(76), 2); // A fixed disk.
		"DRE Pro disk image"u8.CopyTo(header.AsSpan(84));
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(340), (uint) Block);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(344), (uint) DataAt);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(360), 512);
		BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(368), (ulong) Length);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(376), (uint) Block);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(384), (uint) blocks);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(388), (uint) blocks);
		Guid.NewGuid().ToByteArray().CopyTo(header, 392);
		Guid.NewGuid().ToByteArray().CopyTo(header, 408);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(468), 512);
		WriteAt(First, 0, header);

		var map = new byte[blocks * 4];
		// Each block maps to the block of the same number, because every block is present and in
		// order.
		for (var i = 0L; i < blocks; i++)
			BinaryPrimitives.WriteUInt32LittleEndian(map.AsSpan((int) (i * 4)), (uint) i);
		WriteAt(First, MapAt, map);
	}
}

// A flat VMware image: a text descriptor followed by one or more raw extent files.
internal sealed partial class VmdkWriter : ExtentWriter
{
	private readonly ImageLayout _layout;

	public override void Finish(IReadOnlyList<HashValue> hashes, IReadOnlyList<(long Offset, long Length)> unreadable,
	                            Func<string, string> nameOf)
	{
		var invariant = System.Globalization.CultureInfo.InvariantCulture;
		var extentBytes = _layout.IsSplit ? 2146435072L : Length; // A 2GB extent.
		// Rounded up, so a length that is not a whole number of sectors still counts its last
		// partial sector.
		var sectors = (Length + 511) / 512;
		var cylinders = Math.Min(65535L, sectors / (255 * 63));
		var ddb = new System.Text.StringBuilder();
		ddb.Append("# Disk DescriptorFile\n");
		ddb.Append("version=1\n");
		ddb.Append("encoding=\"UTF-8\"\n");
		ddb.Append(invariant, $"CID={Random.Shared.Next(1, int.MaxValue):x8}\n");
		ddb.Append("parentCID=ffffffff\n");

		ddb.Append(_layout.IsSplit ? "createType=\"twoGbMaxExtentFlat\"\n" : "createType=\"monolithicFlat\"\n");
		ddb.Append("\n# Extent description\n");
		// Files[0] is the descriptor, so the extents start at index 1.
		for (var i = 1; i < Files.Count; i++)
		{
			// Extent i covers the drive from (i − 1) × extentBytes. Only the last one can be
			// shorter.
			var bytes = Math.Min(extentBytes, Length - (i - 1) * extentBytes);
			ddb.Append(invariant,
			           $"RW {(bytes + 511) / 512} FLAT \"{Path.GetFileName(nameOf(Files[i]))}\" 0\n");
		}

		ddb.Append("\n# The Disk Data Base\n#DDB\n\n");
		ddb.Append("ddb.virtualHWVersion = \"4\"\n");
		ddb.Append(invariant, $"ddb.geometry.cylinders = \"{cylinders}\"\n");
		ddb.Append("ddb.geometry.heads = \"255\"\n");
		ddb.Append("ddb.geometry.sectors = \"63\"\n");
		ddb.Append("ddb.adapterType = \"lsilogic\"\n");
		ddb.Append(invariant, $"ddb.uuid.image = \"{Guid.NewGuid()}\"\n");

		// The descriptor is written last, under the first file's working name.
		File.WriteAllText(ImageWriters.Working(Files[0]), ddb.ToString(), new System.Text.UTF8Encoding(false));
	}
}
