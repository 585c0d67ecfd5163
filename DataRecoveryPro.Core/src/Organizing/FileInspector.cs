using DataRecoveryPro.Core.Recovery;
using DataRecoveryPro.Core.Repair;
using DataRecoveryPro.Core.Scanning;
using DataRecoveryPro.Core.Signatures;

namespace DataRecoveryPro.Core.Organizing;

/// <summary>
/// 	What was found out about one file, by opening it and looking. This is the portion
/// 	of an organise before anything is done about it: a file can be put into a folder
/// 	without knowing any of this, and with no other code knowing any of it either.
/// </summary>
/// <param name="Root">
/// 	The directory the scan was made in, so that what was under it can keep being set
/// 	down there. Empty when the scan was not over a directory; there is then nothing
/// 	there to put it under, and anything set down for it is set down under the
/// 	destination directly.
/// </param>
/// <param name="Extension">The extension as the file named itself.</param>
/// <param name="Content">What the bytes say the file is; null when they say nothing.</param>
/// <param name="SuggestedExtension">
/// 	The extension the file should have, if what it is called is not what its bytes
/// 	say; null when there is no such mistake to put right.
/// </param>
/// <param name="Status">The judgement.</param>
/// <param name="Reason">
/// 	The judgement in a sentence. Constant per kind and not the file's, so counting
/// 	what is put where keys on these and means the same for every file that got there
/// 	the same way.
/// </param>
public sealed record FileInspection
{
	/// <summary>The file itself.</summary>
	public required string Path { get; init; }

	/// <summary>The directory the scan was made in.</summary>
	public string Root { get; init; } = "";

	/// <summary>The size, in bytes.</summary>
	public required long Size { get; init; }

	/// <summary>The extension as the file named itself.</summary>
	public required string Extension { get; init; }

	/// <summary>The judgement.</summary>
	public required FileHealth Status { get; init; }

	/// <summary>What the bytes say the file is.</summary>
	public IdentifiedContent? Content { get; init; }

	/// <summary>The extension the file should have.</summary>
	public string? SuggestedExtension { get; init; }

	/// <summary>The judgement in a sentence.</summary>
	public required string Reason { get; init; }

	/// <summary>The file name, without its folder.</summary>
	public string Name => System.IO.Path.GetFileName(Path);

	/// <summary>What is wrong with the file.</summary>
	public DamageKind Damage => FileInspector.DamageOf(Status, Reason);

	/// <summary>What kind of file this is, taking a suggested correction into account.</summary>
	public FileCategory Category => RecoverableFile.CategoryOf(SuggestedExtension ?? Content?.Extension ?? Extension);
}

public static class FileInspector
{
	/// <summary>The judgement <see cref="FileHealth.Healthy"/> is given for.</summary>
	public const string ReasonHealthy =
		"Its structure holds together from start to end.";

	/// <summary>The judgement given for text that reads from start to end.</summary>
	public const string ReasonHealthyText =
		"It reads as text from start to end.";

	/// <summary>The judgement given for a file with nothing in it.</summary>
	public const string ReasonZeroBytes =
		"The file has no bytes at all.";

	/// <summary>The judgement given for a file whose every read byte is the same.</summary>
	public const string ReasonAllBlank =
		"Every part of it that was read is blank (all zeros or all FF): its data never " +
		"reached the drive or was erased.";

	/// <summary>The judgement given for a file whose beginning is blank while the rest is not.</summary>
	public const string ReasonHeaderWiped =
		"Its first sector is blank but the rest is not: the start of the file, which says " +
		"what it is, was erased or never written.";

	/// <summary>The judgement given for a file whose recognisable start is not where it should be.</summary>
	public const string ReasonWrongStart =
		"Its first bytes are not what a file of its type begins with: its start was " +
		"overwritten or belongs to another file.";

	/// <summary>The judgement given for a file whose structure does not hold together.</summary>
	public const string ReasonBroken =
		"Its structure does not hold together; it is likely to open wrongly or not at all.";

