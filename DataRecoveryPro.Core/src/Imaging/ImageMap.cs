using System.Globalization;
using System.Text;

namespace DataRecoveryPro.Core.Imaging;
/// <summary>
/// What is known about each stretch of a drive. It is kept as a list of stretches
/// in ascending order, with no gaps and no two adjacent stretches sharing a status.
/// It is saved and loaded as a ddrescue-style mapfile.
/// </summary>
public sealed class ImageMap
{
	private readonly List<ImageMapRegion> _regions;

	public ImageMap(long length)
	{
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
		Length = length;
		// A new map is one NotTried stretch covering the whole drive, so the no-gaps rule holds
		// from the start.
		_regions = [new(0, length, ImageMapStatus.NotTried)];
	}

	/// <summary>
	/// Used only by Load, which has already checked that the stretches run on from 0 with no gaps.
	/// </summary>
	private ImageMap(long length, List<ImageMapRegion> regions)
	{
		Length = length;
		_regions = regions;
	}

	public long Length { get; }

	public IReadOnlyList<ImageMapRegion> Regions => _regions;

	public long BytesWith(ImageMapStatus status) =>
		_regions.Where(r => r.Status == status).Sum(r => r.Length);

	public int CountOf(ImageMapStatus status) =>
		_regions.Count(r => r.Status == status);

	public bool IsComplete =>
		_regions.All(r => r.Status is ImageMapStatus.Finished or ImageMapStatus.Bad);

	public List<ImageMapRegion> With(ImageMapStatus status) =>
		_regions.Where(r => r.Status == status).ToList();

	public void Set(long start, long length, ImageMapStatus status)
	{
		// An empty or negative length changes nothing and is not an error.
		if (length <= 0) return;
		if (start < 0 || start + length > Length)
			throw new ArgumentOutOfRangeException(nameof(start), "The stretch is outside the drive.");
		var end = start + length;

		// Find the stretch that holds start.
		var index = 0;
		var high = _regions.Count - 1;
		// Binary search for the first stretch whose end lies past start. One always exists,
		// because the stretches cover 0 to Length with no gaps and start is below Length.
		while (index < high)
		{
			var middle = (index + high) / 2;
			if (_regions[middle].End <= start) index = middle + 1;
			else high = middle;
		}

		var first = _regions[index];
		// Where the new stretch begins at the start of one, ends inside it, and the
		// stretch before already has this status and ends right here, that one is
		// extended and the next one shortened.
		if (first.Start == start && end < first.End && index > 0 && _regions[index - 1].Status == status &&
		    _regions[index - 1].End == start)
		{
			// This path skips the remove, insert and merge below. It keeps the rules because the
			// new stretch lies wholly inside one stretch and joins a neighbour of the same status.
			_regions[index - 1] = _regions[index - 1] with { Length = _regions[index - 1].Length + length };
			_regions[index] = new(end, first.End - end, first.Status);
			return;
		}

		// Replace every stretch the new one overlaps, keeping the parts that stick
		// out on either side, then merge neighbours that share a status.
		var last = index;
		while (last + 1 < _regions.Count && _regions[last + 1].Start < end)
			last++;

		var cut = new List<ImageMapRegion>(3);
		// Keep the part of the first overlapped stretch that lies before start.
		if (_regions[index].Start < start)
		{
			var region = _regions[index];
			cut.Add(new(region.Start, start - region.Start, region.Status));
		}

		cut.Add(new(start, length, status));
		if (_regions[last].End > end)
		{
			var region = _regions[last];
			cut.Add(new(end, region.End - end, region.Status));
		}

		_regions.RemoveRange(index, last - index + 1);
		_regions.InsertRange(index, cut);

		// Only the inserted pieces and one neighbour on each side can now share a status. The loop
		// runs from the top down, so RemoveAt never shifts an index still to be checked.
		var from = Math.Max(0, index - 1);
		var to = Math.Min(_regions.Count - 1, index + cut.Count);
		for (var i = to; i > from; i--)
		{
			if (_regions[i - 1].Status != _regions[i].Status) continue;
			_regions[i - 1] = _regions[i - 1] with { Length = _regions[i - 1].Length + _regions[i].Length };
			_regions.RemoveAt(i);
		}
	}

	public string ToMapFile(string source, long position = 0L)
	{
		var text = new StringBuilder();
		text.Append("# Mapfile. Created by DRE Pro\n");
		text.Append("# Source: ").Append(source.Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
		text.Append(CultureInfo.InvariantCulture, $"# Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
		text.Append("# current_pos  current_status  current_pass\n");
		// The status is '+' only once every stretch is Finished or Bad. The pass is always written
		// as 1.
		text.Append(CultureInfo.InvariantCulture,
		            $"0x{position:X8}     {(IsComplete ? '+' : '?')}               1\n");
		text.Append("#      pos        size  status\n");
		foreach (var region in _regions)
			text.Append(CultureInfo.InvariantCulture,
			            $"0x{region.Start:X8}  0x{region.Length:X8}  {(char)region.Status}\n");
		return text.ToString();
	}

	/// <remarks>
	/// Written to a sibling file and then renamed over the old one, so an interrupted
	/// save leaves the previous map in place.
	/// </remarks>
	public void Save(string path, string source, long position = 0L)
	{
		var temp = path + ".new";
		File.WriteAllText(temp, ToMapFile(source, position), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		File.Move(temp, path, overwrite: true);
	}

	public static ImageMap? Load(string path)
	{
		if (!File.Exists(path)) return null;
		var regions = new List<ImageMapRegion>();
		var first = true;
		foreach (var row in File.ReadLines(path))
		{
			var line = row.Trim();
			if (line.Length == 0 || line[0] == '#') continue;
			// A null separator splits on any run of whitespace.
			var fields = line.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries);
			// The first line that is not a comment holds the current position and status, not a
			// stretch.
			if (first)
			{
				first = false;
				continue;
			}

			// Any malformed line rejects the whole file rather than giving a partial map.
			if (fields.Length < 3 || fields[2].Length != 1) return null;
			if (!TryNumber(fields[0], out var start) || !TryNumber(fields[1], out var length) || length <= 0) return null;
			var status = fields[2][0] switch
			{
				'+' => ImageMapStatus.Finished,
				'-' => ImageMapStatus.Bad,
				'*' or '/' => ImageMapStatus.Skipped,
				'?' => ImageMapStatus.NotTried,
				_ => (ImageMapStatus?) null
			};
			if (status is null) return null;
			var end = regions.Count == 0 ? 0L : regions[^1].End;
			// Each stretch must begin where the previous one ended, and the first at 0.
			if (start != end) return null;
			regions.Add(new(start, length, status.Value));
		}

		// The drive's length is taken as the end of the last stretch. A file with no stretches
		// gives null.
		return regions.Count == 0 ? null : new(regions[^1].End, regions);
	}

	/// <summary>
	/// A number is read as hex with a "0x" prefix and as decimal without one. A bare "0x" fails.
	/// </summary>
	private static bool TryNumber(string text, out long value) =>
		text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
			? long.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
			: long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
