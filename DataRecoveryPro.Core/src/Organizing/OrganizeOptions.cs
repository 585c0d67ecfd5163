using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Organizing;

/// <summary>
///     How a set of found files is set out, and how it is written out.
/// </summary>
/// <param name="Destination">The directory that is created if it does not exist.</param>
/// <param name="Move">
///     Files are moved rather than copied: within one volume a move is a rename and
///     takes no further space, which is what a disk that is nearly full needs. A move
///     leaves the scan tree what it was up to, and is not done if the files already are
///     under the destination, or if the destination is inside the scan tree: either
///     would put a file somewhere the rest of the same pass then reads and copies again.
/// </param>
/// <param name="Layout">See <see cref="OrganizeLayout"/>.</param>
/// <param name="CorrectExtensions">
///     Give a file the extension its bytes say, when they do not say what its name
///     says, rather than the one it has. Moving again, deliberately: what the pass
///     would otherwise skip is now the thing that needs doing.
/// </param>
public sealed record OrganizeOptions
{
	/// <summary>
	/// When a move is asked for, it is skipped if the files already sit under the destination or
	/// the destination is inside the scan tree. This stops a file being read and copied again
	/// within the same pass.
	/// </summary>
	public required string Destination { get; init; }
	/// <summary>
	/// Moving is the default because a move within one volume needs no extra space.
	/// </summary>
	public bool Move { get; init; } = true;
	public OrganizeLayout Layout { get; init; } = OrganizeLayout.ByCondition;
	/// <summary>
	/// Correcting the extensions files each file under its suggested extension instead of its own
	/// name.
	/// </summary>
	public bool CorrectExtensions { get; init; }

	/// <summary>Names the condition a file is to be filed under.</summary>
	public Func<DamageKind, string> ConditionFolder { get; init; } =
		FileOrganizer.EnglishConditionName;

	/// <summary>Names the folder a file of a kind is filed in under the others.</summary>
	public Func<FileCategory, string> TypeFolder { get; init; } =
		FileOrganizer.EnglishTypeFolder;
}