	/// <summary>The judgement given for a file that ends before its structure says it should.</summary>
	public const string ReasonTruncated =
		"Its structure is sound as far as it goes, but it declares more than is there: " +
		"the end is missing.";

	/// <summary>The judgement given for a file whose frames are not where its index says they are.</summary>
	public const string ReasonFrames =
		"Its structure holds together, but partway through its frames are not where its " +
		"index says, so it stops or breaks up there.";

	/// <summary>The judgement given for a photo that stops before its end.</summary>
	public const string ReasonPhotoCut =
		"The picture data stops before its end marker: the lower part of the photo is missing.";

	/// <summary>The judgement given for a photo whose picture data breaks off partway down.</summary>
	public const string ReasonPhotoBroken =
		"The picture data breaks off partway: the lower part of the photo shows grey, " +
		"smeared or another picture.";

	/// <summary>The judgement given for a photo whose lower part is not the same picture as its upper part.</summary>
	public const string ReasonPhotoNotOwn =
		"Every marker is in place, but partway down its picture data is another photo's: " +
		"below that line it shows someone else's picture, shifted or in the wrong colours.";

	/// <summary>The judgement given for a file with a stretch of blank bytes in it.</summary>
	public const string ReasonBlankGap =
		"Part of it is blank (all zeros or all FF): a stretch of its data never reached " +
		"the drive or was erased.";

	/// <summary>The judgement given for a file whose contents are a different type.</summary>
	public const string ReasonWrongExtension =
		"Its contents are a different type from its extension; give it the suggested " +
		"extension and it will open.";

	/// <summary>The judgement given for a file whose type is not recognised.</summary>
	public const string ReasonUnrecognised =
		"Its contents are not a format this checks, so it could not be judged.";

	/// <summary>The judgement given for a file whose recognised format is not checked.</summary>
	public const string ReasonNotChecked =
		"Its type was recognised, but that format has no structural check.";

	/// <summary>The judgement given for a file that could not be opened.</summary>
	public const string ReasonCannotOpen =
		"Windows would not open it for reading.";

	/// <summary>The judgement given for a file that could not be read to the end.</summary>
	public const string ReasonReadError =
		"Part of it cannot be read: the drive gave a read error.";

	/// <summary>
	/// 	Which kind of damage a file is judged to have. Lives next to the judgement so
	/// 	that everything that sorts or counts by damage does it the same way.
	/// </summary>
	public static DamageKind DamageOf(FileHealth status, string reason) => status switch
	{
		FileHealth.Healthy => DamageKind.None,
		FileHealth.Empty => DamageKind.Empty,
		FileHealth.HeaderWiped => DamageKind.StartDamaged,
		FileHealth.Damaged => reason == ReasonWrongStart
			? DamageKind.StartDamaged
			: DamageKind.PartlyDamaged,
		FileHealth.Incomplete => DamageKind.EndMissing,
		FileHealth.WrongExtension => DamageKind.WrongExtension,
		FileHealth.Unreadable => DamageKind.Unreadable,
		_ => DamageKind.NotJudged,
	};

	/// <summary>
	/// 	Judges one file. Never throws: a file that cannot be opened is
	/// 	<see cref="FileHealth.Unreadable"/>, a file without a check is
	/// 	<see cref="FileHealth.NotChecked"/>, and only the caller's cancellation gets out.
	/// </summary>
	public static FileInspection Inspect(string path,
		CancellationToken cancellation = default) => Inspect(path, false, cancellation);

	/// <summary>
	/// 	Judges one file. When <paramref name="readEverything"/> is set, a large file is
	/// 	read in full for blank stretches rather than sampled.
	/// </summary>
	public static FileInspection Inspect(string path, bool readEverything,
		CancellationToken cancellation = default)
	{
		// The extension is lower-cased without its dot, so the set lookups and the switch on
		// literals match. A path with no extension gives "".
		string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

		FileVerifier.FileReader reader;
		try
		{
			reader = new FileVerifier.FileReader(path);
		}
		catch (Exception error) when (error is IOException or
			UnauthorizedAccessException or System.Security.SecurityException)
		{
			// When the file cannot be opened there is no reader to ask for its length, so the size
			// comes from the file system. It is 0 if that fails too.
			return new FileInspection
			{
				Path = path,
				Size = SizeOrZero(path),
				Extension = extension,
				Status = FileHealth.Unreadable,
				Reason = ReasonCannotOpen,
			};
		}

		using (reader)
		{
			long size = reader.Length;

			// Only an IOException raised while reading becomes a read error. Cancellation and
			// other exceptions pass through to the caller.
			try
			{
				return Inspect(reader, path, extension, size, readEverything, cancellation);
			}
			catch (IOException)
			{
				return new FileInspection
				{
					Path = path,
					Size = size,
					Extension = extension,
					Status = FileHealth.Unreadable,
					Reason = ReasonReadError,
				};
			}
		}
	}

	/// <summary>
	/// Order matters: zero bytes, then all blank, then a wiped first sector, then identification,
	/// then the structural grade. Each step settles only what the steps before it left open, so an
	/// empty file is never called unrecognised and a blanked header is never called a wrong start.
	/// </summary>
	private static FileInspection Inspect(FileVerifier.FileReader reader, string path,
		string extension, long size, bool readEverything,
		CancellationToken cancellation)
	{
		FileInspection Made(FileHealth status, string reason, IdentifiedContent? content = null,
			string? suggested = null) =>
			new()
			{
				Path = path,
				Size = size,
				Extension = extension,
				Status = status,
				Reason = reason,
				Content = content,
				SuggestedExtension = suggested,
			};

		if (size == 0)
			return Made(FileHealth.Empty, ReasonZeroBytes);

		(bool AllBlank, bool WithGap) sample = SampleBlank(reader, size, readEverything, cancellation);
		if (sample.AllBlank)
			return Made(FileHealth.Empty, ReasonAllBlank);

		// Enough of the start to tell what it is and to check where that is
		byte[] start = reader.Read(0, (int)Math.Min(size, 36 * 1024));

		// A starting sector that is blank while the rest of the file is not is the start
		// being what was wiped.
		int firstSector = Math.Min(start.Length, 512);
		// A blank first sector counts as a wiped header only for formats expected to open with
		// content. Disk images often start blank, so they are exempt.
		if (IsBlank(start.AsSpan(0, firstSector)) && !MayBeginBlank.Contains(extension) &&
			(ContentIdentifier.Knows(extension) || ContentIdentifier.HasFixedStart(extension)))
			return Made(FileHealth.HeaderWiped, ReasonHeaderWiped);

		IdentifiedContent? content = ContentIdentifier.Identify(start, extension);

		// Unidentified content counts as a damaged start only for extensions whose format has a
		// fixed opening. For any other extension it is simply unrecognised.
		if (content is null)
			return ContentIdentifier.HasFixedStart(extension)
				? Made(FileHealth.Damaged, ReasonWrongStart)
				: Made(FileHealth.Unrecognised, ReasonUnrecognised);

		// What the file is called is not what its bytes are: found by looking at the
		// bytes, so that a Word file renamed to .jpg is a wrong extension and not a
		// damaged photo. The suggestion is only put in front when the file would
		// otherwise have been judged fine: if the structure is broken too, the judgement
		// that matters is the damage, and the rename alone will not open it.
		string? suggested = null;
		if (!ContentIdentifier.Agrees(extension, content))
		{
			string? name = ContentIdentifier.SuggestedExtension(content, start);
			// The suggestion is dropped when it names the extension the file already has, compared
			// without regard to case. This covers a disagreement that is only about letter case or
			// spelling variants.
			if (!string.Equals(name, extension, StringComparison.OrdinalIgnoreCase))
				suggested = name;
		}

		(FileHealth status, string reason) = Grade(reader, content, size, sample.WithGap, cancellation);

		// The wrong extension replaces only a clean or unchecked judgement. Real damage keeps its
		// own status, but the suggestion is still recorded.
		if (suggested is not null && status is FileHealth.Healthy or FileHealth.NotChecked)
		{
			status = FileHealth.WrongExtension;
			reason = ReasonWrongExtension;
		}

		return Made(status, reason, content, suggested);
	}

	/// <summary>Judges a file whose kind and its whole start are known.</summary>
	private static (FileHealth Status, string Reason) Grade(FileVerifier.FileReader reader,
		IdentifiedContent content, long size, bool gap,
		CancellationToken cancellation)
	{
		// Words made of letters explain themselves: there is nothing to open further.
		bool prose = content.Signature is null && content.Extension is "txt" or "xml" or "svg"
			or "vcf" or "ics" or "eml" or "html" or "json";

		// A stretch of only zeros or only FF in it is a stretch the drive never had or
		// lost: for a gap-free format that is the whole kind of damage, and for these it
		// beats everything that was read clear.
		if (gap && (prose || GapsAreDamage.Contains(content.Extension)))
			return (FileHealth.Damaged, ReasonBlankGap);

		if (prose)
			return (FileHealth.Healthy, ReasonHealthyText);

		FileSignature? signature = content.Signature;

		if (signature is null || signature.Measure is null)
			return (FileHealth.NotChecked, ReasonNotChecked);

		FileVerification verification =
			FileVerifier.CheckStructure(reader, signature, cancellation);

		(FileHealth Status, string Reason) judgement = verification.Outcome switch
		{
			VerifyOutcome.Intact => (FileHealth.Healthy, ReasonHealthy),
			VerifyOutcome.Truncated => (FileHealth.Incomplete, ReasonTruncated),
			VerifyOutcome.Damaged => (FileHealth.Damaged,
				verification.Detail.Contains("frames", StringComparison.Ordinal)
					? ReasonFrames
					: ReasonBroken),
			_ => (FileHealth.NotChecked, ReasonNotChecked),
		};

		(FileHealth status, string reason) = judgement;

		// A JPEG whose structure is sound can still not be a whole picture: its picture
		// data may stop short, or break off partway and carry on as another picture.
		if (signature.Extension == "jpg" && status is FileHealth.Healthy or FileHealth.Incomplete
			&& size <= MaxPhotoCheck)
		{
			cancellation.ThrowIfCancellationRequested();
			// This read is bounded by MaxPhotoCheck, so the int cast cannot overflow.
			byte[] whole = reader.Read(0, (int)size);

			PhotoRepair.JpegCheck check = PhotoRepair.Check(whole);
			// The picture data starts but is not whole. If it ends before the file does, something
			// else follows it, which means damage. If it runs to the end, the photo was cut short.
			if (!check.Whole && check.ScanStart > 0)
				return check.End < whole.Length
					? (FileHealth.Damaged, ReasonPhotoBroken)
					: (FileHealth.Incomplete, ReasonPhotoCut);

			PhotoPicture.Inspection? picture = PhotoPicture.Inspect(whole, cancellation);
			if (picture?.Break is { } @break)
				return @break.Truncated
					? (FileHealth.Incomplete, ReasonPhotoCut)
					: (BlankSectorAfter(whole, check.ScanStart)
						? (FileHealth.Damaged, ReasonBlankGap)
						: (FileHealth.Damaged, ReasonPhotoNotOwn));
		}

		// A gap-free format with a stretch of blank bytes in it is damaged even though
		// its structure is the right sort of thing.
		if (gap && GapsAreDamage.Contains(signature.Extension))
			return (FileHealth.Damaged, ReasonBlankGap);

		return (status, reason);
	}

	// Formats in which a stretch of blank bytes is damage
	private static readonly HashSet<string> GapsAreDamage = new(StringComparer.OrdinalIgnoreCase)
	{
		"heic", "heif", "hif", "avif", "ts", "mts", "m2ts", "m2t", "tod",
	};

	/// <summary>Read whole below this size, and sampled above it.</summary>
	private const long ReadWholeBelow = 8 * 1024 * 1024;
	private const int Block = 4096;

	/// <summary>The largest photo that is read whole to check its picture data.</summary>
	private const int MaxPhotoCheck = 64 * 1024 * 1024;

	/// <summary>
	/// 	Kinds of file that may well begin with a blank sector, such as drive and disk
	/// 	images.
	/// </summary>
	private static readonly HashSet<string> MayBeginBlank = new(StringComparer.OrdinalIgnoreCase)
	{
		"iso", "img", "ima", "vhd", "vmdk", "dmg", "dd", "flp", "sys",
	};

	/// <summary>Blank at every byte read, and blank anywhere at all, which is different.</summary>
	private static (bool AllBlank, bool WithGap) SampleBlank(FileVerifier.FileReader reader,
		long size, bool readEverything, CancellationToken cancellation)
	{
		bool allBlank = true;
		bool gap = false;

		if (size < ReadWholeBelow || readEverything)
		{
			// Small enough, or asked not to stop at the samples: see all of it

			int chunk = size < ReadWholeBelow ? 64 * 1024 : 1024 * 1024;
			for (long at = 0; at < size; at += chunk)
			{
				cancellation.ThrowIfCancellationRequested();
				byte[] piece = reader.Read(at, (int)Math.Min(chunk, size - at));
				// An empty read before reaching the stated size would otherwise loop forever. It
				// is raised as an IOException, which the caller turns into ReasonReadError.
				if (piece.Length == 0)
					throw new IOException("Short read.");
				for (int inner = 0; inner < piece.Length; inner += Block)
					Judge(at + inner, piece.AsSpan(inner, Math.Min(Block, piece.Length - inner)),
						ref allBlank, ref gap);
			}

			return (allBlank, gap);
		}

		// Big: one block every two-thousandth of the file, at least every 256 KiB,
		// and the last whole block as well
		long sample = Math.Max(256 * 1024, size / 2000) / Block * Block;

		// The loop covers only blocks that fit wholly inside the file. The block read after it
		// catches the tail the stride skips. Example: a 100 MiB file gives a stride of 256 KiB, so
		// about 400 blocks are read, plus the last one.
		for (long at = 0; at + Block <= size; at += sample)
		{
			cancellation.ThrowIfCancellationRequested();
			Judge(at, reader.Read(at, Block), ref allBlank, ref gap);
		}

		// This rounds down to a multiple of Block, so the last sampled block is whole. On a
		// 10,000-byte file that would be 4096, but files this size are never sampled. Only files
		// of at least 8 MiB get here, so the subtraction cannot go below zero.
		long last = (size - Block) / Block * Block;
		Judge(last, reader.Read(last, Block), ref allBlank, ref gap);

		return (allBlank, gap);
	}

	private static bool BlankSectorAfter(byte[] data, int from)
	{
		// The walk starts at the first sector boundary at or after the picture data and stops
		// short of the last two bytes. Those two bytes are presumably the end marker, so a blank
		// tail right before them still counts as a sector.
		for (int at = ((from + 511) / 512) * 512; at + 512 <= data.Length - 2; at += 512)
			if (IsBlank(data.AsSpan(at, 512)))
				return true;
		return false;
	}

	private static bool IsBlank(ReadOnlySpan<byte> bytes)
	{
		// An empty span counts as blank, so a zero-length read never clears allBlank on its own.
		if (bytes.Length == 0)
			return true;
		byte first = bytes[0];
		// Only a run of all 0x00 or all 0xFF counts as blank. A span of any other repeated byte is
		// not blank.
		return first is 0x00 or 0xFF && bytes.IndexOfAnyExcept(first) < 0;
	}

	private static long SizeOrZero(string path)
	{
		try
		{
			return new FileInfo(path).Length;
		}
		catch (Exception error) when (error is IOException or
			UnauthorizedAccessException or System.Security.SecurityException)
		{
			return 0;
		}
	}

	private static void Judge(long at, ReadOnlySpan<byte> bytes, ref bool allBlank, ref bool gap)
	{
		bool blank = IsBlank(bytes);
		allBlank &= blank;
		// Offset zero is left out, because a blank start is judged as a wiped header instead. A
		// short final piece is left out too, so padding at the tail does not count as a gap. It
		// still clears allBlank, though.
		if (blank && at > 0 && bytes.Length == Block)
			gap = true;
	}
}
